namespace Stemtekst.Core.Clipboard;

/// <summary>
/// Retries an attempt to open the clipboard. Other programs hold it open only for moments, so a
/// few quick retries usually get in; the total budget stops a stuck holder from stalling dictation.
/// </summary>
public sealed class ClipboardRetryPolicy
{
    private static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan FirstDelay = TimeSpan.FromMilliseconds(5);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMilliseconds(80);

    public ClipboardRetryResult Run(Func<bool> attempt, IClipboardRetryClock clock)
    {
        var start = clock.Elapsed;
        var delay = FirstDelay;
        for (var attempts = 1; ; attempts++)
        {
            if (attempt())
            {
                return new ClipboardRetryResult(true, attempts, clock.Elapsed - start);
            }

            var remaining = Budget - (clock.Elapsed - start);
            if (remaining <= TimeSpan.Zero)
            {
                return new ClipboardRetryResult(false, attempts, clock.Elapsed - start);
            }

            // The last wait is cut to what is left, so the final attempt lands on the budget.
            clock.Sleep(delay < remaining ? delay : remaining);
            delay = delay * 2 < MaxDelay ? delay * 2 : MaxDelay;
        }
    }
}

public sealed record ClipboardRetryResult(bool Succeeded, int Attempts, TimeSpan Elapsed);
