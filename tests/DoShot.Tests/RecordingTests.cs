/*
 * Checks that ScreenRecordingService.BuildVideoPath creates a Videos folder inside the configured
 * save directory and names the file from the naming template plus a _record.mp4 suffix.
 */
using DoShot.App.Services;
using DoShot.Core.Settings;
using Xunit;

namespace DoShot.Tests;

/// <summary>Recording job, the part that runs here: where a recording is written.</summary>
public class RecordingTests
{
    [Fact]
    public void BuildVideoPath_PutsTheMp4InVideosUnderTheSaveDirectory_NamedByTheTemplate()
    {
        var settings = new UserSettings { SaveDirectory = TestEnvironment.NewTempDir(), NamingTemplate = "Rec_{yyyy}" };

        var path = ScreenRecordingService.BuildVideoPath(settings);

        var videos = Path.Combine(settings.SaveDirectory, "Videos");
        // The temporary save directory starts empty, so BuildVideoPath must create the Videos
        // folder itself.
        Assert.True(Directory.Exists(videos));
        Assert.Equal(Path.Combine(videos, $"Rec_{DateTime.Now.Year}_record.mp4"), path);
    }
}
