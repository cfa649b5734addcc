using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DoShot.App.Services.Cloud;

/// <summary>
/// DoShot API Client
/// </summary>
public sealed class DoShotApiClient : IDisposable
{
    private readonly HttpClient _http;
    private string _baseUrl;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public DoShotApiClient(DoShot.Core.Settings.UserSettings settings)
    {
        _baseUrl = NormalizeBase(settings.ApiBaseUrl);
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(90)
        };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DoShot/1.0 (Windows)");
    }

    public void UpdateBaseUrl(string? baseUrl) => _baseUrl = NormalizeBase(baseUrl);

    public string BaseUrl => _baseUrl;

    public void SetBearer(string? token)
    {
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    public Task<ReadyData> GetReadyAsync(CancellationToken ct = default) =>
        GetAsync<ReadyData>("doshot", ct);

    public Task<LoginData> LoginAsync(string username, string password, CancellationToken ct = default) =>
        PostAsync<LoginData>("doshot/login", new { username, password }, ct);

    public Task LogoutAsync(CancellationToken ct = default) =>
        PostAsync<object>("doshot/logout", new { }, ct);

    public Task<ApiUser> MeAsync(CancellationToken ct = default) =>
        GetAsync<ApiUser>("doshot/me", ct);

    public Task<QrCreateData> QrCreateAsync(CancellationToken ct = default) =>
        PostAsync<QrCreateData>("doshot/qr/create", new { }, ct);

    public Task<QrStatusData> QrStatusAsync(string ticket, CancellationToken ct = default) =>
        GetAsync<QrStatusData>($"doshot/qr/status?ticket={Uri.EscapeDataString(ticket)}", ct);

    public Task<OcrData> OcrAsync(string imageBase64, string mediaType = "image/png",
        CancellationToken ct = default) =>
        PostAsync<OcrData>("doshot/ocr", new { imageBase64, mediaType }, ct);

    public Task<TranslateData> TranslateTextAsync(string text, string targetLang, string sourceLang = "auto",
        CancellationToken ct = default) =>
        PostAsync<TranslateData>("doshot/translate", new { text, targetLang, sourceLang }, ct);

    /// <summary>图片翻译一体：服务端 OCR（已有文本则跳过）+ 翻译</summary>
    public Task<OcrTranslateData> OcrTranslateAsync(
        string? imageBase64,
        string targetLang,
        string? ocrText = null,
        CancellationToken ct = default) =>
        PostAsync<OcrTranslateData>("doshot/ocr-translate",
            new { imageBase64, targetLang, ocrText = ocrText ?? "" }, ct);

    public Task<VisionAskData> VisionAskAsync(string imageBase64, string question,
        string mediaType = "image/png",
        IReadOnlyList<ChatMessageDto>? history = null,
        CancellationToken ct = default) =>
        PostAsync<VisionAskData>("doshot/vision-ask",
            new { imageBase64, mediaType, question, history = history ?? Array.Empty<ChatMessageDto>() }, ct);

    public Task<NoteCreateData> CreateNoteAsync(string title, string content, IReadOnlyList<string>? tags = null,
        CancellationToken ct = default) =>
        PostAsync<NoteCreateData>("notes", new { title, content, tags = tags ?? Array.Empty<string>() }, ct);

    public Task<object> UpdateNoteAsync(string noteId, string title, string content, CancellationToken ct = default) =>
        PutAsync<object>($"notes/{Uri.EscapeDataString(noteId)}", new { title, content }, ct);

    /// <summary>指派给当前用户的待办（PelroVelTasks）。limit 上限 100。</summary>
    public async Task<IReadOnlyList<PelroVelTaskDto>> ListAssignedTasksAsync(int limit = 100, CancellationToken ct = default)
    {
        var lim = Math.Clamp(limit, 1, 100);
        var path = $"tasks?filter=assigned&limit={lim}&offset=0";
        using var req = new HttpRequestMessage(HttpMethod.Get, Combine(path));
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new DoShotApiException("TIMEOUT", "请求超时，请检查网络后重试。", null);
        }
        catch (HttpRequestException ex)
        {
            throw new DoShotApiException("NETWORK", "网络错误：" + ex.Message, null);
        }

        using (resp)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            JsonDocument parsed;
            try
            {
                parsed = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            }
            catch (JsonException)
            {
                var http = (int)resp.StatusCode;
                throw new DoShotApiException(http >= 500 ? "INTERNAL_ERROR" : "BAD_RESPONSE", $"服务端返回异常（HTTP {http}）", http);
            }

            using var doc = parsed;
            var root = doc.RootElement;
            if (!root.TryGetProperty("success", out var ok) || !ok.GetBoolean())
            {
                var code = "API_ERROR";
                var msg = "拉取任务失败";
                if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
                {
                    if (err.TryGetProperty("code", out var c)) code = c.GetString() ?? code;
                    if (err.TryGetProperty("message", out var m)) msg = m.GetString() ?? msg;
                }
                throw new DoShotApiException(code, msg, (int)resp.StatusCode);
            }

            if (!root.TryGetProperty("data", out var dataEl))
                return Array.Empty<PelroVelTaskDto>();

            return ParseTaskList(dataEl);
        }
    }

    /// <summary>
    /// 将任务状态置为 reviewing。
    /// PATCH /tasks/{id}/status，body { "status": "reviewing" }
    /// </summary>
    public Task<object> CompleteTaskAsync(string taskId, CancellationToken ct = default) =>
        PatchAsync<object>($"tasks/{Uri.EscapeDataString(taskId)}/status", new { status = "reviewing" }, ct);

    private static IReadOnlyList<PelroVelTaskDto> ParseTaskList(JsonElement data)
    {
        if (data.ValueKind == JsonValueKind.Array)
        {
            return JsonSerializer.Deserialize<List<PelroVelTaskDto>>(data.GetRawText(), JsonOptions)
                   ?? new List<PelroVelTaskDto>();
        }

        if (data.ValueKind == JsonValueKind.Object)
        {
            var wrap = JsonSerializer.Deserialize<PelroVelTaskListData>(data.GetRawText(), JsonOptions);
            return wrap?.List ?? wrap?.Tasks ?? wrap?.Items ?? new List<PelroVelTaskDto>();
        }

        return Array.Empty<PelroVelTaskDto>();
    }

    private async Task<T> PatchAsync<T>(string path, object body, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(body, JsonOptions);
        using var req = new HttpRequestMessage(HttpMethod.Patch, Combine(path))
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        return await SendAsync<T>(req, ct);
    }

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Combine(path));
        return await SendAsync<T>(req, ct);
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(body, JsonOptions);
        using var req = new HttpRequestMessage(HttpMethod.Post, Combine(path))
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        return await SendAsync<T>(req, ct);
    }

    private async Task<T> PutAsync<T>(string path, object body, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(body, JsonOptions);
        using var req = new HttpRequestMessage(HttpMethod.Put, Combine(path))
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        return await SendAsync<T>(req, ct);
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new DoShotApiException("TIMEOUT", "请求超时，请检查网络后重试。", null);
        }
        catch (HttpRequestException ex)
        {
            throw new DoShotApiException("NETWORK", "网络错误：" + ex.Message, null);
        }

        using (resp)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            ApiEnvelope<T>? envelope;
            try
            {
                envelope = JsonSerializer.Deserialize<ApiEnvelope<T>>(body, JsonOptions);
            }
            catch
            {
                envelope = null;
            }

            if (envelope is null)
            {
                var http = (int)resp.StatusCode;
                var snippet = string.IsNullOrWhiteSpace(body)
                    ? ""
                    : body.Trim()[..Math.Min(body.Trim().Length, 160)];
                var htmlLike = snippet.StartsWith("<", StringComparison.Ordinal)
                               || snippet.Contains("<html", StringComparison.OrdinalIgnoreCase);
                var message = http >= 500
                    ? htmlLike || string.IsNullOrWhiteSpace(snippet)
                        ? $"服务端内部错误（HTTP {http}），请稍后重试或检查 PelroVel API 是否已部署。"
                        : snippet
                    : string.IsNullOrWhiteSpace(snippet)
                        ? $"服务端返回异常（HTTP {http}）"
                        : snippet;
                throw new DoShotApiException(http >= 500 ? "INTERNAL_ERROR" : "BAD_RESPONSE",
                    message, http);
            }

            if (!envelope.Success || envelope.Error is not null)
            {
                var code = envelope.Error?.Code
                           ?? ((int)resp.StatusCode >= 400 ? "HTTP_ERROR" : "API_ERROR");
                var msg = envelope.Error?.Message ?? envelope.Message ?? "请求失败";
                throw new DoShotApiException(code, msg, (int)resp.StatusCode);
            }

            if (envelope.Data is null && typeof(T) != typeof(object))
            {
                var t = typeof(T);
                if (t == typeof(object) || Nullable.GetUnderlyingType(t) is not null)
                    return default!;
                throw new DoShotApiException("BAD_RESPONSE", "响应缺少 data。", (int)resp.StatusCode);
            }

            return envelope.Data!;
        }
    }

    private string Combine(string path)
    {
        path = path.TrimStart('/');
        return _baseUrl.TrimEnd('/') + "/" + path;
    }

    private static string NormalizeBase(string? url)
    {
        var u = string.IsNullOrWhiteSpace(url)
            ? "https://pelrovel.example/api/v1"
            : url.Trim();
        return u.TrimEnd('/');
    }

    public void Dispose() => _http.Dispose();
}
