using System;
using System.Drawing;
using System.Threading.Tasks;
using DoShot.Core.Capture;

namespace DoShot.App.Services;

/// <summary>Puts an image on the clipboard; call on the UI (STA) thread.</summary>
public static class ClipboardCopy
{
    /// <summary>
    /// Copies through ScreenCaptureService.CopyToClipboard, which takes its own copy of the image
    /// before returning, so the caller may dispose it as soon as the task is done. Failures (e.g.
    /// a busy clipboard, after about 1.5 s of retries) come back in the task with a readable message.
    /// </summary>
    public static Task CopyImageAsync(Bitmap image)
    {
        try
        {
            ScreenCaptureService.CopyToClipboard(image);
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }
}
