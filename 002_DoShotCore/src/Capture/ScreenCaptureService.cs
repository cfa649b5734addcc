using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DoShot.Core.Capture;

/// <summary>Saved / clipboard export encoding.</summary>
public enum ImageSaveFormat
{
    Png,
    Jpeg,
    Webp
}

public static class ScreenCaptureService
{
    /// <summary>Upper bound for each dimension of the virtual desktop bitmap.</summary>
    public const int MaxSafeDimension = 16000;

    /// <summary>Bounds of the virtual screen spanning all monitors (logical / DIP coordinates).</summary>
    public static Rectangle VirtualScreenBounds => SystemInformation.VirtualScreen;

    /// <summary>Captures all screens into one bitmap in DIP space (32bpp). Throws a clear error if the desktop is unreasonably large.</summary>
    public static Bitmap CaptureVirtualScreen()
    {
        var vs = VirtualScreenBounds;
        if (vs.Width <= 0 || vs.Height <= 0)
            throw new InvalidOperationException("无法获取虚拟屏幕尺寸。");
        if (vs.Width > MaxSafeDimension || vs.Height > MaxSafeDimension)
            throw new InvalidOperationException($"屏幕尺寸过大（{vs.Width}×{vs.Height}），超出可截取范围。");

        try
        {
            // At the 16000 cap a 32bpp bitmap is 16000×16000×4 bytes, about 1 GB, so allocation
            // can still fail below the limit.
            var background = new Bitmap(vs.Width, vs.Height, PixelFormat.Format32bppArgb);
            try
            {
                using var g = Graphics.FromImage(background);
                // Copying from the virtual origin to (0,0) makes bitmap pixel (0,0) the top-left
                // corner of the whole desktop, which Crop and GetPixelColor rely on.
                g.CopyFromScreen(vs.Left, vs.Top, 0, 0, vs.Size, CopyPixelOperation.SourceCopy);
                return background;
            }
            catch
            {
                // A failed copy (e.g. locked workstation) frees the large bitmap before rethrowing.
                background.Dispose();
                throw;
            }
        }
        catch (OutOfMemoryException)
        {
            // An allocation failure is reported with the same exception type as the size checks
            // above.
            throw new InvalidOperationException(
                $"截取屏幕内存不足（{vs.Width}×{vs.Height}）。请关闭其他占用内存的程序后重试。");
        }
    }

    /// <summary>Crops a selection from the full-screen bitmap (virtual → bitmap pixel coordinates).</summary>
    public static Bitmap Crop(Bitmap source, Rectangle regionInVirtual)
    {
        var vs = VirtualScreenBounds;
        // The virtual desktop's Left/Top can be negative when a monitor sits left of or above the
        // primary. Subtracting maps onto bitmap pixels: with vs.Left = -1920, a region at X =
        // -1900 starts at bitmap x = 20.
        var src = new Rectangle(
            regionInVirtual.X - vs.Left,
            regionInVirtual.Y - vs.Top,
            regionInVirtual.Width,
            regionInVirtual.Height);
        // Clips any part of the selection outside the bitmap. A region wholly outside leaves zero
        // width or height and is rejected below.
        src.Intersect(new Rectangle(0, 0, source.Width, source.Height));
        if (src.Width <= 0 || src.Height <= 0)
            throw new ArgumentException("Invalid crop region.");

        var output = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(output);
        g.DrawImage(source,
            new Rectangle(0, 0, src.Width, src.Height),
            src,
            GraphicsUnit.Pixel);
        return output;
    }

    public static void CopyToClipboard(Bitmap image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Avoid delay-rendering issues after long edit sessions.
        using var copy = new Bitmap(image);
        var data = new DataObject();
        data.SetImage(copy);
        try
        {
            // The data stays on the clipboard after the process exits. A busy clipboard is retried
            // 25 times, 60 ms apart (about 1.5 s), before ExternalException.
            Clipboard.SetDataObject(data, copy: true, retryTimes: 25, retryDelay: 60);
        }
        catch (ExternalException ex)
        {
            throw new InvalidOperationException("剪贴板正忙或被其他程序占用，请稍后再试一次。", ex);
        }
    }

    /// <summary>Returns a copy of the current clipboard image, or null if there is none / clipboard busy.</summary>
    public static Bitmap? TryGetClipboardBitmap()
    {
        try
        {
            if (!Clipboard.ContainsImage()) return null;
            using Image? img = Clipboard.GetImage();
            // Returns a new bitmap, so the caller owns it after the clipboard image is disposed.
            return img is null ? null : new Bitmap(img);
        }
        catch
        {
            return null;
        }
    }

    public static string SavePng(Bitmap image, string directory) =>
        ImageExport.Save(image, directory, "DoShot_{yyyyMMdd}_{HHmmss}", ImageSaveFormat.Png);

    /// <summary>Shared save path used by hotkeys, toolbar quick-save and main-window export.</summary>
    public static string SaveImage(
        Bitmap image,
        string directory,
        string namingTemplate,
        string formatName,
        int jpegQuality = 92)
    {
        var fmt = ParseFormat(formatName);
        return ImageExport.Save(image, directory, namingTemplate, fmt, jpegQuality);
    }

    /// <summary>Export to a specific file path; extension determines encoding.</summary>
    public static void SaveImageToPath(Bitmap image, string path, int jpegQuality = 92) =>
        ImageExport.SaveToPath(image, path, jpegQuality);

    /// <summary>
    /// Case and surrounding spaces are ignored, so " JPG " gives Jpeg. Null, empty or unknown names
    /// give Png.
    /// </summary>
    public static ImageSaveFormat ParseFormat(string? name) =>
        (name ?? "png").Trim().ToLowerInvariant() switch
        {
            "jpg" or "jpeg" => ImageSaveFormat.Jpeg,
            "webp" => ImageSaveFormat.Webp,
            _ => ImageSaveFormat.Png
        };

    /// <summary>Pixel at a virtual-desktop point mapped onto the full bitmap.</summary>
    public static Color GetPixelColor(Bitmap source, int virtualX, int virtualY)
    {
        var vs = VirtualScreenBounds;
        // Points off the bitmap read the nearest edge pixel instead of making GetPixel throw. With
        // a 1920-wide bitmap, x = 5000 reads column 1919.
        var x = Math.Clamp(virtualX - vs.Left, 0, source.Width - 1);
        var y = Math.Clamp(virtualY - vs.Top, 0, source.Height - 1);
        return source.GetPixel(x, y);
    }
}
