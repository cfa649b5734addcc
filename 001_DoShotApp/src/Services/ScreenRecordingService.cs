/*
 * Starts a region recording. It builds an .mp4 path under the save directory's Videos folder and
 * resolves the region to a crop on one monitor. It then clamps quality and frame rate from
 * settings, derives the bitrate, configures an H.264 recorder and begins writing. The returned
 * RecordingSession is linked to the recorder's completion and failure events, so callers call Stop
 * and await its CompletionTask.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using DoShot.Core.Capture;
using DoShot.Core.Settings;
using ScreenRecorderLib;

namespace DoShot.App.Services;

/// <summary>
/// 虚拟桌面区域录屏：按区域所在显示器录制 + 裁剪到选区。MP4 / H.264，支持系统音频。
/// </summary>
public static class ScreenRecordingService
{
    public static string BuildVideoPath(UserSettings settings)
    {
        Directory.CreateDirectory(settings.SaveDirectory);
        var dir = Path.Combine(settings.SaveDirectory, "Videos");
        Directory.CreateDirectory(dir);
        // The name is produced for PNG and then every ".png" in it is replaced, ignoring case, to
        // get the video extension.
        var file = ImageExport.BuildFileName(settings.NamingTemplate + "_record", DateTime.Now, ImageSaveFormat.Png)
            .Replace(".png", ".mp4", StringComparison.OrdinalIgnoreCase);
        return Path.Combine(dir, file);
    }

    public static RecordingSession Start(Rectangle regionVirtual, UserSettings settings)
    {
        var outputPath = BuildVideoPath(settings);
        var resolved = RecordingRegionHelper.Resolve(regionVirtual);
        var width = resolved.OutputWidth;
        var height = resolved.OutputHeight;
        // The part actually recorded, which may be smaller and shifted if the region was clipped
        // to one monitor.
        var region = resolved.RecordedVirtual;

        // Out-of-range settings are pulled in, so a 120 fps setting records at 60 and quality 10
        // becomes 30.
        var quality = Math.Clamp(settings.RecordQuality, 30, 100);
        var fps = Math.Clamp(settings.RecordFramerate, 24, 60);
        var bitrate = RecordingRegionHelper.ComputeBitrate(width, height, fps, quality);
        // At this level hardware encoding is turned off and ComputeBitrate has already applied its
        // higher floor and cap.
        var highFidelity = quality >= 95;

        var encoder = new H264VideoEncoder
        {
            BitrateMode = H264BitrateControlMode.UnconstrainedVBR
        };

        var options = new RecorderOptions
        {
            SourceOptions = new SourceOptions
            {
                RecordingSources = new List<RecordingSourceBase> { resolved.Source }
            },
            OutputOptions = new OutputOptions
            {
                RecorderMode = RecorderMode.Video,
                OutputFrameSize = new ScreenSize(width, height),
                Stretch = StretchMode.None
            },
            VideoEncoderOptions = new VideoEncoderOptions
            {
                Encoder = encoder,
                Framerate = fps,
                // 高画质（≥95）时关闭硬件编码
                IsHardwareEncodingEnabled = !highFidelity,
                IsLowLatencyEnabled = false,
                IsThrottlingDisabled = false,
                IsFixedFramerate = true,
                Quality = quality,
                Bitrate = bitrate,
                IsMp4FastStartEnabled = true
            },
            AudioOptions = new AudioOptions
            {
                IsAudioEnabled = settings.RecordSystemAudio
            },
            MouseOptions = new MouseOptions
            {
                IsMousePointerEnabled = true
            }
        };

        var recorder = Recorder.CreateRecorder(options);
        var session = new RecordingSession(recorder, outputPath, region);
        // The handlers are attached before Record starts. The result reports the clipped region
        // and even output size, falls back to the planned path when the event has none, and takes
        // its duration from the session's elapsed time when completion fires.
        recorder.OnRecordingComplete += (_, e) =>
            session.Complete(new RecordingResult(e.FilePath ?? outputPath, region, session.Elapsed, width, height));
        // A failure without a message gets a generic one, and CompletionTask then faults with
        // InvalidOperationException.
        recorder.OnRecordingFailed += (_, e) =>
            session.Fail(e.Error ?? "录屏失败");
        recorder.Record(outputPath);
        return session;
    }
}
