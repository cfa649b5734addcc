/*
 * A zero-size, borderless, fully transparent, hidden window kept out of the taskbar.
 */
using System.Windows;

namespace DoShot.App.Views;

public class HiddenHostWindow : Window
{
    public HiddenHostWindow()
    {
        Width = 0;
        Height = 0;
        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        AllowsTransparency = true;
        Opacity = 0;
        Visibility = Visibility.Hidden;
    }
}
