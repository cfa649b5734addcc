/*
 * Immutable record of one saved image or video capture, plus derived display values.
 */
using System.Text.Json;

namespace DoShot.Core.History;

public sealed record HistoryItem(long Id, string FilePath, string ThumbPath, int Width, int Height, DateTime CreatedAt, string Source,
    HistoryMediaType MediaType = HistoryMediaType.Image, long DurationMs = 0)
{
    public bool IsVideo => MediaType == HistoryMediaType.Video;

    /// <summary>
    /// 3725000 ms shows 1:02:05 and 65000 ms shows 1:05; zero or less shows an empty label.
    /// </summary>
    public string DurationLabel => DurationMs > 0
        ? TimeSpan.FromMilliseconds(DurationMs).ToString(DurationMs >= 3600000 ? @"h\:mm\:ss" : @"m\:ss")
        : "";
}
