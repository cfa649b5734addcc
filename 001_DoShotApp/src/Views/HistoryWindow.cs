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

namespace DoShot.App.Views;

/// <summary>
/// 截图与录屏历史：最新在前，可按图片/视频筛选；打开文件或所在文件夹、贴图、重命名、删除、清空。
/// App keeps one instance and opens it from the tray's 打开历史.
/// </summary>
public sealed class HistoryWindow : Window
{
    private static readonly FontFamily UiFont = new("Segoe UI, Microsoft YaHei UI");
    private static readonly Color TitleInk = Color.FromRgb(26, 29, 33);
    private static readonly Color Muted = Color.FromRgb(107, 115, 124);
    private static readonly Color Accent = Color.FromRgb(39, 217, 208);
    private static readonly Color AccentInk = Color.FromRgb(5, 59, 56);
    private static readonly Color Chip = Color.FromRgb(244, 246, 248);
    private static readonly Color Danger = Color.FromRgb(226, 75, 75);

    private readonly HistoryStore _history;
    private readonly UserSettings _settings;
    private readonly Action<System.Drawing.Bitmap> _onPin;
    private readonly Action<string?> _onOpenSettings;
    private readonly StackPanel _listPanel = new();
    private readonly TextBlock _statusText;
    private readonly StackPanel _filterBar = new() { Orientation = Orientation.Horizontal };
    private HistoryMediaType? _filter;
    private string? _shownKey;
    private bool _closed;

    public HistoryWindow(HistoryStore history, UserSettings settings, Action<System.Drawing.Bitmap> onPin, Action<string?> onOpenSettings)
    {
        _history = history;
        _settings = settings;
        _onPin = onPin;
        _onOpenSettings = onOpenSettings;
        Title = "DoShot 历史";
        Width = 640;
        Height = 620;
        MinWidth = 480;
        MinHeight = 360;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            BorderBrush = new SolidColorBrush(Color.FromRgb(230, 233, 238)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(8),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 22, ShadowDepth = 0, Opacity = 0.18 }
        };
        var root = new DockPanel { Margin = new Thickness(14) };
        card.Child = root;
        Content = card;

        var header = BuildHeader();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var tools = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var clear = FlatBtn("清空", Chip, Danger);
        clear.Click += (_, _) => ClearAll();
        DockPanel.SetDock(clear, Dock.Right);
        tools.Children.Add(clear);
        tools.Children.Add(_filterBar);
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);

        _statusText = new TextBlock { FontSize = 11, FontFamily = UiFont, Foreground = new SolidColorBrush(Muted), Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_statusText, Dock.Top);
        root.Children.Add(_statusText);

        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _listPanel
        });

        MouseLeftButtonDown += (_, e) =>
        {
            // Buttons, rows and the rename box keep their clicks; anywhere else drags the window.
            if (e.OriginalSource is DependencyObject o &&
                (FindAncestor<Button>(o) is not null || FindAncestor<TextBox>(o) is not null || FindAncestor<Border>(o) is { Tag: "row" }))
            {
                return;
            }

            try { DragMove(); } catch { }
        };

        // Rebuilt on each activation so captures taken while the window was open show up.
        // ExitApp disposes the store right after closing this window, so nothing reads it once closed.
        Activated += (_, _) => Refresh();
        Closed += (_, _) => _closed = true;
    }

    private UIElement BuildHeader()
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titles = new StackPanel();
        titles.Children.Add(new TextBlock { Text = "历史记录", FontSize = 18, FontWeight = FontWeights.SemiBold, FontFamily = UiFont, Foreground = new SolidColorBrush(TitleInk) });
        titles.Children.Add(new TextBlock
        {
            Text = $"保留最近 {_settings.HistoryDays} 天、最多 {_settings.HistoryMaxItems} 条",
            FontSize = 11,
            FontFamily = UiFont,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = new SolidColorBrush(Muted)
        });
        grid.Children.Add(titles);

        var settings = FlatBtn("\uE713", Chip, Muted);
        settings.ToolTip = "历史保留设置";
        settings.Margin = new Thickness(0, 0, 6, 0);
        // App closes this window before opening the settings dialog, so nothing here runs after the call.
        settings.Click += (_, _) => _onOpenSettings("history");
        Grid.SetColumn(settings, 1);
        grid.Children.Add(settings);

        var close = FlatBtn("✕", Chip, Muted);
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 2);
        grid.Children.Add(close);
        return grid;
    }

    private void Refresh()
    {
        if (_closed) return;
        IReadOnlyList<HistoryItem> items;
        try
        {
            items = _history.List(Math.Max(100, _settings.HistoryMaxItems), _filter);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "History: list");
            _statusText.Text = "读取历史失败：" + ex.Message;
            return;
        }

        // Rows are rebuilt only when the list changed, so the click that activates the window is not
        // lost on a button that a rebuild would replace.
        var key = _filter + "|" + string.Join("|", items.Select(i => i.Id + ":" + i.FilePath));
        if (key == _shownKey) return;
        _shownKey = key;

        _filterBar.Children.Clear();
        foreach (var (label, type) in new (string, HistoryMediaType?)[] { ("全部", null), ("图片", HistoryMediaType.Image), ("视频", HistoryMediaType.Video) })
        {
            var on = _filter == type;
            var b = FlatBtn(label, on ? Accent : Chip, on ? AccentInk : Muted);
            b.Margin = new Thickness(0, 0, 6, 0);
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

    private UIElement BuildRow(HistoryItem item)
    {
        var row = new Border
        {
            Tag = "row",
            Background = new SolidColorBrush(Color.FromRgb(247, 248, 250)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(227, 230, 234)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var dock = new DockPanel();
        row.Child = dock;

        var thumb = new Border
        {
            Tag = "row", // no DragMove here: it would swallow the MouseLeftButtonUp that opens the file
            Width = 112,
            Height = 68,
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromRgb(230, 233, 238)),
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
                Foreground = new SolidColorBrush(Muted),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        thumb.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            OpenFile(item.FilePath);
        };
        DockPanel.SetDock(thumb, Dock.Left);
        dock.Children.Add(thumb);

        var actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 200, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Right);
        dock.Children.Add(actions);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock
        {
            Text = Path.GetFileName(item.FilePath),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            FontFamily = UiFont,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = new SolidColorBrush(TitleInk),
            ToolTip = item.FilePath
        };
        var renameBox = new TextBox { FontSize = 13, FontFamily = UiFont, Visibility = Visibility.Collapsed };
        info.Children.Add(name);
        info.Children.Add(renameBox);
        var meta = $"{item.Width}×{item.Height}  ·  {item.CreatedAt:yyyy-MM-dd HH:mm}  ·  {SourceLabel(item.Source)}";
        if (item.IsVideo && item.DurationLabel.Length > 0) meta += "  ·  " + item.DurationLabel;
        info.Children.Add(new TextBlock { Text = meta, FontSize = 11, FontFamily = UiFont, Margin = new Thickness(0, 4, 0, 0), Foreground = new SolidColorBrush(Muted) });
        if (!File.Exists(item.FilePath))
            info.Children.Add(new TextBlock { Text = "文件不存在或已被移动", FontSize = 11, FontFamily = UiFont, Foreground = new SolidColorBrush(Danger) });
        dock.Children.Add(info);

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
        renameBox.LostKeyboardFocus += (_, _) =>
        {
            renameBox.Visibility = Visibility.Collapsed;
            name.Visibility = Visibility.Visible;
        };
        return row;
    }

    private static string SourceLabel(string? source) => source switch
    {
        "save" => "保存",
        "copy" => "复制",
        "pin" => "贴图",
        "xiaodo" => "小Do",
        "record" => "录屏",
        _ => source ?? ""
    };

    /// <summary>Decoded into memory (OnLoad), so the thumbnail file is not locked; null when absent or unreadable.</summary>
    private static BitmapImage? LoadThumb(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = 224;
            bmp.UriSource = new Uri(path);
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    private void Pin(HistoryItem item)
    {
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

        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Error(ex, "History: open file"); }
    }

    private void OpenFolder(string path)
    {
        try
        {
            // The file is selected in Explorer when it still exists; otherwise its folder opens.
            var dir = Path.GetDirectoryName(path);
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
        _history.Delete(item.Id);
        Refresh();
    }

    private void ClearAll()
    {
        var what = _filter switch { HistoryMediaType.Image => "全部图片记录", HistoryMediaType.Video => "全部视频记录", _ => "全部历史记录" };
        if (WindowFrontHelper.ShowMessage(this, $"确定清空{what}及其文件吗？此操作不可恢复。", "DoShot", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        _history.ClearAll(_filter);
        Refresh();
    }

    private static Button ActionBtn(string glyph, string tip, Action click)
    {
        var b = FlatBtn(glyph, Chip, Muted);
        b.ToolTip = tip;
        b.Margin = new Thickness(4, 2, 0, 2);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Flat button with 8 px corners, 28 px high. A single character (a Segoe MDL2 glyph or ✕) gives a
    /// square button; longer text is padded.
    /// </summary>
    private static Button FlatBtn(string text, Color bg, Color fg)
    {
        var single = text.Length == 1;
        var b = new Button
        {
            Content = text,
            Height = 28,
            MinWidth = 28,
            Padding = new Thickness(single ? 0 : 12, 0, single ? 0 : 12, 0),
            Background = new SolidColorBrush(bg),
            Foreground = new SolidColorBrush(fg),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            FontSize = 12,
            FontFamily = text[0] >= '\uE000' && text[0] <= '\uF8FF' ? new FontFamily("Segoe MDL2 Assets") : UiFont
        };
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        b.Template = template;
        return b;
    }
}
