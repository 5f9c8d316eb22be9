/*
 * Declares the settings record and its defaults, the usage stats record, and the store and
 * transcript-history contracts. Update maps the current settings to new ones, so callers change
 * fields with a with-expression.
 */
using Stemtekst.Core.Hotkey;

namespace Stemtekst.Core.Persistence;

public sealed record AppSettings(
    HotkeyBinding Hotkey,
    HotkeyBinding TranslateHotkey,
    bool LaunchOnStartup,
    bool CrashReportingEnabled)
{
    /// <summary>
    /// Dictation defaults to Ctrl+Win and translation to Alt+Win. Launch on startup and crash
    /// reporting both default to off.
    /// </summary>
    public static AppSettings Default { get; } = new(
        new HotkeyBinding(["Ctrl", "Win"]),
        new HotkeyBinding(["Alt", "Win"]),
        false,
        false);
}

/// <summary>FirstUseAt stays null until the welcome window is dismissed: null means first run.</summary>
public sealed record UsageStats(DateTimeOffset? FirstUseAt);

public interface ISettingsStore
{
    AppSettings Settings { get; }

    UsageStats Stats { get; }

    event EventHandler? Changed;

    void Update(Func<AppSettings, AppSettings> change);

    void RecordFirstUse(DateTimeOffset at);

    void ResetOnboarding();
}

public interface ITranscriptHistoryStore
{
    void Append(TranscriptEntry entry);
}

public sealed record TranscriptEntry(DateTimeOffset At, HotkeyAction Action, string Text);
