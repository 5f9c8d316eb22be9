/*
 * Checks that SystemLifecycleResponder maps each power or session event to exactly one call on its
 * collaborators. DispatchProxy.Create builds IHotkeyHook and IDictationOrchestrator objects whose
 * every call goes to Recorder.Invoke, which logs only the method name.
 */
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using Stemtekst.Core.Hotkey;
using Stemtekst.Core.Lifecycle;
using Stemtekst.Core.Recording;

namespace Stemtekst.Core.Tests.Lifecycle;

public class SystemLifecycleResponderTests
{
    [Fact]
    public void CancelsOnSuspendAndLockAndReinstallsTheHookOnResumeAndUnlock()
    {
        var hook = DispatchProxy.Create<IHotkeyHook, Recorder>();
        var orchestrator = DispatchProxy.Create<IDictationOrchestrator, Recorder>();
        var responder = new SystemLifecycleResponder(hook, orchestrator, NullLogger<SystemLifecycleResponder>.Instance);

        // One log for both, so each call's single effect is seen on its own.
        List<string> calls = ((Recorder)(object)hook).Calls = ((Recorder)(object)orchestrator).Calls;

        // Suspend and lock must cancel the orchestrator; resume and unlock must ask the hook to
        // reinstall.
        foreach (var (call, expected) in new (Action, string)[]
        {
            (responder.OnSuspending, "Cancel"), (responder.OnSessionLocked, "Cancel"),
            (responder.OnResumed, "RequestReinstall"), (responder.OnSessionUnlocked, "RequestReinstall"),
        })
        {
            call();
            // Single fails on zero calls or on more than one.
            Assert.Equal(expected, calls.Single());
            calls.Clear();
        }
    }

    public class Recorder : DispatchProxy
    {
        public List<string> Calls { get; set; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            this.Calls.Add(method!.Name);
            // Returning null is enough for the void methods these handlers call.
            return null;
        }
    }
}
