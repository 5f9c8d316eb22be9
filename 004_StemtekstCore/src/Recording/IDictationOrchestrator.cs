using Stemtekst.Core.Hotkey;

namespace Stemtekst.Core.Recording;

/// <summary>Runs a dictation from hotkey press to pasted text.</summary>
public interface IDictationOrchestrator : IDisposable
{
    /// <summary>Raised when a dictation needs an account and none is signed in.</summary>
    event EventHandler? SignInRequired;

    /// <summary>While true, hotkey presses start nothing (the settings window is recording a chord).</summary>
    bool HotkeysSuppressed { get; set; }

    void Start();

    /// <summary>Ends a running dictation without transcribing it.</summary>
    void Cancel();
}

public interface IRecordingDiagnosticsSink
{
    void Record(RecordingDiagnostics diagnostics);
}

public sealed record RecordingDiagnostics(
    HotkeyAction Action,
    TimeSpan Recorded,
    long Chunks,
    TimeSpan Transcribing,
    string Outcome);
