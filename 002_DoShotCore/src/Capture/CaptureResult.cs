/*
 * Pairs a captured bitmap with its bounds rectangle and an optional saved path.
 */
using System.Drawing;

namespace DoShot.Core.Capture;

public sealed record CaptureResult(Bitmap Image, Rectangle Bounds, string? SavedPath);
