namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): audio capture settings.
/// </summary>
public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
}
