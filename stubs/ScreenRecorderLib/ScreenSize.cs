namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): an output frame size.
/// </summary>
public sealed record ScreenSize(double Width, double Height);
