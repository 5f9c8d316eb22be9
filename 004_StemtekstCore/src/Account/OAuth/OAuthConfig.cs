namespace Stemtekst.Core.Account.OAuth;

public sealed record OAuthConfig(string ClientId, Uri AuthorizationEndpoint, Uri TokenEndpoint, string Scope)
{
    /// <summary>
    /// Google's endpoints, unless <c>STEMTEKST_OAUTH_BASE</c> points sign-in at another provider
    /// (such as the stand-in server) with <c>{base}/authorize</c> and <c>{base}/token</c>.
    /// </summary>
    public static OAuthConfig Google
    {
        get
        {
            string clientId = Environment.GetEnvironmentVariable("STEMTEKST_OAUTH_CLIENT_ID") is { Length: > 0 } id
                ? id
                : "stemtekst-desktop";
            string? baseUri = Environment.GetEnvironmentVariable("STEMTEKST_OAUTH_BASE")?.TrimEnd('/');
            return string.IsNullOrEmpty(baseUri)
                ? new(clientId, new("https://accounts.google.com/o/oauth2/v2/auth"), new("https://oauth2.googleapis.com/token"), "openid email")
                : new(clientId, new(baseUri + "/authorize"), new(baseUri + "/token"), "openid email");
        }
    }
}
