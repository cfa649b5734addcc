using System.Text.Json;
using System.Text.Json.Serialization;

namespace DoShot.App.Services.Cloud;

/// <summary>
/// A task assigned to the signed-in user. The id may arrive as a string or as a number; a
/// missing id resolves to "".
/// </summary>
public sealed class PelroVelTaskDto
{
	[JsonPropertyName("id")]
	public JsonElement Id { get; set; }

	[JsonPropertyName("title")]
	public string? Title { get; set; }

	[JsonPropertyName("priority")]
	public string? Priority { get; set; }

	[JsonPropertyName("due_date")]
	public string? DueDate { get; set; }

	[JsonPropertyName("status")]
	public string? Status { get; set; }

	public string ResolvedId => Id.ValueKind switch
	{
		JsonValueKind.String => Id.GetString() ?? "",
		JsonValueKind.Number => Id.GetRawText(),
		_ => "",
	};
}
