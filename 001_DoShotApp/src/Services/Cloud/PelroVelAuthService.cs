/*
 * Keeps the signed-in session in memory, restores it from TokenStore at construction, and puts its
 * token on the shared API client as the bearer. Password login and QR polling both end in
 * ApplyLogin, which stores the session, sets the bearer, saves it, raises SessionChanged and
 * starts a background profile refresh. RefreshProfileAsync rebuilds the session from the server
 * profile and drops it on auth errors. Logout always clears local state, whatever the server
 * answers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DoShot.App.Services.Cloud;

/// <summary>
/// PelroVel 账号服务：用户名密码 / 二维码登录、身份校验与本地会话。
/// </summary>
public sealed class PelroVelAuthService
{
    private readonly DoShotApiClient _api;

    public event Action? SessionChanged;

    public PelroVelAuthService(DoShotApiClient api)
    {
        _api = api;
        // A session saved by an earlier run is restored here, so requests are authorized before
        // any login call.
        _current = TokenStore.Load();
        if (_current is not null)
        {
            _api.SetBearer(_current.AccessToken);
        }
    }

    public AuthSession? Current => _current;

    /// <summary>
    /// A stored session with a blank token still counts as logged out.
    /// </summary>
    public bool IsLoggedIn => _current is not null && !string.IsNullOrWhiteSpace(_current.AccessToken);

    public async Task<AuthSession> LoginWithPasswordAsync(string account, string password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password)) {
            throw new DoShotApiException("INVALID_INPUT", "请输入账号和密码。");
        }

        // Only the account is trimmed; the password is sent exactly as entered.
        var data = await _api.LoginAsync(account.Trim(), password, ct);
        return ApplyLogin(data);
    }

    public async Task<(QrCreateData Qr, CancellationTokenSource Cts)> BeginQrLoginAsync(CancellationToken ct = default)
    {
        var qr = await _api.QrCreateAsync(ct);
        // The new token source is not linked to ct; the caller owns it and must dispose it.
        return (qr, new CancellationTokenSource());
    }

    /// <summary>轮询二维码状态直到确认、过期或取消。</summary>
    public async Task<AuthSession?> PollQrUntilDoneAsync(
        string ticket,
        int pollIntervalMs,
        Action<string>? onStatus = null,
        CancellationToken ct = default)
    {
        // Non-positive input falls back to 1500 ms, then is clamped: 300 becomes 800, 10000
        // becomes 5000, 2000 stays 2000.
        var interval = Math.Clamp(pollIntervalMs <= 0 ? 1500 : pollIntervalMs, 800, 5000);
        // Cancellation seen at this check returns null, but cancellation during the wait throws
        // from Task.Delay.
        while (!ct.IsCancellationRequested)
        {
            var status = await _api.QrStatusAsync(ticket, ct);
            onStatus?.Invoke(status.Status);
            // Status is matched case-insensitively; any other value, such as a pending state,
            // keeps polling.
            switch (status.Status.ToLowerInvariant()) {
                case "confirmed":
                    if (string.IsNullOrWhiteSpace(status.Token)) {
                        throw new DoShotApiException("QR_NO_TOKEN", "扫码成功但未返回 Token，请刷新二维码。");
                    }
                    return ApplyLogin(new LoginData {
                        Token = status.Token, ClientType = status.ClientType, User = status.User
                    });
                case "expired":
                case "cancelled":
                    return null;
            }
            await Task.Delay(interval, ct);
        }
        return null;
    }

    /// <summary>校验当前会话（带本地头像 URL）。</summary>
    public async Task RefreshProfileAsync(CancellationToken ct = default)
    {
        if (!IsLoggedIn) {
            return;
        }
        try {
            var me = await _api.MeAsync(ct);
            var avatar = AvatarUrlHelper.Resolve(me.Avatar, _api.BaseUrl);
            // Identity and avatar come from the server, while the token and expiry are kept from
            // the existing session.
            _current = new AuthSession(
                me.UserId, me.DisplayName, _current!.AccessToken, _current.ExpiresAt, avatar, me.Username);
            TokenStore.Save(_current);
            SessionChanged?.Invoke();
        } catch (DoShotApiException ex) when (ex.IsAuthError) {
            ClearLocalSession();
            throw;
        }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try {
            if (IsLoggedIn) {
                await _api.LogoutAsync(ct);
            }
        } catch {
            // 本地退出即可，无论服务端是否成功
        }
        ClearLocalSession();
    }

    public void ClearLocalSession()
    {
        _current = null;
        _api.SetBearer(null);
        TokenStore.Clear();
        SessionChanged?.Invoke();
    }

    private AuthSession ApplyLogin(LoginData data)
    {
        if (string.IsNullOrWhiteSpace(data.Token)) {
            throw new DoShotApiException("NO_TOKEN", "登录响应缺少 token。");
        }
        var user = data.User;
        var avatar = AvatarUrlHelper.Resolve(user?.Avatar, _api.BaseUrl);
        var session = new AuthSession(
            user?.UserId ?? "",
            user?.DisplayName ?? "PelroVel 用户",
            data.Token,
            DateTime.UtcNow.AddDays(30),
            avatar,
            user?.Username);
        _current = session;
        _api.SetBearer(session.AccessToken);
        TokenStore.Save(session);
        SessionChanged?.Invoke();
        // Fire-and-forget: its errors are swallowed, and on success it raises SessionChanged a
        // second time.
        _ = RefreshProfileQuietAsync();
        return session;
    }

    private async Task RefreshProfileQuietAsync()
    {
        try {
            await RefreshProfileAsync();
        } catch {
        }
    }

    private AuthSession? _current;
}
