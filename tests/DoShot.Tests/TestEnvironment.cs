using System.Runtime.CompilerServices;

namespace DoShot.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temporary folder before any
/// test touches a store, so no test reads or writes the real %LOCALAPPDATA%\DoShot.
/// </summary>
internal static class TestEnvironment
{
    public static string DataRoot { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        DataRoot = Path.Combine(Path.GetTempPath(), "doshot-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataRoot);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", DataRoot);
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewTempDir()
    {
        var dir = Path.Combine(DataRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
