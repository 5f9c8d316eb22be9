/*
 * Runs AccountSession against fakes for everything except the loopback redirect listener. Those
 * fakes are an in-memory token store, a browser that reads the authorization URL and then really
 * requests the redirect from the listener, and an HttpMessageHandler that answers the token
 * endpoint. A FakeTimeProvider fixes "now", so token expiry times can be compared exactly. Each
 * test builds its session through Session. It then checks the token store, IsSignedIn and how
 * often Changed fired after sign-in, refresh, refusal and provider failure.
 */
using System.Buffers.Text;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Stemtekst.Core.Account;
using Stemtekst.Core.Account.OAuth;

namespace Stemtekst.Core.Tests.Account;

public sealed class AccountSessionTests
{
    /// <summary>
    /// Both fakes check requests against these two URIs, so the session must send its requests to
    /// them.
    /// </summary>
    private static readonly OAuthConfig Config = new("client-1", new("https://provider.test/authorize"), new("https://provider.test/token"), "openid email");

    private readonly MemoryTokenStore store = new();
    /// <summary>
    /// Because the clock is fixed, an expires_in of 3600 becomes exactly 09:00 on this date.
    /// </summary>
    private readonly FakeTimeProvider time = new(new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.Zero));

    [Fact]
    public async Task SignIn_through_the_browser_and_loopback_redirect_ends_signed_in()
    {
        NameValueCollection? authorize = null;
        // Echoing the state from the authorization URL is what a well-behaved provider does, so
        // the listener accepts the redirect.
        var browser = new PlayingBrowser(q => { authorize = q; return ("the-code", q["state"]!); });
        var tokenEndpoint = new TokenEndpoint(form =>
        {
            Assert.Equal("authorization_code", form["grant_type"]);
            Assert.Equal("the-code", form["code"]);
            Assert.Equal(authorize!["redirect_uri"], form["redirect_uri"]);
            // PKCE S256 check: the challenge must equal the base64url of the SHA-256 of the
            // verifier's ASCII bytes. The test recomputes it from the verifier posted to the token
            // endpoint and compares it with the challenge sent earlier in the authorization URL.
            string challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"]!)));
            Assert.Equal(authorize["code_challenge"], challenge);
            return Json(HttpStatusCode.OK, """{"access_token":"a1","refresh_token":"r1","expires_in":3600}""");
        });
        AccountSession session = this.Session(browser, tokenEndpoint);
        int changed = 0;
        session.Changed += (_, _) => changed++;

        Assert.True(await session.SignInAsync());
        // Awaiting the browser's request ensures the listener has answered, so no request is still
        // running when the test ends.
        await browser.Visit!;

        Assert.Equal("S256", authorize!["code_challenge_method"]);
        Assert.Equal("client-1", authorize["client_id"]);
        Assert.StartsWith("http://127.0.0.1:", authorize["redirect_uri"]);
        Assert.True(session.IsSignedIn);
        // 08:00 plus the 3600 seconds from the response gives an expiry of 09:00.
        Assert.Equal(new AccountTokens("a1", "r1", this.time.GetUtcNow().AddHours(1)), this.store.Tokens);
        Assert.Equal(1, changed);
    }

    [Fact]
    public async Task A_redirect_with_the_wrong_state_is_refused_and_nothing_is_exchanged()
    {
        // "forged" differs from the state the session put in the URL, so the code must be rejected
        // before any exchange.
        var browser = new PlayingBrowser(_ => ("the-code", "forged"));
        var tokenEndpoint = new TokenEndpoint(_ => throw new InvalidOperationException("no exchange expected"));

        Assert.False(await this.Session(browser, tokenEndpoint).SignInAsync());
        await browser.Visit!;

        Assert.Null(this.store.Tokens);
        Assert.Equal(0, tokenEndpoint.Calls);
    }

    [Fact]
    public async Task An_expiring_token_is_refreshed_and_keeps_its_refresh_token()
    {
        // With only 30 seconds left the token counts as expiring. The refresh reply has no
        // refresh_token, so the stored one, r1, must carry over.
        this.store.Tokens = new("old", "r1", this.time.GetUtcNow().AddSeconds(30));
        var tokenEndpoint = new TokenEndpoint(form =>
        {
            Assert.Equal("refresh_token", form["grant_type"]);
            Assert.Equal("r1", form["refresh_token"]);
            return Json(HttpStatusCode.OK, """{"access_token":"new","expires_in":600}""");
        });

        Assert.Equal("new", await this.Session(new PlayingBrowser(null!), tokenEndpoint).GetAccessTokenAsync());
        // An expires_in of 600 seconds gives ten minutes from the fixed now.
        Assert.Equal(new AccountTokens("new", "r1", this.time.GetUtcNow().AddMinutes(10)), this.store.Tokens);
    }

    [Fact]
    public async Task A_refused_refresh_signs_out()
    {
        // Five minutes left is enough that the first call returns "old" without refreshing. If it
        // refreshed, the 400 reply would already sign the user out. Advancing the clock five
        // minutes makes the second call refresh and be refused.
        this.store.Tokens = new("old", "r1", this.time.GetUtcNow().AddMinutes(5));
        var tokenEndpoint = new TokenEndpoint(_ => Json(HttpStatusCode.BadRequest, """{"error":"invalid_grant"}"""));
        AccountSession session = this.Session(new PlayingBrowser(null!), tokenEndpoint);
        int changed = 0;
        session.Changed += (_, _) => changed++;

        Assert.Equal("old", await session.GetAccessTokenAsync());
        this.time.Advance(TimeSpan.FromMinutes(5));
        Assert.Null(await session.GetAccessTokenAsync());

        Assert.Null(this.store.Tokens);
        Assert.False(session.IsSignedIn);
        // Changed fires once, for the sign-out caused by invalid_grant.
        Assert.Equal(1, changed);
    }

    [Fact]
    public async Task A_provider_fault_on_refresh_keeps_the_user_signed_in()
    {
        // Expiry equal to now forces a refresh. The 503 surfaces as HttpRequestException and
        // leaves the stored tokens in place.
        this.store.Tokens = new("old", "r1", this.time.GetUtcNow());
        var tokenEndpoint = new TokenEndpoint(_ => Json(HttpStatusCode.ServiceUnavailable, "Service Unavailable"));
        AccountSession session = this.Session(new PlayingBrowser(null!), tokenEndpoint);

        await Assert.ThrowsAsync<HttpRequestException>(() => session.GetAccessTokenAsync());
        Assert.True(session.IsSignedIn);
    }

    /// <summary>
    /// The HttpClient over TokenEndpoint routes every post from GoogleOAuthClient into the fake.
    /// </summary>
    private AccountSession Session(PlayingBrowser browser, TokenEndpoint tokenEndpoint) =>
        new(this.store, browser, new LoopbackRedirectListenerFactory(),
            new GoogleOAuthClient(new HttpClient(tokenEndpoint), Config), this.time, NullLogger<AccountSession>.Instance);

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Tokens is public so tests can seed the store and read back what the session saved.
    /// </summary>
    private sealed class MemoryTokenStore : ITokenStore
    {
        public AccountTokens? Tokens { get; set; }

        public AccountTokens? Load() => this.Tokens;

        public void Save(AccountTokens tokens) => this.Tokens = tokens;

        public void Clear() => this.Tokens = null;
    }

    /// <summary>Plays the user's browser: reads the authorization URL, then follows the redirect to the loopback listener.</summary>
    private sealed class PlayingBrowser(Func<NameValueCollection, (string Code, string State)> answer) : ISystemBrowserLauncher
    {
        /// <summary>
        /// Stays null until Open runs; tests await it after sign-in.
        /// </summary>
        public Task<string>? Visit { get; private set; }

        public void Open(Uri uri)
        {
            // Compares the URI without its query to the authorization endpoint.
            Assert.Equal(Config.AuthorizationEndpoint.AbsoluteUri, uri.GetLeftPart(UriPartial.Path));
            NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
            (string code, string state) = answer(query);
            // Builds the provider's redirect: the redirect_uri from the query plus the escaped
            // code and state.
            var redirect = new Uri($"{query["redirect_uri"]}?code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(state)}");
            // Not awaited here, so Open returns while the listener handles the request, as a real
            // browser would.
            this.Visit = new HttpClient().GetStringAsync(redirect);
        }
    }

    private sealed class TokenEndpoint(Func<NameValueCollection, HttpResponseMessage> reply) : HttpMessageHandler
    {
        public int Calls { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Counted before the assertions run, so even a rejected request shows up in Calls.
            this.Calls++;
            Assert.Equal(Config.TokenEndpoint, request.RequestUri);
            // Parses the form-urlencoded body into name/value pairs for the test's reply function.
            return reply(HttpUtility.ParseQueryString(await request.Content!.ReadAsStringAsync(ct)));
        }
    }
}
