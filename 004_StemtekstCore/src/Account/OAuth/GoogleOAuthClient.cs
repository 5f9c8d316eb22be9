/*
 * Builds the browser's authorization address and turns token-endpoint replies into OAuthTokens.
 * The code exchange and the refresh both go through PostAsync, which adds the client id to the
 * form, reads the body as JSON and throws OAuthException when the reply carries an error, a
 * non-success status or no access token. A 5xx reply without an error field throws from
 * EnsureSuccessStatusCode instead, so callers can tell a provider fault from a refusal.
 */
using System.Text.Json;

namespace Stemtekst.Core.Account.OAuth;

/// <summary>OAuth 2.0 code flow with PKCE against Google, or whatever <see cref="OAuthConfig"/> names.</summary>
public sealed class GoogleOAuthClient : IOAuthClient
{
    private readonly HttpClient http;
    private readonly OAuthConfig config;

    public GoogleOAuthClient(HttpClient http, OAuthConfig config)
    {
        this.http = http;
        this.config = config;
    }

    public Uri BuildAuthorizationUri(Uri redirectUri, string state, string codeChallenge)
    {
        (string, string)[] query =
        [
            ("response_type", "code"), ("client_id", this.config.ClientId), ("redirect_uri", redirectUri.AbsoluteUri),
            ("scope", this.config.Scope), ("state", state), ("code_challenge", codeChallenge), ("code_challenge_method", "S256"),
        ];
        // Each value is escaped on its own, so a state or challenge holding reserved characters
        // stays a single parameter.
        return new(this.config.AuthorizationEndpoint.AbsoluteUri + "?" +
                   string.Join('&', query.Select(p => $"{p.Item1}={Uri.EscapeDataString(p.Item2)}")));
    }

    public Task<OAuthTokens> ExchangeCodeAsync(string code, string codeVerifier, Uri redirectUri, CancellationToken ct) =>
        this.PostAsync(new()
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["code_verifier"] = codeVerifier,
            ["redirect_uri"] = redirectUri.AbsoluteUri,
        }, ct);

    public Task<OAuthTokens> RefreshAsync(string refreshToken, CancellationToken ct) =>
        this.PostAsync(new() { ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken }, ct);

    private async Task<OAuthTokens> PostAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        // Added here rather than by each caller; both callers build a fresh dictionary per
        // request.
        form["client_id"] = this.config.ClientId;
        using HttpResponseMessage response = await this.http.PostAsync(this.config.TokenEndpoint, new FormUrlEncodedContent(form), ct);
        string body = await response.Content.ReadAsStringAsync(ct);
        using JsonDocument json = Parse(body);
        string? error = Text(json, "error");
        string? access = Text(json, "access_token");
        if (error is null && (int)response.StatusCode >= 500)
        {
            // A provider fault is no refusal: it must not sign the user out, so it fails as HTTP.
            response.EnsureSuccessStatusCode();
        }

        if (!response.IsSuccessStatusCode || error is not null || access is null)
        {
            throw new OAuthException(error ?? $"http_{(int)response.StatusCode}");
        }

        // A missing or non-integer expires_in falls back to 3600 seconds, so "expires_in":"10"
        // given as a string also yields one hour.
        int seconds = json.RootElement.TryGetProperty("expires_in", out JsonElement e) && e.TryGetInt32(out int s) ? s : 3600;
        return new(access, Text(json, "refresh_token"), TimeSpan.FromSeconds(seconds));
    }

    private static JsonDocument Parse(string body)
    {
        try
        {
            return JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            // An unparseable body, such as an HTML error page, becomes an empty object, so every
            // lookup returns null and the status code names the exception, for example http_400.
            return JsonDocument.Parse("{}");
        }
    }

    /// <summary>
    /// Yields null unless the root is an object holding this name as a JSON string; a number or
    /// array under the name counts as absent.
    /// </summary>
    private static string? Text(JsonDocument json, string name) =>
        json.RootElement.ValueKind == JsonValueKind.Object &&
        json.RootElement.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
