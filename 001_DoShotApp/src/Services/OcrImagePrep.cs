using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DoShot.App.Services;

/// <summary>
/// Prepares screenshot crops for OCR: the bytes sent to the cloud, and the three bitmap variants
/// the local Windows engine is tried on.
/// </summary>
public static class OcrImagePrep
{
    /// <summary>Local preparations, tried in this order by LocalWindowsOcr.</summary>
    public enum LocalVariant
    {
        /// <summary>Grayscale, inverted when the background is dark, so light-on-dark text becomes dark on light.</summary>
        InvertedPaper,
        /// <summary>Grayscale with the contrast stretched.</summary>
        GrayPaper,
        /// <summary>Colour kept, contrast boosted.</summary>
        ColorContrast,
    }

    /// <summary>
    /// Bytes and media type for the cloud OCR. The image is sent at its own size whatever
    /// <paramref name="maxSide"/> says: cloud block bounds come back as crop pixels and no scale
    /// travels with them, so any resize here would misplace the boxes. Only the media type is
    /// read from the bytes (JPEG by its signature, everything else as PNG); nothing throws.
    /// </summary>
    public static (byte[] Bytes, string MediaType) Prepare(byte[] bytes, int maxSide)
    {
        var isJpeg = bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        return (bytes, isJpeg ? "image/jpeg" : "image/png");
    }

    /// <summary>
    /// A new bitmap for the local engine. <paramref name="scale"/> = prepared size ÷ source size,
    /// the same on both axes with no padding: small crops are enlarged (3× under 48 px high,
    /// otherwise 2×) and large ones reduced, never past <paramref name="maxSide"/> on the longest side.
    /// </summary>
    public static Bitmap PrepareBitmapForLocal(Bitmap source, out float scale, LocalVariant variant, int maxSide)
    {
        var longest = Math.Max(1, Math.Max(source.Width, source.Height));
        scale = Math.Min(source.Height < 48 ? 3f : 2f, maxSide / (float)longest);
        var w = Math.Max(1, (int)Math.Round(source.Width * scale));
        var h = Math.Max(1, (int)Math.Round(source.Height * scale));

        var result = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(result))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.Clear(Color.White);
            g.DrawImage(source, 0, 0, w, h);
        }

        var rect = new Rectangle(0, 0, w, h);
        var data = result.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            // 32 bpp rows carry no padding, so the buffer is width × height × 4 BGRA bytes.
            var px = new byte[Math.Abs(data.Stride) * h];
            Marshal.Copy(data.Scan0, px, 0, px.Length);
            if (variant == LocalVariant.ColorContrast)
                BoostColour(px);
            else
                ToGrayPaper(px, invertDark: variant == LocalVariant.InvertedPaper);
            Marshal.Copy(px, 0, data.Scan0, px.Length);
        }
        finally
        {
            result.UnlockBits(data);
        }

        return result;
    }

    private static void ToGrayPaper(byte[] px, bool invertDark)
    {
        var gray = new byte[px.Length / 4];
        var hist = new int[256];
        long sum = 0;
        for (var i = 0; i < gray.Length; i++)
        {
            var o = i * 4;
            var l = (byte)((px[o + 2] * 299 + px[o + 1] * 587 + px[o] * 114) / 1000);
            gray[i] = l;
            hist[l]++;
            sum += l;
        }

        // A dark mean means light text on a dark background: flip it to dark on light.
        var invert = invertDark && gray.Length > 0 && sum / gray.Length < 128;

        // Stretch between the 1st and 99th percentile so a few stray pixels don't set the range.
        int lo = Percentile(hist, gray.Length, 0.01), hi = Percentile(hist, gray.Length, 0.99);
        var range = Math.Max(1, hi - lo);
        for (var i = 0; i < gray.Length; i++)
        {
            var v = Math.Clamp((gray[i] - lo) * 255 / range, 0, 255);
            if (invert) v = 255 - v;
            var o = i * 4;
            px[o] = px[o + 1] = px[o + 2] = (byte)v;
            px[o + 3] = 255;
        }
    }

    private static void BoostColour(byte[] px)
    {
        // Each channel is pushed away from mid-grey by 1.6×.
        for (var o = 0; o < px.Length; o += 4)
        {
            for (var c = 0; c < 3; c++)
                px[o + c] = (byte)Math.Clamp((int)((px[o + c] - 128) * 1.6f + 128), 0, 255);
            px[o + 3] = 255;
        }
    }

    private static int Percentile(int[] hist, int total, double p)
    {
        var target = (long)(total * p);
        long seen = 0;
        for (var v = 0; v < 256; v++)
        {
            seen += hist[v];
            if (seen > target) return v;
        }
        return 255;
    }
}
