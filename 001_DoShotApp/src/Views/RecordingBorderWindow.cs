/*
 * Draws a dashed red outline just outside a screen region given in physical pixels, in a
 * borderless, transparent, topmost window that is not activated when shown. The constructor only
 * sets window properties and hooks two events. When the native handle exists, extended styles are
 * added that let clicks pass through. When the window loads, it is sized from the region and the
 * outline is set as its content.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Shapes;


namespace DoShot.App.Views;

public sealed class RecordingBorderWindow : Window
{
    /// <summary>
    /// Gap in WPF units added on every side, so the dashed stroke sits outside the region rather
    /// than over it.
    /// </summary>
    private const int FramePad = 4;

    public RecordingBorderWindow(System.Drawing.Rectangle regionPhysical)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;

        SourceInitialized += (_, _) => MakeClickThrough();
        Loaded += (_, _) => Place(regionPhysical);
    }

    private void Place(System.Drawing.Rectangle regionPhysical)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var d = FramePad;
        // Physical pixels are divided by this window's DPI scale to get WPF units. For example, X
        // 300 at 150% scale gives 200, minus 4 is Left 196, and a width of 600 gives 400 + 8 =
        // 408.
        var left = regionPhysical.X / dpi.DpiScaleX - d;
        var top = regionPhysical.Y / dpi.DpiScaleY - d;
        var w = regionPhysical.Width / dpi.DpiScaleX + 2 * d;
        var h = regionPhysical.Height / dpi.DpiScaleY + 2 * d;
        Left = left;
        Top = top;
        // The 8-unit floor keeps the window from collapsing when the region is tiny.
        Width = Math.Max(8, w);
        Height = Math.Max(8, h);

        var border = new Rectangle
        {
            Fill = Brushes.Transparent,
            Stroke = new SolidColorBrush(Color.FromRgb(255, 69, 69)),
            StrokeThickness = 2.5,
            StrokeDashArray = new DoubleCollection { 6, 4 },
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
        };
        Content = border;
    }

    private void MakeClickThrough()
    {
        // The handle only exists once SourceInitialized has fired, which is why the constructor
        // calls this from that event.
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        int exStyle = Native.GetWindowLong(hwnd, Native.GwlExstyle);
        // ORing keeps the existing styles. Transparent lets mouse input fall through, toolwindow
        // keeps the window off the Alt+Tab list, and noactivate stops clicks from taking focus.
        Native.SetWindowLong(hwnd, Native.GwlExstyle,
            exStyle | Native.WsExTransparent | Native.WsExToolwindow
            | Native.WsExNoactivate | Native.WsExLayered);
    }

    private static class Native
    {
        public const int GwlExstyle = -20;
        public const int WsExTransparent = 0x20;
        public const int WsExToolwindow = 0x80;
        public const int WsExNoactivate = 0x08000000;
        public const int WsExLayered = 0x00080000;

        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    }
}
