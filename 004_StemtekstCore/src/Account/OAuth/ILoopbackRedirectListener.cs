namespace Stemtekst.Core.Account.OAuth;

public interface ILoopbackRedirectListenerFactory
{
    ILoopbackRedirectListener Create();
}

/// <summary>Catches the browser's redirect back to this machine at the end of sign-in.</summary>
public interface ILoopbackRedirectListener : IDisposable
{
    Uri RedirectUri { get; }

    Task<OAuthRedirect> WaitForRedirectAsync(CancellationToken ct);
}

public sealed record OAuthRedirect(string? Code, string? State, string? Error);
