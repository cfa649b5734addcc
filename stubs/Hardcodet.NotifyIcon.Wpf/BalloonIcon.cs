namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>
/// Replacement for Hardcodet.NotifyIcon.Wpf's BalloonIcon (the package is not served here): the
/// icons DoShot shows in tray balloon tips.
/// </summary>
public enum BalloonIcon
{
    Info,
    Warning
}
