using System.Drawing;
using DoShot.App.Services;
using DoShot.App.Services.Cloud;
using Xunit;

namespace DoShot.Tests;

/// <summary>OCR text rules: readable text and blocks by visual layout, aligned text, translation zipping, cleanup.</summary>
public class OcrLayoutTests
{
    private static TextLayoutRegion R(float x, float y, float w, float h, string t) => new(new RectangleF(x, y, w, h), t);

    private static OcrBlock B(string t, float x, float y, float w, float h) => new(t, 0.9f, new RectangleF(x, y, w, h));

    // "world" sits a little lower than "Hello" on the first line; the server lists the blocks out of order.
    private static readonly TextLayoutRegion[] Source =
        [R(80, 12, 50, 18, "world"), R(10, 10, 50, 18, "Hello"), R(10, 40, 90, 18, "Next"), R(10, 100, 90, 18, "Para two")];

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CloudBlocks_GiveTextInVisualLines_AndBlocksInReadingOrder(bool fractional)
    {
        // The fractional set is the pixel set on a 200×100 crop.
        OcrBlock[] blocks = fractional
            ? [B("Second line", 0.05f, 0.4f, 0.45f, 0.18f), B("world", 0.4f, 0.12f, 0.25f, 0.18f), B("Hello", 0.05f, 0.1f, 0.25f, 0.18f)]
            : [B("Second line", 10, 40, 90, 18), B("world", 80, 12, 50, 18), B("Hello", 10, 10, 50, 18)];
        var cloud = new OcrResult("Hello world Second line", blocks, "en", true);

        var text = OcrLayoutService.BuildReadableText(cloud);

        Assert.Equal("Hello world\nSecond line", text);
        Assert.Equal(["Hello", "world", "Second line"], OcrLayoutService.BuildReadableBlocks(cloud, null, text));
    }

    [Fact]
    public void BlocksWithoutText_FallBackToFullTextParagraphs()
    {
        var cloud = new OcrResult("第一段\n\n第二段", [new OcrBlock(" ", 0.5f, null)], "zh", true);
        Assert.Equal(["第一段", "第二段"], OcrLayoutService.BuildReadableBlocks(cloud));
    }

    [Fact]
    public void Regions_GroupIntoLines_ParagraphGapsOnlyInReadableText()
    {
        var none = new OcrResult("", [], "", false);

        var text = OcrLayoutService.BuildReadableText(none, Source, null, Source);

        Assert.Equal("Hello world\nNext\n\nPara two", text);
        Assert.Equal("Hello world\nNext\nPara two", OcrLayoutService.ToAlignedText(Source));
        Assert.Equal(["Hello world\nNext", "Para two"], OcrLayoutService.BuildReadableBlocks(none, Source, text));
    }

    [Fact]
    public void ChineseChatLines_KeepTheirBreaks_AndGetDatesAndHeadersCleaned()
    {
        TextLayoutRegion[] regions =
        [
            R(60, 10, 40, 18, "世界"), R(10, 10, 40, 18, "你好"),
            R(10, 40, 60, 18, "共 120"), R(10, 70, 60, 18, "300 件"),
            R(10, 100, 200, 18, "张三 2O24.6.5 9]07 明天见"),
        ];

        Assert.Equal("你好世界\n共 120\n300 件\n\n张三 2024-06-05 09:07\n明天见", OcrLayoutService.FormatByVisualLayout(regions));
    }

    [Theory]
    // A date keeps the space before its time.
    [InlineData("2O24.6.5 9:07", "2024-06-05 09:07")]
    // Dotted numbers are dates only with a month of 1-12 and a day of 1-31.
    [InlineData("IP 10.0.0.1", "IP 10.0.0.1")]
    [InlineData("24.12.31", "2024-12-31")]
    public void CloudBlockText_GetsDatesCleaned(string block, string expected) =>
        Assert.Equal([expected], OcrLayoutService.BuildReadableBlocks(new OcrResult("", [B(block, 10, 10, 90, 18)], "zh", true)));

    [Theory]
    // A header line keeps its whole sender name, Latin or Chinese.
    [InlineData("Alice 2024.6.5 9:07\nhi", "Alice 2024-06-05 09:07\nhi")]
    [InlineData("王小明 2024.6.5 9:07\n好的", "王小明 2024-06-05 09:07\n好的")]
    // A "$24" fragment between the date and the time is dropped whole: the time is 1:57.
    [InlineData("好的\n张三 2026-06-26$241:57 明天见", "好的|张三 2026-06-26 1:57\n明天见")]
    public void ChatFullText_KeepsHeadersAndTimes(string fullText, string expected) =>
        Assert.Equal(expected.Split('|'), OcrLayoutService.BuildReadableBlocks(new OcrResult(fullText, [], "zh", true)));

    [Theory]
    // One translated line per visual line; a line of two regions is split by words.
    [InlineData("Hallo Welt\nNächste\nAbsatz zwei", "Hallo|Welt|Nächste|Absatz zwei")]
    // A one-line translation is spread over the lines without losing words.
    [InlineData("Bonjour le monde suivant paragraphe deux", "Bonjour le monde|suivant|paragraphe|deux")]
    public void Translation_IsZippedOntoSourceRegionsInVisualOrder(string translated, string expected)
    {
        var result = OcrLayoutService.BuildTranslationRegions(Source, translated);

        Assert.Equal(expected.Split('|'), result.Select(r => r.Text));
        Assert.Equal(new[] { Source[1], Source[0], Source[2], Source[3] }.Select(r => r.Bounds), result.Select(r => r.Bounds));
    }

    [Fact]
    public void EmptyTranslation_KeepsTheSourceRegions() =>
        Assert.Equal(Source, OcrLayoutService.BuildTranslationRegions(Source, "  "));
}
