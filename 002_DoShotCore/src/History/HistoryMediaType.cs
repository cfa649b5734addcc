/*
 * Distinguishes image history entries from video ones.
 */
namespace DoShot.Core.History;

public enum HistoryMediaType
{
    Image,
    Video
}
