using System.Text.Json;
using System.Text.Json.Serialization;

namespace DoShot.App.Services.Cloud;

/// <summary>
/// Reply of a note creation. The id may arrive as a string or as a number.
/// </summary>
public sealed class NoteCreateData
{
	[JsonPropertyName("id")]
	public JsonElement Id { get; set; }

	public string? ResolvedId => Id.ValueKind switch
	{
		JsonValueKind.String => Id.GetString(),
		JsonValueKind.Number => Id.GetRawText(),
		_ => null,
	};
}
