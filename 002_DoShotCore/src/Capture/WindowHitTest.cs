/*
 * Turns a screen point into the bounding rectangle of the top-level window under it, or null when
 * that window should not be offered for capture. GetTopLevelBoundsAt hit-tests the point, climbs
 * to the root window, filters it through IsCapturable, then reads its rectangle.
 * GetPrimaryScreenBounds supplies a fallback rectangle. All Win32 calls go through the nested
 * Native P/Invoke declarations.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DoShot.Core.Capture;

/// <summary>
/// Finds the top-level window under a screen point (Windows). Used by window capture (精准窗窗/双击整窗).
/// Not an editor hit-target; keep all Win32-specific logic confined to this type.
/// </summary>
public static class WindowHitTest
{
    /// <summary>
    /// With the default excludeHwnd of IntPtr.Zero, no real window is excluded, since a zero handle
    /// has already returned null by the time it is compared.
    /// </summary>
    public static Rectangle? GetTopLevelBoundsAt(Point screenPoint, IntPtr excludeHwnd = default)
    {
        var raw = Native.WindowFromPoint(new Native.POINT { X = screenPoint.X, Y = screenPoint.Y });
        if (raw == IntPtr.Zero)
            return null;

        // GetAncestor(GA_ROOT) walks up from child windows (WebView2, etc.) to the top-level frame.
        var hWnd = Native.GetAncestor(raw, Native.GA_ROOT);
        if (hWnd == IntPtr.Zero || hWnd == excludeHwnd)
            return null;

        if (!IsCapturable(hWnd, excludeHwnd))
            return null;

        if (!Native.GetWindowRect(hWnd, out var rect))
            return null;

        // FromLTRB turns the Win32 edge-based RECT into width and height form; for example, edges
        // 100,50,900,650 give an 800×600 rectangle.
        var bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        // A window smaller than 8 pixels in either dimension is rejected, so a 300×5 strip yields
        // null.
        return bounds.Width >= 8 && bounds.Height >= 8 ? bounds : null;
    }

    /// <summary>Primary monitor bounds — last resort so 整屏截图 never leaves capture empty.</summary>
    public static Rectangle GetPrimaryScreenBounds() =>
        (Screen.PrimaryScreen ?? Screen.AllScreens.First()).Bounds;

    private static bool IsCapturable(IntPtr hWnd, IntPtr excludeHwnd)
    {
        if (hWnd == excludeHwnd) return false;
        if (!Native.IsWindowVisible(hWnd)) return false;

        var style = Native.GetWindowLong(hWnd, Native.GWL_STYLE);
        // A minimized window is rejected even though IsWindowVisible has already passed it.
        if ((style & Native.WS_MINIMIZE) != 0) return false;

        var exStyle = Native.GetWindowLong(hWnd, Native.GWL_EXSTYLE);
        // Tool windows are rejected unless they also carry WS_EX_APPWINDOW; for example, exStyle
        // 0x80 fails while 0x40080 passes.
        if ((exStyle & Native.WS_EX_TOOLWINDOW) != 0 && (exStyle & Native.WS_EX_APPWINDOW) == 0)
            return false;

        // Skip shell desktop / tray chrome — double-click should target app windows, not the desktop.
        var title = new StringBuilder(256);
        Native.GetWindowText(hWnd, title, title.Capacity);
        var className = new StringBuilder(256);
        Native.GetClassName(hWnd, className, className.Capacity);
        var cls = className.ToString();
        if (cls is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "Progman" or "WorkerW")
            return false;

        return true;
    }

    private static class Native
    {
        /// <summary>
        /// These are the standard Win32 constants, passed unchanged to GetAncestor and
        /// GetWindowLong.
        /// </summary>
        public const int GA_ROOT = 2;
        public const int GWL_STYLE = -16;
        public const int GWL_EXSTYLE = -20;
        public const int WS_MINIMIZE = 0x20000000;
        public const int WS_EX_TOOLWINDOW = 0x00000080;
        public const int WS_EX_APPWINDOW = 0x00040000;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(POINT point);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hwnd, int flags);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// The style comes back as a 32-bit int, so the WS_ and WS_EX_ masks above are tested
        /// against it directly.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    }
}
