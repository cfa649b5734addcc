namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): output frame settings.
/// </summary>
public sealed class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }

    public ScreenSize? OutputFrameSize { get; set; }

    public StretchMode Stretch { get; set; }
}
