/*
 * Holds one note's text, optional image path, Active or Archived state, window geometry and local
 * timestamps. PreviewText is computed from Text and left out of JSON serialization.
 */
using System.Text.Json.Serialization;

namespace DoShot.App.Services;

public sealed class StickyNoteItem
{
    /// <summary>
    /// A new note gets a GUID in 32-digit form without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Text { get; set; } = "";
    public string? ImagePath { get; set; }
    public StickyNoteState State { get; set; }
    /// <summary>
    /// Position stays NaN until it is set; CreateNew assigns it.
    /// </summary>
    public double Left { get; set; } = double.NaN;
    public double Top { get; set; } = double.NaN;
    public double Width { get; set; } = 280;
    public double Height { get; set; } = 240;
    public DateTime CreatedAtLocal { get; set; } = DateTime.Now;
    public DateTime? ArchivedAtLocal { get; set; }
    public DateTime UpdatedAtLocal { get; set; } = DateTime.Now;

    [JsonIgnore]
    public string PreviewText
    {
        get
        {
            var t = (Text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (string.IsNullOrEmpty(t))
                return "（空白便签）";
            // Line breaks become spaces and the text is trimmed; a 60-character note shows its
            // first 48 characters plus an ellipsis.
            return t.Length <= 48 ? t : t[..48] + "…";
        }
    }
}
