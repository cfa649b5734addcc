using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DoShot.App.Services;
using static DoShot.App.Views.CardWindowKit;

namespace DoShot.App.Views;

/// <summary>
/// One sticky note: editable text plus one pasted image (Ctrl+V). Text, position and size are
/// saved through StickyNoteManager.Upsert after a short pause; closing follows the
/// ask / archive / close preference. A note opened from the archive closes without asking and
/// offers 恢复.
/// </summary>
public sealed class StickyNoteWindow : Window
{
    private readonly StickyNoteItem _item;
    private readonly StickyNoteManager _manager;
    private readonly DispatcherTimer _saveTimer;
    private readonly TextBox _text;
    private readonly Image _image;
    /// <summary>The card's line under the title: 已归档, shown for archived notes only.</summary>
    private readonly TextBlock _archivedLine;
    private readonly Button _restore;

    /// <summary>Set once the close has been decided, so OnClosing does not ask again.</summary>
    private bool _closeDecided;

    /// <summary>Set after a delete; from then on nothing is upserted, or the note would come back.</summary>
    private bool _deleted;

    public StickyNoteWindow(StickyNoteItem item, StickyNoteManager manager)
    {
        _item = item;
        _manager = manager;

        Width = item.Width > 0 ? item.Width : 280;
        Height = item.Height > 0 ? item.Height : 240;
        MinWidth = 200;
        MinHeight = 160;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        // The card centres the window; a saved position replaces that.
        var root = Card(this, "便签", out _archivedLine);
        _archivedLine.Text = "已归档";
        if (double.IsFinite(item.Left) && double.IsFinite(item.Top))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = item.Left;
            Top = item.Top;
        }

        // Header: title, then 恢复 (archived notes only), delete and the card's ✕.
        _restore = Btn("恢复", primary: true);
        _restore.ToolTip = "恢复为激活便签";
        _restore.Click += (_, _) =>
        {
            _manager.RestoreActive(_item.Id);
            UpdateStateView();
        };
        var delete = Btn("\uE74D", fg: Danger);
        delete.ToolTip = "删除便签";
        delete.Click += (_, _) => DeleteWithConfirm();
        foreach (var b in new[] { _restore, delete })
        {
            DockPanel.SetDock(b, Dock.Right);
            ((DockPanel)root.Children[0]).Children.Insert(1, b);
        }

        var hint = Text($"Ctrl+V 粘贴图片  ·  创建 {item.CreatedAtLocal:yyyy-MM-dd HH:mm}", 11, Muted);
        hint.Margin = new Thickness(0, 6, 0, 0);
        DockPanel.SetDock(hint, Dock.Bottom);
        root.Children.Add(hint);

        _image = new Image
        {
            Stretch = Stretch.Uniform,
            MaxHeight = 140,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 8),
            Visibility = Visibility.Collapsed
        };
        DockPanel.SetDock(_image, Dock.Top);
        root.Children.Add(_image);

        _text = new TextBox
        {
            Text = item.Text ?? "",
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 13,
            Foreground = TitleInk,
            FontFamily = Font
        };
        root.Children.Add(_text);

        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) => SaveNow();

        // Handlers are attached after the initial values are set, so opening a note saves nothing.
        _text.TextChanged += (_, _) =>
        {
            _item.Text = _text.Text;
            ScheduleSave();
        };
        LocationChanged += (_, _) => ScheduleSave();
        SizeChanged += (_, _) => ScheduleSave();
        PreviewKeyDown += OnPreviewKeyDown;
        Loaded += (_, _) => _text.Focus();

        ShowImage();
        UpdateStateView();
    }

    /// <summary>
    /// Used by CloseAllVisible: saves and closes with no prompt; the note stays active so
    /// ShowAllActive can reopen it.
    /// </summary>
    public void RequestCloseFromManager(bool quiet)
    {
        if (quiet)
        {
            SaveNow();
            _closeDecided = true;
        }

        Close();
    }

    /// <summary>
    /// Called by StickyNoteManager.Delete after the note is gone: closes with no prompt and no Upsert.
    /// </summary>
    public void ForceCloseWithoutPrompt()
    {
        _deleted = true;
        _closeDecided = true;
        _saveTimer.Stop();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || _closeDecided)
            return;

        // A note opened from the archive stays archived and closes without asking.
        if (_item.State == StickyNoteState.Archived)
        {
            SaveNow();
            _closeDecided = true;
            return;
        }

        var action = _manager.CloseActionPreference;
        if (action != "archive" && action != "close")
            action = AskCloseAction();
        if (action == null)
        {
            e.Cancel = true;
            return;
        }

        SaveNow();
        if (action == "archive")
            _manager.MarkArchived(_item.Id);
        else
            _manager.HideWindow(_item.Id);
        _closeDecided = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        _saveTimer.Stop();
        base.OnClosed(e);
    }

    private void ScheduleSave()
    {
        if (_deleted || !IsLoaded)
            return;
        // Restarting the timer on every change saves once, 600 ms after the last edit or move.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void SaveNow()
    {
        _saveTimer.Stop();
        if (_deleted)
            return;
        if (IsLoaded && WindowState == WindowState.Normal)
        {
            _item.Left = Left;
            _item.Top = Top;
            _item.Width = ActualWidth;
            _item.Height = ActualHeight;
        }

        _item.Text = _text.Text;
        _manager.Upsert(_item);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
            return;
        // Without an image on the clipboard the key goes on to the text box, which pastes text.
        var relative = _manager.SaveImageFromClipboard(_item.Id);
        if (relative == null)
            return;
        e.Handled = true;
        _item.ImagePath = relative;
        ShowImage();
        SaveNow();
    }

    private void ShowImage()
    {
        var path = StickyNoteStore.AbsoluteImagePath(_item.ImagePath ?? "");
        if (path.Length == 0 || !File.Exists(path))
        {
            _image.Source = null;
            _image.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            // Read into memory, so the PNG is not kept locked while the note is open.
            _image.Source = LoadImage(File.ReadAllBytes(path));
            _image.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            AppLog.Warn("StickyNote image: " + ex.Message);
            _image.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateStateView()
    {
        var archived = _item.State == StickyNoteState.Archived;
        _archivedLine.Visibility = archived ? Visibility.Visible : Visibility.Collapsed;
        _restore.Visibility = archived ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DeleteWithConfirm()
    {
        if (WindowFrontHelper.ShowMessage(this, "确定删除这条便签吗？此操作不可恢复。", "DoShot 便签",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Delete calls back ForceCloseWithoutPrompt.
        _manager.Delete(_item.Id);
    }

    /// <summary>
    /// The "ask" prompt: returns "archive", "close", or null for cancel. With 记住我的选择 ticked
    /// the choice becomes the close preference.
    /// </summary>
    private string? AskCloseAction()
    {
        string? result = null;
        var dlg = new Window { Width = 340, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize };
        var root = Card(dlg, "关闭便签", out var explain, closable: false);
        explain.Text = "归档后可在「已归档便签」中查看；仅关闭则保留为激活便签，可通过「显示所有便签」再次打开。";
        explain.FontSize = 13;
        var remember = new CheckBox
        {
            Content = "记住我的选择",
            FontSize = 12,
            Margin = new Thickness(0, 10, 0, 0),
            Foreground = Muted
        };
        DockPanel.SetDock(remember, Dock.Top);
        root.Children.Add(remember);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        void Add(string text, string? value, bool primary, Brush? fg = null)
        {
            var b = Btn(text, primary, fg);
            b.Click += (_, _) =>
            {
                result = value;
                dlg.Close();
            };
            row.Children.Add(b);
        }

        Add("归档", "archive", true);
        Add("仅关闭", "close", false);
        Add("取消", null, false, Muted);
        root.Children.Add(row);

        WindowFrontHelper.ShowDialog(this, dlg);
        if (result != null && remember.IsChecked == true)
            _manager.CloseActionPreference = result;
        return result;
    }
}
