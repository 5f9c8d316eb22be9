namespace Stemtekst.Core.Clipboard;

/// <summary>The time source the retry policy waits on, so tests need not sleep.</summary>
public interface IClipboardRetryClock
{
    TimeSpan Elapsed { get; }

    void Sleep(TimeSpan duration);
}
