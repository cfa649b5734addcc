/*
 * Loads an image file as a frozen WPF BitmapSource whose near-black pixels are made fully
 * transparent. LoadKnockoutBlack draws the file onto a transparent 32bpp ARGB canvas.
 * KnockoutBlack then copies it pixel by pixel, clearing every pixel whose red, green and blue are
 * all at or below the threshold. ToFrozenBitmapSource passes the result to WPF through an
 * in-memory PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace DoShot.App.Services;

/// <summary>Logo: fundo transparente + pixels escuros viram transparente.</summary>
internal static class LogoImageHelper
{
    public static BitmapSource LoadKnockoutBlack(string path, byte threshold = 52)
    {
        using var raw = new Bitmap(path);
        // Drawing onto a cleared ARGB canvas normalizes any source pixel format, so KnockoutBlack
        // can read 4 bytes per pixel in B, G, R, A order.
        using var argb = new Bitmap(raw.Width, raw.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(argb))
        {
            g.Clear(Color.FromArgb(0, 0, 0, 0));
            g.DrawImage(raw, 0, 0, raw.Width, raw.Height);
        }

        var cleaned = KnockoutBlack(argb, threshold);
        try
        {
            return ToFrozenBitmapSource(cleaned);
        }
        finally
        {
            cleaned.Dispose();
        }
    }

    private static Bitmap KnockoutBlack(Bitmap source, byte threshold)
    {
        var result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        var rect = new Rectangle(0, 0, source.Width, source.Height);
        var srcData = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var dstData = result.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

        try
        {
            var stride = srcData.Stride;
            var byteCount = Math.Abs(stride) * source.Height;
            var src = new byte[byteCount];
            var dst = new byte[byteCount];
            Marshal.Copy(srcData.Scan0, src, 0, byteCount);

            for (var y = 0; y < source.Height; y++)
            {
                for (var x = 0; x < source.Width; x++)
                {
                    // Both bitmaps share size and format, so one stride gives the offset into both
                    // the source and the destination buffer.
                    var i = y * stride + x * 4;
                    var b = src[i];
                    var g = src[i + 1];
                    var r = src[i + 2];
                    var a = src[i + 3];

                    // With threshold 52, a pixel of (40, 50, 30) is cleared but (40, 60, 30) is
                    // kept; kept pixels retain their original alpha.
                    if (r <= threshold && g <= threshold && b <= threshold)
                    {
                        dst[i] = 0;
                        dst[i + 1] = 0;
                        dst[i + 2] = 0;
                        dst[i + 3] = 0;
                    }
                    else
                    {
                        dst[i] = b;
                        dst[i + 1] = g;
                        dst[i + 2] = r;
                        dst[i + 3] = a;
                    }
                }
            }

            Marshal.Copy(dst, 0, dstData.Scan0, byteCount);
        }
        finally
        {
            source.UnlockBits(srcData);
            result.UnlockBits(dstData);
        }

        return result;
    }

    private static BitmapSource ToFrozenBitmapSource(Bitmap bitmap)
    {
        using var ms = new MemoryStream();
        bitmap.Save(ms, ImageFormat.Png);
        ms.Position = 0;
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed on
        // return, and Freeze makes the image usable from other threads.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }
}
