namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): base of the recording sources listed in SourceOptions.
/// </summary>
public abstract class RecordingSourceBase
{
}
