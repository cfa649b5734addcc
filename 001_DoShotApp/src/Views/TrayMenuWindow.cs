/*
 * Builds a borderless, transparent, topmost tray popup entirely in code: a dark rounded card
 * stacked above a small downward triangle, filled with clickable rows that each invoke a callback
 * supplied by the caller. Optional callbacks passed as null drop their rows, and the to-do row
 * also needs a logged-in cloud session when the window is built. The caller displays it with
 * ShowNearTray, which measures the window off-screen before asking TrayMenuPlacement where to put
 * it. Clicking a row, losing activation or pressing Escape closes the menu. The pause toggle keeps
 * a local flag: it is seeded from isPaused on load and reported through onPauseHotkeys on each
 * click.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DoShot.App.Services;
using DoShot.App.Services.Cloud;

namespace DoShot.App.Views;

/// <summary>
/// 托盘菜单（深色风格）。菜单墙 + 三角箭头尾巴，
/// 箭头底边压墙体边缘，整体视觉上是一个带箭头的矩形。
/// </summary>
public sealed class TrayMenuWindow : Window
{
    private readonly Action _onHistory;
    private readonly Action<bool> _onPauseHotkeys;
    private readonly Action _onSettings;
    private readonly Action _onAccount;
    private readonly Action _onExit;
    /// <summary>
    /// Nullable callbacks decide which rows exist; BuildCard reads them once while the constructor
    /// builds Content.
    /// </summary>
    private readonly Action? _onTaskTodo;
    private readonly Action? _onOpenLogs;
    private readonly Action? _onAlarms;
    /// <summary>
    /// Queried only in the Loaded handler, so the toggle reflects the state at the moment the menu
    /// opens.
    /// </summary>
    private readonly Func<bool> _isPaused;
    private readonly Action? _onNewNote;
    private readonly Action? _onShowNotes;
    private readonly Action? _onCloseNotes;
    private readonly Action? _onArchivedNotes;

    /// <summary>
    /// Created in BuildPauseRow and null before it runs, which is why SetPausedVisual checks them.
    /// </summary>
    private Border? _pauseTrack;
    private Ellipse? _pauseThumb;
    /// <summary>
    /// Local mirror of the switch position; TogglePaused flips it and hands the new value to
    /// _onPauseHotkeys.
    /// </summary>
    private bool _paused;
    /// <summary>
    /// The initial letter sits underneath and the image ellipse covers it once an avatar image has
    /// loaded.
    /// </summary>
    private Ellipse? _avatarEllipse;
    private ImageBrush? _avatarBrush;
    private TextBlock? _avatarInitial;

    public TrayMenuWindow(
        Func<bool> isPaused,
        Action onHistory,
        Action<bool> onPauseHotkeys,
        Action onSettings,
        Action onAccount,
        Action onExit,
        Action? onTaskTodo = null,
        Action? onOpenLogs = null,
        Action? onAlarms = null,
        Action? onNewNote = null,
        Action? onShowNotes = null,
        Action? onCloseNotes = null,
        Action? onArchivedNotes = null)
    {
        _isPaused = isPaused;
        _onHistory = onHistory;
        _onPauseHotkeys = onPauseHotkeys;
        _onSettings = onSettings;
        _onAccount = onAccount;
        _onExit = onExit;
        _onTaskTodo = onTaskTodo;
        _onOpenLogs = onOpenLogs;
        _onAlarms = onAlarms;
        _onNewNote = onNewNote;
        _onShowNotes = onShowNotes;
        _onCloseNotes = onCloseNotes;
        _onArchivedNotes = onArchivedNotes;

        Title = "DoShot Menu";
        // Width is fixed while height follows content, so the number of optional rows decides how
        // tall the menu is.
        Width = 286;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        // WPF accepts AllowsTransparency only together with WindowStyle.None; the transparent
        // background lets the rounded corners, caret and shadows show over the desktop.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = true;
        Focusable = true;

        // Must run after every callback field is assigned, because BuildRoot reads them to choose
        // rows; the menu is not rebuilt later if callbacks or login state change.
        Content = BuildRoot();

        // Clicking anywhere outside the menu deactivates it; the close is queued on the dispatcher
        // so it runs after this event handler returns.
        Deactivated += (_, __) => Dispatcher.BeginInvoke(new Action(Close));
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };

        // Activate gives the window focus, so Escape reaches PreviewKeyDown and a later click
        // elsewhere raises Deactivated. The account and pause visuals are refreshed here because
        // the elements they touch already exist after BuildRoot.
        Loaded += (_, __) =>
        {
            Activate();
            RefreshAccount();
            SetPausedVisual(_isPaused());
        };
    }

    /// <summary>窗口定位到托盘图标上方。</summary>
    public void ShowNearTray()
    {
        // 先在屏幕外显示以完成测量，再定位
        Opacity = 0;
        // Opacity 0 plus a far off-screen position keeps the first frame hidden while Show and
        // UpdateLayout give the window a real measured size.
        Left = -20000; Top = -20000;
        Show();
        UpdateLayout();

        // Fallbacks for a layout that has not produced a size yet: width falls back to the fixed
        // 286, and height to DesiredSize but never below 320, e.g. a DesiredSize height of 0
        // yields 320.
        var width = ActualWidth > 1 ? ActualWidth : Width;
        var height = ActualHeight > 1 ? ActualHeight : Math.Max(DesiredSize.Height, 320);
        // Position is computed from the measured size; the window becomes visible only after it
        // has moved there.
        var anchor = TrayMenuPlacement.AboveTray(width, height, this);
        Left = anchor.Left;
        Top = anchor.Top;
        Opacity = 1;
    }

    /// <summary>
    /// A vertical stack places the card first and the caret directly beneath it, centred
    /// horizontally.
    /// </summary>
    private UIElement BuildRoot()
    {
        var rootStack = new StackPanel();

        // 菜单墙
        rootStack.Children.Add(BuildCard());

        // 三角箭头尾巴（叠加在菜单墙边框下方）
        rootStack.Children.Add(BuildCaret());

        return rootStack;
    }

    private Border BuildCard()
    {
        // The fill string is the same one the caret uses, so card and arrow read as a single
        // shape.
        var card = new Border
        {
            Background = Hex("#F01C2026"),
            CornerRadius = new CornerRadius(16),
            BorderBrush = Hex("#28FFFFFF"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 12, 10, 10)
        };

        // ShadowDepth 0 spreads the shadow evenly on all sides instead of offsetting it.
        card.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = 28,
            ShadowDepth = 0,
            Opacity = 0.45
        };

        var body = new StackPanel();

        body.Children.Add(BuildHeader());
        body.Children.Add(MakeSep());
        // Row order here is the order on screen; separators split the groups.
        body.Children.Add(MakeItem("\uE81C", "打开历史", null, false, () => Run(_onHistory)));
        if (_onAlarms != null)
            body.Children.Add(MakeItem("\uE8DA", "闹钟", null, false, () => Run(_onAlarms)));

        // The notes group and its leading separator appear only when at least one note callback
        // was supplied.
        if (_onNewNote != null || _onShowNotes != null || _onCloseNotes != null || _onArchivedNotes != null)
        {
            body.Children.Add(MakeSep());
            if (_onNewNote != null)
                body.Children.Add(MakeItem("\uE70B", "新建便签", null, false, () => Run(_onNewNote)));       // 铅笔
            if (_onShowNotes != null)
                body.Children.Add(MakeItem("\uE8F1", "显示所有便签", null, false, () => Run(_onShowNotes)));
            if (_onArchivedNotes != null)
                body.Children.Add(MakeItem("\uE8F5", "查看已归档便签", null, false, () => Run(_onArchivedNotes)));
            if (_onCloseNotes != null)
                body.Children.Add(MakeItem("\uE8BB", "关闭全部便签", null, false, () => Run(_onCloseNotes))); // 关闭 X
        }
        // Login is checked only here, while the menu is built; logging in while it is open does
        // not add the row.
        if (CloudServices.Auth.IsLoggedIn && _onTaskTodo != null)
        {
            body.Children.Add(MakeSep());
            body.Children.Add(MakeItem("\uE9D5", "我的进行中任务", null, false, () => Run(_onTaskTodo)));
        }

        body.Children.Add(MakeSep());
        body.Children.Add(BuildPauseRow());
        body.Children.Add(MakeItem("\uE713", "设置", null, false, () => Run(_onSettings)));
        if (_onOpenLogs != null)
            body.Children.Add(MakeItem("\uE8A5", "打开日志目录", null, false, () => Run(_onOpenLogs)));
        // Exit goes through Run like the others, so the menu closes before the exit callback runs.
        body.Children.Add(MakeItem("\uE7E8", "退出", null, false, () => Run(_onExit)));

        card.Child = body;
        return card;
    }

    /// <summary>尖端朝下、底边压菜单墙边缘 —— 关紧缝隙。</summary>
    private static FrameworkElement BuildCaret()
    {
        // Triangle 14 wide and 8 tall with its tip at (7,8) pointing down; the -1 top margin pulls
        // it over the card's 1-pixel bottom border so no seam shows.
        var caret = new Polygon
        {
            Points = new PointCollection { new(0, 0), new(14, 0), new(7, 8) },
            Fill = Hex("#F01C2026"),
            HorizontalAlignment = HorizontalAlignment.Center,
            // 提高一点，和菜单墙的下边缘相交融合
            Margin = new Thickness(0, -1, 0, 0)
        };
        caret.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = 10,
            ShadowDepth = 2,
            Opacity = 0.25
        };
        return caret;
    }

    /// <summary>自定义头部：左侧 logo 与标题/状态，右侧小圆头像（点击打开账户）。</summary>
    private UIElement BuildHeader()
    {
        // Three columns: auto logo, star title that takes the leftover width, and auto avatar
        // pushed to the right edge.
        var grid = new Grid { Margin = new Thickness(6, 2, 6, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var logo = new Image
        {
            Width = 32, Height = 32,
            Margin = new Thickness(0, 0, 10, 0),
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        // With no logo path or a missing file, the Image keeps no source and still reserves its
        // 32-pixel slot.
        var logoPath = AppIconHelper.FindLogoPath();
        if (logoPath != null && File.Exists(logoPath))
        {
            // 优先加载抠图后的黑色 logo，失败时退回原图
            try { logo.Source = LogoImageHelper.LoadKnockoutBlack(logoPath, 52); }
            catch { logo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(logoPath, UriKind.Absolute)); }
        }
        Grid.SetColumn(logo, 0);
        grid.Children.Add(logo);

        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock
        {
            Text = "DoShot",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI")
        });
        var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        status.Children.Add(new Ellipse
        {
            Width = 7, Height = 7,
            Fill = Hex("#27D9D0"),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        status.Children.Add(new TextBlock
        {
            Text = "运行中",
            FontSize = 11,
            Foreground = Hex("#9AA3AD"),
            VerticalAlignment = VerticalAlignment.Center
        });
        titleStack.Children.Add(status);
        Grid.SetColumn(titleStack, 1);
        grid.Children.Add(titleStack);

        // 头像（云未登录 = "?" 占位，登录后换真头像）
        var avatarBorder = new Border
        {
            Width = 34, Height = 34,
            CornerRadius = new CornerRadius(17),
            Background = Hex("#33383F"),
            ClipToBounds = true,
            Cursor = Cursors.Hand,
            ToolTip = "账户"
        };
        // Marking the event handled stops the click from bubbling further; Run then closes the
        // menu and opens the account callback.
        avatarBorder.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            Run(_onAccount);
        };

        // Grid children overlap; the ellipse is added second so it draws over the initial once
        // made visible.
        var avatarHost = new Grid();
        _avatarInitial = new TextBlock
        {
            Text = "?",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Hex("#9AA3AD"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _avatarBrush = new ImageBrush { Stretch = Stretch.UniformToFill };
        _avatarEllipse = new Ellipse
        {
            Width = 34, Height = 34,
            Fill = _avatarBrush,
            Visibility = Visibility.Collapsed
        };
        avatarHost.Children.Add(_avatarInitial);
        avatarHost.Children.Add(_avatarEllipse);
        avatarBorder.Child = avatarHost;
        Grid.SetColumn(avatarBorder, 2);
        grid.Children.Add(avatarBorder);

        return grid;
    }

    /// <summary>
    /// Same layout as MakeItem, but the right column holds a switch and clicking toggles in place
    /// instead of closing the menu.
    /// </summary>
    private UIElement BuildPauseRow()
    {
        var row = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8),
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 1, 0, 1)
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 灰色 pause 图标
        grid.Children.Add(new TextBlock
        {
            Text = "\uE769",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 15,
            Foreground = Hex("#D7DDE3"),
            Width = 22,
            VerticalAlignment = VerticalAlignment.Center
        });

        var title = new TextBlock
        {
            Text = "暂停快捷键",
            FontSize = 13,
            Foreground = Brushes.White,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI")
        };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        // Thumb 16 wide inside a 40-wide track with a 3-pixel inset: left position spans 3–19,
        // right position 21–37.
        _pauseThumb = new Ellipse
        {
            Width = 16, Height = 16,
            Fill = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(3, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        _pauseTrack = new Border
        {
            Width = 40, Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = Hex("#3A434C"),
            Child = _pauseThumb,
            Cursor = Cursors.Hand
        };
        Grid.SetColumn(_pauseTrack, 2);
        grid.Children.Add(_pauseTrack);

        row.Child = grid;

        row.MouseEnter += (_, __) => row.Background = Hex("#14FFFFFF");
        row.MouseLeave += (_, __) => row.Background = Brushes.Transparent;
        row.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            TogglePaused();
        };

        return row;
    }

    /// <summary>
    /// The visual update runs first because it sets _paused; calling the callback first would
    /// report the old value.
    /// </summary>
    private void TogglePaused()
    {
        SetPausedVisual(!_paused);
        _onPauseHotkeys(_paused);
    }

    private void SetPausedVisual(bool paused)
    {
        // The flag is stored even when the switch elements are missing, so state stays consistent
        // with later toggles.
        _paused = paused;
        if (_pauseTrack is null || _pauseThumb is null) return;

        _pauseTrack.Background = paused ? Hex("#27D9D0") : Hex("#3A434C");
        _pauseThumb.HorizontalAlignment = paused ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        _pauseThumb.Margin = paused ? new Thickness(0, 0, 3, 0) : new Thickness(3, 0, 0, 0);
    }

    /// <summary>统一的菜单项：图标 glyph + 标题 + 可选的快捷键提示</summary>
    private Border MakeItem(string glyph, string title, string? shortcut, bool accentTitle, Action click)
    {
        var row = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 9, 10, 9),
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 1, 0, 1)
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 15,
            Foreground = Hex("#D7DDE3"),
            Width = 22,
            VerticalAlignment = VerticalAlignment.Center
        });

        var titleBlock = new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = accentTitle ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = accentTitle ? Hex("#27D9D0") : Brushes.White,
            Margin = new Thickness(10, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI")
        };
        Grid.SetColumn(titleBlock, 1);
        grid.Children.Add(titleBlock);

        if (!string.IsNullOrWhiteSpace(shortcut))
        {
            var shortcutBlock = new TextBlock
            {
                Text = shortcut,
                FontSize = 11,
                Foreground = Hex("#6B737C"),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI, Consolas")
            };
            Grid.SetColumn(shortcutBlock, 2);
            grid.Children.Add(shortcutBlock);
        }

        row.Child = grid;

        row.MouseEnter += (_, __) => row.Background = Hex("#14FFFFFF");
        row.MouseLeave += (_, __) => row.Background = Brushes.Transparent;
        // Handled so the click stops here; the supplied action normally routes through Run, which
        // closes the menu.
        row.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            click();
        };

        return row;
    }

    /// <summary>
    /// A fresh 1-pixel line per call, since one element cannot sit in the panel twice.
    /// </summary>
    private static Border MakeSep() =>
        new()
        {
            Height = 1,
            Background = Hex("#1AFFFFFF"),
            Margin = new Thickness(8, 8, 8, 8)
        };

    /// <summary>
    /// Shows "?" when logged out; otherwise the upper-cased first letter of the trimmed display
    /// name, or "U" if it is blank, e.g. " alice " becomes "A". The avatar image then loads
    /// asynchronously and replaces the letter only if it arrives non-null while the window is still
    /// loaded. Any exception is swallowed, leaving whatever letter was already set.
    /// </summary>
    private void RefreshAccount()
    {
        try
        {
            if (!CloudServices.Auth.IsLoggedIn || CloudServices.Auth.Current == null)
            {
                if (_avatarInitial != null)
                {
                    _avatarInitial.Text = "?";
                    _avatarInitial.Visibility = Visibility.Visible;
                }
                if (_avatarEllipse != null) _avatarEllipse.Visibility = Visibility.Collapsed;
                return;
            }
            var session = CloudServices.Auth.Current;
            var name = string.IsNullOrWhiteSpace(session.DisplayName) ? "U" : session.DisplayName!.Trim();
            if (_avatarInitial != null) _avatarInitial.Text = name[0].ToString().ToUpperInvariant();

            AvatarUrlHelper.TryLoadAsync(session.AvatarUrl, image =>
            {
                if (!IsLoaded || image == null || _avatarBrush == null || _avatarEllipse == null) return;
                _avatarBrush.ImageSource = image;
                _avatarEllipse.Visibility = Visibility.Visible;
                if (_avatarInitial != null) _avatarInitial.Visibility = Visibility.Collapsed;
            });
        }
        catch { }
    }

    /// <summary>
    /// Closing first removes the menu before the action runs; queuing the action lets the current
    /// click handler finish before, for example, another window opens.
    /// </summary>
    private void Run(Action action)
    {
        Close();
        Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Parses "#RRGGBB" or "#AARRGGBB" strings through ColorConverter and returns a new brush on
    /// every call.
    /// </summary>
    private static SolidColorBrush Hex(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));
}
