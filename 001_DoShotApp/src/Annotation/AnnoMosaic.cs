using System.Drawing;

namespace DoShot.App.Annotation;

/// <summary>
/// A pixelating brush stroke, applied by <see cref="MosaicBrushHelper"/>; a single point is a dab.
/// </summary>
public sealed class AnnoMosaic : AnnoShape
{
    public List<PointF> Points { get; set; } = new();
    public float Thickness { get; set; }
    public int BlockSize { get; set; }
}
