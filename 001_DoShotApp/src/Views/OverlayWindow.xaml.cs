/*
 * Runs a capture overlay spanning the virtual desktop over a frozen screenshot. The user drags a
 * region or clicks a hovered window, annotates it, then copies, saves or pins the crop, or sends
 * it to OCR, translation or chat. `_selection` is kept in canvas coordinates, while every shape in
 * `_doc` is stored relative to its top-left. Visuals are therefore rebuilt by adding that origin
 * back, and moving the region shifts shapes the opposite way. DimCanvas mouse handlers route input
 * through boolean mode flags checked in a fixed order. Adding `_vx`/`_vy` turns canvas points into
 * screen points for pixel reads and crops.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DoShot.App.Annotation;
using DoShot.App.Services;
using DoShot.Core.Capture;
using DoShot.Core.History;
using DoShot.Core.Settings;
using Microsoft.Win32;
using BrushesMedia = System.Windows.Media.Brushes;
using CursorsInput = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using WpfMedia = System.Windows.Media;
using CloudServices = DoShot.App.Services.Cloud.CloudServices;

namespace DoShot.App.Views;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Frozen frame shown under the overlay. Pixel reads, crops and the mosaic source all address
    /// it with canvas coordinates plus the virtual-screen origin, and its width and height also
    /// bound the probe positions.
    /// </summary>
    private readonly Bitmap _freeze;
    private readonly UserSettings _settings;
    private readonly HistoryStore? _history;
    /// <summary>
    /// Annotation document. Every shape coordinate in it is local to the region's top-left corner,
    /// so ToLocal is applied before a shape is added and the region origin is added back when it is
    /// drawn.
    /// </summary>
    private readonly AnnotationDocument _doc = new();
    /// <summary>
    /// Top-left of the virtual screen in screen pixels, read once in the constructor. Adding it to
    /// a canvas point gives the screen point: with _vx = -1920, canvas X 100 maps to screen X
    /// -1820.
    /// </summary>
    private readonly int _vx, _vy;

    /// <summary>
    /// True only while the first region drag runs; _start is that drag's anchor, _selection the
    /// region in canvas space, and _hasSelection marks that a region has been accepted.
    /// </summary>
    private bool _selecting;
    private Point _start;
    private Rect _selection;
    private bool _hasSelection;

    /// <summary>
    /// None also means region-move mode: with no tool chosen, a press inside the region moves the
    /// region instead of drawing.
    /// </summary>
    private AnnotateTool _tool = AnnotateTool.None;
    private Point _annoStart;
    private bool _annoDragging;
    /// <summary>
    /// Elements of the in-progress drag preview, kept so ClearLivePreviewOnly can remove just them
    /// from AnnoPreview on each mouse move.
    /// </summary>
    private readonly List<UIElement> _previewShapes = new();

    /// <summary>
    /// Screen-space bounds of the top-level window under the cursor while no region exists; a click
    /// of under 4 px turns it into the region.
    /// </summary>
    private System.Drawing.Rectangle? _hoverWindow;

    /// <summary>
    /// Default annotation colour, replaced from settings by InitColorAndThickness.
    /// </summary>
    private System.Drawing.Color _annoColor = System.Drawing.Color.FromArgb(255, 39, 217, 208);
    private float _annoThickness = 3f;
    private ColorPickerPanel? _colorPickerPanel;
    private Button? _activeThicknessBtn;
    private Button? _lineArrowBtn;
    private Button? _lineDashBtn;
    private Button? _shapeStrokeBtn;
    private Button? _shapeFillBtn;
    private bool _lineHasArrow;
    private bool _lineDashed;
    private bool _shapeFilled;

    /// <summary>
    /// Inline text editor state: the TextBox, its bordered host on DimCanvas, and the AnnoText
    /// being re-edited (null for new text).
    /// </summary>
    private TextBox? _inlineTextBox;
    private Border? _inlineTextHost;
    private AnnoText? _editingText;
    /// <summary>
    /// While the host is dragged by its grip, these flags keep the focus-loss handlers from
    /// committing; _inlineDragGrab is the grab offset inside the host.
    /// </summary>
    private bool _inlineDragging;
    private Point _inlineDragGrab;
    private bool _suppressTextCommit;
    /// <summary>
    /// Region-local point where the text's top-left will be stored; it follows the host during
    /// drags and is recomputed at commit.
    /// </summary>
    private Point _inlineTextOrigin;
    /// <summary>
    /// Host layout numbers used by InlineTextCanvasFromHost and InlineHostFromTextCanvas. They
    /// mirror the grip column width, the border thickness and the TextBox padding, so changing the
    /// visual layout without changing these makes committed text land off the typed position.
    /// </summary>
    private const double InlineGripWidth = 18;
    private const double InlineHostBorder = 1.5;
    private const double InlineTextPadLeft = 4;
    private const double InlineTextPadTop = 2;
    /// <summary>
    /// Points of the stroke being drawn, in region-local coordinates.
    /// </summary>
    private readonly List<Point> _penPoints = new();
    private bool _textEditing;
    private bool _colorPickMode;
    /// <summary>
    /// Flags for active region drags. _resizeStartSelection is the region at press time, so each
    /// resize step is computed from it rather than accumulated; _moveGrabOffset is the press point
    /// minus the region's top-left.
    /// </summary>
    private bool _movingSelection;
    private bool _resizingSelection;
    private int _resizeHandleIndex = -1;
    private Rect _resizeStartSelection;
    private Point _moveGrabOffset;
    /// <summary>
    /// Explicit region-move mode. It is set when a tool is deselected or cancelled, and cleared
    /// when a drawing tool, colour picking or a shape selection takes over.
    /// </summary>
    private bool _selectionMoveMode;

    /// <summary>
    /// Colour under the probe, as #RRGGBB text and as a colour value; _colorDisplayRgb switches the
    /// shown and copied text to RGB form.
    /// </summary>
    private string _currentColorHex = "#000000";
    private System.Drawing.Color _currentColor = System.Drawing.Color.Black;
    private bool _colorDisplayRgb;

    /// <summary>
    /// Selected annotation and its edit state. The _shapeOrig fields snapshot the shape at press
    /// time (box fields for rectangles, ellipses and text, endpoint fields for arrows), and
    /// _shapeGrabLocal holds the press point, so each move applies the total delta to the snapshot.
    /// </summary>
    private AnnoShape? _selectedShape;
    private bool _shapeMoving;
    private bool _shapeResizing;
    private bool _shapeEndpointDragging;
    private int _shapeHandleIndex = -1;
    private Point _shapeGrabLocal;
    private float _shapeOrigX, _shapeOrigY, _shapeOrigW, _shapeOrigH;
    private float _shapeOrigX1, _shapeOrigY1, _shapeOrigX2, _shapeOrigY2;
    /// <summary>
    /// Whether the current AI regions hold a translation, which changes the export button label,
    /// and whether the overlay is in the read-only text mode that disables annotation.
    /// </summary>
    private bool _aiOverlayIsTranslation;
    private bool _aiTextMode;

    /// <summary>
    /// Sizes the window to the virtual screen, shows the frozen frame, builds the region handles
    /// and style bars from settings, and can schedule an initial region.
    /// </summary>
    public OverlayWindow(Bitmap freezeFrame, UserSettings settings, HistoryStore? history = null,
        Rect? initialSelection = null, System.Windows.Media.ImageSource? displaySource = null)
    {
        InitializeComponent();
        LoadBrandLogo();
        _freeze = freezeFrame;
        _settings = settings;
        _history = history;

        var vb = ScreenCaptureService.VirtualScreenBounds;
        _vx = vb.Left;
        _vy = vb.Top;
        Left = vb.Left;
        Top = vb.Top;
        Width = vb.Width;
        Height = vb.Height;
        // A caller-supplied display source is used as given; otherwise the bitmap is converted by
        // ToDisplayBitmapSource. The image is sized to the virtual screen so that canvas
        // coordinates and frame coordinates use the same layout.
        FreezeImage.Source = displaySource
            ?? BitmapSourceHelper.ToDisplayBitmapSource(_freeze, 12_000_000);
        FreezeImage.Width = vb.Width;
        FreezeImage.Height = vb.Height;

        // The window handle only exists after SourceInitialized, so ExcludeHwnd is zero until
        // then. UpdateWindowHint passes it to WindowHitTest as the handle to exclude.
        SourceInitialized += (_, _) => _excludeHwndField = new WindowInteropHelper(this).Handle;

        BuildHandles();
        InitColorAndThickness();
        InitLineStyleBar();
        InitShapeStyleBar();
        SelectionRect.Cursor = CursorsInput.Arrow;
        SelectionRect.MouseLeftButtonDown += SelectionRect_MouseLeftButtonDown;
        // The start hint sits at (24, 24) until a region exists.
        HintBadge.Visibility = Visibility.Visible;
        Canvas.SetLeft(HintBadge, 24);
        Canvas.SetTop(HintBadge, 24);

        // Regions of 2 px or less in either direction are ignored. Applying one waits for Loaded
        // so that UpdateSelectionVisual and PlaceToolbar measure the badge and toolbar in a loaded
        // tree.
        if (initialSelection is { Width: > 2, Height: > 2 } regionSel)
            Loaded += (_, _) => ApplyInitialSelection(regionSel);
    }

    /// <summary>
    /// Loads the brand image from the path found by AppIconHelper; when no path is found, both
    /// images stay unset.
    /// </summary>
    private void LoadBrandLogo()
    {
        var path = AppIconHelper.FindLogoPath();
        if (path is null) return;
        BrandLogo.Source = new WpfMedia.Imaging.BitmapImage(new Uri(path, UriKind.Absolute));
        // If the knockout rendering throws, the second image reuses the plain brand image.
        try
        {
            XiaoDoLogo.Source = LogoImageHelper.LoadKnockoutBlack(path, 52);
        }
        catch
        {
            XiaoDoLogo.Source = BrandLogo.Source;
        }
    }

    private nint _excludeHwndField;
    /// <summary>
    /// Zero until SourceInitialized has fired.
    /// </summary>
    private nint ExcludeHwnd => _excludeHwndField;

    /// <summary>
    /// Shows a caller-given region the way a finished drag would, hiding the window outline and the
    /// hint badge. The rect is not clamped to the canvas here.
    /// </summary>
    private void ApplyInitialSelection(Rect sel)
    {
        _selection = sel;
        _hasSelection = true;
        SelectionRect.Visibility = Visibility.Visible;
        SizeBadge.Visibility = Visibility.Visible;
        WindowHint.Visibility = Visibility.Collapsed;
        HintBadge.Visibility = Visibility.Collapsed;
        UpdateSelectionVisual();
        PlaceHandles();
        PlaceToolbar();
    }

    /// <summary>
    /// Creates the eight region resize handles once. Index order is top-left, top-middle,
    /// top-right, middle-left, middle-right, bottom-left, bottom-middle, bottom-right.
    /// PlaceHandles, ApplyResize and CursorForResizeHandle rely on this order, and PlaceHandles
    /// reads the handles back by child index.
    /// </summary>
    private void BuildHandles()
    {
        HandleLayer.Children.Clear();
        for (var i = 0; i < 8; i++)
        {
            // Copied on each pass so the Tag and cursor of each handle get their own index.
            var index = i;
            var handle = new Rectangle
            {
                Width = 9,
                Height = 9,
                Fill = BrushesMedia.White,
                Stroke = new WpfMedia.SolidColorBrush(WpfMedia.Color.FromRgb(39, 217, 208)),
                StrokeThickness = 1,
                Tag = index,
                Cursor = CursorForResizeHandle(index),
            };
            handle.MouseLeftButtonDown += ResizeHandle_OnDown;
            handle.MouseMove += ResizeHandle_OnMove;
            handle.MouseLeftButtonUp += ResizeHandle_OnUp;
            // Losing capture ends the resize, so later move events on the handle do nothing.
            handle.LostMouseCapture += (_, _) => _resizingSelection = false;
            HandleLayer.Children.Add(handle);
        }
    }

    /// <summary>
    /// True while anything other than region handling owns the mouse: AI text mode, inline text, an
    /// annotation drag, a shape edit, or a chosen tool.
    /// </summary>
    private bool IsContentOperating() =>
        _aiTextMode
        || _textEditing
        || _annoDragging
        || _shapeMoving
        || _shapeResizing
        || _shapeEndpointDragging
        || _tool != AnnotateTool.None;

    /// <summary>
    /// The loupe and colour card show when nothing else is operating, or when colour picking is on.
    /// They never show during region moves or resizes, inline-text drags or shape edits.
    /// </summary>
    private bool ShouldShowColorProbe() =>
        (_colorPickMode || !IsContentOperating())
        && !_movingSelection
        && !_resizingSelection
        && !_inlineDragging
        && !_shapeMoving
        && !_shapeResizing
        && !_shapeEndpointDragging;

    /// <summary>
    /// Refreshes both indicators of region-move availability; called after most mode changes.
    /// </summary>
    private void UpdateMoveHandleVisibility()
    {
        UpdateSelectionMoveCursor();
        UpdateMoveModeButton();
    }

    /// <summary>
    /// Shows the four-way cursor on the region only when a press there would move it. That needs a
    /// region, no other drag or edit in progress, and either move mode on or no tool chosen.
    /// </summary>
    private void UpdateSelectionMoveCursor()
    {
        var moveSelection = _hasSelection
            && !_aiTextMode
            && !_textEditing
            && !_annoDragging
            && !_shapeMoving
            && !_shapeResizing
            && !_shapeEndpointDragging
            && !_selecting
            && (_selectionMoveMode || _tool == AnnotateTool.None);
        SelectionRect.Cursor = moveSelection ? CursorsInput.SizeAll : CursorsInput.Arrow;
    }

    /// <summary>
    /// The move button is styled active only when no tool is chosen, a region exists and AI text
    /// mode is off.
    /// </summary>
    private void UpdateMoveModeButton()
    {
        if (MoveSelectionBtn is null) return;
        var active = (_selectionMoveMode || _tool == AnnotateTool.None) && _hasSelection && !_aiTextMode && _tool == AnnotateTool.None;
        MoveSelectionBtn.Style = (Style)FindResource(active ? "ToolBtnActive" : "ToolBtn");
    }

    /// <summary>
    /// Switches to region-move mode. It finishes any text edit, leaves colour picking and shape
    /// editing, and deselects the tool. It is ignored without a region or in AI text mode.
    /// </summary>
    private void MoveSelectionMode_Click(object sender, RoutedEventArgs e)
    {
        if (!_hasSelection || _aiTextMode) return;
        CommitInlineTextEdit();
        SetColorPickMode(on: false);
        EndShapeEdit();
        ClearSelectedShape(refresh: false);
        _tool = AnnotateTool.None;
        ClearActiveToolButtons();
        UpdateDrawStyleBarVisibility();
        _selectionMoveMode = true;
        PlaceHandles();
        UpdateMoveHandleVisibility();
        HideColorProbe();
        e.Handled = true;
    }

    /// <summary>
    /// A double-click on the region finishes the capture through CopyAndClose; single clicks are
    /// left unhandled here.
    /// </summary>
    private void SelectionRect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_aiTextMode || !_hasSelection || e.ClickCount < 2) return;
        CommitInlineTextEdit();
        CopyAndClose();
        e.Handled = true;
    }

    /// <summary>
    /// Records where inside the region the press landed. A press at (250, 180) on a region at (200,
    /// 100) gives offset (50, 80), so later moves put the top-left at the cursor minus that offset.
    /// DimCanvas captures the mouse so moves outside the region still arrive.
    /// </summary>
    private void BeginMoveSelection(System.Windows.Point canvasPoint)
    {
        CommitInlineTextEdit();
        ClearSelectedShape(refresh: false);
        _moveGrabOffset = new System.Windows.Point(
            canvasPoint.X - _selection.X,
            canvasPoint.Y - _selection.Y);
        _movingSelection = true;
        _selectionMoveMode = true;
        UpdateMoveHandleVisibility();
        HideColorProbe();
        DimCanvas.CaptureMouse();
    }

    /// <summary>
    /// Returns at once when no move is active, and releases capture only if DimCanvas holds it.
    /// </summary>
    private void EndMoveSelection()
    {
        if (!_movingSelection) return;
        _movingSelection = false;
        if (DimCanvas.IsMouseCaptured)
            DimCanvas.ReleaseMouseCapture();
        UpdateMoveHandleVisibility();
    }

    /// <summary>
    /// Moves the region to (x, y), clamped to stay inside the canvas. With a canvas 1920 wide and a
    /// region 400 wide, maxX is 1520, so x = 1600 becomes 1520. Annotations are shifted back by the
    /// same amount so they stay put on screen, then every region-dependent visual is redrawn.
    /// </summary>
    private void MoveSelectionTo(double x, double y)
    {
        if (_aiTextMode) return;
        // ActualWidth is zero before layout, so the window size is used instead.
        var canvasW = DimCanvas.ActualWidth > 0 ? DimCanvas.ActualWidth : Width;
        var canvasH = DimCanvas.ActualHeight > 0 ? DimCanvas.ActualHeight : Height;
        var maxX = Math.Max(0, canvasW - _selection.Width);
        var maxY = Math.Max(0, canvasH - _selection.Height);
        var old = _selection;
        _selection = new Rect(
            Math.Clamp(x, 0, maxX),
            Math.Clamp(y, 0, maxY),
            _selection.Width,
            _selection.Height);
        KeepAnnotationsFixedOnScreen(old, _selection);
        UpdateSelectionVisual();
        PlaceHandles();
        PlaceToolbar();
        RebuildAnnoVisuals();
        RefreshAiOverlayVisual();
    }

    /// <summary>
    /// Redraws the recognised-text layer for the current region; does nothing when there are no
    /// regions.
    /// </summary>
    private void RefreshAiOverlayVisual()
    {
        if (_aiOverlayRegions.Count == 0) return;
        OcrTextOverlayRenderer.Render(AiTextLayer, _selection, _aiOverlayRegions, _aiTextMode);
    }

    /// <summary>
    /// Enters the read-only text mode used once an AI result is applied. The annotation bars and
    /// resize handles are hidden, the copy button is shown, and the hint badge moves just above the
    /// region, no higher than 8 px from the top.
    /// </summary>
    private void EnterAiTextMode()
    {
        _aiTextMode = true;
        _tool = AnnotateTool.None;
        DrawStyleBar.Visibility = Visibility.Collapsed;
        AnnotateToolsBar.Visibility = Visibility.Collapsed;
        HandleLayer.Visibility = Visibility.Collapsed;
        CopyAiTextBtn.Visibility = Visibility.Visible;
        AiExportHint.Text = "可选中文字";
        HintBadgeText.Text = "拖选文字 · Ctrl+C 复制 · Ctrl+Shift+C 复制全部 · Esc 退出";
        HintBadge.Visibility = Visibility.Visible;
        Canvas.SetLeft(HintBadge, _selection.X);
        Canvas.SetTop(HintBadge, Math.Max(8, _selection.Y - 36));
        RefreshAiOverlayVisual();
        PlaceToolbar();
        UpdateMoveHandleVisibility();
        HideColorProbe();
    }

    /// <summary>
    /// Restores the annotation toolbar; the resize handles and hint change only when a region
    /// exists. It returns early when the mode is already off, so repeated calls change nothing.
    /// </summary>
    private void ExitAiTextMode()
    {
        if (!_aiTextMode) return;
        _aiTextMode = false;
        AnnotateToolsBar.Visibility = Visibility.Visible;
        CopyAiTextBtn.Visibility = Visibility.Collapsed;
        AiExportHint.Text = "复制/保存";
        if (_hasSelection)
        {
            HandleLayer.Visibility = Visibility.Visible;
            HintBadge.Visibility = Visibility.Collapsed;
        }
        // Runs after the flag is cleared so the renderer redraws any regions with the mode off.
        RefreshAiOverlayVisual();
        PlaceToolbar();
        UpdateMoveHandleVisibility();
    }

    /// <summary>
    /// Maps a handle index to a resize cursor. Corners 0 and 7 get the NW–SE diagonal, 2 and 5 the
    /// NE–SW diagonal, and 1 and 6 the vertical cursor. The side handles 3 and 4 take the default
    /// horizontal cursor. Shape handles use the same index order.
    /// </summary>
    private static Cursor CursorForResizeHandle(int index) => index switch
    {
        0 or 7 => CursorsInput.SizeNWSE,
        2 or 5 => CursorsInput.SizeNESW,
        1 or 6 => CursorsInput.SizeNS,
        _ => CursorsInput.SizeWE,
    };

    /// <summary>
    /// Starts a region resize from the handle whose Tag holds its index, keeping the press-time
    /// region as the base for every move. The handle captures the mouse so the drag continues off
    /// the handle.
    /// </summary>
    private void ResizeHandle_OnDown(object sender, MouseButtonEventArgs e)
    {
        if (!_hasSelection || sender is not Rectangle handle
            || handle.Tag is not int index) return;
        CommitInlineTextEdit();
        _resizingSelection = true;
        _resizeHandleIndex = index;
        _resizeStartSelection = _selection;
        handle.CaptureMouse();
        HideColorProbe();
        e.Handled = true;
    }

    /// <summary>
    /// Acts only while a resize is active; positions are taken relative to DimCanvas to match the
    /// space of _selection.
    /// </summary>
    private void ResizeHandle_OnMove(object sender, MouseEventArgs e)
    {
        if (!_resizingSelection || sender is not Rectangle) return;
        ApplyResize(e.GetPosition(DimCanvas));
        e.Handled = true;
    }

    /// <summary>
    /// Ends the resize on every release and frees the handle's capture.
    /// </summary>
    private void ResizeHandle_OnUp(object sender, MouseButtonEventArgs e)
    {
        _resizingSelection = false;
        if (sender is Rectangle handle && handle.IsMouseCaptured)
            handle.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Rebuilds the region from its press-time edges, replacing only the edges the handle controls,
    /// then re-orders them so a drag past the opposite edge flips the box. Example: base
    /// (100,100,200,150) with handle 0 dragged to (350,120) gives left 350, right 300, top 120,
    /// bottom 250, so the region becomes (300,120,50,130). Width and height have a 10 px floor
    /// before the canvas clamp.
    /// </summary>
    private void ApplyResize(System.Windows.Point p)
    {
        if (_aiTextMode) return;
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
        var w = Math.Max(10, Math.Abs(right - left));
        var h = Math.Max(10, Math.Abs(bottom - top));
        var oldSelection = _selection;
        _selection = ClampSelectionToCanvas(new Rect(x, y, w, h));
        // Uses the previous step's region rather than the press-time one, because the annotations
        // were already shifted on earlier steps.
        KeepAnnotationsFixedOnScreen(oldSelection, _selection);
        UpdateSelectionVisual();
        PlaceHandles();
        PlaceToolbar();
        RebuildAnnoVisuals();
        RefreshAiOverlayVisual();
    }

    /// <summary>
    /// Shifts every local coordinate by the change in the region's top-left so content keeps its
    /// screen position. If the region moves from X 100 to 150, dx is -50, and a rectangle at local
    /// X 30 becomes -20, still drawn at canvas X 130. The shift covers committed shapes, the text
    /// being edited and its origin, live stroke points, and the shape-edit snapshot, so a running
    /// shape drag keeps a consistent base.
    /// </summary>
    private void KeepAnnotationsFixedOnScreen(Rect oldSelection, Rect newSelection)
    {
        var dx = (float)(oldSelection.X - newSelection.X);
        var dy = (float)(oldSelection.Y - newSelection.Y);
        // Skips tiny shifts, such as a resize that moves only the right or bottom edge and leaves
        // the origin unchanged.
        if (Math.Abs(dx) < 0.001f && Math.Abs(dy) < 0.001f) return;

        OffsetAnnotationShapes(dx, dy);

        if (_editingText is not null)
        {
            _editingText.X += dx;
            _editingText.Y += dy;
            _inlineTextOrigin = new System.Windows.Point(
                _inlineTextOrigin.X + dx,
                _inlineTextOrigin.Y + dy);
        }

        for (var i = 0; i < _penPoints.Count; i++)
        {
            var p = _penPoints[i];
            _penPoints[i] = new System.Windows.Point(p.X + dx, p.Y + dy);
        }

        if (_shapeMoving || _shapeResizing || _shapeEndpointDragging)
        {
            _shapeOrigX += dx;
            _shapeOrigY += dy;
            _shapeOrigX1 += dx;
            _shapeOrigY1 += dy;
            _shapeOrigX2 += dx;
            _shapeOrigY2 += dy;
        }
    }

    /// <summary>
    /// Offsets each shape type that carries coordinates in place; any other type is left as it is.
    /// </summary>
    private void OffsetAnnotationShapes(float dx, float dy)
    {
        foreach (var shape in _doc.Shapes)
        {
            switch (shape)
            {
                case AnnoRect r:
                    r.X += dx;
                    r.Y += dy;
                    break;
                case AnnoEllipse e:
                    e.X += dx;
                    e.Y += dy;
                    break;
                case AnnoArrow ar:
                    ar.X1 += dx;
                    ar.Y1 += dy;
                    ar.X2 += dx;
                    ar.Y2 += dy;
                    break;
                case AnnoPen pen:
                    OffsetPointList(pen.Points, dx, dy);
                    break;
                case AnnoHighlighter hi:
                    OffsetPointList(hi.Points, dx, dy);
                    break;
                case AnnoMosaic mo:
                    OffsetPointList(mo.Points, dx, dy);
                    break;
                case AnnoText t:
                    t.X += dx;
                    t.Y += dy;
                    break;
                case AnnoNumber n:
                    n.X += dx;
                    n.Y += dy;
                    break;
            }
        }
    }

    /// <summary>
    /// Writes each point back because PointF is a value type and reading a list element returns a
    /// copy.
    /// </summary>
    private static void OffsetPointList(List<System.Drawing.PointF> points, float dx, float dy)
    {
        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            points[i] = new System.Drawing.PointF(p.X + dx, p.Y + dy);
        }
    }

    /// <summary>
    /// Shrinks the rect to at most the canvas size, then clamps its origin so it lies fully inside.
    /// With a 1920×1080 canvas, (1800, -20, 300, 200) becomes (1620, 0, 300, 200).
    /// </summary>
    private Rect ClampSelectionToCanvas(Rect rect)
    {
        var canvasW = DimCanvas.ActualWidth > 0 ? DimCanvas.ActualWidth : Width;
        var canvasH = DimCanvas.ActualHeight > 0 ? DimCanvas.ActualHeight : Height;
        var w = Math.Min(rect.Width, canvasW);
        var h = Math.Min(rect.Height, canvasH);
        var x = Math.Clamp(rect.X, 0, Math.Max(0, canvasW - w));
        var y = Math.Clamp(rect.Y, 0, Math.Max(0, canvasH - h));
        return new Rect(x, y, w, h);
    }

    /// <summary>
    /// Loads colour and thickness from settings, puts the colour picker in its flyout, and builds
    /// one button per preset thickness. The stored thickness is clamped to 1..12. If it matches no
    /// preset within 0.1, the first preset (2) is selected, and SelectThickness also writes 2 back
    /// to settings.
    /// </summary>
    private void InitColorAndThickness()
    {
        _annoColor = ParseColor(_settings.AnnotationColor, System.Drawing.Color.FromArgb(255, 39, 217, 208));
        _annoThickness = Math.Clamp(_settings.AnnotationThickness, 1f, 12f);
        _colorPickerPanel = new ColorPickerPanel();
        _colorPickerPanel.BeginEdit(_annoColor);
        // Confirming applies, stores and saves the colour, then closes the flyout; cancelling only
        // closes it.
        _colorPickerPanel.ColorConfirmed += color =>
        {
            SelectColor(color);
            CloseColorPickerFlyout();
        };
        _colorPickerPanel.Cancelled += CloseColorPickerFlyout;
        ColorPickerFlyout.Child = _colorPickerPanel;
        UpdateColorPickerBtn();

        ThicknessBar.Children.Clear();
        float[] thicknesses = { 2f, 3f, 5f, 8f };
        foreach (var th in thicknesses)
        {
            var label = th switch { 2f => "细", 3f => "中", 5f => "粗", _ => "特粗" };
            var btn = new Button
            {
                Content = label,
                Tag = th,
                ToolTip = $"线宽 {th:0}",
                Style = (Style)FindResource("ToolBtn"),
                FontFamily = new WpfMedia.FontFamily("Segoe UI, Microsoft YaHei UI"),
                FontSize = 11,
                MinWidth = 28,
                Padding = new Thickness(4, 6, 4, 6),
            };
            btn.Click += (_, _) => SelectThickness(th, btn);
            ThicknessBar.Children.Add(btn);
            if (Math.Abs(th - _annoThickness) < 0.1f)
                SelectThickness(th, btn);
        }

        if (_activeThicknessBtn is null)
        {
            var first = ThicknessBar.Children.OfType<Button>().FirstOrDefault();
            if (first is not null) SelectThickness((float)first.Tag, first);
        }
    }


    /// <summary>
    /// Restores the arrow and dash flags from settings, creates their toggle buttons and styles
    /// them from those flags.
    /// </summary>
    private void InitLineStyleBar()
    {
        _lineHasArrow = _settings.LineHasArrow;
        _lineDashed = _settings.LineDashed;

        LineStyleBar.Children.Clear();
        _lineArrowBtn = CreateLineStyleToggle("➤", "箭头端点", _lineHasArrow, ToggleLineArrow);
        _lineDashBtn = CreateLineStyleToggle("┄", "虚线", _lineDashed, ToggleLineDash);
        ApplyLineStyleBtnVisual(_lineArrowBtn!, _lineHasArrow);
        ApplyLineStyleBtnVisual(_lineDashBtn!, _lineDashed);

        LineStyleBar.Children.Add(_lineArrowBtn);
        LineStyleBar.Children.Add(_lineDashBtn);
        UpdateDrawStyleBarVisibility();
    }

    /// <summary>
    /// Builds the outline/filled pair for rectangles and ellipses; the two buttons act as a radio
    /// pair driven by _shapeFilled.
    /// </summary>
    private void InitShapeStyleBar()
    {
        _shapeFilled = _settings.ShapeFilled;

        ShapeStyleBar.Children.Clear();
        _shapeStrokeBtn = CreateLineStyleToggle("□", "边框模式", !_shapeFilled, (_, _) => SetShapeFilled(false));
        _shapeFillBtn = CreateLineStyleToggle("■", "实心模式", _shapeFilled, (_, _) => SetShapeFilled(true));
        _shapeStrokeBtn.ToolTip = "边框模式";
        _shapeFillBtn.ToolTip = "实心模式";
        ApplyShapeStyleBtnVisuals();

        ShapeStyleBar.Children.Add(_shapeStrokeBtn);
        ShapeStyleBar.Children.Add(_shapeFillBtn);
        UpdateDrawStyleBarVisibility();
    }

    /// <summary>
    /// Saves the fill mode at once. Choosing the mode that is already set does nothing, not even a
    /// settings write.
    /// </summary>
    private void SetShapeFilled(bool filled)
    {
        if (_shapeFilled == filled) return;
        _shapeFilled = filled;
        _settings.ShapeFilled = filled;
        SettingsStore.Save(_settings);
        ApplyShapeStyleBtnVisuals();
    }

    private void ApplyShapeStyleBtnVisuals()
    {
        if (_shapeStrokeBtn is not null)
            ApplyLineStyleBtnVisual(_shapeStrokeBtn, !_shapeFilled);
        if (_shapeFillBtn is not null)
            ApplyLineStyleBtnVisual(_shapeFillBtn, _shapeFilled);
    }

    /// <summary>
    /// Creates a toggle-style button. The active argument only seeds Tag; the shown state comes
    /// from ApplyLineStyleBtnVisual, which callers invoke separately.
    /// </summary>
    private Button CreateLineStyleToggle(string content, string tooltip, bool active, RoutedEventHandler click)
    {
        var btn = new Button
        {
            Content = content,
            ToolTip = tooltip,
            Tag = active,
            MinWidth = 28,
            Height = 34,
            Padding = new Thickness(4, 6, 4, 6),
            Margin = new Thickness(0, 0, 4, 0),
            Cursor = CursorsInput.Hand,
            FontFamily = new WpfMedia.FontFamily("Segoe UI, Microsoft YaHei UI"),
            FontSize = 13,
        };
        btn.Click += click;
        return btn;
    }

    /// <summary>
    /// Flips the arrowhead flag for new arrows and pen strokes and saves it at once; shapes already
    /// drawn keep their own stored flag.
    /// </summary>
    private void ToggleLineArrow(object sender, RoutedEventArgs e)
    {
        _lineHasArrow = !_lineHasArrow;
        _settings.LineHasArrow = _lineHasArrow;
        SettingsStore.Save(_settings);
        if (_lineArrowBtn is not null)
            ApplyLineStyleBtnVisual(_lineArrowBtn, _lineHasArrow);
    }

    /// <summary>
    /// Flips the dash flag for new arrows and pen strokes and saves it; existing shapes keep their
    /// stored Dashed value.
    /// </summary>
    private void ToggleLineDash(object sender, RoutedEventArgs e)
    {
        _lineDashed = !_lineDashed;
        _settings.LineDashed = _lineDashed;
        SettingsStore.Save(_settings);
        if (_lineDashBtn is not null)
            ApplyLineStyleBtnVisual(_lineDashBtn, _lineDashed);
    }

    private void ApplyLineStyleBtnVisual(Button btn, bool active)
    {
        btn.Style = (Style)FindResource(active ? "ToolBtnActive" : "ToolBtn");
    }

    /// <summary>
    /// Shows the style bar only for the drawing tools. Within it, the fill pair serves rectangle
    /// and ellipse, and the arrow/dash pair serves arrow and pen. The colour button is hidden only
    /// for mosaic, which stores no colour.
    /// </summary>
    private void UpdateDrawStyleBarVisibility()
    {
        DrawStyleBar.Visibility =
            _tool is AnnotateTool.Rectangle or AnnotateTool.Ellipse or AnnotateTool.Arrow or AnnotateTool.Pen or AnnotateTool.Highlighter or AnnotateTool.Mosaic
                ? Visibility.Visible : Visibility.Collapsed;
        ShapeStyleBar.Visibility =
            _tool is AnnotateTool.Rectangle or AnnotateTool.Ellipse
                ? Visibility.Visible : Visibility.Collapsed;
        LineStyleBar.Visibility =
            _tool is AnnotateTool.Arrow or AnnotateTool.Pen
                ? Visibility.Visible : Visibility.Collapsed;
        ColorPickerBtn.Visibility = _tool == AnnotateTool.Mosaic ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateLineStyleBarVisibility() => UpdateDrawStyleBarVisibility();

    /// <summary>
    /// Applies the dash pattern and rounded caps used by pen paths. WPF dash lengths are multiples
    /// of the stroke thickness, so {4, 3} scales with the line width.
    /// </summary>
    private void ApplyWpfLineStyle(Shape shape, bool hasArrow, bool dashed)
    {
        shape.StrokeDashArray = dashed
            ? new WpfMedia.DoubleCollection { 4, 3 }
            : null;
        if (shape is System.Windows.Shapes.Line ln)
        {
            ln.StrokeStartLineCap = WpfMedia.PenLineCap.Round;
            ln.StrokeEndLineCap = WpfMedia.PenLineCap.Round;
        }
        else if (shape is System.Windows.Shapes.Path path)
        {
            path.StrokeStartLineCap = WpfMedia.PenLineCap.Round;
            path.StrokeEndLineCap = WpfMedia.PenLineCap.Round;
            path.StrokeLineJoin = PenLineJoin.Round;
        }
    }

    /// <summary>
    /// Draws a straight arrow from canvas coordinates as a Canvas holding the line and, optionally,
    /// a head polygon. The line stops at the LineEnd point that ArrowLineHelper computes rather
    /// than at (x2, y2), and the head is drawn from that same layout.
    /// </summary>
    private System.Windows.UIElement CreateWpfArrowLine(double x1, double y1, double x2, double y2,
        System.Windows.Media.Brush stroke, double thickness, bool hasArrow, bool dashed)
    {
        var layout = ArrowLineHelper.Compute((float)x1, (float)y1, (float)x2, (float)y2, (float)thickness, hasArrow);
        var group = new Canvas();
        var line = new System.Windows.Shapes.Line
        {
            X1 = x1,
            Y1 = y1,
            X2 = layout.LineEndX,
            Y2 = layout.LineEndY,
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeStartLineCap = WpfMedia.PenLineCap.Round,
            StrokeEndLineCap = WpfMedia.PenLineCap.Round,
        };
        if (dashed)
            line.StrokeDashArray = new WpfMedia.DoubleCollection { 4, 3 };
        group.Children.Add(line);
        if (hasArrow)
            group.Children.Add(CreateWpfArrowHead(stroke, layout));
        return group;
    }

    /// <summary>
    /// Moves every point of an arrow layout by (ox, oy). Pen strokes compute the layout in
    /// region-local space and use this to place the head on the canvas.
    /// </summary>
    private static ArrowLayout OffsetLayout(ArrowLayout layout, double ox, double oy) =>
        new(layout.LineEndX + (float)ox, layout.LineEndY + (float)oy,
            layout.TipX + (float)ox, layout.TipY + (float)oy,
            layout.LeftX + (float)ox, layout.LeftY + (float)oy,
            layout.RightX + (float)ox, layout.RightY + (float)oy);

    /// <summary>
    /// Fills a triangle through the layout's tip, left and right points in the stroke brush.
    /// </summary>
    private static Polygon CreateWpfArrowHead(System.Windows.Media.Brush stroke, ArrowLayout layout)
    {
        var head = new Polygon
        {
            Fill = stroke,
            Stroke = stroke,
            StrokeThickness = 1,
        };
        head.Points = new WpfMedia.PointCollection
        {
            new Point(layout.TipX, layout.TipY),
            new Point(layout.LeftX, layout.LeftY),
            new Point(layout.RightX, layout.RightY),
        };
        return head;
    }

    /// <summary>
    /// Marks as handled only presses whose source is the flyout container itself; presses on the
    /// picker inside it pass on to the picker.
    /// </summary>
    private void ColorPickerFlyout_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, ColorPickerFlyout))
            return;
        e.Handled = true;
    }

    /// <summary>
    /// Toggles the flyout. On opening, the picker restarts from the current annotation colour and
    /// the flyout is placed next to the button.
    /// </summary>
    private void ColorPickerBtn_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (ColorPickerFlyout.Visibility == Visibility.Visible)
        {
            ColorPickerFlyout.Visibility = Visibility.Collapsed;
            return;
        }
        _colorPickerPanel?.BeginEdit(_annoColor);
        PositionColorPickerFlyout();
        ColorPickerFlyout.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Places the flyout below the colour button, or above it when there is less room below than
    /// the flyout needs and at least as much room above. Example: root 1080 high, button top 1000
    /// and 28 high, flyout 300: bottomSpace is 44 and topSpace 992, so it opens up at top max(8,
    /// 1000-300-8) = 692. Horizontally it is centred on the button, moved 40 px left and clamped to
    /// an 8 px margin.
    /// </summary>
    private void PositionColorPickerFlyout()
    {
        ColorPickerFlyout.UpdateLayout();
        _colorPickerPanel?.UpdateLayout();

        // Measured sizes can be zero before the first layout, so fixed sizes are used until then.
        var flyoutH = ColorPickerFlyout.ActualHeight > 1 ? ColorPickerFlyout.ActualHeight : 300.0;
        var flyoutW = ColorPickerFlyout.ActualWidth > 1 ? ColorPickerFlyout.ActualWidth : 248.0;

        var btnPos = ColorPickerBtn.TransformToAncestor(Root).Transform(new System.Windows.Point(0, 0));
        var btnH = ColorPickerBtn.ActualHeight > 0 ? ColorPickerBtn.ActualHeight : 28.0;
        var btnW = ColorPickerBtn.ActualWidth > 0 ? ColorPickerBtn.ActualWidth : 28.0;

        const double gap = 8;
        var rootH = Root.ActualHeight > 0 ? Root.ActualHeight : Height;
        var rootW = Root.ActualWidth > 0 ? Root.ActualWidth : Width;

        var bottomSpace = rootH - (btnPos.Y + btnH + gap);
        var topSpace = btnPos.Y - gap;
        var openUp = bottomSpace < flyoutH && topSpace >= bottomSpace;

        var left = btnPos.X - (flyoutW - btnW) / 2 - 40;
        left = Math.Clamp(left, 8, Math.Max(8, rootW - flyoutW - 8));

        var top = openUp
            ? Math.Max(8, btnPos.Y - flyoutH - gap)
            : btnPos.Y + btnH + gap;

        ColorPickerFlyout.Margin = new Thickness(left, top, 0, 0);
    }

    /// <summary>
    /// Tests a Root-relative point against the flyout's rectangle; returns false whenever the
    /// flyout is hidden.
    /// </summary>
    private bool IsPointInsideColorPickerFlyout(System.Windows.Point rootPoint)
    {
        if (ColorPickerFlyout.Visibility != Visibility.Visible)
            return false;

        ColorPickerFlyout.UpdateLayout();
        var pos = ColorPickerFlyout.TransformToAncestor(Root).Transform(new System.Windows.Point(0, 0));
        var w = ColorPickerFlyout.ActualWidth > 0 ? ColorPickerFlyout.ActualWidth : 248;
        var h = ColorPickerFlyout.ActualHeight > 0 ? ColorPickerFlyout.ActualHeight : 300;
        return new Rect(pos.X, pos.Y, w, h).Contains(rootPoint);
    }

    /// <summary>
    /// Asks the picker to release its interaction capture before the flyout is hidden.
    /// </summary>
    private void CloseColorPickerFlyout()
    {
        _colorPickerPanel?.ReleaseInteractionCapture();
        ColorPickerFlyout.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Makes a colour current for new annotations and saves it as #AARRGGBB, so opaque red is
    /// stored as #FFFF0000. It also recolours an open inline text editor so typed text shows the
    /// new colour.
    /// </summary>
    private void SelectColor(System.Drawing.Color color)
    {
        _annoColor = color;
        UpdateColorPickerBtn();
        _colorPickerPanel?.SetColor(color);
        _settings.AnnotationColor = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        SettingsStore.Save(_settings);
        if (_inlineTextBox is not null)
        {
            _inlineTextBox.Foreground = CurrentBrush();
            _inlineTextBox.CaretBrush = CurrentBrush();
        }
        if (_inlineTextHost is not null)
            _inlineTextHost.BorderBrush = CurrentBrush();
    }

    private void UpdateColorPickerBtn()
    {
        ColorPickerBtn.Background = new WpfMedia.SolidColorBrush(ToWpf(_annoColor));
    }

    /// <summary>
    /// Moves the active style from the previous thickness button, if any, to this one and saves the
    /// value.
    /// </summary>
    private void SelectThickness(float thickness, Button btn)
    {
        _annoThickness = thickness;
        if (_activeThicknessBtn is not null)
            _activeThicknessBtn.Style = (Style)FindResource("ToolBtn");
        _activeThicknessBtn = btn;
        btn.Style = (Style)FindResource("ToolBtnActive");
        _settings.AnnotationThickness = thickness;
        SettingsStore.Save(_settings);
    }

    /// <summary>
    /// Creates a new brush on every call, so each element gets its own brush instance.
    /// </summary>
    private WpfMedia.SolidColorBrush CurrentBrush() =>
        new(ToWpf(_annoColor));

    private static WpfMedia.Color ToWpf(System.Drawing.Color c) =>
        WpfMedia.Color.FromArgb(c.A, c.R, c.G, c.B);

    private static bool ColorsEqual(System.Drawing.Color a, System.Drawing.Color b) =>
        a.R == b.R && a.G == b.G && a.B == b.B;

    /// <summary>
    /// Accepts #RRGGBB with full alpha or #AARRGGBB, with an optional # and surrounding spaces. For
    /// example, "#80FF0000" gives alpha 128 and red 255. Blank input, other lengths and non-hex
    /// digits return the fallback.
    /// </summary>
    private static System.Drawing.Color ParseColor(string hex, System.Drawing.Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        try
        {
            var h = hex.Trim().TrimStart('#');
            if (h.Length == 6)
                return System.Drawing.Color.FromArgb(255,
                    Convert.ToInt32(h[..2], 16),
                    Convert.ToInt32(h[2..4], 16),
                    Convert.ToInt32(h[4..6], 16));
            if (h.Length == 8)
                return System.Drawing.Color.FromArgb(
                    Convert.ToInt32(h[..2], 16),
                    Convert.ToInt32(h[2..4], 16),
                    Convert.ToInt32(h[4..6], 16),
                    Convert.ToInt32(h[6..8], 16));
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Chooses dark ink on light backgrounds from weighted luminance. White gives 255 &gt; 160, so
    /// the ink is dark; pure red (255,0,0) gives about 76, so the ink is white.
    /// </summary>
    private static WpfMedia.Color ContrastInkWpf(System.Drawing.Color bg)
    {
        var lum = 0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B;
        return lum > 160 ? WpfMedia.Color.FromRgb(20, 24, 28) : WpfMedia.Colors.White;
    }

    /// <summary>
    /// Key handling in priority order. In AI text mode a focused TextBox keeps every key except
    /// Escape, Ctrl+C copies selected text and Ctrl+Shift+C copies all text. Escape runs the
    /// layered cancel. While inline text is edited, nothing else applies. Then Delete or Backspace
    /// removes the selected shape, Enter finishes, and Ctrl+Z/Ctrl+Y undo and redo. Plain C copies
    /// the probed colour and exits, and a non-repeated Shift toggles HEX/RGB while the loupe is
    /// visible.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (_aiTextMode && Keyboard.FocusedElement is TextBox aiTb && aiTb.IsKeyboardFocused
            && e.Key != Key.Escape)
            return;

        if (_aiTextMode && e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                CopyAllAiText();
            else
                CopyFocusedAiText();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && HandleCancelScreenshotRequest())
        {
            e.Handled = true;
            return;
        }

        if (_textEditing) return;

        if ((e.Key is Key.Delete or Key.Back) && _selectedShape is not null)
        {
            DeleteSelectedShape();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && _hasSelection && !_aiTextMode)
        {
            Done_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Undo_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Redo_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Reached only for C with no modifiers, so Ctrl+C outside AI text mode does nothing
            // here.
            CopyCurrentColorAndClose();
            e.Handled = true;
        }
        else if ((e.Key == Key.RightShift || e.Key == Key.LeftShift))
        {
            if (Loupe.Visibility == Visibility.Visible && !e.IsRepeat)
            {
                _colorDisplayRgb = !_colorDisplayRgb;
                UpdateColorValueDisplay();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Text shown in the loupe and copied by C, in the current HEX or RGB form.
    /// </summary>
    private string GetCurrentColorText() =>
        _colorDisplayRgb
            ? $"RGB({_currentColor.R}, {_currentColor.G}, {_currentColor.B})"
            : _currentColorHex;

    private void UpdateColorValueDisplay()
    {
        LoupeHexText.Text = GetCurrentColorText();
        ColorCopyHint.Text = _colorDisplayRgb
            ? "当前 RGB · Shift 切回 HEX · C 复制并退出"
            : "当前 HEX · Shift 切换 RGB · C 复制并退出";
    }

    /// <summary>
    /// Right-click cancels one level, the same as Escape.
    /// </summary>
    private void Root_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (HandleCancelScreenshotRequest())
            e.Handled = true;
    }

    /// <summary>
    /// Each call undoes one level of state, and the first match wins. The order is colour picking,
    /// AI text, inline text, shape selection or edit, a chosen tool (back to region-move mode),
    /// then an open colour flyout. With none of these active, the overlay closes. It returns true
    /// on every path, so callers always mark the event handled.
    /// </summary>
    private bool HandleCancelScreenshotRequest()
    {
        if (_colorPickMode)
        {
            SetColorPickMode(on: false);
            return true;
        }

        if (_aiTextMode)
        {
            ClearAiOverlay();
            return true;
        }

        if (_textEditing)
        {
            CancelInlineTextEdit();
            return true;
        }

        if (_selectedShape is not null || _shapeMoving || _shapeResizing || _shapeEndpointDragging)
        {
            EndShapeEdit();
            ClearSelectedShape();
            return true;
        }

        if (_tool != AnnotateTool.None)
        {
            _tool = AnnotateTool.None;
            ClearActiveToolButtons();
            _selectionMoveMode = true;
            UpdateDrawStyleBarVisibility();
            UpdateMoveHandleVisibility();
            return true;
        }

        if (ColorPickerFlyout.Visibility == Visibility.Visible)
        {
            CloseColorPickerFlyout();
            return true;
        }

        ReleaseOverlayInteractionCapture();
        Close();
        return true;
    }

    /// <summary>
    /// Clears every drag flag and DimCanvas capture before closing or hiding, so no handler acts on
    /// a half-finished drag.
    /// </summary>
    private void ReleaseOverlayInteractionCapture()
    {
        _selecting = false;
        _annoDragging = false;
        _shapeMoving = false;
        _shapeResizing = false;
        _shapeEndpointDragging = false;
        if (DimCanvas.IsMouseCaptured)
            DimCanvas.ReleaseMouseCapture();
    }

    /// <summary>
    /// Copies the HEX or RGB text and closes before showing the tray tip. If the clipboard call
    /// throws, the window stays open and only a failure tip is shown.
    /// </summary>
    private void CopyCurrentColorAndClose()
    {
        var text = GetCurrentColorText();
        try
        {
            System.Windows.Clipboard.SetText(text);
            Close();
            NativeToast("已复制颜色 " + text);
        }
        catch
        {
            NativeToast("复制颜色失败");
        }
    }

    /// <summary>
    /// Left-press dispatch. An open colour flyout absorbs the press and closes if the press is
    /// outside it. With no region, a new region drag starts and any AI overlay is dropped.
    /// Otherwise the checks run in order: AI text mode ignores the press, colour picking samples
    /// the pixel, and a hit on a shape or its handle starts a shape edit. Next, move mode moves the
    /// region when pressed inside, the text and number tools act once, and the other tools start a
    /// drag inside the region.
    /// </summary>
    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ColorPickerFlyout.Visibility == Visibility.Visible)
        {
            if (!IsPointInsideColorPickerFlyout(e.GetPosition(Root)))
                CloseColorPickerFlyout();
            return;
        }

        var p = e.GetPosition(DimCanvas);
        if (!_hasSelection)
        {
            ClearAiOverlay();
            ExitAiTextMode();
            _selecting = true;
            _start = p;
            SelectionRect.Visibility = Visibility.Visible;
            SizeBadge.Visibility = Visibility.Visible;
            Loupe.Visibility = Visibility.Visible;
            ColorProbePanel.Visibility = Visibility.Visible;
            Toolbar.Visibility = Visibility.Collapsed;
            HandleLayer.Visibility = Visibility.Collapsed;
            HintBadge.Visibility = Visibility.Collapsed;
            DimCanvas.CaptureMouse();
            // Starts the region at zero size on the anchor so the rect and badge appear at once.
            UpdateSelection(_start, _start);
            UpdateColorProbe(p);
            return;
        }

        if (_aiTextMode)
            return;

        if (_colorPickMode)
        {
            ApplyPickedColorAt(p);
            e.Handled = true;
            return;
        }

        if (TryBeginShapeInteraction(p))
        {
            e.Handled = true;
            return;
        }

        // In move mode a press outside the region only clears the shape selection.
        if (_tool == AnnotateTool.None || _selectionMoveMode)
        {
            ClearSelectedShape();
            if (_selection.Contains(p))
            {
                BeginMoveSelection(p);
                e.Handled = true;
            }
            return;
        }

        // Drawing tools ignore presses outside the region.
        if (!_selection.Contains(p)) return;
        ClearSelectedShape();
        if (_tool == AnnotateTool.Text)
        {
            BeginInlineTextEdit(p);
            return;
        }
        if (_tool == AnnotateTool.Number)
        {
            AddNumberAt(p);
            return;
        }

        _selectionMoveMode = false;
        _annoDragging = true;
        _annoStart = p;
        _penPoints.Clear();
        // Freehand tools store the press point as the first stroke point; mosaic previews even a
        // single point.
        if (_tool is AnnotateTool.Pen or AnnotateTool.Highlighter or AnnotateTool.Mosaic)
        {
            _penPoints.Add(ToLocal(p));
            if (_tool == AnnotateTool.Mosaic)
                ShowMosaicPreview();
        }
        UpdateMoveHandleVisibility();
        HideColorProbe();
        DimCanvas.CaptureMouse();
    }

    /// <summary>
    /// Move dispatch. The loupe follows the cursor only when no drag or edit is running. Without a
    /// region, only the hovered window outline is updated. Otherwise exactly one of region drag,
    /// region move, shape edit or annotation drag takes the point. Freehand tools append a local
    /// point per event and redraw their preview; box and arrow tools redraw from the press point.
    /// </summary>
    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(DimCanvas);
        if (!_annoDragging && !_movingSelection && !_resizingSelection && !_textEditing
            && !_shapeMoving && !_shapeResizing && !_shapeEndpointDragging)
        {
            if (ShouldShowColorProbe())
                UpdateColorProbe(p);
            else
                HideColorProbe();
        }

        if (!_hasSelection && !_selecting)
        {
            UpdateWindowHint(p);
            return;
        }

        if (_selecting) UpdateSelection(_start, p);
        else if (_movingSelection) MoveSelectionTo(
            p.X - _moveGrabOffset.X,
            p.Y - _moveGrabOffset.Y);
        else if (_shapeMoving || _shapeResizing || _shapeEndpointDragging) ApplyShapeEdit(ToLocal(p));
        else if (_annoDragging)
        {
            if (_tool is AnnotateTool.Pen)
            {
                _penPoints.Add(ToLocal(p));
                ShowPenPreview();
            }
            else if (_tool is AnnotateTool.Highlighter)
            {
                _penPoints.Add(ToLocal(p));
                ShowHighlighterPreview();
            }
            else if (_tool is AnnotateTool.Mosaic)
            {
                _penPoints.Add(ToLocal(p));
                ShowMosaicPreview();
            }
            else if (_tool is AnnotateTool.Rectangle or AnnotateTool.Ellipse or AnnotateTool.Arrow)
                ShowAnnoPreview(_annoStart, p);
        }
    }

    /// <summary>
    /// Release dispatch matching the press. At the end of a region drag, a click of under 4 px in
    /// both directions over a hovered window selects that window. A region under 2 px in either
    /// direction is discarded and the start hint restored. Otherwise the region is accepted and the
    /// handles and toolbar are placed.
    /// </summary>
    private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(DimCanvas);
        if (_selecting)
        {
            _selecting = false;
            DimCanvas.ReleaseMouseCapture();
            HideColorProbe();
            UpdateSelection(_start, p);
            // Example: a press and release 3 px apart in both directions gives max(3, 3) < 4, so
            // the release counts as a click.
            if (Math.Max(_selection.Width, _selection.Height) < 4 && _hoverWindow is { } hw)
            {
                ApplyWindowSelection(hw);
                return;
            }
            if (_selection.Width < 2 || _selection.Height < 2)
            {
                _hasSelection = false;
                SelectionRect.Visibility = Visibility.Collapsed;
                SizeBadge.Visibility = Visibility.Collapsed;
                HandleLayer.Visibility = Visibility.Collapsed;
                HintBadgeText.Text = "单击窗口 · 拖拽选区 · Shift 切换颜色格式 · C 复制并退出";
                HintBadge.Visibility = Visibility.Visible;
                return;
            }
            _hasSelection = true;
            HintBadgeText.Text = "双击选区完成 · Shift 切换颜色格式 · C 复制并退出";
            WindowHint.Visibility = Visibility.Collapsed;
            PlaceHandles();
            PlaceToolbar();
        }
        else if (_movingSelection)
        {
            EndMoveSelection();
            e.Handled = true;
        }
        else if (_shapeMoving || _shapeResizing || _shapeEndpointDragging)
        {
            EndShapeEdit();
            DimCanvas.ReleaseMouseCapture();
            e.Handled = true;
        }
        else if (_annoDragging)
        {
            _annoDragging = false;
            DimCanvas.ReleaseMouseCapture();
            if (_tool == AnnotateTool.Pen) CommitPen();
            else if (_tool == AnnotateTool.Highlighter) CommitHighlighter();
            else if (_tool == AnnotateTool.Mosaic) CommitMosaic();
            else CommitAnno(_annoStart, p);
            UpdateMoveHandleVisibility();
        }
    }

    /// <summary>
    /// Converts the canvas point to screen coordinates and asks WindowHitTest for the top-level
    /// window bounds there, excluding this overlay's handle. The bounds are kept for a later click
    /// and drawn as an outline shifted back into canvas space.
    /// </summary>
    private void UpdateWindowHint(Point windowPoint)
    {
        var screenX = _vx + (int)windowPoint.X;
        var screenY = _vy + (int)windowPoint.Y;
        var win = WindowHitTest.GetTopLevelBoundsAt(new System.Drawing.Point(screenX, screenY), ExcludeHwnd);
        _hoverWindow = win;
        if (win is not { } w)
        {
            WindowHint.Visibility = Visibility.Collapsed;
            return;
        }
        WindowHint.Visibility = Visibility.Visible;
        Canvas.SetLeft(WindowHint, w.Left - _vx);
        Canvas.SetTop(WindowHint, w.Top - _vy);
        WindowHint.Width = w.Width;
        WindowHint.Height = w.Height;
    }

    /// <summary>
    /// Uses the hovered window's bounds as the region, converted to canvas space. A window at
    /// screen (300, 200) with _vx = -1920 and _vy = 0 becomes canvas (2220, 200). The bounds are
    /// not clamped to the canvas.
    /// </summary>
    private void ApplyWindowSelection(System.Drawing.Rectangle win)
    {
        var x = win.Left - _vx;
        var y = win.Top - _vy;
        _selection = new Rect(x, y, win.Width, win.Height);
        _hasSelection = true;
        WindowHint.Visibility = Visibility.Collapsed;
        HintBadge.Visibility = Visibility.Collapsed;
        HintBadgeText.Text = "双击选区完成 · Shift 切换颜色格式 · C 复制并退出";
        SelectionRect.Visibility = Visibility.Visible;
        SizeBadge.Visibility = Visibility.Visible;
        UpdateSelectionVisual();
        PlaceHandles();
        PlaceToolbar();
    }

    /// <summary>
    /// Turns two corners into a rect so a drag in any direction works; (300,200) to (100,50) gives
    /// (100,50,200,150).
    /// </summary>
    private void UpdateSelection(Point a, Point b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        var w = Math.Abs(a.X - b.X);
        var h = Math.Abs(a.Y - b.Y);
        _selection = new Rect(x, y, w, h);
        UpdateSelectionVisual();
    }

    /// <summary>
    /// Places the region rect and its size badge. The badge shows the truncated width × height,
    /// each at least 1, centred above the region and no higher than 8 px from the top. The value 88
    /// is the assumed badge width before it has been measured.
    /// </summary>
    private void UpdateSelectionVisual()
    {
        Canvas.SetLeft(SelectionRect, _selection.X);
        Canvas.SetTop(SelectionRect, _selection.Y);
        SelectionRect.Width = _selection.Width;
        SelectionRect.Height = _selection.Height;

        SizeText.Text = $"{Math.Max(1, (int)_selection.Width)} × {Math.Max(1, (int)_selection.Height)}";
        SizeBadge.UpdateLayout();
        var badgeW = SizeBadge.ActualWidth > 0 ? SizeBadge.ActualWidth : 88;
        Canvas.SetLeft(SizeBadge, _selection.X + _selection.Width / 2 - badgeW / 2);
        Canvas.SetTop(SizeBadge, Math.Max(8, _selection.Y - 36));
    }

    /// <summary>
    /// Positions the eight region handles at the corners and edge midpoints in BuildHandles order;
    /// subtracting 4.5 centres each 9 px handle on its point.
    /// </summary>
    private void PlaceHandles()
    {
        HandleLayer.Visibility = Visibility.Visible;
        var l = _selection.X;
        var t = _selection.Y;
        var w = _selection.Width;
        var h = _selection.Height;
        var pts = new[]
        {
            (l, t), (l + w / 2, t), (l + w, t),
            (l, t + h / 2), (l + w, t + h / 2),
            (l, t + h), (l + w / 2, t + h), (l + w, t + h),
        };
        for (var i = 0; i < 8; i++)
        {
            if (HandleLayer.Children[i] is not Rectangle r) continue;
            Canvas.SetLeft(r, pts[i].Item1 - 4.5);
            Canvas.SetTop(r, pts[i].Item2 - 4.5);
        }
        UpdateMoveHandleVisibility();
    }

    private void Canvas_MouseEnter(object sender, MouseEventArgs e)
    {
        if (ShouldShowColorProbe())
            UpdateColorProbe(e.GetPosition(DimCanvas));
    }

    private void Canvas_MouseLeave(object sender, MouseEventArgs e) => HideColorProbe();

    private void HideColorProbe()
    {
        Loupe.Visibility = Visibility.Collapsed;
        ColorProbePanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Moves the loupe and colour card near the cursor and samples the frozen pixel there. The
    /// loupe sits 20 px right of and below the cursor. It flips left when it would cross the right
    /// margin, and above when loupe plus card would cross the bottom. Its brush shows a 29.5 px
    /// square centred on the cursor stretched over the 118 px loupe, a 4× zoom.
    /// </summary>
    private void UpdateColorProbe(Point p)
    {
        if (!ShouldShowColorProbe())
        {
            HideColorProbe();
            return;
        }

        var canvasW = DimCanvas.ActualWidth > 0 ? DimCanvas.ActualWidth : Width;
        var canvasH = DimCanvas.ActualHeight > 0 ? DimCanvas.ActualHeight : Height;

        var loupeLeft = p.X + 20;
        var loupeTop = p.Y + 20;
        const double loupeSize = 118;
        const double cardHeight = 56;
        const double cardGap = 6;
        const double canvasMargin = 8;

        if (loupeLeft + loupeSize > canvasW - canvasMargin)
            loupeLeft = p.X - loupeSize - 20;
        if (loupeTop + loupeSize + cardHeight > canvasH - canvasMargin)
            loupeTop = Math.Max(canvasMargin, p.Y - loupeSize - cardHeight - 20);

        Canvas.SetLeft(Loupe, loupeLeft);
        Canvas.SetTop(Loupe, loupeTop);

        // The point is clamped to the frame size before the virtual origin is added, so canvas X
        // -5 reads column _vx + 0.
        var bgX = _vx + (int)Math.Clamp(p.X, 0, _freeze.Width - 1);
        var bgY = _vy + (int)Math.Clamp(p.Y, 0, _freeze.Height - 1);
        _currentColor = ScreenCaptureService.GetPixelColor(_freeze, bgX, bgY);
        _currentColorHex = $"#{_currentColor.R:X2}{_currentColor.G:X2}{_currentColor.B:X2}";
        UpdateColorValueDisplay();
        ColorSwatch.Background = new WpfMedia.SolidColorBrush(WpfMedia.Color.FromRgb(
            _currentColor.R, _currentColor.G, _currentColor.B));

        // Once measured, the card is centred under the loupe; before that it is offset 6 px left.
        // Its left edge is then clamped between 8 and 180 px from the right edge.
        var cardLeft = loupeLeft + (loupeSize - ColorProbePanel.ActualWidth) / 2;
        if (ColorProbePanel.ActualWidth <= 0)
            cardLeft = loupeLeft - 6;
        cardLeft = Math.Clamp(cardLeft, 8, canvasW - 180);
        Canvas.SetLeft(ColorProbePanel, cardLeft);
        Canvas.SetTop(ColorProbePanel, loupeTop + loupeSize + cardGap);

        var srcX = Math.Clamp(p.X - 14.75, 0, _freeze.Width - 1);
        var srcY = Math.Clamp(p.Y - 14.75, 0, _freeze.Height - 1);
        LoupeBrush.ImageSource = FreezeImage.Source;
        LoupeBrush.Viewbox = new Rect(srcX, srcY, 29.5, 29.5);
        LoupeBrush.Viewport = new Rect(0, 0, 1, 1);
        LoupeBrush.ViewportUnits = WpfMedia.BrushMappingMode.RelativeToBoundingBox;
        LoupeBrush.Stretch = WpfMedia.Stretch.Fill;
        Loupe.Visibility = Visibility.Visible;
        ColorProbePanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Places the toolbar 14 px below the region, or 64 px above it when 60 px below would pass the
    /// window bottom; it is never placed higher than 8 px from the top.
    /// </summary>
    private void PlaceToolbar()
    {
        Toolbar.Visibility = Visibility.Visible;
        Toolbar.UpdateLayout();
        var left = _selection.Left;
        var top = _selection.Bottom + 14;
        if (top + 60 > Height) top = Math.Max(8, _selection.Top - 64);
        Toolbar.Margin = new Thickness(left, top, 0, 0);
    }

    /// <summary>
    /// Chooses the tool named by the button's Tag, and clicking the active tool again returns to
    /// region-move mode. Choosing the arrow tool turns the arrowhead flag on and saves it, so
    /// arrows start with a head even after the flag was switched off.
    /// </summary>
    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        CommitInlineTextEdit();
        if (sender is not Button btn || btn.Tag is not string tag) return;
        SetColorPickMode(on: false);
        // Tags must be AnnotateTool names, because Enum.Parse throws on any other text.
        var next = Enum.Parse<AnnotateTool>(tag);
        if (_tool == next)
        {
            ClearActiveToolButtons();
            _tool = AnnotateTool.None;
            _selectionMoveMode = true;
            UpdateDrawStyleBarVisibility();
            UpdateMoveHandleVisibility();
            return;
        }
        _selectionMoveMode = false;
        _tool = next;
        SetActiveToolButton(btn);
        if (_tool == AnnotateTool.Arrow && !_lineHasArrow)
        {
            _lineHasArrow = true;
            _settings.LineHasArrow = true;
            SettingsStore.Save(_settings);
            if (_lineArrowBtn is not null)
                ApplyLineStyleBtnVisual(_lineArrowBtn, true);
        }
        UpdateDrawStyleBarVisibility();
        UpdateMoveHandleVisibility();
        if (!ShouldShowColorProbe())
            HideColorProbe();
    }

    /// <summary>
    /// Toggles colour picking, and turning it on also drops the current tool; any pending text edit
    /// is committed first.
    /// </summary>
    private void Eyedropper_Click(object sender, RoutedEventArgs e)
    {
        CommitInlineTextEdit();
        var next = !_colorPickMode;
        if (next)
        {
            _tool = AnnotateTool.None;
            ClearActiveToolButtons();
            UpdateDrawStyleBarVisibility();
        }
        SetColorPickMode(next);
        e.Handled = true;
    }

    /// <summary>
    /// Turning picking on leaves region-move mode and shows the probe at the current mouse position
    /// at once. Turning it off hides the probe unless it should still show.
    /// </summary>
    private void SetColorPickMode(bool on)
    {
        _colorPickMode = on;
        if (EyedropperBtn is not null)
            EyedropperBtn.Style = (Style)FindResource(on ? "ToolBtnActive" : "ToolBtn");
        if (on)
        {
            _selectionMoveMode = false;
            UpdateMoveHandleVisibility();
            var p = Mouse.GetPosition(DimCanvas);
            UpdateColorProbe(p);
            return;
        }
        if (!ShouldShowColorProbe())
            HideColorProbe();
    }

    /// <summary>
    /// Samples the frozen pixel at the press point and makes it the annotation colour, saved to
    /// settings. It then refreshes the probe and reports the probed hex value in a tray tip.
    /// </summary>
    private void ApplyPickedColorAt(System.Windows.Point canvasPoint)
    {
        var bgX = _vx + (int)Math.Clamp(canvasPoint.X, 0, _freeze.Width - 1);
        var bgY = _vy + (int)Math.Clamp(canvasPoint.Y, 0, _freeze.Height - 1);
        var color = ScreenCaptureService.GetPixelColor(_freeze, bgX, bgY);
        SelectColor(color);
        UpdateColorProbe(canvasPoint);
        NativeToast("已取色 " + _currentColorHex);
    }

    /// <summary>
    /// Highlights one tool button after all tool buttons have been reset; the active thickness
    /// button's style is applied again as well.
    /// </summary>
    private void SetActiveToolButton(Button active)
    {
        ClearActiveToolButtons();
        active.Style = (Style)FindResource("ToolBtnActive");
        if (_activeThicknessBtn is not null)
            _activeThicknessBtn.Style = (Style)FindResource("ToolBtnActive");
    }

    /// <summary>
    /// Resets only buttons whose Tag parses as an AnnotateTool, leaving other children of the tools
    /// bar untouched.
    /// </summary>
    private void ClearActiveToolButtons()
    {
        if (AnnotateToolsBar is not null)
        {
            foreach (var child in AnnotateToolsBar.Children)
            {
                if (child is not Button b) continue;
                if (b.Tag is string tag && Enum.TryParse<AnnotateTool>(tag, out _))
                    b.Style = (Style)FindResource("ToolBtn");
            }
        }
        if (_activeThicknessBtn is not null)
            _activeThicknessBtn.Style = (Style)FindResource("ToolBtnActive");
        UpdateMoveModeButton();
    }

    /// <summary>
    /// Replaces the drag preview for rectangle, ellipse or arrow. Sizes come from the local points
    /// and positions from the top-left of the two, so dragging up-left works. The stroke uses the
    /// committed-shape rule (thickness minus 0.5, at least 1.5) so the preview matches the result.
    /// </summary>
    private void ShowAnnoPreview(Point a, Point b)
    {
        ClearLivePreviewOnly();
        var la = ToLocal(a);
        var lb = ToLocal(b);

        System.Windows.Shapes.Shape? shape;
        switch (_tool)
        {
            case AnnotateTool.Rectangle:
                var rect = new System.Windows.Shapes.Rectangle();
                rect.Stroke = CurrentBrush();
                rect.StrokeThickness = Math.Max(InlineHostBorder, _annoThickness - 0.5);
                rect.Fill = ShapePreviewFill();
                rect.Width = Math.Abs(lb.X - la.X);
                rect.Height = Math.Abs(lb.Y - la.Y);
                shape = rect;
                break;
            case AnnotateTool.Ellipse:
                var el = new System.Windows.Shapes.Ellipse();
                el.Stroke = CurrentBrush();
                el.StrokeThickness = Math.Max(InlineHostBorder, _annoThickness - 0.5);
                el.Fill = ShapePreviewFill();
                el.Width = Math.Abs(lb.X - la.X);
                el.Height = Math.Abs(lb.Y - la.Y);
                shape = el;
                break;
            case AnnotateTool.Arrow:
                var arrowPreview = CreateWpfArrowLine(
                    _selection.X + la.X, _selection.Y + la.Y,
                    _selection.X + lb.X, _selection.Y + lb.Y,
                    CurrentBrush(), _annoThickness, _lineHasArrow, _lineDashed);
                AnnoPreview.Children.Add(arrowPreview);
                _previewShapes.Add(arrowPreview);
                return;
            default:
                shape = null;
                break;
        }
        if (shape is null) return;

        if (shape is System.Windows.Shapes.Rectangle or System.Windows.Shapes.Ellipse)
        {
            Canvas.SetLeft(shape, _selection.X + Math.Min(la.X, lb.X));
            Canvas.SetTop(shape, _selection.Y + Math.Min(la.Y, lb.Y));
        }
        else if (shape is System.Windows.Shapes.Line line)
        {
            line.X1 += _selection.X;
            line.Y1 += _selection.Y;
            line.X2 += _selection.X;
            line.Y2 += _selection.Y;
            ApplyWpfLineStyle(line, hasArrow: false, _lineDashed);
        }

        AnnoPreview.Children.Add(shape);
        _previewShapes.Add(shape);
    }

    /// <summary>
    /// Draws the live pen stroke in canvas space; fewer than two points draw nothing. With the
    /// arrow flag on, the arrow layout is computed from the last two local points. The last segment
    /// is cut at its LineEnd, and a head shifted by the region origin is added at the last point.
    /// </summary>
    private void ShowPenPreview()
    {
        ClearLivePreviewOnly();
        if (_penPoints.Count < 2) return;
        var brush = CurrentBrush();
        if (_lineHasArrow && _penPoints.Count >= 2)
        {
            var prev = _penPoints[^2];
            var tip = _penPoints[^1];
            var layout = ArrowLineHelper.Compute((float)prev.X, (float)prev.Y, (float)tip.X, (float)tip.Y, _annoThickness, true);
            var group = new Canvas();
            var geometry = new WpfMedia.StreamGeometry();
            using (var sgc = geometry.Open())
            {
                sgc.BeginFigure(new Point(_selection.X + _penPoints[0].X, _selection.Y + _penPoints[0].Y), false, false);
                for (var i = 1; i < _penPoints.Count - 1; i++)
                    sgc.LineTo(new Point(_selection.X + _penPoints[i].X, _selection.Y + _penPoints[i].Y), true, false);
                sgc.LineTo(new Point(_selection.X + layout.LineEndX, _selection.Y + layout.LineEndY), true, false);
            }
            geometry.Freeze();
            var path = new System.Windows.Shapes.Path { Data = geometry };
            path.Stroke = brush;
            path.StrokeThickness = _annoThickness;
            ApplyWpfLineStyle(path, false, _lineDashed);
            group.Children.Add(path);
            group.Children.Add(CreateWpfArrowHead(brush, OffsetLayout(layout, _selection.X, _selection.Y)));
            AnnoPreview.Children.Add(group);
            _previewShapes.Add(group);
            return;
        }

        var geo = new WpfMedia.StreamGeometry();
        using (var sgc = geo.Open())
        {
            sgc.BeginFigure(new Point(_selection.X + _penPoints[0].X, _selection.Y + _penPoints[0].Y), false, false);
            for (var i = 1; i < _penPoints.Count; i++)
                sgc.LineTo(new Point(_selection.X + _penPoints[i].X, _selection.Y + _penPoints[i].Y), true, false);
        }
        geo.Freeze();
        var outPath = new System.Windows.Shapes.Path { Data = geo };
        outPath.Stroke = brush;
        outPath.StrokeThickness = _annoThickness;
        ApplyWpfLineStyle(outPath, false, _lineDashed);
        AnnoPreview.Children.Add(outPath);
        _previewShapes.Add(outPath);
    }

    /// <summary>
    /// Uses the same translucent colour and widened thickness that CommitHighlighter stores, so the
    /// preview matches the result.
    /// </summary>
    private void ShowHighlighterPreview()
    {
        ClearLivePreviewOnly();
        if (_penPoints.Count < 2) return;

        var color = ToWpf(ToHighlighterColor(_annoColor));
        var path = BuildStrokePath(_penPoints, color, HighlighterThickness());
        AnnoPreview.Children.Add(path);
        _previewShapes.Add(path);
    }

    /// <summary>
    /// Removes only elements added by the previews; committed visuals stay in place.
    /// </summary>
    private void ClearLivePreviewOnly()
    {
        foreach (var s in _previewShapes)
            AnnoPreview.Children.Remove(s);
        _previewShapes.Clear();
    }

    /// <summary>
    /// Converts a canvas point to region-local coordinates; drawing code reverses this by adding
    /// _selection.X and _selection.Y.
    /// </summary>
    private Point ToLocal(Point screenCanvas) =>
        new(screenCanvas.X - _selection.X, screenCanvas.Y - _selection.Y);

    /// <summary>
    /// Stores the stroke with the current colour, thickness and line flags; strokes with fewer than
    /// two points are dropped.
    /// </summary>
    private void CommitPen()
    {
        ClearLivePreviewOnly();
        if (_penPoints.Count < 2) return;
        var pts = _penPoints.Select(p => new System.Drawing.PointF((float)p.X, (float)p.Y)).ToList();
        _doc.Add(new AnnoPen
        {
            Points = pts,
            Color = _annoColor,
            Thickness = _annoThickness,
            HasArrow = _lineHasArrow,
            Dashed = _lineDashed,
        });
        _penPoints.Clear();
        RebuildAnnoVisuals();
    }

    /// <summary>
    /// Stores the translucent colour and widened width, so thickness 3 with pure red becomes red at
    /// alpha 120 and width 12.
    /// </summary>
    private void CommitHighlighter()
    {
        ClearLivePreviewOnly();
        if (_penPoints.Count < 2) return;
        var pts = _penPoints.Select(p => new System.Drawing.PointF((float)p.X, (float)p.Y)).ToList();
        _doc.Add(new AnnoHighlighter
        {
            Points = pts,
            Color = ToHighlighterColor(_annoColor),
            Thickness = HighlighterThickness(),
        });
        _penPoints.Clear();
        RebuildAnnoVisuals();
    }

    /// <summary>
    /// Mosaic strokes keep only points, brush width and block size, and a single point is enough.
    /// MosaicBrushHelper derives both width and block size from the current thickness.
    /// </summary>
    private void CommitMosaic()
    {
        ClearLivePreviewOnly();
        if (_penPoints.Count < 1) return;
        var thickness = MosaicBrushHelper.BrushThickness(_annoThickness);
        var blockHint = MosaicBrushHelper.BlockSizeForThickness(thickness);
        var pts = _penPoints.Select(p => new System.Drawing.PointF((float)p.X, (float)p.Y)).ToList();
        _doc.Add(new AnnoMosaic
        {
            Points = pts,
            Thickness = thickness,
            BlockSize = blockHint,
        });
        _penPoints.Clear();
        RebuildAnnoVisuals();
    }

    private void ShowMosaicPreview()
    {
        ClearLivePreviewOnly();
        if (_penPoints.Count < 1 || !_hasSelection) return;

        var overlay = BuildMosaicOverlayImage(_penPoints, includeCommitted: false);
        if (overlay is null) return;

        AnnoPreview.Children.Add(overlay);
        _previewShapes.Add(overlay);
    }

    /// <summary>
    /// Paints mosaic strokes into a transparent bitmap the size of the region, sampling pixels
    /// cropped from the frozen frame at the region's screen position, and returns it as an image
    /// placed on the region. Committed strokes are included only on request, and live points use
    /// the current brush. It returns null for a region under 2 px, when there is nothing to paint,
    /// or when painting throws.
    /// </summary>
    private System.Windows.Controls.Image? BuildMosaicOverlayImage(
        IReadOnlyList<Point>? livePoints, bool includeCommitted)
    {
        if (!_hasSelection || _selection.Width < 2 || _selection.Height < 2)
            return null;

        var committed = includeCommitted
            ? _doc.Shapes.OfType<AnnoMosaic>().ToList()
            : new List<AnnoMosaic>();
        if (committed.Count == 0 && livePoints is not { Count: > 0 })
            return null;

        // The size is rounded with a minimum of 1, while the crop origin is truncated, so a region
        // at X 10.6 starts at pixel 10.
        var w = Math.Max(1, (int)Math.Round(_selection.Width));
        var h = Math.Max(1, (int)Math.Round(_selection.Height));
        var cropRect = new System.Drawing.Rectangle(
            _vx + (int)_selection.X,
            _vy + (int)_selection.Y,
            w, h);

        try
        {
            using var original = ScreenCaptureService.Crop(_freeze, cropRect);
            using var mosaicLayer = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(mosaicLayer))
                g.Clear(System.Drawing.Color.Transparent);

            foreach (var shape in committed)
            {
                if (shape.Points.Count == 0) continue;
                MosaicBrushHelper.PaintStrokeOntoOverlay(original, mosaicLayer,
                    shape.Points, shape.Thickness, shape.BlockSize);
            }

            if (livePoints is { Count: > 0 })
            {
                var thickness = MosaicBrushHelper.BrushThickness(_annoThickness);
                var pts = livePoints
                    .Select(p => new System.Drawing.PointF((float)p.X, (float)p.Y))
                    .ToList();
                MosaicBrushHelper.PaintStrokeOntoOverlay(original, mosaicLayer,
                    pts, thickness, MosaicBrushHelper.BlockSizeForThickness(thickness));
            }

            var source = BitmapSourceHelper.ToDisplayBitmapSource(mosaicLayer, maxPixels: 2_000_000);
            var img = new System.Windows.Controls.Image
            {
                Source = source,
                Width = w,
                Height = h,
                Stretch = Stretch.Fill,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true,
            };
            Canvas.SetLeft(img, _selection.X);
            Canvas.SetTop(img, _selection.Y);
            // A negative ZIndex keeps the mosaic under the vector shapes in the same panel.
            Panel.SetZIndex(img, -1);
            return img;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns the drag into a rectangle, ellipse or arrow in local coordinates. Drags under 2 px in
    /// both directions are dropped for boxes, but an arrow of any length is kept. Boxes get a 2 px
    /// minimum, so a 1×30 drag becomes 2×30. The new shape is selected so its handles appear.
    /// </summary>
    private void CommitAnno(Point a, Point b)
    {
        ClearLivePreviewOnly();
        var la = ToLocal(a);
        var lb = ToLocal(b);
        var x = (float)Math.Min(la.X, lb.X);
        var y = (float)Math.Min(la.Y, lb.Y);
        var w = (float)Math.Abs(lb.X - la.X);
        var h = (float)Math.Abs(lb.Y - la.Y);
        if (w < 2 && h < 2 && _tool != AnnotateTool.Arrow) return;

        AnnoShape? shape = _tool switch
        {
            AnnotateTool.Rectangle => new AnnoRect
            {
                X = x,
                Y = y,
                W = Math.Max(2, w),
                H = Math.Max(2, h),
                Color = _annoColor,
                Thickness = _annoThickness,
                Filled = _shapeFilled,
            },
            AnnotateTool.Ellipse => new AnnoEllipse
            {
                X = x,
                Y = y,
                W = Math.Max(2, w),
                H = Math.Max(2, h),
                Color = _annoColor,
                Thickness = _annoThickness,
                Filled = _shapeFilled,
            },
            AnnotateTool.Arrow => new AnnoArrow
            {
                X1 = (float)la.X,
                Y1 = (float)la.Y,
                X2 = (float)lb.X,
                Y2 = (float)lb.Y,
                Color = _annoColor,
                Thickness = _annoThickness,
                HasArrow = _lineHasArrow,
                Dashed = _lineDashed,
            },
            _ => null,
        };
        if (shape is null) return;
        _doc.Add(shape);
        _selectedShape = shape;
        _selectionMoveMode = false;
        RebuildAnnoVisuals();
        UpdateMoveHandleVisibility();
    }


    /// <summary>
    /// Converts the host's top-left to the text's top-left by adding border + grip + 4 across and
    /// border + top padding down. A host at (100, 50) puts the text at (123.5, 53.5).
    /// </summary>
    private static System.Windows.Point InlineTextCanvasFromHost(double hostLeft, double hostTop) =>
        new(hostLeft + InlineHostBorder + InlineGripWidth + 4,
            hostTop + InlineHostBorder + InlineTextPadTop);

    /// <summary>
    /// Exact inverse of the conversion above, used to place the host so the text starts at the
    /// clicked point.
    /// </summary>
    private static System.Windows.Point InlineHostFromTextCanvas(System.Windows.Point textCanvas) =>
        new(textCanvas.X - InlineHostBorder - InlineGripWidth - 4,
            textCanvas.Y - InlineHostBorder - InlineTextPadTop);

    private void BeginInlineTextEdit(System.Windows.Point canvasPoint)
        => BeginInlineTextEdit(canvasPoint, null);

    private void BeginInlineTextEdit(AnnoText existing)
    {
        var p = new System.Windows.Point(_selection.X + existing.X, _selection.Y + existing.Y);
        BeginInlineTextEdit(p, existing);
    }

    /// <summary>
    /// Opens the inline editor at a canvas point, for new text or for an existing AnnoText,
    /// committing any editor already open first. An existing shape's colour becomes the current
    /// colour, and the rebuild hides that shape while the editor is open. The host holds a drag
    /// grip and the TextBox at ZIndex 200, and its handlers manage dragging, focus and commit.
    /// </summary>
    private void BeginInlineTextEdit(System.Windows.Point canvasPoint, AnnoText? existing)
    {
        CommitInlineTextEdit();
        _editingText = existing;
        if (existing is not null)
        {
            _annoColor = existing.Color;
            UpdateColorPickerBtn();
            RebuildAnnoVisuals();
        }

        _inlineTextOrigin = ToLocal(canvasPoint);
        var hostOrigin = InlineHostFromTextCanvas(canvasPoint);

        var grip = new Border
        {
            Width = InlineGripWidth,
            Background = new WpfMedia.SolidColorBrush(WpfMedia.Color.FromArgb(0x55, 255, 255, 255)),
            Cursor = CursorsInput.SizeAll,
            ToolTip = "拖动移动文本",
            Child = new TextBlock
            {
                Text = "\uE76F",
                FontFamily = new WpfMedia.FontFamily("Segoe MDL2 Assets"),
                FontSize = 11,
                Foreground = BrushesMedia.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        // Font size is the existing text's when positive, otherwise 18; Enter is handled by the
        // key handler rather than inserted.
        var tb = new TextBox
        {
            MinWidth = 120,
            FontSize = existing is { FontSize: > 0 } ? existing.FontSize : 18,
            FontWeight = FontWeights.Bold,
            Foreground = CurrentBrush(),
            CaretBrush = CurrentBrush(),
            Background = BrushesMedia.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 2, 6, 2),
            AcceptsReturn = false,
            TextWrapping = TextWrapping.NoWrap,
            Text = existing?.Text ?? "",
            Cursor = CursorsInput.IBeam,
            IsReadOnly = false,
            Focusable = true,
        };
        _inlineTextBox = tb;

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(grip, 0);
        Grid.SetColumn(tb, 1);
        row.Children.Add(grip);
        row.Children.Add(tb);

        var host = new Border
        {
            Background = new WpfMedia.SolidColorBrush(WpfMedia.Color.FromArgb(0xCC, 28, 32, 38)),
            BorderBrush = CurrentBrush(),
            BorderThickness = new Thickness(InlineHostBorder),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(0),
            Child = row,
            Cursor = CursorsInput.Arrow,
        };
        _inlineTextHost = host;

        Canvas.SetLeft(host, hostOrigin.X);
        Canvas.SetTop(host, hostOrigin.Y);
        Panel.SetZIndex(host, 200);
        DimCanvas.Children.Add(host);
        _textEditing = true;
        UpdateMoveHandleVisibility();
        if (!_colorPickMode)
            HideColorProbe();

        // Starts dragging the editor by its grip. Commit suppression is set first, so a focus loss
        // during the drag does not commit the text.
        void BeginInlineDrag(MouseButtonEventArgs e)
        {
            _suppressTextCommit = true;
            _inlineDragging = true;
            _inlineDragGrab = e.GetPosition(host);
            host.CaptureMouse();
            e.Handled = true;
        }

        grip.PreviewMouseLeftButtonDown += (_, e) => BeginInlineDrag(e);
        host.MouseMove += (_, e) =>
        {
            if (!_inlineDragging || e.LeftButton != MouseButtonState.Pressed) return;
            var canvasMouse = e.GetPosition(DimCanvas);
            var newHostLeft = canvasMouse.X - _inlineDragGrab.X;
            var newHostTop = canvasMouse.Y - _inlineDragGrab.Y;
            // Keeps the host near the region. With the region spanning X 100..500, the left edge
            // stays within 60..452. The top stays between 8 px above the region and 28 px above
            // its bottom. The text origin follows the host.
            newHostLeft = Math.Clamp(newHostLeft,
                _selection.X - 40,
                Math.Max(_selection.X, _selection.Right - 48));
            newHostTop = Math.Clamp(newHostTop,
                _selection.Y - 8,
                Math.Max(_selection.Y, _selection.Bottom - 28));
            Canvas.SetLeft(host, newHostLeft);
            Canvas.SetTop(host, newHostTop);
            var textCanvas = InlineTextCanvasFromHost(newHostLeft, newHostTop);
            _inlineTextOrigin = ToLocal(textCanvas);
            e.Handled = true;
        };
        host.MouseLeftButtonUp += (_, e) =>
        {
            if (!_inlineDragging) return;
            if (host.IsMouseCaptured)
                host.ReleaseMouseCapture();
            _inlineDragging = false;
            e.Handled = true;
            // Focus returns to the TextBox at Input priority, after the release has been
            // processed, and only then is suppression lifted. If the editor was removed in the
            // meantime, only the flag is cleared.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_inlineTextBox is null)
                {
                    _suppressTextCommit = false;
                    return;
                }
                tb.Focus();
                Keyboard.Focus(tb);
                _suppressTextCommit = false;
            }), DispatcherPriority.Input);
        };

        // Focuses the TextBox once it is loaded and puts the caret after any existing text.
        tb.Loaded += (_, _) =>
        {
            tb.Focus();
            Keyboard.Focus(tb);
            if (string.IsNullOrEmpty(tb.Text))
                tb.CaretIndex = 0;
            else
                tb.CaretIndex = tb.Text.Length;
        };
        tb.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                CommitInlineTextEdit();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelInlineTextEdit();
                e.Handled = true;
            }
        };
        // Cancels focus moves while dragging, or when focus moves to an element inside the host,
        // so the TextBox keeps focus.
        tb.PreviewLostKeyboardFocus += (_, e) =>
        {
            if (_suppressTextCommit || _inlineDragging)
            {
                e.Handled = true;
                return;
            }
            if (e.NewFocus is DependencyObject newFocus && IsUnderInlineTextHost(newFocus))
                e.Handled = true;
        };
        // Commits on a real focus loss. The commit is deferred to Background priority so the check
        // sees where focus finally landed, and the flags are checked again because a drag may have
        // started in between.
        tb.LostKeyboardFocus += (_, _) =>
        {
            if (_suppressTextCommit || _inlineDragging) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_suppressTextCommit || _inlineDragging || _inlineTextBox is null)
                    return;
                if (Keyboard.FocusedElement is DependencyObject fe && IsUnderInlineTextHost(fe))
                    return;
                CommitInlineTextEdit();
            }), DispatcherPriority.Background);
        };
    }

    /// <summary>
    /// Walks up from a node to see whether it lies inside the editor host. Visuals use their visual
    /// parent and other nodes their logical parent, because VisualTreeHelper.GetParent throws for
    /// non-visual elements such as text content.
    /// </summary>
    private bool IsUnderInlineTextHost(DependencyObject? node)
    {
        if (_inlineTextHost is null || node is null) return false;
        while (node is not null)
        {
            if (ReferenceEquals(node, _inlineTextHost))
                return true;
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// Writes the editor's text into the document and closes the editor, recomputing the origin
    /// from the host's final position. For an existing shape, blank text deletes it; otherwise its
    /// text, position and colour are updated. For new text, blank input adds nothing. A committed
    /// shape is then selected. Nothing happens without an editor or while a grip drag or
    /// suppression is active.
    /// </summary>
    private void CommitInlineTextEdit()
    {
        if (_inlineTextBox is null || _suppressTextCommit || _inlineDragging) return;

        if (_inlineTextHost is not null)
        {
            var hostLeft = Canvas.GetLeft(_inlineTextHost);
            var hostTop = Canvas.GetTop(_inlineTextHost);
            if (!double.IsNaN(hostLeft) && !double.IsNaN(hostTop))
                _inlineTextOrigin = ToLocal(InlineTextCanvasFromHost(hostLeft, hostTop));
        }

        var text = _inlineTextBox.Text.Trim();

        AnnoShape? commitedShape = null;
        if (_editingText is not null)
        {
            if (string.IsNullOrWhiteSpace(text))
                _doc.Shapes.Remove(_editingText);
            else
            {
                _editingText.Text = text;
                _editingText.X = (float)_inlineTextOrigin.X;
                _editingText.Y = (float)_inlineTextOrigin.Y;
                _editingText.Color = _annoColor;
                commitedShape = _editingText;
            }
            RebuildAnnoVisuals();
        }
        else if (!string.IsNullOrWhiteSpace(text))
        {
            var t = new AnnoText
            {
                X = (float)_inlineTextOrigin.X,
                Y = (float)_inlineTextOrigin.Y,
                Text = text,
                Color = _annoColor,
            };
            _doc.Add(t);
            commitedShape = t;
            RebuildAnnoVisuals();
        }

        RemoveInlineTextBox();

        if (commitedShape is not null)
            SelectShape(commitedShape);
    }

    /// <summary>
    /// Closes the editor without writing; an edited shape keeps its old values and is drawn again
    /// by the rebuild.
    /// </summary>
    private void CancelInlineTextEdit()
    {
        var editing = _editingText;
        _editingText = null;
        RemoveInlineTextBox();
        if (editing is not null)
            RebuildAnnoVisuals();
    }

    /// <summary>
    /// Removes the host from the canvas and resets every inline-edit flag, so the next edit starts
    /// from a clean state.
    /// </summary>
    private void RemoveInlineTextBox()
    {
        if (_inlineTextHost is not null)
        {
            DimCanvas.Children.Remove(_inlineTextHost);
            _inlineTextHost = null;
        }
        else if (_inlineTextBox is not null)
            DimCanvas.Children.Remove(_inlineTextBox);
        _inlineTextBox = null;
        _editingText = null;
        _textEditing = false;
        _inlineDragging = false;
        _suppressTextCommit = false;
        UpdateMoveHandleVisibility();
    }

    /// <summary>
    /// Adds a number badge at the click point with the document's next number and the current
    /// colour.
    /// </summary>
    private void AddNumberAt(Point canvasPoint)
    {
        var p = ToLocal(canvasPoint);
        _doc.Add(new AnnoNumber
        {
            X = (float)p.X,
            Y = (float)p.Y,
            Number = _doc.NextNumber,
            Color = _annoColor,
        });
        RebuildAnnoVisuals();
    }

    /// <summary>
    /// Handles on the selected shape are checked before shape bodies, so a handle lying over
    /// another shape still edits the selected one. A body hit selects that shape and starts moving
    /// it. Presses outside the region never hit.
    /// </summary>
    private bool TryBeginShapeInteraction(System.Windows.Point canvasPoint)
    {
        if (!_hasSelection || !_selection.Contains(canvasPoint))
            return false;

        var local = ToLocal(canvasPoint);
        if (_selectedShape is not null && HitShapeHandle(local, out var handleKind, out var handleIndex))
        {
            BeginShapeHandleDrag(handleKind, handleIndex, local);
            return true;
        }

        var hit = HitTestEditableShape(local);
        if (hit is null)
            return false;

        SelectShape(hit);
        BeginShapeMove(local);
        return true;
    }

    private void SelectShape(AnnoShape shape)
    {
        _selectedShape = shape;
        _selectionMoveMode = false;
        PlaceShapeHandles();
        UpdateMoveHandleVisibility();
        HideColorProbe();
    }

    /// <summary>
    /// Drops the selection, clears every shape-edit flag and removes the handles. Passing refresh
    /// false skips the cursor and button update when the caller does it later.
    /// </summary>
    private void ClearSelectedShape(bool refresh = true)
    {
        _selectedShape = null;
        _shapeMoving = false;
        _shapeResizing = false;
        _shapeEndpointDragging = false;
        ShapeHandleLayer.Children.Clear();
        if (refresh)
            UpdateMoveHandleVisibility();
    }

    /// <summary>
    /// Removes the selected shape from the document directly; ignored while inline text is being
    /// edited.
    /// </summary>
    private void DeleteSelectedShape()
    {
        if (_selectedShape is null || _textEditing) return;
        var shape = _selectedShape;
        ClearSelectedShape(refresh: false);
        _doc.Shapes.Remove(shape);
        ShapeHandleLayer.Children.Clear();
        RebuildAnnoVisuals();
        UpdateMoveHandleVisibility();
    }

    /// <summary>
    /// Starts moving the selected shape from its snapshot; DimCanvas captures the mouse so moves
    /// continue off the shape.
    /// </summary>
    private void BeginShapeMove(System.Windows.Point local)
    {
        if (_selectedShape is null) return;
        SnapshotSelectedShape();
        _shapeGrabLocal = local;
        _shapeMoving = true;
        _shapeResizing = false;
        _shapeEndpointDragging = false;
        HideColorProbe();
        UpdateMoveHandleVisibility();
        DimCanvas.CaptureMouse();
    }

    /// <summary>
    /// The kind "endpoint" drags one arrow end; any other kind resizes a box by handle index.
    /// </summary>
    private void BeginShapeHandleDrag(string kind, int index, System.Windows.Point local)
    {
        if (_selectedShape is null) return;
        SnapshotSelectedShape();
        _shapeGrabLocal = local;
        _shapeHandleIndex = index;
        _shapeMoving = false;

        _shapeEndpointDragging = kind == "endpoint";
        _shapeResizing = !_shapeEndpointDragging;

        HideColorProbe();
        UpdateMoveHandleVisibility();
        DimCanvas.CaptureMouse();
    }

    /// <summary>
    /// Records the selected shape's geometry at press time. Pen, highlighter, mosaic and number
    /// shapes record nothing, since no edit here applies to them.
    /// </summary>
    private void SnapshotSelectedShape()
    {
        switch (_selectedShape)
        {
            case AnnoRect r:
                _shapeOrigX = r.X; _shapeOrigY = r.Y; _shapeOrigW = r.W; _shapeOrigH = r.H;
                break;
            case AnnoEllipse el:
                _shapeOrigX = el.X; _shapeOrigY = el.Y; _shapeOrigW = el.W; _shapeOrigH = el.H;
                break;
            case AnnoArrow ar:
                _shapeOrigX1 = ar.X1; _shapeOrigY1 = ar.Y1; _shapeOrigX2 = ar.X2; _shapeOrigY2 = ar.Y2;
                break;
            case AnnoText t:
                _shapeOrigX = t.X; _shapeOrigY = t.Y;
                break;
        }
    }

    /// <summary>
    /// Applies the drag to the selected shape and redraws. Moves add the total delta to the
    /// snapshot: boxes stay wholly inside the region, while arrow ends and text origins are clamped
    /// point by point. Endpoint drags set the chosen end to the clamped cursor.
    /// </summary>
    private void ApplyShapeEdit(System.Windows.Point local)
    {
        if (_selectedShape is null) return;

        if (_shapeMoving)
        {
            var dx = (float)(local.X - _shapeGrabLocal.X);
            var dy = (float)(local.Y - _shapeGrabLocal.Y);
            switch (_selectedShape)
            {
                case AnnoRect r:
                    TranslateBox(r, _shapeOrigX + dx, _shapeOrigY + dy, _shapeOrigW, _shapeOrigH);
                    break;
                case AnnoEllipse el:
                    TranslateBox(el, _shapeOrigX + dx, _shapeOrigY + dy, _shapeOrigW, _shapeOrigH);
                    break;
                case AnnoArrow ar:
                    ar.X1 = ClampX(_shapeOrigX1 + dx);
                    ar.Y1 = ClampY(_shapeOrigY1 + dy);
                    ar.X2 = ClampX(_shapeOrigX2 + dx);
                    ar.Y2 = ClampY(_shapeOrigY2 + dy);
                    break;
                case AnnoText t:
                    t.X = ClampX(_shapeOrigX + dx);
                    t.Y = ClampY(_shapeOrigY + dy);
                    break;
            }
        }
        else if (_shapeResizing && _selectedShape is AnnoRect or AnnoEllipse)
            ApplyShapeResize(local);
        else if (_shapeEndpointDragging && _selectedShape is AnnoArrow arrow)
        {
            var ex = ClampX((float)local.X);
            var ey = ClampY((float)local.Y);
            if (_shapeHandleIndex == 0) { arrow.X1 = ex; arrow.Y1 = ey; }
            else { arrow.X2 = ex; arrow.Y2 = ey; }
        }

        RebuildAnnoVisuals();
    }

    /// <summary>
    /// Resizes a box from its snapshot edges, using the region handle index order and a cursor
    /// clamped to the region. Opposite edges are re-ordered and each side is at least 4 px.
    /// Example: box (10,10,40,40) with handle 4 dragged to X 5 gives left 10 and right 5, so x is 5
    /// and w is 5.
    /// </summary>
    private void ApplyShapeResize(System.Windows.Point local)
    {
        var l = _shapeOrigX;
        var t = _shapeOrigY;
        var r = _shapeOrigX + _shapeOrigW;
        var b = _shapeOrigY + _shapeOrigH;
        var px = ClampX((float)local.X);
        var py = ClampY((float)local.Y);
        switch (_shapeHandleIndex)
        {
            case 0: l = px; t = py; break;
            case 1: t = py; break;
            case 2: r = px; t = py; break;
            case 3: l = px; break;
            case 4: r = px; break;
            case 5: l = px; b = py; break;
            case 6: b = py; break;
            case 7: r = px; b = py; break;
        }
        var x = Math.Min(l, r);
        var y = Math.Min(t, b);
        var w = Math.Max(4, Math.Abs(r - l));
        var h = Math.Max(4, Math.Abs(b - t));

        switch (_selectedShape)
        {
            case AnnoRect rect:
                SetRectBounds(rect, x, y, w, h);
                break;
            case AnnoEllipse ellipse:
                SetRectBounds(ellipse, x, y, w, h);
                break;
        }
    }

    /// <summary>
    /// Normalises the bounds and writes them; the rectangle and ellipse overloads run the same
    /// steps.
    /// </summary>
    private void SetRectBounds(AnnoRect shape, float x, float y, float w, float h)
    {
        NormalizeBox(ref x, ref y, ref w, ref h);
        shape.X = x;
        shape.Y = y;
        shape.W = w;
        shape.H = h;
    }

    private void SetRectBounds(AnnoEllipse shape, float x, float y, float w, float h)
    {
        NormalizeBox(ref x, ref y, ref w, ref h);
        shape.X = x;
        shape.Y = y;
        shape.W = w;
        shape.H = h;
    }

    /// <summary>
    /// Moves a box without changing its size and clamps the origin so the box stays inside the
    /// region; with a region 300 wide and a box 50 wide, X stays within 0..250.
    /// </summary>
    private void TranslateBox(AnnoRect shape, float x, float y, float w, float h)
    {
        shape.X = (float)Math.Clamp(x, 0, Math.Max(0, _selection.Width - w));
        shape.Y = (float)Math.Clamp(y, 0, Math.Max(0, _selection.Height - h));
        shape.W = w;
        shape.H = h;
    }

    private void TranslateBox(AnnoEllipse shape, float x, float y, float w, float h)
    {
        shape.X = (float)Math.Clamp(x, 0, Math.Max(0, _selection.Width - w));
        shape.Y = (float)Math.Clamp(y, 0, Math.Max(0, _selection.Height - h));
        shape.W = w;
        shape.H = h;
    }

    /// <summary>
    /// Enforces a 4 px minimum, clamps the origin into the region and trims the size at the far
    /// edges. With a region 300 wide, x 280 and w 50 give w = max(4, 20) = 20.
    /// </summary>
    private void NormalizeBox(ref float x, ref float y, ref float w, ref float h)
    {
        w = Math.Max(4, w);
        h = Math.Max(4, h);
        x = ClampX(x);
        y = ClampY(y);
        if (x + w > _selection.Width)
            w = Math.Max(4, (float)_selection.Width - x);
        if (y + h > _selection.Height)
            h = Math.Max(4, (float)_selection.Height - y);
    }

    /// <summary>
    /// Clamps a local coordinate to 0 through the region size, both ends included.
    /// </summary>
    private float ClampX(float x) =>
        (float)Math.Clamp(x, 0, Math.Max(0, _selection.Width));

    private float ClampY(float y) =>
        (float)Math.Clamp(y, 0, Math.Max(0, _selection.Height));

    /// <summary>
    /// Clears the edit flags and rebuilds the handles at the final position; the shape stays
    /// selected.
    /// </summary>
    private void EndShapeEdit()
    {
        _shapeMoving = false;
        _shapeResizing = false;
        _shapeEndpointDragging = false;
        PlaceShapeHandles();
        UpdateMoveHandleVisibility();
    }

    /// <summary>
    /// Searches from the last added shape backwards, so the topmost drawn shape wins. Only
    /// rectangles, ellipses, arrows and text can be hit. Rectangles and text use their bounds plus
    /// 6 px, and ellipses an ellipse 12% larger.
    /// </summary>
    private AnnoShape? HitTestEditableShape(System.Windows.Point local)
    {
        for (var i = _doc.Shapes.Count - 1; i >= 0; i--)
        {
            var shape = _doc.Shapes[i];
            if (shape is AnnoRect r && HitRectBounds(r.X, r.Y, r.W, r.H, local, 6))
                return shape;
            if (shape is AnnoEllipse el && HitEllipseBounds(el.X, el.Y, el.W, el.H, local, inflate: 1.12f))
                return shape;
            if (shape is AnnoArrow ar && HitArrow(ar, local))
                return shape;
            if (shape is AnnoText t && HitAnnoText(t, local))
                return shape;
        }
        return null;
    }

    private bool HitAnnoText(AnnoText text, System.Windows.Point local)
    {
        var size = MeasureAnnoTextSize(text);
        return HitRectBounds(text.X, text.Y, (float)size.Width, (float)size.Height, local, 6);
    }

    /// <summary>
    /// Measures the text in bold at its font size (at least 8), using the main window's DPI when it
    /// can be read. Empty text gets a placeholder size. If measuring throws, width is estimated as
    /// 0.62 × font size per character, so three characters at 18 give 33.48 × 23.4.
    /// </summary>
    private static System.Windows.Size MeasureAnnoTextSize(AnnoText text)
    {
        if (string.IsNullOrEmpty(text.Text))
            return new System.Windows.Size(Math.Max(24, text.FontSize), Math.Max(18, text.FontSize * 1.25));

        try
        {
            var dpi = 1.0;
            try
            {
                if (System.Windows.Application.Current?.MainWindow is { } mw)
                    dpi = VisualTreeHelper.GetDpi(mw).PixelsPerDip;
            }
            catch
            {
            }

            var ft = new System.Windows.Media.FormattedText(
                text.Text,
                System.Globalization.CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(
                    new System.Windows.Media.FontFamily("Segoe UI"),
                    System.Windows.FontStyles.Normal,
                    System.Windows.FontWeights.Bold,
                    System.Windows.FontStretches.Normal),
                Math.Max(8, text.FontSize),
                System.Windows.Media.Brushes.Black,
                dpi);
            return new System.Windows.Size(
                Math.Max(12, ft.WidthIncludingTrailingWhitespace),
                Math.Max(12, ft.Height));
        }
        catch
        {
            return new System.Windows.Size(
                Math.Max(24, text.Text.Length * text.FontSize * 0.62),
                Math.Max(18, text.FontSize * 1.3));
        }
    }

    /// <summary>
    /// Axis-aligned bounds test widened by pad on every side.
    /// </summary>
    private static bool HitRectBounds(float x, float y, float w, float h,
        System.Windows.Point local, float pad) =>
        local.X >= x - pad && local.X <= x + w + pad
        && local.Y >= y - pad && local.Y <= y + h + pad;

    /// <summary>
    /// Point-in-ellipse test with both radii scaled by inflate. A box (0,0,100,50) with 1.12 gives
    /// radii 56 and 28, so point (105, 25) gives dx ≈ 0.98 and dy 0 and counts as inside.
    /// </summary>
    private static bool HitEllipseBounds(float x, float y, float w, float h,
        System.Windows.Point local, float inflate)
    {
        if (w < 1f || h < 1f) return false;
        var cx = x + w / 2f;
        var cy = y + h / 2f;
        var rx = w / 2f * inflate;
        var ry = h / 2f * inflate;
        if (rx < 1f || ry < 1f) return false;
        var dx = (local.X - cx) / rx;
        var dy = (local.Y - cy) / ry;
        return dx * dx + dy * dy <= 1.0;
    }

    /// <summary>
    /// Counts as a hit within max(8, thickness + 6) of the segment, or 4 px more near either end.
    /// Thickness 3 gives 9 px along the line and 13 px at the ends.
    /// </summary>
    private static bool HitArrow(AnnoArrow a, System.Windows.Point local)
    {
        const float tol = 8f;
        var threshold = Math.Max(tol, a.Thickness + 6);
        if (DistPoint(local, a.X1, a.Y1) <= threshold + 4 || DistPoint(local, a.X2, a.Y2) <= threshold + 4)
            return true;
        return DistToSegment(local, a.X1, a.Y1, a.X2, a.Y2) <= threshold;
    }

    private static double DistPoint(System.Windows.Point p, float x, float y)
    {
        var dx = p.X - x;
        var dy = p.Y - y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Finds the distance to the nearest point on the segment by clamping the projection factor t
    /// to 0..1. For segment (0,0)-(10,0) and point (15,3), t is 1.5 and is clamped to 1, giving
    /// about 5.83 from (10,0). A segment of near-zero length uses its start point.
    /// </summary>
    private static double DistToSegment(System.Windows.Point p, float x1, float y1, float x2, float y2)
    {
        var vx = x2 - x1;
        var vy = y2 - y1;
        var len2 = vx * vx + vy * vy;
        if (len2 < 0.001) return DistPoint(p, x1, y1);
        var t = Math.Clamp(((p.X - x1) * vx + (p.Y - y1) * vy) / len2, 0, 1);
        var proj = new System.Windows.Point(x1 + t * vx, y1 + t * vy);
        return DistPoint(p, (float)proj.X, (float)proj.Y);
    }

    /// <summary>
    /// Finds a shape handle within 8 px of the local point by reading each handle's canvas position
    /// back. A tag "rN" gives resize index N and "eN" an arrow endpoint; frames and any child
    /// without such a tag are skipped.
    /// </summary>
    private bool HitShapeHandle(System.Windows.Point local, out string kind, out int index)
    {
        kind = "";
        index = -1;
        foreach (UIElement child in ShapeHandleLayer.Children)
        {
            if (child is not System.Windows.Shapes.Rectangle hr || hr.Tag is not string tag) continue;
            var left = Canvas.GetLeft(hr);
            var top = Canvas.GetTop(hr);
            var hx = left + hr.Width / 2 - _selection.X;
            var hy = top + hr.Height / 2 - _selection.Y;
            if (Math.Abs(local.X - hx) > 8 || Math.Abs(local.Y - hy) > 8) continue;

            if (tag.StartsWith("r", StringComparison.Ordinal) && int.TryParse(tag[1..], out var ri))
            {
                kind = "resize";
                index = ri;
                return true;
            }
            if (tag.StartsWith("e", StringComparison.Ordinal) && int.TryParse(tag[1..], out var ei))
            {
                kind = "endpoint";
                index = ei;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rebuilds the handles for the selected shape. During a drag they are only repositioned,
    /// because clearing would remove the captured handle, and its LostMouseCapture handler would
    /// then end the edit.
    /// </summary>
    private void PlaceShapeHandles()
    {
        if (_selectedShape is null || !_hasSelection)
        {
            ShapeHandleLayer.Children.Clear();
            return;
        }

        if ((_shapeMoving || _shapeResizing || _shapeEndpointDragging) && ShapeHandleLayer.Children.Count > 0)
        {
            UpdateShapeHandlePositions();
            return;
        }

        ShapeHandleLayer.Children.Clear();
        switch (_selectedShape)
        {
            case AnnoRect r:
                AddBoxResizeHandles(r.X, r.Y, r.W, r.H);
                break;
            case AnnoEllipse el:
                AddBoxResizeHandles(el.X, el.Y, el.W, el.H);
                break;
            case AnnoArrow ar:
                AddEndpointHandle(ar.X1, ar.Y1, 0);
                AddEndpointHandle(ar.X2, ar.Y2, 1);
                break;
            case AnnoText t:
                AddTextSelectionFrame(t);
                break;
        }
    }

    /// <summary>
    /// Text gets no handles, only a dashed frame 4 px left of and 3 px above the text, sized from
    /// its measurement and ignored by hit testing.
    /// </summary>
    private void AddTextSelectionFrame(AnnoText text)
    {
        var size = MeasureAnnoTextSize(text);
        var frame = new System.Windows.Shapes.Rectangle
        {
            Width = Math.Max(8, size.Width + 8),
            Height = Math.Max(8, size.Height + 6),
            Stroke = new WpfMedia.SolidColorBrush(WpfMedia.Color.FromRgb(39, 217, 208)),
            StrokeThickness = InlineHostBorder,
            StrokeDashArray = new WpfMedia.DoubleCollection { 3, 2 },
            Fill = BrushesMedia.Transparent,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(frame, _selection.X + text.X - 4);
        Canvas.SetTop(frame, _selection.Y + text.Y - 3);
        ShapeHandleLayer.Children.Add(frame);
    }

    /// <summary>
    /// Moves the existing handles to the shape's current geometry; it depends on the handles being
    /// in the order they were added.
    /// </summary>
    private void UpdateShapeHandlePositions()
    {
        switch (_selectedShape)
        {
            case AnnoRect r:
                UpdateBoxHandlePositions(r.X, r.Y, r.W, r.H);
                break;
            case AnnoEllipse el:
                UpdateBoxHandlePositions(el.X, el.Y, el.W, el.H);
                break;
            case AnnoArrow ar when ShapeHandleLayer.Children.Count >= 2:
                if (ShapeHandleLayer.Children[0] is System.Windows.Shapes.Rectangle h0
                    && ShapeHandleLayer.Children[1] is System.Windows.Shapes.Rectangle h1)
                {
                    Canvas.SetLeft(h0, _selection.X + ar.X1 - 4.5);
                    Canvas.SetTop(h0, _selection.Y + ar.Y1 - 4.5);
                    Canvas.SetLeft(h1, _selection.X + ar.X2 - 4.5);
                    Canvas.SetTop(h1, _selection.Y + ar.Y2 - 4.5);
                }
                break;
            case AnnoText t when ShapeHandleLayer.Children.Count >= 1
                && ShapeHandleLayer.Children[0] is System.Windows.Shapes.Rectangle frame:
                var textSize = MeasureAnnoTextSize(t);
                frame.Width = Math.Max(8, textSize.Width + 8);
                frame.Height = Math.Max(8, textSize.Height + 6);
                Canvas.SetLeft(frame, _selection.X + t.X - 4);
                Canvas.SetTop(frame, _selection.Y + t.Y - 3);
                break;
        }
    }

    private void UpdateBoxHandlePositions(float x, float y, float w, float h)
    {
        var pts = new[]
        {
            (x, y), (x + w / 2f, y), (x + w, y),
            (x, y + h / 2f), (x + w, y + h / 2f),
            (x, y + h), (x + w / 2f, y + h), (x + w, y + h),
        };
        for (var i = 0; i < pts.Length && i < ShapeHandleLayer.Children.Count; i++)
        {
            if (ShapeHandleLayer.Children[i] is not System.Windows.Shapes.Rectangle r) continue;
            Canvas.SetLeft(r, _selection.X + pts[i].Item1 - 4.5);
            Canvas.SetTop(r, _selection.Y + pts[i].Item2 - 4.5);
        }
    }

    /// <summary>
    /// Adds the eight box handles, tagged r0..r7 in the same index order as the region handles.
    /// </summary>
    private void AddBoxResizeHandles(float x, float y, float w, float h)
    {
        foreach (var (hx, hy, idx) in new[]
        {
            (x, y, 0), (x + w / 2f, y, 1), (x + w, y, 2),
            (x, y + h / 2f, 3), (x + w, y + h / 2f, 4),
            (x, y + h, 5), (x + w / 2f, y + h, 6), (x + w, y + h, 7),
        })
            AddShapeHandle(hx, hy, $"r{idx}", CursorForResizeHandle(idx));
    }

    private void AddEndpointHandle(float x, float y, int endpointIndex)
    {
        AddShapeHandle(x, y, $"e{endpointIndex}", CursorsInput.Cross);
    }

    /// <summary>
    /// Creates a handle at a local point, placed in canvas space and centred by subtracting half of
    /// its 9 px size. Losing capture during a resize or endpoint drag ends the edit.
    /// </summary>
    private void AddShapeHandle(float localX, float localY, string tag, Cursor cursor)
    {
        var handle = new System.Windows.Shapes.Rectangle
        {
            Width = 9,
            Height = 9,
            Fill = BrushesMedia.White,
            Stroke = new WpfMedia.SolidColorBrush(WpfMedia.Color.FromRgb(39, 217, 208)),
            StrokeThickness = InlineHostBorder,
            Tag = tag,
            Cursor = cursor,
        };
        Canvas.SetLeft(handle, _selection.X + localX - 4.5);
        Canvas.SetTop(handle, _selection.Y + localY - 4.5);
        handle.MouseLeftButtonDown += ShapeHandle_OnDown;
        handle.MouseMove += ShapeHandle_OnMove;
        handle.MouseLeftButtonUp += ShapeHandle_OnUp;
        handle.LostMouseCapture += (_, _) =>
        {
            if (_shapeResizing || _shapeEndpointDragging)
                EndShapeEdit();
        };
        ShapeHandleLayer.Children.Add(handle);
    }

    /// <summary>
    /// Parses the handle's Tag to start a resize or endpoint drag; the handle captures the mouse so
    /// its own move and up handlers keep firing.
    /// </summary>
    private void ShapeHandle_OnDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Shapes.Rectangle handle || handle.Tag is not string tag
            || _selectedShape is null)
            return;

        var local = ToLocal(e.GetPosition(DimCanvas));
        if (tag.StartsWith("r", StringComparison.Ordinal) && int.TryParse(tag[1..], out var ri))
        {
            BeginShapeHandleDrag("resize", ri, local);
            handle.CaptureMouse();
            e.Handled = true;
            return;
        }
        if (tag.StartsWith("e", StringComparison.Ordinal) && int.TryParse(tag[1..], out var ei))
        {
            BeginShapeHandleDrag("endpoint", ei, local);
            handle.CaptureMouse();
            e.Handled = true;
        }
    }

    private void ShapeHandle_OnMove(object sender, MouseEventArgs e)
    {
        if (!_shapeResizing && !_shapeEndpointDragging) return;
        if (sender is not System.Windows.Shapes.Rectangle) return;
        ApplyShapeEdit(ToLocal(e.GetPosition(DimCanvas)));
        e.Handled = true;
    }

    /// <summary>
    /// Releases capture and ends the edit on every release, which rebuilds the handles.
    /// </summary>
    private void ShapeHandle_OnUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is System.Windows.Shapes.Rectangle handle && handle.IsMouseCaptured)
            handle.ReleaseMouseCapture();
        EndShapeEdit();
        e.Handled = true;
    }

    /// <summary>
    /// Clears every annotation visual, including live preview entries, redraws all of them from the
    /// document, then refreshes the shape handles.
    /// </summary>
    private void RebuildAnnoVisuals()
    {
        AnnoPreview.Children.Clear();
        _previewShapes.Clear();

        // All committed mosaic strokes are painted into one bitmap the size of the selection,
        // placed below the vector shapes at ZIndex -1.
        var mosaicOverlay = BuildMosaicOverlayImage(null, includeCommitted: true);
        if (mosaicOverlay is not null)
            AnnoPreview.Children.Add(mosaicOverlay);

        foreach (var shape in _doc.Shapes)
        {
            switch (shape)
            {
                // Mosaic strokes are already drawn inside the shared overlay bitmap.
                case AnnoMosaic:
                    break;
                // The text open in the inline editor is not drawn, so it does not appear twice.
                case AnnoText t when ReferenceEquals(t, _editingText):
                    break;
                case AnnoRect r:
                    AddShapeVisual(PlaceRect(r.X, r.Y, r.W, r.H, mosaic: false, r.Color, r.Thickness, r.Filled));
                    break;
                case AnnoEllipse el:
                    AddShapeVisual(PlaceEllipse(el.X, el.Y, el.W, el.H, el.Color, el.Thickness, el.Filled));
                    break;
                case AnnoArrow a:
                    AddShapeVisual(CreateArrowLine(a));
                    break;
                case AnnoPen p:
                    AddShapeVisual(CreatePenPath(p));
                    break;
                case AnnoHighlighter hi:
                    AddShapeVisual(CreateHighlighterPath(hi));
                    break;
                case AnnoText t:
                    AddShapeVisual(CreateTextBlock(t));
                    break;
                case AnnoNumber nm:
                    AddShapeVisual(CreateNumberBadge(nm));
                    break;
            }
        }
        PlaceShapeHandles();
    }

    private void AddShapeVisual(UIElement? element)
    {
        if (element is null) return;
        AnnoPreview.Children.Add(element);
    }


    private UIElement CreateArrowLine(AnnoArrow a) =>
        CreateWpfArrowLine(_selection.X + a.X1, _selection.Y + a.Y1,
            _selection.X + a.X2, _selection.Y + a.Y2, new WpfMedia.SolidColorBrush(ToWpf(a.Color)), a.Thickness,
            a.HasArrow, a.Dashed);

    /// <summary>
    /// Draws a pen stroke. When its arrow flag is set and it has at least two points, the last
    /// segment ends at the arrow layout's LineEnd and a head is added, the same way ShowPenPreview
    /// does.
    /// </summary>
    private UIElement CreatePenPath(AnnoPen pen)
    {
        var brush = new WpfMedia.SolidColorBrush(ToWpf(pen.Color));
        if (!pen.HasArrow || pen.Points.Count < 2)
            return CreatePlainPenPath(pen, brush);

        var tip = pen.Points[^1];
        var prev = pen.Points[^2];
        var layout = ArrowLineHelper.Compute(prev.X, prev.Y, tip.X, tip.Y, pen.Thickness, true);
        var group = new Canvas();
        var geometry = new WpfMedia.StreamGeometry();
        using (var sgc = geometry.Open())
        {
            sgc.BeginFigure(new Point(_selection.X + pen.Points[0].X, _selection.Y + pen.Points[0].Y), false, false);
            for (var i = 1; i < pen.Points.Count - 1; i++)
                sgc.LineTo(new Point(_selection.X + pen.Points[i].X, _selection.Y + pen.Points[i].Y), true, false);
            sgc.LineTo(new Point(_selection.X + layout.LineEndX, _selection.Y + layout.LineEndY), true, false);
        }
        geometry.Freeze();
        var path = new System.Windows.Shapes.Path { Data = geometry };
        path.Stroke = brush;
        path.StrokeThickness = pen.Thickness;
        ApplyWpfLineStyle(path, false, pen.Dashed);
        group.Children.Add(path);
        group.Children.Add(CreateWpfArrowHead(brush, OffsetLayout(layout, _selection.X, _selection.Y)));
        return group;
    }

    /// <summary>
    /// Polyline through the points; an empty list produces an empty geometry.
    /// </summary>
    private System.Windows.Shapes.Path CreatePlainPenPath(AnnoPen pen, WpfMedia.SolidColorBrush brush)
    {
        var geo = new WpfMedia.StreamGeometry();
        using (var sgc = geo.Open())
        {
            if (pen.Points.Count > 0)
            {
                sgc.BeginFigure(new Point(_selection.X + pen.Points[0].X, _selection.Y + pen.Points[0].Y), false, false);
                for (var i = 1; i < pen.Points.Count; i++)
                    sgc.LineTo(new Point(_selection.X + pen.Points[i].X, _selection.Y + pen.Points[i].Y), true, false);
            }
        }
        geo.Freeze();
        var path = new System.Windows.Shapes.Path { Data = geo };
        path.Stroke = brush;
        path.StrokeThickness = pen.Thickness;
        ApplyWpfLineStyle(path, false, pen.Dashed);
        return path;
    }


    private System.Windows.Shapes.Path CreateHighlighterPath(AnnoHighlighter hi) =>
        BuildStrokePath(hi.Points.Select(p => new System.Windows.Point(p.X, p.Y)).ToList(),
            ToWpf(hi.Color),
            hi.Thickness);

    /// <summary>
    /// Builds a rounded polyline from local points shifted into canvas space; shared by the
    /// highlighter preview and committed highlighters.
    /// </summary>
    private System.Windows.Shapes.Path BuildStrokePath(
        IReadOnlyList<System.Windows.Point> localPoints,
        WpfMedia.Color strokeColor,
        float thickness)
    {
        var geo = new WpfMedia.StreamGeometry();
        using (var sgc = geo.Open())
        {
            if (localPoints.Count > 0)
            {
                sgc.BeginFigure(new Point(_selection.X + localPoints[0].X,
                    _selection.Y + localPoints[0].Y), false, false);
                for (var i = 1; i < localPoints.Count; i++)
                    sgc.LineTo(new Point(_selection.X + localPoints[i].X,
                        _selection.Y + localPoints[i].Y), true, false);
            }
        }
        geo.Freeze();
        var path = new System.Windows.Shapes.Path { Data = geo };
        path.Stroke = new WpfMedia.SolidColorBrush(strokeColor);
        path.StrokeThickness = thickness;
        path.StrokeStartLineCap = WpfMedia.PenLineCap.Round;
        path.StrokeEndLineCap = WpfMedia.PenLineCap.Round;
        path.StrokeLineJoin = PenLineJoin.Round;
        return path;
    }

    /// <summary>
    /// Alpha 120 of 255 keeps the hue while letting the frame show through.
    /// </summary>
    private static System.Drawing.Color ToHighlighterColor(System.Drawing.Color color) =>
        System.Drawing.Color.FromArgb(120, color.R, color.G, color.B);

    /// <summary>
    /// Width is four times the thickness and at least 12, so 2 gives 12 and 5 gives 20.
    /// </summary>
    private float HighlighterThickness() =>
        Math.Max(12, _annoThickness * 4);

    /// <summary>
    /// Preview fill is transparent in outline mode, otherwise the colour at alpha 0xCC (204);
    /// ShapeFillBrush applies the same rule to stored shapes.
    /// </summary>
    private WpfMedia.Brush ShapePreviewFill()
    {
        if (!_shapeFilled) return BrushesMedia.Transparent;
        var c = ToWpf(_annoColor);
        return new WpfMedia.SolidColorBrush(WpfMedia.Color.FromArgb(0xCC, c.R, c.G, c.B));
    }

    private static WpfMedia.Brush ShapeFillBrush(System.Drawing.Color color, bool filled)
    {
        if (!filled) return BrushesMedia.Transparent;
        var c = ToWpf(color);
        return new WpfMedia.SolidColorBrush(WpfMedia.Color.FromArgb(0xCC, c.R, c.G, c.B));
    }

    /// <summary>
    /// Draws a stored rectangle in canvas space; with mosaic set it is a grey translucent block
    /// with a 2 px border. It ignores hit testing, so presses reach the canvas, which finds shapes
    /// by geometry.
    /// </summary>
    private System.Windows.Shapes.Rectangle PlaceRect(float x, float y, float w, float h, bool mosaic,
        System.Drawing.Color color, float thickness, bool filled = false)
    {
        var r = new System.Windows.Shapes.Rectangle { Width = w, Height = h };
        r.Stroke = new WpfMedia.SolidColorBrush(ToWpf(color));
        r.StrokeThickness = mosaic ? 2 : Math.Max(InlineHostBorder, thickness - 0.5);
        r.Fill = mosaic
            ? new WpfMedia.SolidColorBrush(WpfMedia.Color.FromArgb(0x66, 144, 144, 144))
            : ShapeFillBrush(color, filled);
        r.IsHitTestVisible = false;
        Canvas.SetLeft(r, _selection.X + x);
        Canvas.SetTop(r, _selection.Y + y);
        return r;
    }

    private System.Windows.Shapes.Ellipse PlaceEllipse(float x, float y, float w, float h,
        System.Drawing.Color color, float thickness, bool filled = false)
    {
        var e = new System.Windows.Shapes.Ellipse { Width = w, Height = h };
        e.Stroke = new WpfMedia.SolidColorBrush(ToWpf(color));
        e.StrokeThickness = Math.Max(InlineHostBorder, thickness - 0.5);
        e.Fill = ShapeFillBrush(color, filled);
        e.IsHitTestVisible = false;
        Canvas.SetLeft(e, _selection.X + x);
        Canvas.SetTop(e, _selection.Y + y);
        return e;
    }

    /// <summary>
    /// Text is the one annotation visual that takes clicks. A double-click, or any click with the
    /// text tool active, opens the editor on it and selects the text tool. Any other click selects
    /// it and starts a move. Clicks are ignored in AI text mode.
    /// </summary>
    private TextBlock CreateTextBlock(AnnoText t)
    {
        var block = new TextBlock
        {
            Text = t.Text,
            Foreground = new WpfMedia.SolidColorBrush(ToWpf(t.Color)),
            FontSize = t.FontSize,
            FontWeight = FontWeights.Bold,
            Cursor = CursorsInput.SizeAll,
            IsHitTestVisible = true,
            ToolTip = "拖动移动 · 双击编辑 · Delete 删除",
        };
        Canvas.SetLeft(block, _selection.X + t.X);
        Canvas.SetTop(block, _selection.Y + t.Y);
        block.MouseLeftButtonDown += (_, e) =>
        {
            if (_aiTextMode)
                return;
            if (e.ClickCount >= 2 || _tool == AnnotateTool.Text)
            {
                BeginInlineTextEdit(t);
                if (_tool != AnnotateTool.Text)
                {
                    _tool = AnnotateTool.Text;
                    UpdateDrawStyleBarVisibility();
                }
                e.Handled = true;
                return;
            }

            var p = e.GetPosition(DimCanvas);
            SelectShape(t);
            BeginShapeMove(ToLocal(p));
            e.Handled = true;
        };
        return block;
    }

    /// <summary>
    /// Draws a round badge of radius n.Radius centred on (X, Y), with contrasting ink and a font
    /// size equal to the radius, at least 10.
    /// </summary>
    private Border CreateNumberBadge(AnnoNumber n)
    {
        var border = new Border
        {
            Width = n.Radius * 2,
            Height = n.Radius * 2,
            CornerRadius = new CornerRadius(n.Radius),
            Background = new WpfMedia.SolidColorBrush(ToWpf(n.Color)),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = n.Number.ToString(),
                Foreground = new WpfMedia.SolidColorBrush(ContrastInkWpf(n.Color)),
                FontWeight = FontWeights.Bold,
                FontSize = Math.Max(10, n.Radius),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            },
        };
        Canvas.SetLeft(border, _selection.X + n.X - n.Radius);
        Canvas.SetTop(border, _selection.Y + n.Y - n.Radius);
        return border;
    }

    /// <summary>
    /// After undo, a selected shape no longer in the document is deselected so no handles stay on
    /// it.
    /// </summary>
    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        _doc.Undo();
        if (_selectedShape is not null && !_doc.Shapes.Contains(_selectedShape))
            ClearSelectedShape(refresh: false);
        RebuildAnnoVisuals();
        UpdateMoveHandleVisibility();
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        _doc.Redo();
        RebuildAnnoVisuals();
        UpdateMoveHandleVisibility();
    }

    /// <summary>
    /// Crops the frozen frame to the region, adding the virtual origin and keeping at least 1×1,
    /// then composes the annotations onto it. Returns null without a region.
    /// </summary>
    private Bitmap? BuildResultBitmap(bool? includeAiOverlay = null)
    {
        if (!_hasSelection) return null;
        var crop = new System.Drawing.Rectangle(
            _vx + (int)_selection.X,
            _vy + (int)_selection.Y,
            Math.Max(1, (int)_selection.Width),
            Math.Max(1, (int)_selection.Height));
        using var raw = ScreenCaptureService.Crop(_freeze, crop);
        var result = AnnotationCompositor.Compose(raw, _doc);
        // With no explicit choice, the AI layer is drawn only when regions exist and export mode
        // includes them; OCR, translate and chat pass false.
        var overlay = includeAiOverlay ?? (_aiOverlayRegions.Count > 0 && _exportWithAiOverlay);
        if (overlay && _aiOverlayRegions.Count > 0)
        {
            using var og = Graphics.FromImage(result);
            AiTextOverlayCompositor.DrawOverlays(og, _aiOverlayRegions);
        }
        return result;
    }

    /// <summary>
    /// Recognised or translated text regions laid over the region; empty when no AI result is
    /// applied.
    /// </summary>
    private readonly List<TextLayoutRegion> _aiOverlayRegions = new();
    /// <summary>
    /// Whether exports include those regions; set back to true each time a new result is applied.
    /// </summary>
    private bool _exportWithAiOverlay = true;

    /// <summary>
    /// Replaces the regions, turns export-with-overlay back on, enters AI text mode and refreshes
    /// the export bar.
    /// </summary>
    private void ApplyAiOverlay(IReadOnlyList<TextLayoutRegion> regions, bool isTranslation)
    {
        _aiOverlayRegions.Clear();
        _aiOverlayRegions.AddRange(regions);
        _aiOverlayIsTranslation = isTranslation;
        _exportWithAiOverlay = true;
        EnterAiTextMode();
        UpdateAiExportBar();
    }

    /// <summary>
    /// Drops the regions, clears the rendered layer, hides the export bar and leaves AI text mode.
    /// </summary>
    private void ClearAiOverlay()
    {
        _aiOverlayRegions.Clear();
        OcrTextOverlayRenderer.Clear(AiTextLayer);
        AiExportBar.Visibility = Visibility.Collapsed;
        ExitAiTextMode();
    }

    private void CopyAiText_Click(object sender, RoutedEventArgs e) => CopyFocusedAiText();

    /// <summary>
    /// Copies the text selected in the overlay, or all recognised text when nothing is selected;
    /// empty results and clipboard failures are reported by tray tip.
    /// </summary>
    private void CopyFocusedAiText()
    {
        var text = OcrTextOverlayRenderer.GetSelectedText(AiTextLayer);
        if (string.IsNullOrWhiteSpace(text))
            text = OcrTextOverlayRenderer.CollectAllText(_aiOverlayRegions);
        if (string.IsNullOrWhiteSpace(text))
        {
            NativeToast("没有可复制的文字");
            return;
        }
        try
        {
            System.Windows.Clipboard.SetText(text);
            NativeToast("已复制文字");
        }
        catch
        {
            NativeToast("复制文字失败");
        }
    }

    private void CopyAllAiText()
    {
        var text = OcrTextOverlayRenderer.CollectAllText(_aiOverlayRegions);
        if (string.IsNullOrWhiteSpace(text))
        {
            NativeToast("没有可复制的文字");
            return;
        }
        try
        {
            System.Windows.Clipboard.SetText(text);
            NativeToast("已复制全部文字");
        }
        catch
        {
            NativeToast("复制文字失败");
        }
    }

    /// <summary>
    /// Hides the export bar when there are no regions; otherwise labels the overlay button for
    /// translation or plain text and restyles both buttons for the current mode.
    /// </summary>
    private void UpdateAiExportBar()
    {
        if (_aiOverlayRegions.Count == 0)
        {
            AiExportBar.Visibility = Visibility.Collapsed;
            return;
        }
        ExportWithOverlayBtn.Content = _aiOverlayIsTranslation ? "含译文" : "含文字";
        AiExportBar.Visibility = Visibility.Visible;
        SetExportMode(_exportWithAiOverlay);
    }

    /// <summary>
    /// A button Tag of "overlay" exports with the text layer; any other tag exports the plain
    /// image.
    /// </summary>
    private void ExportMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string mode) return;
        SetExportMode(mode == "overlay");
    }

    private void SetExportMode(bool withOverlay)
    {
        _exportWithAiOverlay = withOverlay;
        ExportWithOverlayBtn.Style = (Style)FindResource(withOverlay ? "ToolTextBtnActive" : "ToolTextBtn");
        ExportOriginalBtn.Style = (Style)FindResource(withOverlay ? "ToolTextBtn" : "ToolTextBtnActive");
    }

    /// <summary>
    /// Saves the image to the configured folder using the naming template, format and JPEG quality,
    /// records it in history, prunes history by age and count, and returns the saved path.
    /// </summary>
    private string Persist(System.Drawing.Bitmap result, string source)
    {
        var savedPath = ScreenCaptureService.SaveImage(
            result, _settings.SaveDirectory, _settings.NamingTemplate, _settings.SaveFormat, _settings.JpegQuality);
        _history?.Add(result, savedPath, source);
        _history?.Cleanup(_settings.HistoryDays, _settings.HistoryMaxItems);
        return savedPath;
    }

    private void Done_Click(object sender, RoutedEventArgs e) => CopyAndClose();
    private void Copy_Click(object sender, RoutedEventArgs e) => CopyAndClose();

    /// <summary>
    /// Asks for a path with the save dialog, starting in the configured folder or Pictures with a
    /// name from the template. It writes the image there, remembers the folder, records history and
    /// closes. Cancelling keeps the overlay open.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        using var result = BuildResultBitmap();
        if (result is null) return;

        var format = ScreenCaptureService.ParseFormat(_settings.SaveFormat);
        var defaultName = ImageExport.BuildFileName(_settings.NamingTemplate, DateTime.Now, format);
        var dialog = new SaveFileDialog
        {
            Title = "保存截图",
            Filter = "PNG 图片|*.png|JPEG 图片|*.jpg;*.jpeg|所有文件|*.*",
            FileName = defaultName,
            InitialDirectory = Directory.Exists(_settings.SaveDirectory)
                ? _settings.SaveDirectory
                : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog() != true) return;

        var path = dialog.FileName;
        ScreenCaptureService.SaveImageToPath(result, path, _settings.JpegQuality);
        var dir = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
        {
            _settings.SaveDirectory = dir;
            SettingsStore.Save(_settings);
        }
        _history?.Add(result, path, source: "save");
        _history?.Cleanup(_settings.HistoryDays, _settings.HistoryMaxItems);
        Close();
    }

    /// <summary>
    /// Finishes with a clipboard copy. A separate copy of the bitmap goes to a background task that
    /// saves it and records history, because result is disposed when this method ends. Interaction
    /// is then released, the window hidden, one render pass awaited, and the image copied. The
    /// window closes whether or not the copy succeeds.
    /// </summary>
    private async void CopyAndClose()
    {
        using var result = BuildResultBitmap();
        if (result is null) return;

        // 先尽力落盘历史（不阻塞剪贴板）
        try
        {
            // This copy belongs to the background task, which disposes it in its finally block.
            var persistBmp = new Bitmap(result);
            var settings = _settings;
            var history = _history;
            _ = Task.Run(() =>
            {
                try
                {
                    var path = ScreenCaptureService.SaveImage(
                        persistBmp, settings.SaveDirectory, settings.NamingTemplate,
                        settings.SaveFormat, settings.JpegQuality);
                    history?.Add(persistBmp, path, source: "copy");
                    history?.Cleanup(settings.HistoryDays, settings.HistoryMaxItems);
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Persist background: " + ex.Message);
                }
                finally { persistBmp.Dispose(); }
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn("Persist schedule: " + ex.Message);
        }

        try
        {
            ReleaseOverlayInteractionCapture();
        }
        catch
        {
        }

        // 先去抢剪贴板，再关闭覆盖层
        Hide();
        try
        {
            // Yields at Render priority so the Hide is processed before the clipboard copy runs.
            await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Render);
            await ClipboardCopy.CopyImageAsync(result);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "CopyAndClose clipboard");
            NativeToast("剪贴板未写入（已存历史）：" + ex.Message);
        }
        finally
        {
            Close();
        }
    }

    /// <summary>
    /// Shows the result in a pinned window through PinManager.Show and closes, saving a copy to
    /// history in the background as CopyAndClose does. The result bitmap is passed to
    /// PinManager.Show and is not disposed in this method.
    /// </summary>
    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        var result = BuildResultBitmap();
        if (result is null) return;
        try
        {
            var persistBmp = new Bitmap(result);
            var settings = _settings;
            var history = _history;
            _ = Task.Run(() =>
            {
                try
                {
                    var path = ScreenCaptureService.SaveImage(
                        persistBmp, settings.SaveDirectory, settings.NamingTemplate,
                        settings.SaveFormat, settings.JpegQuality);
                    history?.Add(persistBmp, path, source: "pin");
                    history?.Cleanup(settings.HistoryDays, settings.HistoryMaxItems);
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Persist pin background: " + ex.Message);
                }
                finally { persistBmp.Dispose(); }
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn("Persist pin schedule: " + ex.Message);
        }
        PinManager.Show(result, null, null);
        Close();
    }

    /// <summary>
    /// Recognises text in the region without the AI layer. With cloud OCR allowed, it goes through
    /// the consent and login checks and then the cloud service; otherwise it runs local
    /// recognition. API errors show their message and code, and other errors their message.
    /// </summary>
    private async void Ocr_Click(object sender, RoutedEventArgs e)
    {
        using var crop = BuildResultBitmap(includeAiOverlay: false);
        if (crop is null) return;
        var bytes = ToPngBytes(crop);

        try
        {
            if (_settings.AllowCloudOcr)
            {
                if (!await EnsureCloudReadyAsync(CloudFeature.Ocr)) return;
                await RunCloudOcrAsync(crop, bytes);
                return;
            }

            await RunLocalOcrAsync(crop, bytes);
        }
        catch (DoShot.App.Services.Cloud.DoShotApiException apiEx)
        {
            WindowFrontHelper.ShowMessage(this, apiEx.Message + "\n（" + apiEx.Code + "）",
                "DoShot OCR", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            WindowFrontHelper.ShowMessage(this, ex.Message, "DoShot OCR", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs local recognition. No regions, or blank readable text, shows a no-text message and
    /// keeps the overlay open. Otherwise the result window opens with a cloud retry offered and the
    /// overlay closes. An empty OcrResult is passed as the cloud input, so layout is built from
    /// local regions only.
    /// </summary>
    private async Task RunLocalOcrAsync(Bitmap crop, byte[] bytes)
    {
        var local = await AiProcessingWindow.RunAsync(
            "文字识别",
            "本地 OCR",
            AiProcessingWindow.LocalOcrStatusMessages,
            () => LocalWindowsOcr.RecognizeRegionsAsync(crop));

        if (local.Count == 0)
        {
            WindowFrontHelper.ShowMessage(this, "未识别到文字。", "DoShot",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var emptyResult = new DoShot.App.Services.Cloud.OcrResult("",
            Array.Empty<DoShot.App.Services.Cloud.OcrBlock>(), null, false);
        var fullText = OcrLayoutService.BuildReadableText(
            emptyResult, local, localFallback: null, localRegions: local);
        var blocks = OcrLayoutService.BuildReadableBlocks(emptyResult, local, fullText);

        if (string.IsNullOrWhiteSpace(fullText))
        {
            WindowFrontHelper.ShowMessage(this, "未识别到文字。", "DoShot",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ShowOcrResultAndClose(
            bytes,
            fullText,
            blocks,
            statusNote: "本次为本地识别，未上传图像",
            offerCloudRetry: true);
    }

    /// <summary>
    /// Runs cloud recognition. If text was found, layout regions are built from the cloud result
    /// while local recognition runs in parallel. When there are local regions, they supply a
    /// visual-layout text that is used when building the readable text.
    /// </summary>
    private async Task RunCloudOcrAsync(Bitmap crop, byte[] bytes)
    {
        var ocr = await AiProcessingWindow.RunAsync(
            "文字识别",
            "OCR",
            AiProcessingWindow.OcrStatusMessages,
            () => CloudServices.Ai.RecognizeAsync(bytes, "image/png"));

        if (!ocr.HasText)
        {
            WindowFrontHelper.ShowMessage(this, "未识别到文字。", "DoShot",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var regionsTask = OcrLayoutService.BuildRegionsAsync(crop, ocr);
        var localTask = LocalWindowsOcr.RecognizeRegionsAsync(crop);
        await Task.WhenAll(regionsTask, localTask);

        var regions = await regionsTask;
        var local = await localTask;
        var layout = local.Count > 0
            ? OcrLayoutService.FormatByVisualLayout(local, insertParagraphGaps: true)
            : null;
        var fullText = OcrLayoutService.BuildReadableText(ocr, regions, layout, local);
        var blocks = OcrLayoutService.BuildReadableBlocks(ocr, regions, fullText);

        if (string.IsNullOrWhiteSpace(fullText))
        {
            WindowFrontHelper.ShowMessage(this, "未识别到文字。", "DoShot",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ShowOcrResultAndClose(
            bytes,
            fullText,
            blocks,
            statusNote: "本次识别仅上传当前选区",
            offerCloudRetry: false);
    }

    /// <summary>
    /// Opens the result window with the image bytes, text and blocks, plus a callback that
    /// translates the recognised text into the target language, then closes the overlay.
    /// </summary>
    private void ShowOcrResultAndClose(
        byte[] bytes,
        string fullText,
        IReadOnlyList<string> blocks,
        string statusNote,
        bool offerCloudRetry = false)
    {
        var targetLang = _settings.TargetLanguage;
        var textForTranslate = fullText;
        OcrResultWindow.ShowResult(
            bytes,
            fullText,
            blocks,
            null,
            () => TextResultWindow.ShowTranslateFromTextAsync(textForTranslate, targetLang),
            statusNote,
            offerCloudRetry);
        Close();
    }

    /// <summary>
    /// Translates the region's text after the consent and login checks, using one cloud call that
    /// returns recognition and translation. Source regions are built from the recognition, and
    /// their aligned text is translated again. That second result replaces the first when it is not
    /// blank, and its failure is ignored. The translation is split over the source regions and
    /// shown in AI text mode instead of closing.
    /// </summary>
    private async void Translate_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureCloudReadyAsync(CloudFeature.Translate)) return;
        using var crop = BuildResultBitmap(includeAiOverlay: false);
        if (crop is null) return;
        var bytes = ToPngBytes(crop);
        var lang = _settings.TargetLanguage;

        try
        {
            var (ocr, tr) = await AiProcessingWindow.RunAsync(
                "AI 翻译",
                "Translate",
                AiProcessingWindow.TranslateStatusMessages,
                () => CloudServices.Ai.OcrTranslateAsync(bytes, lang, null));

            if (!ocr.HasText && string.IsNullOrWhiteSpace(tr.TranslatedText))
            {
                WindowFrontHelper.ShowMessage(this, "未识别到可翻译的文字。", "DoShot",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var sourceRegions = await OcrLayoutService.BuildRegionsAsync(crop, ocr);
            if (sourceRegions.Count == 0)
            {
                WindowFrontHelper.ShowMessage(this, "未定位到文字区域。", "DoShot",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var sourceText = OcrLayoutService.ToAlignedText(sourceRegions);
            var translated = tr.TranslatedText;
            if (!string.IsNullOrWhiteSpace(sourceText))
            {
                try
                {
                    var trPassA = await CloudServices.Ai.TranslateTextAsync(sourceText, lang);
                    if (!string.IsNullOrWhiteSpace(trPassA.TranslatedText))
                        translated = trPassA.TranslatedText;
                }
                catch
                {
                }
            }

            if (string.IsNullOrWhiteSpace(translated))
            {
                WindowFrontHelper.ShowMessage(this, "翻译结果为空。", "DoShot",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var transRegions = OcrLayoutService.BuildTranslationRegions(sourceRegions, translated);
            ApplyAiOverlay(transRegions, isTranslation: true);
        }
        catch (DoShot.App.Services.Cloud.DoShotApiException apiEx)
        {
            WindowFrontHelper.ShowMessage(this, apiEx.Message + "\n（" + apiEx.Code + "）",
                "DoShot 翻译", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            WindowFrontHelper.ShowMessage(this, ex.Message, "DoShot 翻译", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the chat window on the region's image, saves the image to history and closes.
    /// </summary>
    private async void XiaoDo_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureCloudReadyAsync(CloudFeature.XiaoDo)) return;
        using var crop = BuildResultBitmap(includeAiOverlay: false);
        if (crop is null) return;
        XiaoDoChatWindow.ShowForImage(ToPngBytes(crop), null);
        Persist(crop, source: "xiaodo");
        Close();
    }

    /// <summary>
    /// Checks access to cloud features. The feature's own setting or the general cloud AI setting
    /// must be on. The user must confirm once, and that confirmation is saved. A login dialog
    /// appears when no one is logged in. Returns a completed task; false tells the caller to stop.
    /// </summary>
    private Task<bool> EnsureCloudReadyAsync(CloudFeature feature)
    {
        var allowed = feature switch
        {
            CloudFeature.Translate => _settings.AllowCloudTranslate,
            CloudFeature.XiaoDo => _settings.AllowCloudXiaoDo,
            _ => _settings.AllowCloudOcr,
        };

        if (!allowed && !_settings.AllowCloudAi)
        {
            var featureName = feature switch
            {
                CloudFeature.Translate => "允许 AI 翻译",
                CloudFeature.XiaoDo => "允许小Do看图问答",
                _ => "使用云端 AI 识别",
            };
            WindowFrontHelper.ShowMessage(this, $"请先在设置中开启「{featureName}」。", "DoShot",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return Task.FromResult(false);
        }

        if (!_settings.CloudFirstUseAck)
        {
            var r = WindowFrontHelper.ShowMessage(this, "将把当前选区图像发送至 PelroVel AI 服务做文字识别 / 翻译 / 小Do问答。\n" +
                "仅上传本次选区，不会默认同步全部历史。\n\n是否继续？", "DoShot 云端授权",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return Task.FromResult(false);
            _settings.CloudFirstUseAck = true;
            SettingsStore.Save(_settings);
        }

        if (!CloudServices.Auth.IsLoggedIn)
        {
            var login = new LoginWindow();
            WindowFrontHelper.ShowDialog(this, login);
            if (!CloudServices.Auth.IsLoggedIn)
                return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    private enum CloudFeature { Ocr, Translate, XiaoDo }

    /// <summary>
    /// Encodes the image for upload. Up to 2560 px per side and 4 MP it stays PNG. Larger images
    /// are scaled by the smaller of the side and area factors and encoded as JPEG at quality 88, or
    /// PNG if no JPEG encoder exists. A 3000×2000 image is 6 MP, with factors 0.853 and 0.816, so
    /// it becomes 2449×1633.
    /// </summary>
    private static byte[] ToPngBytes(Bitmap bmp)
    {
        var area = (long)bmp.Width * bmp.Height;
        var needsDownscale = bmp.Width > 2560 || bmp.Height > 2560 || area > 4_000_000;

        using var ms = new MemoryStream();
        if (!needsDownscale)
        {
            // 接近原抓图尺寸时保持无损 PNG 二进制
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }

        var scale = Math.Min(2560.0 / Math.Max(bmp.Width, bmp.Height),
            Math.Sqrt(4_000_000.0 / area));
        var w = Math.Max(1, (int)Math.Round(bmp.Width * scale));
        var h = Math.Max(1, (int)Math.Round(bmp.Height * scale));

        using var small = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(small))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(bmp, 0, 0, w, h);
        }

        // JPEG 体积小很多
        var enc = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
            .FirstOrDefault(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        if (enc is null)
        {
            small.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }

        using var ep = new System.Drawing.Imaging.EncoderParameters(1);
        ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(
            System.Drawing.Imaging.Encoder.Quality, 88L);
        small.Save(ms, enc, ep);
        return ms.ToArray();
    }

    /// <summary>
    /// Shows a tray balloon through the application object when it is of type App; every exception
    /// is swallowed, so a failing toast never interrupts the calling flow.
    /// </summary>
    private static void NativeToast(string message)
    {
        try
        {
            if (System.Windows.Application.Current is App app)
                app.ShowTrayTip(message, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
        }
        catch
        {
        }
    }
}
