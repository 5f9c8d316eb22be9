namespace Stemtekst.Core.Lifecycle;

/// <summary>A named mutex that only one running Stemtekst process holds.</summary>
public sealed class SingleInstanceGate : ISingleInstanceGate
{
    private readonly Mutex mutex;
    // A Mutex is thread-affine: only the thread that took it may release it.
    private int ownerThreadId;
    private bool disposed;

    public SingleInstanceGate(string name = @"Local\Stemtekst.SingleInstance")
    {
        this.mutex = new Mutex(initiallyOwned: false, name);
    }

    public bool TryAcquire()
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);
        if (this.ownerThreadId != 0)
        {
            return true;
        }

        bool acquired;
        try
        {
            acquired = this.mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The previous holder died without releasing; ownership still passes to us.
            acquired = true;
        }

        if (acquired)
        {
            this.ownerThreadId = Environment.CurrentManagedThreadId;
        }

        return acquired;
    }

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        this.disposed = true;
        // From another thread the release would throw; closing our handle still lets the mutex go
        // once this process exits.
        if (this.ownerThreadId == Environment.CurrentManagedThreadId)
        {
            this.mutex.ReleaseMutex();
        }

        this.mutex.Dispose();
    }
}
