using System.Runtime.InteropServices;

namespace Stemtekst.App.Bubble;

/// <summary>
/// Toggles WS_EX_TRANSPARENT so the bubble can let clicks through to the app below it
/// when nothing interactive is happening. WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE stay set
/// in both states so focus never jumps to the overlay.
/// </summary>
internal static class ClickThroughWindow
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW", ExactSpelling = true, SetLastError = true)]
    private static extern int GetWindowLong32(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", ExactSpelling = true, SetLastError = true)]
    private static extern nint GetWindowLongPtr64(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", ExactSpelling = true, SetLastError = true)]
    private static extern int SetWindowLong32(nint hwnd, int index, int value);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", ExactSpelling = true, SetLastError = true)]
    private static extern nint SetWindowLongPtr64(nint hwnd, int index, nint value);

    /// <summary>
    /// Marks the window as click-through (clicks fall through to underlying apps).
    /// </summary>
    public static void Apply(nint hwnd)
    {
        if (hwnd == nint.Zero) return;
        // Read-modify-write keeps whatever other extended styles WPF or the system already set;
        // only the overlay bits are added.
        var current = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, new nint(WithClickThrough(current)));
    }

    /// <summary>
    /// Makes the window hit-testable again.
    /// </summary>
    public static void SetInteractive(nint hwnd)
    {
        // A zero handle means the window has no HWND yet, so there is nothing to restyle.
        if (hwnd == nint.Zero) return;
        var current = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, new nint(ClearTransparent(current)));
    }

    /// <summary>
    /// Reports whether the window currently has both WS_EX_TRANSPARENT and
    /// WS_EX_NOACTIVATE set.
    /// </summary>
    public static bool HasClickThroughBits(nint hwnd)
    {
        var current = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
        // Both bits must be present; TRANSPARENT alone with NOACTIVATE cleared reports false.
        return (current & (WS_EX_TRANSPARENT | WS_EX_NOACTIVATE))
            == (WS_EX_TRANSPARENT | WS_EX_NOACTIVATE);
    }

    /// <summary>
    /// True only when TRANSPARENT is clear and both standing bits are still set, so a window that
    /// lost TOOLWINDOW counts as not interactive.
    /// </summary>
    public static bool IsInteractive(nint hwnd)
    {
        var current = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
        return (current & WS_EX_TRANSPARENT) == 0
            && (current & WS_EX_TOOLWINDOW) == WS_EX_TOOLWINDOW
            && (current & WS_EX_NOACTIVATE) == WS_EX_NOACTIVATE;
    }

    /// <summary>
    /// Pure bit-twiddle: returns the ExStyle with the overlay's standing click-through
    /// bits set (TOOLWINDOW | NOACTIVATE | TRANSPARENT).
    /// </summary>
    internal static long WithClickThrough(long exStyle) =>
        exStyle | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;

    /// <summary>
    /// Pure bit-twiddle: clears TRANSPARENT but keeps the standing TOOLWINDOW + NOACTIVATE
    /// bits, so opting the overlay back into hit-testing doesn't risk stealing focus.
    /// </summary>
    internal static long ClearTransparent(long exStyle) =>
        (exStyle & ~WS_EX_TRANSPARENT) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;

    /// <summary>
    /// On 64-bit processes the Ptr entry point is required; 32-bit user32 exports only
    /// GetWindowLongW, so the pointer size picks which one is called.
    /// </summary>
    private static nint GetWindowLongPtr(nint hwnd, int index)
        => nint.Size == 8 ? GetWindowLongPtr64(hwnd, index) : new nint(GetWindowLong32(hwnd, index));

    /// <summary>
    /// On 32-bit the value is narrowed with ToInt32, which keeps every extended-style bit used here
    /// since all fit in the low 32 bits.
    /// </summary>
    private static nint SetWindowLongPtr(nint hwnd, int index, nint value)
        => nint.Size == 8
            ? SetWindowLongPtr64(hwnd, index, value)
            : new nint(SetWindowLong32(hwnd, index, value.ToInt32()));
}
