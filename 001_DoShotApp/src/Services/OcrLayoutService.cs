/*
 * Turns OCR output for a cropped bitmap into positioned, editable text regions, and turns those
 * regions back into readable text. BuildRegionsAsync tries three sources in turn: cloud block
 * bounds, then local Windows OCR geometry with the cloud text laid onto it, then an invented flow
 * layout sized from estimated glyph widths. BuildTranslationRegions keeps existing region geometry
 * and spreads translated text over it, one visual line at a time, through GroupByVisualLine and
 * SplitTranslation. FormatByVisualLayout, BuildReadableText and BuildReadableBlocks group regions
 * into visual lines and treat large vertical gaps as paragraph breaks. Everything is static, and
 * the only shared values are the layout constants.
 */
using System.Drawing;
using System.Linq;
using System.Text;
using DoShot.App.Services.Cloud;

namespace DoShot.App.Services;

/// <summary>
/// Build editable text regions anchored to crop geometry.
/// </summary>
public static class OcrLayoutService
{
    /// <summary>
    /// Pad is the margin in pixels around invented layouts. MeasureTextBox uses CharW as the
    /// estimated width of a non-CJK character and LineH as the fixed height of every box.
    /// </summary>
    private const float Pad = 6f;
    private const float CharW = 7.2f;
    private const float LineH = 18f;
    private const float LineGap = 4f;
    /// <summary>
    /// SegGap is the horizontal space between neighbouring segments in a flow layout, and LineGap
    /// is the extra space added between wrapped rows.
    /// </summary>
    private const float SegGap = 8f;

    /// <summary>
    /// Returns the first source that yields any regions. The result is empty only when the cloud
    /// result holds no text at all, because the last step always lays out whatever segments remain.
    /// </summary>
    public static async Task<IReadOnlyList<TextLayoutRegion>> BuildRegionsAsync(
        Bitmap crop,
        OcrResult cloud)
    {
        var api = FromApiBlocks(cloud.Blocks, crop.Width, crop.Height);
        if (api.Count > 0)
        {
            return api;
        }

        // Reached only when no cloud block had positive bounds and text. Local recognition is used
        // mainly for its boxes, since AssignTextsOntoBounds may replace its text with cloud text.
        var local = await LocalWindowsOcr.RecognizeRegionsAsync(crop);
        if (local.Count > 0)
        {
            return AssignTextsOntoBounds(local, cloud);
        }

        // Each block is split into lines and then into whitespace-separated words, so every word
        // becomes its own box in the invented layout.
        var segments = cloud.Blocks
            .Where(b => !string.IsNullOrWhiteSpace(b.Text))
            .SelectMany(b => ExpandBlockText(b.Text.Trim()))
            .Where(t => t.Length > 0)
            .ToList();

        if (segments.Count == 0)
        {
            segments = ExpandFullText(cloud.FullText);
        }

        // These positions come from estimated text widths, not from where the text sits in the
        // image.
        return LayoutTightSegments(segments, crop.Width, crop.Height);
    }

    /// <summary>
    /// Keeps each source region's bounds and replaces only its Text. A null or blank translation
    /// returns a copy of the source regions unchanged.
    /// </summary>
    public static IReadOnlyList<TextLayoutRegion> BuildTranslationRegions(
        IReadOnlyList<TextLayoutRegion> sourceRegions,
        string translatedText)
    {
        if (sourceRegions.Count == 0)
        {
            return Array.Empty<TextLayoutRegion>();
        }

        var translation = (translatedText ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(translation))
        {
            return sourceRegions.ToList();
        }

        if (sourceRegions.Count == 1)
        {
            return [sourceRegions[0] with { Text = translation }];
        }

        var sourceLines = GroupByVisualLine(sourceRegions);
        var translatedLines = SplitLines(translation);
        if (translatedLines.Count == 0)
        {
            translatedLines = [translation];
        }

        // When the translation's newline count does not match the number of visual lines,
        // SplitTranslation redistributes it using each line's joined source text as the targets.
        if (translatedLines.Count != sourceLines.Count)
        {
            var flatSource = sourceLines.Select(l => string.Join(" ", l.Select(s => s.Text))).ToList();
            translatedLines = SplitTranslation(translation, flatSource);
        }

        var output = new List<TextLayoutRegion>();
        for (var i = 0; i < sourceLines.Count; i++)
        {
            var line = sourceLines[i];
            // Lines with no translated text, including extra source lines, keep their original
            // regions.
            var lineText = i < translatedLines.Count ? translatedLines[i].Trim() : string.Empty;
            if (string.IsNullOrEmpty(lineText))
            {
                output.AddRange(line);
                continue;
            }

            if (line.Count == 1)
            {
                output.Add(line[0] with { Text = lineText });
                continue;
            }

            // The translated line is split across the line's regions. Empty pieces fall back to
            // the region's source text, so a region is never left blank.
            var segments = SplitTranslation(lineText, line.Select(s => s.Text).ToList());
            while (segments.Count < line.Count)
            {
                segments.Add(string.Empty);
            }

            for (var j = 0; j < line.Count; j++)
            {
                var seg = j < segments.Count ? segments[j].Trim() : string.Empty;
                output.Add(line[j] with
                {
                    Text = string.IsNullOrEmpty(seg) ? line[j].Text : seg
                });
            }
        }

        return output;
    }

    /// <summary>
    /// Same as FormatByVisualLayout, but without the blank lines between paragraphs.
    /// </summary>
    public static string ToAlignedText(IReadOnlyList<TextLayoutRegion> regions)
    {
        return FormatByVisualLayout(regions, insertParagraphGaps: false);
    }

    public static string FormatByVisualLayout(
        IReadOnlyList<TextLayoutRegion> regions,
        bool insertParagraphGaps = true)
    {
        if (regions.Count == 0)
        {
            return string.Empty;
        }

        var lines = GroupByVisualLine(regions);
        if (lines.Count == 0)
        {
            return string.Empty;
        }

        // Each line's mean region height is floored at 10, then the mean of those means is floored
        // at 12. For an average of 16, a vertical gap above 20 counts as a paragraph break.
        var avgHeight = lines
            .Select(l => Math.Max(10f, l.Average(r => r.Bounds.Height)))
            .Average();
        avgHeight = Math.Max(12f, avgHeight);

        var sb = new StringBuilder();
        float? prevBottom = null;

        foreach (var line in lines)
        {
            // A line that is blank after cleaning is skipped and does not update prevBottom, so
            // the next gap is measured from the last line that was written.
            var lineText = OcrTextCleanup.Clean(JoinLineText(line));
            if (string.IsNullOrWhiteSpace(lineText))
            {
                continue;
            }

            var top = line.Min(r => r.Bounds.Y);
            var bottom = line.Max(r => r.Bounds.Bottom);

            if (prevBottom is { } pb)
            {
                var gap = top - pb;
                if (insertParagraphGaps && gap > avgHeight * 1.25f)
                {
                    sb.Append('\n');
                }
            }

            sb.Append(lineText);
            sb.Append('\n');
            prevBottom = bottom;
        }

        return OcrTextCleanup.StructureForDisplay(sb.ToString());
    }

    /// <summary>
    /// Counts CJK Unified Ideographs (U+4E00 to U+9FFF) and joins the pieces without spaces when
    /// they make up at least half the characters. The half uses integer division: "你好ab" has 4
    /// characters and 2 CJK, 4 / 2 = 2, so there is no separator.
    /// </summary>
    private static string JoinLineText(IReadOnlyList<TextLayoutRegion> line)
    {
        var flat = string.Concat(line.Select(s => s.Text));
        var cjk = flat.Count(c => c >= '\u4e00' && c <= '\u9fff');
        var sep = cjk >= Math.Max(1, flat.Length) / 2 ? "" : " ";
        return string.Join(sep, line.Select(s => s.Text.Trim()).Where(t => t.Length > 0));
    }

    /// <summary>
    /// Builds up to four candidate texts. Which candidate is passed to PickBestFormatted first
    /// depends on whether the bitmap regions, or failing that the local text, produce at least two
    /// non-blank lines.
    /// </summary>
    public static string BuildReadableText(
        OcrResult cloud,
        IReadOnlyList<TextLayoutRegion>? regions = null,
        string? localFallback = null,
        IReadOnlyList<TextLayoutRegion>? localRegions = null)
    {
        string? bitmapText = null;
        if (regions is { Count: > 0 })
        {
            bitmapText = FormatByVisualLayout(regions);
        }

        string? localText = null;
        if (localRegions is { Count: > 0 })
        {
            localText = FormatByVisualLayout(localRegions);
        }
        else if (!string.IsNullOrWhiteSpace(localFallback))
        {
            localText = OcrTextCleanup.StructureForDisplay(localFallback);
        }

        // The cloud full text and a layout rebuilt from the cloud block bounds are always computed
        // as further candidates.
        var fullText = OcrTextCleanup.StructureForDisplay(cloud.FullText);
        var fromBlocksPreferred = OcrTextCleanup.StructureForDisplay(BuildTextFromBlocks(cloud.Blocks));

        // 视觉排版优先（与截图左右/上下更一致）
        if (!string.IsNullOrWhiteSpace(bitmapText) && CountContentLines(bitmapText) >= 2)
        {
            return OcrTextCleanup.PickBestFormatted(
                bitmapText, localText, fullText, fromBlocksPreferred);
        }

        if (!string.IsNullOrWhiteSpace(localText) && CountContentLines(localText) >= 2)
        {
            return OcrTextCleanup.PickBestFormatted(
                localText, fullText, fromBlocksPreferred, bitmapText);
        }

        return OcrTextCleanup.PickBestFormatted(
            fullText, fromBlocksPreferred, bitmapText, localText);
    }

    /// <summary>
    /// Counts lines that are non-blank after trimming, so blank paragraph separators do not count.
    /// </summary>
    private static int CountContentLines(string text)
    {
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
    }

    /// <summary>
    /// Returns paragraphs rather than one string. Regions are preferred, then cloud blocks, then
    /// blank-line paragraphs of the full text.
    /// </summary>
    public static IReadOnlyList<string> BuildReadableBlocks(
        OcrResult cloud,
        IReadOnlyList<TextLayoutRegion>? regions = null,
        string? preferredFullText = null)
    {
        if (regions is { Count: > 0 })
        {
            // Unlike FormatByVisualLayout, the break threshold here comes from the average of all
            // region heights (each floored at 8, overall floored at 12), times 1.25.
            var avgH = Math.Max(12f, regions.Average(r => Math.Max(8f, r.Bounds.Height)));
            var lines = GroupByVisualLine(regions);
            var blocks = new List<string>();
            var buf = new List<string>();

            // Joins the buffered lines of one paragraph, structures them for display, keeps the
            // trimmed result if it is not blank, and empties the buffer for the next paragraph.
            void Flush()
            {
                if (buf.Count == 0)
                {
                    return;
                }

                var merged = OcrTextCleanup.StructureForDisplay(string.Join("\n", buf));
                if (!string.IsNullOrWhiteSpace(merged))
                {
                    blocks.Add(merged.Trim());
                }

                buf.Clear();
            }

            float? prevBottom = null;
            foreach (var line in lines)
            {
                var lineText = OcrTextCleanup.Clean(JoinLineText(line));
                if (string.IsNullOrWhiteSpace(lineText))
                {
                    continue;
                }

                var top = line.Min(r => r.Bounds.Y);
                var bottom = line.Max(r => r.Bounds.Bottom);
                if (prevBottom is { } pb && top - pb > avgH * 1.25f)
                {
                    Flush();
                }

                buf.Add(lineText);
                prevBottom = bottom;
            }

            // Writes out the last paragraph, which no following gap would otherwise close.
            Flush();
            if (blocks.Count > 0)
            {
                return blocks;
            }
        }

        // Blocks are ordered top to bottom and then left to right. Blocks without bounds sort
        // after all others.
        var fromCloud = cloud.Blocks
            .Where(b => !string.IsNullOrWhiteSpace(b.Text))
            .OrderBy(b => b.Bounds?.Y ?? float.MaxValue)
            .ThenBy(b => b.Bounds?.X ?? float.MaxValue)
            .Select(b => OcrTextCleanup.Clean(b.Text))
            .Where(t => t.Length > 0)
            .ToList();

        if (fromCloud.Count > 0)
        {
            return fromCloud;
        }

        // preferredFullText, when given, replaces the cloud full text. Paragraphs are the pieces
        // between blank lines.
        var structured = OcrTextCleanup.StructureForDisplay(preferredFullText ?? cloud.FullText);
        return structured.Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Blocks with positive bounds go through the visual-line formatter. Plain newline joining is
    /// used only when no block has usable bounds.
    /// </summary>
    private static string BuildTextFromBlocks(IReadOnlyList<OcrBlock> blocks)
    {
        var regions = blocks
            .Where(b => !string.IsNullOrWhiteSpace(b.Text)
                        && b.Bounds is { Width: > 0, Height: > 0 })
            // Fractional bounds are scaled to a nominal 1000 px crop so lines group as pixel bounds do.
            .Select(b => new TextLayoutRegion(
                b.Bounds!.Value is { Width: <= 1.5f, Height: <= 1.5f } f ? NormalizeBounds(f, 1000, 1000) : b.Bounds.Value,
                b.Text.Trim()))
            .ToList();

        if (regions.Count > 0)
        {
            return FormatByVisualLayout(regions);
        }

        var pieces = blocks
            .Where(b => !string.IsNullOrWhiteSpace(b.Text))
            .Select(b => b.Text.Trim())
            .ToList();

        return pieces.Count == 0 ? "" : string.Join("\n", pieces);
    }

    private static string NormalizeReadable(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.TrimEnd()).ToList();

        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[0]))
        {
            lines.RemoveAt(0);
        }

        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
        {
            lines.RemoveAt(lines.Count - 1);
        }

        var collapsed = new List<string>();
        var lastBlank = false;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                if (!lastBlank)
                {
                    collapsed.Add("");
                    lastBlank = true;
                }

                continue;
            }

            collapsed.Add(line.Trim());
            lastBlank = false;
        }

        return string.Join("\n", collapsed);
    }

    /// <summary>
    /// Greedy grouping over regions sorted by Y, then X. A region joins the current line when its
    /// top is within 0.55 × the line's average height (minimum 10) of the line's first region. For
    /// example, with a first region at Y = 100 and height 20 the tolerance is 11, so Y = 109 joins
    /// and Y = 112 starts a new line.
    /// </summary>
    private static List<List<TextLayoutRegion>> GroupByVisualLine(IReadOnlyList<TextLayoutRegion> regions)
    {
        var sorted = regions.OrderBy(r => r.Bounds.Y).ThenBy(r => r.Bounds.X).ToList();
        var lines = new List<List<TextLayoutRegion>>();

        foreach (var r in sorted)
        {
            if (lines.Count == 0)
            {
                lines.Add([r]);
                continue;
            }

            var last = lines[^1];
            // The reference is always the first region's Y, not the most recent one, so a line
            // cannot creep downward one region at a time.
            var refY = last[0].Bounds.Y;
            var avgH = Math.Max(10f, last.Average(l => l.Bounds.Height));
            if (Math.Abs(r.Bounds.Y - refY) <= avgH * 0.55f)
            {
                last.Add(r);
            }
            else
            {
                lines.Add([r]);
            }
        }

        // After grouping, the regions in each line are reordered left to right.
        foreach (var line in lines)
        {
            line.Sort((a, b) => a.Bounds.X.CompareTo(b.Bounds.X));
        }

        return lines;
    }

    private static List<TextLayoutRegion> ZipRegions(
        IReadOnlyList<TextLayoutRegion> sources,
        IReadOnlyList<string> texts)
    {
        var count = Math.Min(sources.Count, texts.Count);
        var list = new List<TextLayoutRegion>(count);
        for (var i = 0; i < count; i++)
        {
            var t = texts[i].Trim();
            if (string.IsNullOrEmpty(t))
            {
                continue;
            }

            list.Add(sources[i] with
            {
                Text = t,
                Bounds = KeepGlyphBounds(sources[i].Bounds, t)
            });
        }

        return list;
    }

    /// <summary>
    /// Puts cloud text onto local OCR boxes. The first case pairs segments with boxes by list
    /// position when the counts match. The second case matches cloud full-text lines to visual
    /// lines when those counts match. Otherwise the local regions are returned with their own text.
    /// </summary>
    private static List<TextLayoutRegion> AssignTextsOntoBounds(
        IReadOnlyList<TextLayoutRegion> boundsRegions,
        OcrResult cloud)
    {
        var cloudSegs = cloud.Blocks
            .Where(b => !string.IsNullOrWhiteSpace(b.Text))
            .SelectMany(b => ExpandBlockText(b.Text.Trim()))
            .Where(t => t.Length > 0)
            .ToList();

        if (cloudSegs.Count == 0)
        {
            cloudSegs = ExpandFullText(cloud.FullText);
        }

        // This pairing uses the order the local recognizer returned, not the visual line order.
        if (cloudSegs.Count == boundsRegions.Count)
        {
            return boundsRegions
                .Select((r, i) => r with { Text = cloudSegs[i] })
                .ToList();
        }

        var boundLines = GroupByVisualLine(boundsRegions);
        var cloudLines = SplitLines(cloud.FullText);
        if (cloudLines.Count == boundLines.Count && cloudLines.Count > 0)
        {
            var merged = new List<TextLayoutRegion>();
            for (var li = 0; li < boundLines.Count; li++)
            {
                var bl = boundLines[li];
                var line = cloudLines[li];
                if (bl.Count == 1)
                {
                    merged.Add(bl[0] with { Text = line });
                    continue;
                }

                var split = SplitTranslation(line, bl.Select(s => s.Text).ToList());
                for (var i = 0; i < bl.Count; i++)
                {
                    // A missing or blank piece keeps the local text for that box.
                    var t = i < split.Count && !string.IsNullOrWhiteSpace(split[i]) ? split[i] : bl[i].Text;
                    merged.Add(bl[i] with { Text = t });
                }
            }

            return merged;
        }

        return boundsRegions.ToList();
    }

    /// <summary>
    /// Blocks without positive bounds or without text are skipped. A small block with a single
    /// segment becomes one region. Otherwise the block's words are reflowed inside its box.
    /// </summary>
    private static List<TextLayoutRegion> FromApiBlocks(
        IReadOnlyList<OcrBlock> blocks,
        int width,
        int height)
    {
        var output = new List<TextLayoutRegion>();
        var imageArea = Math.Max(1f, (float)width * height);

        foreach (var b in blocks)
        {
            if (b.Bounds is not { Width: > 0, Height: > 0 } || string.IsNullOrWhiteSpace(b.Text))
            {
                continue;
            }

            var rect = NormalizeBounds(b.Bounds.Value, width, height);
            var segments = ExpandBlockText(b.Text.Trim());
            var boxArea = rect.Width * rect.Height;
            // A box covering more than 45% of the crop is treated as a container. For example,
            // 600×400 in an 800×600 crop gives 240000 / 480000 = 0.5, so its words are laid out
            // separately.
            var spansMost = boxArea / imageArea > 0.45f;

            if (segments.Count <= 1 && !spansMost)
            {
                var text = segments[0];
                output.Add(new TextLayoutRegion(KeepGlyphBounds(rect, text), text));
            }
            else
            {
                output.AddRange(LayoutTightSegmentsInBox(segments, rect));
            }
        }

        return output;
    }

    /// <summary>
    /// Bounds with both sides at most 1.5 are read as fractions of the crop and scaled, with each
    /// side at least 8. For example, (0.1, 0.2, 0.5, 0.05) in a 1000×1000 crop becomes (100, 200,
    /// 500, 50). Other bounds are clamped so the origin lies inside the crop and the size does not
    /// run past its right or bottom edge.
    /// </summary>
    private static RectangleF NormalizeBounds(RectangleF b, int width, int height)
    {
        if (b.Width <= 1.5f && b.Height <= 1.5f)
        {
            return new RectangleF(
                b.X * width,
                b.Y * height,
                Math.Max(8f, b.Width * width),
                Math.Max(8f, b.Height * height));
        }

        return new RectangleF(
            Math.Clamp(b.X, 0, width),
            Math.Clamp(b.Y, 0, height),
            Math.Min(b.Width, width - Math.Max(0f, b.X)),
            Math.Min(b.Height, height - Math.Max(0f, b.Y)));
    }

    /// <summary>
    /// Splits the full text into lines and then into whitespace-separated words. Text without
    /// newline-separated lines is used whole.
    /// </summary>
    private static List<string> ExpandFullText(string text)
    {
        var lines = SplitLines(text);
        if (lines.Count == 0 && !string.IsNullOrWhiteSpace(text))
        {
            lines.Add(text.Trim());
        }

        return lines
            .SelectMany(SplitLineSegments)
            .Where(s => s.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Splits one block's text into lines and then into whitespace-separated words. Blank text
    /// yields an empty list.
    /// </summary>
    private static List<string> ExpandBlockText(string text)
    {
        var lines = SplitLines(text);
        if (lines.Count == 0)
        {
            return string.IsNullOrWhiteSpace(text) ? [] : [text.Trim()];
        }

        if (lines.Count == 1)
        {
            return SplitLineSegments(lines[0]);
        }

        return lines.SelectMany(SplitLineSegments).ToList();
    }

    /// <summary>
    /// Left-to-right flow layout with wrapping. With width 100 the usable width is 88, and "hello"
    /// measures 5 × 7.2 + 6 = 42. A second 42-wide word starts at x = 56, and 56 + 42 = 98 &gt; 94,
    /// so it wraps to x = 6, y = 6 + 18 + 4 = 28.
    /// </summary>
    private static List<TextLayoutRegion> LayoutTightSegments(
        IReadOnlyList<string> texts,
        int width,
        int height)
    {
        if (texts.Count == 0)
        {
            return [];
        }

        var maxLineWidth = Math.Max(40f, width - Pad * 2);
        var output = new List<TextLayoutRegion>();
        var x = Pad;
        var y = Pad;
        var lineBottom = LineH;

        foreach (var text in texts)
        {
            var size = MeasureTextBox(text);
            // The x > Pad test keeps the first segment on a row from wrapping, so a segment wider
            // than the row still gets its own row instead of looping to a new one.
            if (x > Pad && x + size.Width > Pad + maxLineWidth)
            {
                x = Pad;
                y += lineBottom + LineGap;
                lineBottom = LineH;
            }

            // Once the bottom is reached, later boxes are pinned to the last row and overlap
            // rather than extend past the crop. The first box is never moved.
            if (y + size.Height > height - Pad && output.Count > 0)
            {
                y = Math.Max(Pad, height - Pad - size.Height);
            }

            output.Add(new TextLayoutRegion(new RectangleF(x, y, size.Width, size.Height), text));
            x += size.Width + SegGap;
            lineBottom = Math.Max(lineBottom, size.Height);
        }

        return output;
    }

    /// <summary>
    /// The same flow layout as LayoutTightSegments, but inside a box with a 2 px inset, and each
    /// segment's width is capped to the box width minus 4 (at least 24).
    /// </summary>
    private static List<TextLayoutRegion> LayoutTightSegmentsInBox(
        IReadOnlyList<string> texts,
        RectangleF box)
    {
        if (texts.Count == 0)
        {
            return [];
        }

        var maxLineWidth = Math.Max(24f, box.Width - 4);
        var output = new List<TextLayoutRegion>();
        var x = box.X + 2f;
        var y = box.Y + 2f;
        var lineBottom = LineH;
        var lineStartX = x;

        foreach (var text in texts)
        {
            var size = MeasureTextBox(text);
            size.Width = Math.Min(size.Width, maxLineWidth);
            if (x > lineStartX && x + size.Width > box.X + box.Width - 2f)
            {
                x = lineStartX;
                y += lineBottom + LineGap;
                lineBottom = LineH;
            }

            if (y + size.Height > box.Bottom && output.Count > 0)
            {
                y = Math.Max(box.Y + 2f, box.Bottom - size.Height);
            }

            output.Add(new TextLayoutRegion(new RectangleF(x, y, size.Width, size.Height), text));
            x += size.Width + SegGap;
            lineBottom = Math.Max(lineBottom, size.Height);
        }

        return output;
    }

    /// <summary>
    /// Boxes smaller than 8 on either side, or more than four times the estimate on both sides,
    /// collapse to the estimated size at the same origin. Otherwise the height never shrinks, and
    /// the width grows only when the estimate is more than 5% wider, up to 1.45×. For example,
    /// bounds of 40×10 for "abcdef" (estimate 49.2×18) become 49.2×12.5.
    /// </summary>
    private static RectangleF KeepGlyphBounds(RectangleF bounds, string text)
    {
        var measured = MeasureTextBox(text);
        if (bounds.Width < 8 || bounds.Height < 8)
        {
            return new RectangleF(bounds.X, bounds.Y, measured.Width, measured.Height);
        }

        if (bounds.Width > measured.Width * 4 && bounds.Height > measured.Height * 4)
        {
            return new RectangleF(bounds.X, bounds.Y, measured.Width, measured.Height);
        }

        var width = bounds.Width;
        var height = Math.Max(bounds.Height, Math.Min(measured.Height, bounds.Height * 1.25f));

        if (measured.Width > bounds.Width * 1.05f)
        {
            width = Math.Min(measured.Width, bounds.Width * 1.45f);
        }

        return new RectangleF(bounds.X, bounds.Y, width, height);
    }

    /// <summary>
    /// Characters above U+2E80 count as 12 px wide and all others as CharW, plus 6 px of padding,
    /// with a minimum width of 14. An empty string counts as one character, giving 13.2, which is
    /// raised to 14.
    /// </summary>
    private static SizeF MeasureTextBox(string text)
    {
        var n = Math.Max(1, text.Length);
        var cjk = text.Count(c => c > 0x2E80);
        var other = n - cjk;
        return new SizeF(
            Math.Max(14f, cjk * 12f + other * CharW + 6f),
            LineH);
    }

    private static List<string> SplitLineSegments(string line)
    {
        var trimmed = line.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return [];
        }

        // A null separator array splits on any whitespace.
        var spaceParts = trimmed.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        return spaceParts.Length > 1 ? spaceParts.ToList() : [trimmed];
    }

    private static List<string> SplitLines(string text)
    {
        // Only '\n' separates lines. A trailing '\r' is removed by TrimEntries, and blank lines
        // are dropped.
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// Tries, in order: matching newline count, matching word count, fewer newline lines padded
    /// with empty pieces, fewer words padded, and finally a proportional split by character count.
    /// </summary>
    private static List<string> SplitTranslation(string translation, IReadOnlyList<string> sourceLines)
    {
        var translated = SplitLines(translation);
        if (translated.Count == sourceLines.Count)
        {
            return translated;
        }

        var words = translation.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).ToList();
        if (words.Count == sourceLines.Count)
        {
            return words;
        }

        if (translated.Count > 1 && translated.Count <= sourceLines.Count)
        {
            while (translated.Count < sourceLines.Count)
            {
                translated.Add(string.Empty);
            }

            return translated.Take(sourceLines.Count).ToList();
        }

        // Fewer words than targets are padded with empty pieces; more words fall through to the
        // proportional split, so no word is dropped.
        if (words.Count > 1 && words.Count < sourceLines.Count)
        {
            while (words.Count < sourceLines.Count)
            {
                words.Add(string.Empty);
            }

            return words.Take(sourceLines.Count).ToList();
        }

        // Each target's weight is its source length (at least 1). Splitting "Bonjour le monde" (16
        // characters) over "Hello" and "world" gives take = 8. The cut moves to the space at index
        // 10, giving "Bonjour le", and the rest, "monde", goes to the last target.
        var weights = sourceLines.Select(l => Math.Max(1, l.Length)).ToArray();
        var totalW = weights.Sum();
        var result = new List<string>(sourceLines.Count);
        var cursor = 0;

        for (var i = 0; i < sourceLines.Count; i++)
        {
            if (i == sourceLines.Count - 1)
            {
                // The last target always takes the whole remainder, so no trailing text is lost to
                // rounding.
                result.Add(translation[cursor..].Trim());
                break;
            }

            if (cursor >= translation.Length)
            {
                result.Add(string.Empty);
                continue;
            }

            var take = (int)Math.Round(translation.Length * weights[i] / (double)totalW);
            take = Math.Clamp(take, 1, Math.Max(1, translation.Length - cursor));
            var sliceEnd = Math.Min(cursor + take, translation.Length - 1);
            // The cut moves forward to the next whitespace at or after the estimated end, but only
            // if that adds fewer than 24 characters beyond take. Otherwise the slice is cut
            // mid-word at exactly take characters.
            var split = translation.IndexOfAny([' ', '\n', '\t'], sliceEnd);
            if (split > cursor && split - cursor < take + 24)
            {
                result.Add(translation[cursor..split].Trim());
                cursor = split + 1;
            }
            else
            {
                result.Add(translation.Substring(cursor, take).Trim());
                cursor += take;
            }
        }

        return result;
    }
}
