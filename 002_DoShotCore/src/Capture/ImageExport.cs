/*
 * Turns a naming template into a file name and writes bitmaps to disk as PNG or JPEG. Save builds
 * the name from the current time through BuildFileName, picks the encoder from the requested
 * format and returns the path it actually wrote. SaveToPath picks the encoder from the extension
 * of a path the caller already chose. Both JPEG routes go through SaveJpeg, which clamps the
 * quality and first copies the image onto a white 24-bit canvas.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;

namespace DoShot.Core.Capture;

/// <summary>文件名模板与写盘（JPEG 自定义画质）。</summary>
public static class ImageExport
{
    /// <summary>
    /// Matches each {...} token; the text inside the braces is handed to DateTime.ToString as a
    /// format string.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"\{([^}]+)\}", RegexOptions.Compiled);

    public static string BuildFileName(string? template, DateTime now, ImageSaveFormat format)
    {
        // A null, empty or whitespace template falls back to a default built from date and time
        // tokens.
        var t = string.IsNullOrWhiteSpace(template) ? "DoShot_{yyyyMMdd}_{HHmmss}" : template.Trim();
        var name = TokenRegex.Replace(t, m =>
        {
            var inner = m.Groups[1].Value;
            try
            {
                return now.ToString(inner);
            }
            catch
            {
                // DateTime.ToString throws FormatException on an invalid format, so that token is
                // kept exactly as written, braces included.
                return m.Value;
            }
        });
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        var ext = format switch
        {
            ImageSaveFormat.Jpeg => ".jpg",
            ImageSaveFormat.Webp => ".webp",
            _ => ".png"
        };
        // The extension is added only when it is missing, so a template that already ends in
        // ".png" does not become ".png.png".
        if (!name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
        {
            name += ext;
        }

        return name;
    }

    public static string Save(Bitmap image, string directory, string namingTemplate, ImageSaveFormat format, int jpegQuality = 92)
    {
        Directory.CreateDirectory(directory);
        var fileName = BuildFileName(namingTemplate, DateTime.Now, format);
        var path = Path.Combine(directory, fileName);
        switch (format)
        {
            case ImageSaveFormat.Jpeg:
                SaveJpeg(image, path, jpegQuality);
                break;
            case ImageSaveFormat.Webp:
                // 无 WebP 编码器依赖，回退为 JPEG 字节流命名
                path = Path.ChangeExtension(path, ".jpg");
                SaveJpeg(image, path, jpegQuality);
                break;
            default:
                image.Save(path, ImageFormat.Png);
                break;
        }

        return path;
    }

    public static void SaveToPath(Bitmap image, string path, int jpegQuality = 92)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        switch (ext)
        {
            case ".jpg":
            case ".jpeg":
                SaveJpeg(image, path, jpegQuality);
                break;
            case ".webp":
                // No WebP encoder: JPEG bytes are written at the path the caller chose, since the
                // caller is not told of any other path.
                SaveJpeg(image, path, jpegQuality);
                break;
            default:
                image.Save(path, ImageFormat.Png);
                break;
        }
    }

    private static void SaveJpeg(Bitmap image, string path, int quality)
    {
        // First throws if no JPEG encoder is registered, so a missing encoder surfaces as an
        // exception from Save.
        var codec = ImageCodecInfo.GetImageEncoders()
            .First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var encParams = new EncoderParameters(1);
        // Quality is pulled into the range 40 to 100, so 20 becomes 40 and 150 becomes 100.
        encParams.Param[0] = new EncoderParameter(Encoder.Quality, Math.Clamp((long)quality, 40L, 100L));
        using var rgb = EnsureRgb24(image);
        rgb.Save(path, codec, encParams);
    }

    private static Bitmap EnsureRgb24(Bitmap source)
    {
        // The clone matters because the caller disposes the returned bitmap after saving, and
        // returning the source would dispose the caller's image.
        if (source.PixelFormat == PixelFormat.Format24bppRgb)
        {
            return (Bitmap)source.Clone();
        }

        var b = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(b);
        // Filling with white first means transparent areas of the source come out white in the
        // flattened copy.
        g.Clear(Color.White);
        g.DrawImage(source, 0, 0, source.Width, source.Height);
        return b;
    }
}
