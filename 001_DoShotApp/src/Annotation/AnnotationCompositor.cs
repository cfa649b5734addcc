using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace DoShot.App.Annotation;

/// <summary>
/// Draws an annotation document onto a copy of the cropped capture, matching what the overlay
/// shows on screen. Document coordinates are the crop's pixels; neither input is changed.
/// </summary>
public static class AnnotationCompositor
{
    public static Bitmap Compose(Bitmap raw, AnnotationDocument doc)
    {
        var result = raw.Clone(new Rectangle(0, 0, raw.Width, raw.Height), PixelFormat.Format32bppArgb);

        // Mosaic strokes pixelate the capture itself, so they go first and the vectors lie on top.
        foreach (var mosaic in doc.Shapes.OfType<AnnoMosaic>())
        {
            MosaicBrushHelper.ApplyStrokeInPlace(result, mosaic.Points, mosaic.Thickness, mosaic.BlockSize);
        }

        using var graphics = Graphics.FromImage(result);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // WPF pixel centres sit at +0.5.
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        foreach (var shape in doc.Shapes)
        {
            switch (shape)
            {
                case AnnoRect r:
                    DrawBox(graphics, r.X, r.Y, r.W, r.H, r.Color, r.Thickness, r.Filled, ellipse: false);
                    break;
                case AnnoEllipse e:
                    DrawBox(graphics, e.X, e.Y, e.W, e.H, e.Color, e.Thickness, e.Filled, ellipse: true);
                    break;
                case AnnoArrow a:
                {
                    var layout = ArrowLineHelper.Compute(a.X1, a.Y1, a.X2, a.Y2, a.Thickness, a.HasArrow);
                    using var pen = LinePen(a.Color, a.Thickness, a.Dashed);
                    graphics.DrawLine(pen, a.X1, a.Y1, layout.LineEndX, layout.LineEndY);
                    if (a.HasArrow)
                    {
                        DrawHead(graphics, a.Color, layout);
                    }

                    break;
                }
                case AnnoPen p when p.Points.Count >= 2:
                {
                    using var pen = LinePen(p.Color, p.Thickness, p.Dashed);
                    pen.LineJoin = LineJoin.Round;
                    var points = p.Points.ToArray();
                    if (!p.HasArrow)
                    {
                        graphics.DrawLines(pen, points);
                        break;
                    }

                    // The last sample gives way to the line end, and the head takes the tip.
                    var layout = ArrowLineHelper.Compute(
                        points[^2].X, points[^2].Y, points[^1].X, points[^1].Y, p.Thickness, true);
                    points[^1] = new PointF(layout.LineEndX, layout.LineEndY);
                    graphics.DrawLines(pen, points);
                    DrawHead(graphics, p.Color, layout);
                    break;
                }
                case AnnoHighlighter h when h.Points.Count >= 2:
                {
                    // One path, so overlapping parts of the stroke are not blended twice.
                    using var path = new GraphicsPath();
                    path.AddLines(h.Points.ToArray());
                    using var pen = new Pen(h.Color, h.Thickness)
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round,
                        LineJoin = LineJoin.Round
                    };
                    graphics.DrawPath(pen, path);
                    break;
                }
                case AnnoText t:
                {
                    using var font = AnnoFont(t.Text, t.FontSize);
                    using var brush = new SolidBrush(t.Color);
                    graphics.DrawString(t.Text, font, brush, new PointF(t.X, t.Y), StringFormat.GenericTypographic);
                    break;
                }
                case AnnoNumber n:
                {
                    var box = new RectangleF(n.X - n.Radius, n.Y - n.Radius, n.Radius * 2, n.Radius * 2);
                    using (var fill = new SolidBrush(n.Color))
                    {
                        graphics.FillEllipse(fill, box);
                    }

                    // Rec. 601 luma above 160 takes a dark digit, as on screen.
                    var luma = 0.299 * n.Color.R + 0.587 * n.Color.G + 0.114 * n.Color.B;
                    using var ink = new SolidBrush(luma > 160 ? Color.FromArgb(20, 24, 28) : Color.White);
                    var label = n.Number.ToString();
                    using var font = AnnoFont(label, Math.Max(10f, n.Radius));
                    using var format = new StringFormat(StringFormat.GenericTypographic)
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    graphics.DrawString(label, font, ink, box, format);
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// WPF strokes a Rectangle or Ellipse inside its box: the outline is centred on the box
    /// deflated by half the stroke width, and the fill covers that deflated box.
    /// </summary>
    private static void DrawBox(Graphics graphics, float x, float y, float w, float h, Color color, float thickness, bool filled, bool ellipse)
    {
        // Strokes are 0.5 px thinner than the stored thickness, but never below 1.5 px.
        var strokeWidth = Math.Max(1.5f, thickness - 0.5f);
        var box = new RectangleF(x + strokeWidth / 2, y + strokeWidth / 2, Math.Max(0, w - strokeWidth), Math.Max(0, h - strokeWidth));
        if (filled)
        {
            using var fill = new SolidBrush(Color.FromArgb(0xCC, color.R, color.G, color.B));
            if (ellipse)
            {
                graphics.FillEllipse(fill, box);
            }
            else
            {
                graphics.FillRectangle(fill, box);
            }
        }

        using var pen = new Pen(color, strokeWidth) { LineJoin = LineJoin.Miter };
        if (ellipse)
        {
            graphics.DrawEllipse(pen, box);
        }
        else
        {
            graphics.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
        }
    }

    /// <summary>Round caps and, when dashed, 4-on 3-off in multiples of the width, as WPF draws them.</summary>
    private static Pen LinePen(Color color, float thickness, bool dashed)
    {
        var pen = new Pen(color, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        if (dashed)
        {
            pen.DashPattern = new[] { 4f, 3f };
        }

        return pen;
    }

    private static void DrawHead(Graphics graphics, Color color, ArrowLayout layout)
    {
        var head = new[]
        {
            new PointF(layout.TipX, layout.TipY),
            new PointF(layout.LeftX, layout.LeftY),
            new PointF(layout.RightX, layout.RightY)
        };
        using var fill = new SolidBrush(color);
        graphics.FillPolygon(fill, head);
        using var outline = new Pen(color, 1f);
        graphics.DrawPolygon(outline, head);
    }

    /// <summary>
    /// Bold Segoe UI, as the overlay measures text; Chinese text takes Microsoft YaHei UI, which
    /// has the glyphs.
    /// </summary>
    private static Font AnnoFont(string text, float sizePx)
        => new(text.Any(ch => ch >= '\u2E80') ? "Microsoft YaHei UI" : "Segoe UI", sizePx, FontStyle.Bold, GraphicsUnit.Pixel);
}
