/*
 * Builds a frameless, always-on-top alarm manager window entirely in code, with an editor on the
 * left for four alarm kinds (once, repeat, weekly, countdown) and the list of existing alarms on
 * the right. The editor keeps its choices in local variables captured by lambdas. The add button's
 * handler validates them, fills an AlarmItem, hands it to AlarmService.Upsert, and then calls
 * RefreshList. RefreshList rebuilds every row from the service's Snapshot() and records each row's
 * countdown text in _countdowns, which a one-second timer keeps updating. Only one window exists
 * at a time, through the static _instance used by ShowOrActivate and TryRefreshOpenInstance.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using DoShot.App.Services;

namespace DoShot.App.Views;

/// <summary>设计稿「闹钟」：深色自绘透明窗，单窗口。</summary>
public sealed partial class AlarmManagerWindow : Window
{
    // ---------- 设计稿颜色 ----------
    private static readonly Color Bg = Color.FromRgb(0x1C, 0x20, 0x26);
    /// <summary>
    /// Surface fills each alarm card and the round close button. FieldBg fills text boxes and
    /// unselected chips.
    /// </summary>
    private static readonly Color Surface = Color.FromRgb(0x24, 0x29, 0x31);
    private static readonly Color FieldBg = Color.FromRgb(0x1A, 0x1E, 0x24);
    /// <summary>
    /// Shared hairline colour for the two dividers, card borders, unfocused field borders and
    /// unselected chip borders.
    /// </summary>
    private static readonly Color Line = Color.FromRgb(0x34, 0x3A, 0x44);
    private static readonly Color Text = Color.FromRgb(0xF2, 0xF4, 0xF7);
    private static readonly Color Muted = Color.FromRgb(0x8B, 0x93, 0x9E);
    /// <summary>
    /// Accent marks selected chips, the focused field border, the caret, enabled toggles and
    /// countdown text. The selection brush in DarkTextBox reuses the same RGB with alpha 0x66.
    /// </summary>
    private static readonly Color Accent = Color.FromRgb(0x27, 0xD9, 0xD0);
    /// <summary>
    /// Text colour drawn on top of the Accent fill of the primary button.
    /// </summary>
    private static readonly Color AccentInk = Color.FromRgb(0x05, 0x3B, 0x38);
    /// <summary>
    /// Danger, DangerSoft and DangerLine are used only by BuildDeleteButton.
    /// </summary>
    private static readonly Color Danger = Color.FromRgb(0xE8, 0x5D, 0x5D);
    private static readonly Color DangerSoft = Color.FromRgb(0x3A, 0x22, 0x26);
    private static readonly Color DangerLine = Color.FromRgb(0x6B, 0x35, 0x3A);

    /// <summary>
    /// WPF treats the comma list as a fallback chain, so glyphs missing from the first family, such
    /// as the Chinese labels, come from the second.
    /// </summary>
    private static readonly FontFamily UiFont = new("Segoe UI, Microsoft YaHei UI");
    /// <summary>
    /// The glyph strings passed to RoundIconButton and the row button builders are code points
    /// rendered in this font.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe MDL2 Assets");

    /// <summary>
    /// Holds the single open window. ShowOrActivate sets it, and the window's Closed handler clears
    /// it so the next call builds a new one.
    /// </summary>
    private static AlarmManagerWindow? _instance;
    private readonly AlarmService _service;
    private readonly StackPanel _listPanel;
    private readonly TextBlock _statusText;
    private readonly TextBlock _listCountText;
    /// <summary>
    /// Ticks once a second to rewrite the remaining-time text of every row. It is started in the
    /// constructor and stopped when the window closes.
    /// </summary>
    private readonly DispatcherTimer _countdownTimer;
    /// <summary>
    /// Holds one entry per list row, filled by BuildRow and cleared by RefreshList. Next and
    /// Enabled are the values at the last rebuild, so each tick only recomputes the time left from
    /// these values and does not read the service again.
    /// </summary>
    private readonly List<(TextBlock Text, DateTime? Next, bool Enabled)> _countdowns = new();

    /// <summary>
    /// The constructor is private, so ShowOrActivate is the only place that creates the window. The
    /// whole visual tree is built here: the header and a divider docked on top, then a two-column
    /// body below them.
    /// </summary>
    private AlarmManagerWindow(AlarmService service)
    {
        _service = service;
        Title = "DoShot 闹钟";
        Width = 820;
        Height = 600;
        MinWidth = 720;
        MinHeight = 520;
        // WPF only allows AllowsTransparency when WindowStyle is None. Together with the
        // transparent background, this makes the rounded Border and its shadow the only visible
        // window surface.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // Without the system frame, the grip is the only resize handle. MinWidth and MinHeight
        // keep the 360-pixel editor column and the list usable.
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // 根 Margin 留出阴影画布，Border 圆角
        var pad = new Border
        {
            Background = new SolidColorBrush(Bg),
            CornerRadius = new CornerRadius(14),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x31, 0x3A)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(10),
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 28, ShadowDepth = 0, Opacity = 0.45 }
        };
        var root = new DockPanel { Margin = new Thickness(20, 18, 20, 16) };
        pad.Child = root;
        Content = pad;

        var header = BuildHeader();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var divider = new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Line),
            Margin = new Thickness(0, 14, 0, 16),
            Opacity = 0.85
        };
        DockPanel.SetDock(divider, Dock.Top);
        root.Children.Add(divider);

        // The editor column is fixed at 360 pixels and the list column takes all remaining width.
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftPanel = new DockPanel { Margin = new Thickness(0, 0, 18, 0) };
        _statusText = new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Muted),
            Margin = new Thickness(0, 8, 0, 0),
            FontFamily = UiFont,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 16
        };
        // In a DockPanel, docking order matters. The status line is added first so it sits at the
        // very bottom, the add button docks above it, and editorScroll, added last, fills what is
        // left.
        DockPanel.SetDock(_statusText, Dock.Bottom);
        leftPanel.Children.Add(_statusText);

        // The add button comes back separately from the editor so it stays outside the scroll
        // viewer and remains visible while the fields scroll.
        var (editor, addButton) = BuildEditor();
        DockPanel.SetDock(addButton, Dock.Bottom);
        leftPanel.Children.Add(addButton);
        var editorScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = editor,
            Margin = new Thickness(0, 0, 0, 4)
        };
        leftPanel.Children.Add(editorScroll);
        Grid.SetColumn(leftPanel, 0);
        body.Children.Add(leftPanel);

        var rightPanel = new DockPanel { Margin = new Thickness(6, 0, 0, 0) };
        // The count TextBlock is returned through an out parameter so this readonly field can be
        // assigned in the constructor. RefreshList later sets its text.
        var listHeader = BuildListHeader(out _listCountText);
        DockPanel.SetDock(listHeader, Dock.Top);
        rightPanel.Children.Add(listHeader);
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 10, 0, 0)
        };
        // RefreshList clears and refills this panel with one card per alarm.
        _listPanel = new StackPanel();
        scroll.Content = _listPanel;
        rightPanel.Children.Add(scroll);
        Grid.SetColumn(rightPanel, 1);
        body.Children.Add(rightPanel);

        // Sits in the list column, aligned left with a -1 margin so it lands on the boundary
        // between the columns. It is added after rightPanel, so it draws on top of the list.
        var divider2 = new Border
        {
            Width = 1,
            Background = new SolidColorBrush(Line),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-1, 0, 0, 0),
            Opacity = 0.9
        };
        Grid.SetColumn(divider2, 1);
        body.Children.Add(divider2);

        // Added last and not docked, so with DockPanel's default LastChildFill the body grid takes
        // all the space below the header and divider.
        root.Children.Add(body);

        // 整窗拖移（去掉系统标题栏后需手动拖）；按钮 / 输入框区域不触发拖移
        MouseLeftButtonDown += (_, e) =>
        {
            // A left press on a button, text box, or tagged interactive Border must not start
            // DragMove. Otherwise that click would be swallowed by the drag.
            if (e.OriginalSource is DependencyObject src
                && (FindAncestor<Button>(src) is not null
                    || FindAncestor<TextBox>(src) is not null
                    || FindAncestor<Border>(src) is { Tag: "radio" or "field" or "toggle" or "delete" or "chip" or "skip" or "restart" or "fromNow" }))
                return;
            // Row controls and chips are Borders, so the check above recognises them only by their
            // Tag values. Any new clickable Border needs its Tag added to that pattern, or a press
            // on it reaches this drag call.
            try { DragMove(); } catch { /* 最大化等状态下 DragMove 可能失败 */ }
        };
        Loaded += (_, _) =>
        {
            // Fills the list once the window's visual tree has loaded.
            RefreshList();
        };

        // Background priority lets the ticks yield to input and rendering. Stopping the timer on
        // Closed ends the updates for a window that is gone.
        _countdownTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += (_, _) => UpdateCountdowns();
        _countdownTimer.Start();
        Closed += (_, _) => _countdownTimer.Stop();
    }

    /// <summary>
    /// Creates and shows the window on the first call, and otherwise reuses the open one. Every
    /// call brings it to the front and rebuilds the list, so changes made elsewhere show up.
    /// </summary>
    public static void ShowOrActivate(AlarmService service)
    {
        if (_instance is null)
        {
            _instance = new AlarmManagerWindow(service);
            // A closed WPF window cannot be shown again, so clearing the static field makes the
            // next call construct a fresh window.
            _instance.Closed += (_, _) => _instance = null;
            _instance.Show();
        }
        _instance.Activate();
        _instance.RefreshList();
    }

    /// <summary>
    /// Queues RefreshList on the window's own dispatcher, so callers on other threads can use it.
    /// When no window is open, the null-conditional makes the call do nothing.
    /// </summary>
    public static void TryRefreshOpenInstance()
        => _instance?.Dispatcher.BeginInvoke(_instance.RefreshList);

    /// <summary>
    /// Two-column grid: the icon and the two title lines take the star column, and the close button
    /// sits in the auto column on the right.
    /// </summary>
    private UIElement BuildHeader()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(BuildAlarmIcon());
        var textStack = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        textStack.Children.Add(new TextBlock
        {
            Text = "闹钟",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Text),
            FontFamily = UiFont
        });
        textStack.Children.Add(new TextBlock
        {
            Text = "到点响铃并弹窗，需手动点击停止",
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = new SolidColorBrush(Muted),
            FontFamily = UiFont
        });
        left.Children.Add(textStack);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        // Closing raises Closed, which stops the countdown timer and clears _instance.
        var closeBtn = RoundIconButton("\uE711");
        closeBtn.Click += (_, _) => Close();
        Grid.SetColumn(closeBtn, 1);
        grid.Children.Add(closeBtn);

        return grid;
    }

    /// <summary>
    /// Draws the header icon on a 24×24 canvas that the Viewbox scales to 26 pixels. Every part
    /// shares one Accent brush.
    /// </summary>
    private static UIElement BuildAlarmIcon()
    {
        var viewbox = new Viewbox { Width = 26, Height = 26, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        var c = new Canvas { Width = 24, Height = 24 };
        viewbox.Child = c;

        var body = new SolidColorBrush(Accent);
        // 两个耳朵
        c.Children.Add(new Path { Data = Geometry.Parse("M4.2,6.2 C3.2,4.6 4.6,2.8 6.5,3.4 L8.2,5.6 Z"), Fill = body });
        c.Children.Add(new Path { Data = Geometry.Parse("M19.8,6.2 C20.8,4.6 19.4,2.8 17.5,3.4 L15.8,5.6 Z"), Fill = body });
        // 表盘
        c.Children.Add(new Ellipse { Width = 14, Height = 14, Stroke = body, StrokeThickness = 1.8, Fill = Brushes.Transparent });
        // Children[^1] is the ellipse just added. Offsets 5 and 6.5 centre the 14-unit dial at
        // (12, 13.5), the point where both hand lines start.
        Canvas.SetLeft(c.Children[^1], 5);
        Canvas.SetTop(c.Children[^1], 6.5);
        // 指针
        c.Children.Add(new Line { X1 = 12, Y1 = 13.5, X2 = 12, Y2 = 9.2, Stroke = body, StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        c.Children.Add(new Line { X1 = 12, Y1 = 13.5, X2 = 15.2, Y2 = 13.5, Stroke = body, StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        // 脚
        c.Children.Add(new Line { X1 = 8.2, Y1 = 20.2, X2 = 6.6, Y2 = 22.4, Stroke = body, StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        c.Children.Add(new Line { X1 = 15.8, Y1 = 20.2, X2 = 17.4, Y2 = 22.4, Stroke = body, StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });

        return viewbox;
    }

    /// <summary>
    /// Returns the title row and hands back its right-hand count TextBlock through countText.
    /// </summary>
    private static UIElement BuildListHeader(out TextBlock countText)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new TextBlock
        {
            Text = "已添加闹钟",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Text),
            FontFamily = UiFont
        });
        countText = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(Muted),
            FontFamily = UiFont,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(countText, 1);
        grid.Children.Add(countText);

        return grid;
    }

    /// <summary>
    /// Builds the editor as closures over local state: kindIndex, unitIndex, startModeIndex,
    /// weekMask and countdownUnitIndex. Chip handlers change this state, and the add button handler
    /// reads it when clicked, so no fields are needed. The four kind panels are all built up front,
    /// and only their visibility changes.
    /// </summary>
    private (UIElement Editor, Button AddButton) BuildEditor()
    {
        var panel = new StackPanel();
        // Defaults for every time box are read once, when the editor is built. At 23:58, for
        // example, the date box shows the next day and the time boxes show 00:03.
        var start = DateTime.Now.AddMinutes(5);

        var fieldLabelTop = FieldLabel("备注", 0);
        panel.Children.Add(fieldLabelTop);
        var noteBox = DarkTextBox("");
        panel.Children.Add(noteBox);

        panel.Children.Add(FieldLabel("类型", 14));
        // 0 is once, 1 is repeat, 2 is weekly and 3 is countdown. This order must match the chip
        // labels below and the branches in the add handler.
        var kindIndex = 0;
        var oncePanel = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        var repeatPanel = new StackPanel { Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
        var weeklyPanel = new StackPanel { Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
        var countdownPanel = new StackPanel { Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
        // The chip array is assigned through the out parameter only after BuildChoiceChips
        // returns, which is after the setter lambda is created. The lambda therefore checks it for
        // null.
        Border[]? kindChips = null;

        // Shows exactly one of the four kind panels, matching kindIndex.
        Action refreshKind = () =>
        {
            oncePanel.Visibility = kindIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            repeatPanel.Visibility = kindIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            weeklyPanel.Visibility = kindIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            countdownPanel.Visibility = kindIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
        };

        // The setter records the new index, restyles every chip so only the chosen one looks
        // selected, and then swaps the visible panel.
        var kindRow = BuildChoiceChips(new[] { "单次", "循环", "周期", "倒计时" },
            () => kindIndex,
            v => { kindIndex = v; if (kindChips is not null) for (var i = 0; i < kindChips.Length; i++) StyleChoiceChip(kindChips[i], i == kindIndex); refreshKind(); },
            out kindChips);
        panel.Children.Add(kindRow);

        // ---- 单次 ----
        oncePanel.Children.Add(FieldLabel("触发时间"));
        // 日期仅输入数字，斜杠由格式器自动补上；时间超过两位即显示 HH:mm。
        var dateBox = AutoFormatBox($"{start.Year:0000}/{start.Month:00}/{start.Day:00}", 8,
            digits => digits.Length <= 4 ? digits : digits.Length <= 6
                ? $"{digits[..4]}/{digits[4..]}"
                : $"{digits[..4]}/{digits[4..6]}/{digits[6..]}");
        dateBox.ToolTip = "只输数字即可，例如 20260831 → 2026/08/31";
        // Takes up to four digits. "16" stays as is, "163" becomes "16:3" and "1630" becomes
        // "16:30".
        var onceTimeBox = AutoFormatBox($"{start.Hour:00}:{start.Minute:00}", 4,
            digits => digits.Length <= 2 ? digits : $"{digits[..2]}:{digits[2..]}", width: 100);
        onceTimeBox.ToolTip = "只输数字即可，例如 1630 → 16:30";
        onceTimeBox.Margin = new Thickness(10, 0, 0, 0);
        var onceRow = new Grid();
        onceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        onceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(dateBox, 0);
        Grid.SetColumn(onceTimeBox, 1);
        onceRow.Children.Add(dateBox);
        onceRow.Children.Add(onceTimeBox);
        oncePanel.Children.Add(onceRow);
        oncePanel.Children.Add(Hint("日期与时间只需输入数字，斜杠和冒号会自动出现"));

        // ---- 循环 ----
        repeatPanel.Children.Add(FieldLabel("每隔"));
        // Three digits at most, so the repeat interval can be at most 999 units.
        var everyBox = NumBox("30", 3, 64);
        // 0 is minutes, 1 is hours and 2 is days. The add handler maps it with the switch on
        // unitIndex.
        var unitIndex = 0;
        Border[]? unitChips = null;
        var unitRow = BuildChoiceChips(new[] { "分钟", "小时", "天" }, () => unitIndex, v =>
        {
            unitIndex = v;
            if (unitChips is not null) for (var i = 0; i < unitChips.Length; i++) StyleChoiceChip(unitChips[i], i == unitIndex);
        }, out unitChips, equalWidth: false);
        unitRow.Margin = new Thickness(10, 0, 0, 0);
        var everyRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        everyRow.Children.Add(everyBox);
        everyRow.Children.Add(unitRow);
        repeatPanel.Children.Add(everyRow);

        repeatPanel.Children.Add(FieldLabel("首次触发", 12));
        // 默认「从现在开始」；想每天某时刻就切「从下一时刻」。
        int startModeIndex = 0;
        var startTimePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 0), Visibility = Visibility.Collapsed };
        Border[]? startModeChips = null;
        var startModeRow = BuildChoiceChips(new[] { "从现在开始", "从下一时刻" },
            () => startModeIndex,
            v =>
            {
                startModeIndex = v;
                if (startModeChips is not null) for (var i = 0; i < startModeChips.Length; i++) StyleChoiceChip(startModeChips[i], i == startModeIndex);
                startTimePanel.Visibility = startModeIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            }, out startModeChips);
        repeatPanel.Children.Add(startModeRow);
        var startTimeBox = AutoFormatBox($"{start.Hour:00}:{start.Minute:00}", 4,
            digits => digits.Length <= 2 ? digits : $"{digits[..2]}:{digits[2..]}", width: 100);
        startTimeBox.ToolTip = "下一个该时刻开始循环，例如 0900 → 09:00";
        startTimePanel.Children.Add(new TextBlock
        {
            Text = "时刻",
            FontSize = 12,
            Foreground = new SolidColorBrush(Muted),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            FontFamily = UiFont
        });
        startTimePanel.Children.Add(startTimeBox);
        startTimePanel.Margin = new Thickness(0, 10, 0, 0);
        repeatPanel.Children.Add(startTimePanel);
        repeatPanel.Children.Add(Hint("从现在：过一个间隔后首次响铃；从下一时刻：等到该点再开始，之后按间隔循环"));

        // ---- 周期 ----
        weeklyPanel.Children.Add(FieldLabel("重复日"));
        // 选 bit：0=周一 … 6=周日
        int weekMask = 127;
        var dayLabels = new[] { "一", "二", "三", "四", "五", "六", "日" };
        var weekWrap = new WrapPanel { Orientation = Orientation.Horizontal };
        var dayChips = new Border[7];
        // Restyles all seven day chips from the current mask. Only the every-day chip uses it,
        // because a single day click restyles just its own chip.
        void refreshDayChips()
        {
            for (var i = 0; i < 7; i++)
                StyleChoiceChip(dayChips[i], (weekMask & (1 << i)) != 0);
        }
        // 「每天」格
        var everyDayChip = MakeChoiceChip("每天", weekMask == 127, equalWidth: false);
        everyDayChip.Margin = new Thickness(0, 0, 6, 6);
        for (var i = 0; i < 7; i++)
        {
            // The for-loop variable is shared across iterations, so each handler needs its own
            // copy of the bit index.
            var bit = i;
            var chip = MakeChoiceChip("周" + dayLabels[i], (weekMask & (1 << bit)) != 0, equalWidth: false);
            chip.Margin = new Thickness(0, 0, 6, 6);
            chip.MinWidth = 38;
            chip.Padding = new Thickness(10, 8, 10, 8);
            chip.MouseLeftButtonDown += (_, e) =>
            {
                // XOR flips one day. For example, 127 ^ (1 << 2) = 123 clears Wednesday and
                // deselects the every-day chip. The mask can reach 0, which the add handler
                // rejects.
                weekMask ^= 1 << bit;
                StyleChoiceChip(chip, (weekMask & (1 << bit)) != 0);
                StyleChoiceChip(everyDayChip, weekMask == 127);
                // Marking the event handled stops the press from travelling further up the element
                // tree.
                e.Handled = true;
            };
            dayChips[i] = chip;
        }
        everyDayChip.MouseLeftButtonDown += (_, e) =>
        {
            weekMask = 127;
            refreshDayChips();
            StyleChoiceChip(everyDayChip, true);
            e.Handled = true;
        };

        weekWrap.Children.Add(everyDayChip);
        foreach (var c in dayChips) weekWrap.Children.Add(c);
        weeklyPanel.Children.Add(weekWrap);

        weeklyPanel.Children.Add(FieldLabel("响铃时刻", 8));
        // Start hour is already 0–23, so the clamp leaves it unchanged. The box uses the same
        // HH:mm formatter as the other time fields.
        var weeklyTimeBox = AutoFormatBox($"{Math.Clamp(start.Hour, 0, 23):00}:{start.Minute:00}", 4,
            digits => digits.Length <= 2 ? digits : $"{digits[..2]}:{digits[2..]}", width: 100);
        weeklyTimeBox.ToolTip = "每个启用日的响铃时刻，例如 0900 → 09:00";
        weeklyPanel.Children.Add(weeklyTimeBox);
        weeklyPanel.Children.Add(Hint("在选中的星期几，到该时刻响铃；停止后排下一启用日"));

        // ---- 倒计时（一次性）----
        countdownPanel.Children.Add(FieldLabel("倒计时时长"));
        // Four digits at most, so a countdown can be up to 9999 minutes or hours.
        var countdownEveryBox = NumBox("25", 4, 64);
        var countdownUnitIndex = 0; // 0=分钟 1=小时
        Border[]? countdownUnitChips = null;
        var countdownUnitRow = BuildChoiceChips(new[] { "分钟", "小时" }, () => countdownUnitIndex, v =>
        {
            countdownUnitIndex = v;
            if (countdownUnitChips is not null)
                for (var i = 0; i < countdownUnitChips.Length; i++) StyleChoiceChip(countdownUnitChips[i], i == countdownUnitIndex);
        }, out countdownUnitChips, equalWidth: false);
        countdownUnitRow.Margin = new Thickness(10, 0, 0, 0);
        var countdownRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        countdownRow.Children.Add(countdownEveryBox);
        countdownRow.Children.Add(countdownUnitRow);
        countdownPanel.Children.Add(countdownRow);

        // 快捷 chips：5 / 10 / 25 / 60 分钟
        void SetCountdownFromMinutes(int minutes)
        {
            // Whole hours of 60 minutes or more are shown in hours. For example, 60 becomes "1"
            // hour and 25 stays "25" minutes. The unit chips are restyled to match, while the
            // quick chips themselves never show as selected.
            if (minutes >= 60 && minutes % 60 == 0)
            {
                countdownEveryBox.Text = (minutes / 60).ToString();
                countdownUnitIndex = 1;
            }
            else
            {
                countdownEveryBox.Text = minutes.ToString();
                countdownUnitIndex = 0;
            }
            if (countdownUnitChips is not null)
                for (var i = 0; i < countdownUnitChips.Length; i++) StyleChoiceChip(countdownUnitChips[i], i == countdownUnitIndex);
        }
        var quickRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        foreach (var (label, minutes) in new[] { ("5 分", 5), ("10 分", 10), ("25 分", 25), ("1 小时", 60) })
        {
            var chip = MakeChoiceChip(label, false, equalWidth: false);
            chip.Margin = new Thickness(0, 0, 6, 6);
            chip.Padding = new Thickness(12, 8, 12, 8);
            var m = minutes;
            chip.MouseLeftButtonDown += (_, e) => { SetCountdownFromMinutes(m); e.Handled = true; };
            quickRow.Children.Add(chip);
        }
        countdownPanel.Children.Add(quickRow);
        countdownPanel.Children.Add(Hint("添加后立即开始倒计时，到时响铃一次；可在列表中重新开始"));

        panel.Children.Add(oncePanel);
        panel.Children.Add(repeatPanel);
        panel.Children.Add(weeklyPanel);
        panel.Children.Add(countdownPanel);

        // Fills the column width, and its click handler does all validation and saving for the
        // editor.
        var addButton = PrimaryButton("添加闹钟");
        addButton.Margin = new Thickness(0, 12, 0, 0);
        addButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        addButton.MinWidth = 128;
        // Only the branch for the current kindIndex runs. Each failed check writes a message to
        // _statusText and returns before Upsert, so nothing is saved.
        addButton.Click += (_, _) => {
            try
            {
                // Common fields for every kind. The kind-specific branch below sets Kind and
                // NextFireLocal.
                var item = new AlarmItem
                {
                    Note = noteBox.Text?.Trim() ?? "",
                    Enabled = true,
                    CreatedAtLocal = DateTime.Now
                };

                if (kindIndex == 1)
                {
                    // Fails for an empty box. Since NumBox accepts only digits, the `< 1` check is
                    // what rejects "0".
                    if (!int.TryParse(everyBox.Text?.Trim(), out var every) || every < 1)
                    {
                        _statusText.Text = "循环间隔请输入 ≥1 的整数";
                        return;
                    }
                    item.Kind = AlarmKind.Repeat;
                    item.RepeatEvery = every;
                    item.RepeatUnit = unitIndex switch
                    {
                        1 => AlarmRepeatUnit.Hour,
                        2 => AlarmRepeatUnit.Day,
                        _ => AlarmRepeatUnit.Minute
                    };
                    if (startModeIndex == 1)
                    {
                        if (!TryParseTime(startTimeBox.Text, out var tod))
                        {
                            _statusText.Text = "首次时刻无效，请填小时和分钟";
                            return;
                        }
                        item.RepeatStartMode = AlarmRepeatStartMode.FromNextClockTime;
                        item.RepeatStartHour = tod.Hours;
                        item.RepeatStartMinute = tod.Minutes;
                    }
                    else
                    {
                        item.RepeatStartMode = AlarmRepeatStartMode.FromNow;
                    }
                    // Called after the start mode and its hour and minute are set, so the item's
                    // ComputeRepeatFirstFire sees the final values, with the current time passed
                    // in.
                    item.NextFireLocal = item.ComputeRepeatFirstFire(DateTime.Now);
                }
                else if (kindIndex == 2)
                {
                    // Checked first so a weekly alarm with no days is refused before the time is
                    // parsed. The same seven-bit mask is then stored on the item.
                    if ((weekMask & 0b1111111) == 0)
                    {
                        _statusText.Text = "请至少选择一天";
                        return;
                    }
                    if (!TryParseTime(weeklyTimeBox.Text, out var wt))
                    {
                        _statusText.Text = "响铃时刻无效，请填小时和分钟";
                        return;
                    }
                    item.Kind = AlarmKind.Weekly;
                    item.WeekDaysMask = weekMask & 0b1111111;
                    item.WeeklyHour = wt.Hours;
                    item.WeeklyMinute = wt.Minutes;
                    item.NextFireLocal = item.ComputeNextWeeklyFire(DateTime.Now);
                    // A weekly alarm is refused when the item's ComputeNextWeeklyFire returns no
                    // time.
                    if (item.NextFireLocal is null)
                    {
                        _statusText.Text = "无法计算下次响铃时间";
                        return;
                    }
                }
                else if (kindIndex == 3)
                {
                    if (!int.TryParse(countdownEveryBox.Text?.Trim(), out var cdEvery) || cdEvery < 1)
                    {
                        _statusText.Text = "倒计时时长请输入 ≥1 的整数";
                        return;
                    }
                    item.Kind = AlarmKind.Countdown;
                    item.RepeatEvery = cdEvery;
                    // Countdowns only offer minutes or hours. Any index other than 1 means
                    // minutes.
                    item.RepeatUnit = countdownUnitIndex == 1 ? AlarmRepeatUnit.Hour : AlarmRepeatUnit.Minute;
                    item.NextFireLocal = item.ComputeCountdownFire(DateTime.Now);
                }
                else if (kindIndex == 0)
                {
                    if (!TryParseDate(dateBox.Text, out var d))
                    {
                        _statusText.Text = "日期无效，请填完整年月日";
                        return;
                    }
                    if (!TryParseTime(onceTimeBox.Text, out var tod))
                    {
                        _statusText.Text = "时间无效，请填小时和分钟";
                        return;
                    }
                    // Joins the parsed date and time. The check below then requires a moment
                    // strictly in the future: 16:30 today, entered at 16:30:20, is refused.
                    var dt = d.Date + tod;
                    if (dt <= DateTime.Now)
                    {
                        _statusText.Text = "单次闹钟时间需晚于现在";
                        return;
                    }
                    item.Kind = AlarmKind.Once;
                    item.OnceAtLocal = dt;
                    item.NextFireLocal = dt;
                }
                else
                {
                    _statusText.Text = "请选择闹钟类型";
                    return;
                }

                // After saving, only the note is cleared. Kind, times and day choices stay, so a
                // similar alarm can be added next, and the list is rebuilt to show the new entry.
                _service.Upsert(item);
                // 清空备注，准备添加下一条
                noteBox.Text = "";
                _statusText.Text = "已添加闹钟";
                RefreshList();
            }
            catch (Exception ex)
            {
                // Any exception from building or saving the item is shown in the status line and
                // logged, rather than escaping the click handler.
                _statusText.Text = ex.Message;
                AppLog.Warn("Add alarm: " + ex.Message);
            }
        };

        return (panel, addButton);
    }

    /// <summary>
    /// Small muted text under a field group that wraps to the column width.
    /// </summary>
    private static TextBlock Hint(string text)
        => new()
        {
            Text = text,
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0),
            Foreground = new SolidColorBrush(Muted),
            TextWrapping = TextWrapping.Wrap,
            FontFamily = UiFont
        };

    /// <summary>用 chip 行表示单选（替代 RadioButton，易点且不变形）。</summary>
    private static FrameworkElement BuildChoiceChips(string[] labels, Func<int> getIndex, Action<int> setIndex, out Border[] chips, bool equalWidth = true)
    {
        // Chips are stored in label order so callers can restyle them by index. A click only calls
        // setIndex, and each caller's setter is responsible for restyling the chips.
        chips = new Border[labels.Length];
        Panel parent;
        if (equalWidth)
        {
            // 4 项及以上用 2×2；其它用一行
            UniformGrid g = labels.Length >= 4 ? new UniformGrid { Rows = 2, Columns = 2 } : new UniformGrid { Rows = 1, Columns = labels.Length };
            parent = g;
        }
        else
        {
            parent = new StackPanel { Orientation = Orientation.Horizontal };
        }

        for (var i = 0; i < labels.Length; i++)
        {
            var idx = i;
            // getIndex is read at build time to pick the initially selected chip.
            var chip = MakeChoiceChip(labels[i], getIndex() == i, equalWidth);
            // 用 Margin 近似设计稿间距：2x2 网格每格右/下 6，单行从第二格起左 6，非等宽右 8
            if (!equalWidth) chip.Margin = new Thickness(0, 0, 8, 0);
            else if (labels.Length >= 4) chip.Margin = new Thickness(0, 0, 6, 6);
            else if (i > 0) chip.Margin = new Thickness(6, 0, 0, 0);

            chip.MouseLeftButtonDown += (_, e) =>
            {
                // Handing the index to the caller keeps this builder free of selection state.
                setIndex(idx);
                e.Handled = true;
            };
            chips[i] = chip;
            parent.Children.Add(chip);
        }
        return parent;
    }

    /// <summary>
    /// Tag "chip" is what exempts chips from window dragging. With equal width, the chip stretches
    /// to fill its UniformGrid cell; otherwise it sizes to its text.
    /// </summary>
    private static Border MakeChoiceChip(string text, bool selected, bool equalWidth)
    {
        var inner = new TextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            FontFamily = UiFont,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var chip = new Border
        {
            Tag = "chip",
            Child = inner,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            Cursor = Cursors.Hand,
            MinHeight = 36,
            HorizontalAlignment = equalWidth ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            Background = Brushes.Transparent
        };
        StyleChoiceChip(chip, selected);
        return chip;
    }

    /// <summary>
    /// Restyles in place with new brushes. Selected chips get a dark fill, an Accent border 1.5
    /// wide and Accent text; unselected chips use FieldBg, a Line border 1 wide and Text colour.
    /// </summary>
    private static void StyleChoiceChip(Border chip, bool selected)
    {
        chip.Background = new SolidColorBrush(selected ? Color.FromRgb(0x1A, 0x3A, 0x3A) : FieldBg);
        chip.BorderBrush = new SolidColorBrush(selected ? Accent : Line);
        chip.BorderThickness = new Thickness(selected ? 1.5 : 1);
        if (chip.Child is TextBlock tb)
            tb.Foreground = new SolidColorBrush(selected ? Accent : Text);
    }

    /// <summary>
    /// Rebuilds the whole list from the service. _countdowns is cleared along with the rows so the
    /// timer never updates text blocks that are no longer shown.
    /// </summary>
    private void RefreshList()
    {
        _listPanel.Children.Clear();
        _countdowns.Clear();
        // Enabled alarms come first, because descending order on a bool puts true first. Within
        // each group, the soonest comes first, and a null NextFireLocal counts as
        // DateTime.MaxValue, so unscheduled alarms go last.
        var items = _service.Snapshot()
            .OrderByDescending(x => x.Enabled)
            .ThenBy(x => x.NextFireLocal ?? DateTime.MaxValue)
            .ToList();
        _listCountText.Text = items.Count == 0 ? "暂无" : $"{items.Count} 条";

        if (items.Count == 0)
        {
            _listPanel.Children.Add(new TextBlock
            {
                Text = "暂无闹钟，在左侧添加一条吧。",
                FontSize = 12,
                Foreground = new SolidColorBrush(Muted),
                Margin = new Thickness(0, 12, 0, 0),
                FontFamily = UiFont
            });
            return;
        }

        foreach (var item in items)
            _listPanel.Children.Add(BuildRow(item));
    }

    /// <summary>
    /// Runs on each timer tick and rewrites each row's text from the values captured at the last
    /// rebuild.
    /// </summary>
    private void UpdateCountdowns()
    {
        foreach (var (text, next, enabled) in _countdowns)
            text.Text = FormatRemaining(next, enabled);
    }

    /// <summary>
    /// The checks run in order: disabled, unscheduled, due, then the largest unit that applies.
    /// </summary>
    private static string FormatRemaining(DateTime? next, bool enabled)
    {
        if (!enabled) return "已关闭";
        if (next is null) return "未排程";
        var ts = next.Value - DateTime.Now;
        // A due or past time shows the about-to-ring text until a rebuild brings a new
        // NextFireLocal.
        if (ts.TotalSeconds <= 0) return "即将响铃…";
        // Uses the component parts of the interval. For example, 26 h 5 min 30 s shows as 1 day 2
        // hours 5 minutes, and the seconds are dropped at this scale.
        if (ts.TotalDays >= 1) return $"还有 {ts.Days} 天 {ts.Hours} 小时 {ts.Minutes} 分";
        if (ts.TotalHours >= 1) return $"还有 {ts.Hours} 小时 {ts.Minutes} 分 {ts.Seconds} 秒";
        if (ts.TotalMinutes >= 1) return $"还有 {ts.Minutes} 分 {ts.Seconds} 秒";
        // Under a minute, the value is rounded up, so 0.4 s shows as 1 second and 59.2 s shows as
        // 60 seconds.
        return $"还有 {Math.Max(1, (int)Math.Ceiling(ts.TotalSeconds))} 秒";
    }

    /// <summary>
    /// Builds one card with the text on the left and the controls on the right. Each control calls
    /// the service with item.Id and then rebuilds the whole list, because the cards do not update
    /// themselves.
    /// </summary>
    private UIElement BuildRow(AlarmItem item)
    {
        var card = new Border
        {
            Background = new SolidColorBrush(Surface),
            BorderBrush = new SolidColorBrush(Line),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 12, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Opacity = item.Enabled ? 1 : 0.7
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.Note) ? "未命名提醒" : item.Note,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Text),
            FontFamily = UiFont,
            TextWrapping = TextWrapping.Wrap
        });
        textStack.Children.Add(new TextBlock
        {
            Text = item.ScheduleLabel + (item.Enabled ? "" : " · 已关闭"),
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = new SolidColorBrush(Muted),
            FontFamily = UiFont,
            TextWrapping = TextWrapping.Wrap
        });
        var countdown = new TextBlock
        {
            Text = FormatRemaining(item.NextFireLocal, item.Enabled),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 0),
            Foreground = new SolidColorBrush(item.Enabled ? Accent : Muted),
            FontFamily = UiFont
        };
        // Registers the text block so the one-second timer keeps it current until the next
        // rebuild.
        _countdowns.Add((countdown, item.NextFireLocal, item.Enabled));
        textStack.Children.Add(countdown);
        Grid.SetColumn(textStack, 0);
        grid.Children.Add(textStack);

        var button = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        var enableHint = new TextBlock
        {
            Text = "启用",
            FontSize = 12,
            Foreground = new SolidColorBrush(Muted),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            FontFamily = UiFont
        };
        button.Children.Add(enableHint);
        var toggle = BuildToggle(item.Enabled);
        // Writes the opposite of the Enabled value captured when this row was built, then rebuilds
        // so the toggle and opacity reflect the new state. The handler runs on button release.
        toggle.MouseLeftButtonUp += (_, e) =>
        {
            _service.SetEnabled(item.Id, !item.Enabled);
            RefreshList();
            e.Handled = true;
        };
        button.Children.Add(toggle);
        // 「从现在」：循环闹钟按当前时间重新计时
        if (item.Kind == AlarmKind.Repeat)
        {
            var fromNow = BuildFromNowButton();
            // The list is rebuilt only when the service reports that the restart happened.
            fromNow.MouseLeftButtonUp += (_, e) =>
            {
                if (_service.RestartRepeatFromNow(item.Id))
                {
                    _statusText.Text = "已按当前时间重新计时";
                    RefreshList();
                }
                e.Handled = true;
            };
            button.Children.Add(fromNow);
        }
        // 仅周期/循环闹钟提供“跳过”
        if (item.Kind is AlarmKind.Weekly or AlarmKind.Repeat)
        {
            var skip = BuildSkipButton();
            // A disabled alarm gets a dimmed skip button that is not enabled. The handler also
            // returns early when the captured item is disabled.
            skip.IsEnabled = item.Enabled;
            skip.Opacity = item.Enabled ? 1 : 0.45;
            skip.MouseLeftButtonUp += (_, e) =>
            {
                if (!item.Enabled) { e.Handled = true; return; }
                if (_service.SkipNext(item.Id)) { _statusText.Text = "已跳过下一次响铃"; RefreshList(); }
                e.Handled = true;
            };
            button.Children.Add(skip);
        }
        else if (item.Kind == AlarmKind.Countdown)
        {
            var restart = BuildRestartButton();
            restart.MouseLeftButtonUp += (_, e) =>
            {
                if (_service.RestartCountdown(item.Id)) { _statusText.Text = "倒计时已重新开始"; RefreshList(); }
                e.Handled = true;
            };
            button.Children.Add(restart);
        }
        var del = BuildDeleteButton();
        // Deletes on a single release with no confirmation step, then rebuilds the list.
        del.MouseLeftButtonUp += (_, e) =>
        {
            _service.Delete(item.Id);
            _statusText.Text = "已删除";
            RefreshList();
            e.Handled = true;
        };
        button.Children.Add(del);
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);

        card.Child = grid;
        return card;
    }

    /// <summary>重开倒计时按钮。</summary>
    private static Border BuildRestartButton()
    {
        // An icon plus a label in Accent, wrapped in a tagged Border. The caller attaches the
        // click handler, and the Tag "restart" keeps presses on it from dragging the window.
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(new TextBlock
        {
            Text = "\uE768",
            FontFamily = IconFont,
            FontSize = 12,
            Foreground = new SolidColorBrush(Accent),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        });
        inner.Children.Add(new TextBlock
        {
            Text = "重开",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Accent),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = UiFont
        });
        return new Border
        {
            Tag = "restart",
            Child = inner,
            Cursor = Cursors.Hand,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x3A, 0x3A)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x7A, 0x76)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            ToolTip = "重新开始倒计时"
        };
    }

    /// <summary>“从现在”快捷按钮：把已有的循环闹钟按当前时间重新计时一次。</summary>
    private static Border BuildFromNowButton()
    {
        // Same construction and styling as the restart button. The caller wires it to
        // RestartRepeatFromNow, and the Tag "fromNow" exempts it from dragging.
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(new TextBlock
        {
            Text = "\uE72C",
            FontFamily = IconFont,
            FontSize = 12,
            Foreground = new SolidColorBrush(Accent),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        });
        inner.Children.Add(new TextBlock
        {
            Text = "从现在",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Accent),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = UiFont
        });
        return new Border
        {
            Tag = "fromNow",
            Child = inner,
            Cursor = Cursors.Hand,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x3A, 0x3A)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x7A, 0x76)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            ToolTip = "按当前时间重新计时（下次 = 现在 + 间隔）"
        };
    }

    /// <summary>“跳过”按钮：跳过下一次响铃（周期/循环用）。</summary>
    private static Border BuildSkipButton()
    {
        // Same construction and styling as the restart button. The caller wires it to SkipNext and
        // may disable it, and the Tag "skip" exempts it from dragging.
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(new TextBlock
        {
            Text = "\uE893",
            FontFamily = IconFont,
            FontSize = 12,
            Foreground = new SolidColorBrush(Accent),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        });
        inner.Children.Add(new TextBlock
        {
            Text = "跳过",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Accent),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = UiFont
        });
        return new Border
        {
            Tag = "skip",
            Child = inner,
            Cursor = Cursors.Hand,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x3A, 0x3A)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x7A, 0x76)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            ToolTip = "跳过下一次响铃，排到再下一次"
        };
    }

    /// <summary>删除按钮（设计稿 .icon-btn.danger）：红软底 + 红细边 + 红 trash 图标。</summary>
    private static Border BuildDeleteButton()
    {
        // A fixed 30×30 square, so it keeps its size whatever the row's text length. The Tag
        // "delete" exempts it from dragging.
        var icon = new TextBlock
        {
            Text = "\uE74D",
            FontFamily = IconFont,
            FontSize = 12,
            Foreground = new SolidColorBrush(Danger),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return new Border
        {
            Tag = "delete",
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(DangerSoft),
            BorderBrush = new SolidColorBrush(DangerLine),
            BorderThickness = new Thickness(1),
            Child = icon,
            Cursor = Cursors.Hand,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "删除"
        };
    }

    /// <summary>
    /// Visual only, because the toggle never changes its own state. A click triggers a list
    /// rebuild, which draws a new toggle from the updated value.
    /// </summary>
    private static Border BuildToggle(bool on)
    {
        // 设计稿：强调色底白点偏右=开；灰底白点偏左=关（点击整块）
        var box = new Border
        {
            Tag = "toggle",
            Width = 40,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = new SolidColorBrush(on ? Accent : Color.FromRgb(0x4A, 0x52, 0x5C)),
            Cursor = Cursors.Hand,
            ToolTip = on ? "点击关闭" : "点击启用",
            VerticalAlignment = VerticalAlignment.Center
        };
        // The knob's alignment encodes the state: right means on, left means off. The 3-pixel side
        // margins keep it inside the 22-pixel-high track.
        var inner = new Ellipse
        {
            Width = 16,
            Height = 16,
            Fill = Brushes.White,
            HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(3, 0, 3, 0),
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 0, Opacity = 0.25 }
        };
        box.Child = inner;
        return box;
    }

    /// <summary>
    /// Bold field caption. Callers pass a top margin to space a caption from the group above it.
    /// </summary>
    private static TextBlock FieldLabel(string text, double top = 0)
        => new()
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Text),
            Margin = new Thickness(0, top, 0, 8),
            FontFamily = UiFont
        };

    /// <summary>数字输入框：只允许输入或粘贴数字。</summary>
    private static TextBox NumBox(string text, int maxLen, double width)
    {
        // The box caps input length with MaxLength and centres the number.
        var box = DarkTextBox(text, width);
        box.MaxLength = maxLen;
        box.HorizontalContentAlignment = HorizontalAlignment.Center;
        // Typed text is refused unless every character is a digit.
        box.PreviewTextInput += (_, e) => e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
        // The whole paste is cancelled when the data is not text or the text has any non-digit.
        // For example, "30 " with a trailing space is refused.
        DataObject.AddPastingHandler(box, (_, e) =>
        {
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                var t = e.DataObject.GetData(DataFormats.Text) as string ?? "";
                if (!Regex.IsMatch(t, "^[0-9]+$")) e.CancelCommand();
            }
            else e.CancelCommand();
        });
        return box;
    }

    /// <summary>
    /// 自动格式化输入框：
    /// - 只允许输入数字，粘贴时也只保留数字
    /// - <paramref name="format"/> 根据当前纯数字串生成带分隔符的文本（如 YYYY/MM/DD、HH:mm）
    /// </summary>
    private static TextBox AutoFormatBox(string initial, int maxDigits, Func<string, string> format, double width = double.NaN)
    {
        // Keeps the box text as formatted digits through typing, backspace, paste and any other
        // edit. Every path ends in apply.
        var box = DarkTextBox(initial, width: width);
        // Set while apply writes Text, so the TextChanged handler does not reformat that write
        // again.
        var updating = false;

        // 内部更新：从原始输入（任意含数字的字符串）重建、重设光标
        void apply(string raw, int caretHint)
        {
            // Strips non-digits, cuts to maxDigits, formats, writes the text and clamps the caret.
            // For a date box, "2026/0831x9" becomes digits 202608319, is cut to 8 digits and shows
            // as "2026/08/31".
            var digits = Regex.Replace(raw ?? "", @"\D", "");
            if (digits.Length > maxDigits) digits = digits[..maxDigits];
            var formatted = format(digits);
            updating = true;
            box.Text = formatted;
            updating = false;

            // 把光标限制在文本范围内
            var target = Math.Min(formatted.Length, Math.Max(0, caretHint));
            try { box.CaretIndex = target; } catch { /* ignore */ }
        }

        // Takes over all typing. Non-digits are swallowed, and digits are inserted by hand so the
        // separators can be rebuilt around them.
        box.PreviewTextInput += (_, e) =>
        {
            if (!Regex.IsMatch(e.Text, "^[0-9]+$")) { e.Handled = true; return; }
            e.Handled = true;
            var caret = box.SelectionStart;
            var selLen = box.SelectionLength;
            var oldText = box.Text ?? "";
            // Replaces any selection with the typed digits inside the formatted text.
            var merged = oldText.Remove(caret, selLen).Insert(caret, e.Text);
            // 新输入后的 caret 应位于："已输入数字串" 的末尾
            // 先把 merged 中已有的分隔符剔除统计出输入后的新数字个数
            var newDigitCount = Regex.Replace(merged.Substring(0, Math.Min(caret + e.Text.Length, merged.Length)), @"\D", "").Length;
            // Used only to find the caret position. apply formats the digits again from merged.
            var rebuilt = format(Regex.Replace(merged, @"\D", "").Length > maxDigits
                ? Regex.Replace(merged, @"\D", "").Substring(0, maxDigits)
                : Regex.Replace(merged, @"\D", ""));
            // 让光标落在 rebuilt 中对应 newDigitCount 数字的后面
            var ci = 0; var seen = 0;
            // Walks the rebuilt text until it has passed newDigitCount digits. Typing "3" at the
            // end of "2026/08" gives newDigitCount 7 and rebuilt "2026/08/3", so ci ends at 9.
            // When truncation drops digits, the loop runs to the end of the text.
            foreach (var ch in rebuilt)
            {
                ci++;
                if (char.IsDigit(ch))
                {
                    seen++;
                    if (seen >= newDigitCount) break;
                }
            }
            apply(merged, ci);
        };

        // Only Backspace is intercepted. Delete, cut and similar edits go through the default
        // editing and are reformatted by TextChanged.
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Back) return;
            var caret = box.SelectionStart;
            var selLen = box.SelectionLength;
            var oldText = box.Text ?? "";
            // With a selection, removes it, reformats and leaves the caret at the selection start.
            if (selLen > 0)
            {
                e.Handled = true;
                var removed = oldText.Remove(caret, selLen);
                apply(removed, caret);
                return;
            }
            // At the start of the text there is nothing to delete, so the key passes through
            // unhandled.
            if (caret <= 0) return;
            e.Handled = true;
            // 删除光标左侧最近的数字（跳过中间的分隔符）
            var i = caret - 1;
            while (i >= 0 && !char.IsDigit(oldText[i])) i--;
            // When only separators lie to the left of the caret, the key is already handled and
            // nothing is removed.
            if (i < 0) return;
            // Removes the digit together with any separators after it. In "2026/08", with the
            // caret just after the slash, this removes "6/" and apply shows "2020/8" with the
            // caret at 3.
            var removedText = oldText.Remove(i, caret - i);
            apply(removedText, i);
        };

        // The default paste is always cancelled. Text data is merged at the caret instead, and
        // other data is simply dropped.
        DataObject.AddPastingHandler(box, (_, e) =>
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text)) { e.CancelCommand(); return; }
            e.CancelCommand();
            var t = e.DataObject.GetData(DataFormats.Text) as string ?? "";
            var caret = box.SelectionStart;
            var selLen = box.SelectionLength;
            var merged = (box.Text ?? "").Remove(caret, selLen).Insert(caret, t);
            var digits = Regex.Replace(merged, @"\D", "");
            if (digits.Length > maxDigits) digits = digits[..maxDigits];
            // Computed only for its length, so the caret lands at the end of the pasted result.
            var rebuilt = format(digits);
            // 光标放到末尾
            apply(merged, rebuilt.Length);
        });

        // Catches edits the other handlers do not cover and reformats them using the current caret
        // position.
        box.TextChanged += (_, _) =>
        {
            if (updating) return;
            apply(box.Text, box.CaretIndex);
        };

        return box;
    }

    /// <summary>
    /// Tries the eight-digit form first, then exact invariant patterns, then a current-culture
    /// parse. For example, "2026/08/31" is split into 2026, 08 and 31.
    /// </summary>
    private static bool TryParseDate(string? text, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // 纯数字 8 位 YYYYMMDD：直接拆段解析
        var digits = Regex.Replace(text, @"\D", "");
        // DaysInMonth rejects impossible days, such as 31 in a 30-day month. Input with fewer or
        // more than eight digits skips this branch.
        if (digits.Length == 8
            && int.TryParse(digits[..4], out var y)
            && int.TryParse(digits.Substring(4, 2), out var m)
            && int.TryParse(digits.Substring(6, 2), out var d)
            && m is >= 1 and <= 12
            && d >= 1 && d <= DateTime.DaysInMonth(y, m))
        {
            date = new DateTime(y, m, d);
            return true;
        }
        return DateTime.TryParseExact(text.Trim(),
                   new[] { "yyyy-MM-dd", "yyyy/M/d", "yyyy/MM/dd", "yyyy-M-d", "yyyy/M/dd", "yyyy/MM/d" },
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out date)
               || DateTime.TryParse(text.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Three or four digits are read as HHmm, with three digits getting a leading zero, so "930"
    /// becomes 09:30. One or two digits alone match none of the later patterns either, so the call
    /// returns false.
    /// </summary>
    private static bool TryParseTime(string? text, out TimeSpan tod)
    {
        tod = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // 纯数字 3~4 位 HHmm：0900 → 09:00
        var digits = Regex.Replace(text, @"\D", "");
        if (digits.Length is 3 or 4)
        {
            var padded = digits.Length == 3 ? "0" + digits : digits;
            // Hours must be 0–23 and minutes 0–59. Out-of-range values fall through to the text
            // patterns.
            if (int.TryParse(padded[..2], out var h) && int.TryParse(padded[2..], out var mi) && h is >= 0 and <= 23 && mi is >= 0 and <= 59)
            {
                tod = new TimeSpan(h, mi, 0);
                return true;
            }
        }
        text = text.Trim();
        if (TimeSpan.TryParseExact(text, @"hh\:mm", CultureInfo.InvariantCulture, out tod)) return true;
        if (TimeSpan.TryParseExact(text, @"h\:mm", CultureInfo.InvariantCulture, out tod)) return true;
        // A last attempt through DateTime with 24-hour patterns, keeping only the time-of-day
        // part.
        if (DateTime.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            || DateTime.TryParseExact(text, "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
        {
            tod = dt.TimeOfDay;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A NaN width means no fixed width, so the box stretches to its container. Every box gets a
    /// fresh copy of the dark template.
    /// </summary>
    private static TextBox DarkTextBox(string text, double width = double.NaN)
    {
        var box = new TextBox
        {
            Text = text,
            Height = 36,
            Width = width,
            Padding = new Thickness(10, 0, 10, 0),
            FontSize = 13,
            FontFamily = UiFont,
            Background = new SolidColorBrush(FieldBg),
            Foreground = new SolidColorBrush(Text),
            BorderThickness = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            CaretBrush = new SolidColorBrush(Accent),
            SelectionBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x27, 0xD9, 0xD0))
        };
        if (double.IsNaN(width)) box.HorizontalAlignment = HorizontalAlignment.Stretch;
        box.Template = CreateDarkFieldTemplate();
        return box;
    }

    /// <summary>
    /// 自定义 TextBox 控件模板：去掉默认的厚边框 + 聚焦 outline，
    /// 改为深色细描边 + 聚焦时亮青描边。
    /// </summary>
    private static ControlTemplate CreateDarkFieldTemplate()
    {
        // The ScrollViewer must be named PART_ContentHost, because TextBox renders its editable
        // text into the element with that name. The outer Border is named Bd so the focus trigger
        // can target it.
        var template = new ControlTemplate(typeof(TextBox));

        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Bd";
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(TextBox.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Line));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(TextBox.PaddingProperty));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        var scrollViewer = new FrameworkElementFactory(typeof(ScrollViewer));
        scrollViewer.Name = "PART_ContentHost";
        scrollViewer.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(scrollViewer);

        template.VisualTree = border;

        var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        // While the box has keyboard focus, the Line border changes to Accent.
        focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Accent), "Bd"));
        template.Triggers.Add(focusTrigger);

        return template;
    }

    /// <summary>
    /// Accent fill with AccentInk text on a template with rounded corners of radius 8.
    /// </summary>
    private static Button PrimaryButton(string content)
    {
        var btn = new Button
        {
            Content = content,
            Height = 36,
            Padding = new Thickness(18, 0, 18, 0),
            Background = new SolidColorBrush(Accent),
            Foreground = new SolidColorBrush(AccentInk),
            BorderThickness = new Thickness(0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            FontFamily = UiFont,
            Cursor = Cursors.Hand,
            Template = CreateRoundedButtonTemplate(8)
        };
        return btn;
    }

    /// <summary>
    /// A 28×28 button with corner radius 14 renders as a circle.
    /// </summary>
    private static Button RoundIconButton(string glyph)
    {
        var btn = new Button
        {
            Content = new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                FontSize = 11,
                Foreground = new SolidColorBrush(Muted),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            },
            Width = 28,
            Height = 28,
            Background = new SolidColorBrush(Surface),
            BorderBrush = new SolidColorBrush(Line),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            Template = CreateRoundedButtonTemplate(14)
        };
        return btn;
    }

    /// <summary>
    /// Background, BorderBrush and BorderThickness are bound to the button, so each button's own
    /// values show through. Hovering fades the whole border, content included, to 0.88 opacity.
    /// </summary>
    private static ControlTemplate CreateRoundedButtonTemplate(double radius)
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Bd";
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        contentFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(contentFactory);
        template.VisualTree = border;

        var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.OpacityProperty, 0.88, "Bd"));
        template.Triggers.Add(trigger);
        return template;
    }
}
