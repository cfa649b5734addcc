/*
 * Imports the Win32 DestroyIcon function from user32, which frees an icon handle.
 */
using System.Runtime.InteropServices;

namespace DoShot.App.Services;

internal static class NativeMethods
{
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    internal static extern bool DestroyIcon(IntPtr handle);
}
