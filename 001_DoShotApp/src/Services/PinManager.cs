/*
 * Tracks the floating pinned-image windows, each paired with a content hash, so callers can ask
 * whether identical content is already pinned. Show creates and places a window and registers it.
 * The window's Closed event takes it off the list again. CloseAll closes every window and empties
 * the list.
 */
using System.Drawing;
using DoShot.App.Views;

namespace DoShot.App.Services;

/// <summary>管理 DoShot 多个悬浮置顶图片窗口。</summary>
public static class PinManager
{
    private sealed class PinEntry
    {
        public required PinWindow Window { get; init; }
        public required string ContentHash { get; init; }
    }

    private static readonly List<PinEntry> Pins = [];

    /// <summary>
    /// Returns a new list each call, so windows closed later do not change a list already handed
    /// out.
    /// </summary>
    public static IReadOnlyList<PinWindow> ActivePins => Pins.Select(p => p.Window).ToList();

    /// <summary>是否已存在内容完全一致（像素哈希）的置顶窗口。</summary>
    public static bool IsPinned(string contentHash) =>
        Pins.Any(p => p.ContentHash == contentHash);

    public static PinWindow Show(Bitmap image, Point? screenLocation = null, string? contentHash = null)
    {
        // If the caller gives no hash, one is computed from the image pixels.
        var key = contentHash ?? ClipboardImageHistory.ComputeHash(image);

        var window = new PinWindow(image);
        var entry = new PinEntry
        {
            Window = window,
            ContentHash = key
        };
        // Removes this exact entry when its own window closes.
        window.Closed += (_, _) => Pins.Remove(entry);
        Pins.Add(entry);
        if (screenLocation.HasValue)
        {
            window.Left = screenLocation.Value.X;
            window.Top = screenLocation.Value.Y;
        }
        else
        {
            // Count already includes the new window, so windows cascade 0, 24, 48… px from the
            // work-area corner. The offset stops growing at 12 steps (288 px).
            var offset = Math.Min(Pins.Count - 1, 12) * 24;
            window.Left = System.Windows.SystemParameters.WorkArea.Left + 80 + offset;
            window.Top = System.Windows.SystemParameters.WorkArea.Top + 80 + offset;
        }

        window.Show();
        window.Activate();
        window.Focus();

        return window;
    }

    public static void CloseAll()
    {
        // Closing a window fires Closed, which removes entries from Pins, so the loop walks a
        // copy.
        foreach (var entry in Pins.ToArray())
        {
            entry.Window.Close();
        }

        Pins.Clear();
    }
}
