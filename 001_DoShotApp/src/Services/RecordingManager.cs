/*
 * Runs screen recording of a chosen region or the whole primary screen and stores the result in
 * history. A region start captures the virtual screen off the UI thread and shows a selection
 * overlay on that frozen image. When the overlay closes, a preview frame is cropped from the
 * freeze and BeginRecording is called; fullscreen calls BeginRecording directly. BeginRecording
 * starts a session, shows a border and a control window, and hands off to FinishWhenCompleteAsync.
 * That method waits for the session, saves the file to history and then tears everything down.
 * Both start methods stop the recording instead if one is running.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using DoShot.App.Views;
using DoShot.Core.Capture;
using DoShot.Core.History;
using DoShot.Core.Settings;

namespace DoShot.App.Services;

public sealed class RecordingManager : IDisposable
{
    private readonly UserSettings _settings;
    private readonly HistoryStore _history;
    private readonly Action<string>? _notify;

    private RecordOverlayWindow? _overlay;
    private RecordingControlWindow? _control;
    private RecordingBorderWindow? _border;
    private RecordingSession? _session;
    /// <summary>
    /// The frozen full-screen capture exists only from region start until the overlay closes.
    /// </summary>
    private Bitmap? _freeze;
    /// <summary>
    /// A crop of the selected region, used as the history thumbnail. It is disposed after saving or
    /// during session cleanup.
    /// </summary>
    private Bitmap? _previewFrame;
    /// <summary>
    /// Blocks a second region start while the capture is in progress, since _overlay is still null
    /// during that time.
    /// </summary>
    private bool _startingRegion;

    public RecordingManager(UserSettings settings, HistoryStore history, Action<string>? notify = null)
    {
        _settings = settings;
        _history = history;
        _notify = notify;
    }

    public bool IsRecording => _session?.IsRecording == true;

    public void StartRegionRecord()
    {
        if (IsRecording)
        {
            StopRecording();
            return;
        }

        // A second press during selection, or while the capture is running, does nothing.
        if (_overlay != null || _startingRegion)
        {
            return;
        }

        _startingRegion = true;
        _ = StartRegionRecordAsync();
    }

    private async Task StartRegionRecordAsync()
    {
        var sw = Stopwatch.StartNew();
        try
        {
            AppLog.Info("Record: region capture start");
            _freeze = await Task.Run(ScreenCaptureService.CaptureVirtualScreen);

            System.Windows.Media.ImageSource? display = null;
            try
            {
                var bmp = _freeze;
                // The local copy makes the lambda convert this bitmap, not whatever the field
                // holds later. If conversion fails, it is only logged and the overlay is built
                // with no display image.
                display = await Task.Run(() => BitmapSourceHelper.ToDisplayBitmapSource(bmp, maxPixels: 12_000_000));
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Record: ToDisplayBitmapSource");
            }

            AppLog.Info($"Record: overlay ready in {sw.ElapsedMilliseconds}ms");
            _overlay = new RecordOverlayWindow(_freeze, null, display);
            _overlay.Closed += (_, _) => OnOverlayClosed();
            _overlay.Show();
            _overlay.Activate();
        }
        catch (Exception ex)
        {
            CleanupFreeze();
            AppLog.Error(ex, "Record: StartRegionRecord failed");
            MessageBox.Show("无法启动录屏：" + ex.Message, "DoShot", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Cleared whether the start worked or not, so a failed start does not block the next
            // one.
            _startingRegion = false;
        }
    }

    public void StartFullscreenRecord()
    {
        if (IsRecording)
        {
            StopRecording();
            return;
        }

        var region = WindowHitTest.GetPrimaryScreenBounds();
        BeginRecording(region);
    }

    private void OnOverlayClosed()
    {
        // The field is cleared first, so a new region start is possible straight away.
        var overlay = _overlay;
        _overlay = null;

        if (overlay?.SelectedRegion is null)
        {
            CleanupFreeze();
            return;
        }

        var regionVirtual = overlay.GetVirtualRegion();
        // A selection under 8 px on either side, such as a 5×300 drag, cancels the recording.
        if (regionVirtual.Width < 8 || regionVirtual.Height < 8)
        {
            CleanupFreeze();
            return;
        }

        try
        {
            // A failed crop only loses the thumbnail; the recording still starts.
            _previewFrame = ScreenCaptureService.Crop(_freeze!, regionVirtual);
        }
        catch
        {
            _previewFrame = null;
        }

        CleanupFreeze();
        BeginRecording(regionVirtual);
    }

    private void BeginRecording(Rectangle regionVirtual)
    {
        try
        {
            AppLog.Info($"Record: begin {regionVirtual.Width}x{regionVirtual.Height}");
            // If Start or any window throws, the catch undoes whatever was created so far.
            _session = ScreenRecordingService.Start(regionVirtual, _settings);

            _border = new RecordingBorderWindow(regionVirtual);
            _border.Show();

            _control = new RecordingControlWindow(StopRecording, _settings.StopRecordHotkey, regionVirtual);
            _control.Closed += (_, _) => _control = null;
            _control.Show();

            // Not awaited; the save or failure message and the cleanup are all handled inside that
            // method.
            _ = FinishWhenCompleteAsync();
            _notify?.Invoke("录屏已开始");
        }
        catch (Exception ex)
        {
            _session?.Dispose();
            _session = null;
            _border?.Close();
            _border = null;
            _control?.Close();
            _control = null;
            _previewFrame?.Dispose();
            _previewFrame = null;
            AppLog.Error(ex, "Record: BeginRecording failed");
            MessageBox.Show("录屏失败：" + ex.Message, "DoShot", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task FinishWhenCompleteAsync()
    {
        // Captures the session now, so the completion awaited is this recording's own.
        var session = _session;
        if (session is null)
        {
            return;
        }

        try
        {
            var result = await session.CompletionTask;
            PersistRecording(result);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Record: save failed");
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                // The error box is shown through the dispatcher, which owns the UI.
                await dispatcher.InvokeAsync(() =>
                    MessageBox.Show("录屏保存失败：" + ex.Message, "DoShot", MessageBoxButton.OK, MessageBoxImage.Error));
            }
        }
        finally
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                // Cleanup closes windows, so it runs on the dispatcher when one exists.
                await dispatcher.InvokeAsync(CleanupSession);
            }
            else
            {
                CleanupSession();
            }
        }
    }

    public void StopRecording()
    {
        AppLog.Info("Record: stop requested");
        // Only signals the session to stop. Saving follows when CompletionTask completes.
        _session?.Stop();
    }

    private void PersistRecording(RecordingResult result)
    {
        // When the file is missing, the preview stays in place for CleanupSession to dispose.
        if (!File.Exists(result.FilePath))
        {
            MessageBox.Show("录屏文件未生成。", "DoShot", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The thumbnail is handed to history and then disposed. After that, the history is trimmed
        // to the configured days and item count.
        _history?.AddVideo(result.FilePath, _previewFrame, "record", (long)result.Duration.TotalMilliseconds);
        _history?.Cleanup(_settings.HistoryDays, _settings.HistoryMaxItems);
        _previewFrame?.Dispose();
        _previewFrame = null;
        AppLog.Info("Record: saved " + Path.GetFileName(result.FilePath));
        _notify?.Invoke("录屏已保存：" + Path.GetFileName(result.FilePath));
    }

    private void CleanupSession()
    {
        _border?.Close();
        _border = null;
        _control?.Close();
        _control = null;
        _session?.Dispose();
        _session = null;
        // A recording that saved nothing or failed leaves its preview here; it must not reach the
        // next recording.
        _previewFrame?.Dispose();
        _previewFrame = null;
    }

    private void CleanupFreeze()
    {
        _freeze?.Dispose();
        _freeze = null;
    }

    public void Dispose()
    {
        try
        {
            // An error while stopping is ignored, so the cleanup below always runs.
            _session?.Stop();
        }
        catch
        {
        }

        CleanupSession();
        CleanupFreeze();
        _previewFrame?.Dispose();
        _previewFrame = null;
        _overlay?.Close();
        _overlay = null;
    }
}
