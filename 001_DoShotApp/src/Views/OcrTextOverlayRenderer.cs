/*
 * Draws OCR text regions as semi-transparent black rounded bubbles on a WPF Canvas, placed over a
 * selection rectangle, and reads their text back out. Render clears the layer, sizes each
 * non-blank region with TextOverlayMetrics.MeasureReadableBox using the same font it renders with,
 * and puts either a selectable TextBox or a plain TextBlock inside a Border. GetSelectedText and
 * CollectAllText read text back, either from the live TextBoxes or from the region list grouped
 * into lines. TextOverlayMetrics also has System.Drawing measurements that repeat the same
 * shrink-to-fit loop, so rendered boxes can be compared against them.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using DoShot.App.Services;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfMediaBrushes = System.Windows.Media.Brushes;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfThickness = System.Windows.Thickness;
using WpfVisibility = System.Windows.Visibility;

namespace DoShot.App.Views;

/// <summary>
/// OCR 文字浮层渲染 — 黑底白字可选中，替代原始屏幕文字。
/// </summary>
internal static class OcrTextOverlayRenderer
{
    /// <summary>
    /// WPF uses the first installed family in this comma-separated list, and the same instance is
    /// passed to the measuring code so measured and rendered text match.
    /// </summary>
    private static readonly System.Windows.Media.FontFamily UiFont = new("Segoe UI, Microsoft YaHei UI");

    // 文字区域的背景遮罩色 — 半透明黑色覆盖原始文字位置
    private const byte MaskAlpha = 184;  // ~72% opacity

    // 内部 padding
    private const int InnerPad = 4;

    /// <summary>
    /// Region bounds are treated as offsets inside the selection, so each bubble lands at selection
    /// origin plus region origin.
    /// </summary>
    public static void Render(Canvas layer, WpfRect selection, IReadOnlyList<TextLayoutRegion> regions, bool interactive = false)
    {
        // Clearing first makes repeated calls replace the bubbles instead of stacking them.
        layer.Children.Clear();
        if (regions.Count == 0)
        {
            // Only an empty list hides the layer; a list whose texts are all blank still reaches
            // the end and leaves an empty layer visible.
            layer.Visibility = WpfVisibility.Collapsed;
            return;
        }

        foreach (var region in regions)
        {
            var orig = region.Bounds;
            if (string.IsNullOrWhiteSpace(region.Text)) continue;

            // The layout's BoxW/BoxH include 4 px padding per side, and InnerW/InnerH cap the text
            // view so it fits inside that padding.
            var layout = TextOverlayMetrics.MeasureReadableBox(region.Text, orig, UiFont);
            var fontSize = layout.FontSize;

            // 黑底一体 bubble
            var textView = interactive
                ? (System.Windows.FrameworkElement)CreateSelectableText(region.Text, fontSize, layout.InnerW, layout.InnerH)
                : CreateDisplayText(region.Text, fontSize, layout.InnerW, layout.InnerH);

            var bubble = new Border
            {
                Background = new SolidColorBrush(WpfColor.FromArgb(MaskAlpha, 0, 0, 0)),
                CornerRadius = new System.Windows.CornerRadius(3),
                Padding = new WpfThickness(InnerPad),
                Child = textView
            };
            bubble.Width = layout.BoxW;
            bubble.Height = layout.BoxH;

            // 裁剪黑底不超出原始区域太多
            bubble.ClipToBounds = true;

            Canvas.SetLeft(bubble, selection.X + layout.X);
            Canvas.SetTop(bubble, selection.Y + layout.Y);
            // Z-index 10 keeps bubbles above canvas children that use a lower z-index.
            Panel.SetZIndex(bubble, 10);
            layer.Children.Add(bubble);
        }

        layer.Visibility = WpfVisibility.Visible;
    }

    public static void Clear(Canvas layer)
    {
        layer.Children.Clear();
        layer.Visibility = WpfVisibility.Collapsed;
    }

    /// <summary>
    /// Returns the selection of the first bubble in child order that has one; in display mode the
    /// children hold TextBlocks, so the result is always null.
    /// </summary>
    public static string? GetSelectedText(Canvas layer)
    {
        foreach (var child in layer.Children.OfType<Border>())
        {
            if (child.Child is System.Windows.Controls.TextBox tb
                && tb.SelectionLength > 0)
                return tb.SelectedText;
        }
        return null;
    }

    public static string CollectAllText(IReadOnlyList<TextLayoutRegion> regions)
    {
        if (regions.Count == 0) return string.Empty;

        // 按 Y 聚类成行
        var sorted = regions.OrderBy(r => r.Bounds.Y).ThenBy(r => r.Bounds.X);
        var lines = new List<string>();
        var current = new List<string>();
        float? lastY = null;

        foreach (var r in sorted)
        {
            // A new line starts when Y differs from the line's first region by more than max(6,
            // half this region's height); e.g. lastY 100, height 20 gives threshold 10, so Y 108
            // joins and Y 112 starts a new line. lastY is not updated within a line, so drift is
            // measured from the line start.
            if (!lastY.HasValue || Math.Abs(r.Bounds.Y - lastY.Value) > Math.Max(6f, r.Bounds.Height * 0.5f))
            {
                if (current.Count > 0) lines.Add(string.Join(" ", current));
                current.Clear();
                lastY = r.Bounds.Y;
            }
            // Blank regions can still open a new line, but a line made only of blanks adds nothing
            // because current stays empty.
            if (!string.IsNullOrWhiteSpace(r.Text))
                current.Add(r.Text.Trim());
        }
        if (current.Count > 0) lines.Add(string.Join(" ", current));

        return string.Join(Environment.NewLine, lines);
    }

    // ── private ──

    /// <summary>纯显示文字（截图预览模式）。</summary>
    private static TextBlock CreateDisplayText(string text, double fontSize, double maxW, double maxH)
    {
        // Text that would pass MaxHeight is cut with a character ellipsis rather than overflowing
        // the bubble.
        return new TextBlock
        {
            Text = text,
            Foreground = WpfMediaBrushes.White,
            TextWrapping = WpfTextWrapping.Wrap,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            FontSize = fontSize,
            FontFamily = UiFont,
            MaxWidth = maxW,
            MaxHeight = maxH,
            LineHeight = fontSize * 1.25
        };
    }

    /// <summary>可选中可编辑文字（桌面 OCR 模式）。</summary>
    private static TextBox CreateSelectableText(string text, double fontSize, double maxW, double maxH)
    {
        // A read-only, borderless, transparent TextBox lets the user select and copy text while
        // looking like the display TextBlock; scrollbars are off so the fixed-size bubble never
        // scrolls.
        var tb = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            Focusable = true,
            Background = WpfMediaBrushes.Transparent,
            Foreground = WpfMediaBrushes.White,
            BorderThickness = new WpfThickness(0),
            Padding = new WpfThickness(0),
            AcceptsReturn = false,
            TextWrapping = WpfTextWrapping.Wrap,
            FontSize = fontSize,
            FontFamily = UiFont,
            MaxWidth = maxW,
            MaxHeight = maxH,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        // The first click only focuses the box, and e.Handled stays false so the same click still
        // places the caret and can start a selection.
        tb.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (!tb.IsFocused)
            {
                tb.Focus();
                e.Handled = false;
            }
        };

        return tb;
    }
}

/// <summary>文字浮层统一量测结果，供实际渲染与坐标校验共用。</summary>
internal readonly record struct OverlayBoxLayout(
    double X, double Y, double BoxW, double BoxH,
    double InnerW, double InnerH, double FontSize);

/// <summary>文字浮层量测（GDI + WPF 双路径），供实际渲染与坐标校验共用。</summary>
internal static class TextOverlayMetrics
{
    public const double MinFont = 12.5;
    public const double MaxFont = 18.0;

    private const int InnerPad = 4;

    /// <summary>WPF 路径（OcrTextOverlayRenderer 用）：FontSize = originalTextHeight * 0.72。</summary>
    public static OverlayBoxLayout MeasureReadableBox(string text, System.Drawing.RectangleF bounds,
        System.Windows.Media.FontFamily fontFamily)
    {
        // Heights under 20.5 are raised, so the start size is at least 14.76 (20.5 × 0.72); a 30
        // px region gives 21.6, clamped to 18.
        var origH = Math.Max(bounds.Height, 20.5);

        // 原文大小的 72%（不足原文小一点）
        var fontSize = Math.Clamp((double)(origH * 0.72), MinFont, MaxFont);

        var tb = new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontFamily = fontFamily,
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };

        var bestSize = MinFont;
        var measuredSize = default(System.Windows.Size);

        // Steps down by 0.5 and accepts the first size whose wrapped height fits within max(origH,
        // fs × 1.4) × 2.2. If none fits, the last size tried is kept; from 14.76 that is 12.76,
        // not exactly 12.5.
        for (var fs = fontSize; fs >= MinFont; fs -= 0.5)
        {
            tb.FontSize = fs;
            tb.LineHeight = fs * 1.25;
            // Wrap width is the larger of the region width and the character-count estimate, minus
            // padding, with a 24 px floor.
            var minW = Math.Max(bounds.Width, EstimateMinWidth(text, fs));
            tb.MaxWidth = Math.Max(24, minW - InnerPad * 2);
            tb.Measure(new System.Windows.Size(tb.MaxWidth, double.PositiveInfinity));
            var desired = tb.DesiredSize;

            if (desired.Height <= Math.Max(origH, fs * 1.4) * 2.2)
            {
                bestSize = fs;
                measuredSize = desired;
                break;
            }
            bestSize = fs;
            measuredSize = desired;
        }

        // A zero measurement falls back to the best size with at least 80 px of width; LineHeight
        // keeps the value from the last loop pass.
        if (measuredSize.Width <= 0 || measuredSize.Height <= 0)
        {
            tb.FontSize = bestSize;
            tb.MaxWidth = Math.Max(80, (double)bounds.Width);
            tb.Measure(new System.Windows.Size(tb.MaxWidth, double.PositiveInfinity));
            measuredSize = tb.DesiredSize;
        }

        // Both lines resolve to the measured width.
        var innerW = Math.Max(measuredSize.Width, Math.Min(bounds.Width, measuredSize.Width));
        innerW = Math.Max(innerW, measuredSize.Width);
        var innerH = Math.Max(measuredSize.Height, bestSize * 1.15);
        var boxW = innerW + InnerPad * 2;
        var boxH = innerH + InnerPad * 2;

        // The box is at least as wide as the region. Its height grows toward the region height but
        // by at most 20%: boxH 30 with region height 50 becomes min(50, 36) = 36.
        boxW = Math.Max(boxW, bounds.Width);
        boxH = Math.Max(boxH, Math.Min(bounds.Height, boxH * 1.2));

        // Inner sizes are derived again from the final box, so the text view fills any width or
        // height the box gained.
        return new OverlayBoxLayout(bounds.X, bounds.Y, boxW, boxH, boxW - InnerPad * 2, boxH - InnerPad * 2, bestSize);
    }

    private static double EstimateMinWidth(string text, double fontSize)
    {
        // Characters above U+2E80 count as wide glyphs at 1.05 em and the rest at 0.62 em; 4 wide
        // plus 2 narrow at 14 px gives 58.8 + 17.36 + 8 = 84.16.
        var chinese = text.Count(c => c > 0x2E80);
        var latin = Math.Max(0, text.Length - chinese);
        return chinese * fontSize * 1.05 + latin * fontSize * 0.62 + InnerPad * 2;
    }

    /// <summary>校验用（GDI 字体测量）。</summary>
    public static float FitFontSizeGdi(string text, float maxW, float maxH,
        string fontName = "Microsoft YaHei UI")
    {
        // The 1×1 bitmap exists only to supply a Graphics object for MeasureString.
        using var bmp = new System.Drawing.Bitmap(1, 1);
        using var gfx = System.Drawing.Graphics.FromImage(bmp);
        gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var sf = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.LineLimit)
        {
            Trimming = System.Drawing.StringTrimming.EllipsisCharacter,
        };

        // Start size comes from the target height. The first size whose height fits within maxH +
        // 1 is returned, and the layout height of maxH × 4 lets overflow show up in the
        // measurement. Otherwise the result is 12.5.
        var startSize = Math.Clamp(Math.Max(maxH * 0.72f, 12.5f), 12.5f, 18f);
        for (var fs = startSize; fs >= 12.5f; fs -= 0.5f)
        {
            using var font = new System.Drawing.Font(fontName, fs, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            var sz = gfx.MeasureString(text, font, new System.Drawing.SizeF(Math.Max(8f, maxW), maxH * 4f), sf);
            if (sz.Height <= maxH + 1f) return fs;
        }
        return 12.5f;
    }

    /// <summary>校验用（GDI 路径量测框尺寸）。</summary>
    public static OverlayBoxLayout MeasureReadableBoxGdi(string text, System.Drawing.RectangleF bounds)
    {
        // Uses the same start size, step and fit test as MeasureReadableBox, with a fixed font and
        // a 400 px layout height.
        using var bmp = new System.Drawing.Bitmap(1, 1);
        using var gfx = System.Drawing.Graphics.FromImage(bmp);
        gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var sf = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.LineLimit);

        var origH = Math.Max(bounds.Height, 20.5f);
        var fontSize = Math.Clamp(origH * 0.72f, 12.5f, 18f);

        var bestSize = 12.5f;
        var measuredSize = System.Drawing.SizeF.Empty;
        for (var fs = fontSize; fs >= 12.5f; fs -= 0.5f)
        {
            using var font = new System.Drawing.Font("Microsoft YaHei UI", fs, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            var minW = Math.Max(bounds.Width, (float)EstimateMinWidth(text, fs));
            var sz = gfx.MeasureString(text, font, new System.Drawing.SizeF(Math.Max(24f, minW - InnerPad * 2), 400f), sf);
            if (sz.Height <= Math.Max(origH, fs * 1.4f) * 2.2f)
            {
                bestSize = fs;
                measuredSize = sz;
                break;
            }
            bestSize = fs;
            measuredSize = sz;
        }

        // A 12 px floor keeps the box wide enough even when measurement returns zero.
        var desiredW = Math.Max(measuredSize.Width, 12f);
        var desiredH = Math.Max(measuredSize.Height, bestSize * 1.15f);

        // These values already include padding and are passed as BoxW/BoxH. innerH always equals
        // desiredH + 8, so this path never adds the up-to-20% height stretch that the WPF path
        // applies.
        var innerW = Math.Max(desiredW + InnerPad * 2, bounds.Width);
        var innerH = Math.Max(desiredH + InnerPad * 2, Math.Min(bounds.Height, desiredH + InnerPad * 2));

        return new OverlayBoxLayout(bounds.X, bounds.Y, innerW, innerH, innerW - InnerPad * 2, innerH - InnerPad * 2, bestSize);
    }
}
