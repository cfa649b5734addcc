namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): the enums DoShot's recording code uses, with only the members it names.
/// </summary>
public enum RecorderStatus
{
    Idle,
    Recording
}

public enum StretchMode
{
    None
}

public enum RecorderMode
{
    Video
}

public enum H264BitrateControlMode
{
    UnconstrainedVBR
}
