/*
 * Checks how SettingsViewModel captures hotkeys against a real JsonSettingsStore in a temporary
 * directory. A chord from HotkeyCapture.Build is saved only while a capture is running, only for
 * the targeted action, and only if valid and not already used by the other action. Build's flags
 * are, in order, Ctrl, Shift, Alt and Win, then the key.
 */
using Stemtekst.Core.Feedback;
using Stemtekst.Core.Persistence;
using Stemtekst.Core.Settings;

namespace Stemtekst.Core.Tests.Settings;

public sealed class SettingsViewModelTests : IDisposable
{
    private readonly TempDir dir = new();
    private readonly JsonSettingsStore store;
    private readonly SettingsViewModel viewModel;

    /// <summary>
    /// Account and issue reporting use the fakes; only settings go through the real store.
    /// </summary>
    public SettingsViewModelTests()
    {
        this.store = new JsonSettingsStore(this.dir.Path);
        this.viewModel = new SettingsViewModel(this.store, new FakeAccount(), new IssueReportViewModel(new FakeReporter()));
    }

    public void Dispose() => this.dir.Dispose();

    [Fact]
    public void A_valid_chord_is_saved_for_the_action_being_captured()
    {
        this.viewModel.BeginCapture(HotkeyCaptureTarget.Translate);

        // Ctrl plus F9, committed while capturing for Translate, lands in TranslateHotkey, and
        // capture ends.
        Assert.True(this.viewModel.Commit(HotkeyCapture.Build(true, false, false, false, "F9")));

        Assert.Equal(["Ctrl", "F9"], this.store.Settings.TranslateHotkey.Keys);
        Assert.False(this.viewModel.IsCapturing);
    }

    [Fact]
    public void An_invalid_chord_or_the_other_actions_chord_is_refused_with_a_message()
    {
        this.viewModel.BeginCapture(HotkeyCaptureTarget.Dictate);
        string prompt = this.viewModel.CaptureMessage;

        // A plain key with no modifier is refused and replaces the prompt with an error message.
        Assert.False(this.viewModel.Commit(HotkeyCapture.Build(false, false, false, false, "A")));
        Assert.NotEqual(prompt, this.viewModel.CaptureMessage);

        // Alt+Win is the default translate hotkey.
        Assert.False(this.viewModel.Commit(HotkeyCapture.Build(false, false, true, true, null)));
        Assert.Contains("oversetting", this.viewModel.CaptureMessage);

        // After refusals capture stays open and the store is still at its defaults.
        Assert.True(this.viewModel.IsCapturing);
        Assert.Equal(AppSettings.Default, this.store.Settings);
    }

    [Fact]
    public void Nothing_is_saved_outside_capture()
    {
        // With no BeginCapture, Commit refuses even a valid chord.
        Assert.False(this.viewModel.Commit(HotkeyCapture.Build(true, true, false, false, "D")));

        Assert.Equal(AppSettings.Default, this.store.Settings);
    }

    [Fact]
    public void Build_takes_a_modifier_with_another_key_or_a_lone_F_key()
    {
        Assert.Null(HotkeyCapture.Build(false, false, false, false, "F12").Error);
        // Shift alone, with no other key, is an error.
        Assert.NotNull(HotkeyCapture.Build(false, true, false, false, null).Error);
        // Keys come out in a fixed order, modifiers first, whatever the input.
        Assert.Equal(["Ctrl", "Shift", "Alt", "Win", "Space"], HotkeyCapture.Build(true, true, true, true, "Space").Binding.Keys);
    }
}
