using System.Text.Json.Serialization;

namespace DoShot.App.Services.Cloud;

/// <summary>
/// The envelope every API reply comes in: {"success","data","error":{"code","message"},"message"}.
/// </summary>
public sealed class ApiEnvelope<T>
{
	[JsonPropertyName("success")]
	public bool Success { get; set; }

	[JsonPropertyName("data")]
	public T? Data { get; set; }

	[JsonPropertyName("error")]
	public ApiError? Error { get; set; }

	[JsonPropertyName("message")]
	public string? Message { get; set; }
}

/// <summary>
/// Error object of a failed reply; the code is one of the server's error codes.
/// </summary>
public sealed class ApiError
{
	[JsonPropertyName("code")]
	public string? Code { get; set; }

	[JsonPropertyName("message")]
	public string? Message { get; set; }
}
