using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DoShot.App.Services.Cloud;

/// <summary>
/// Cloud OCR reply: the full text and the recognised blocks.
/// </summary>
public sealed class OcrData
{
	[JsonPropertyName("text")]
	public string? Text { get; set; }

	[JsonPropertyName("has_text")]
	public bool HasText { get; set; }

	[JsonPropertyName("blocks")]
	public List<OcrBlockDto>? Blocks { get; set; }

	[JsonPropertyName("language")]
	public string? Language { get; set; }
}

/// <summary>
/// One OCR block. Bounds are crop pixels, or fractions of the image when no side exceeds 1.5.
/// </summary>
public sealed class OcrBlockDto
{
	[JsonPropertyName("text")]
	public string Text { get; set; } = "";

	[JsonPropertyName("confidence")]
	public float Confidence { get; set; }

	[JsonPropertyName("x")]
	public float? X { get; set; }

	[JsonPropertyName("y")]
	public float? Y { get; set; }

	[JsonPropertyName("width")]
	public float? Width { get; set; }

	[JsonPropertyName("height")]
	public float? Height { get; set; }

	public bool HasBounds => X.HasValue && Y.HasValue && Width.HasValue && Height.HasValue;
}
