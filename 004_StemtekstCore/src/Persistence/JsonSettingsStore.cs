using System.Text.Json;

namespace Stemtekst.Core.Persistence;

/// <summary>
/// Settings and usage stats in one <c>settings.json</c>. The file is always written whole through a
/// temp file moved over the old one, so a crash mid-write cannot leave a torn file behind.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly object gate = new();
    private readonly string path;
    private AppSettings settings;
    private UsageStats stats;

    public JsonSettingsStore(string root)
    {
        this.path = Path.Combine(root, "settings.json");
        SettingsFile? file = Read(this.path);
        // A file missing a binding would crash the hook later, so it counts as unreadable.
        this.settings = file?.Settings is { Hotkey.Keys: not null, TranslateHotkey.Keys: not null } saved
            ? saved
            : AppSettings.Default;
        this.stats = file?.Stats ?? new UsageStats(null);
    }

    public event EventHandler? Changed;

    public AppSettings Settings
    {
        get
        {
            lock (this.gate)
            {
                return this.settings;
            }
        }
    }

    public UsageStats Stats
    {
        get
        {
            lock (this.gate)
            {
                return this.stats;
            }
        }
    }

    public void Update(Func<AppSettings, AppSettings> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        this.Save(change, stats => stats);
    }

    // The welcome window can be dismissed more than once (it comes back for sign-in); the first time is kept.
    public void RecordFirstUse(DateTimeOffset at) =>
        this.Save(settings => settings, stats => stats.FirstUseAt is null ? new UsageStats(at) : stats);

    public void ResetOnboarding() => this.Save(settings => settings, _ => new UsageStats(null));

    private void Save(Func<AppSettings, AppSettings> changeSettings, Func<UsageStats, UsageStats> changeStats)
    {
        lock (this.gate)
        {
            AppSettings newSettings = changeSettings(this.settings);
            UsageStats newStats = changeStats(this.stats);
            string temp = this.path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new SettingsFile(newSettings, newStats), Options));
            File.Move(temp, this.path, overwrite: true);
            // Memory follows the disk only once the write succeeded.
            this.settings = newSettings;
            this.stats = newStats;
        }

        // Raised outside the lock so handlers may read the store from any thread.
        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    private static SettingsFile? Read(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private sealed record SettingsFile(AppSettings? Settings, UsageStats? Stats);
}
