using System;

namespace DoShot.App.Services.Cloud;

public static class CloudServices
{
    private static DoShotApiClient? _api;
    private static PelroVelAuthService? _auth;
    private static PelroVelAiService? _ai;

    public static DoShotApiClient Api =>
        _api ?? throw new InvalidOperationException("CloudServices 未初始化");

    public static PelroVelAuthService Auth =>
        _auth ?? throw new InvalidOperationException("CloudServices 未初始化");

    public static PelroVelAiService Ai =>
        _ai ?? throw new InvalidOperationException("CloudServices 未初始化");

    public static void Initialize(DoShot.Core.Settings.UserSettings settings)
    {
        _api?.Dispose();
        _api = new DoShotApiClient(settings);
        _auth = new PelroVelAuthService(_api);
        _ai = new PelroVelAiService(_api, _auth);
    }

    public static void ReloadBaseUrl(DoShot.Core.Settings.UserSettings settings)
    {
        if (_api is null)
        {
            Initialize(settings);
            return;
        }

        _api.UpdateBaseUrl(settings.ApiBaseUrl);
        if (_auth?.IsLoggedIn == true)
            _api.SetBearer(_auth.Current.AccessToken);
    }

    public static bool CanUseCloud(DoShot.Core.Settings.UserSettings settings)
    {
        return settings.AllowCloudOcr
               || settings.AllowCloudTranslate
               || settings.AllowCloudXiaoDo
               || settings.AllowCloudAi;
    }

    /// <summary>云端 API 调用前附着 Bearer（须已登录并持有 accessToken）</summary>
    public static void EnsureApiBearer()
    {
        if (_api is null || _auth is null)
            throw new InvalidOperationException("CloudServices 未初始化");
        if (!_auth.IsLoggedIn)
            throw new DoShotApiException("UNAUTHORIZED", "请先登录 PelroVel 账号。", null);
        _api.SetBearer(_auth.Current.AccessToken);
    }
}
