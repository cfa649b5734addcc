using System;
using System.Drawing;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DoShot.App.Services;

/// <summary>
/// Logo and icons for the tray and the windows. No logo file ships with the program, so FindLogoPath
/// finds nothing, the tray falls back to the system application icon and windows keep their default.
/// </summary>
public static class AppIconHelper
{
    /// <summary>Absolute path of Assets\logo.png beside the program, or null when it does not exist.</summary>
    public static string? FindLogoPath()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
        return File.Exists(path) ? path : null;
    }

    /// <summary>The logo as a 32×32 icon; never null (SystemIcons.Application without a logo).</summary>
    public static Icon LoadTrayIcon()
    {
        var path = FindLogoPath();
        if (path == null) return SystemIcons.Application;
        try
        {
            using var raw = new Bitmap(path);
            using var small = new Bitmap(raw, 32, 32);
            var handle = small.GetHicon();
            try
            {
                // Clone copies the icon, so the handle GetHicon made can be freed right away.
                using var icon = Icon.FromHandle(handle);
                return (Icon)icon.Clone();
            }
            finally
            {
                NativeMethods.DestroyIcon(handle);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Tray icon: " + ex.Message);
            return SystemIcons.Application;
        }
    }

    /// <summary>One frozen logo image shared by all windows, or null when there is no logo.</summary>
    public static ImageSource? LoadWindowIcon()
    {
        var path = FindLogoPath();
        if (path == null) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.UriSource = new Uri(path, UriKind.Absolute);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Window icon: " + ex.Message);
            return null;
        }
    }
}
