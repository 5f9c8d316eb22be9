using System.Threading.Channels;

namespace Stemtekst.Core.Audio;

/// <summary>
/// One microphone session: <see cref="Prime"/> opens the device and keeps early audio in a
/// pre-roll, <see cref="Begin"/> starts delivering chunks, <see cref="StopAsync"/> drains and
/// completes <see cref="Chunks"/>.
/// </summary>
public interface IAudioCapture : IAsyncDisposable
{
    ChannelReader<AudioChunk> Chunks { get; }

    event EventHandler<AudioCaptureFaultEventArgs>? Faulted;

    event EventHandler<AudioLevelEventArgs>? LevelSampled;

    void Prime();

    void Begin();

    Task StopAsync(CancellationToken cancellationToken = default);
}

/// <summary>PCM16, 16 kHz mono audio, numbered in capture order.</summary>
public sealed record AudioChunk(byte[] Pcm16, long SequenceIndex, long CapturedAtUtcTicks);

public enum AudioCaptureError
{
    Unknown,
    NoDevice,
    Denied,
    DeviceInUse,
    DeviceInvalidated,
    Timeout,
    Internal,
}

public sealed class AudioCaptureException(AudioCaptureError error, string message, Exception? inner)
    : Exception(message, inner)
{
    public AudioCaptureError Error { get; } = error;
}

public sealed class AudioCaptureFaultEventArgs(AudioCaptureError error, string message, Exception? cause) : EventArgs
{
    public AudioCaptureError Error { get; } = error;

    public string Message { get; } = message;

    public Exception? Cause { get; } = cause;
}

/// <summary>Input level on 0..1.</summary>
public sealed class AudioLevelEventArgs(float level) : EventArgs
{
    public float Level { get; } = level;
}

/// <summary>One place where every capture's faults are heard, whichever capture raised them.</summary>
public interface IAudioFaultBus
{
    event EventHandler<AudioCaptureFaultEventArgs>? Faulted;

    void Publish(AudioCaptureFaultEventArgs fault);
}

public interface IAudioCaptureFactory
{
    IAudioCapture Create();
}
