using Stemtekst.Core.Persistence;

namespace Stemtekst.Core.Hotkey;

public enum HotkeyAction
{
    Dictate,
    Translate,
}

public sealed class HotkeyEventArgs(HotkeyAction action, long timestampMs, long stopwatchTicks) : EventArgs
{
    public HotkeyAction Action { get; } = action;

    /// <summary>When the key moved, on <see cref="Environment.TickCount64"/>'s millisecond clock.</summary>
    public long TimestampMs { get; } = timestampMs;

    public long StopwatchTicks { get; } = stopwatchTicks;
}

/// <summary>Raw key chords for the settings window's rebind mode.</summary>
public interface IHotkeyCaptureSource
{
    event EventHandler<HotkeyCaptureEventArgs>? CaptureChanged;

    void BeginCapture();

    void EndCapture();
}

/// <summary>The global hotkey hook; also the capture source, since one installed hook serves both.</summary>
public interface IHotkeyHook : IHotkeyCaptureSource, IDisposable
{
    HotkeyBinding DictateBinding { get; }

    HotkeyBinding TranslateBinding { get; }

    event EventHandler<HotkeyEventArgs>? Pressed;

    event EventHandler<HotkeyEventArgs>? Released;

    void Start();

    void SetBindings(HotkeyBinding dictate, HotkeyBinding translate);

    void RequestReinstall();
}

public readonly record struct HotkeyCaptureSnapshot(
    bool Ctrl,
    bool Shift,
    bool Alt,
    bool Win,
    string? NonModifier,
    bool CommitRequested,
    bool Cancelled);

public sealed class HotkeyCaptureEventArgs(HotkeyCaptureSnapshot snapshot) : EventArgs
{
    public HotkeyCaptureSnapshot Snapshot { get; } = snapshot;
}

public sealed record HotkeyChord(HotkeyAction Action, HotkeyBinding Binding);

public readonly record struct HotkeyChordUpdate(HotkeyAction? Pressed, HotkeyAction? Released, bool Suppress);
