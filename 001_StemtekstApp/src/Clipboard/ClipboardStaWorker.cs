using System.Collections.Concurrent;

namespace Stemtekst.App.Clipboard;

/// <summary>
/// One STA thread for every clipboard call: OpenClipboard ties the clipboard to the opening thread,
/// and OLE clipboard formats expect an STA.
/// </summary>
internal sealed class ClipboardStaWorker : IDisposable
{
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread;
    private bool disposed;

    public ClipboardStaWorker()
    {
        thread = new Thread(() =>
        {
            foreach (var work in queue.GetConsumingEnumerable())
            {
                work();
            }
        })
        {
            IsBackground = true,
            Name = "Stemtekst clipboard",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Cancellation is honoured only until the work starts; stopping halfway could leave the
    /// clipboard open or a snapshot unowned.
    /// </summary>
    public Task<T> SubmitAsync<T>(Func<T> work, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() =>
        {
            if (ct.IsCancellationRequested)
            {
                completion.TrySetCanceled(ct);
                return;
            }

            try
            {
                completion.TrySetResult(work());
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        });
        return completion.Task;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Queued work still runs, so a pending restore is not lost at shutdown.
        queue.CompleteAdding();
        thread.Join();
        queue.Dispose();
    }
}
