/*
 * Keeps the in-memory list of sticky notes, loaded from the store when the singleton is first
 * used, and a map from note id to open window. Every change to the list is made under _gate and
 * followed by saving the whole list, while window handling runs outside the lock. Notes move
 * between Active and Archived through MarkArchived, RestoreActive and Upsert, and Delete removes
 * them completely. Windows are created by ShowWindow and leave the map when closed, archived,
 * deleted or hidden.
 */
using System.IO;
using System.Linq;
using DoShot.Core.Capture;
using DoShot.Core.Settings;
using DoShot.App.Views;

namespace DoShot.App.Services;

public sealed class StickyNoteManager
{
    private static StickyNoteManager? _instance;

    /// <summary>
    /// Created on first access; the constructor loads the saved notes.
    /// </summary>
    public static StickyNoteManager Instance => _instance ??= new StickyNoteManager();

    private readonly List<StickyNoteItem> _items = new();
    private readonly Dictionary<string, StickyNoteWindow> _windows = new();
    private readonly object _gate = new();

    private StickyNoteManager()
    {
        lock (_gate)
            _items.AddRange(StickyNoteStore.Load());
    }

    /// <summary>关闭便笺的显示偏好：ask（弹窗）/ archive / close。</summary>
    public string CloseActionPreference
    {
        get
        {
            // A missing value or any error loading settings yields "ask".
            try { return SettingsStore.Load().NoteCloseAction ?? "ask"; }
            catch { return "ask"; }
        }
        set
        {
            // Reads, changes and writes back the whole settings object; a failure is only logged.
            try
            {
                var s = SettingsStore.Load();
                s.NoteCloseAction = value;
                SettingsStore.Save(s);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Save NoteCloseAction: " + ex.Message);
            }
        }
    }

    public void CreateNew()
    {
        var item = new StickyNoteItem
        {
            Text = "",
            State = StickyNoteState.Active,
            Width = 280,
            Height = 240,
            CreatedAtLocal = DateTime.Now,
            UpdatedAtLocal = DateTime.Now
        };
        var wa = System.Windows.SystemParameters.WorkArea;
        // Each open window shifts the new note by 28 units, so with two windows open it appears at
        // +156,+156 from the work area.
        var offset = _windows.Count * 28;
        item.Left = wa.Left + 100 + offset;
        item.Top = wa.Top + 100 + offset;
        // The note is saved before its window is shown.
        lock (_gate)
        {
            _items.Add(item);
            PersistUnlocked();
        }

        ShowWindow(item, activate: true);
        AppLog.Info($"StickyNote created id={item.Id}");
    }

    public void ShowAllActive()
    {
        List<StickyNoteItem> active;
        lock (_gate)
            active = _items.Where(x => x.State == StickyNoteState.Active).ToList();

        // When no active notes exist, a fresh empty note is created instead.
        if (active.Count == 0)
        {
            CreateNew();
            return;
        }

        foreach (var item in active)
            ShowWindow(item, activate: false);

        // The last active note is activated after all windows are shown.
        var last = active[^1];
        if (_windows.TryGetValue(last.Id, out var win))
            win.Activate();
    }

    public void CloseAllVisible()
    {
        // A snapshot is needed because closing windows remove themselves from _windows through
        // their Closed handler.
        foreach (var win in _windows.Values.ToArray())
            win.RequestCloseFromManager(quiet: true);
    }

    public void Upsert(StickyNoteItem item)
    {
        lock (_gate)
        {
            var idx = _items.FindIndex(x => x.Id == item.Id);
            if (idx >= 0)
            {
                var old = _items[idx];
                // The stored creation time is kept when the incoming one is default or earlier
                // than year 2000.
                if (item.CreatedAtLocal == default || item.CreatedAtLocal.Year < 2000)
                    item.CreatedAtLocal = old.CreatedAtLocal;
                // An archived note without a time takes the old one or now, and an active note has
                // its archive time cleared.
                if (item.State == StickyNoteState.Archived && item.ArchivedAtLocal == null)
                    item.ArchivedAtLocal = old.ArchivedAtLocal ?? DateTime.Now;
                if (item.State == StickyNoteState.Active)
                    item.ArchivedAtLocal = null;
            }

            // The incoming object replaces the stored one, and a new id is appended.
            item.UpdatedAtLocal = DateTime.Now;
            if (idx >= 0)
                _items[idx] = item;
            else
                _items.Add(item);
            PersistUnlocked();
        }
    }

    public void MarkArchived(string id)
    {
        lock (_gate)
        {
            var item = _items.FirstOrDefault(x => x.Id == id);
            if (item == null)
                return;
            item.State = StickyNoteState.Archived;
            item.ArchivedAtLocal = DateTime.Now;
            item.UpdatedAtLocal = DateTime.Now;
            PersistUnlocked();
        }

        // The window is only dropped from the map, not closed.
        _windows.Remove(id);
    }

    public void RestoreActive(string id)
    {
        StickyNoteItem? item;
        lock (_gate)
        {
            item = _items.FirstOrDefault(x => x.Id == id);
            if (item == null)
                return;
            item.State = StickyNoteState.Active;
            item.ArchivedAtLocal = null;
            item.UpdatedAtLocal = DateTime.Now;
            PersistUnlocked();
        }

        if (item != null)
            ShowWindow(item, activate: true);
    }

    public IReadOnlyList<StickyNoteItem> ListArchived()
    {
        // Archived notes are returned newest first, falling back to update time, as copies so
        // callers cannot change the stored list.
        lock (_gate)
            return _items
                .Where(x => x.State == StickyNoteState.Archived)
                .OrderByDescending(x => x.ArchivedAtLocal ?? x.UpdatedAtLocal)
                .Select(Clone)
                .ToList();
    }

    public void OpenArchived(string id)
    {
        StickyNoteItem? item;
        // Only archived notes match; the window opens without changing the note's state.
        lock (_gate)
            item = _items.FirstOrDefault(x => x.Id == id && x.State == StickyNoteState.Archived);
        if (item == null)
            return;
        ShowWindow(item, activate: true);
    }

    public void Delete(string id)
    {
        lock (_gate)
        {
            _items.RemoveAll(x => x.Id == id);
            PersistUnlocked();
        }

        // The window is removed from the map before it is force-closed; its Closed handler then
        // finds nothing left to remove.
        if (_windows.TryGetValue(id, out var win))
        {
            _windows.Remove(id);
            win.ForceCloseWithoutPrompt();
        }
    }

    /// <summary>
    /// Only forgets the window, so the next ShowWindow for this id builds a new one.
    /// </summary>
    public void HideWindow(string id)
    {
        _windows.Remove(id);
    }

    private static StickyNoteItem Clone(StickyNoteItem src) => new()
    {
        Id = src.Id,
        Text = src.Text,
        ImagePath = src.ImagePath,
        State = src.State,
        Left = src.Left,
        Top = src.Top,
        Width = src.Width,
        Height = src.Height,
        CreatedAtLocal = src.CreatedAtLocal,
        ArchivedAtLocal = src.ArchivedAtLocal,
        UpdatedAtLocal = src.UpdatedAtLocal
    };

    /// <summary>
    /// Returns null when the clipboard holds no bitmap or any step throws; the bitmap is disposed
    /// after saving.
    /// </summary>
    public string? SaveImageFromClipboard(string noteId)
    {
        try
        {
            using var bmp = ScreenCaptureService.TryGetClipboardBitmap();
            if (bmp == null)
                return null;
            return SaveImage(noteId, bmp);
        }
        catch (Exception ex)
        {
            AppLog.Warn("StickyNote paste image: " + ex.Message);
            return null;
        }
    }

    public string SaveImage(string noteId, System.Drawing.Bitmap bitmap)
    {
        Directory.CreateDirectory(StickyNoteStore.ImagesDir);
        // The millisecond timestamp keeps repeated pastes into one note apart, and the returned
        // path is the relative "images" form rather than the full path written.
        var fileName = $"{noteId}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png";
        var full = Path.Combine(StickyNoteStore.ImagesDir, fileName);
        bitmap.Save(full, System.Drawing.Imaging.ImageFormat.Png);
        return Path.Combine("images", fileName);
    }

    private void ShowWindow(StickyNoteItem item, bool activate)
    {
        // An existing window is restored from minimized and shown again instead of creating a
        // second one.
        if (_windows.TryGetValue(item.Id, out var existing))
        {
            if (existing.WindowState == System.Windows.WindowState.Minimized)
                existing.WindowState = System.Windows.WindowState.Normal;
            existing.Show();
            if (activate)
                existing.Activate();
            return;
        }

        var win = new StickyNoteWindow(item, this);
        _windows[item.Id] = win;
        // Keeps the map in step when the user closes the window.
        win.Closed += (_, _) => _windows.Remove(item.Id);
        win.Show();
        if (activate)
            win.Activate();
    }

    /// <summary>
    /// Writes the whole list; callers hold _gate.
    /// </summary>
    private void PersistUnlocked() => StickyNoteStore.Save(_items);
}
