using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace DoShot.App.Services;

/// <summary>
/// System-wide hotkeys registered on the host window (RegisterHotKey); the events fire on the UI
/// thread. Strings look like "F1" or "Ctrl+Shift+H"; "" means no hotkey.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    /// <summary>Outcome of a registration; Summary lists each failure on its own line.</summary>
    public sealed record RegistrationResult(IReadOnlyList<string> Failures)
    {
        public bool AllOk => Failures.Count == 0;
        public string Summary => string.Join(Environment.NewLine, Failures);
    }

    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;

    private readonly IntPtr _hwnd;
    private readonly HwndSource? _source;
    private readonly List<int> _registered = new();
    private (string Name, string Text)[] _keys = [];
    private bool _paused;

    public event Action? CaptureRequested;
    public event Action? FullscreenRequested;
    public event Action? PinRequested;
    public event Action? RecordRequested;
    public event Action? StopRecordRequested;
    public event Action? NoteRequested;
    public event Action? ShowNotesRequested;

    public HotkeyService(Window host)
    {
        _hwnd = new WindowInteropHelper(host).EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);
    }

    /// <summary>
    /// Paused releases every key, so other programs get them back; resuming registers the last set
    /// again (failures are only logged then).
    /// </summary>
    public bool IsPaused
    {
        get => _paused;
        set
        {
            if (_paused == value) return;
            _paused = value;
            if (value)
            {
                UnregisterAll();
                return;
            }
            var result = Apply();
            if (!result.AllOk) AppLog.Warn("Hotkeys on resume: " + result.Summary);
        }
    }

    /// <summary>Drops the keys registered before and registers these (nothing while paused).</summary>
    public RegistrationResult RegisterFromSettings(string capture, string fullscreen, string pin, string record,
        string stopRecord, string note, string showNotes)
    {
        _keys =
        [
            ("截图", capture), ("全屏截图", fullscreen), ("贴图", pin), ("录屏", record),
            ("停止录屏", stopRecord), ("新建便签", note), ("显示便签", showNotes),
        ];
        return _paused ? new RegistrationResult([]) : Apply();
    }

    /// <summary>
    /// Parses "F1", "Ctrl+Shift+H" and the like (modifiers Ctrl/Control, Shift, Alt, Win; a single
    /// digit means the main-row key). Blank text is valid and means no hotkey: it gives 0 and 0.
    /// </summary>
    public static bool TryParse(string? text, out uint modifiers, out uint virtualKey)
    {
        modifiers = 0;
        virtualKey = 0;
        if (string.IsNullOrWhiteSpace(text)) return true;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        for (var i = 0; i < parts.Length - 1; i++)
        {
            var flag = ModifierFlag(parts[i]);
            if (flag == 0) return false;
            modifiers |= flag;
        }

        var keyName = parts[^1];
        if (keyName.Length == 0 || ModifierFlag(keyName) != 0) return false;
        try
        {
            // KeyConverter maps single digits to D0-D9 and knows names such as Esc or PgUp.
            if (new KeyConverter().ConvertFromInvariantString(keyName) is not Key key) return false;
            virtualKey = (uint)KeyInterop.VirtualKeyFromKey(key);
        }
        catch (Exception)
        {
            return false;
        }
        return virtualKey != 0;
    }

    public void Dispose()
    {
        UnregisterAll();
        _source?.RemoveHook(WndProc);
    }

    private static uint ModifierFlag(string name) => name.ToLowerInvariant() switch
    {
        "ctrl" or "control" => MOD_CONTROL,
        "shift" => MOD_SHIFT,
        "alt" => MOD_ALT,
        "win" => MOD_WIN,
        _ => 0,
    };

    private RegistrationResult Apply()
    {
        UnregisterAll();
        var failures = new List<string>();
        var taken = new HashSet<(uint, uint)>();
        for (var i = 0; i < _keys.Length; i++)
        {
            var (name, text) = _keys[i];
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (!TryParse(text, out var mods, out var vk))
                failures.Add($"{name} {text}：无法识别");
            else if (!taken.Add((mods, vk)))
                failures.Add($"{name} {text}：与其他快捷键重复");
            else if (!RegisterHotKey(_hwnd, i + 1, mods | MOD_NOREPEAT, vk))
                failures.Add($"{name} {text}：已被其他程序占用");
            else
                _registered.Add(i + 1);
        }
        return new RegistrationResult(failures);
    }

    private void UnregisterAll()
    {
        foreach (var id in _registered) UnregisterHotKey(_hwnd, id);
        _registered.Clear();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_HOTKEY) return IntPtr.Zero;
        // Ids are 1-7 in the order RegisterFromSettings takes the keys.
        var handler = wParam.ToInt32() switch
        {
            1 => CaptureRequested,
            2 => FullscreenRequested,
            3 => PinRequested,
            4 => RecordRequested,
            5 => StopRecordRequested,
            6 => NoteRequested,
            7 => ShowNotesRequested,
            _ => null,
        };
        if (handler == null) return IntPtr.Zero;
        handled = true;
        handler();
        return IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
