using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Stemtekst.App.Clipboard;

/// <summary>A bitmap copy taken from the clipboard, deleted unless it was handed back to the clipboard.</summary>
internal sealed class SafeBitmapHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SafeBitmapHandle(IntPtr handle)
        : base(ownsHandle: true)
    {
        SetHandle(handle);
    }

    /// <summary>SetClipboardData took ownership; deleting the bitmap now would free it under the clipboard.</summary>
    public void MarkTransferredToClipboard() => SetHandleAsInvalid();

    protected override bool ReleaseHandle() => DeleteObject(handle);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr ho);
}
