using System;
using System.IO;
using System.Text.Json;

namespace DoShot.App.Services.Cloud;

/// <summary>
/// Keeps the signed-in session in %LOCALAPPDATA%\DoShot\auth.json (camelCase JSON, like
/// settings.json). Never throws: Load runs at start-up, Save and Clear only log failures.
/// </summary>
public static class TokenStore
{
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
	};

	public static string AuthPath =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DoShot", "auth.json");

	/// <summary>
	/// The stored session, or null when there is none, it is unreadable or it has expired.
	/// </summary>
	public static AuthSession? Load()
	{
		try
		{
			if (!File.Exists(AuthPath))
			{
				return null;
			}

			var session = JsonSerializer.Deserialize<AuthSession>(File.ReadAllText(AuthPath), JsonOptions);
			if (session is null || string.IsNullOrWhiteSpace(session.AccessToken) || session.ExpiresAt <= DateTime.UtcNow)
			{
				return null;
			}

			return session;
		}
		catch (Exception ex)
		{
			AppLog.Warn($"TokenStore.Load: {ex.Message}");
			return null;
		}
	}

	public static void Save(AuthSession session)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(AuthPath)!);
			File.WriteAllText(AuthPath, JsonSerializer.Serialize(session, JsonOptions));
		}
		catch (Exception ex)
		{
			AppLog.Warn($"TokenStore.Save: {ex.Message}");
		}
	}

	public static void Clear()
	{
		try
		{
			if (File.Exists(AuthPath))
			{
				File.Delete(AuthPath);
			}
		}
		catch (Exception ex)
		{
			AppLog.Warn($"TokenStore.Clear: {ex.Message}");
		}
	}
}
