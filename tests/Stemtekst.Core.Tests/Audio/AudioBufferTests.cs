/*
 * Checks that PreRollBuffer keeps only its newest chunks and counts the ones it drops. Also checks
 * that AudioLevelMeter.Rms16 gives 0 for silence and never exceeds 1 after gain.
 */
using Stemtekst.Core.Audio;

namespace Stemtekst.Core.Tests.Audio;

public class AudioBufferTests
{
    [Fact]
    public void PreRollKeepsNewestChunksInOrderAndCountsDropped()
    {
        // Capacity 2 with chunks 1 to 5: chunks 1, 2 and 3 are dropped, 4 and 5 remain in order,
        // and DroppedCount is 3.
        var buffer = new PreRollBuffer(2);
        for (int i = 1; i <= 5; i++)
        {
            buffer.Add(new AudioChunk([], i, 0));
        }

        Assert.Equal([4L, 5L], buffer.Drain().Select(c => c.SequenceIndex));
        Assert.Equal(3, buffer.DroppedCount);
        // Drain empties the buffer, so a second Drain returns nothing.
        Assert.Empty(buffer.Drain());
    }

    [Fact]
    public void LevelIsZeroForSilenceAndClampedForFullScale()
    {
        Assert.Equal(0f, AudioLevelMeter.Rms16(new byte[64], 8.0));

        // Alternating +max/-max: RMS is ~1 before gain; the gain must not push it past 1.
        var loud = new byte[64];
        for (int i = 0; i < loud.Length; i += 4)
        {
            loud[i] = 0xFF; loud[i + 1] = 0x7F; loud[i + 2] = 0x00; loud[i + 3] = 0x80;
        }

        Assert.Equal(1.0f, AudioLevelMeter.Rms16(loud, 1.0), 3);
        // Gain 8 would scale a level near 1 far above 1, so an exact 1.0 shows the result is
        // clamped.
        Assert.Equal(1.0f, AudioLevelMeter.Rms16(loud, 8.0));
    }
}
