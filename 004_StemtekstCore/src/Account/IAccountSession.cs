namespace Stemtekst.Core.Account;

/// <summary>The signed-in account, and the access token the dictation server wants.</summary>
public interface IAccountSession
{
    bool IsSignedIn { get; }

    event EventHandler? Changed;

    Task<bool> SignInAsync(CancellationToken ct = default);

    Task SignOutAsync();

    /// <summary>A valid access token, refreshed when needed; null when signed out.</summary>
    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);
}

public interface ITokenStore
{
    AccountTokens? Load();

    void Save(AccountTokens tokens);

    void Clear();
}

public sealed record AccountTokens(string AccessToken, string? RefreshToken, DateTimeOffset ExpiresAt);

public interface ISystemBrowserLauncher
{
    void Open(Uri uri);
}
