using System.Drawing;

namespace DoShot.App.Annotation;

/// <summary>
/// A straight line from the drag start (X1,Y1) to the end (X2,Y2), which carries the head when
/// HasArrow is set. Zero length is allowed.
/// </summary>
public sealed class AnnoArrow : AnnoShape
{
    public float X1 { get; set; }
    public float Y1 { get; set; }
    public float X2 { get; set; }
    public float Y2 { get; set; }
    public Color Color { get; set; }
    public float Thickness { get; set; }
    public bool HasArrow { get; set; }
    public bool Dashed { get; set; }
}
