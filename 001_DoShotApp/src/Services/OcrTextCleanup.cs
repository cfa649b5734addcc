/*
 * Cleans OCR text from chat screenshots and picks the best of several recognition results. Clean
 * turns full-width and look-alike punctuation into ASCII, turns single letters between digits back
 * into digits, rewrites loose dates to yyyy-MM-dd HH:mm, and drops spaces inside CJK runs and
 * digit runs. StructureForDisplay starts from Clean, then joins dates to times split from them,
 * removes "$"+digit fragments, and puts each nickname + date + time header on its own line with a
 * blank line before it. PickBest and PickBestFormatted score each processed candidate with Score
 * and keep the highest; on a tie the earlier candidate wins.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DoShot.App.Services;

/// <summary>
/// OCR 文本清理：压缩多余空格、修正日期 / 时间的常见误识别（字母混淆数字、点号变斜杠）。
/// 主要用于微信等聊天界面的识别结果。
/// </summary>
internal static partial class OcrTextCleanup
{
    public static string Clean(string text)
    {
        // Null, empty or whitespace-only input yields "", so no later step ever sees null.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        // CR LF and lone CR become "\n" first, because every later multi-line pattern matches only
        // "\n".
        var s = text.Replace("\r\n", "\n").Replace('\r', '\n');

        // The order matters. Punctuation is normalized before the date patterns run, so full-width
        // colons and dots already read as ':' and '.'. Letters are fixed before dates, so
        // "2O24.6.5" reaches DateLikeRegex as digits. Digit spaces are collapsed last, after dates
        // are formatted, so DigitSpaceRegex can keep the space between a date and its time.
        s = NormalizeSpacesAndPunct(s);
        s = FixDigitLetterConfusion(s);
        s = FixDateTimePatterns(s);
        s = CollapseCjkInternalSpaces(s);
        s = CollapseSpacedDigits(s);

        s = Regex.Replace(s, @"[ \t]{2,}", " ");
        s = Regex.Replace(s, @"\n{3,}", "\n\n");
        return s.Trim();
    }

    /// <summary>从多个 OCR 候选中选出最佳结果（优先有时间戳、中文更少空隔的版本）。</summary>
    public static string PickBest(params string[] candidates)
    {
        // The strict ">" below means the first of several equal scores is kept. Skipped whitespace
        // candidates never compete.
        string? best = null;
        var bestScore = double.MinValue;
        foreach (var raw in candidates)
        {
            var c = Clean(raw);
            if (string.IsNullOrWhiteSpace(c))
            {
                continue;
            }

            var score = Score(c);
            if (score > bestScore)
            {
                bestScore = score;
                best = c;
            }
        }

        // If every candidate cleans to nothing, the result is "".
        return best ?? "";
    }

    /// <summary>
    /// 从多个结果中选最佳，并对选中文本做聊天结构化（行数越多得分越高）。
    /// </summary>
    public static string PickBestFormatted(params string[] candidates)
    {
        string? best = null;
        var bestScore = double.MinValue;
        foreach (var raw in candidates)
        {
            // Each candidate is structured before it is scored, so the line bonus counts lines in
            // the displayed form.
            var c = StructureForDisplay(raw);
            if (string.IsNullOrWhiteSpace(c))
            {
                continue;
            }

            var lines = c.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Non-empty lines earn 2.8 each, capped at 40 lines. Every "\n", blank lines included,
            // earns 0.8 with no cap. For example, 10 non-empty lines and 12 newlines add 28 + 9.6
            // = 37.6 to Score.
            var score = Score(c)
                        + Math.Min(40, lines.Length) * 2.8
                        + c.Count(ch => ch == '\n') * 0.8;
            if (score > bestScore)
            {
                bestScore = score;
                best = c;
            }
        }

        return best ?? "";
    }

    /// <summary>
    /// 聊天气泡结构化：每条消息独占段落，昵称 + 时间单独成行。
    /// </summary>
    public static string StructureForDisplay(string text)
    {
        var s = Clean(text);
        if (string.IsNullOrWhiteSpace(s))
        {
            return "";
        }

        // 日期后紧贴分钟残片或时间：2026-06-26$241:57、2026-06-261:57
        s = StickyDateTimeRegex().Replace(s, "$1 $2");
        s = Regex.Replace(s, @"(\d{4}-\d{2}-\d{2})(?=\d{1,2}:\d{2})", "$1 ");
        // 时间跨行：2026-06-26\n 01\n 57 → 2026-06-26 01:57
        s = SplitDateTimeLinesRegex().Replace(s, "$1 $2:$3");
        s = SplitDateTimeSingleRegex().Replace(s, "$1 $2");
        // This runs after both joins, so it only drops a lone 0-59 number between a date line and
        // a line starting with a Han character. The date and its newline are kept.
        s = OrphanMinuteAfterDateRegex().Replace(s, "$1\n");
        // 孤立分钟行（$12 / 03）→ 删除
        s = Regex.Replace(s, @"(?m)^\s*\$?\d{1,2}\s*$", "");

        // 行内的「$12」残片切成段落分隔
        s = Regex.Replace(s, @"\s*\$\d{1,2}\s*", "\n\n");
        s = Regex.Replace(s, @"\$\d+", "");

        // 昵称 + 时间 + 正文 同行 → 时间头与正文分行
        s = NameTimeBodyRegex().Replace(s, "$1  $2\n$3");
        // Group 1 is any non-space character before the header. For "ok.张三 2026-06-26 10:00", "."
        // is group 1 and the result is "ok.\n\n张三 2026-06-26 10:00". Han names must be at least
        // two characters here.
        s = NextBubbleRegex().Replace(s, "$1\n\n$2");
        // Only a single newline becomes a blank line, so a header already preceded by a blank line
        // is left as is.
        s = HeaderGapRegex().Replace(s, "\n\n");
        s = Regex.Replace(s, @"[ \t]{2,}", " ");
        s = Regex.Replace(s, @"\n{3,}", "\n\n");
        return s.Trim();
    }

    // ──────────────────────────────────────────────────────────────────────
    // 评分
    // ──────────────────────────────────────────────────────────────────────
    public static double Score(string text)
    {
        // Empty text scores double.MinValue, below any real text.
        if (string.IsNullOrWhiteSpace(text))
        {
            return double.MinValue;
        }

        var cjk = text.Count(IsCjk);
        var letters = text.Count(char.IsLetter);
        var digits = text.Count(char.IsDigit);
        var spaces = text.Count(c => c == ' ' || c == '\t');
        // Each bracket, dot variant or full-width "B"/"b" costs 2 points. After Clean, only the
        // ASCII brackets and the "·" variants that Clean leaves unmapped can still occur.
        var jointClues = text.Count(c => c is '[' or ']' or '·' or '．' or 'Ｂ' or '［' or '］' or 'ｂ' or '･');

        var spacedCjkPairs = CountSpacedCjkPairs(text);
        var properDates = ProperDateRegex().Count(text);

        double score = 0;
        // char.IsLetter is also true for Han ideographs, so CJK characters count twice. "张三
        // 2026-06-26 10:00" gives 2×2.2 + 12×1.4 + 2×0.6 + 19×0.05 = 23.35. One proper date adds
        // 12, for 35.35. No spaced pairs and no excess spaces cost nothing.
        score += cjk * 2.2 + digits * 1.4 + letters * 0.6 + Math.Min(text.Length, 4000) * 0.05;
        score += properDates * 12;
        score -= spacedCjkPairs * 3.5;
        score -= jointClues * 2.0;
        // Only spaces beyond the CJK count cost anything, 0.15 each.
        score -= Math.Max(0, spaces - cjk) * 0.15;
        return score;
    }

    // ──────────────────────────────────────────────────────────────────────
    // 清理子步骤
    // ──────────────────────────────────────────────────────────────────────
    private static string NormalizeSpacesAndPunct(string s)
    {
        // Each character maps to exactly one character, so the length stays the same. Unusual
        // spaces become ' ', and dot, dash, colon, slash and bracket variants become their ASCII
        // forms.
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '\u00A0':
                case '\u2007':
                case '\u202F':
                case '\u3000':
                    sb.Append(' ');
                    break;
                case '·':
                case '•':
                case '∙':
                case '・':
                case '．':
                case '･':
                    sb.Append('.');
                    break;
                case '：':
                    sb.Append(':');
                    break;
                case '／':
                    sb.Append('/');
                    break;
                case '—':
                case '–':
                case '－':
                    sb.Append('-');
                    break;
                case '］':
                    sb.Append(']');
                    break;
                case '［':
                    sb.Append('[');
                    break;
                case '（':
                    sb.Append('(');
                    break;
                case '）':
                    sb.Append(')');
                    break;
                default:
                    sb.Append(ch);
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>OCR 易错：数字串中夹杂一个字母时回退为数字（如 2O24 → 2024）。</summary>
    private static string FixDigitLetterConfusion(string s)
    {
        // The regex consumes the leading digit and the letter but only looks at the trailing
        // digit, so "1O1O1" becomes "10101". Two letters in a row, as in "2OO4", are not changed.
        return DigitLetterRegex().Replace(s, m =>
        {
            var letter = m.Value[1];
            return m.Groups[1].Value + letter switch
            {
                'B' or 'b' => "6",
                'O' or 'o' => "0",
                'I' or 'l' => "1",
                'S' => "5",
                'Z' => "2",
                'g' => "9",
                _ => letter.ToString()
            };
        });
    }

    /// <summary>把「年.月.日 时:分」等宽松写法规范为 yyyy-MM-dd HH:mm，并修正时间里被误识别的分隔符。</summary>
    private static string FixDateTimePatterns(string s)
    {
        // "24.6.5 9:3" gives year "2024", "06", "05" and time "09:03", so the result is
        // "2024-06-05 09:03".
        s = DateLikeRegex().Replace(s, m =>
        {
            var g1 = DigitsOnly(m.Groups[1].Value);
            var g2 = DigitsOnly(m.Groups[2].Value).PadLeft(2, '0');
            var g3 = DigitsOnly(m.Groups[3].Value).PadLeft(2, '0');
            var month = char.GetNumericValue(g2[0]) * 10 + char.GetNumericValue(g2[1]);
            var day = char.GetNumericValue(g3[0]) * 10 + char.GetNumericValue(g3[1]);
            // A month or day with more than two digits, or outside 1-12 / 1-31 (as in
            // "10.0.0.1"), is not a date, so the original text is kept.
            if (g2.Length > 2 || g3.Length > 2 || month is < 1 or > 12 || day is < 1 or > 31)
            {
                return m.Value;
            }

            // A three-digit year is not taken as a date, and the matched text stays as it was.
            var year = g1.Length switch
            {
                4 => g1,
                2 => "20" + g1,
                _ => (string?)null
            };
            if (year is null)
            {
                return m.Value;
            }

            if (m.Groups[4].Success)
            {
                var hh = DigitsOnly(m.Groups[4].Value).PadLeft(2, '0');
                var mm = DigitsOnly(m.Groups[5].Value).PadLeft(2, '0');
                return $"{year}-{g2}-{g3} {hh}:{mm}";
            }

            return $"{year}-{g2}-{g3}";
        });

        // ']', '[' and the full-width colon count as time separators, so "9]30" becomes "09:30".
        // Times inside dates that were just formatted match too, and come out the same.
        s = TimeGarbageRegex().Replace(s, m =>
        {
            var hh = DigitsOnly(m.Groups[1].Value);
            var mm = DigitsOnly(m.Groups[2].Value);
            if (hh.Length is > 2 or 0 || mm.Length is > 2 or 0)
            {
                return m.Value;
            }

            return hh.PadLeft(2, '0') + ":" + mm.PadLeft(2, '0');
        });

        return s;
    }

    /// <summary>CJK 夹在字符之间的多余空格（含全角空格）。</summary>
    private static string CollapseCjkInternalSpaces(string s)
    {
        // The lookahead leaves the second CJK character unconsumed, so "张 三 丰" collapses fully in
        // one pass.
        return CjkSpaceRegex().Replace(s, "$1");
    }

    /// <summary>数字之间的多余空格（年月日场景）。</summary>
    private static string CollapseSpacedDigits(string s)
    {
        // The space after a yyyy-MM-dd date is kept, so the time after it stays apart.
        return DigitSpaceRegex().Replace(s, "$1");
    }

    /// <summary>
    /// Keeps digits, maps B/b→6, O/o→0 and I/l→1, and drops everything else. Group 1 of a date with
    /// a letter in it is thus turned into digits before its length is checked.
    /// </summary>
    private static string DigitsOnly(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (char.IsDigit(ch))
            {
                sb.Append(ch);
                continue;
            }

            if (ch is 'B' or 'b')
            {
                sb.Append('6');
            }
            else if (ch is 'O' or 'o')
            {
                sb.Append('0');
            }
            else if (ch is 'I' or 'l')
            {
                sb.Append('1');
            }
        }

        return sb.ToString();
    }

    private static int CountSpacedCjkPairs(string text)
    {
        var count = 0;
        // The bound leaves room for the two characters after i, so text shorter than three
        // characters counts 0.
        for (var i = 0; i < text.Length - 2; i++)
        {
            if (IsCjk(text[i]) && text[i + 1] == ' ' && IsCjk(text[i + 2]))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// CJK Unified Ideographs, Extension A and the CJK Compatibility Ideographs blocks.
    /// </summary>
    private static bool IsCjk(char c) =>
        (c >= 0x4E00 && c <= 0x9FFF) ||
        (c >= 0x3400 && c <= 0x4DBF) ||
        (c >= 0xF900 && c <= 0xFAFF);

    [GeneratedRegex(@"(\d)[bBoOlISZg](?=\d)")]
    private static partial Regex DigitLetterRegex();

    // 宽松的「日期-ish」匹配（分隔符可多、可含空格）
    [GeneratedRegex(@"(\d{2,4})\s*[.\-／/·．･・]\s*(\d{1,2})\s*[.\-／/·．･・]\s*(\d{1,2})(?:\s+(\d{1,2})\s*[:：\]\[]\s*(\d{1,2}))?", RegexOptions.IgnoreCase)]
    private static partial Regex DateLikeRegex();

    [GeneratedRegex(@"(\d{1,2})\s*[:：\]\[]\s*(\d{1,2})")]
    private static partial Regex TimeGarbageRegex();

    [GeneratedRegex(@"([\u4E00-\u9FFF\u3400-\u4DBF\uF900-\uFAFF])[ \t]+(?=[\u4E00-\u9FFF\u3400-\u4DBF\uF900-\uFAFF])")]
    private static partial Regex CjkSpaceRegex();

    [GeneratedRegex(@"(?<!\d{4}-\d{2}-\d)(\d)[ \t]+(?=\d)")]
    private static partial Regex DigitSpaceRegex();

    /// <summary>日期后紧贴「$数字」残片再接时间（2026-06-26$241:57）。</summary>
    [GeneratedRegex(@"(\d{4}-\d{2}-\d{2})\s*\$\d{1,2}?((?:[01]?\d|2[0-3]):\d{2})")]
    private static partial Regex StickyDateTimeRegex();

    [GeneratedRegex(@"(?m)(\d{4}-\d{2}-\d{2})[ \t]*\n[ \t]*([01]?\d|2[0-3])[ \t]*\n[ \t]*([0-5]?\d)(?=\n|$)")]
    private static partial Regex SplitDateTimeLinesRegex();

    [GeneratedRegex(@"(?m)(\d{4}-\d{2}-\d{2})[ \t]*\n[ \t]*(\d{1,2}:\d{2})(?=\n|$)")]
    private static partial Regex SplitDateTimeSingleRegex();

    /// <summary>日期下一行是孤立的分钟数、其后接中文正文时，丢弃该分钟行。</summary>
    [GeneratedRegex(@"(?m)(\d{4}-\d{2}-\d{2})[ \t]*\n[ \t]*([0-5]?\d)[ \t]*\n(?=[\u4E00-\u9FFF])")]
    private static partial Regex OrphanMinuteAfterDateRegex();

    /// <summary>
    /// Each date, with its time if present, counts as one match worth 12 points in Score.
    /// </summary>
    [GeneratedRegex(@"\d{4}-\d{2}-\d{2}(?:\s+\d{1,2}:\d{2})?")]
    private static partial Regex ProperDateRegex();

    /// <summary>昵称 + 日期 + 时间 + 正文 在同一行。</summary>
    [GeneratedRegex(@"([\u4E00-\u9FFF]{1,16}|[A-Za-z][\w\-]{0,19})[ \t]+(\d{4}-\d{2}-\d{2}[ \t]+\d{1,2}:\d{2})[ \t]+([^\n]+)", RegexOptions.Multiline)]
    private static partial Regex NameTimeBodyRegex();

    /// <summary>正文末尾紧贴下一条的 昵称 + 日期 + 时间（分组 1 为正文末字符）。</summary>
    /// <remarks>The name starts where its kind of character starts, never inside a run of them.</remarks>
    [GeneratedRegex(@"([^\n\s])((?:(?<![\u4E00-\u9FFF])[\u4E00-\u9FFF]{2,16}|(?<![A-Za-z0-9_\-])[A-Za-z][\w\-]{1,19})[ \t]+\d{4}-\d{2}-\d{2}[ \t]+\d{1,2}:\d{2})")]
    private static partial Regex NextBubbleRegex();

    /// <summary>非空行紧接 昵称+日期+时间 → 补一空行（群聊/私聊气泡起点）。</summary>
    [GeneratedRegex(@"(?<!\n)\n(?=(?:[\u4E00-\u9FFF]{1,16}|[A-Za-z][\w\-]{0,19})[ \t]+\d{4}-\d{2}-\d{2}[ \t]+\d{1,2}:\d{2})")]
    private static partial Regex HeaderGapRegex();
}
