using DoShot.App.Views;

namespace DoShot.App.Services;

/// <summary>
/// The ring-window part of AlarmService. AlarmRingWindow compiles only together with App.xaml.cs, so
/// this file waits in NotYetCompiling beside it; until then the partial calls compile to nothing.
/// </summary>
public sealed partial class AlarmService
{
    // ShowRinging may be called from the timer thread; it builds the window on the UI dispatcher.
    partial void Ring(AlarmItem alarm) => AlarmRingWindow.ShowRinging(alarm, OnStopped);

    // Runs on the UI thread from Dispose.
    partial void CloseRingWindows() => AlarmRingWindow.CloseAll();

    /// <summary>
    /// Runs on the UI thread when the user presses 停止 in a ring window.
    /// </summary>
    private void OnStopped(AlarmItem rung)
    {
        if (Stopped(rung, DateTime.Now))
            AlarmManagerWindow.TryRefreshOpenInstance();
    }
}
