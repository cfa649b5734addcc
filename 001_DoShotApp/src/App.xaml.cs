/*
 * Runs the tray-resident app as a single instance, builds its long-lived services in a fixed
 * order, and routes hotkeys, tray clicks and tray-menu actions to capture, pinning, recording,
 * sticky notes and settings. A named mutex stops a second copy before any service is created.
 * Capture freezes the whole virtual screen off the UI thread, converts it for display, then hands
 * the bitmap to an overlay window that owns it until it closes. Two fields together allow only one
 * overlay at a time. Accepting the settings dialog reloads settings from the store, rebuilds the
 * recording manager and re-registers hotkeys.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DoShot.App.Services;
using DoShot.App.Services.Cloud;
using DoShot.App.Views;
using DoShot.Core.Capture;
using DoShot.Core.Settings;
using DoShot.Core.History;
using Hardcodet.Wpf.TaskbarNotification;

namespace DoShot.App;

public partial class App : System.Windows.Application
{
    private TaskbarIcon? _tray;
    /// <summary>
    /// Non-null only while the tray menu window is open; ShowTrayMenu uses it as a toggle and the
    /// window's Closed handler clears it.
    /// </summary>
    private TrayMenuWindow? _trayMenu;
    private HotkeyService? _hotkeys;
    private HiddenHostWindow? _host;
    private OverlayWindow? _overlay;
    private HistoryWindow? _historyWindow;
    private HistoryStore? _history;
    private ClipboardImageHistory? _clipboardHistory;
    private RecordingManager? _recording;
    private AlarmService? _alarms;
    /// <summary>
    /// Kept in a field for the whole life of the process; it is created with initial ownership so a
    /// later start sees createdNew as false.
    /// </summary>
    private Mutex? _mutex;
    /// <summary>
    /// Holds defaults until OnStartup loads the stored settings; it is replaced again whenever the
    /// settings dialog is accepted.
    /// </summary>
    private UserSettings _settings = new();
    /// <summary>
    /// Covers the async gap between a capture request and the assignment of _overlay, so a second
    /// hotkey press in that window is ignored too.
    /// </summary>
    private bool _overlayOpening;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DpiHelper.EnsureDpiAware();
        AppLog.Install(this);

        // If createdNew is false, another process already holds the name, so this one shows a
        // notice and shuts down before building any service.
        _mutex = new Mutex(true, @"DoShot.SingleInstance.Mutex", out bool createdNew);
        if (!createdNew)
        {
            AppLog.Warn("Another instance is already running");
            MessageBox.Show("DoShot 已在运行。", "DoShot", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        _settings = SettingsStore.Load();
        Directory.CreateDirectory(_settings.SaveDirectory);
        CloudServices.Initialize(_settings);
        // Profile refresh is fire-and-forget, and its exceptions are swallowed, so startup never
        // waits on or fails because of the network.
        if (CloudServices.Auth.IsLoggedIn)
            _ = RefreshAuthProfileOnStartupAsync();
        _history = new HistoryStore(null);
        _history.Cleanup(_settings.HistoryDays, _settings.HistoryMaxItems);

        // The hidden host window is shown before clipboard history and hotkeys are set up, because
        // both receive it.
        _host = new HiddenHostWindow();
        _host.Show();

        _clipboardHistory = new ClipboardImageHistory();
        _clipboardHistory.Start(_host);

        // _tray is still null here, but the lambda reads the field only when a message arrives, by
        // which time InitTray has run.
        _recording = new RecordingManager(_settings, _history, msg =>
        {
            _tray?.ShowBalloonTip("DoShot", msg, BalloonIcon.Info);
        });

        _alarms = new AlarmService();
        _hotkeys = new HotkeyService(_host);
        // The tray comes first so WireHotkeys can show its failure balloon.
        InitTray();
        WireHotkeys();
        ApplyDefaultWindowIcon();
        AppLog.Info($"Ready. Capture={_settings.CaptureHotkey} Pin={_settings.PinHotkey} logs={AppLog.LogDirectory}");

        var hotkeyHint = _settings.CaptureHotkey + " 截图 · " + _settings.PinHotkey + " 贴图";
        _tray?.ShowBalloonTip("DoShot", "已启动。" + hotkeyHint, BalloonIcon.Info);
    }

    /// <summary>
    /// Any exception from the balloon call is swallowed, so callers can report status without
    /// guarding.
    /// </summary>
    public void ShowTrayTip(string message, BalloonIcon icon = BalloonIcon.Info)
    {
        try { _tray?.ShowBalloonTip("DoShot", message, icon); } catch { }
    }

    private void WireHotkeys()
    {
        if (_hotkeys == null) return;
        // Removing every handler before adding it again lets WireHotkeys be called repeatedly
        // (after settings change or from the history window) without firing a handler twice.
        _hotkeys.CaptureRequested -= StartCapture;
        _hotkeys.FullscreenRequested -= StartFullscreenCapture;
        _hotkeys.PinRequested -= PinFromClipboard;
        _hotkeys.RecordRequested -= StartRegionRecord;
        _hotkeys.StopRecordRequested -= StopRecord;
        _hotkeys.NoteRequested -= CreateStickyNote;
        _hotkeys.ShowNotesRequested -= ShowAllStickyNotes;
        _hotkeys.CaptureRequested += StartCapture;
        _hotkeys.FullscreenRequested += StartFullscreenCapture;
        _hotkeys.PinRequested += PinFromClipboard;
        _hotkeys.RecordRequested += StartRegionRecord;
        _hotkeys.StopRecordRequested += StopRecord;
        _hotkeys.NoteRequested += CreateStickyNote;
        _hotkeys.ShowNotesRequested += ShowAllStickyNotes;

        var result = _hotkeys.RegisterFromSettings(
            _settings.CaptureHotkey,
            _settings.FullscreenHotkey,
            _settings.PinHotkey,
            _settings.RecordHotkey,
            _settings.StopRecordHotkey,
            _settings.NoteHotkey,
            _settings.ShowNotesHotkey);
        // If any registration fails, the summary is shown as a warning balloon; the successful
        // ones stay active.
        if (!result.AllOk)
            _tray?.ShowBalloonTip("DoShot 快捷键", result.Summary, BalloonIcon.Warning);
    }

    private void InitTray()
    {
        var trayIcon = AppIconHelper.LoadTrayIcon();
        // Disposes a previous tray icon if InitTray is ever called again, so two icons never stay
        // in the tray.
        _tray?.Dispose();
        _tray = new TaskbarIcon
        {
            ToolTipText = "DoShot — " + _settings.CaptureHotkey + " 截图",
            Icon = trayIcon,
            Visibility = Visibility.Visible
        };
        // Double-click starts a region capture; right-click toggles the custom menu window.
        _tray.TrayMouseDoubleClick += (_, _) => StartCapture();
        _tray.TrayRightMouseUp += (_, _) => ShowTrayMenu();
    }

    /// <summary>设置关闭后刷新托盘提示文字。</summary>
    private void InitTrayRefresh()
    {
        if (_tray != null)
            _tray.ToolTipText = "DoShot — " + _settings.CaptureHotkey + " 截图";
    }

    private void ShowTrayMenu()
    {
        // A right-click while the menu is open closes it instead of opening a second one.
        if (_trayMenu != null)
        {
            try { _trayMenu.Close(); } catch { }
            _trayMenu = null;
            return;
        }

        _trayMenu = new TrayMenuWindow(
            () => _hotkeys?.IsPaused ?? false,
            OpenHistory,
            paused =>
            {
                // The pause toggle only sets IsPaused on the hotkey service; nothing is
                // unregistered.
                if (_hotkeys != null) _hotkeys.IsPaused = paused;
            },
            () => OpenSettings(),
            () => OpenSettings("account"),
            ExitApp,
            () => Views.TaskTodoWindow.ShowOrRefresh(),
            AppLog.OpenLogFolder,
            onAlarms: OpenAlarms,
            onNewNote: CreateStickyNote,
            onShowNotes: ShowAllStickyNotes,
            onCloseNotes: CloseAllStickyNotes,
            onArchivedNotes: ShowArchivedStickyNotes);
        _trayMenu.Closed += (_, _) => _trayMenu = null;
        _trayMenu.ShowNearTray();
    }

    private void OpenAlarms()
    {
        if (_alarms == null) return;
        AlarmManagerWindow.ShowOrActivate(_alarms);
    }

    private static void CreateStickyNote()
    {
        StickyNoteManager.Instance.CreateNew();
    }

    private static void ShowAllStickyNotes()
    {
        StickyNoteManager.Instance.ShowAllActive();
    }

    private static void CloseAllStickyNotes()
    {
        StickyNoteManager.Instance.CloseAllVisible();
    }

    private static void ShowArchivedStickyNotes()
    {
        ArchivedNotesWindow.ShowOrActivate(null);
    }

    private void OpenSettings(string? initialNav = null)
    {
        var win = new SettingsWindow(_settings, initialNav);
        // Only an accepted dialog reloads anything. The recording manager is disposed and rebuilt
        // because it was built with the previous settings object.
        if (win.ShowDialog() == true)
        {
            _settings = SettingsStore.Load();
            _recording?.Dispose();
            _recording = new RecordingManager(_settings, _history!, msg =>
            {
                _tray?.ShowBalloonTip("DoShot", msg, BalloonIcon.Info);
            });
            WireHotkeys();
            InitTrayRefresh();
        }
    }

    private static void ApplyDefaultWindowIcon()
    {
        var icon = AppIconHelper.LoadWindowIcon();
        if (icon == null) return;
        // A class handler on Loaded for every Window gives the default icon to any window that has
        // none of its own; if no icon loads, nothing is registered.
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is Window w && w.Icon == null)
                    w.Icon = icon;
            }));
    }

    private void StartCapture() => OpenOverlay(null);

    private void StartFullscreenCapture()
    {
        var primary = WindowHitTest.GetPrimaryScreenBounds();
        var virtualBounds = ScreenCaptureService.VirtualScreenBounds;
        // The frozen bitmap spans the virtual screen, so primary-screen bounds are shifted to be
        // relative to its top-left. Example: a primary screen at (0,0) 1920x1080 with another
        // monitor at x = -1280 gives virtual left -1280, so the selection starts at x = 1280.
        var region = new Rect(primary.Left - virtualBounds.Left, primary.Top - virtualBounds.Top, primary.Width, primary.Height);
        OpenOverlay(region);
    }

    private void OpenOverlay(Rect? initialSelection)
    {
        if (_overlay != null || _overlayOpening)
        {
            AppLog.Warn("Capture ignored: overlay already open/opening");
            return;
        }

        _overlayOpening = true;
        // Fire-and-forget: OpenOverlayAsync catches its own exceptions and clears the guard fields
        // on failure.
        _ = OpenOverlayAsync(initialSelection);
    }

    private async Task OpenOverlayAsync(Rect? initialSelection)
    {
        Bitmap? freeze = null;
        var sw = Stopwatch.StartNew();
        try
        {
            AppLog.Info(initialSelection.HasValue ? "Capture: fullscreen mode start" : "Capture: region mode start");
            // The capture runs on the thread pool; the await resumes on the UI thread, where the
            // overlay is created.
            freeze = await Task.Run(ScreenCaptureService.CaptureVirtualScreen);
            AppLog.Info($"Capture: bitmap {freeze.Width}x{freeze.Height} in {sw.ElapsedMilliseconds}ms");
            System.Windows.Media.Imaging.BitmapSource display;
            try
            {
                var bmp = freeze!;
                display = await Task.Run(() => BitmapSourceHelper.ToDisplayBitmapSource(bmp, 12000000));
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Capture: ToDisplayBitmapSource");
                // If conversion fails on a background thread, it is retried once on the UI thread
                // with the same arguments; a second failure goes to the outer catch.
                display = BitmapSourceHelper.ToDisplayBitmapSource(freeze!, 12000000);
            }
            AppLog.Info($"Capture: display ready in {sw.ElapsedMilliseconds}ms");
            _overlay = new OverlayWindow(freeze, _settings, _history!, initialSelection, display);
            // Ownership passes to the overlay here. Nulling freeze keeps the outer catch from
            // disposing a bitmap the overlay now uses, and the Closed handler disposes it instead.
            var owned = freeze;
            freeze = null;
            _overlay.Closed += (_, _) =>
            {
                owned.Dispose();
                _overlay = null;
                // Both guard fields are reset only when the overlay closes, so the next capture
                // request is accepted only after that.
                _overlayOpening = false;
                AppLog.Info("Capture: overlay closed");
            };
            _overlay.Show();
            _overlay.Activate();
            AppLog.Info($"Capture: overlay shown in {sw.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            // On failure before the handoff the bitmap is still owned here and is disposed. The
            // guards are reset so a later capture can start.
            freeze?.Dispose();
            _overlay = null;
            _overlayOpening = false;
            AppLog.Error(ex, "Capture: OpenOverlay failed");
            MessageBox.Show("截图失败：" + ex.Message, "DoShot", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void StartRegionRecord() => _recording?.StartRegionRecord();
    private void StartFullscreenRecord() => _recording?.StartFullscreenRecord();
    private void StopRecord() => _recording?.StopRecording();

    private void OpenHistory()
    {
        if (_history == null) return;
        // Only one history window exists; a repeat request brings the open one to front.
        if (_historyWindow != null)
        {
            _historyWindow.Activate();
            return;
        }

        _historyWindow = new HistoryWindow(_history, _settings,
            bmp => PinManager.Show(bmp),
            initialNav =>
            {
                // The settings callback closes the history window, shows settings modally, then
                // re-registers hotkeys from the current _settings object.
                _historyWindow?.Close();
                new SettingsWindow(_settings, initialNav).ShowDialog();
                WireHotkeys();
            });
        _historyWindow.Closed += (_, _) => _historyWindow = null;
        _historyWindow.Show();
    }

    private async Task RefreshAuthProfileOnStartupAsync()
    {
        try { await CloudServices.Auth.RefreshProfileAsync(); }
        catch { }
    }

    private void PinFromClipboard()
    {
        if (_clipboardHistory == null) return;
        AppLog.Info("Pin: from clipboard");
        // The current clipboard image is first pulled into the clipboard history, so the checks
        // below include it.
        _clipboardHistory.CaptureFromClipboard();
        if (!_clipboardHistory.ContainsAny())
        {
            _tray?.ShowBalloonTip("DoShot", "剪贴板中没有图片。", BalloonIcon.Warning);
            return;
        }
        // The predicate lets the history skip images PinManager reports as already pinned; null
        // means every stored image is pinned.
        var bmp = _clipboardHistory.TakeNextUnpinned(PinManager.IsPinned);
        if (bmp == null)
        {
            _tray?.ShowBalloonTip("DoShot", "最近 10 张剪贴板图片都已贴出。", BalloonIcon.Info);
            return;
        }
        // The hash of the chosen bitmap is passed along with it so PinManager can match it against
        // other pins.
        var key = ClipboardImageHistory.ComputeHash(bmp);
        PinManager.Show(bmp, contentHash: key);
    }

    private void ExitApp()
    {
        AppLog.Info("ExitApp requested");
        // Explicit teardown before Shutdown; OnExit then runs and disposes several of the same
        // objects again.
        PinManager.CloseAll();
        StickyNoteManager.Instance.CloseAllVisible();
        _alarms?.Dispose();
        _recording?.Dispose();
        _clipboardHistory?.Dispose();
        _hotkeys?.Dispose();
        _tray?.Dispose();
        _overlay?.Close();
        _historyWindow?.Close();
        _history?.Dispose();
        _host?.Close();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // OnExit also runs after the second-instance early exit, when most fields are still null;
        // the null-conditional calls skip those.
        AppLog.Info($"OnExit code={e.ApplicationExitCode}");
        PinManager.CloseAll();
        _alarms?.Dispose();
        _recording?.Dispose();
        _clipboardHistory?.Dispose();
        _hotkeys?.Dispose();
        _tray?.Dispose();
        _history?.Dispose();
        base.OnExit(e);
    }
}
