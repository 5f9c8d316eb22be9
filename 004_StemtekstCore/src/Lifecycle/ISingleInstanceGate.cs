namespace Stemtekst.Core.Lifecycle;

/// <summary>Held by the one running instance; Dispose lets the next one take it.</summary>
public interface ISingleInstanceGate : IDisposable
{
    bool TryAcquire();
}

/// <summary>The login entry that starts the app with Windows.</summary>
public interface ILaunchOnStartup
{
    bool IsRegistered { get; }

    void SyncWith(bool enabled);
}
