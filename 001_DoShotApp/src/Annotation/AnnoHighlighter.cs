using System.Drawing;

namespace DoShot.App.Annotation;

/// <summary>
/// A translucent freehand stroke; Color already carries the highlighter alpha.
/// </summary>
public sealed class AnnoHighlighter : AnnoShape
{
    public List<PointF> Points { get; set; } = new();
    public Color Color { get; set; }
    public float Thickness { get; set; }
}
