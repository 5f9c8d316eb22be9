/*
 * Relays each published fault to the current Faulted subscribers, synchronously on the publisher's
 * thread.
 */
namespace Stemtekst.Core.Audio;

public sealed class AudioFaultBus : IAudioFaultBus
{
    public event EventHandler<AudioCaptureFaultEventArgs>? Faulted;

    public void Publish(AudioCaptureFaultEventArgs fault) => this.Faulted?.Invoke(this, fault);
}
