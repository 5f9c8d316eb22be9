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

        responder.OnSuspending();
        responder.OnSessionLocked();
        responder.OnResumed();
        responder.OnSessionUnlocked();

        Assert.Equal(["Cancel", "Cancel"], ((Recorder)(object)orchestrator).Calls);
        Assert.Equal(["RequestReinstall", "RequestReinstall"], ((Recorder)(object)hook).Calls);
    }

    public class Recorder : DispatchProxy
    {
        public List<string> Calls { get; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            this.Calls.Add(method!.Name);
            return null;
        }
    }
}
