namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): mouse pointer settings.
/// </summary>
public sealed class MouseOptions
{
    public bool IsMousePointerEnabled { get; set; }
}
