using System.Buffers.Binary;

namespace Stemtekst.Core.Audio;

public static class AudioLevelMeter
{
    /// <summary>RMS of little-endian PCM16 on 0..1; speech sits low on that scale, so the gain lifts it for display.</summary>
    public static float Rms16(byte[] pcm16, double gain)
    {
        int samples = pcm16.Length / 2;
        if (samples == 0)
        {
            return 0f;
        }

        double sum = 0;
        for (int i = 0; i < samples; i++)
        {
            double s = BinaryPrimitives.ReadInt16LittleEndian(pcm16.AsSpan(i * 2, 2)) / 32768.0;
            sum += s * s;
        }

        return (float)Math.Min(1.0, Math.Sqrt(sum / samples) * gain);
    }
}
