using System.Text.Json.Serialization;

namespace DoShot.App.Services.Cloud;

/// <summary>
/// Reply of a password login: the access token and the signed-in user.
/// </summary>
public sealed class LoginData
{
	[JsonPropertyName("token")]
	public string? Token { get; set; }

	[JsonPropertyName("client_type")]
	public string? ClientType { get; set; }

	[JsonPropertyName("user")]
	public ApiUser? User { get; set; }
}

/// <summary>
/// State of a QR login ticket. Status is "pending", "confirmed", "expired" or "cancelled";
/// token and user are filled once confirmed.
/// </summary>
public sealed class QrStatusData
{
	[JsonPropertyName("status")]
	public string Status { get; set; } = "";

	[JsonPropertyName("token")]
	public string? Token { get; set; }

	[JsonPropertyName("client_type")]
	public string? ClientType { get; set; }

	[JsonPropertyName("user")]
	public ApiUser? User { get; set; }
}
