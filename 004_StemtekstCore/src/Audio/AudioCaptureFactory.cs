namespace Stemtekst.Core.Audio;

/// <summary>
/// A capture is single-use, so each recording gets a fresh one from the container; its faults are
/// forwarded to the bus so listeners need not follow each capture.
/// </summary>
public sealed class AudioCaptureFactory(IServiceProvider services, IAudioFaultBus faults) : IAudioCaptureFactory
{
    public IAudioCapture Create()
    {
        var capture = services.GetService(typeof(IAudioCapture)) as IAudioCapture
            ?? throw new InvalidOperationException("Ingen lydopptaker er registrert.");
        capture.Faulted += (_, fault) => faults.Publish(fault);
        return capture;
    }
}
