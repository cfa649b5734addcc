namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): the H.264 encoder choice.
/// </summary>
public sealed class H264VideoEncoder
{
    public H264BitrateControlMode BitrateMode { get; set; }
}
