using System.Windows;

namespace Stemtekst.App.Bubble;

/// <summary>
/// Resolves the bounds of the physical monitor the mouse cursor is on right now,
/// in WPF device-independent pixels. Falls back to <see cref="SystemParameters.WorkArea"/>
/// (primary monitor) when the cursor position, monitor handle, or DPI lookup fails,
/// or when the user32 / shcore calls aren't available.
/// </summary>
internal static class CursorWorkAreaResolver
{
    internal static Rect Resolve()
    {
        try
        {
            // Every failed native call falls back to the primary monitor's work area rather than
            // throwing.
            if (!MonitorNativeMethods.GetCursorPos(out var cursor))
                return SystemParameters.WorkArea;

            // Nearest means a cursor off every monitor still maps to a monitor, so zero is only a
            // failure case.
            var monitor = MonitorNativeMethods.MonitorFromPoint(
                cursor, MonitorNativeMethods.MonitorDefaultToNearest);
            if (monitor == nint.Zero)
                return SystemParameters.WorkArea;

            var info = new MonitorNativeMethods.MonitorInfo
            {
                CbSize = System.Runtime.InteropServices.Marshal.SizeOf<MonitorNativeMethods.MonitorInfo>()
            };
            if (!MonitorNativeMethods.GetMonitorInfo(monitor, ref info))
                return SystemParameters.WorkArea;

            var rectWork = info.RcWork;
            var devWidth = rectWork.Right - rectWork.Left;
            var devHeight = rectWork.Bottom - rectWork.Top;
            // An empty or inverted work area would yield a zero or negative size bubble region, so
            // the primary one is used instead.
            if (devWidth <= 0 || devHeight <= 0)
                return SystemParameters.WorkArea;

            var dpiResult = MonitorNativeMethods.GetDpiForMonitor(
                monitor, MonitorNativeMethods.MdtEffectiveDpi, out var dpiX, out var dpiY);
            // A zero DPI would divide to infinity below.
            if (dpiResult != 0 || dpiX == 0 || dpiY == 0)
                return SystemParameters.WorkArea;

            // 96 DPI is 100% scaling, so 144 DPI gives a scale of 1.5 and a 2880-pixel-wide work
            // area becomes 1920 DIPs.
            var scaleX = dpiX / 96.0;
            var scaleY = dpiY / 96.0;

            return new Rect(
                rectWork.Left / scaleX,
                rectWork.Top / scaleY,
                devWidth / scaleX,
                devHeight / scaleY);
        }
        catch (DllNotFoundException)
        {
            return SystemParameters.WorkArea;
        }
        catch (EntryPointNotFoundException)
        {
            return SystemParameters.WorkArea;
        }
    }
}
