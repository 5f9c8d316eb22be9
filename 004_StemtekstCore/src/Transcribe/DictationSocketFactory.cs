/*
 * Opens an authenticated WebSocket to the dictation endpoint and wraps it as an IDictationSocket.
 * Audio chunks go up as binary messages. FinishAsync sends the end message, then reads text
 * messages until one has type final or error. DisposeAsync closes the output side within a second
 * and then disposes the socket. Connect failures other than cancellation become
 * DictationUnauthorizedException on HTTP 401 and DictationException otherwise. The socket is
 * disposed on every failure path.
 */
using System.Buffers;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Serilog;
using Stemtekst.Core.Audio;

namespace Stemtekst.Core.Transcribe;

/// <summary>Opens the dictation WebSocket at <see cref="ServiceEndpoints.Dictation"/>.</summary>
public sealed class DictationSocketFactory(ILogger log) : IDictationSocketFactory
{
    /// <summary>
    /// A single array is shared by every socket and sent as one complete text message.
    /// </summary>
    private static readonly byte[] EndMessage = """{"type":"end"}"""u8.ToArray();

    public async Task<IDictationSocket> ConnectAsync(string accessToken, bool translate, CancellationToken ct)
    {
        var uri = ServiceEndpoints.Dictation(translate);
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);
        // Without the response details a refused upgrade is indistinguishable from a network error.
        socket.Options.CollectHttpResponseDetails = true;
        try
        {
            await socket.ConnectAsync(uri, ct).ConfigureAwait(false);
            return new DictationSocket(socket);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The status must be read before Dispose. It is filled only because
            // CollectHttpResponseDetails was set; when no HTTP response arrived it is 0, which is
            // logged as HTTP 0.
            var status = socket.HttpStatusCode;
            socket.Dispose();
            log.Warning(ex, "Dictation socket to {Uri} failed (HTTP {Status})", uri, (int)status);
            throw status == HttpStatusCode.Unauthorized
                ? new DictationUnauthorizedException("The server refused the access token.", ex)
                : new DictationException("Could not reach the dictation server.", ex);
        }
        catch
        {
            // Cancellation comes here: the socket is disposed and the OperationCanceledException
            // is rethrown unchanged.
            socket.Dispose();
            throw;
        }
    }

    private sealed class DictationSocket(ClientWebSocket socket) : IDictationSocket
    {
        public Task SendAsync(AudioChunk chunk, CancellationToken ct) =>
            socket.SendAsync(chunk.Pcm16, WebSocketMessageType.Binary, true, ct);

        public async Task<string> FinishAsync(CancellationToken ct)
        {
            await socket.SendAsync(EndMessage, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            // The loop ends when ReceiveTextAsync returns null on a Close message, which is then
            // reported below as a missing transcript.
            while (await this.ReceiveTextAsync(ct).ConfigureAwait(false) is { } message)
            {
                using var json = JsonDocument.Parse(message);
                var root = json.RootElement;
                // Other message types (progress and the like) are not ours to act on.
                switch (root.TryGetProperty("type", out var type) ? type.GetString() : null)
                {
                    case "final":
                        // A final message without a text property makes GetProperty throw. A null
                        // text gives an empty transcript.
                        return root.GetProperty("text").GetString() ?? "";
                    case "error":
                        throw new DictationException(
                            root.TryGetProperty("message", out var error) ? error.GetString() ?? "" : "");
                }
            }

            throw new DictationException("The server closed the dictation without a transcript.");
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // A close frame is sent only while the socket is Open. If the server has already
                // closed, the socket is only disposed.
                if (socket.State == WebSocketState.Open)
                {
                    // Bounded, so a server that has stopped reading cannot hold up the next dictation.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
            }
            finally
            {
                socket.Dispose();
            }
        }

        /// <summary>The next whole text message; null when the server closes.</summary>
        private async Task<string?> ReceiveTextAsync(CancellationToken ct)
        {
            // A fresh buffer is used for each call. Binary messages are read in full, cleared at
            // their end, and reading continues.
            var buffer = new ArrayBufferWriter<byte>();
            while (true)
            {
                // Each receive asks for at least 4096 free bytes, so a longer message grows the
                // buffer over several receives. Example: a 6000-byte text message arriving as 4096
                // and 1904 bytes is decoded once, after the second receive.
                var result = await socket.ReceiveAsync(buffer.GetMemory(4096), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }

                buffer.Advance(result.Count);
                if (result.EndOfMessage)
                {
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        return Encoding.UTF8.GetString(buffer.WrittenSpan);
                    }

                    buffer.Clear();
                }
            }
        }
    }
}
