using System;
using System.Windows;
using System.Windows.Media;

namespace DoShot.App.Views;

/// <summary>Places the tray menu above the cursor (on the tray icon), inside that monitor's work area.</summary>
public static class TrayMenuPlacement
{
    /// <summary>Left and Top in DIPs for a menu of the given DIP size, its bottom on the work area's bottom edge.</summary>
    public static TaskbarAnchor AboveTray(double width, double height, Window window)
    {
        // The process is per-monitor DPI aware, so the cursor and the work area are physical pixels;
        // the window's DPI turns them into DIPs.
        var cursor = System.Windows.Forms.Cursor.Position;
        var area = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(window);
        double areaLeft = area.Left / dpi.DpiScaleX, areaRight = area.Right / dpi.DpiScaleX;
        double areaTop = area.Top / dpi.DpiScaleY, areaBottom = area.Bottom / dpi.DpiScaleY;

        var left = Math.Clamp(cursor.X / dpi.DpiScaleX - width / 2, areaLeft, Math.Max(areaLeft, areaRight - width));
        var top = Math.Max(areaTop, areaBottom - height);
        return new TaskbarAnchor(left, top);
    }
}
