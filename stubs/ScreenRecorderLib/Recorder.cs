namespace ScreenRecorderLib;

/// <summary>
/// Stand-in for ScreenRecorderLib (not served here): Record only marks the recorder as recording;
/// Stop writes the output file, holding no video, and reports it through OnRecordingComplete, or
/// through OnRecordingFailed when the file cannot be written.
/// </summary>
public sealed class Recorder : IDisposable
{
    private string? _outputPath;

    private Recorder()
    {
    }

    public static Recorder CreateRecorder(RecorderOptions options) => new();

    public RecorderStatus Status { get; private set; } = RecorderStatus.Idle;

    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;

    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    public void Record(string path)
    {
        _outputPath = path;
        Status = RecorderStatus.Recording;
    }

    /// <summary>Like the real recorder, finishes the file and raises the event on a worker thread.</summary>
    public void Stop()
    {
        if (Status != RecorderStatus.Recording)
            return;
        Status = RecorderStatus.Idle;
        var path = _outputPath!;
        Task.Run(() =>
        {
            try
            {
                File.WriteAllBytes(path, Array.Empty<byte>());
            }
            catch (Exception ex)
            {
                OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(ex.Message));
                return;
            }
            OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(path));
        });
    }

    public void Dispose()
    {
    }
}
