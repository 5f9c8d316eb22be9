namespace Stemtekst.Core.Account.OAuth;

/// <summary>The provider's half of the authorization-code flow with PKCE.</summary>
public interface IOAuthClient
{
    Uri BuildAuthorizationUri(Uri redirectUri, string state, string codeChallenge);

    Task<OAuthTokens> ExchangeCodeAsync(string code, string codeVerifier, Uri redirectUri, CancellationToken ct);

    Task<OAuthTokens> RefreshAsync(string refreshToken, CancellationToken ct);
}

/// <summary>RefreshToken is null when the provider keeps the one it issued before.</summary>
public sealed record OAuthTokens(string AccessToken, string? RefreshToken, TimeSpan ExpiresIn);

/// <summary>The provider refused the request; <see cref="Error"/> is the reply's <c>error</c>.</summary>
public sealed class OAuthException(string error) : Exception($"The sign-in provider refused the request: {error}")
{
    public string Error { get; } = error;
}
