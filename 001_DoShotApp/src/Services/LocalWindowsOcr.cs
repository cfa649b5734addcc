/*
 * Recognizes text in a cropped bitmap with the Windows OCR engine and returns one region per
 * visual line. RecognizeRegionsAsync picks an engine and runs it on three prepared versions of the
 * crop. It maps each version's boxes back to crop coordinates and pools them. MergeByVisualLine
 * groups the pooled boxes into rows by vertical center and keeps the highest-scoring reading of
 * each row, sometimes joined with side readings. Any exception along the way yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace DoShot.App.Services;

/// <summary>OCR local com Windows.Media.Ocr — tenta várias preparações da imagem e junta as linhas.</summary>
internal static class LocalWindowsOcr
{
    public static async Task<IReadOnlyList<TextLayoutRegion>> RecognizeRegionsAsync(Bitmap crop)
    {
        try
        {
            // Engines are tried in this order: Simplified Chinese, the user profile languages,
            // Traditional Chinese, then English. The first one that can be created is used, and
            // null from all four means no OCR is possible.
            var engine = OcrEngine.TryCreateFromLanguage(new Language("zh-Hans"))
                ?? OcrEngine.TryCreateFromUserProfileLanguages()
                ?? OcrEngine.TryCreateFromLanguage(new Language("zh-Hant"))
                ?? OcrEngine.TryCreateFromLanguage(new Language("en"));
            if (engine is null)
                return Array.Empty<TextLayoutRegion>();

            var variants = new[]
            {
                OcrImagePrep.LocalVariant.InvertedPaper,
                OcrImagePrep.LocalVariant.GrayPaper,
                OcrImagePrep.LocalVariant.ColorContrast,
            };

            var all = new List<TextLayoutRegion>();
            // Declared outside the loop because each PrepareBitmapForLocal call overwrites it,
            // through the out parameter, with that variant's factor.
            var scale = 1f;
            foreach (var v in variants)
            {
                using var prepared = OcrImagePrep.PrepareBitmapForLocal(crop, out scale, v, 1600);
                var blocks = await RecognizeWithEngineAsync(engine, prepared);
                if (blocks.Count == 0)
                    continue;
                // Boxes come back in the prepared image's coordinates, so when the factor differs
                // from 1 they are rescaled and all variants share the crop's coordinate space.
                if (Math.Abs(scale - 1f) > 0.001f)
                    blocks = ScaleRegions(blocks, scale);
                all.AddRange(blocks);
            }

            if (all.Count == 0)
                return Array.Empty<TextLayoutRegion>();

            return MergeByVisualLine(all);
        }
        catch
        {
            return Array.Empty<TextLayoutRegion>();
        }
    }

    /// <summary>
    /// Divides every coordinate by scale on a record copy, leaving the inputs unchanged; with scale
    /// 2, a box at X=100 and Width=40 becomes X=50 and Width=20.
    /// </summary>
    private static List<TextLayoutRegion> ScaleRegions(IReadOnlyList<TextLayoutRegion> regions, float scale)
    {
        return regions.Select(r =>
        {
            var copy = r with { };
            copy.Bounds = new RectangleF(
                r.Bounds.X / scale,
                r.Bounds.Y / scale,
                r.Bounds.Width / scale,
                r.Bounds.Height / scale);
            return copy;
        }).ToList();
    }

    private static IReadOnlyList<TextLayoutRegion> MergeByVisualLine(IReadOnlyList<TextLayoutRegion> regions)
    {
        // Sorting by top and then by left lets a single pass build rows, since each region is only
        // compared with the most recent row.
        var lines = regions.Where(r => !string.IsNullOrWhiteSpace(r.Text))
            .OrderBy(r => r.Bounds.Y)
            .ThenBy(r => r.Bounds.X)
            .ToList();
        if (lines.Count == 0)
            return lines;

        // Each height counts as at least 8 and the mean is at least 10, so tiny boxes cannot
        // shrink the row tolerance; heights 6, 20 and 22 give (8+20+22)/3 ≈ 16.7.
        var avgH = Math.Max(10f, (float)lines.Average(r => Math.Max(8, r.Bounds.Height)));
        var rowGroups = new List<List<TextLayoutRegion>>();
        foreach (var r in lines)
        {
            if (rowGroups.Count == 0)
            {
                rowGroups.Add(new List<TextLayoutRegion> { r });
                continue;
            }

            var last = rowGroups[^1];
            var rowCenter = last.Average(x => x.Bounds.Y + x.Bounds.Height / 2f);
            var cy = r.Bounds.Y + r.Bounds.Height / 2f;
            // A region joins the last row when its center lies within 0.55×avgH of that row's
            // current mean center, which is 11 pixels when avgH is 20. Otherwise it starts a new
            // row, and earlier rows are never revisited.
            if (Math.Abs(cy - rowCenter) <= avgH * 0.55f)
                last.Add(r);
            else
                rowGroups.Add(new List<TextLayoutRegion> { r });
        }

        var merged = new List<TextLayoutRegion>(rowGroups.Count);
        foreach (var g in rowGroups)
        {
            // The row's reading with the highest LineScore wins, and ties go to the longer text.
            var best = g
                .OrderByDescending(r => LineScore(r.Text))
                .ThenByDescending(r => r.Text.Length)
                .First();

            var cleaned = OcrTextCleanup.Clean(best.Text);
            if (string.IsNullOrWhiteSpace(cleaned))
                continue;

            // Side readings are the other regions whose trimmed text is not already contained in
            // the winner's cleaned text.
            var side = g.Where(r => ReferenceEquals(r, best) == false)
                .Where(r => !cleaned.Contains(r.Text.Trim(), StringComparison.Ordinal))
                .OrderBy(r => r.Bounds.X)
                .ToList();
            // Joining is tried only when the winner has fewer than 24 characters, so a long
            // reading stands alone even when side readings exist.
            if (side.Count > 0 && cleaned.Length < 24)
            {
                var extra = side
                    .Select(r => OcrTextCleanup.Clean(r.Text))
                    .Where(t => t.Length > 0 && !cleaned.Contains(t, StringComparison.Ordinal))
                    .Distinct()
                    .ToList();
                if (extra.Count > 0)
                {
                    // Readings of the same spot by different variants overlap by more than half
                    // the narrower box; only the best-scored one is kept, so the winner's own
                    // near-duplicates are not joined to it.
                    var merged2 = new List<TextLayoutRegion>();
                    foreach (var r in g.OrderByDescending(x => LineScore(x.Text)).ThenByDescending(x => x.Text.Length))
                    {
                        if (!merged2.Any(k => Math.Min(k.Bounds.Right, r.Bounds.Right) - Math.Max(k.Bounds.X, r.Bounds.X)
                                              > Math.Min(k.Bounds.Width, r.Bounds.Width) / 2f))
                            merged2.Add(r);
                    }
                    // Kept boxes are put back in left-to-right order so the joined text follows
                    // their horizontal order.
                    merged2 = merged2.OrderBy(r => r.Bounds.X).ToList();
                    // Distinct removes identical text left in different spots.
                    var concat = string.Join(" ",
                        merged2.Select(r => OcrTextCleanup.Clean(r.Text))
                            .Where(t => t.Length > 0)
                            .Distinct());
                    // The joined text replaces the winner only if it scores at least as well;
                    // otherwise the winner alone is added below.
                    if (LineScore(concat) >= LineScore(cleaned))
                    {
                        cleaned = concat;
                        // The merged box spans every region in the row, including readings the
                        // overlap filter dropped.
                        best = best with { Bounds = UnionBounds(g.Select(r => r.Bounds)), Text = cleaned };
                        merged.Add(best);
                        continue;
                    }
                }
            }

            merged.Add(best with { Text = cleaned });
        }

        return merged;
    }

    private static RectangleF UnionBounds(IEnumerable<RectangleF> boxes)
    {
        var list = boxes.ToList();
        var x = list.Min(b => b.X);
        var y = list.Min(b => b.Y);
        var r = list.Max(b => b.Right);
        var b = list.Max(b => b.Bottom);
        return new RectangleF(x, y, Math.Max(1, r - x), Math.Max(1, b - y));
    }

    /// <summary>
    /// Text that is empty after cleaning ranks below everything, and a lone one- or two-digit
    /// number scores -50. Any other text gets OcrTextCleanup.Score plus 8 when it contains both a
    /// hyphen and a colon.
    /// </summary>
    private static double LineScore(string text)
    {
        var t = OcrTextCleanup.Clean(text);
        if (string.IsNullOrWhiteSpace(t))
            return double.MinValue;
        if (IsOrphanMinute(t))
            return -50;
        return OcrTextCleanup.Score(t) + (t.Contains('-') && t.Contains(':') ? 8 : 0);
    }

    private static bool IsOrphanMinute(string s) =>
        s.Length <= 2 && s.All(char.IsDigit);

    private static async Task<IReadOnlyList<TextLayoutRegion>> RecognizeWithEngineAsync(OcrEngine engine, Bitmap prepared)
    {
        using var soft = ToSoftwareBitmap(prepared);
        var result = await engine.RecognizeAsync(soft);
        if (result?.Lines == null || result.Lines.Count == 0)
            return Array.Empty<TextLayoutRegion>();

        var blocks = new List<TextLayoutRegion>();
        foreach (var line in result.Lines)
        {
            if (line.Words == null || line.Words.Count == 0)
                continue;

            // Words that are blank or under 2 pixels in either dimension are dropped, and the rest
            // are ordered left to right before joining.
            var words = line.Words
                .Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.BoundingRect.Width >= 2 && w.BoundingRect.Height >= 2)
                .OrderBy(w => w.BoundingRect.X)
                .ToList();
            if (words.Count == 0)
                continue;

            blocks.Add(MakeLineRegion(words));
        }

        return blocks;
    }

    private static TextLayoutRegion MakeLineRegion(IReadOnlyList<OcrWord> words)
    {
        var minX = words.Min(w => w.BoundingRect.X);
        var minY = words.Min(w => w.BoundingRect.Y);
        var maxRight = words.Max(w => w.BoundingRect.X + w.BoundingRect.Width);
        var maxBottom = words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height);
        var text = JoinWords(words.Select(w => w.Text.Trim()).ToList());
        // The box grows by 2 pixels on each side, its origin is clamped at 0, and its width and
        // height are never below 12. For example, words spanning X 10–50 give X=8 and Width=44.
        return new TextLayoutRegion(
            new RectangleF(
                (float)Math.Max(0, minX - 2),
                (float)Math.Max(0, minY - 2),
                (float)Math.Max(12, maxRight - minX + 4),
                (float)Math.Max(12, maxBottom - minY + 4)),
            text);
    }

    /// <summary>Junta palavras com espaço, exceto entre dois tokens predominantemente CJK.</summary>
    private static string JoinWords(IReadOnlyList<string> words)
    {
        if (words.Count == 0)
            return "";
        if (words.Count == 1)
            return words[0];

        var sb = new StringBuilder();
        for (var i = 0; i < words.Count; i++)
        {
            var w = words[i];
            if (i > 0)
            {
                var prev = words[i - 1];
                // A space goes between two words unless both are mostly CJK, so "你好" followed by
                // "世界" joins with no gap, while "你好" followed by "abc" gets one.
                if (!(IsMostlyCjk(prev) && IsMostlyCjk(w)))
                    sb.Append(' ');
            }
            sb.Append(w);
        }
        return sb.ToString();
    }

    private static bool IsMostlyCjk(string s)
    {
        var cjk = 0;
        var other = 0;
        foreach (var ch in s)
        {
            if (char.IsWhiteSpace(ch))
                continue;
            // Counts characters in U+4E00–U+9FFF and ignores whitespace. A string qualifies when
            // it has at least one such character and they are no fewer than the rest, so "中a"
            // qualifies and "ab" does not.
            if (ch >= 0x4e00 && ch <= 0x9fff)
                cjk++;
            else
                other++;
        }
        return cjk > 0 && cjk >= other;
    }

    private static SoftwareBitmap ToSoftwareBitmap(Bitmap source)
    {
        // Redrawing onto a 32bpp ARGB canvas gives a fixed layout whatever the source format, so
        // the raw bytes can be copied as BGRA8.
        using var bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
            g.DrawImage(source, 0, 0, source.Width, source.Height);

        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // At 4 bytes per pixel, GDI+ rows carry no padding, so stride times height matches the
            // buffer size SoftwareBitmap expects.
            var bytes = new byte[Math.Abs(data.Stride) * data.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            var soft = new SoftwareBitmap(BitmapPixelFormat.Bgra8, bmp.Width, bmp.Height, BitmapAlphaMode.Premultiplied);
            soft.CopyFromBuffer(bytes.AsBuffer());
            return soft;
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }
}
