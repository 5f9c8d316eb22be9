/*
 * Exposes the stored settings and the account's sign-in state to the settings window, and runs
 * hotkey capture as a short sequence: BeginCapture records which action is being rebound, Commit
 * checks a HotkeyCaptureResult and writes it to the store, and CancelCapture closes capture. No
 * settings are copied here; every getter reads the store or account on each call. Their Changed
 * events become PropertyChanged for the properties that depend on them. The capture state is the
 * target and captureMessage, and IsCapturing is derived from the target.
 */
using System.ComponentModel;
using Stemtekst.Core.Account;
using Stemtekst.Core.Feedback;
using Stemtekst.Core.Persistence;

namespace Stemtekst.Core.Settings;

/// <summary>
/// Backs the settings window. Values are read straight from the store, so a change made anywhere
/// (another window, the store itself) shows here through the store's Changed event.
/// </summary>
public sealed class SettingsViewModel : INotifyPropertyChanged
{
    private readonly ISettingsStore store;
    private readonly IAccountSession account;
    private HotkeyCaptureTarget? target;
    private string captureMessage = string.Empty;

    public SettingsViewModel(ISettingsStore store, IAccountSession account, IssueReportViewModel issueReport)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(issueReport);
        this.store = store;
        this.account = account;
        this.IssueReport = issueReport;
        // The handler ignores the event's arguments and raises all four store-backed properties,
        // whichever value actually changed.
        store.Changed += (_, _) => this.Raise(
            nameof(this.DictateKeys), nameof(this.TranslateKeys), nameof(this.LaunchOnStartup), nameof(this.CrashReportingEnabled));
        account.Changed += (_, _) => this.Raise(nameof(this.IsSignedIn));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<string> DictateKeys => this.store.Settings.Hotkey.Keys;

    public IReadOnlyList<string> TranslateKeys => this.store.Settings.TranslateHotkey.Keys;

    public bool LaunchOnStartup
    {
        get => this.store.Settings.LaunchOnStartup;
        // No PropertyChanged is raised here; the window hears of the new value only through the
        // store's Changed event.
        set => this.store.Update(settings => settings with { LaunchOnStartup = value });
    }

    public bool CrashReportingEnabled
    {
        get => this.store.Settings.CrashReportingEnabled;
        set => this.store.Update(settings => settings with { CrashReportingEnabled = value });
    }

    public bool IsSignedIn => this.account.IsSignedIn;

    public bool IsCapturing => this.target is not null;

    public string CaptureMessage => this.captureMessage;

    public IssueReportViewModel IssueReport { get; }

    public void BeginCapture(HotkeyCaptureTarget target)
    {
        this.target = target;
        this.SetCaptureMessage(target == HotkeyCaptureTarget.Dictate
            ? "Trykk den nye hurtigtasten for diktering."
            : "Trykk den nye hurtigtasten for oversetting.");
        // The message is set before IsCapturing is raised, so a listener reacting to IsCapturing
        // already sees the prompt. Calling BeginCapture again while capturing just switches the
        // target.
        this.Raise(nameof(this.IsCapturing));
    }

    /// <summary>False keeps capture open, with the reason in <see cref="CaptureMessage"/>.</summary>
    public bool Commit(HotkeyCaptureResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (this.target is not { } target)
        {
            // With no open capture the result is dropped, and the message is left as it was.
            return false;
        }

        if (result.Error is not null)
        {
            this.SetCaptureMessage(result.Error);
            return false;
        }

        // One chord for both actions would leave the hook unable to tell them apart.
        AppSettings settings = this.store.Settings;
        // Only the other action's binding is compared. Re-entering the chord this action already
        // has is accepted and simply written again. Example: while capturing for Dictate, a chord
        // equal to TranslateHotkey is refused and capture stays open.
        if (result.Binding.Equals(target == HotkeyCaptureTarget.Dictate ? settings.TranslateHotkey : settings.Hotkey))
        {
            this.SetCaptureMessage(target == HotkeyCaptureTarget.Dictate
                ? "Denne hurtigtasten brukes allerede til oversetting."
                : "Denne hurtigtasten brukes allerede til diktering.");
            return false;
        }

        this.store.Update(current => target == HotkeyCaptureTarget.Dictate
            ? current with { Hotkey = result.Binding }
            : current with { TranslateHotkey = result.Binding });
        // Capture closes only after the store update. If Update throws, the target and message
        // stay as they were.
        this.CancelCapture();
        return true;
    }

    public void CancelCapture()
    {
        this.target = null;
        this.SetCaptureMessage(string.Empty);
        this.Raise(nameof(this.IsCapturing));
    }

    public Task SignInAsync() => this.account.SignInAsync();

    public Task SignOutAsync() => this.account.SignOutAsync();

    private void SetCaptureMessage(string message)
    {
        this.captureMessage = message;
        this.Raise(nameof(this.CaptureMessage));
    }

    private void Raise(params string[] names)
    {
        foreach (string name in names)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
