using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using DoShot.App.Views;

namespace DoShot.App.Services;

/// <summary>
/// Owns the alarms: loads %LOCALAPPDATA%\DoShot\alarms.json once and saves it after every change.
/// A 1 s thread-pool timer rings each due item once through AlarmRingWindow; when the ring is
/// stopped the item is rescheduled or switched off by its kind. _items and _ringing are guarded by
/// _gate.
/// </summary>
public sealed class AlarmService : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DoShot", "alarms.json");

    private readonly List<AlarmItem> _items = new();
    /// <summary>
    /// Ids whose ring window is open. They are not rung again until the window is stopped.
    /// </summary>
    private readonly HashSet<string> _ringing = new();
    private readonly object _gate = new();
    private readonly Timer _timer;
    private bool _disposed;

    public AlarmService()
    {
        lock (_gate)
            _items.AddRange(Load());
        _timer = new Timer(_ => OnTick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Copies, so the window's rows stay fixed until its next refresh.
    /// </summary>
    public IReadOnlyList<AlarmItem> Snapshot()
    {
        lock (_gate)
            return _items.Select(x => x.Clone()).ToList();
    }

    /// <summary>
    /// Stores a copy, replacing the item with the same Id or appending an unknown one. The caller
    /// has already set NextFireLocal.
    /// </summary>
    public void Upsert(AlarmItem item)
    {
        lock (_gate)
        {
            var idx = _items.FindIndex(x => x.Id == item.Id);
            if (idx >= 0)
                _items[idx] = item.Clone();
            else
                _items.Add(item.Clone());
            Persist();
        }
    }

    /// <summary>
    /// Enabling an item whose next time is missing or past schedules it again from now.
    /// </summary>
    public void SetEnabled(string id, bool enabled)
    {
        lock (_gate)
        {
            var item = _items.Find(x => x.Id == id);
            if (item is null) return;
            item.Enabled = enabled;
            var now = DateTime.Now;
            if (enabled && (item.NextFireLocal is null || item.NextFireLocal <= now))
                item.NextFireLocal = Upcoming(item, now);
            Persist();
        }
    }

    public void Delete(string id)
    {
        // A ring window already open for it stays until stopped; Stopped then finds no item.
        lock (_gate)
        {
            if (_items.RemoveAll(x => x.Id == id) > 0)
                Persist();
        }
    }

    /// <summary>
    /// Enabled Repeat or Weekly items only: moves past the next ring to the one after it.
    /// </summary>
    public bool SkipNext(string id)
    {
        lock (_gate)
        {
            var item = _items.Find(x => x.Id == id);
            if (item is not { Enabled: true, NextFireLocal: { } next }) return false;
            if (item.Kind == AlarmKind.Repeat)
                item.NextFireLocal = next + item.Interval;
            else if (item.Kind == AlarmKind.Weekly)
                item.NextFireLocal = item.ComputeNextWeeklyFire(next);
            else
                return false;
            Persist();
            return true;
        }
    }

    /// <summary>
    /// Repeat items only: next = now + interval, whatever the start mode.
    /// </summary>
    public bool RestartRepeatFromNow(string id)
    {
        lock (_gate)
        {
            var item = _items.Find(x => x.Id == id);
            if (item?.Kind != AlarmKind.Repeat) return false;
            item.NextFireLocal = DateTime.Now + item.Interval;
            Persist();
            return true;
        }
    }

    /// <summary>
    /// Countdown items only: starts the countdown again from now and switches it back on, since a
    /// finished countdown was switched off.
    /// </summary>
    public bool RestartCountdown(string id)
    {
        lock (_gate)
        {
            var item = _items.Find(x => x.Id == id);
            if (item?.Kind != AlarmKind.Countdown) return false;
            item.NextFireLocal = item.ComputeCountdownFire(DateTime.Now);
            item.Enabled = true;
            Persist();
            return true;
        }
    }

    /// <summary>
    /// Safe to call twice (App's exit path does). Later ticks and stop callbacks do nothing.
    /// </summary>
    public void Dispose()
    {
        bool anyRinging;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            anyRinging = _ringing.Count > 0;
        }
        _timer.Dispose();
        // Ring windows exist only for ids in _ringing.
        if (anyRinging)
            CloseRingWindows();
    }

    private void OnTick()
    {
        // Rung outside the lock.
        foreach (var alarm in TakeDue(DateTime.Now))
            Ring(alarm);
    }

    // The window calls sit in their own methods, so the timer and Dispose load WPF only when a
    // window is really opened or closed. ShowRinging builds the window on the UI dispatcher.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Ring(AlarmItem alarm) => AlarmRingWindow.ShowRinging(alarm, OnStopped);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CloseRingWindows() => AlarmRingWindow.CloseAll();

    /// <summary>
    /// Runs on the UI thread when the user presses 停止 in a ring window.
    /// </summary>
    private void OnStopped(AlarmItem rung)
    {
        if (Stopped(rung, DateTime.Now))
            AlarmManagerWindow.TryRefreshOpenInstance();
    }

    /// <summary>
    /// Enabled items whose time has come and that are not ringing yet; marks them ringing and
    /// returns copies to ring.
    /// </summary>
    internal List<AlarmItem> TakeDue(DateTime now)
    {
        lock (_gate)
        {
            if (_disposed) return new List<AlarmItem>();
            return _items.Where(x => x.Enabled && x.NextFireLocal <= now && _ringing.Add(x.Id)).Select(x => x.Clone()).ToList();
        }
    }

    /// <summary>
    /// After a stop: Once and Countdown switch off; Repeat moves on by whole intervals from the
    /// rung time, keeping its clock alignment; Weekly goes to the next enabled day. An item deleted
    /// or rescheduled by the user while it rang is left as it is. Returns whether anything changed.
    /// </summary>
    internal bool Stopped(AlarmItem rung, DateTime now)
    {
        lock (_gate)
        {
            _ringing.Remove(rung.Id);
            var item = _items.Find(x => x.Id == rung.Id);
            if (_disposed || item is null || item.NextFireLocal != rung.NextFireLocal) return false;
            if (item.Kind is AlarmKind.Once or AlarmKind.Countdown)
            {
                item.Enabled = false;
                item.NextFireLocal = null;
            }
            else
            {
                item.NextFireLocal = Upcoming(item, now);
            }
            Persist();
            return true;
        }
    }

    /// <summary>
    /// The next fire time strictly after now for the item's kind; null for a Once item already past.
    /// </summary>
    private static DateTime? Upcoming(AlarmItem item, DateTime now)
    {
        switch (item.Kind)
        {
            case AlarmKind.Once:
                return item.OnceAtLocal > now ? item.OnceAtLocal : null;
            case AlarmKind.Weekly:
                return item.ComputeNextWeeklyFire(now);
            case AlarmKind.Countdown:
                return item.ComputeCountdownFire(now);
            default:
                if (item.NextFireLocal is not { } next)
                    return item.ComputeRepeatFirstFire(now);
                while (next <= now)
                    next += item.Interval;
                return next;
        }
    }

    private static List<AlarmItem> Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new List<AlarmItem>();
            var list = JsonSerializer.Deserialize<List<AlarmItem>>(File.ReadAllText(FilePath), JsonOptions) ?? new List<AlarmItem>();
            // Repairs entries whose creation time is unset or before 2000.
            foreach (var item in list)
            {
                if (item.CreatedAtLocal == default || item.CreatedAtLocal.Year < 2000)
                    item.CreatedAtLocal = DateTime.Now;
            }
            return list;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"AlarmService.Load: {ex.Message}");
            return new List<AlarmItem>();
        }
    }

    /// <summary>
    /// Overwrites the whole file; called under _gate. Failures are only logged.
    /// </summary>
    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_items, JsonOptions));
        }
        catch (Exception ex)
        {
            AppLog.Warn($"AlarmService.Save: {ex.Message}");
        }
    }
}
