/*
 * Immutable record holding a signed-in user's identity, access token and its expiry time.
 */
using System;

namespace DoShot.App.Services.Cloud;

public sealed record AuthSession(
	string UserId,
	string DisplayName,
	string AccessToken,
	DateTime ExpiresAt,
	string? AvatarUrl = null,
	string? Username = null);
