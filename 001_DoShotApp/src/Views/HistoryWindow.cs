/*
 * Lists capture and recording history in a card window and lets the user act on each entry. Each
 * activation calls Refresh, which reads items from the HistoryStore under the current filter.
 * Refresh builds a key from the filter, ids and paths, and rebuilds the filter buttons and rows
 * only when that key differs from the last one shown. BuildRow wires each row's thumbnail and icon
 * buttons to OpenFile, OpenFolder, Pin, rename and Delete. Actions that change the store then call
 * Refresh. Pinning and opening settings are handed to callbacks supplied by the caller.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DoShot.App.Services;
using DoShot.Core.History;
using DoShot.Core.Settings;
using static DoShot.App.Views.CardWindowKit;

namespace DoShot.App.Views;

/// <summary>
/// 截图与录屏历史：最新在前，可按图片/视频筛选；打开文件或所在文件夹、贴图、重命名、删除、清空。
/// App keeps one instance and opens it from the tray's 打开历史.
/// </summary>
public sealed class HistoryWindow : Window
{
    /// <summary>
    /// Every read, rename, delete and clear of history goes through this store.
    /// </summary>
    private readonly HistoryStore _history;
    /// <summary>
    /// Read for the subtitle, which is set once in the constructor, and for the list limit on every
    /// Refresh.
    /// </summary>
    private readonly UserSettings _settings;
    /// <summary>
    /// Called only from Pin, with a new bitmap on each call.
    /// </summary>
    private readonly Action<System.Drawing.Bitmap> _onPin;
    /// <summary>
    /// Receives the name of the settings section to open; the gear button passes "history".
    /// </summary>
    private readonly Action<string?> _onOpenSettings;
    private readonly StackPanel _listPanel = new();
    private readonly TextBlock _statusText;
    private readonly StackPanel _filterBar = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Null lists all media types. This value also decides what ClearAll removes and the wording of
    /// its confirmation.
    /// </summary>
    private HistoryMediaType? _filter;
    /// <summary>
    /// Key of the list last rendered. It is null until the first Refresh, so the first call always
    /// builds rows.
    /// </summary>
    private string? _shownKey;
    /// <summary>
    /// Checked first in Refresh and set once the window has closed.
    /// </summary>
    private bool _closed;

    public HistoryWindow(HistoryStore history, UserSettings settings, Action<System.Drawing.Bitmap> onPin, Action<string?> onOpenSettings)
    {
        _history = history;
        _settings = settings;
        _onPin = onPin;
        _onOpenSettings = onOpenSettings;
        Width = 640;
        Height = 620;
        MinWidth = 480;
        MinHeight = 360;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        // The card drags the window from anywhere but buttons, inputs and rows (a press on a row
        // must not start DragMove, which would swallow the click that opens the file).
        var root = Card(this, "历史记录", out var subtitle);
        // Card sets Title to the card heading, so this line gives the window a different title
        // from the one shown inside the card.
        Title = "DoShot 历史";
        // For example, HistoryDays 30 and HistoryMaxItems 500 produce 保留最近 30 天、最多 500 条.
        subtitle.Text = $"保留最近 {_settings.HistoryDays} 天、最多 {_settings.HistoryMaxItems} 条";
        // A single Private Use character makes Btn draw a 28 px square button in Segoe MDL2
        // Assets.
        var toSettings = Btn("\uE713", fg: Muted);
        toSettings.ToolTip = "历史保留设置";
        // App closes this window before opening the settings dialog, so nothing here runs after the call.
        toSettings.Click += (_, _) => _onOpenSettings("history");
        DockPanel.SetDock(toSettings, Dock.Right);
        ((DockPanel)root.Children[0]).Children.Insert(1, toSettings);

        var tools = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var clear = Btn("清空", fg: Danger);
        clear.Click += (_, _) => ClearAll();
        DockPanel.SetDock(clear, Dock.Right);
        tools.Children.Add(clear);
        // Added last, so it fills the space left of 清空. Its buttons are created in Refresh, not
        // here.
        tools.Children.Add(_filterBar);
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);

        _statusText = new TextBlock { FontSize = 11, FontFamily = Font, Foreground = Muted, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_statusText, Dock.Top);
        root.Children.Add(_statusText);

        // This is root's last child, so it takes the remaining height of the card and scrolls only
        // vertically.
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _listPanel
        });

        // Rebuilt on each activation so captures taken while the window was open show up.
        // ExitApp disposes the store right after closing this window, so nothing reads it once closed.
        Activated += (_, _) => Refresh();
        Closed += (_, _) => _closed = true;
    }

    private void Refresh()
    {
        if (_closed) return;
        IReadOnlyList<HistoryItem> items;
        try
        {
            // Asks for at least 100 items even when HistoryMaxItems is lower. A setting of 20
            // still lists up to 100, while a larger setting such as 500 passes through unchanged.
            items = _history.List(Math.Max(100, _settings.HistoryMaxItems), _filter);
        }
        catch (Exception ex)
        {
            // On failure the old rows, the filter bar and _shownKey stay as they were, so the next
            // activation tries again.
            AppLog.Error(ex, "History: list");
            _statusText.Text = "读取历史失败：" + ex.Message;
            return;
        }

        // Rows are rebuilt only when the list changed, so the click that activates the window is not
        // lost on a button that a rebuild would replace.
        var key = _filter + "|" + string.Join("|", items.Select(i => i.Id + ":" + i.FilePath));
        // For example, no filter with items 3 and 5 gives "|3:<path>|5:<path>". A renamed path, a
        // deleted item or a changed filter all produce a different key.
        if (key == _shownKey) return;
        _shownKey = key;

        _filterBar.Children.Clear();
        // The filter buttons are rebuilt here too, so the primary style follows _filter and the
        // other buttons get Muted ink.
        foreach (var (label, type) in new (string, HistoryMediaType?)[] { ("全部", null), ("图片", HistoryMediaType.Image), ("视频", HistoryMediaType.Video) })
        {
            var on = _filter == type;
            var b = Btn(label, on, on ? null : Muted);
            b.Margin = new Thickness(0, 0, 6, 0);
            // Each handler captures its own tuple's type. Clicking 图片 sets the Image filter, and
            // the changed filter part of the key forces a rebuild.
            b.Click += (_, _) =>
            {
                _filter = type;
                Refresh();
            };
            _filterBar.Children.Add(b);
        }

        _listPanel.Children.Clear();
        _statusText.Text = items.Count == 0 ? "暂无记录" : $"共 {items.Count} 条";
        foreach (var item in items)
            _listPanel.Children.Add(BuildRow(item));
    }

    /// <summary>
    /// DockPanel order matters here: the thumbnail docks left and the actions dock right, so info,
    /// added last, fills the middle.
    /// </summary>
    private UIElement BuildRow(HistoryItem item)
    {
        var row = new Border
        {
            Tag = "row",
            Background = RowBg,
            BorderBrush = RowLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var dock = new DockPanel();
        row.Child = dock;

        // Fixed 112×68 box. UniformToFill together with ClipToBounds crops a thumbnail of another
        // aspect ratio instead of letterboxing it.
        var thumb = new Border
        {
            Tag = "row",
            Width = 112,
            Height = 68,
            CornerRadius = new CornerRadius(6),
            Background = Rgb(230, 233, 238),
            Margin = new Thickness(0, 0, 10, 0),
            ClipToBounds = true,
            Cursor = Cursors.Hand,
            ToolTip = "打开文件"
        };
        var image = LoadThumb(item.ThumbPath);
        thumb.Child = image != null
            ? new Image { Source = image, Stretch = Stretch.UniformToFill }
            : new TextBlock
            {
                // Placeholder for a missing thumbnail (video previews are not always written).
                Text = item.IsVideo ? "\uE714" : "\uE91B",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 22,
                Foreground = Muted,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        // Opening happens on release, and marking the event handled stops the release from going
        // further up the tree.
        thumb.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            OpenFile(item.FilePath);
        };
        DockPanel.SetDock(thumb, Dock.Left);
        dock.Children.Add(thumb);

        // Added before info so that info, as the last child, fills what the thumbnail and the
        // buttons leave.
        var actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 200, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Right);
        dock.Children.Add(actions);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock
        {
            Text = Path.GetFileName(item.FilePath),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            FontFamily = Font,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = TitleInk,
            ToolTip = item.FilePath
        };
        // Hidden until the rename action swaps its visibility with the name label.
        var renameBox = new TextBox { FontSize = 13, FontFamily = Font, Visibility = Visibility.Collapsed };
        info.Children.Add(name);
        info.Children.Add(renameBox);
        // Shows width×height, the creation time to the minute and the source label. Videos with a
        // non-empty DurationLabel get the duration appended.
        var meta = $"{item.Width}×{item.Height}  ·  {item.CreatedAt:yyyy-MM-dd HH:mm}  ·  {SourceLabel(item.Source)}";
        if (item.IsVideo && item.DurationLabel.Length > 0) meta += "  ·  " + item.DurationLabel;
        info.Children.Add(new TextBlock { Text = meta, FontSize = 11, FontFamily = Font, Margin = new Thickness(0, 4, 0, 0), Foreground = Muted });
        // Checked only when the row is built. Rows are rebuilt only when the list key changes, so
        // a file removed later is flagged only after the next rebuild.
        if (!File.Exists(item.FilePath))
            info.Children.Add(new TextBlock { Text = "文件不存在或已被移动", FontSize = 11, FontFamily = Font, Foreground = Danger });
        dock.Children.Add(info);

        // Pin is offered only for images, because Pin decodes the file as a System.Drawing.Bitmap.
        if (!item.IsVideo)
            actions.Children.Add(ActionBtn("\uE718", "贴图", () => Pin(item)));
        actions.Children.Add(ActionBtn("\uE8E5", "打开", () => OpenFile(item.FilePath)));
        actions.Children.Add(ActionBtn("\uE838", "打开所在文件夹", () => OpenFolder(item.FilePath)));
        actions.Children.Add(ActionBtn("\uE8AC", "重命名", () =>
        {
            renameBox.Text = Path.GetFileNameWithoutExtension(item.FilePath);
            name.Visibility = Visibility.Collapsed;
            renameBox.Visibility = Visibility.Visible;
            renameBox.Focus();
            renameBox.SelectAll();
        }));
        actions.Children.Add(ActionBtn("\uE74D", "删除", () => Delete(item)));

        // Escape cancels and Enter commits. Any other key returns before e.Handled, so the TextBox
        // still receives it. On success the changed path alters the key and Refresh rebuilds; on
        // failure the box stays open for another try.
        renameBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                renameBox.Visibility = Visibility.Collapsed;
                name.Visibility = Visibility.Visible;
            }
            else if (e.Key == Key.Enter)
            {
                // TryRename keeps the original extension and reports a locked or clashing file in error.
                if (_history.TryRename(item.Id, renameBox.Text, out var error))
                    Refresh();
                else
                    WindowFrontHelper.ShowMessage(this, "重命名失败：" + error, "DoShot", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else return;
            e.Handled = true;
        };
        // Leaving the box by any means hides it again and renames nothing; only Enter commits.
        renameBox.LostKeyboardFocus += (_, _) =>
        {
            renameBox.Visibility = Visibility.Collapsed;
            name.Visibility = Visibility.Visible;
        };
        return row;
    }

    /// <summary>
    /// Unknown source codes are shown as they are, and null is shown as empty text.
    /// </summary>
    private static string SourceLabel(string? source) => source switch
    {
        "save" => "保存",
        "copy" => "复制",
        "pin" => "贴图",
        "xiaodo" => "小Do",
        "record" => "录屏",
        _ => source ?? ""
    };

    /// <summary>Decoded into memory, so the thumbnail file is not locked; null when absent or unreadable.</summary>
    private static BitmapImage? LoadThumb(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try { return LoadImage(File.ReadAllBytes(path)); }
        catch { return null; }
    }

    private void Pin(HistoryItem item)
    {
        // Checked before decoding so that a moved file gets a clear message instead of a decoder
        // exception.
        if (!File.Exists(item.FilePath))
        {
            WindowFrontHelper.ShowMessage(this, "文件不存在或已被移动。", "DoShot", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The pin window owns and disposes the bitmap, so it gets an in-memory copy rather
            // than one tied to the file.
            using var fromFile = new System.Drawing.Bitmap(item.FilePath);
            _onPin(new System.Drawing.Bitmap(fromFile));
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "History: pin");
            WindowFrontHelper.ShowMessage(this, "无法贴图：" + ex.Message, "DoShot", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenFile(string path)
    {
        if (!File.Exists(path))
        {
            WindowFrontHelper.ShowMessage(this, "文件不存在或已被移动。", "DoShot", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // UseShellExecute opens the file with its associated program. Failures are only logged,
        // with no message to the user.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Error(ex, "History: open file"); }
    }

    private void OpenFolder(string path)
    {
        try
        {
            // The file is selected in Explorer when it still exists; otherwise its folder opens.
            var dir = Path.GetDirectoryName(path);
            // The path is quoted after /select, so names containing spaces or commas stay one
            // argument.
            if (File.Exists(path))
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            else if (dir != null && Directory.Exists(dir))
                Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
            else
                WindowFrontHelper.ShowMessage(this, "文件夹不存在。", "DoShot", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "History: open folder");
        }
    }

    private void Delete(HistoryItem item)
    {
        if (WindowFrontHelper.ShowMessage(this, "确定删除这条记录及其文件吗？此操作不可恢复。", "DoShot", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Runs only after Yes. Refresh then drops the row because its id is no longer in the key.
        _history.Delete(item.Id);
        Refresh();
    }

    private void ClearAll()
    {
        // Chooses the confirmation wording from the same filter that is passed to ClearAll below.
        var what = _filter switch { HistoryMediaType.Image => "全部图片记录", HistoryMediaType.Video => "全部视频记录", _ => "全部历史记录" };
        if (WindowFrontHelper.ShowMessage(this, $"确定清空{what}及其文件吗？此操作不可恢复。", "DoShot", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Passes the current filter, so the store is asked to clear exactly what the confirmation
        // named.
        _history.ClearAll(_filter);
        Refresh();
    }

    /// <summary>
    /// Makes a square, muted glyph button with a tooltip. Its 4 px left margin replaces the 8 px
    /// spacing that Btn sets.
    /// </summary>
    private static Button ActionBtn(string glyph, string tip, Action click)
    {
        var b = Btn(glyph, fg: Muted);
        b.ToolTip = tip;
        b.Margin = new Thickness(4, 2, 0, 2);
        b.Click += (_, _) => click();
        return b;
    }
}
