using Stemtekst.Core.Account;
using Stemtekst.Core.Persistence;
using Stemtekst.Core.Settings;

namespace Stemtekst.App.Welcome;

/// <summary>
/// Shows the welcome window on first run, and again on the sign-in step when a dictation needs an
/// account. The user dismissing it records the first use, which ends "first run".
/// </summary>
internal sealed class WelcomeWindowController(ISettingsStore store, IAccountSession account, TimeProvider time) : IDisposable
{
    private WelcomeWindow? window;

    // Set while the app itself closes a window, which is no dismissal by the user.
    private bool closingQuietly;

    public void ShowIfFirstRun()
    {
        if (store.Stats.FirstUseAt.HasValue)
        {
            return;
        }

        this.window ??= this.Create();
        this.Surface();
    }

    public void ShowForSignIn()
    {
        // The window is bound to its view model for life, so a fresh start on the sign-in step
        // needs a fresh window.
        this.CloseQuietly();
        this.window = this.Create();
        this.Surface();
    }

    public void Dispose() => this.CloseQuietly();

    private WelcomeWindow Create() => new(new WelcomeViewModel(store, account), this.OnDismissed);

    private void Surface()
    {
        this.window!.Show();
        this.window.Activate();
    }

    private void OnDismissed()
    {
        if (!this.closingQuietly && !store.Stats.FirstUseAt.HasValue)
        {
            store.RecordFirstUse(time.GetUtcNow());
        }
    }

    private void CloseQuietly()
    {
        this.closingQuietly = true;
        try
        {
            this.window?.RequestRealClose();
        }
        finally
        {
            this.closingQuietly = false;
            this.window = null;
        }
    }
}
