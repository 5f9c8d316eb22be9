using System.Diagnostics;

namespace Stemtekst.Core.Clipboard;

/// <summary>
/// Blocks the calling thread: the clipboard must be opened and closed on one thread, so the wait
/// cannot hand the thread back.
/// </summary>
public sealed class RealClipboardRetryClock : IClipboardRetryClock
{
    private readonly Stopwatch stopwatch = Stopwatch.StartNew();

    public TimeSpan Elapsed => this.stopwatch.Elapsed;

    public void Sleep(TimeSpan duration) => Thread.Sleep(duration);
}
