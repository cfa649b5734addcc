using System.Drawing;

namespace DoShot.App.Services;

/// <summary>A piece of recognised or translated text and its box, in pixels of the crop or selection bitmap.</summary>
public sealed record TextLayoutRegion(RectangleF Bounds, string Text)
{
    public RectangleF Bounds { get; set; } = Bounds;
}
