namespace Stemtekst.Core.TextInjection;

/// <summary>Puts text where the user's cursor is.</summary>
public interface ITextInjector
{
    Task<TextInjectionOutcome> InjectAsync(string text, CancellationToken ct);
}

public enum TextInjectionOutcome
{
    Pasted,
    CopiedOnly,
    Failed,
}

/// <summary>Sends the paste keystroke to the focused window.</summary>
public interface IPasteKeySender
{
    void SendPaste();
}

/// <summary>Tells whether the focused element can take a paste.</summary>
public interface IPasteTargetReader
{
    PasteTarget Read();
}

public sealed record PasteTarget(bool CanPaste, string? ProcessName);
