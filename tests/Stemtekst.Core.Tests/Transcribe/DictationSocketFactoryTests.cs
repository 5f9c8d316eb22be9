/*
 * Runs the dictation socket factory against a local HttpListener that acts as the server. The
 * constructor points the factory at this listener through the STEMTEKST_SERVER environment
 * variable. One test replays the WebSocket traffic and checks the Authorization header, the mode
 * query, the size of each binary audio frame and the closing text message. The other test refuses
 * the upgrade with a 401 and expects DictationUnauthorizedException.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Stemtekst.Core.Audio;
using Stemtekst.Core.Transcribe;

namespace Stemtekst.Core.Tests.Transcribe;

/// <summary>
/// Environment variables are shared by the whole process, so parallel runs are turned off for this
/// collection.
/// </summary>
[CollectionDefinition(nameof(DictationServerCollection), DisableParallelization = true)]
public sealed class DictationServerCollection;

// Sets STEMTEKST_SERVER, so it runs alone.
[Collection(nameof(DictationServerCollection))]
public sealed class DictationSocketFactoryTests : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly DictationSocketFactory factory = new(Serilog.Core.Logger.None);

    public DictationSocketFactoryTests()
    {
        // Binding to port 0 lets the OS pick a free port. The probe is stopped so that the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        this.listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        this.listener.Start();
        Environment.SetEnvironmentVariable("STEMTEKST_SERVER", $"http://127.0.0.1:{port}");
    }

    public void Dispose()
    {
        // Clearing the variable keeps later tests from reaching a listener that is already closed.
        Environment.SetEnvironmentVariable("STEMTEKST_SERVER", null);
        this.listener.Close();
    }

    [Fact]
    public async Task Streams_audio_as_binary_frames_and_returns_the_final_text()
    {
        var server = Task.Run(async () =>
        {
            var context = await this.listener.GetContextAsync();
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            // The header and query are recorded first and become the start of the string the
            // server task returns.
            var received = $"{context.Request.Headers["Authorization"]} {context.Request.Url!.Query}";
            // The buffer has 9000 bytes so that the whole 8000-byte chunk fits.
            var buffer = new byte[9000];
            var length = 0;
            while (true)
            {
                // Each receive writes into the rest of the buffer, so fragments of one message add
                // up in place.
                var frame = await socket.ReceiveAsync(buffer.AsMemory(length), default);
                length += frame.Count;
                // A finished text message counts as the client's end marker. The server then sends
                // the final transcript and returns the recorded text together with that marker.
                if (frame.MessageType == WebSocketMessageType.Text && frame.EndOfMessage)
                {
                    var reply = """{"type":"final","text":"Hallo verden"}"""u8.ToArray();
                    await socket.SendAsync(reply, WebSocketMessageType.Text, true, default);
                    return $"{received} {Encoding.UTF8.GetString(buffer, 0, length)}";
                }

                // A finished binary message adds its byte count to the record, and length goes
                // back to 0 for the next frame.
                if (frame.EndOfMessage)
                {
                    received += $" {length} bytes,";
                    length = 0;
                }
            }
        });

        await using (var socket = await this.factory.ConnectAsync("tok", translate: true, default))
        {
            await socket.SendAsync(new AudioChunk(new byte[8000], 1, 0), default);
            await socket.SendAsync(new AudioChunk(new byte[100], 2, 0), default);
            Assert.Equal("Hallo verden", await socket.FinishAsync(default));
        }

        // Traced: "Bearer tok", then "?mode=translate" for translate: true, then one entry per
        // audio chunk, then the end message.
        Assert.Equal("""Bearer tok ?mode=translate 8000 bytes, 100 bytes, {"type":"end"}""", await server);
    }

    [Fact]
    public async Task A_dictation_asks_for_dictate_mode_and_a_refused_token_throws_unauthorized()
    {
        var server = Task.Run(async () =>
        {
            var context = await this.listener.GetContextAsync();
            // The request gets 401 and is closed without a WebSocket upgrade.
            context.Response.StatusCode = 401;
            context.Response.Close();
            return context.Request.Url!.Query;
        });

        await Assert.ThrowsAsync<DictationUnauthorizedException>(() => this.factory.ConnectAsync("old", false, default));
        // translate: false is expected to put "?mode=dictate" in the query.
        Assert.Equal("?mode=dictate", await server);
    }
}
