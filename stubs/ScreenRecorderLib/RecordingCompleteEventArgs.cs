namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): raised when a recording has been written.
/// </summary>
public sealed class RecordingCompleteEventArgs(string? filePath) : EventArgs
{
    public string? FilePath { get; } = filePath;
}
