namespace Stemtekst.Core.Bubble;

/// <summary>The recording bubble near the bottom of the screen.</summary>
public interface IBubbleController : IDisposable
{
    void SetState(BubbleState state);

    void ShowNotice(BubbleNotice notice);

    /// <summary>A notice that stays until the user clicks it.</summary>
    void ShowPersistentNotice(BubbleNotice notice);

    void SetTranslating(bool active);

    void SetAudioLevel(float level);
}

public enum BubbleState
{
    Hidden,
    Recording,
    Transcribing,
}

public sealed record BubbleNotice(string Text);
