namespace Stemtekst.App.Clipboard;

/// <summary>The payload of a clipboard snapshot: every captured format and who owned the clipboard.</summary>
internal sealed class CapturedClipboard(IReadOnlyList<CapturedFormat> formats, uint ownerPid, string? ownerName, long totalBytes) : IDisposable
{
    public IReadOnlyList<CapturedFormat> Formats { get; } = formats;

    public uint OwnerPid { get; } = ownerPid;

    public string? OwnerName { get; } = ownerName;

    public long TotalBytes { get; } = totalBytes;

    public void Dispose()
    {
        foreach (var format in Formats)
        {
            format.Dispose();
        }
    }
}
