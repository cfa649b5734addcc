/*
 * Shows a frozen screen image across the whole virtual desktop, under a dimmed canvas, and lets
 * the user drag out, move and resize a rectangle on it to pick a recording region. Mouse handlers
 * on the dim canvas, the centre move handle and eight resize handles all share one _selection
 * rectangle and one _dragKind state. The dim canvas starts a new drag only while _dragKind is
 * None. Each change is clamped to the canvas and then passed to UpdateSelectionVisual, which
 * places the outline, size badge, handles and action bar. Enter or the start button stores the
 * selection in SelectedRegion and closes the window, Escape closes it with SelectedRegion null,
 * and GetVirtualRegion turns canvas coordinates into virtual-desktop coordinates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DoShot.Core.Capture;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaPoint = System.Windows.Point;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingRectangle = System.Drawing.Rectangle;

namespace DoShot.App.Views;

/// <summary>
/// 录屏选区遮罩：虚拟桌面上定屏（静态截图），框选须落在冻结图范围之内。
/// </summary>
public sealed class RecordOverlayWindow : Window
{
    /// <summary>
    /// Smallest width and height, in canvas units, that a resize can produce. ApplyResize is the
    /// only code that enforces it.
    /// </summary>
    private const double MinSize = 16;
    /// <summary>
    /// Side length of each square resize handle. PlaceHandles subtracts half of it so each handle
    /// is centred on its corner or edge midpoint. It is also used as horizontal padding in the
    /// badge and action bar.
    /// </summary>
    private const double HandleSize = 10;

    private readonly DrawingBitmap _freeze;
    /// <summary>
    /// Origin of the virtual screen, saved in the constructor. GetVirtualRegion adds it to canvas
    /// coordinates, because the canvas starts at (0,0) while the window sits at this offset.
    /// </summary>
    private readonly double _vx;
    private readonly double _vy;
    private readonly Canvas _dim;
    private readonly Canvas _handleLayer;
    /// <summary>
    /// Indexed in reading order: 0 to 2 along the top edge from left to right, 3 and 4 at the left
    /// and right midpoints, and 5 to 7 along the bottom edge. ApplyResize and PlaceHandles use the
    /// same numbering.
    /// </summary>
    private readonly Rectangle[] _handles = new Rectangle[8];
    private readonly Border _moveHandle;
    private readonly Rectangle _selectionRect;
    private readonly TextBlock _hint;
    private readonly Border _sizeBadge;
    private readonly TextBlock _sizeText;
    private readonly Border _actionBar;
    private readonly Button _startBtn;

    /// <summary>
    /// Current selection in canvas coordinates. It is default (zero size) when nothing is selected,
    /// and every handler reads and writes it.
    /// </summary>
    private Rect _selection;
    private DragKind _dragKind = DragKind.None;
    private MediaPoint _dragStart;
    /// <summary>
    /// Distance from the selection's top-left corner to the point where the move drag was grabbed.
    /// Subtracting it from each mouse position keeps the rectangle from jumping to the pointer.
    /// </summary>
    private MediaPoint _moveGrabOffset;
    /// <summary>
    /// Snapshot of the selection taken when a resize starts. ApplyResize always works from this
    /// snapshot rather than from the live value, so its edits don't add up across mouse moves.
    /// </summary>
    private Rect _resizeStartSelection;
    /// <summary>
    /// Set to -1 whenever no resize is active.
    /// </summary>
    private int _resizeHandleIndex = -1;

    /// <summary>
    /// Null until the selection is confirmed. It is set back to null when Escape is pressed.
    /// </summary>
    public Rect? SelectedRegion { get; private set; }

    private enum DragKind
    {
        None,
        Create,
        Move,
        Resize,
    }

    public RecordOverlayWindow(DrawingBitmap freeze, Rect? initialSelection = null, ImageSource? displaySource = null)
    {
        _freeze = freeze;
        // The window is placed and sized to cover the whole virtual screen, so one overlay spans
        // every monitor.
        var vs = ScreenCaptureService.VirtualScreenBounds;
        _vx = vs.Left;
        _vy = vs.Top;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = MediaBrushes.Transparent;
        AllowsTransparency = true;
        Left = vs.Left;
        Top = vs.Top;
        Width = vs.Width;
        Height = vs.Height;

        var grid = new Grid();
        // The image is not stretched and is pinned to the top-left corner, so point (0,0) on the
        // canvas lies on the image's top-left pixel. The frozen bitmap is converted only when no
        // displaySource is supplied.
        var image = new Image
        {
            Source = displaySource ?? BitmapToSource(freeze),
            Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        grid.Children.Add(image);

        // The semi-transparent canvas holds all selection visuals and is the surface that mouse
        // positions are measured against.
        _dim = new Canvas { Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) };

        _selectionRect = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x45)),
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 5, 3 },
            Fill = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0x45, 0x45)),
            Cursor = Cursors.SizeAll,
            Visibility = Visibility.Collapsed
        };
        _dim.Children.Add(_selectionRect);

        _sizeText = new TextBlock
        {
            Text = "0 × 0",
            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x8A)),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            FontFamily = new FontFamily("Consolas, JetBrains Mono, Segoe UI")
        };
        _sizeBadge = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x16, 0x1A, 0x1E)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(HandleSize, 4, HandleSize, 4),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0x45, 0x45)),
            BorderThickness = new Thickness(1),
            Child = _sizeText,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        _dim.Children.Add(_sizeBadge);

        _hint = new TextBlock
        {
            Text = "拖拽选择录屏区域 · Esc 取消",
            Foreground = MediaBrushes.White,
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x1C, 0x20, 0x26)),
            Padding = new Thickness(12, 6, 12, 6),
            FontSize = 12,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(_hint, 24);
        Canvas.SetTop(_hint, 24);
        _dim.Children.Add(_hint);

        // 操作工具条（仿截图底栏）
        _startBtn = new Button
        {
            Content = "开始录屏",
            Padding = new Thickness(18, 8, 18, 8),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x05, 0x3B, 0x38)),
            Background = new SolidColorBrush(Color.FromRgb(0x27, 0xD9, 0xD0)),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            Visibility = Visibility.Collapsed
        };
        _startBtn.Click += (_, _) => ConfirmStart();
        _actionBar = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x1C, 0x20, 0x26)),
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(HandleSize, 8, HandleSize, 8),
            Visibility = Visibility.Collapsed,
            Child = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    _startBtn,
                    new TextBlock
                    {
                        Text = "Enter",
                        Foreground = new SolidColorBrush(Color.FromRgb(0x98, 0xA2, 0xAE)),
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(HandleSize, 0, 0, 0)
                    }
                }
            }
        };
        // Marks presses on the bar as handled so they don't bubble up to the dim canvas's handler
        // and start a new selection there.
        _actionBar.MouseLeftButtonDown += (_, e) => e.Handled = true;
        _dim.Children.Add(_actionBar);

        _handleLayer = new Canvas { IsHitTestVisible = true };
        BuildHandles();
        _dim.Children.Add(_handleLayer);

        _moveHandle = new Border
        {
            Width = 36,
            Height = 36,
            Background = MediaBrushes.Transparent,
            Cursor = Cursors.SizeAll,
            ToolTip = "拖动移动选区",
            Visibility = Visibility.Collapsed,
            Child = CreateMoveGlyph()
        };
        _moveHandle.MouseLeftButtonDown += MoveHandle_OnDown;
        _moveHandle.MouseMove += MoveHandle_OnMove;
        _moveHandle.MouseLeftButtonUp += MoveHandle_OnUp;
        // If the move handle loses mouse capture without a button-up, the move drag still ends
        // here.
        _moveHandle.LostMouseCapture += (_, _) =>
        {
            if (_dragKind == DragKind.Move)
                EndDrag();
        };
        _handleLayer.Children.Add(_moveHandle);

        _dim.MouseLeftButtonDown += Dim_MouseLeftButtonDown;
        _dim.MouseMove += Dim_MouseMove;
        _dim.MouseLeftButtonUp += Dim_MouseLeftButtonUp;
        // As for the move handle: capture lost without a mouse-up ends a create or in-frame move.
        _dim.LostMouseCapture += (_, _) =>
        {
            if (_dragKind is DragKind.Create or DragKind.Move)
                EndDrag();
        };
        grid.Children.Add(_dim);

        Content = grid;

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                SelectedRegion = null;
                Close();
            }
            else if (e.Key == Key.Return && HasValidSelection())
            {
                ConfirmStart();
            }
        };

        // An initial selection is used only if both its width and height are positive. Because no
        // layout has run yet, the clamp here falls back to the window's Width and Height.
        if (initialSelection is { Width: > 0, Height: > 0 } init)
        {
            _selection = ClampSelectionToCanvas(init);
            UpdateSelectionVisual(showChrome: true);
        }
    }

    private void BuildHandles()
    {
        for (var i = 0; i < 8; i++)
        {
            // The loop variable is copied so that each handle keeps its own index in Tag and in
            // its cursor. The resize handlers read that Tag to know which edges to move.
            var index = i;
            var handle = new Rectangle
            {
                Width = HandleSize,
                Height = HandleSize,
                Fill = MediaBrushes.White,
                Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x45)),
                StrokeThickness = 1.5,
                Tag = index,
                Cursor = CursorForResizeHandle(index),
                Visibility = Visibility.Collapsed
            };
            handle.MouseLeftButtonDown += ResizeHandle_OnDown;
            handle.MouseMove += ResizeHandle_OnMove;
            handle.MouseLeftButtonUp += ResizeHandle_OnUp;
            // Ends a resize if the handle loses capture without a button-up.
            handle.LostMouseCapture += (_, _) =>
            {
                if (_dragKind == DragKind.Resize)
                    EndDrag();
            };
            _handles[i] = handle;
            _handleLayer.Children.Add(handle);
        }
    }

    /// <summary>中间四向双箭头手柄（截图/录屏选区拖动）。</summary>
    private static FrameworkElement CreateMoveGlyph()
    {
        // Draws a 36 by 36 glyph: a 10 by 10 square placed at 13,13, which centres it at 18,18,
        // plus four arrow paths pointing up, down, left and right. Hit testing is off on the
        // glyph, so clicks fall through to the surrounding transparent Border.
        var brush = new SolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x45));
        var canvas = new Canvas
        {
            Width = 36,
            Height = 36,
            IsHitTestVisible = false,
            Opacity = 0.85
        };

        var center = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(2),
            Background = brush
        };
        Canvas.SetLeft(center, 13);
        Canvas.SetTop(center, 13);
        canvas.Children.Add(center);

        canvas.Children.Add(MakeArrow(brush, "M18,2.5 L22.2,8 L20.2,8 L20.2,11 L15.8,11 L15.8,8 L13.8,8 Z"));
        canvas.Children.Add(MakeArrow(brush, "M18,33.5 L13.8,28 L15.8,28 L15.8,25 L20.2,25 L20.2,28 L22.2,28 Z"));
        canvas.Children.Add(MakeArrow(brush, "M2.5,18 L8,13.8 L8,15.8 L11,15.8 L11,20.2 L8,20.2 L8,22.2 Z"));
        canvas.Children.Add(MakeArrow(brush, "M33.5,18 L28,22.2 L28,20.2 L25,20.2 L25,15.8 L28,15.8 L28,13.8 Z"));

        return canvas;
    }

    private static Path MakeArrow(Brush fill, string data) =>
        new()
        {
            Fill = fill,
            Data = Geometry.Parse(data),
            Stretch = Stretch.None,
            SnapsToDevicePixels = true
        };

    /// <summary>
    /// Handles 0 and 7 (top-left and bottom-right) get diagonal NW-SE cursors, and 2 and 5 get
    /// NE-SW. Handles 1 and 6 (top and bottom midpoints) get vertical cursors, and the remaining 3
    /// and 4 get horizontal ones.
    /// </summary>
    private static Cursor CursorForResizeHandle(int index) => index switch
    {
        0 or 7 => Cursors.SizeNWSE,
        2 or 5 => Cursors.SizeNESW,
        1 or 6 => Cursors.SizeNS,
        _ => Cursors.SizeWE,
    };

    /// <summary>
    /// Ignores presses while another drag is running or when the press lands on the action bar or
    /// handle layer. A press inside a valid selection starts a move. Any other press discards the
    /// old selection and starts a new one of zero size at the pointer, with the adjust chrome
    /// hidden and the mouse captured so the drag keeps working outside the canvas.
    /// </summary>
    private void Dim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_dragKind != DragKind.None)
            return;

        if (IsOverChrome(e))
            return;

        var p = e.GetPosition(_dim);

        if (HasValidSelection() && _selection.Contains(p))
        {
            BeginMove(p);
            e.Handled = true;
            return;
        }

        _dragKind = DragKind.Create;
        _dragStart = p;
        _selection = new Rect(p, new Size(0, 0));
        SetAdjustChromeVisible(false);
        _hint.Text = "拖拽选择录屏区域 · Esc 取消";
        _dim.CaptureMouse();
        UpdateSelectionVisual(showChrome: false);
        e.Handled = true;
    }

    private void Dim_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragKind == DragKind.Create)
        {
            // Normalises the rectangle so that dragging up or left also works. For example, a
            // start of (100,80) and a pointer at (40,120) give x=40, y=80, w=60, h=40.
            var p = e.GetPosition(_dim);
            var x = Math.Min(_dragStart.X, p.X);
            var y = Math.Min(_dragStart.Y, p.Y);
            var w = Math.Abs(p.X - _dragStart.X);
            var h = Math.Abs(p.Y - _dragStart.Y);
            _selection = ClampSelectionToCanvas(new Rect(x, y, w, h));
            UpdateSelectionVisual(showChrome: false);
        }
        else if (_dragKind == DragKind.Move)
        {
            var p = e.GetPosition(_dim);
            MoveSelectionTo(p.X - _moveGrabOffset.X, p.Y - _moveGrabOffset.Y);
        }
    }

    private void Dim_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Resize drags are ended by the handle's own button-up, so this handler only finishes
        // create and move drags.
        if (_dragKind is DragKind.Create or DragKind.Move)
        {
            EndDrag();
            e.Handled = true;
        }
    }

    private void BeginMove(MediaPoint p)
    {
        _dragKind = DragKind.Move;
        // This only records state and captures the mouse on the dim canvas. The caller marks the
        // event handled.
        _moveGrabOffset = new MediaPoint(p.X - _selection.X, p.Y - _selection.Y);
        _dim.CaptureMouse();
        _hint.Text = "拖动移动选区 · 松开后可继续调整";
    }

    private void MoveHandle_OnDown(object sender, MouseButtonEventArgs e)
    {
        // The move handle starts a drag only when there is a valid selection to move.
        if (!HasValidSelection())
            return;

        var p = e.GetPosition(_dim);
        BeginMove(p);
        _moveHandle.CaptureMouse();
        e.Handled = true;
    }

    private void MoveHandle_OnMove(object sender, MouseEventArgs e)
    {
        if (_dragKind != DragKind.Move)
            return;

        var p = e.GetPosition(_dim);
        MoveSelectionTo(p.X - _moveGrabOffset.X, p.Y - _moveGrabOffset.Y);
        e.Handled = true;
    }

    private void MoveHandle_OnUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragKind != DragKind.Move)
            return;

        if (_moveHandle.IsMouseCaptured)
            _moveHandle.ReleaseMouseCapture();
        EndDrag();
        e.Handled = true;
    }

    private void ResizeHandle_OnDown(object sender, MouseButtonEventArgs e)
    {
        // The handle index comes from the Tag that BuildHandles set. Nothing happens unless the
        // sender is one of those handles and the selection is valid.
        if (sender is not Rectangle { Tag: int index } || !HasValidSelection())
            return;

        _dragKind = DragKind.Resize;
        _resizeHandleIndex = index;
        _resizeStartSelection = _selection;
        ((Rectangle)sender).CaptureMouse();
        _hint.Text = "拖拽调整大小 · 松开后可继续调整";
        e.Handled = true;
    }

    private void ResizeHandle_OnMove(object sender, MouseEventArgs e)
    {
        if (_dragKind != DragKind.Resize)
            return;

        ApplyResize(e.GetPosition(_dim));
        e.Handled = true;
    }

    private void ResizeHandle_OnUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragKind != DragKind.Resize)
            return;

        if (sender is Rectangle rect && rect.IsMouseCaptured)
            rect.ReleaseMouseCapture();
        EndDrag();
        e.Handled = true;
    }

    /// <summary>
    /// A selection that is 4 units or less on either side is treated as a plain click. It is reset
    /// to empty, and the chrome and hint go back to their starting state. A larger selection gets
    /// its handles and action bar shown.
    /// </summary>
    private void EndDrag()
    {
        var wasCreate = _dragKind == DragKind.Create;
        _dragKind = DragKind.None;
        _resizeHandleIndex = -1;
        if (_dim.IsMouseCaptured)
            _dim.ReleaseMouseCapture();

        if (!HasValidSelection())
        {
            _selection = default;
            UpdateSelectionVisual(showChrome: false);
            _hint.Text = "拖拽选择录屏区域 · Esc 取消";
            return;
        }

        UpdateSelectionVisual(showChrome: true);
        _hint.Text = wasCreate
            ? "拖动手柄缩放 · 拖动框内移动 · 点击开始录屏 · Esc 取消"
            : "拖动手柄缩放 · 拖动框内移动 · 点击开始录屏 · Esc 取消";
    }

    /// <summary>
    /// Clamps the new top-left corner so that the whole rectangle stays on the canvas. For example,
    /// with a canvas 1920 wide and a selection 300 wide, maxX is 1620, so a request for x=1700
    /// lands at 1620. Math.Max keeps the upper bound from going negative when the selection is
    /// wider than the canvas.
    /// </summary>
    private void MoveSelectionTo(double x, double y)
    {
        var canvasW = CanvasWidth();
        var canvasH = CanvasHeight();
        var maxX = Math.Max(0, canvasW - _selection.Width);
        var maxY = Math.Max(0, canvasH - _selection.Height);
        _selection = new Rect(
            Math.Clamp(x, 0, maxX),
            Math.Clamp(y, 0, maxY),
            _selection.Width,
            _selection.Height);
        UpdateSelectionVisual(showChrome: true);
    }

    /// <summary>
    /// Each handle replaces only its own edges of the starting rectangle. Min and Abs let the user
    /// drag past the opposite edge, which flips the rectangle. For example, handle 4 moved to x=50
    /// on a start with left 100 and right 300 gives x=50, w=50. Moving it to x=110 gives a width of
    /// 10, which is raised to MinSize 16.
    /// </summary>
    private void ApplyResize(MediaPoint p)
    {
        var left = _resizeStartSelection.X;
        var top = _resizeStartSelection.Y;
        var right = _resizeStartSelection.Right;
        var bottom = _resizeStartSelection.Bottom;

        switch (_resizeHandleIndex)
        {
            case 0: left = p.X; top = p.Y; break;
            case 1: top = p.Y; break;
            case 2: right = p.X; top = p.Y; break;
            case 3: left = p.X; break;
            case 4: right = p.X; break;
            case 5: left = p.X; bottom = p.Y; break;
            case 6: bottom = p.Y; break;
            case 7: right = p.X; bottom = p.Y; break;
        }

        var x = Math.Min(left, right);
        var y = Math.Min(top, bottom);
        var w = Math.Max(MinSize, Math.Abs(right - left));
        var h = Math.Max(MinSize, Math.Abs(bottom - top));
        _selection = ClampSelectionToCanvas(new Rect(x, y, w, h));
        UpdateSelectionVisual(showChrome: true);
    }

    /// <summary>框选区域须落在遮罩画布内（与冻结截图坐标一致）。</summary>
    private Rect ClampSelectionToCanvas(Rect rect)
    {
        var canvasW = CanvasWidth();
        var canvasH = CanvasHeight();
        var w = Math.Min(Math.Max(0, rect.Width), canvasW);
        var h = Math.Min(Math.Max(0, rect.Height), canvasH);
        var x = Math.Clamp(rect.X, 0, Math.Max(0, canvasW - w));
        var y = Math.Clamp(rect.Y, 0, Math.Max(0, canvasH - h));
        return new Rect(x, y, w, h);
    }

    /// <summary>
    /// Before the first layout, ActualWidth is 0, so the window's own Width is used instead. This
    /// case comes up when an initial selection is clamped in the constructor.
    /// </summary>
    private double CanvasWidth() => _dim.ActualWidth > 0 ? _dim.ActualWidth : Width;

    private double CanvasHeight() => _dim.ActualHeight > 0 ? _dim.ActualHeight : Height;

    private bool IsOverChrome(MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject dep)
            return false;
        // Walks up the visual tree from the element that was clicked. A press on the action bar or
        // the handle layer (handles and move handle) counts as chrome.
        return IsDescendantOf(dep, _actionBar) || IsDescendantOf(dep, _handleLayer);
    }

    private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
    {
        while (node != null)
        {
            if (ReferenceEquals(node, ancestor))
                return true;
            node = VisualTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// Requires more than 4 units on each side. UpdateSelectionVisual draws the outline from 2
    /// units, so a selection between 2 and 4 units is visible but cannot be adjusted or confirmed.
    /// </summary>
    private bool HasValidSelection() => _selection.Width > 4 && _selection.Height > 4;

    private void ConfirmStart()
    {
        if (!HasValidSelection())
            return;
        SelectedRegion = _selection;
        Close();
    }

    private void SetAdjustChromeVisible(bool visible)
    {
        // Even a request to show the chrome hides it while the selection is too small to be valid.
        var v = visible && HasValidSelection() ? Visibility.Visible : Visibility.Collapsed;
        foreach (var h in _handles)
            h.Visibility = v;
        _moveHandle.Visibility = v;
        _actionBar.Visibility = v;
        _startBtn.Visibility = v;
    }

    private void UpdateSelectionVisual(bool showChrome)
    {
        // Below 2 units the outline, badge and chrome are all hidden. This also covers the empty
        // default selection set by EndDrag.
        if (_selection.Width < 2 || _selection.Height < 2)
        {
            _selectionRect.Visibility = Visibility.Collapsed;
            _sizeBadge.Visibility = Visibility.Collapsed;
            SetAdjustChromeVisible(false);
            return;
        }

        _selectionRect.Visibility = Visibility.Visible;
        Canvas.SetLeft(_selectionRect, _selection.X);
        Canvas.SetTop(_selectionRect, _selection.Y);
        _selectionRect.Width = _selection.Width;
        _selectionRect.Height = _selection.Height;

        UpdateSizeBadge();

        // The is-pattern matches any of None, Move or Resize, so chrome is never shown during a
        // create drag. During a move or resize the handles follow the rectangle, but the action
        // bar stays hidden until the drag ends.
        var adjusting = showChrome && HasValidSelection()
            && _dragKind is DragKind.None or DragKind.Move or DragKind.Resize;

        if (adjusting)
        {
            var dragging = _dragKind is DragKind.Move or DragKind.Resize;
            SetAdjustChromeVisible(true);
            if (dragging)
            {
                _actionBar.Visibility = Visibility.Collapsed;
                _startBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                PlaceActionBar();
            }
            PlaceHandles();
        }
        else if (!showChrome)
        {
            SetAdjustChromeVisible(false);
        }
    }

    private void UpdateSizeBadge()
    {
        // Shows the rounded size, with a minimum of 1 on each side. The badge is measured with
        // unlimited space so that DesiredSize is filled in before it is placed.
        var w = Math.Max(1, (int)Math.Round(_selection.Width));
        var h = Math.Max(1, (int)Math.Round(_selection.Height));
        _sizeText.Text = $"{w} × {h}";
        _sizeBadge.Visibility = Visibility.Visible;
        _sizeBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var badgeW = Math.Max(_sizeBadge.DesiredSize.Width, 72);
        var badgeH = Math.Max(_sizeBadge.DesiredSize.Height, 24);
        var canvasW = CanvasWidth();
        var canvasH = CanvasHeight();

        // The badge is tried first centred 8 units above the selection. If that is off the top, it
        // goes below. If it would then overflow the bottom, it goes beside the selection, on the
        // right or else on the left. The final clamp keeps an 8-unit margin from the canvas edges.
        var x = _selection.X + _selection.Width / 2 - badgeW / 2;
        var y = _selection.Y - badgeH - 8;
        if (y < 8)
        {
            y = _selection.Bottom + 8;
            if (y + badgeH > canvasH - 8)
            {
                y = Math.Clamp(_selection.Y, 8, Math.Max(8, canvasH - badgeH - 8));
                x = _selection.Right + 8;
                if (x + badgeW > canvasW - 8)
                    x = Math.Max(8, _selection.Left - badgeW - 8);
            }
        }

        x = Math.Clamp(x, 8, Math.Max(8, canvasW - badgeW - 8));
        y = Math.Clamp(y, 8, Math.Max(8, canvasH - badgeH - 8));

        // 避免徽标覆盖选区内容
        var badgeRect = new Rect(x, y, badgeW, badgeH);
        if (_selection.Contains(new MediaPoint(badgeRect.Left + badgeW / 2, badgeRect.Top + badgeH / 2)))
        {
            // When the badge's centre is still inside the selection, for example when the
            // selection covers the whole canvas, the badge is moved back above or below and
            // centred horizontally. For a full 1920 by 1080 selection with a 24-unit-high badge,
            // this gives y = min(1048, 1088) = 1048.
            y = _selection.Y - badgeH - 8;
            if (y < 8)
                y = Math.Min(canvasH - badgeH - 8, _selection.Bottom + 8);
            x = Math.Clamp(_selection.X + _selection.Width / 2 - badgeW / 2, 8, Math.Max(8, canvasW - badgeW - 8));
        }

        Canvas.SetLeft(_sizeBadge, x);
        Canvas.SetTop(_sizeBadge, y);
    }

    /// <summary>悬浮操作按钮板（截图底栏简化版）。</summary>
    private void PlaceActionBar()
    {
        if (!HasValidSelection())
        {
            SetAdjustChromeVisible(false);
            return;
        }

        // 先显示再量测尺寸（隐藏时 DesiredSize 常为 0，会导致按钮条叠在选区上）
        _actionBar.Visibility = Visibility.Visible;
        _startBtn.Visibility = Visibility.Visible;
        _actionBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The bar is placed 12 units below the selection and aligned with its left edge. If it
        // would cross the bottom margin, it is put 12 units above the selection instead. The sizes
        // have floors of 160 by 44, and positions are bounded by the window's Width and Height.
        var barW = Math.Max(_actionBar.DesiredSize.Width, 160);
        var barH = Math.Max(_actionBar.DesiredSize.Height, 44);

        var x = _selection.Left;
        var y = _selection.Bottom + 12;
        if (y + barH > Height - 8)
            y = Math.Max(8, _selection.Top - barH - 12);
        x = Math.Clamp(x, 8, Math.Max(8, Width - barW - 8));

        Canvas.SetLeft(_actionBar, x);
        Canvas.SetTop(_actionBar, y);
    }

    private void PlaceHandles()
    {
        if (!HasValidSelection())
        {
            SetAdjustChromeVisible(false);
            return;
        }

        var left = _selection.X;
        var top = _selection.Y;
        var w = _selection.Width;
        var h = _selection.Height;
        // Subtracting half the handle size centres each 10-unit handle on its point. For example,
        // the top-left handle sits at (left-5, top-5).
        var hs = HandleSize / 2;

        PlaceHandle(0, left - hs, top - hs);
        PlaceHandle(1, left + w / 2 - hs, top - hs);
        PlaceHandle(2, left + w - hs, top - hs);
        PlaceHandle(3, left - hs, top + h / 2 - hs);
        PlaceHandle(4, left + w - hs, top + h / 2 - hs);
        PlaceHandle(5, left - hs, top + h - hs);
        PlaceHandle(6, left + w / 2 - hs, top + h - hs);
        PlaceHandle(7, left + w - hs, top + h - hs);

        // The 36-unit move handle is centred inside the selection.
        Canvas.SetLeft(_moveHandle, left + w / 2 - _moveHandle.Width / 2);
        Canvas.SetTop(_moveHandle, top + h / 2 - _moveHandle.Height / 2);
        _moveHandle.Visibility = Visibility.Visible;
    }

    private void PlaceHandle(int index, double left, double top)
    {
        var handle = _handles[index];
        Canvas.SetLeft(handle, left);
        Canvas.SetTop(handle, top);
        handle.Visibility = Visibility.Visible;
    }

    /// <summary>虚拟桌面物理坐标（含多屏负偏移）。</summary>
    public DrawingRectangle GetVirtualRegion()
    {
        // Uses the confirmed region if there is one, otherwise the live selection. The value is
        // offset by the virtual-screen origin and rounded. For example, with a virtual screen
        // starting at x=-1920, a canvas x of 100 becomes -1820.
        var r = SelectedRegion ?? _selection;
        return new DrawingRectangle(
            (int)Math.Round(r.X + _vx),
            (int)Math.Round(r.Y + _vy),
            (int)Math.Round(r.Width),
            (int)Math.Round(r.Height));
    }

    /// <summary>
    /// Used only when the constructor gets no displaySource. The numeric argument is passed to the
    /// helper as given.
    /// </summary>
    private static ImageSource BitmapToSource(DrawingBitmap bmp) =>
        Services.BitmapSourceHelper.ToDisplayBitmapSource(bmp, 12_000_000);
}
