using System.Drawing;

namespace DoShot.App.Annotation;

/// <summary>
/// A round numbered badge centred at (X,Y).
/// </summary>
public sealed class AnnoNumber : AnnoShape
{
    public float X { get; set; }
    public float Y { get; set; }
    public int Number { get; set; }
    public Color Color { get; set; }

    /// <summary>Badge radius in pixels; the overlay never sets it.</summary>
    public float Radius { get; set; } = 14;
}
