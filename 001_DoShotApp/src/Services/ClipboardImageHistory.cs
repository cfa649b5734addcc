using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using DoShot.Core.Capture;

namespace DoShot.App.Services;

/// <summary>
/// The last 10 images seen on the clipboard, newest first and keyed by pixel hash, for pinning
/// earlier clipboard images in turn. Listens for clipboard changes on the host window; UI thread only.
/// </summary>
public sealed class ClipboardImageHistory : IDisposable
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private const int Capacity = 10;

    private readonly List<(string Hash, Bitmap Image)> _items = new();
    private HwndSource? _source;
    private IntPtr _hwnd;

    public void Start(Window host)
    {
        _hwnd = new WindowInteropHelper(host).EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);
        if (!AddClipboardFormatListener(_hwnd))
            AppLog.Warn("ClipboardImageHistory: AddClipboardFormatListener failed");
    }

    /// <summary>Adds the image now on the clipboard, if any; one seen before moves to the front.</summary>
    public void CaptureFromClipboard()
    {
        var image = ScreenCaptureService.TryGetClipboardBitmap();
        if (image == null) return;
        var hash = ComputeHash(image);
        var old = _items.FindIndex(i => i.Hash == hash);
        if (old >= 0)
        {
            _items[old].Image.Dispose();
            _items.RemoveAt(old);
        }

        _items.Insert(0, (hash, image));
        while (_items.Count > Capacity)
        {
            _items[^1].Image.Dispose();
            _items.RemoveAt(_items.Count - 1);
        }
    }

    public bool ContainsAny() => _items.Count > 0;

    /// <summary>A copy (owned by the caller) of the newest kept image not pinned yet, or null.</summary>
    public Bitmap? TakeNextUnpinned(Func<string, bool> isPinned)
    {
        foreach (var (hash, image) in _items)
        {
            if (!isPinned(hash)) return new Bitmap(image);
        }
        return null;
    }

    /// <summary>SHA-256 (hex) of the size and the 32bppArgb pixels, so copies, formats and DPI do not change it.</summary>
    public static string ComputeHash(Bitmap image)
    {
        var rect = new Rectangle(0, 0, image.Width, image.Height);
        var data = image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            sha.AppendData(BitConverter.GetBytes(rect.Width));
            sha.AppendData(BitConverter.GetBytes(rect.Height));
            // Row by row, so the stride padding stays out of the hash.
            var row = new byte[rect.Width * 4];
            for (var y = 0; y < rect.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                sha.AppendData(row);
            }
            return Convert.ToHexString(sha.GetHashAndReset());
        }
        finally
        {
            image.UnlockBits(data);
        }
    }

    public void Dispose()
    {
        if (_hwnd != IntPtr.Zero) RemoveClipboardFormatListener(_hwnd);
        _source?.RemoveHook(WndProc);
        _source = null;
        _hwnd = IntPtr.Zero;
        foreach (var item in _items) item.Image.Dispose();
        _items.Clear();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE) CaptureFromClipboard();
        return IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
}
