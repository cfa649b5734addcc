namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): everything a Recorder is created with.
/// </summary>
public sealed class RecorderOptions
{
    public SourceOptions? SourceOptions { get; set; }

    public OutputOptions? OutputOptions { get; set; }

    public VideoEncoderOptions? VideoEncoderOptions { get; set; }

    public AudioOptions? AudioOptions { get; set; }

    public MouseOptions? MouseOptions { get; set; }
}
