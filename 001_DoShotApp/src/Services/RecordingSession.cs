/*
 * Wraps one Recorder together with its output path and recorded region, timing itself from
 * construction. The recorder's callbacks settle CompletionTask through Complete or Fail, and only
 * the first of those calls takes effect. Stop acts only while recording, and Dispose stops the
 * recorder and then releases it.
 */
using System.Drawing;
using ScreenRecorderLib;

namespace DoShot.App.Services;

public sealed class RecordingSession : IDisposable
{
    private readonly Recorder _recorder;
    private readonly TaskCompletionSource<RecordingResult> _completion = new();
    private readonly DateTime _startedAt;

    internal RecordingSession(Recorder recorder, string outputPath, Rectangle region)
    {
        _recorder = recorder;
        OutputPath = outputPath;
        Region = region;
        // Elapsed is counted from when the session object is built, which happens just before
        // Record is called.
        _startedAt = DateTime.Now;
    }

    public string OutputPath { get; }

    public Rectangle Region { get; }

    public bool IsRecording => _recorder.Status == RecorderStatus.Recording;

    public TimeSpan Elapsed => DateTime.Now - _startedAt;

    public Task<RecordingResult> CompletionTask => _completion.Task;

    internal void Complete(RecordingResult result)
    {
        if (!_completion.Task.IsCompleted)
            _completion.TrySetResult(result);
    }

    internal void Fail(string error)
    {
        if (!_completion.Task.IsCompleted)
            _completion.TrySetException(new InvalidOperationException(error));
    }

    public void Stop()
    {
        if (_recorder.Status == RecorderStatus.Recording)
            _recorder.Stop();
    }

    public void Dispose()
    {
        Stop();
        _recorder.Dispose();
    }
}

/// <summary>
/// Delivered through CompletionTask; Width and Height are the even output size.
/// </summary>
public sealed record RecordingResult(
    string FilePath,
    Rectangle Region,
    TimeSpan Duration,
    int Width,
    int Height);
