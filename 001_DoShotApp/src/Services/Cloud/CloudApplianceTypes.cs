/*
 * Shapes for the cloud API's JSON responses, mapped with explicit System.Text.Json names, plus the
 * exception that carries API error codes. Some types accept alternative field names for one value
 * and expose resolved properties that choose between them with defaults. ApiUser keeps the id as a
 * raw JsonElement so string and numeric ids both deserialize.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DoShot.App.Services.Cloud;

public sealed class ApiUser
{
	/// <summary>
	/// JsonElement accepts a string or a number here without a custom converter.
	/// </summary>
	[JsonPropertyName("id")]
	public JsonElement Id { get; set; }

	[JsonPropertyName("username")]
	public string? Username { get; set; }

	[JsonPropertyName("nickname")]
	public string? Nickname { get; set; }

	[JsonPropertyName("avatar")]
	public string? Avatar { get; set; }

	/// <summary>
	/// Falls back from nickname to username to the id text; blank nickname with username "u1" gives
	/// "u1".
	/// </summary>
	public string DisplayName =>
		string.IsNullOrWhiteSpace(Nickname) ? (string.IsNullOrWhiteSpace(Username) ? Id.ToString() : Username) : Nickname;

	/// <summary>
	/// String ids come back unquoted, numbers as their raw JSON text, so 42 becomes "42".
	/// </summary>
	public string UserId => Id.ValueKind switch
	{
		JsonValueKind.String => Id.GetString() ?? "",
		JsonValueKind.Number => Id.GetRawText(),
		_ => Id.ToString(),
	};
}

public sealed class QrCreateData
{
	[JsonPropertyName("ticket")]
	public string Ticket { get; set; } = "";

	[JsonPropertyName("deep_link")]
	public string DeepLink { get; set; } = "";

	/// <summary>
	/// 1500 is used when the response omits the field.
	/// </summary>
	[JsonPropertyName("poll_interval_ms")]
	public int PollIntervalMs { get; set; } = 1500;

	[JsonPropertyName("target_client")]
	public string? TargetClient { get; set; }

	[JsonPropertyName("expires_at")]
	public string? ExpiresAt { get; set; }
}

public sealed class ReadyData
{
	[JsonPropertyName("auth_ready")]
	public bool AuthReady { get; set; }

	[JsonPropertyName("ai_ready")]
	public bool AiReady { get; set; }

	[JsonPropertyName("client_type")]
	public string? ClientType { get; set; }

	[JsonPropertyName("capabilities")]
	public ReadyCapabilities? Capabilities { get; set; }
}

public sealed class ReadyCapabilities
{
	[JsonPropertyName("login")]
	public bool Login { get; set; }

	[JsonPropertyName("qr")]
	public bool Qr { get; set; }

	[JsonPropertyName("ocr")]
	public bool Ocr { get; set; }

	[JsonPropertyName("translate")]
	public bool Translate { get; set; }

	[JsonPropertyName("ocr_translate")]
	public bool OcrTranslate { get; set; }

	[JsonPropertyName("vision_ask")]
	public bool VisionAsk { get; set; }
}

public sealed class TranslateData
{
	[JsonPropertyName("source_text")]
	public string SourceText { get; set; } = "";

	[JsonPropertyName("translated_text")]
	public string TranslatedText { get; set; } = "";

	[JsonPropertyName("source_lang")]
	public string? SourceLang { get; set; }

	[JsonPropertyName("source_language")]
	public string? SourceLanguage { get; set; }

	[JsonPropertyName("target_lang")]
	public string? TargetLang { get; set; }

	[JsonPropertyName("target_language")]
	public string? TargetLanguage { get; set; }

	/// <summary>
	/// The short field name wins over the long one; with neither, source is "auto" and target "zh".
	/// </summary>
	public string ResolvedSourceLang => SourceLang ?? SourceLanguage ?? "auto";
	public string ResolvedTargetLang => TargetLang ?? TargetLanguage ?? "zh";
}

public sealed class OcrTranslateData
{
	[JsonPropertyName("ocr")]
	public OcrData? Ocr { get; set; }

	[JsonPropertyName("translation")]
	public TranslateData? Translation { get; set; }
}

/// <summary>
/// The task list may arrive under list, tasks or items; each maps to its own property and absent
/// ones stay null.
/// </summary>
public sealed class PelroVelTaskListData
{
	[JsonPropertyName("list")]
	public List<PelroVelTaskDto>? List { get; set; }

	[JsonPropertyName("tasks")]
	public List<PelroVelTaskDto>? Tasks { get; set; }

	[JsonPropertyName("items")]
	public List<PelroVelTaskDto>? Items { get; set; }
}

public sealed class DoShotApiException : Exception
{
	public string Code { get; }
	/// <summary>
	/// Null when the error came without an HTTP status.
	/// </summary>
	public int? HttpStatus { get; }

	public DoShotApiException(string code, string message, int? httpStatus = null)
		: base(message)
	{
		Code = code;
		HttpStatus = httpStatus;
	}

	/// <summary>
	/// Only these four exact codes count as auth errors; any other code, or different casing, does
	/// not.
	/// </summary>
	public bool IsAuthError => Code is "UNAUTHORIZED" or "INVALID_TOKEN" or "SESSION_KICKED" or "DOSHOT_TOKEN_REQUIRED";
}
