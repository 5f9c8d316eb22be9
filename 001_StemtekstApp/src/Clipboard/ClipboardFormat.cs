namespace Stemtekst.App.Clipboard;

/// <summary>Standard clipboard format IDs and ranges (winuser.h).</summary>
internal static class ClipboardFormat
{
    public const uint CF_BITMAP = 2;
    public const uint CF_METAFILEPICT = 3;
    public const uint CF_PALETTE = 9;
    public const uint CF_UNICODETEXT = 13;
    public const uint CF_ENHMETAFILE = 14;
    public const uint CF_OWNERDISPLAY = 0x80;
    public const uint CF_DSPTEXT = 0x81;
    public const uint CF_DSPBITMAP = 0x82;
    public const uint CF_DSPMETAFILEPICT = 0x83;
    public const uint CF_DSPENHMETAFILE = 0x8E;
    public const uint CF_PRIVATEFIRST = 0x200;
    public const uint CF_PRIVATELAST = 0x2FF;
    public const uint CF_GDIOBJFIRST = 0x300;
    public const uint CF_GDIOBJLAST = 0x3FF;
    public const uint CF_REGISTERED_FIRST = 0xC000;
    public const uint CF_REGISTERED_LAST = 0xFFFF;
}
