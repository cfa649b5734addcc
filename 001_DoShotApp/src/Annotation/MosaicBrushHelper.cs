/*
 * Pixelates the parts of a bitmap under a freehand stroke. Both public entry points pass their
 * arguments to PaintStroke. PaintStroke draws the stroke as an antialiased white mask and walks a
 * grid of square blocks over the stroke's bounding box. For each block it averages the source
 * pixels the mask covers and writes that average back only under the mask. ApplyStrokeInPlace
 * changes the bitmap itself, while PaintStrokeOntoOverlay writes opaque blocks into a separate
 * overlay of the same size.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DoShot.App.Annotation;

/// <summary>
/// Applies brush strokes to the capture by pixelating square blocks clipped to the stroke path.
/// True Gaussian blur smears across edges; pixelation keeps per-block average colors so the
/// background reads clearly even where blocks are clipped by the stroke.
/// </summary>
public static class MosaicBrushHelper
{
    /// <summary>
    /// Scales the annotation thickness by six with a floor of 18. For example, 2 gives 18 and 5
    /// gives 30. A width of 30 then yields a block size of 12 from BlockSizeForThickness, because
    /// 12.5 rounds to the even 12.
    /// </summary>
    public static float BrushThickness(float annoThickness)
        => Math.Max(18f, annoThickness * 6f);

    /// <summary>
    /// Larger blocks at larger brush sizes so the mosaic pattern stays distinct; still averaged per block.
    /// </summary>
    public static int BlockSizeForThickness(float brushThickness)
        => Math.Clamp((int)Math.Round(brushThickness / 2.4f), 8, 28);

    /// <summary>
    /// Pixelates the stroke directly into the target, keeping the average alpha of each block.
    /// Empty point lists and zero-sized bitmaps are ignored.
    /// </summary>
    public static void ApplyStrokeInPlace(
        Bitmap target,
        IReadOnlyList<PointF> points,
        float thickness,
        int blockSize)
    {
        if (points.Count == 0 || target.Width < 1 || target.Height < 1)
        {
            return;
        }

        // PaintStroke locks source and destination at the same time, and GDI+ refuses to lock one
        // bitmap twice. The clone therefore serves as the read-only source while the target is
        // written.
        using var sourceClone = (Bitmap)target.Clone();
        PaintStroke(sourceClone, target, points, thickness, blockSize, opaqueOverlay: false);
    }

    /// <summary>
    /// Writes strokes only to <paramref name="overlay"/> (same size as <paramref name="source"/>),
    /// leaving the live frame unchanged until finalize.
    /// </summary>
    public static void PaintStrokeOntoOverlay(
        Bitmap source,
        Bitmap overlay,
        IReadOnlyList<PointF> points,
        float thickness,
        int blockSize)
    {
        if (points.Count == 0 || source.Width < 1 || source.Height < 1)
        {
            return;
        }

        // Passing opaqueOverlay forces alpha 255, so painted overlay pixels fully hide the frame
        // beneath them. Overlay pixels outside the stroke keep whatever they held.
        PaintStroke(source, overlay, points, thickness, blockSize, opaqueOverlay: true);
    }

    /// <summary>
    /// Writes into destination only the pixels under the stroke mask. Each pixel gets the average
    /// colour of the covered pixels in its block.
    /// </summary>
    private static void PaintStroke(
        Bitmap source,
        Bitmap destination,
        IReadOnlyList<PointF> points,
        float thickness,
        int blockSize,
        bool opaqueOverlay)
    {
        var width = source.Width;
        var height = source.Height;
        // A size mismatch returns silently and leaves destination untouched, because the index
        // arithmetic assumes identical dimensions.
        if (destination.Width != width || destination.Height != height)
        {
            return;
        }

        // Minimums keep blocks and strokes at least 4 pixels, whatever the callers pass.
        blockSize = Math.Max(4, blockSize);
        thickness = Math.Max(4f, thickness);

        using var mask = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(mask))
        {
            graphics.Clear(Color.Transparent);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            using var pen = new Pen(Color.White, thickness)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };

            // DrawLines needs two or more points, so a single tap becomes a filled circle whose
            // diameter is the thickness.
            if (points.Count == 1)
            {
                var radius = thickness / 2f;
                graphics.FillEllipse(Brushes.White, points[0].X - radius, points[0].Y - radius, thickness, thickness);
            }
            else
            {
                graphics.DrawLines(pen, points.Select(p => new PointF(p.X, p.Y)).ToArray());
            }
        }

        // The bounding box pads by a full thickness, more than the half-width the pen reaches, and
        // is then clamped to the image. The block grid starts at this box's corner rather than the
        // image origin. For points with X from 100 to 200 and thickness 18, X spans 82 to 218.
        // With a block size of 12, blocks start at 82, 94 and so on up to 214, and the last block
        // is 5 wide.
        var minX = (int)Math.Floor(points.Min(p => p.X) - thickness);
        var maxX = (int)Math.Ceiling(points.Max(p => p.X) + thickness);
        var minY = (int)Math.Floor(points.Min(p => p.Y) - thickness);
        var maxY = (int)Math.Ceiling(points.Max(p => p.Y) + thickness);
        minX = Math.Clamp(minX, 0, width - 1);
        maxX = Math.Clamp(maxX, 0, width - 1);
        minY = Math.Clamp(minY, 0, height - 1);
        maxY = Math.Clamp(maxY, 0, height - 1);

        var sourceData = source.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var destinationData = destination.LockBits(
            new Rectangle(0, 0, width, height),
            ImageLockMode.ReadWrite,
            PixelFormat.Format32bppArgb);
        var maskData = mask.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

        try
        {
            var sourceStride = sourceData.Stride;
            var destinationStride = destinationData.Stride;
            var maskStride = maskData.Stride;
            // Whole images are copied into managed arrays; only the destination array is copied
            // back.
            var sourceBytes = new byte[Math.Abs(sourceStride) * height];
            var destinationBytes = new byte[Math.Abs(destinationStride) * height];
            var maskBytes = new byte[Math.Abs(maskStride) * height];

            Marshal.Copy(sourceData.Scan0, sourceBytes, 0, sourceBytes.Length);
            Marshal.Copy(destinationData.Scan0, destinationBytes, 0, destinationBytes.Length);
            Marshal.Copy(maskData.Scan0, maskBytes, 0, maskBytes.Length);

            for (var blockY = minY; blockY <= maxY; blockY += blockSize)
            {
                for (var blockX = minX; blockX <= maxX; blockX += blockSize)
                {
                    // Blocks at the right and bottom edges are trimmed so they never pass maxX or
                    // maxY.
                    var blockW = Math.Min(blockSize, maxX - blockX + 1);
                    var blockH = Math.Min(blockSize, maxY - blockY + 1);
                    if (blockW <= 0 || blockH <= 0)
                    {
                        continue;
                    }

                    var covered = false;
                    long sumR = 0;
                    long sumG = 0;
                    long sumB = 0;
                    long sumA = 0;
                    var count = 0;

                    for (var y = blockY; y < blockY + blockH; y++)
                    {
                        for (var x = blockX; x < blockX + blockW; x++)
                        {
                            var maskIndex = y * maskStride + x * 4;
                            // Mask pixels with alpha below 32 are faint antialias fringes. They
                            // are left out of both the average and the repaint, so soft edges stay
                            // unpainted.
                            if (maskBytes[maskIndex + 3] < 32)
                            {
                                continue;
                            }

                            covered = true;
                            var sourceIndex = y * sourceStride + x * 4;
                            sumR += sourceBytes[sourceIndex + 0];
                            sumG += sourceBytes[sourceIndex + 1];
                            sumB += sourceBytes[sourceIndex + 2];
                            sumA += sourceBytes[sourceIndex + 3];
                            count++;
                        }
                    }

                    // Blocks the stroke never touches are skipped, leaving their destination
                    // pixels as they were.
                    if (!covered || count == 0)
                    {
                        continue;
                    }

                    // The four byte channels are averaged separately and written back in the same
                    // positions, so the colour order matches the source.
                    var avgR = (byte)(sumR / count);
                    var avgG = (byte)(sumG / count);
                    var avgB = (byte)(sumB / count);
                    // The in-place path keeps the block's average alpha, with a minimum of 1 so a
                    // painted pixel never becomes fully transparent.
                    var paintAlpha = opaqueOverlay ? (byte)255 : (byte)Math.Max(1, sumA / count);

                    for (var y = blockY; y < blockY + blockH; y++)
                    {
                        for (var x = blockX; x < blockX + blockW; x++)
                        {
                            var maskIndex = y * maskStride + x * 4;
                            if (maskBytes[maskIndex + 3] < 32)
                            {
                                continue;
                            }

                            var destinationIndex = y * destinationStride + x * 4;
                            destinationBytes[destinationIndex] = avgR;
                            destinationBytes[destinationIndex + 1] = avgG;
                            destinationBytes[destinationIndex + 2] = avgB;
                            destinationBytes[destinationIndex + 3] = paintAlpha;
                        }
                    }
                }
            }

            Marshal.Copy(destinationBytes, 0, destinationData.Scan0, destinationBytes.Length);
        }
        finally
        {
            // Unlocking in finally keeps all three bitmaps usable even if the loop throws.
            source.UnlockBits(sourceData);
            destination.UnlockBits(destinationData);
            mask.UnlockBits(maskData);
        }
    }
}
