using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace DoShot.App.Services;

/// <summary>
/// Thread-safe file log under %LOCALAPPDATA%\DoShot\logs, one file a day. The file is opened for
/// append with FileShare.ReadWrite, so a second instance can write while the first still runs.
/// Never throws: callers log from catch blocks and worker threads.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DoShot", "logs");

    /// <summary>Hooks the unhandled-exception events of the UI dispatcher, the domain and the task scheduler.</summary>
    public static void Install(System.Windows.Application app)
    {
        app.DispatcherUnhandledException += (_, e) =>
        {
            Error(e.Exception, "Dispatcher");
            // A failing click handler should not end the tray program.
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Error(ex, "AppDomain");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Error(e.Exception, "UnobservedTask");
            e.SetObserved();
        };
        Info("Start " + Environment.ProcessId);
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(Exception ex, string context) => Write("ERROR", context + ": " + ex);

    public static void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + LogDirectory + "\"") { UseShellExecute = true });
        }
        catch { }
    }

    private static void Write(string level, string message)
    {
        try
        {
            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                var path = Path.Combine(LogDirectory, $"doshot-{now:yyyyMMdd}.log");
                using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                var bytes = Encoding.UTF8.GetBytes(line);
                fs.Write(bytes, 0, bytes.Length);
            }
        }
        catch { }
    }
}
