/*
 * Shows a single draggable, topmost window that lists the sticky notes StickyNoteManager reports
 * as archived, with actions to open, restore or permanently delete each one. ShowOrActivate
 * creates the window on first use and otherwise brings the existing one forward; the static
 * instance is cleared when the window closes. The list is rebuilt from ListArchived on load, on
 * every activation, and after each restore or delete. Clicks on empty areas move the window, while
 * clicks on buttons and rows are left to those controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DoShot.App.Services;

namespace DoShot.App.Views;

/// <summary>
/// Lists archived sticky notes; click a row to open it,
/// or right-click → 打开查看 / 恢复为激活 / 彻底删除.
/// </summary>
public sealed partial class ArchivedNotesWindow : Window
{
    /// <summary>
    /// Holds the one open instance, or null; the Closed handler attached in ShowOrActivate resets
    /// it.
    /// </summary>
    private static ArchivedNotesWindow? _instance;

    private readonly StickyNoteManager _manager;
    private readonly StackPanel _listPanel;
    private readonly TextBlock _statusText;

    private ArchivedNotesWindow(StickyNoteManager manager)
    {
        _manager = manager;
        Title = "已归档便签";
        Width = 460;
        Height = 520;
        MinWidth = 360;
        MinHeight = 360;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The 8 px margin keeps the card inside the transparent window so that its drop shadow has
        // room to draw.
        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            BorderBrush = new SolidColorBrush(Color.FromRgb(230, 233, 238)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(8),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 22,
                ShadowDepth = 0,
                Opacity = 0.18
            }
        };

        var root = new DockPanel { Margin = new Thickness(14) };
        card.Child = root;
        Content = card;

        var header = BuildHeader();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        _statusText = new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 115, 124)),
            Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(_statusText, Dock.Top);
        root.Children.Add(_statusText);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        _listPanel = new StackPanel();
        scroll.Content = _listPanel;
        // Added last and without a dock, so it fills the space left below the header and the
        // status text.
        root.Children.Add(scroll);

        // Any left press that does not start inside a button or a border tagged "row" drags the
        // window. DragMove can throw, for example when the button is no longer pressed, and that
        // failure is ignored.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject o &&
                (FindAncestor<Button>(o) is not null || FindAncestor<Border>(o) is { Tag: "row" }))
            {
                return;
            }

            try
            {
                DragMove();
            }
            catch
            {
                // ignore
            }
        };

        Loaded += (_, _) => Refresh();
        // Refreshing on every activation picks up notes that were archived, restored or deleted
        // elsewhere while this window was in the background.
        Activated += (_, _) => Refresh();
    }

    /// <summary>
    /// The manager argument matters only when a new window is created; an already open window keeps
    /// the manager it was built with.
    /// </summary>
    public static void ShowOrActivate(StickyNoteManager? manager = null)
    {
        manager ??= StickyNoteManager.Instance;
        if (_instance is null)
        {
            _instance = new ArchivedNotesWindow(manager);
            _instance.Closed += (_, _) => _instance = null;
            _instance.Show();
        }

        _instance.Activate();
        _instance.Refresh();
    }

    private UIElement BuildHeader()
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titles = new StackPanel();
        titles.Children.Add(new TextBlock
        {
            Text = "已归档便签",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(26, 29, 33)),
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI")
        });
        titles.Children.Add(new TextBlock
        {
            Text = "点击条目打开查看；可在便签上恢复为激活",
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(107, 115, 124))
        });
        Grid.SetColumn(titles, 0);
        grid.Children.Add(titles);

        var close = FlatBtn("✕", 28, Color.FromRgb(244, 246, 248), Color.FromRgb(107, 115, 124));
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 1);
        grid.Children.Add(close);

        return grid;
    }

    private void Refresh()
    {
        // The list is cleared and rebuilt in full each time; for example, three archived notes
        // give three rows and a status line reporting 3.
        _listPanel.Children.Clear();
        var items = _manager.ListArchived();
        _statusText.Text = items.Count == 0 ? "暂无已归档便签" : $"共 {items.Count} 条归档";

        foreach (var item in items)
        {
            _listPanel.Children.Add(BuildRow(item));
        }
    }

    private UIElement BuildRow(StickyNoteItem item)
    {
        // The "row" tag is what the window's drag handler checks to leave clicks on rows alone.
        var row = new Border
        {
            Tag = "row",
            Background = new SolidColorBrush(Color.FromRgb(247, 248, 250)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(227, 230, 234)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = Cursors.Hand
        };

        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Text = item.PreviewText,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(26, 29, 33)),
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI")
        });

        var created = item.CreatedAtLocal.ToString("yyyy-MM-dd HH:mm");
        // Notes without an archive time show their last update time instead.
        var archived = (item.ArchivedAtLocal ?? item.UpdatedAtLocal).ToString("yyyy-MM-dd HH:mm");
        sp.Children.Add(new TextBlock
        {
            Text = $"创建 {created}  ·  归档 {archived}",
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(107, 115, 124))
        });

        row.Child = sp;

        // Marking the event handled stops it from bubbling further; opening a note does not
        // refresh the list.
        row.MouseLeftButtonUp += (_, e) =>
        {
            _manager.OpenArchived(item.Id);
            e.Handled = true;
        };

        var menu = new ContextMenu();
        var open = new MenuItem { Header = "打开查看" };
        open.Click += (_, _) => _manager.OpenArchived(item.Id);
        var restore = new MenuItem { Header = "恢复为激活" };
        // Restoring and deleting both rebuild the list afterwards, so the rows match what
        // ListArchived returns next.
        restore.Click += (_, _) =>
        {
            _manager.RestoreActive(item.Id);
            Refresh();
        };
        var del = new MenuItem { Header = "彻底删除" };
        del.Click += (_, _) =>
        {
            // Any result other than Yes, including closing the dialog, leaves the note in place.
            if (MessageBox.Show("确定彻底删除这条归档便签吗？此操作不可恢复。", "DoShot", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            _manager.Delete(item.Id);
            Refresh();
        };
        menu.Items.Add(open);
        menu.Items.Add(restore);
        menu.Items.Add(new Separator());
        menu.Items.Add(del);
        row.ContextMenu = menu;

        return row;
    }

    /// <summary>
    /// Builds a square button of the given size whose template draws only a rounded border in the
    /// button's Background, with the content centred and without the default chrome.
    /// </summary>
    private static Button FlatBtn(string text, double size, Color bg, Color fg)
    {
        var b = new Button
        {
            Content = text,
            Width = size,
            Height = size,
            Background = new SolidColorBrush(bg),
            Foreground = new SolidColorBrush(fg),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            FontSize = 12
        };
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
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
