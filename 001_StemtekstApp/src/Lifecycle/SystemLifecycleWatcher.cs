using Microsoft.Win32;
using Stemtekst.Core.Lifecycle;

namespace Stemtekst.App.Lifecycle;

/// <summary>Forwards Windows sleep, wake, lock and unlock to the <see cref="SystemLifecycleResponder"/>.</summary>
internal sealed class SystemLifecycleWatcher(SystemLifecycleResponder responder) : IDisposable
{
    public void Start()
    {
        SystemEvents.PowerModeChanged += this.OnPowerModeChanged;
        SystemEvents.SessionSwitch += this.OnSessionSwitch;
    }

    // SystemEvents holds its handlers statically, so a missed unsubscribe would keep this alive.
    public void Dispose()
    {
        SystemEvents.PowerModeChanged -= this.OnPowerModeChanged;
        SystemEvents.SessionSwitch -= this.OnSessionSwitch;
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
        {
            responder.OnSuspending();
        }
        else if (e.Mode == PowerModes.Resume)
        {
            responder.OnResumed();
        }
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionLock)
        {
            responder.OnSessionLocked();
        }
        else if (e.Reason == SessionSwitchReason.SessionUnlock)
        {
            responder.OnSessionUnlocked();
        }
    }
}
