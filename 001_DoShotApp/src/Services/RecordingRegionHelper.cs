/*
 * Turns a rectangle in virtual-desktop coordinates into a capture setup for a single monitor. The
 * region is widened to an even size of at least 2 pixels and assigned to the monitor that holds
 * its center, or else to the monitor it overlaps most. It is then clipped to that monitor and
 * expressed as an even-sized crop measured from the monitor's top-left corner. Resolve returns the
 * configured display source with the output size, the crop and the desktop rectangle actually
 * covered, and ComputeBitrate separately derives an encoder bitrate from size, frame rate and
 * quality.
 */
using System.Drawing;
using System.Windows.Forms;
using ScreenRecorderLib;
using ScreenRect = ScreenRecorderLib.ScreenRect;

namespace DoShot.App.Services;

internal static class RecordingRegionHelper
{
    internal static ResolvedRegion Resolve(Rectangle virtualRegion)
    {
        var n = NormalizeVirtualRegion(virtualRegion);
        var screen = FindScreenForRegion(n);
        var sb = screen.Bounds;

        // Any part of the region outside the chosen monitor is dropped, and fewer than 2 pixels
        // left on either axis is rejected.
        var clip = Rectangle.Intersect(n, sb);
        if (clip.Width < 2 || clip.Height < 2)
            throw new InvalidOperationException("录屏区域无效。");

        // The sizes are rounded down to even, for example a 1001x601 clip becomes 1000x600, and
        // the offsets are relative to the monitor: a clip at X=2000 on a monitor starting at
        // X=1920 gives cropX=80.
        var outW = MakeEven(clip.Width);
        var outH = MakeEven(clip.Height);
        var cropX = clip.X - sb.X;
        var cropY = clip.Y - sb.Y;

        var src = DisplayRecordingSource.MainMonitor
            ?? throw new InvalidOperationException("未找到可用显示器。");
        src.DeviceName = screen.DeviceName;
        src.IsCursorCaptureEnabled = true;
        src.SourceRect = new ScreenRecorderLib.ScreenRect(cropX, cropY, outW, outH);
        src.Stretch = StretchMode.None;
        src.OutputSize = new ScreenSize(outW, outH);

        // RecordedVirtual keeps the clipped origin but uses the even-rounded size, so it can be a
        // pixel narrower than the clip.
        return new ResolvedRegion(src, outW, outH, new ScreenRecorderLib.ScreenRect(cropX, cropY, outW, outH),
            new Rectangle(clip.X, clip.Y, outW, outH));
    }

    /// <summary>按分辨率 + 帧率 + DoShot 质量(30–100)计算画质导向码率。</summary>
    internal static int ComputeBitrate(int width, int height, int fps, int quality)
    {
        var area = (long)width * height;
        // quality 30 → ~0.20 bpp/frame；100 → ~0.40 bpp/frame
        var bppPerFrame = 0.12 + quality / 100.0 * 0.28;
        var bitrate = (long)(area * fps * bppPerFrame);
        // Quality 95 and above raises both the floor and the cap. Clamping is done on long before
        // the cast, and the largest cap still fits in an int.
        var floor = quality >= 95 ? 35_000_000L : 12_000_000L;
        var cap = quality >= 95 ? 250_000_000L : 80_000_000L;
        return (int)Math.Clamp(bitrate, floor, cap);
    }

    private static Screen FindScreenForRegion(Rectangle virtualRegion)
    {
        // The monitor containing the region's center wins first.
        var center = new Point(virtualRegion.X + virtualRegion.Width / 2,
            virtualRegion.Y + virtualRegion.Height / 2);
        foreach (var s in Screen.AllScreens)
        {
            if (s.Bounds.Contains(center))
                return s;
        }

        // Otherwise the largest overlap wins; if the region touches no monitor, best stays null
        // and the primary or first screen is used.
        Screen? best = null;
        long bestArea = 0;
        foreach (var s in Screen.AllScreens)
        {
            var inter = Rectangle.Intersect(virtualRegion, s.Bounds);
            long a = (long)inter.Width * inter.Height;
            if (a > bestArea)
            {
                bestArea = a;
                best = s;
            }
        }

        return best ?? Screen.PrimaryScreen ?? Screen.AllScreens[0];
    }

    private static Rectangle NormalizeVirtualRegion(Rectangle region)
    {
        var x = region.X;
        var y = region.Y;
        var w = MakeEven(Math.Max(2, region.Width));
        var h = MakeEven(Math.Max(2, region.Height));
        return new Rectangle(x, y, w, h);
    }

    /// <summary>
    /// Clearing the low bit rounds odd values down (7→6), and Max lifts 0, 1 and negatives to 2.
    /// </summary>
    private static int MakeEven(int value) => Math.Max(2, value & ~1);

    internal sealed record ResolvedRegion(
        DisplayRecordingSource Source,
        int OutputWidth,
        int OutputHeight,
        ScreenRecorderLib.ScreenRect SourceCrop,
        Rectangle RecordedVirtual);
}
