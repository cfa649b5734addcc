using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using PixelFormats = System.Windows.Media.PixelFormats;

namespace DoShot.App.Services;

/// <summary>Turns GDI+ bitmaps into frozen WPF images for display, on any thread.</summary>
public static class BitmapSourceHelper
{
    /// <summary>
    /// A frozen Bgra32 copy (alpha kept). Over <paramref name="maxPixels"/> (width × height) the image is
    /// shrunk uniformly to fit; the DPI is then 96 × scale, so its size in DIPs stays the original
    /// pixel size.
    /// </summary>
    public static BitmapSource ToDisplayBitmapSource(Bitmap bitmap, int maxPixels)
    {
        double pixels = (double)bitmap.Width * bitmap.Height;
        var scale = pixels > maxPixels ? Math.Sqrt(maxPixels / pixels) : 1.0;
        Bitmap? scaled = null;
        if (scale < 1.0)
        {
            scaled = new Bitmap(
                Math.Max(1, (int)(bitmap.Width * scale)),
                Math.Max(1, (int)(bitmap.Height * scale)),
                PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(scaled);
            g.CompositingMode = CompositingMode.SourceCopy;
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Mirrored edges keep GDI+ from blending the border pixels with transparent black.
            using var wrap = new ImageAttributes();
            wrap.SetWrapMode(WrapMode.TileFlipXY);
            g.DrawImage(bitmap, new Rectangle(0, 0, scaled.Width, scaled.Height),
                0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, wrap);
        }

        var source = scaled ?? bitmap;
        try
        {
            var rect = new Rectangle(0, 0, source.Width, source.Height);
            // Locking as 32bppArgb converts any source format; its byte order is Bgra32.
            var data = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var dpi = 96.0 * scale;
                var result = BitmapSource.Create(rect.Width, rect.Height, dpi, dpi, PixelFormats.Bgra32, null,
                    data.Scan0, data.Stride * rect.Height, data.Stride);
                result.Freeze();
                return result;
            }
            finally
            {
                source.UnlockBits(data);
            }
        }
        finally
        {
            scaled?.Dispose();
        }
    }
}
