using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Stemtekst.Core.Account.OAuth;

namespace Stemtekst.Core.Account;

/// <summary>
/// Signs in through the system browser (authorization code with PKCE, redirected to a loopback
/// listener) and keeps the stored tokens fresh.
/// </summary>
public sealed class AccountSession : IAccountSession
{
    // Refreshing this early keeps a token from expiring while a dictation is still streaming.
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);

    private readonly ITokenStore store;
    private readonly ISystemBrowserLauncher browser;
    private readonly ILoopbackRedirectListenerFactory listeners;
    private readonly IOAuthClient oauth;
    private readonly TimeProvider time;
    private readonly ILogger<AccountSession> log;

    public AccountSession(ITokenStore store, ISystemBrowserLauncher browser, ILoopbackRedirectListenerFactory listeners,
        IOAuthClient oauth, TimeProvider time, ILogger<AccountSession> log)
    {
        this.store = store;
        this.browser = browser;
        this.listeners = listeners;
        this.oauth = oauth;
        this.time = time;
        this.log = log;
    }

    public bool IsSignedIn => this.store.Load() is not null;

    public event EventHandler? Changed;

    public async Task<bool> SignInAsync(CancellationToken ct = default)
    {
        string state = RandomToken();
        string verifier = RandomToken();
        string challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        using ILoopbackRedirectListener listener = this.listeners.Create();
        this.browser.Open(this.oauth.BuildAuthorizationUri(listener.RedirectUri, state, challenge));
        OAuthRedirect redirect = await listener.WaitForRedirectAsync(ct);
        // A redirect carrying someone else's state may be a forged one, so its code is never exchanged.
        if (redirect.Error is not null || redirect.Code is null || redirect.State != state)
        {
            this.log.LogWarning("Sign-in redirect not accepted (error {Error}, state matched {StateMatched})",
                redirect.Error, redirect.State == state);
            return false;
        }

        OAuthTokens tokens;
        try
        {
            tokens = await this.oauth.ExchangeCodeAsync(redirect.Code, verifier, listener.RedirectUri, ct);
        }
        catch (OAuthException ex)
        {
            this.log.LogWarning("Sign-in code exchange refused: {Error}", ex.Error);
            return false;
        }

        this.Save(tokens, tokens.RefreshToken);
        this.log.LogInformation("Signed in");
        this.Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public Task SignOutAsync()
    {
        this.store.Clear();
        this.log.LogInformation("Signed out");
        this.Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        AccountTokens? tokens = this.store.Load();
        if (tokens is null || tokens.ExpiresAt - this.time.GetUtcNow() >= RefreshMargin)
        {
            return tokens?.AccessToken;
        }

        try
        {
            if (tokens.RefreshToken is null)
            {
                throw new OAuthException("no_refresh_token");
            }

            OAuthTokens fresh = await this.oauth.RefreshAsync(tokens.RefreshToken, ct);
            // Providers often leave the refresh token out of a refresh reply; the old one stays valid.
            return this.Save(fresh, fresh.RefreshToken ?? tokens.RefreshToken).AccessToken;
        }
        catch (OAuthException ex)
        {
            this.log.LogWarning("Token refresh refused ({Error}); signing out", ex.Error);
            await this.SignOutAsync();
            return null;
        }
    }

    private AccountTokens Save(OAuthTokens tokens, string? refreshToken)
    {
        var saved = new AccountTokens(tokens.AccessToken, refreshToken, this.time.GetUtcNow() + tokens.ExpiresIn);
        this.store.Save(saved);
        return saved;
    }

    // 32 random bytes give a 43-character value, the shortest PKCE verifier allowed.
    private static string RandomToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
}
