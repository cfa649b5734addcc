namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): raised when a recording fails.
/// </summary>
public sealed class RecordingFailedEventArgs(string? error) : EventArgs
{
    public string? Error { get; } = error;
}
