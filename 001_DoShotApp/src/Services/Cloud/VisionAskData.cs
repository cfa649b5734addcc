using System.Text.Json.Serialization;

namespace DoShot.App.Services.Cloud;

/// <summary>
/// Reply of an image question. The answer may arrive as answer, reply or content.
/// </summary>
public sealed class VisionAskData
{
	[JsonPropertyName("answer")]
	public string? Answer { get; set; }

	[JsonPropertyName("reply")]
	public string? Reply { get; set; }

	[JsonPropertyName("content")]
	public string? Content { get; set; }

	[JsonPropertyName("model")]
	public string Model { get; set; } = "";

	public string? ResolvedAnswer => Answer ?? Reply ?? Content;
}

/// <summary>
/// One earlier chat turn sent with an image question; role is "user" or "assistant".
/// </summary>
public sealed class ChatMessageDto
{
	[JsonPropertyName("role")]
	public string Role { get; set; } = "user";

	[JsonPropertyName("content")]
	public string Content { get; set; } = "";
}
