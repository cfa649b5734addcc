using System.Runtime.InteropServices;

namespace DoShot.Core.Capture;

public static class DpiHelper
{
    // Process DPI awareness: Per-Monitor V2 keeps capture coordinates aligned with
    // physical pixels on multi-monitor setups with mixed scaling.
    private static readonly IntPtr PerMonitorV2 = new(-4);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    /// <summary>
    /// Tries per-monitor V2 first. A false return or a missing entry point falls back to
    /// SetProcessDPIAware. All failures are swallowed, so the process may stay unaware.
    /// </summary>
    public static void EnsureDpiAware()
    {
        try
        {
            if (SetProcessDpiAwarenessContext(PerMonitorV2))
                return;
        }
        catch
        {
            // Fall through to older API if the context value is unsupported.
        }

        try
        {
            SetProcessDPIAware();
        }
        catch
        {
            // Best-effort on older Windows builds.
        }
    }
}
