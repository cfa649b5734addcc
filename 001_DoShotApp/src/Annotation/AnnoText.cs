using System.Drawing;

namespace DoShot.App.Annotation;

/// <summary>
/// A single line of bold text whose top-left corner is (X,Y).
/// </summary>
public sealed class AnnoText : AnnoShape
{
    public float X { get; set; }
    public float Y { get; set; }
    public string Text { get; set; } = "";
    public Color Color { get; set; }

    /// <summary>Font size in pixels; the overlay never sets it.</summary>
    public float FontSize { get; set; } = 18;
}
