/*
 * Checks ClipboardRetryPolicy.Run, which repeats an attempt and sleeps through the clock between
 * tries. FakeClock records each sleep and adds it to Elapsed, so the back-off runs with no real
 * waiting.
 */
using Stemtekst.Core.Clipboard;

namespace Stemtekst.Core.Tests.Clipboard;

public class ClipboardRetryPolicyTests
{
    [Fact]
    public void Retries_until_the_clipboard_opens()
    {
        var clock = new FakeClock();
        var tries = 0;

        // The attempt succeeds on its third call, giving three attempts with two sleeps between
        // them.
        var result = new ClipboardRetryPolicy().Run(() => ++tries == 3, clock);

        Assert.True(result.Succeeded);
        Assert.Equal(3, result.Attempts);
        Assert.Equal(2, clock.Sleeps.Count);
        Assert.True(clock.Sleeps[1] > clock.Sleeps[0], "the back-off should grow");
    }

    [Fact]
    public void Gives_up_within_half_a_second()
    {
        var clock = new FakeClock();

        // The attempt never succeeds, so only the policy's time budget ends the loop. Elapsed is
        // the sum of the recorded sleeps.
        var result = new ClipboardRetryPolicy().Run(() => false, clock);

        Assert.False(result.Succeeded);
        Assert.True(result.Attempts > 2);
        Assert.InRange(result.Elapsed, TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(500));
    }

    private sealed class FakeClock : IClipboardRetryClock
    {
        public List<TimeSpan> Sleeps { get; } = [];

        public TimeSpan Elapsed { get; private set; }

        public void Sleep(TimeSpan duration)
        {
            this.Sleeps.Add(duration);
            // Elapsed advances only through Sleep, so it measures the back-off alone.
            this.Elapsed += duration;
        }
    }
}
