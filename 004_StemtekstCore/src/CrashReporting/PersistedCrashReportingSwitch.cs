using Stemtekst.Core.Persistence;

namespace Stemtekst.Core.CrashReporting;

/// <summary>Read on every event, so turning the toggle off stops reports at once.</summary>
public sealed class PersistedCrashReportingSwitch(ISettingsStore store) : ICrashReportingSwitch
{
    public bool IsEnabled => store.Settings.CrashReportingEnabled;
}
