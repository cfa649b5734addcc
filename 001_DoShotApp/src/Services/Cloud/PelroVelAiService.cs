using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DoShot.App.Services;

namespace DoShot.App.Services.Cloud;

/// <summary>
/// 小Do AI：OCR / 翻译 / 看图问答 / 云端 OCR+翻译一体
/// </summary>
public sealed class PelroVelAiService
{
    private readonly DoShotApiClient _api;
    private readonly PelroVelAuthService _auth;

    public PelroVelAiService(DoShotApiClient api, PelroVelAuthService auth)
    {
        _api = api;
        _auth = auth;
    }

    public async Task<OcrResult> RecognizeAsync(byte[] imageBytes, string mediaType = "image/png",
        CancellationToken ct = default)
    {
        EnsureAuth();
        var (prepared, prepMedia) = OcrImagePrep.Prepare(imageBytes, 960);
        var (payload, payloadMedia) = ShrinkIfNeeded(prepared, prepMedia);
        var b64 = System.Convert.ToBase64String(payload);
        try
        {
            var data = await _api.OcrAsync(b64, payloadMedia, ct);
            var ocr = MapOcr(data);
            var cleaned = OcrTextCleanup.Clean(ocr.FullText);
            if (!string.IsNullOrWhiteSpace(cleaned) && cleaned != ocr.FullText)
                return ocr with { FullText = cleaned };
            return ocr;
        }
        catch (DoShotApiException ex) when (ex.Code == "NO_TEXT")
        {
            return new OcrResult("", System.Array.Empty<OcrBlock>(), null, false);
        }
        catch (DoShotApiException ex) when (ex.IsAuthError)
        {
            _auth.ClearLocalSession();
            throw;
        }
    }

    public async Task<TranslateResult> TranslateTextAsync(string sourceText, string targetLanguage,
        CancellationToken ct = default)
    {
        EnsureAuth();
        try
        {
            var data = await _api.TranslateTextAsync(sourceText, targetLanguage, "auto", ct);
            return new TranslateResult(
                data.SourceText,
                data.TranslatedText,
                data.ResolvedTargetLang,
                data.ResolvedSourceLang);
        }
        catch (DoShotApiException ex) when (ex.IsAuthError)
        {
            _auth.ClearLocalSession();
            throw;
        }
    }

    /// <summary>图片翻译：已有 OCR 文本可跳过识别，避免重复 OCR。一次 HTTP 完成 OCR（无则）+ 翻译。</summary>
    public async Task<(OcrResult ocr, TranslateResult translation)> OcrTranslateAsync(
        byte[] imageBytes,
        string targetLanguage,
        string existingOcrText = null,
        CancellationToken ct = default)
    {
        EnsureAuth();
        string b64 = null;
        if (imageBytes != null && imageBytes.Length > 0 && string.IsNullOrWhiteSpace(existingOcrText))
        {
            var (prepared, prepMedia) = OcrImagePrep.Prepare(imageBytes, 960);
            var (payload, _) = ShrinkIfNeeded(prepared, prepMedia);
            b64 = System.Convert.ToBase64String(payload);
        }

        try
        {
            var data = await _api.OcrTranslateAsync(b64, targetLanguage, existingOcrText, ct);
            var ocrData = data.Ocr ?? new OcrData { Text = existingOcrText ?? "", HasText = !string.IsNullOrWhiteSpace(existingOcrText) };
            var ocr = MapOcr(ocrData);
            var trans = data.Translation ?? new TranslateData();
            var translation = new TranslateResult(
                trans.SourceText.Length > 0 ? trans.SourceText : ocr.FullText,
                trans.TranslatedText,
                trans.ResolvedTargetLang,
                trans.ResolvedSourceLang);
            return (ocr, translation);
        }
        catch (DoShotApiException ex) when (ex.IsAuthError)
        {
            _auth.ClearLocalSession();
            throw;
        }
    }

    public async Task<VisionAskResult> AskAboutImageAsync(byte[] imageBytes, string question,
        IReadOnlyList<ChatTurn>? history = null,
        CancellationToken ct = default)
    {
        EnsureAuth();
        var q = (question ?? "").Trim();
        if (q.Length == 0)
            throw new DoShotApiException("INVALID_INPUT", "请输入要对小Do说的问题。", null);
        if (q.Length > 2000)
            q = q.Substring(0, 2000);
        var (prepared, prepMedia) = ShrinkIfNeeded(imageBytes, OcrImagePrep.Prepare(imageBytes, 960).MediaType);
        var b64 = System.Convert.ToBase64String(prepared);

        var apiHistory = new List<ChatMessageDto>();
        foreach (var t in history ?? System.Array.Empty<ChatTurn>())
        {
            if (string.IsNullOrWhiteSpace(t.Content)) continue;
            var role = string.Equals(t.Role, "assistant", System.StringComparison.OrdinalIgnoreCase)
                ? "assistant" : "user";
            apiHistory.Add(new ChatMessageDto { Role = role, Content = t.Content.Trim() });
        }
        const int maxTurns = 12;
        if (apiHistory.Count > maxTurns)
            apiHistory = apiHistory.TakeLast(maxTurns).ToList();
        try
        {
            var data = await _api.VisionAskAsync(b64, q, prepMedia, apiHistory, ct);
            var answer = data.ResolvedAnswer;
            if (string.IsNullOrWhiteSpace(answer))
                throw new DoShotApiException("AI_FAILED", "小Do 没有返回有效回答。", null);
            return new VisionAskResult(answer, data.Model);
        }
        catch (DoShotApiException ex) when (ex.IsAuthError)
        {
            _auth.ClearLocalSession();
            throw;
        }
    }

    /// <summary>
    /// 写入 / 更新 PelroVel 笔记：
    ///  - existingNoteId 非空：PUT 覆盖（最新一页对话已存在时，不增、只更新）
    ///  - existingNoteId 为空：POST 新建
    /// 正文是 PelroVel 笔记格式的 markdown HTML（带 data-format="markdown" 包装）。
    /// 返回写入的笔记 Id（新建时返回服务器生成的 Id；更新时返回原 Id）。
    /// </summary>
    public async Task<string> UpsertXiaoDoNoteAsync(
        string? existingNoteId,
        IReadOnlyList<ChatTurn> turns,
        CancellationToken ct = default)
    {
        EnsureAuth();
        if (turns.Count == 0)
            throw new DoShotApiException("INVALID_INPUT", "暂无对话可写入笔记。", null);

        var title = BuildXiaoDoNoteTitle(turns);
        var markdown = BuildXiaoDoNoteMarkdown(turns);
        var html = WrapMarkdownAsNoteHtml(markdown);
        // The markdown is cut to at most 40,000 characters, then shorter in proportion, until the
        // wrapped HTML fits in 58,000 characters.
        var keep = System.Math.Min(markdown.Length, 40_000);
        while (html.Length > 58000)
        {
            html = WrapMarkdownAsNoteHtml(markdown.Substring(0, keep) + "\n\n…（内容过长已截断）");
            keep = (int)((long)keep * 58000 / html.Length);
        }
        try
        {
            if (!string.IsNullOrWhiteSpace(existingNoteId))
            {
                await _api.UpdateNoteAsync(existingNoteId!, title, html, ct);
                return existingNoteId!;
            }
            var created = await _api.CreateNoteAsync(title, html, new[] { "DoShot", "小Do", "截图问答" }, ct);
            var id = created.ResolvedId;
            if (string.IsNullOrWhiteSpace(id))
                throw new DoShotApiException("BAD_RESPONSE", "笔记已创建但未返回 ID。", null);
            return id!;
        }
        catch (DoShotApiException ex) when (ex.IsAuthError)
        {
            _auth.ClearLocalSession();
            throw;
        }
    }

    private static string BuildXiaoDoNoteTitle(IReadOnlyList<ChatTurn> turns)
    {
        var firstUser = turns.FirstOrDefault(t =>
            string.Equals(t.Role, "user", System.StringComparison.OrdinalIgnoreCase))?.Content?.Trim() ?? "";
        if (firstUser.Length > 28)
            firstUser = firstUser.Substring(0, 28) + "…";
        var when = System.DateTime.Now.ToString("MM-dd HH:mm");
        return string.IsNullOrWhiteSpace(firstUser)
            ? $"小Do看图笔记 {when}"
            : $"小Do·{firstUser}";
    }

    private static string BuildXiaoDoNoteMarkdown(IReadOnlyList<ChatTurn> turns)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# 小Do看图笔记");
        sb.AppendLine();
        sb.AppendLine($"- **来源**：DoShot 截图问答");
        sb.AppendLine($"- **时间**：{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"- **回合**：{turns.Count(t => string.Equals(t.Role, "user", System.StringComparison.OrdinalIgnoreCase))} 问");
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("## 对话记录");
        sb.AppendLine();
        var round = 0;
        foreach (var t in turns)
        {
            if (string.IsNullOrWhiteSpace(t.Content)) continue;
            if (string.Equals(t.Role, "user", System.StringComparison.OrdinalIgnoreCase))
            {
                round++;
                sb.AppendLine($"### {round}. 问");
            }
            else
            {
                sb.AppendLine($"### {round}. 答");
            }
            sb.AppendLine();
            sb.AppendLine(t.Content.Trim());
            sb.AppendLine();
        }
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("*由 DoShot · 问小Do 自动整理为 Markdown 并写入笔记*");
        return sb.ToString().Trim();
    }

    private static string WrapMarkdownAsNoteHtml(string markdown)
    {
        var escaped = System.Net.WebUtility.HtmlEncode(markdown)
            .Replace("\r\n", "\n")
            .Replace("\n", "<br>\n");
        return "<div data-format=\"markdown\" style=\"font-family:Consolas,'Microsoft YaHei UI',sans-serif;font-size:14px;line-height:1.7;white-space:pre-wrap;word-break:break-word;\">"
            + escaped + "</div>";
    }

    private void EnsureAuth()
    {
        if (!_auth.IsLoggedIn)
            throw new DoShotApiException("UNAUTHORIZED", "请先登录 PelroVel。", null);
        _api.SetBearer(_auth.Current.AccessToken);
    }

    private static OcrResult MapOcr(OcrData data)
    {
        var blocks = (data.Blocks ?? new List<OcrBlockDto>()).Select(b =>
            new OcrBlock(
                b.Text,
                b.Confidence,
                b.HasBounds ? new System.Drawing.RectangleF(b.X!.Value, b.Y!.Value, b.Width!.Value, b.Height!.Value) : null))
            .ToList();
        var full = data.Text;
        if (string.IsNullOrWhiteSpace(full) && blocks.Count > 0)
            full = string.Join("\n", blocks.Select(b => b.Text));
        var has = data.HasText && !string.IsNullOrWhiteSpace(full);
        return new OcrResult(full ?? "", blocks, data.Language, has);
    }

    /// <summary>API OCR：软目标 ≤3.5MB（JPEG，需压 PNG/大图）</summary>
    public static (byte[] Bytes, string MediaType) ShrinkIfNeeded(byte[] imageBytes, string mediaType = "image/png", int maxBytes = 3_500_000)
    {
        if (imageBytes.Length <= maxBytes)
            return (imageBytes, mediaType);

        using var ms = new MemoryStream(imageBytes);
        using var bmp = new System.Drawing.Bitmap(ms);
        for (var quality = 85L; quality >= 40; quality -= 15)
        {
            using var outMs = new MemoryStream();
            var jpegEncoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var p = new System.Drawing.Imaging.EncoderParameters(1);
            p.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                System.Drawing.Imaging.Encoder.Quality, quality);
            bmp.Save(outMs, jpegEncoder, p);
            if (outMs.Length <= maxBytes)
                return (outMs.ToArray(), "image/jpeg");
        }
        var scale = 0.7;
        using var small = new System.Drawing.Bitmap(
            (int)(bmp.Width * scale),
            (int)(bmp.Height * scale));
        using (var g = System.Drawing.Graphics.FromImage(small))
            g.DrawImage(bmp, 0, 0, small.Width, small.Height);
        using var so = new MemoryStream();
        small.Save(so, System.Drawing.Imaging.ImageFormat.Jpeg);
        return (so.ToArray(), "image/jpeg");
    }

}
