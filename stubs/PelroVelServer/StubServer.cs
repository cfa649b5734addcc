using System.Buffers.Binary;
using System.Text.Json.Nodes;

namespace PelroVelServer;

/// <summary>
/// Plain stand-in for the PelroVel service (sign-in and AI are not rebuilt). Serves every route
/// DoShotApiClient sends under /api/v1 in the {success,data,error{code,message}} envelope. Login
/// and QR confirmation issue tokens; the other routes need "Authorization: Bearer" with one of
/// them. POST doshot/qr/confirm {ticket,username} confirms a QR ticket in place of the phone.
/// OCR, translation and vision answers are computed from the request, not produced by any model.
/// Settings: QrTtlSeconds (default 120) is how long a QR ticket stays pending.
/// </summary>
public static class StubServer
{
    // 1×1 PNG served for the avatar paths listed in users.json.
    private static readonly byte[] AvatarPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var state = new StubState(AppContext.BaseDirectory,
            TimeSpan.FromSeconds(app.Configuration.GetValue("QrTtlSeconds", 120.0)));
        var api = app.MapGroup("/api/v1");

        app.MapGet("/avatars/{name}", (HttpRequest req) =>
            state.HasAvatar(req.Path) ? Results.Bytes(AvatarPng, "image/png") : Results.NotFound());

        api.MapGet("doshot", () => Ok(new
        {
            auth_ready = true, ai_ready = true, client_type = "doshot",
            capabilities = new { login = true, qr = true, ocr = true, translate = true, ocr_translate = true, vision_ask = true },
        }));

        api.MapPost("doshot/login", (JsonObject? body) =>
        {
            var name = StubState.Text(body, "username").Trim();
            var password = StubState.Text(body, "password");
            if (name.Length == 0 || password.Length == 0) return Fail("INVALID_INPUT", "请输入账号和密码。", 400);
            var user = state.FindUser(name);
            if (user is null || StubState.Text(user, "password") != password)
                return Fail("INVALID_CREDENTIALS", "账号或密码错误。", 401);
            return Ok(new { token = state.IssueToken(name), client_type = "doshot", user = PublicUser(user) });
        });

        api.MapPost("doshot/qr/create", () =>
        {
            var (ticket, expires) = state.CreateTicket();
            return Ok(new
            {
                ticket, deep_link = $"pelrovel://doshot/qr-login?ticket={ticket}", poll_interval_ms = 1500,
                target_client = "doshot", expires_at = expires.ToString("O"),
            });
        });

        api.MapGet("doshot/qr/status", (string? ticket) =>
        {
            if (state.TicketStatus(ticket) is not { } t) return Fail("NOT_FOUND", "二维码不存在。", 404);
            return t.Token is null
                ? Ok(new { status = t.Status })
                : Ok(new { status = t.Status, token = t.Token, client_type = "doshot", user = PublicUser(state.FindUser(t.Username)!) });
        });

        api.MapPost("doshot/qr/confirm", (JsonObject? body) =>
        {
            var username = StubState.Text(body, "username");
            if (state.FindUser(username) is null) return Fail("NOT_FOUND", "用户不存在。", 404);
            return state.ConfirmTicket(StubState.Text(body, "ticket"), username)
                ? Ok(new { status = "confirmed" })
                : Fail("QR_EXPIRED", "二维码已过期或已使用。", 410);
        });

        var auth = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var header = ctx.HttpContext.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return Fail("UNAUTHORIZED", "请先登录 PelroVel 账号。", 401);
            var token = header[7..].Trim();
            if (state.UserByToken(token) is not { } user) return Fail("INVALID_TOKEN", "登录已失效，请重新登录。", 401);
            ctx.HttpContext.Items["user"] = user;
            ctx.HttpContext.Items["token"] = token;
            return await next(ctx);
        });

        auth.MapPost("doshot/logout", (HttpContext http) =>
        {
            state.Revoke((string)http.Items["token"]!);
            return Ok(null);
        });

        auth.MapGet("doshot/me", (HttpContext http) => Ok(PublicUser(CurrentUser(http))));

        auth.MapPost("doshot/ocr", (JsonObject? body) =>
        {
            if (!TryDecode(StubState.Text(body, "imageBase64"), out var image)) return Fail("INVALID_INPUT", "图片数据无效。", 400);
            return Ocr(image) is { } ocr ? Ok(ocr) : Fail("NO_TEXT", "未识别到文字。", 422);
        });

        auth.MapPost("doshot/translate", (JsonObject? body) =>
        {
            var text = StubState.Text(body, "text");
            if (string.IsNullOrWhiteSpace(text)) return Fail("INVALID_INPUT", "请输入要翻译的文字。", 400);
            return Ok(Translate(text, StubState.Text(body, "targetLang"), StubState.Text(body, "sourceLang")));
        });

        auth.MapPost("doshot/ocr-translate", (JsonObject? body) =>
        {
            var text = StubState.Text(body, "ocrText");
            JsonObject? ocr;
            if (!string.IsNullOrWhiteSpace(text))
                ocr = new JsonObject { ["text"] = text, ["has_text"] = true, ["blocks"] = new JsonArray() };
            else if (!TryDecode(StubState.Text(body, "imageBase64"), out var image))
                return Fail("INVALID_INPUT", "图片数据无效。", 400);
            else if ((ocr = Ocr(image)) is null)
                return Fail("NO_TEXT", "未识别到文字。", 422);
            return Ok(new { ocr, translation = Translate(StubState.Text(ocr, "text"), StubState.Text(body, "targetLang"), "auto") });
        });

        auth.MapPost("doshot/vision-ask", (JsonObject? body) =>
        {
            var question = StubState.Text(body, "question").Trim();
            if (question.Length == 0) return Fail("INVALID_INPUT", "请输入问题。", 400);
            var size = TryDecode(StubState.Text(body, "imageBase64"), out var image) ? ImageSize(image) : null;
            var turn = (body?["history"] as JsonArray)?.Count(m => StubState.Text(m, "role") == "user") + 1 ?? 1;
            var seen = size is { } s ? $"一张 {s.W}×{s.H} 像素的图片" : "一张无法读出尺寸的图片";
            return Ok(new { answer = $"第 {turn} 问「{question}」：我看到的是{seen}。", model = "pelrovel-stub" });
        });

        auth.MapPost("notes", (HttpContext http, JsonObject? body) =>
        {
            var (title, content) = (StubState.Text(body, "title"), StubState.Text(body, "content"));
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(content))
                return Fail("INVALID_INPUT", "标题和内容不能为空。", 400);
            return Ok(new { id = state.AddNote(UserName(http), title, content) });
        });

        auth.MapPut("notes/{id}", (HttpContext http, string id, JsonObject? body) =>
        {
            var ok = long.TryParse(id, out var noteId)
                     && state.UpdateNote(UserName(http), noteId, StubState.Text(body, "title"), StubState.Text(body, "content"));
            return ok ? Ok(new { id = noteId }) : Fail("NOT_FOUND", "笔记不存在。", 404);
        });

        auth.MapGet("tasks", (HttpContext http, int? limit, int? offset) =>
        {
            var all = state.TasksFor(UserName(http));
            var page = all.Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 20, 1, 100)).ToList();
            return Ok(new { list = page, total = all.Count });
        });

        auth.MapMethods("tasks/{id}/status", new[] { "PATCH" }, (HttpContext http, string id, JsonObject? body) =>
        {
            var status = StubState.Text(body, "status").Trim();
            if (status.Length == 0) return Fail("INVALID_INPUT", "缺少状态。", 400);
            return state.SetTaskStatus(UserName(http), id, status)
                ? Ok(new { id, status })
                : Fail("NOT_FOUND", "任务不存在或未指派给你。", 404);
        });

        return app;
    }

    private static IResult Ok(object? data) => Results.Json(new { success = true, data });

    private static IResult Fail(string code, string message, int status) =>
        Results.Json(new { success = false, data = (object?)null, error = new { code, message } }, statusCode: status);

    private static JsonObject CurrentUser(HttpContext http) => (JsonObject)http.Items["user"]!;

    private static string UserName(HttpContext http) => StubState.Text(CurrentUser(http), "username");

    private static JsonObject PublicUser(JsonObject u) => new()
    {
        ["id"] = u["id"]?.DeepClone(),
        ["username"] = u["username"]?.DeepClone(),
        ["nickname"] = u["nickname"]?.DeepClone(),
        ["avatar"] = u["avatar"]?.DeepClone(),
    };

    private static bool TryDecode(string base64, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(base64)) return false;
        try { bytes = Convert.FromBase64String(base64); return true; }
        catch (FormatException) { return false; }
    }

    /// <summary>The "recognised" text names the image size; one block spans the upper middle of the image, in pixels.</summary>
    private static JsonObject? Ocr(byte[] image)
    {
        if (ImageSize(image) is not { } s) return null;
        var text = $"截图 {s.W}×{s.H} 像素";
        return new JsonObject
        {
            ["text"] = text, ["has_text"] = true, ["language"] = "zh",
            ["blocks"] = new JsonArray(new JsonObject
            {
                ["text"] = text, ["confidence"] = 0.9,
                ["x"] = s.W * 0.1, ["y"] = s.H * 0.1, ["width"] = s.W * 0.8, ["height"] = Math.Max(1, s.H * 0.2),
            }),
        };
    }

    /// <summary>Not a translation: the text tagged with the target language; the source is guessed from the script.</summary>
    private static object Translate(string text, string target, string source)
    {
        target = string.IsNullOrWhiteSpace(target) ? "zh" : target;
        if (string.IsNullOrWhiteSpace(source) || source == "auto")
            source = text.Any(c => c is >= '\u4e00' and <= '\u9fff') ? "zh" : "en";
        return new { source_text = text, translated_text = $"[{target}] {text}", source_lang = source, target_lang = target };
    }

    /// <summary>Width and height from a PNG header or a JPEG frame marker; null for anything else.</summary>
    private static (int W, int H)? ImageSize(byte[] b)
    {
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return (BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)));
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        for (var i = 2; i + 9 < b.Length && b[i] == 0xFF;)
        {
            var marker = b[i + 1];
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                return (BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 5)));
            i += 2 + BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 2));
        }
        return null;
    }
}
