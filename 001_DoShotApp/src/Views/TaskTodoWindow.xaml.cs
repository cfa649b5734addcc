using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DoShot.App.Services.Cloud;

namespace DoShot.App.Views;

/// <summary>
/// 我的进行中任务：完成后点「上传完成状态」批量提交；贴屏隐藏仅露 10px。
/// </summary>
public sealed partial class TaskTodoWindow : Window
{
    /// <summary>
    /// Single open window; ShowOrRefresh creates it and the Closed handler sets it back to null, so
    /// the next call builds a fresh one.
    /// </summary>
    private static TaskTodoWindow? _instance;

    /// <summary>
    /// Fallback size used when the saved width or height is missing, not a number, or below the
    /// minimum.
    /// </summary>
    private const double DefaultWidth   = 340;
    private const double DefaultHeight  = 420;
    /// <summary>
    /// Serves as the minimum for both width and height while expanded; CollapseToEdge lifts it and
    /// ExpandFromEdge puts it back.
    /// </summary>
    private const double ExpandedMinHeight = 280;
    /// <summary>
    /// Thickness in pixels of the strip left on screen when the card is collapsed against an edge.
    /// </summary>
    private const double PeekSize       = 10;
    /// <summary>
    /// A window whose nearest work-area edge is at most this many pixels away gets docked to that
    /// edge by SnapIfNearEdge.
    /// </summary>
    private const double EdgeSnapPx     = 28;
    /// <summary>
    /// Wait after the mouse leaves a docked card before it collapses; the tick checks the mouse
    /// again, so briefly passing out and back in does not hide it.
    /// </summary>
    private const double AutoHideDelayMs = 650;
    /// <summary>
    /// Hit-strip thickness for the resize handles.
    /// </summary>
    private const double ResizeHit      = 6;

    private readonly StackPanel _listPanel;
    private readonly TextBlock _statusText;
    private readonly Button _uploadBtn;
    private readonly Border _shell;
    private readonly Grid _chrome;
    /// <summary>
    /// One-shot timer: it stops itself on each tick, so each Start gives a single collapse attempt.
    /// </summary>
    private readonly DispatcherTimer _hideTimer;

    /// <summary>
    /// True while the window is shrunk to the peek strip; the location, size and close handlers
    /// skip bound updates while it is set, so the strip geometry never overwrites the remembered
    /// expanded bounds.
    /// </summary>
    private bool _collapsed;
    private DockEdge _dock = DockEdge.None;
    /// <summary>
    /// Full-size bounds of the card, kept while collapsed so ExpandFromEdge can restore them and
    /// PersistBounds can save them instead of the strip size.
    /// </summary>
    private double _expandedLeft;
    private double _expandedTop;
    private double _expandedWidth = DefaultWidth;
    private double _expandedHeight = DefaultHeight;
    /// <summary>
    /// Shared by ReloadAsync and UploadCheckedAsync so only one network operation runs at a time;
    /// it also keeps MouseLeave from starting the hide timer.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set between BeginResize and EndResize; it blocks card dragging, auto-collapse and the
    /// location and size handlers while OnResizeMove sets bounds itself.
    /// </summary>
    private bool _resizing;
    private ResizeDir _resizeDir = ResizeDir.None;
    /// <summary>
    /// Screen point and window bounds captured when a resize starts; OnResizeMove always measures
    /// from these, so the mouse offset never builds up across moves.
    /// </summary>
    private Point _resizeStartScreen;
    private double _resizeStartLeft;
    private double _resizeStartTop;
    private double _resizeStartWidth;
    private double _resizeStartHeight;
    /// <summary>
    /// Debounce timer: SchedulePersist restarts it on every move or size change, so settings are
    /// written once, 400 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _persistTimer;

    /// <summary>
    /// Flags, so a corner handle combines one horizontal and one vertical edge, for example Left |
    /// Top.
    /// </summary>
    [Flags]
    private enum ResizeDir
    {
        None = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8,
    }

    /// <summary>
    /// Rows currently shown, in display order; RebuildList rebuilds every visual from this list,
    /// and upload removes the completed rows from it.
    /// </summary>
    private readonly List<TodoRow> _rows = new();
    /// <summary>
    /// Every resize handle, so they can be hidden together while collapsed.
    /// </summary>
    private readonly List<Border> _resizeHandles = new();

    private TaskTodoWindow()
    {
        // Saved size is clamped into 280–900 wide and 280–1200 high; a stored value of 0 or NaN
        // falls back to 340×420.
        var settings = DoShot.Core.Settings.SettingsStore.Load();
        var w = Clamp(settings.TaskTodoWidth, ExpandedMinHeight, 900, DefaultWidth);
        var h = Clamp(settings.TaskTodoHeight, ExpandedMinHeight, 1200, DefaultHeight);

        Title = "我的进行中任务";
        Width = w;
        Height = h;
        MinWidth = ExpandedMinHeight;
        MinHeight = ExpandedMinHeight;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // The native resize border is turned off because the window is borderless and transparent;
        // resizing goes through the handle Borders added below.
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        _expandedWidth = w;
        _expandedHeight = h;

        // Root grid that layers the shell card and the resize handles in the same cell, with the
        // handles added later so they lie above the card.
        _chrome = new Grid();
        Content = _chrome;

        _shell = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF)),
            CornerRadius = new CornerRadius(14),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE6, 0xE9, 0xEE)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(6), // 为缩放句柄留出余量
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 22,
                ShadowDepth = 0,
                Opacity = 0.18,
            },
        };
        // The shell is added before the handles so the handles, sitting in its 6 px margin,
        // receive mouse input over the card's edge.
        _chrome.Children.Add(_shell);
        AddResizeHandles();

        var grid = new DockPanel { Margin = new Thickness(12) };
        _shell.Child = grid;

        var headerRow = BuildHeader(out _uploadBtn, out _statusText);
        DockPanel.SetDock(headerRow, Dock.Top);
        grid.Children.Add(headerRow);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 8, 0, 0),
        };
        _listPanel = new StackPanel();
        scroll.Content = _listPanel;
        grid.Children.Add(scroll);

        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(AutoHideDelayMs) };
        // A tick collapses only if the card is still docked, the mouse has not come back and no
        // resize is underway.
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            if (_dock != DockEdge.None && !IsMouseOver && !_resizing)
                CollapseToEdge();
        };

        _persistTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _persistTimer.Tick += (_, _) =>
        {
            _persistTimer.Stop();
            PersistBounds();
        };

        // Entering a collapsed strip expands it at once, and entering an expanded card cancels a
        // pending collapse.
        MouseEnter += (_, _) =>
        {
            _hideTimer.Stop();
            if (_collapsed) ExpandFromEdge();
        };
        MouseLeave += (_, _) =>
        {
            // Auto-hide is only armed for a docked card and not during a fetch, upload or resize.
            if (_dock != DockEdge.None && !_busy && !_resizing)
                _hideTimer.Start();
        };

        // Preview (tunnelling) event, so it sees clicks anywhere on the card before child controls
        // handle them.
        _shell.PreviewMouseLeftButtonDown += OnShellDrag;

        // 拖动后更新展开态坐标（避免贴边恢复时跳回旧位置）
        LocationChanged += (_, _) =>
        {
            if (!_collapsed && !_resizing)
            {
                _expandedLeft = Left;
                _expandedTop = Top;
                SchedulePersist();
            }
        };
        // Records user-driven size changes; during a resize OnResizeMove already stores the new
        // size, and while collapsed the strip size must not be kept.
        SizeChanged += (_, _) =>
        {
            if (!_collapsed && !_resizing)
            {
                _expandedWidth = Width;
                _expandedHeight = Height;
                SchedulePersist();
            }
        };
        Closed += (_, _) =>
        {
            // A collapsed window would save only the strip, so bounds are written only when
            // expanded.
            if (!_collapsed)
                PersistBounds();
        };
    }

    /// <summary>
    /// Entry point: requires a login first, and if the login dialog closes without a session
    /// nothing is shown; otherwise it reuses or creates the single window and starts a reload
    /// without awaiting it.
    /// </summary>
    public static void ShowOrRefresh()
    {
        if (!CloudServices.Auth.IsLoggedIn)
        {
            var login = new LoginWindow();
            login.ShowDialog();
            if (!CloudServices.Auth.IsLoggedIn)
                return;
        }

        if (_instance is null)
        {
            _instance = new TaskTodoWindow();
            _instance.Closed += (_, _) => _instance = null;
            // Placement is done before Show so the window first appears at its final position.
            PlaceInitial(_instance);
            _instance.Show();
        }
        _instance.Activate();
        // Runs on every call, so showing an already-open window also refreshes its list;
        // ReloadAsync ignores the call if a fetch is already running.
        _ = _instance.ReloadAsync();
    }

    /// <summary>
    /// Reuses the saved position only if it lies within bounds around the work area; for a work
    /// area from 0 to 1920 wide, a saved left of 1900 is rejected (not below 1840) and the card
    /// goes to 1920 − width − 24.
    /// </summary>
    private static void PlaceInitial(TaskTodoWindow win)
    {
        var wa = SystemParameters.WorkArea;
        // 记忆上次位置
        var settings = DoShot.Core.Settings.SettingsStore.Load();
        if (settings.TaskTodoLeft is { } left && settings.TaskTodoTop is { } top &&
            left > wa.Left - 40 && top > wa.Top - 40 && left < wa.Right - 80 && top < wa.Bottom - 80)
        {
            win.Left = left;
            win.Top = top;
        }
        else
        {
            win.Left = wa.Right - win.Width - 24;
            win.Top = wa.Top + 72;
        }

        // Seeds the expanded bounds so an early collapse or save starts from the placed position.
        win._expandedLeft = win.Left;
        win._expandedTop = win.Top;
    }

    /// <summary>
    /// Edge strips are 6 px, matching the shell margin, so they sit in the transparent ring around
    /// the card; the 8 px corners are added last and lie above the ends of the strips.
    /// </summary>
    private void AddResizeHandles()
    {
        const double strip = 6;
        const double corner = 8;

        // 边缘（与弹窗阴影 Margin 重叠，赶在 Border 内部）
        AddResizeHandle(ResizeDir.Left, HorizontalAlignment.Left, VerticalAlignment.Stretch,
            width: strip, height: 0, cursor: Cursors.SizeWE);
        AddResizeHandle(ResizeDir.Right, HorizontalAlignment.Right, VerticalAlignment.Stretch,
            width: strip, height: 0, cursor: Cursors.SizeWE);
        AddResizeHandle(ResizeDir.Top, HorizontalAlignment.Stretch, VerticalAlignment.Top,
            width: 0, height: strip, cursor: Cursors.SizeNS);
        AddResizeHandle(ResizeDir.Bottom, HorizontalAlignment.Stretch, VerticalAlignment.Bottom,
            width: 0, height: strip, cursor: Cursors.SizeNS);

        // 四角
        AddResizeHandle(ResizeDir.Left | ResizeDir.Top, HorizontalAlignment.Left, VerticalAlignment.Top,
            width: corner, height: corner, cursor: Cursors.SizeNWSE);
        AddResizeHandle(ResizeDir.Right | ResizeDir.Bottom, HorizontalAlignment.Right, VerticalAlignment.Bottom,
            width: corner, height: corner, cursor: Cursors.SizeNWSE);
        AddResizeHandle(ResizeDir.Right | ResizeDir.Top, HorizontalAlignment.Right, VerticalAlignment.Top,
            width: corner, height: corner, cursor: Cursors.SizeNESW);
        AddResizeHandle(ResizeDir.Left | ResizeDir.Bottom, HorizontalAlignment.Left, VerticalAlignment.Bottom,
            width: corner, height: corner, cursor: Cursors.SizeNESW);
    }

    /// <summary>
    /// Handles are hidden while collapsed so the 10 px strip only reacts to hover, not to resize
    /// grabs.
    /// </summary>
    private void SetResizeHandlesVisible(bool visible)
    {
        var v = visible ? Visibility.Visible : Visibility.Collapsed;
        foreach (var h in _resizeHandles)
            h.Visibility = v;
    }

    /// <summary>
    /// Records the starting screen point and bounds, captures the mouse on the handle so moves keep
    /// arriving when the pointer leaves the thin strip, and stops the hide timer.
    /// </summary>
    private void BeginResize(ResizeDir dir, MouseButtonEventArgs e, Border? handle)
    {
        if (_collapsed) return;
        _resizing = true;
        _resizeDir = dir;
        _resizeStartScreen = PointToScreen(e.GetPosition(this));
        _resizeStartLeft = Left;
        _resizeStartTop = Top;
        _resizeStartWidth = Width;
        _resizeStartHeight = Height;
        handle?.CaptureMouse();
        e.Handled = true;
        _hideTimer.Stop();
    }

    /// <summary>
    /// Works out new bounds from the total mouse offset since BeginResize; for left or top edges
    /// the opposite edge stays fixed by moving the origin by however much the size changed.
    /// </summary>
    private void OnResizeMove(object sender, MouseEventArgs e)
    {
        if (!_resizing || e.LeftButton != MouseButtonState.Pressed) return;

        // Screen coordinates are used because the window moves during a left or top resize, which
        // would shift window-relative positions.
        var cur = PointToScreen(e.GetPosition(this));
        var dx = cur.X - _resizeStartScreen.X;
        var dy = cur.Y - _resizeStartScreen.Y;

        double left = _resizeStartLeft;
        double top = _resizeStartTop;
        double width = _resizeStartWidth;
        double height = _resizeStartHeight;

        if (_resizeDir.HasFlag(ResizeDir.Right))
            width = Math.Max(MinWidth, _resizeStartWidth + dx);
        if (_resizeDir.HasFlag(ResizeDir.Bottom))
            height = Math.Max(MinHeight, _resizeStartHeight + dy);
        // Example: start left 100, width 340, drag left edge right by 100 gives width max(280,
        // 240) = 280 and left 100 + (340 − 280) = 160, so the right edge stays at 440.
        if (_resizeDir.HasFlag(ResizeDir.Left))
        {
            width = Math.Max(MinWidth, _resizeStartWidth - dx);
            left = _resizeStartLeft + (_resizeStartWidth - width);
        }
        if (_resizeDir.HasFlag(ResizeDir.Top))
        {
            height = Math.Max(MinHeight, _resizeStartHeight - dy);
            top = _resizeStartTop + (_resizeStartHeight - height);
        }

        Left = left;
        Top = top;
        Width = width;
        Height = height;
        // Expanded bounds are updated here because the SizeChanged and LocationChanged handlers
        // ignore changes while a resize is running.
        _expandedLeft = left;
        _expandedTop = top;
        _expandedWidth = width;
        _expandedHeight = height;
    }

    /// <summary>
    /// Called on button release and on losing capture; _resizing is cleared before releasing
    /// capture, so the LostMouseCapture call that follows returns early.
    /// </summary>
    private void EndResize(object? sender, MouseButtonEventArgs? e)
    {
        if (!_resizing) return;
        _resizing = false;
        if (sender is Border b && b.IsMouseCaptured) b.ReleaseMouseCapture();
        // A resize that ends near an edge docks the card, and the final bounds are saved at once
        // rather than through the debounce.
        SnapIfNearEdge();
        PersistBounds();
        if (e is not null) e.Handled = true;
    }

    private void SchedulePersist()
    {
        _persistTimer.Stop();
        _persistTimer.Start();
    }

    /// <summary>
    /// Reads the settings again before writing, so the four bound fields are updated on the latest
    /// stored settings; values are rounded to whole pixels and any save error is ignored.
    /// </summary>
    private void PersistBounds()
    {
        if (_collapsed) return;
        try
        {
            var settings = DoShot.Core.Settings.SettingsStore.Load();
            settings.TaskTodoWidth  = Math.Round(_expandedWidth);
            settings.TaskTodoHeight = Math.Round(_expandedHeight);
            settings.TaskTodoLeft   = Math.Round(_expandedLeft);
            settings.TaskTodoTop    = Math.Round(_expandedTop);
            DoShot.Core.Settings.SettingsStore.Save(settings);
        }
        catch { }
    }

    /// <summary>
    /// Rejects NaN, infinity and values below min by returning the fallback, and caps the rest at
    /// max; for example 1500 with max 1200 gives 1200.
    /// </summary>
    private static double Clamp(double value, double min, double max, double fallback)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < min)
            return fallback;
        return Math.Min(max, value);
    }

    /// <summary>
    /// Header row: the title and status column stretches and starts a window drag, followed by the
    /// upload button and the close button in auto-sized columns.
    /// </summary>
    private UIElement BuildHeader(out Button uploadBtn, out TextBlock status)
    {
        var grid = new Grid
        {
            Margin = new Thickness(2, 0, 2, 4),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        var titleTb = new TextBlock
        {
            Text = "进行中任务",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1D, 0x21)),
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
        };
        status = new TextBlock
        {
            Text = "加载中…",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x73, 0x7C)),
            Margin = new Thickness(0, 2, 0, 0),
        };
        left.Children.Add(titleTb);
        left.Children.Add(status);
        // The title area is the plain drag handle for moving the window.
        left.MouseLeftButtonDown += HeaderDrag;
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var up = new Button
        {
            Content = "上传完成状态",
            Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(8, 0, 6, 0),
            Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xF9, 0xF8)),
            Foreground = new SolidColorBrush(Color.FromRgb(0x0B, 0x7C, 0x76)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xA8, 0xE4, 0xE0)),
            BorderThickness = new Thickness(1),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
        };
        uploadBtn = up;
        uploadBtn.Template = CreateFlatButtonTemplate(8, withBorder: true);
        // The lambda awaits so the upload runs on the UI thread and its status updates apply when
        // it finishes.
        uploadBtn.Click += async (_, _) => await UploadCheckedAsync();
        Grid.SetColumn(uploadBtn, 1);
        grid.Children.Add(uploadBtn);

        var close = new Button
        {
            Content = "✕",
            Width = 28,
            Height = 28,
            Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xF6, 0xF8)),
            Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x73, 0x7C)),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        };
        close.Template = CreateFlatButtonTemplate(8);
        close.Click += (_, _) =>
        {
            Close();
        };
        Grid.SetColumn(close, 2);
        grid.Children.Add(close);

        return grid;
    }

    /// <summary>
    /// Builds a flat button look in code: a rounded Border named Bd that takes Background, and
    /// optionally BorderBrush and BorderThickness, from the button, and a trigger that lowers Bd's
    /// opacity to 0.86 on hover.
    /// </summary>
    private static ControlTemplate CreateFlatButtonTemplate(double radius, bool withBorder = false)
    {
        var tpl = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Bd";
        border.SetBinding(Border.BackgroundProperty,
            new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        if (withBorder)
        {
            border.SetBinding(Border.BorderBrushProperty,
                new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderThicknessProperty,
                new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        }
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        // Padding reaches the Border through a template binding so each button's own Padding still
        // applies.
        border.SetValue(Border.PaddingProperty,
            new TemplateBindingExtension(Button.PaddingProperty));
        border.SetValue(SnapsToDevicePixelsProperty, true);

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        tpl.VisualTree = border;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(OpacityProperty, 0.86, "Bd"));
        tpl.Triggers.Add(hover);
        return tpl;
    }

    /// <summary>
    /// Lets the user drag the whole card; clicks that FindAncestor traces to a CheckBox, a Button
    /// or a Border tagged "resize" are left alone so those controls keep working.
    /// </summary>
    private void OnShellDrag(object sender, MouseButtonEventArgs e)
    {
        if (_collapsed || _resizing) return; // 缩放时不在卡片上拖拽移动窗口
        var src = e.OriginalSource as DependencyObject;
        // 交互控件 / 缩放句柄：不触发卡片拖拽
        if (src is not null &&
            (FindAncestor<CheckBox>(src) is not null ||
             FindAncestor<Button>(src) is not null ||
             FindAncestor<Border>(src) is { Tag: "resize" }))
            return;
        // DragMove throws unless the left button is down, so the single-click check and the empty
        // catch both guard it; after the drag ends the card may dock and its bounds are saved.
        if (e.ClickCount == 1 && e.LeftButton == MouseButtonState.Pressed)
        {
            try { DragMove(); } catch { }
            SnapIfNearEdge();
            PersistBounds();
        }
    }

    /// <summary>
    /// Drag handler for the header text and each task row: after DragMove returns on release, the
    /// card may dock to an edge and its position is saved.
    /// </summary>
    private void HeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (_collapsed || _resizing) return;
        try { DragMove(); } catch { }
        SnapIfNearEdge();
        PersistBounds();
    }

    /// <summary>
    /// Fetches assigned tasks, keeps in-progress ones with a non-blank id, and sorts them by
    /// priority rank high to low, then due date earliest first with undated last
    /// (DateTime.MaxValue), then title ignoring case.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (_busy) return;
        _busy = true;
        _statusText.Text = "正在拉取任务…";
        _uploadBtn.IsEnabled = false;

        try
        {
            CloudServices.EnsureApiBearer();
            var tasks = await CloudServices.Api.ListAssignedTasksAsync(100);
            var inProgress = tasks
                .Where(IsInProgress)
                .Select(ToRow)
                .Where(r => !string.IsNullOrWhiteSpace(r.TaskId))
                .OrderByDescending(r => r.PriorityRank)
                .ThenBy(r => r.DueSort ?? DateTime.MaxValue)
                .ThenBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // The list is replaced only after a successful fetch; on error the previous rows stay
            // on screen and only the status shows the message.
            _rows.Clear();
            _rows.AddRange(inProgress);
            RebuildList();
            _statusText.Text = inProgress.Count == 0
                ? "暂无进行中的指派任务"
                : $"共 {inProgress.Count} 项 · 勾选后点右上角上传";
        }
        catch (DoShotApiException apiEx)
        {
            _statusText.Text = apiEx.Message;
            // An auth error clears the local session, so the next ShowOrRefresh asks for login
            // again.
            if (apiEx.IsAuthError) CloudServices.Auth.ClearLocalSession();
        }
        catch (Exception ex)
        {
            _statusText.Text = ex.Message;
        }
        finally
        {
            _busy = false;
            _uploadBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Only statuses "in-progress", "in_progress" and "doing" pass, after trimming and
    /// lower-casing; null counts as empty and is rejected, and the excluded list cannot match any
    /// of those three anyway.
    /// </summary>
    private static bool IsInProgress(PelroVelTaskDto t)
    {
        var s = (t.Status ?? "").Trim().ToLowerInvariant();
        return s is not ("reviewing" or "completed" or "suspended" or
               "archived" or "closed" or "paused" or "unassigned")
               && s is "in-progress" or "in_progress" or "doing";
    }

    /// <summary>
    /// Turns a task into a display row: blank priority becomes "none", a blank title gets a
    /// placeholder, blank due dates become null, and the rank and parsed due date used for sorting
    /// are precomputed.
    /// </summary>
    private static TodoRow ToRow(PelroVelTaskDto t)
    {
        var prio = string.IsNullOrWhiteSpace(t.Priority) ? "none" : t.Priority.Trim().ToLowerInvariant();
        return new TodoRow
        {
            TaskId = t.ResolvedId,
            Title = string.IsNullOrWhiteSpace(t.Title) ? "(无标题)" : t.Title.Trim(),
            Priority = prio,
            DueDate = string.IsNullOrWhiteSpace(t.DueDate) ? null : t.DueDate.Trim(),
            PriorityRank = PriorityRank(prio),
            DueSort = ParseDue(t.DueDate),
        };
    }

    /// <summary>
    /// Sort rank: 3 for high/urgent/p0, 2 for medium/normal/p1, 1 for p2/low, 0 for anything else
    /// including "none".
    /// </summary>
    private static int PriorityRank(string p) => p switch
    {
        "high" or "urgent" or "p0" => 3,
        "medium" or "normal" or "p1" => 2,
        "p2" or "low" => 1,
        _ => 0,
    };

    /// <summary>
    /// Tries the invariant culture first, reading times without a zone as local, then the current
    /// culture; text that neither accepts gives null.
    /// </summary>
    private static DateTime? ParseDue(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var dt))
            return dt;
        if (DateTime.TryParse(raw, out dt)) return dt;
        return null;
    }

    /// <summary>
    /// Rebuilds every row visual from _rows; each new CheckBox starts from row.Checked, so ticks
    /// survive a rebuild.
    /// </summary>
    private void RebuildList()
    {
        _listPanel.Children.Clear();
        foreach (var row in _rows)
            _listPanel.Children.Add(BuildRowVisual(row));
    }

    private UIElement BuildRowVisual(TodoRow row)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF8, 0xFA)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE3, 0xE6, 0xEA)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 9, 10, 9),
            Margin = new Thickness(0, 0, 0, 8),
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The row keeps its tick state in row.Checked through the events below, and keeps a
        // reference to the CheckBox so a failed upload can untick it on screen.
        var cb = new CheckBox
        {
            IsChecked = row.Checked,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 10, 0),
        };
        cb.Checked += (_, _) => row.Checked = true;
        cb.Unchecked += (_, _) => row.Checked = false;
        row.CheckBox = cb;
        Grid.SetColumn(cb, 0);
        grid.Children.Add(cb);

        var textStack = new StackPanel();
        var title = new TextBlock
        {
            Text = row.Title,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1D, 0x21)),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
            LineHeight = 20,
        };
        var meta = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 5, 0, 0),
        };
        meta.Inlines.Add(new System.Windows.Documents.Run(PriorityLabel(row.Priority))
        {
            Foreground = new SolidColorBrush(PriorityColor(row.Priority)),
            FontWeight = FontWeights.SemiBold,
        });
        meta.Inlines.Add(new System.Windows.Documents.Run("  ·  ")
        {
            Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA3, 0xAD)),
        });
        meta.Inlines.Add(new System.Windows.Documents.Run(DueLabel(row.DueDate))
        {
            Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x73, 0x7C)),
        });

        textStack.Children.Add(title);
        textStack.Children.Add(meta);
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        border.Child = grid;
        // Rows also act as drag handles for the window.
        border.MouseLeftButtonDown += HeaderDrag;
        return border;
    }

    /// <summary>
    /// Display text for a priority; only the named levels get their own label, and other values
    /// fall back to the no-priority text.
    /// </summary>
    private static string PriorityLabel(string p) => p switch
    {
        "high" or "urgent" => "高优先级",
        "medium" or "normal" => "中优先级",
        "low" => "低优先级",
        _ => "无优先级",
    };

    private static Color PriorityColor(string p) => p switch
    {
        "high" or "urgent" => Color.FromRgb(0xE2, 0x4B, 0x4B),
        "medium" or "normal" => Color.FromRgb(0xC4, 0x8A, 0x1A),
        "low" => Color.FromRgb(0x2F, 0x9A, 0x78),
        _ => Color.FromRgb(0x6B, 0x73, 0x7C),
    };

    /// <summary>
    /// Parsable due dates are shown as "yyyy-MM-dd HH:mm"; text that does not parse is shown as
    /// stored, and blank gives the no-due-date label.
    /// </summary>
    private static string DueLabel(string? due)
    {
        if (string.IsNullOrWhiteSpace(due)) return "无截止日期";
        var dt = ParseDue(due);
        return dt is null ? due! : dt.Value.ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// Completes ticked tasks one by one; each success removes its row, each failure is counted and
    /// unticked so it stays in the list for another try, and a summary goes to the status line and
    /// a tray balloon.
    /// </summary>
    private async Task UploadCheckedAsync()
    {
        // Taken as a separate list before the loop, so removing rows from _rows while uploading is
        // allowed.
        var selected = _rows.Where(r => r.Checked).ToList();
        // The empty check comes before the busy check, so clicking with nothing ticked shows a
        // hint even during a fetch.
        if (selected.Count == 0)
        {
            _statusText.Text = "请先勾选要完成的任务";
            return;
        }

        if (_busy) return;
        _busy = true;
        _uploadBtn.IsEnabled = false;
        _statusText.Text = $"正在上传 {selected.Count} 项…";

        var ok = 0;
        var fail = 0;
        try
        {
            CloudServices.EnsureApiBearer();
            foreach (var row in selected)
            {
                try
                {
                    await CloudServices.Api.CompleteTaskAsync(row.TaskId);
                    ok++;
                    _rows.Remove(row);
                }
                catch
                {
                    fail++;
                    row.Checked = false;
                    if (row.CheckBox is not null)
                        row.CheckBox.IsChecked = false;
                }
            }

            // A single rebuild after the loop drops every completed row from the screen at once.
            RebuildList();
            _statusText.Text = fail == 0
                ? $"已上传完成 {ok} 项"
                : $"成功 {ok}，失败 {fail}（失败项仍留在清单）";

            if (System.Windows.Application.Current is App app)
                app.ShowTrayTip(fail == 0 ? $"已将 {ok} 个任务提交完成" : $"完成上传：成功 {ok}，失败 {fail}",
                    Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
        }
        finally
        {
            _busy = false;
            _uploadBtn.IsEnabled = true;
        }
    }

    // ─── 贴边 / 收起 ─────────────────────────────────────────

    private void SnapIfNearEdge()
    {
        // Finds the work-area edge closest to the window; ties go to left, then right, then top,
        // then bottom, and a window past an edge has a negative distance and still counts as
        // nearest.
        var wa = SystemParameters.WorkArea;
        var distLeft = Left - wa.Left;
        var distRight = (wa.Right - (Left + Width));
        var distTop = Top - wa.Top;
        var distBottom = (wa.Bottom - (Top + Height));
        var min = Math.Min(Math.Min(distLeft, distRight), Math.Min(distTop, distBottom));

        // Example: at 29 px or more from every edge the card undocks and will not auto-hide.
        if (min > EdgeSnapPx)
        {
            _dock = DockEdge.None;
            return;
        }

        // Docking moves the window flush to that edge, so the 10 px strip later lines up with the
        // screen border.
        if (distLeft <= min)
        {
            _dock = DockEdge.Left;
            Left = wa.Left;
        }
        else if (distRight <= min)
        {
            _dock = DockEdge.Right;
            Left = wa.Right - Width;
        }
        else if (distTop <= min)
        {
            _dock = DockEdge.Top;
            Top = wa.Top;
        }
        else
        {
            _dock = DockEdge.Bottom;
            Top = wa.Bottom - Height;
        }

        _expandedLeft = Left;
        _expandedTop = Top;

        // Restarting the timer gives a fresh 650 ms from the snap before the collapse check, which
        // still requires the mouse to be off the card.
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    /// <summary>
    /// Stores the current full bounds, then shrinks the window to a 10 px strip on the docked edge,
    /// keeping its position along that edge and at least 120 px of length.
    /// </summary>
    private void CollapseToEdge()
    {
        if (_dock == DockEdge.None || _collapsed) return;
        _expandedLeft = Left;
        _expandedTop = Top;
        _expandedWidth = Width;
        _expandedHeight = Height;
        // Set before changing the geometry so the size and location handlers do not record the
        // strip as the expanded bounds.
        _collapsed = true;
        PersistBounds();

        var wa = SystemParameters.WorkArea;
        SetResizeHandlesVisible(false);
        // The 280px minimum would override the 10px strip, so it is lifted while collapsed.
        MinWidth = MinHeight = 0;
        switch (_dock)
        {
            case DockEdge.Left:
                Width = PeekSize;
                Height = Math.Max(120, _expandedHeight);
                Left = wa.Left;
                Top = _expandedTop;
                break;
            case DockEdge.Right:
                Width = PeekSize;
                Height = Math.Max(120, _expandedHeight);
                Left = wa.Right - PeekSize;
                Top = _expandedTop;
                break;
            case DockEdge.Top:
                Width = Math.Max(120, _expandedWidth);
                Height = PeekSize;
                Left = _expandedLeft;
                Top = wa.Top;
                break;
            case DockEdge.Bottom:
                Width = Math.Max(120, _expandedWidth);
                Height = PeekSize;
                Left = _expandedLeft;
                Top = wa.Bottom - PeekSize;
                break;
        }

        // Slight transparency marks the collapsed state; ExpandFromEdge sets it back to 1.
        _shell.Opacity = 0.92;
    }

    /// <summary>
    /// Puts the minimums back before the size so the stored bounds are not raised by the 0 minimum
    /// used while collapsed, then restores the full bounds and handles.
    /// </summary>
    private void ExpandFromEdge()
    {
        if (!_collapsed) return;
        MinWidth = MinHeight = ExpandedMinHeight;
        Width = _expandedWidth;
        Height = _expandedHeight;
        Left = _expandedLeft;
        Top = _expandedTop;
        SetResizeHandlesVisible(true);
        _shell.Opacity = 1;
        // Cleared only after the bounds are restored; the trailing SnapIfNearEdge docks again and
        // restarts the hide timer, so leaving the card collapses it once more.
        _collapsed = false;
        SnapIfNearEdge();
    }

    /// <summary>
    /// A width or height of 0 leaves that dimension unset so the handle stretches; stretched strips
    /// get a 6 px inset at each end, leaving room for the corner handles.
    /// </summary>
    private void AddResizeHandle(ResizeDir dir, HorizontalAlignment h, VerticalAlignment v,
        double width, double height, Cursor cursor)
    {
        var border = new Border
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = h,
            VerticalAlignment = v,
            Cursor = cursor,
            Tag = "resize",
        };
        if (width > 0) border.Width = width;
        if (height > 0) border.Height = height;
        if (h == HorizontalAlignment.Stretch) border.Margin = new Thickness(6, 0, 6, 0);
        if (v == VerticalAlignment.Stretch) border.Margin = new Thickness(0, 6, 0, 6);

        border.MouseLeftButtonDown += (s, e) => BeginResize(dir, e, s as Border);
        border.MouseMove += OnResizeMove;
        border.MouseLeftButtonUp += EndResize;
        // If capture is lost some other way, the resize ends as though the button was released,
        // including snapping and saving.
        border.LostMouseCapture += (_, _) => EndResize(null, null);

        _chrome.Children.Add(border);
        _resizeHandles.Add(border);
    }

    /// <summary>
    /// Display data for one task plus its mutable tick state and the CheckBox currently showing it.
    /// </summary>
    private sealed class TodoRow
    {
        public required string TaskId { get; init; }
        public required string Title { get; init; }
        public required string Priority { get; init; }
        public string? DueDate { get; init; }
        public int PriorityRank { get; init; }
        public DateTime? DueSort { get; init; }
        public bool Checked { get; set; }
        public CheckBox? CheckBox { get; set; }
    }

    /// <summary>
    /// None means undocked: no auto-hide, and CollapseToEdge does nothing.
    /// </summary>
    private enum DockEdge { None, Left, Right, Top, Bottom }
}
