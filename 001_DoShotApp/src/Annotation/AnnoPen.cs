using System.Drawing;

namespace DoShot.App.Annotation;

/// <summary>
/// A freehand stroke; with HasArrow the head points along the last two samples.
/// </summary>
public sealed class AnnoPen : AnnoShape
{
    public List<PointF> Points { get; set; } = new();
    public Color Color { get; set; }
    public float Thickness { get; set; }
    public bool HasArrow { get; set; }
    public bool Dashed { get; set; }
}
