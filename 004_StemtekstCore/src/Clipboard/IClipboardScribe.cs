namespace Stemtekst.Core.Clipboard;

/// <summary>Takes the clipboard's contents, writes text to it and puts the taken contents back.</summary>
public interface IClipboardScribe
{
    Task<ClipboardSnapshot> CaptureAsync(CancellationToken ct);

    Task<ClipboardOutcome> WriteTextAsync(string text, CancellationToken ct);

    Task<ClipboardOutcome> RestoreAsync(ClipboardSnapshot snapshot, CancellationToken ct);
}

public enum ClipboardOutcome
{
    Restored,
    Partial,
    SkippedLocked,
    FormatTruncated,
}

/// <summary>
/// What a capture took; the payload is the platform's own record of it. Disposing releases the
/// payload once.
/// </summary>
public sealed class ClipboardSnapshot(IDisposable? payload) : IDisposable
{
    public static ClipboardSnapshot Empty { get; } = new(null);

    private int disposed;

    public IDisposable? Payload { get; } = payload;

    public bool IsEmpty => this.Payload is null;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref this.disposed, 1) == 0)
        {
            this.Payload?.Dispose();
        }
    }
}
