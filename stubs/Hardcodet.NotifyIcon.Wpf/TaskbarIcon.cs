using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>
/// Replacement for Hardcodet.NotifyIcon.Wpf's TaskbarIcon (the package is not served here), with
/// only the members DoShot calls; the tray work is done by System.Windows.Forms.NotifyIcon.
/// </summary>
public sealed class TaskbarIcon : IDisposable
{
    private readonly NotifyIcon _notifyIcon = new();
    private Visibility _visibility = Visibility.Visible;

    public TaskbarIcon()
    {
        _notifyIcon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                TrayMouseDoubleClick?.Invoke(this, new RoutedEventArgs());
        };
        _notifyIcon.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right)
                TrayRightMouseUp?.Invoke(this, new RoutedEventArgs());
        };
    }

    public event RoutedEventHandler? TrayMouseDoubleClick;

    public event RoutedEventHandler? TrayRightMouseUp;

    public string ToolTipText
    {
        get => _notifyIcon.Text;
        set => _notifyIcon.Text = value;
    }

    public Icon? Icon
    {
        get => _notifyIcon.Icon;
        set
        {
            _notifyIcon.Icon = value;
            ApplyVisibility();
        }
    }

    /// <summary>Visible by default, as in the package; the icon shows once it has an Icon.</summary>
    public Visibility Visibility
    {
        get => _visibility;
        set
        {
            _visibility = value;
            ApplyVisibility();
        }
    }

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
    {
        _notifyIcon.ShowBalloonTip(5000, title, message,
            symbol == BalloonIcon.Warning ? ToolTipIcon.Warning : ToolTipIcon.Info);
    }

    private void ApplyVisibility() =>
        _notifyIcon.Visible = _visibility == Visibility.Visible && _notifyIcon.Icon != null;

    public void Dispose() => _notifyIcon.Dispose();
}
