/*
 * Hands out one-shot HTTP listeners on a loopback port for the sign-in redirect. Create finds a
 * free port by briefly binding a TcpListener to port 0, releases it, and has HttpListener take
 * that port. WaitForRedirectAsync answers any path other than the root with 404 and keeps waiting,
 * then serves a short page for the first root request and returns its code, state and error query
 * values.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stemtekst.Core.Account.OAuth;

/// <summary>Listens on http://127.0.0.1:{free port}/ for the provider's redirect (the loopback flow for desktop apps).</summary>
public sealed class LoopbackRedirectListenerFactory : ILoopbackRedirectListenerFactory
{
    private static readonly byte[] Page = Encoding.UTF8.GetBytes(
        "<!doctype html><html lang=\"nb\"><meta charset=\"utf-8\"><title>Stemtekst</title>" +
        "<p>Stemtekst har fått svaret. Du kan lukke denne fanen.</p></html>");

    public ILoopbackRedirectListener Create()
    {
        // Port 0 lets the system pick a port nothing else holds.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // This URI is both the HttpListener prefix and the redirect_uri the provider receives, so
        // the two match exactly, trailing slash included.
        return new Listener(new Uri($"http://127.0.0.1:{port}/"));
    }

    private sealed class Listener : ILoopbackRedirectListener
    {
        private readonly HttpListener http = new();

        public Listener(Uri redirectUri)
        {
            this.RedirectUri = redirectUri;
            this.http.Prefixes.Add(redirectUri.AbsoluteUri);
            // Started in the constructor, so the listener is already accepting requests when
            // Create returns.
            this.http.Start();
        }

        public Uri RedirectUri { get; }

        public async Task<OAuthRedirect> WaitForRedirectAsync(CancellationToken ct)
        {
            // Stopping the listener is what ends a pending GetContextAsync.
            using CancellationTokenRegistration stop = ct.Register(this.http.Stop);
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await this.http.GetContextAsync();
                }
                catch (Exception ex) when (ct.IsCancellationRequested && ex is HttpListenerException or ObjectDisposedException)
                {
                    // Only failures seen after cancellation become OperationCanceledException; any
                    // other listener error propagates unchanged.
                    throw new OperationCanceledException(ct);
                }

                // The browser may also ask for /favicon.ico; only the redirect itself counts.
                if (context.Request.Url?.AbsolutePath != "/")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                var query = context.Request.QueryString;
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(Page, ct);
                context.Response.Close();
                // A missing query key gives null, which the caller reads as no code, no state or
                // no error.
                return new OAuthRedirect(query["code"], query["state"], query["error"]);
            }
        }

        public void Dispose() => this.http.Close();
    }
}
