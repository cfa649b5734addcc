namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): a source crop rectangle.
/// </summary>
public sealed record ScreenRect(double Left, double Top, double Width, double Height);
