using System.Text.Json.Nodes;
using DoShot.Core.Settings;
using Xunit;

namespace DoShot.Tests;

/// <summary>Settings job: SettingsStore.Load against settings.json under the redirected LocalApplicationData.</summary>
public class SettingsTests
{
    private static void WriteSettings(string? json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsStore.SettingsPath)!);
        File.Delete(SettingsStore.SettingsPath);
        if (json == null) return;
        File.WriteAllText(SettingsStore.SettingsPath, json);
    }

    [Theory]
    [InlineData(null)]              // no file: first run, nothing written
    [InlineData("{ not json")]      // corrupt file: defaults, file left alone
    public void Load_WithoutAReadableFile_GivesDefaults(string? content)
    {
        WriteSettings(content);

        var s = SettingsStore.Load();

        Assert.Equal(("F1", 5, 340d), (s.CaptureHotkey, s.SchemaVersion, s.TaskTodoWidth));
        Assert.Equal(content, File.Exists(SettingsStore.SettingsPath) ? File.ReadAllText(SettingsStore.SettingsPath) : null);
    }

    [Theory]
    [InlineData(4, false, true)]  // below schema 5: cloud OCR forced off, file rewritten
    [InlineData(5, true, false)]  // current schema: kept as is, not rewritten
    public void Load_MigratesFilesBelowSchema5(int schema, bool expectCloudOcr, bool rewritten)
    {
        var json = $$"""{ "schemaVersion": {{schema}}, "allowCloudOcr": true, "captureHotkey": "F2" }""";
        WriteSettings(json);

        var s = SettingsStore.Load();

        Assert.Equal((expectCloudOcr, 5, "F2"), (s.AllowCloudOcr, s.SchemaVersion, s.CaptureHotkey));
        var onDisk = File.ReadAllText(SettingsStore.SettingsPath);
        Assert.Equal(rewritten, onDisk != json);
        if (rewritten)
        {
            var node = JsonNode.Parse(onDisk)!;
            Assert.Equal((5, false), ((int)node["schemaVersion"]!, (bool)node["allowCloudOcr"]!));
        }
    }

    [Theory]
    [InlineData(100, 2000, 340, 1200)] // below min falls back, above max is capped
    [InlineData(500, 600, 500, 600)]   // in range: kept
    public void Load_BringsTaskWindowSizesIntoRange(double width, double height, double expectWidth, double expectHeight)
    {
        WriteSettings($$"""{ "schemaVersion": 5, "taskTodoWidth": {{width}}, "taskTodoHeight": {{height}} }""");

        var s = SettingsStore.Load();

        Assert.Equal((expectWidth, expectHeight), (s.TaskTodoWidth, s.TaskTodoHeight));
    }
}
