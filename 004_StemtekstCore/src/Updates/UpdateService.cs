/*
 * Polls the backend on a TimeProvider timer. Each tick starts CheckAsync without awaiting it. A
 * successful download sets pending, stops the timer and raises UpdatePending. After that,
 * RestartToApplyUpdate releases the single-instance gate and hands over to the backend. Dispose
 * cancels a download in progress and stops the timer.
 */
using Microsoft.Extensions.Logging;
using Stemtekst.Core.Lifecycle;

namespace Stemtekst.Core.Updates;

/// <summary>Polls for an update until one is downloaded, then waits for the user to restart into it.</summary>
public sealed class UpdateService : IUpdateService
{
    private readonly IUpdateBackend backend;
    private readonly UpdatePollOptions options;
    private readonly ISingleInstanceGate gate;
    private readonly TimeProvider time;
    private readonly ILogger<UpdateService> log;
    private readonly CancellationTokenSource stopping = new();
    private ITimer? timer;
    /// <summary>
    /// This is 0 or 1. Interlocked.Exchange sets it to 1 while a check runs, so a tick landing
    /// during a slow download returns at once.
    /// </summary>
    private int checking;
    private volatile bool pending;

    public UpdateService(IUpdateBackend backend, UpdatePollOptions options, ISingleInstanceGate gate, TimeProvider time, ILogger<UpdateService> log)
    {
        this.backend = backend;
        this.options = options;
        this.gate = gate;
        this.time = time;
        this.log = log;
    }

    public event EventHandler? UpdatePending;

    public void Start()
    {
        // Calling Start again keeps the existing timer.
        this.timer ??= this.time.CreateTimer(this.OnTick, null, this.options.FirstCheckAfter, this.options.Interval);
    }

    public void RestartToApplyUpdate()
    {
        if (!this.pending)
        {
            // Until a download has completed, this call does nothing.
            return;
        }

        this.log.LogInformation("Restarting to apply the downloaded update");
        // The restarted process must be able to take the gate straight away.
        this.gate.Dispose();
        this.backend.ApplyAndRestart();
    }

    public void Dispose()
    {
        this.stopping.Cancel();
        this.timer?.Dispose();
    }

    /// <summary>
    /// The task is discarded. CheckAsync catches its own exceptions, so none reach the timer.
    /// </summary>
    private void OnTick(object? state) => _ = this.CheckAsync();

    private async Task CheckAsync()
    {
        // A slow download must not overlap the next tick.
        if (this.pending || Interlocked.Exchange(ref this.checking, 1) == 1)
        {
            return;
        }

        try
        {
            if (!await this.backend.DownloadPendingUpdateAsync(this.stopping.Token))
            {
                return;
            }

            this.pending = true;
            // UpdatePending is raised at most once, because later ticks see pending and return
            // before checking.
            this.timer?.Dispose();
            this.log.LogInformation("Update downloaded; waiting for a restart");
            this.UpdatePending?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) when (this.stopping.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            this.log.LogWarning(ex, "Update check failed; trying again at the next interval");
        }
        finally
        {
            Volatile.Write(ref this.checking, 0);
        }
    }
}
