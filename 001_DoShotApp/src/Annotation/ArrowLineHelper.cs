namespace DoShot.App.Annotation;

/// <summary>
/// Arrow geometry shared by the overlay preview and the compositor. The result depends only on the
/// vector between the two points, so it works the same in canvas and selection-local coordinates.
/// </summary>
public static class ArrowLineHelper
{
    /// <summary>
    /// The tip sits at (x2,y2) and the shaft stops where the head begins, so it does not poke
    /// through. The head size depends on the thickness only: pen arrows take their direction from
    /// two samples a few pixels apart. Without an arrow, or at zero length, every point is (x2,y2).
    /// </summary>
    public static ArrowLayout Compute(float x1, float y1, float x2, float y2, float thickness, bool hasArrow)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        if (!hasArrow || length < 1e-3f)
        {
            return new ArrowLayout(x2, y2, x2, y2, x2, y2, x2, y2);
        }

        // A thickness of 3 gives a head 12 px long and 12 px wide.
        var headLength = Math.Max(10f, thickness * 4f);
        var halfWidth = headLength / 2f;
        var ux = dx / length;
        var uy = dy / length;
        var baseX = x2 - ux * headLength;
        var baseY = y2 - uy * headLength;
        // A shaft shorter than the head stops at its start instead of running backwards.
        var lineEndX = length < headLength ? x1 : baseX;
        var lineEndY = length < headLength ? y1 : baseY;
        return new ArrowLayout(
            lineEndX,
            lineEndY,
            x2,
            y2,
            baseX - uy * halfWidth,
            baseY + ux * halfWidth,
            baseX + uy * halfWidth,
            baseY - ux * halfWidth);
    }
}
