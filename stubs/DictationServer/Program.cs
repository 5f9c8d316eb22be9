// A stand-in for the dictation back end, the sign-in provider and the crash-report intake, so the
// app's own code can run against something on this machine. It is not a rebuilt product: there is
// no speech recognition and no real account; everything lives in memory until it stops.
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://localhost:5080");
}

var app = builder.Build();
app.UseWebSockets();

// The update feed: the files of the folder given by --updates, such as the output of `vpk pack`.
if (builder.Configuration["updates"] is { Length: > 0 } updates)
{
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(updates)),
        RequestPath = "/updates",
        // Feed files (releases.*.json, RELEASES, .nupkg) have no registered content type.
        ServeUnknownFileTypes = true,
    });
}

var codes = new ConcurrentDictionary<string, (string Challenge, string RedirectUri)>();
var refreshTokens = new ConcurrentDictionary<string, bool>();
var accessTokens = new ConcurrentDictionary<string, bool>();

// Unlike a real OAuth 2.0 authorization endpoint, this stub shows no sign-in page and ignores
// client_id and scope. A well-formed request is redirected back with a code at once.
app.MapGet("/oauth/authorize", (HttpRequest request) =>
{
    string redirectUri = request.Query["redirect_uri"].ToString();
    string challenge = request.Query["code_challenge"].ToString();
    if (request.Query["response_type"] != "code" || request.Query["code_challenge_method"] != "S256" ||
        challenge.Length == 0 || !Uri.TryCreate(redirectUri, UriKind.Absolute, out _))
    {
        return Results.BadRequest(new { error = "invalid_request" });
    }

    string code = NewToken();
    codes[code] = (challenge, redirectUri);
    return Results.Redirect(QueryHelpers.AddQueryString(redirectUri,
        new Dictionary<string, string?> { ["code"] = code, ["state"] = request.Query["state"] }));
});

app.MapPost("/oauth/token", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    var invalid = Results.BadRequest(new { error = "invalid_grant" });
    switch (form["grant_type"].ToString())
    {
        case "authorization_code":
            string verifier = form["code_verifier"].ToString();
            // One use only: the code is gone whether or not the exchange succeeds.
            if (!codes.TryRemove(form["code"].ToString(), out var grant) || grant.RedirectUri != form["redirect_uri"] ||
                Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != grant.Challenge)
            {
                return invalid;
            }

            string refresh = NewToken();
            refreshTokens[refresh] = true;
            // The response says expires_in is 3600 seconds, but this stub never drops the access
            // token. A real provider stops accepting it after that time.
            return Results.Json(new { access_token = IssueAccess(), refresh_token = refresh, expires_in = 3600, token_type = "Bearer" });
        case "refresh_token":
            return refreshTokens.ContainsKey(form["refresh_token"].ToString())
                ? Results.Json(new { access_token = IssueAccess(), expires_in = 3600, token_type = "Bearer" })
                : invalid;
        default:
            return invalid;
    }
});

app.Map("/v1/dictate", async (HttpContext context) =>
{
    string auth = context.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !accessTokens.ContainsKey(auth["Bearer ".Length..]))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    bool translate = context.Request.Query["mode"] == "translate";
    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[16 * 1024];
    long samples = 0;
    double sumOfSquares = 0;
    while (true)
    {
        using var message = new MemoryStream();
        WebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(buffer, context.RequestAborted);
            message.Write(buffer, 0, received.Count);
        }
        while (!received.EndOfMessage);

        if (received.MessageType == WebSocketMessageType.Close)
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, context.RequestAborted);
            return;
        }

        if (received.MessageType == WebSocketMessageType.Binary)
        {
            (long count, double squares) = Measure(message.ToArray());
            samples += count;
            sumOfSquares += squares;
            continue;
        }

        if (TypeOf(message.ToArray()) != "end")
        {
            await SendJson(socket, new { type = "error", message = "Ukjent melding; ventet {\"type\":\"end\"}." }, context.RequestAborted);
            continue;
        }

        await SendJson(socket, new { type = "final", text = Describe(samples, sumOfSquares, translate) }, context.RequestAborted);
        // Wait briefly for the client's half of the close; a client that just hangs up is fine too.
        using var closing = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", closing.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }

        return;
    }
});

// Unlike Sentry's ingest, which checks the DSN key and stores the event, this stub accepts any
// project without a key. It only prints the body's length and its first line, the envelope header,
// and then returns 200.
app.MapPost("/api/{project}/envelope/", async (string project, HttpRequest request) =>
{
    // Sentry gzips its envelopes by default.
    Stream body = request.Headers.ContentEncoding == "gzip" ? new GZipStream(request.Body, CompressionMode.Decompress) : request.Body;
    using var reader = new StreamReader(body);
    string text = await reader.ReadToEndAsync();
    Console.WriteLine($"Report for project {project}: {text.Length} characters; {text.Split('\n')[0]}");
    return Results.Ok();
});

app.Run();

string IssueAccess()
{
    string token = NewToken();
    accessTokens[token] = true;
    return token;
}

static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

static (long Count, double Squares) Measure(byte[] pcm16)
{
    double squares = 0;
    for (int i = 0; i + 1 < pcm16.Length; i += 2)
    {
        double sample = BinaryPrimitives.ReadInt16LittleEndian(pcm16.AsSpan(i));
        squares += sample * sample;
    }

    return (pcm16.Length / 2, squares);
}

static string? TypeOf(byte[] json)
{
    try
    {
        using JsonDocument document = JsonDocument.Parse(json);
        return document.RootElement.ValueKind == JsonValueKind.Object &&
               document.RootElement.TryGetProperty("type", out JsonElement type) ? type.GetString() : null;
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException)
    {
        return null;
    }
}

// Speech is not recognised: the "transcript" describes the audio it got, PCM16 at 16 kHz mono.
static string Describe(long samples, double sumOfSquares, bool translate)
{
    double seconds = samples / 16000.0;
    double level = samples == 0 ? 0 : Math.Sqrt(sumOfSquares / samples) / 32768 * 100;
    return translate
        ? string.Create(CultureInfo.InvariantCulture, $"[Translated] Received {seconds:0.0} seconds of audio at level {level:0} %.")
        : $"Mottok {seconds.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',')} sekunder lyd med nivå {level:0} %.";
}

static Task SendJson(WebSocket socket, object payload, CancellationToken ct) =>
    socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(payload), WebSocketMessageType.Text, true, ct);
