/*
 * Drives the first-run walk-through as a state machine over WelcomeStep. GoNext is gated by
 * CanGoNext: on the first step it depends on the account being signed in, and on the microphone
 * step it depends on AcknowledgeAccessGranted having been called. The launch and crash-reporting
 * toggles read from and write to the settings store directly.
 */
using System.ComponentModel;
using Stemtekst.Core.Account;
using Stemtekst.Core.Persistence;

namespace Stemtekst.Core.Settings;

/// <summary>
/// The values must stay consecutive and in walk order, because GoNext and GoBack find the
/// neighbouring step with step + 1 and step - 1.
/// </summary>
public enum WelcomeStep
{
    SignIn,
    LaunchOnStartup,
    Microphone,
    TryIt,
}

/// <summary>
/// The first-run walk-through, in a fixed order that cannot be skipped: dictation needs an account
/// and microphone access, so those steps hold Continue until they are done. A new instance starts
/// on the sign-in step.
/// </summary>
public sealed class WelcomeViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// These are all the properties derived from step, and MoveTo raises every one of them. A new
    /// step-derived property must be added here, or the view will not refresh it.
    /// </summary>
    private static readonly string[] StepProperties =
    [
        nameof(Step), nameof(IsLastStep), nameof(CanGoBack), nameof(CanGoNext),
        nameof(IsSignInStep), nameof(IsLaunchOnStartupStep), nameof(IsMicrophoneStep), nameof(IsTryItStep),
    ];

    private readonly ISettingsStore store;
    private readonly IAccountSession account;
    private WelcomeStep step = WelcomeStep.SignIn;
    /// <summary>
    /// This flag is set once and never cleared. Going back past the microphone step and returning
    /// therefore keeps Continue enabled there.
    /// </summary>
    private bool accessAcknowledged;

    public WelcomeViewModel(ISettingsStore store, IAccountSession account)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(account);
        this.store = store;
        this.account = account;
        store.Changed += (_, _) => this.Raise(nameof(this.LaunchOnStartup), nameof(this.CrashReportingEnabled));
        // Sign-in only matters to CanGoNext on the first step, but the notification is raised
        // whatever the step.
        account.Changed += (_, _) => this.Raise(nameof(this.CanGoNext));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public WelcomeStep Step => this.step;

    public bool IsLastStep => this.step == WelcomeStep.TryIt;

    public bool CanGoBack => this.step != WelcomeStep.SignIn;

    // True on the last step too: there Continue finishes the walk-through.
    public bool CanGoNext => this.step switch
    {
        WelcomeStep.SignIn => this.account.IsSignedIn,
        WelcomeStep.Microphone => this.accessAcknowledged,
        _ => true,
    };

    public bool IsSignInStep => this.step == WelcomeStep.SignIn;

    public bool IsLaunchOnStartupStep => this.step == WelcomeStep.LaunchOnStartup;

    public bool IsMicrophoneStep => this.step == WelcomeStep.Microphone;

    public bool IsTryItStep => this.step == WelcomeStep.TryIt;

    public bool LaunchOnStartup
    {
        get => this.store.Settings.LaunchOnStartup;
        set => this.store.Update(settings => settings with { LaunchOnStartup = value });
    }

    public bool CrashReportingEnabled
    {
        get => this.store.Settings.CrashReportingEnabled;
        set => this.store.Update(settings => settings with { CrashReportingEnabled = value });
    }

    public void GoNext()
    {
        // On TryIt, GoNext does nothing even though CanGoNext is true. Finishing the walk-through
        // is not done here.
        if (this.CanGoNext && !this.IsLastStep)
        {
            this.MoveTo(this.step + 1);
        }
    }

    public void GoBack()
    {
        if (this.CanGoBack)
        {
            this.MoveTo(this.step - 1);
        }
    }

    public Task SignInAsync() => this.account.SignInAsync();

    public void AcknowledgeAccessGranted()
    {
        this.accessAcknowledged = true;
        this.Raise(nameof(this.CanGoNext));
    }

    private void MoveTo(WelcomeStep next)
    {
        this.step = next;
        this.Raise(StepProperties);
    }

    private void Raise(params string[] names)
    {
        foreach (string name in names)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
