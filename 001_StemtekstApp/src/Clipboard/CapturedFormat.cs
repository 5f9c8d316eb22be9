namespace Stemtekst.App.Clipboard;

internal enum FormatKind
{
    Skipped,
    HGlobal,
    Bitmap,
    EnhMetafile,
}

/// <summary>One format taken from the clipboard, as a private copy the owner cannot free under us.</summary>
internal sealed class CapturedFormat : IDisposable
{
    private CapturedFormat(FormatKind kind, uint formatId, string? name)
    {
        Kind = kind;
        FormatId = formatId;
        Name = name;
    }

    public FormatKind Kind { get; }

    public uint FormatId { get; }

    public string? Name { get; }

    /// <summary>Why a skipped format was left out, so the snapshot shows it.</summary>
    public string? SkipReason { get; private init; }

    public byte[]? Bytes { get; private init; }

    public SafeBitmapHandle? Bitmap { get; private init; }

    public SafeEnhMetafileHandle? EnhMetafile { get; private init; }

    public static CapturedFormat ForSkipped(uint formatId, string? name, string reason) =>
        new(FormatKind.Skipped, formatId, name) { SkipReason = reason };

    public static CapturedFormat ForHGlobal(uint formatId, string? name, byte[] bytes) =>
        new(FormatKind.HGlobal, formatId, name) { Bytes = bytes };

    public static CapturedFormat ForBitmap(uint formatId, string? name, SafeBitmapHandle bitmap) =>
        new(FormatKind.Bitmap, formatId, name) { Bitmap = bitmap };

    public static CapturedFormat ForEnhMetafile(uint formatId, string? name, SafeEnhMetafileHandle enhMetafile) =>
        new(FormatKind.EnhMetafile, formatId, name) { EnhMetafile = enhMetafile };

    public void Dispose()
    {
        Bitmap?.Dispose();
        EnhMetafile?.Dispose();
    }
}
