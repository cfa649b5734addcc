namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): a monitor to record; DeviceName retargets it to another monitor.
/// </summary>
public sealed class DisplayRecordingSource : RecordingSourceBase
{
    /// <summary>A new source for the main monitor on every call, so a caller may retarget it.</summary>
    public static DisplayRecordingSource MainMonitor => new() { DeviceName = "MainMonitor" };

    public string? DeviceName { get; set; }

    public bool IsCursorCaptureEnabled { get; set; }

    public ScreenRect? SourceRect { get; set; }

    public StretchMode Stretch { get; set; }

    public ScreenSize? OutputSize { get; set; }
}
