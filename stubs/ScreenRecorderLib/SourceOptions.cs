namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): the sources a recording takes.
/// </summary>
public sealed class SourceOptions
{
    public List<RecordingSourceBase> RecordingSources { get; set; } = new();
}
