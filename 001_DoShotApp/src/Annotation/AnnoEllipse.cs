using System.Drawing;

namespace DoShot.App.Annotation;

/// <summary>
/// An ellipse annotation; the box is in selection-local pixels with a positive width and height.
/// </summary>
public sealed class AnnoEllipse : AnnoShape
{
    public float X { get; set; }
    public float Y { get; set; }
    public float W { get; set; }
    public float H { get; set; }
    public Color Color { get; set; }
    public float Thickness { get; set; }

    /// <summary>Filled shapes are painted in the colour at alpha 0xCC.</summary>
    public bool Filled { get; set; }
}
