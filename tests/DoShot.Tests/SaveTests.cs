using DoShot.Core.Capture;
using Xunit;

namespace DoShot.Tests;

/// <summary>Save job: file names from the naming template, and the format setting.</summary>
public class SaveTests
{
    [Theory]
    [InlineData("Shot_{yyyyMMdd}_{HHmmss}", ImageSaveFormat.Png, "Shot_20240102_030405.png")]
    [InlineData(null, ImageSaveFormat.Png, "DoShot_20240102_030405.png")]
    [InlineData("A_{yyyy}_{q}", ImageSaveFormat.Jpeg, "A_2024_{q}.jpg")] // bad token left as it is
    [InlineData("a/b_{MM}", ImageSaveFormat.Webp, "a_b_01.webp")]        // invalid file-name char replaced
    [InlineData("shot.JPG", ImageSaveFormat.Jpeg, "shot.JPG")]           // extension already there
    public void BuildFileName_ExpandsDateTokens_AndAddsTheFormatsExtension(string? template, ImageSaveFormat format, string expected)
    {
        Assert.Equal(expected, ImageExport.BuildFileName(template, new DateTime(2024, 1, 2, 3, 4, 5), format));
    }

    [Theory]
    [InlineData(" JPG ", ImageSaveFormat.Jpeg)]
    [InlineData("WebP", ImageSaveFormat.Webp)]
    [InlineData("bmp", ImageSaveFormat.Png)]
    public void ParseFormat_IgnoresCaseAndSpaces_AndFallsBackToPng(string? name, ImageSaveFormat expected)
    {
        Assert.Equal(expected, ScreenCaptureService.ParseFormat(name));
    }
}
