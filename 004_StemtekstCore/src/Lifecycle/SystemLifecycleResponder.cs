using Microsoft.Extensions.Logging;
using Stemtekst.Core.Hotkey;
using Stemtekst.Core.Recording;

namespace Stemtekst.Core.Lifecycle;

/// <summary>What the app does when Windows sleeps, wakes, locks or unlocks.</summary>
public sealed class SystemLifecycleResponder
{
    private readonly IHotkeyHook hook;
    private readonly IDictationOrchestrator orchestrator;
    private readonly ILogger<SystemLifecycleResponder> log;

    public SystemLifecycleResponder(IHotkeyHook hook, IDictationOrchestrator orchestrator, ILogger<SystemLifecycleResponder> log)
    {
        this.hook = hook;
        this.orchestrator = orchestrator;
        this.log = log;
    }

    // A dictation must not keep recording, nor paste into whatever has focus, once the user has left.
    public void OnSuspending() => this.CancelDictation("suspend");

    public void OnSessionLocked() => this.CancelDictation("session lock");

    // Windows may drop a low-level hook across sleep or a locked session.
    public void OnResumed() => this.ReinstallHook("resume");

    public void OnSessionUnlocked() => this.ReinstallHook("session unlock");

    private void CancelDictation(string reason)
    {
        this.log.LogInformation("Cancelling any dictation on {Reason}", reason);
        this.orchestrator.Cancel();
    }

    private void ReinstallHook(string reason)
    {
        this.log.LogInformation("Reinstalling the hotkey hook on {Reason}", reason);
        this.hook.RequestReinstall();
    }
}
