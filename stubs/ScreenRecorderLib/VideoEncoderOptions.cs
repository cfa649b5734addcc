namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): video encoder settings (kept, not used: this stand-in encodes nothing).
/// </summary>
public sealed class VideoEncoderOptions
{
    public H264VideoEncoder? Encoder { get; set; }

    public int Framerate { get; set; }

    public bool IsHardwareEncodingEnabled { get; set; }

    public bool IsLowLatencyEnabled { get; set; }

    public bool IsThrottlingDisabled { get; set; }

    public bool IsFixedFramerate { get; set; }

    public int Quality { get; set; }

    public int Bitrate { get; set; }

    public bool IsMp4FastStartEnabled { get; set; }
}
