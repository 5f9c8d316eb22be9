using Stemtekst.Core.Audio;

namespace Stemtekst.Core.Transcribe;

public interface IDictationSocketFactory
{
    /// <summary>Opens a dictation stream; throws <see cref="DictationUnauthorizedException"/> when the token is refused.</summary>
    Task<IDictationSocket> ConnectAsync(string accessToken, bool translate, CancellationToken ct);
}

/// <summary>One dictation's stream of audio to the server, and its final text back.</summary>
public interface IDictationSocket : IAsyncDisposable
{
    Task SendAsync(AudioChunk chunk, CancellationToken ct);

    /// <summary>Ends the audio and waits for the transcript.</summary>
    Task<string> FinishAsync(CancellationToken ct);
}

public class DictationException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class DictationUnauthorizedException(string message, Exception? inner = null) : DictationException(message, inner);
