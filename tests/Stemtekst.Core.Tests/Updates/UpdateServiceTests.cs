/*
 * Drives the update service on a fake clock, with the test class itself as the backend. Each
 * check's result comes from a queue of delegates, and the backend's calls and the gate's are
 * logged in one list. Polling starts one minute after Start and then repeats every four hours. A
 * check that throws is expected not to stop polling. The first check that reports a pending update
 * raises UpdatePending once and ends polling. RestartToApplyUpdate is expected to do nothing until
 * an update is pending, and then to release the gate before applying.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Stemtekst.Core.Lifecycle;
using Stemtekst.Core.Updates;

namespace Stemtekst.Core.Tests.Updates;

public class UpdateServiceTests : IUpdateBackend
{
    private static readonly UpdatePollOptions Options = new(TimeSpan.FromMinutes(1), TimeSpan.FromHours(4));
    private readonly List<string> calls = [];
    private readonly Queue<Func<bool>> checks = new();
    private readonly FakeTimeProvider time = new();

    [Fact]
    public void PollsThroughFailuresAndRaisesUpdatePendingOnceThenStops()
    {
        this.checks.Enqueue(() => false);
        this.checks.Enqueue(() => throw new HttpRequestException("feed down"));
        this.checks.Enqueue(() => true);
        using var service = this.CreateService();
        int raised = 0;
        service.UpdatePending += (_, _) => raised++;
        service.Start();

        this.time.Advance(Options.FirstCheckAfter);
        // The first check returns false and the second throws, so no event has been raised yet.
        this.time.Advance(Options.Interval);
        Assert.Equal(0, raised);
        this.time.Advance(Options.Interval);
        // The third check returns true and raises the event. The fourth interval must make no
        // call, so the call count stays at 3.
        this.time.Advance(Options.Interval);

        Assert.Equal(1, raised);
        Assert.Equal(3, this.calls.Count);
    }

    [Fact]
    public void RestartReleasesTheGateBeforeApplyingAndOnlyWhenAnUpdateIsPending()
    {
        using var service = this.CreateService();
        // No update is pending here, so neither the gate nor the backend may be touched.
        service.RestartToApplyUpdate();
        Assert.Empty(this.calls);

        this.checks.Enqueue(() => true);
        service.Start();
        this.time.Advance(Options.FirstCheckAfter);
        service.RestartToApplyUpdate();

        Assert.Equal(["check", "gate released", "apply"], this.calls);
    }

    private UpdateService CreateService() =>
        new(this, Options, new Gate(this.calls), this.time, NullLogger<UpdateService>.Instance);

    Task<bool> IUpdateBackend.DownloadPendingUpdateAsync(CancellationToken ct)
    {
        this.calls.Add("check");
        // Each check runs the next queued delegate, which may throw. Dequeue on an empty queue
        // throws InvalidOperationException.
        return Task.FromResult(this.checks.Dequeue()());
    }

    void IUpdateBackend.ApplyAndRestart() => this.calls.Add("apply");

    private sealed class Gate(List<string> calls) : ISingleInstanceGate
    {
        public bool TryAcquire() => true;
        public void Dispose() => calls.Add("gate released");
    }
}
