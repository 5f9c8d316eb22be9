namespace Stemtekst.App.Lifecycle;

/// <summary>
/// Lets a refused second launch ask the running instance to surface a window.
/// </summary>
internal sealed class SecondLaunchSignal : IDisposable
{
    private readonly EventWaitHandle signal = new(false, EventResetMode.AutoReset, @"Local\Stemtekst.Activate");
    private RegisteredWaitHandle? registration;

    public void Raise() => this.signal.Set();

    /// <summary>Calls <paramref name="onSignal"/> on a pool thread each time a second launch raises the signal.</summary>
    public void Listen(Action onSignal)
    {
        this.registration ??= ThreadPool.RegisterWaitForSingleObject(
            this.signal, (_, _) => onSignal(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    public void Dispose()
    {
        this.registration?.Unregister(null);
        this.signal.Dispose();
    }
}
