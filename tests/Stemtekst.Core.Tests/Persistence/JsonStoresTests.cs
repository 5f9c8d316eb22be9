/*
 * Checks that JsonSettingsStore and JsonTranscriptHistoryStore persist to files in a temporary
 * directory. Reopening the store from the same directory proves what reached disk. Changed counts,
 * recovery from a broken file and history deletion are checked along the way.
 */
using Stemtekst.Core.Hotkey;
using Stemtekst.Core.Persistence;
using Stemtekst.Core.Tests.Settings;

namespace Stemtekst.Core.Tests.Persistence;

public sealed class JsonStoresTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test and calls Dispose after it, so each test gets its own
    /// empty directory.
    /// </summary>
    private readonly TempDir dir = new();

    public void Dispose() => this.dir.Dispose();

    [Fact]
    public void Settings_and_first_use_survive_a_new_instance_and_raise_Changed()
    {
        var store = new JsonSettingsStore(this.dir.Path);
        int changes = 0;
        store.Changed += (_, _) => changes++;
        DateTimeOffset at = new(2025, 1, 2, 3, 4, 5, TimeSpan.Zero);

        // Update is given a function of the current settings; with copies the record, changing two
        // properties.
        store.Update(s => s with { Hotkey = new HotkeyBinding(["Ctrl", "F9"]), LaunchOnStartup = true });
        store.RecordFirstUse(at);

        var reopened = new JsonSettingsStore(this.dir.Path);
        // Two changes, one from Update and one from RecordFirstUse; loading a new instance raises
        // none on the first store.
        Assert.Equal(2, changes);
        Assert.Equal(["Ctrl", "F9"], reopened.Settings.Hotkey.Keys);
        Assert.True(reopened.Settings.LaunchOnStartup);
        Assert.Equal(at, reopened.Stats.FirstUseAt);
    }

    [Fact]
    public void A_broken_file_gives_the_defaults()
    {
        // Unparseable settings.json must give AppSettings.Default and no first use, not an
        // exception.
        File.WriteAllText(Path.Combine(this.dir.Path, "settings.json"), "{ not json");

        var store = new JsonSettingsStore(this.dir.Path);

        Assert.Equal(AppSettings.Default, store.Settings);
        Assert.Null(store.Stats.FirstUseAt);
    }

    [Fact]
    public void ResetOnboarding_clears_first_use_on_disk()
    {
        // Each step uses a separate instance, so the first-use value has to pass through disk.
        new JsonSettingsStore(this.dir.Path).RecordFirstUse(DateTimeOffset.UnixEpoch);

        new JsonSettingsStore(this.dir.Path).ResetOnboarding();

        Assert.Null(new JsonSettingsStore(this.dir.Path).Stats.FirstUseAt);
    }

    [Fact]
    public void History_appends_one_line_per_entry_and_Delete_removes_it()
    {
        var history = new JsonTranscriptHistoryStore(this.dir.Path);
        string file = Path.Combine(this.dir.Path, "history.jsonl");

        history.Append(new TranscriptEntry(DateTimeOffset.UnixEpoch, HotkeyAction.Dictate, "hei"));
        history.Append(new TranscriptEntry(DateTimeOffset.UnixEpoch, HotkeyAction.Translate, "hello"));

        // Each Append writes one line, in the order appended.
        string[] lines = File.ReadAllLines(file);
        Assert.Equal(2, lines.Length);
        Assert.Contains("hello", lines[1]);

        JsonTranscriptHistoryStore.Delete(this.dir.Path);
        Assert.False(File.Exists(file));
    }
}
