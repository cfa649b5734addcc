/*
 * Builds a colour picker from a saturation/value square layered over a pure-hue rectangle and a
 * horizontal hue bar. The current colour is kept as HSV fields, and SelectedColor is derived from
 * them. Pressing or dragging on either area sets hue, saturation or value from the pointer
 * position. Each change goes through ApplySelected, which refreshes the square's base colour, the
 * preview swatch, the hex label and both thumb positions. BeginEdit records a starting colour and
 * loads it through SetColor; the cancel button restores that colour and raises Cancelled, while
 * the confirm button raises ColorConfirmed with SelectedColor. Both buttons and BeginEdit release
 * mouse capture first, so any drag in progress stops.
 */
using DrawColor = System.Drawing.Color;
using UiColor = System.Windows.Media.Color;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DoShot.App.Views;

public sealed class ColorPickerPanel : Border
{
    private readonly Grid _svHost;
    private readonly Canvas _svCanvas;
    private readonly Rectangle _svBase;
    private readonly Rectangle _svWhite;
    private readonly Rectangle _svBlack;
    private readonly Canvas _hueThumbLayer;
    private readonly Grid _hueTrack;
    private readonly Border _preview;
    private readonly TextBlock _hexText;
    private readonly Ellipse _svThumb;
    private readonly Ellipse _hueThumb;
    /// <summary>
    /// These flags are set while a press that began on the square (or, for _dragHue, on the hue
    /// track) is still held. They are cleared on button-up, on lost capture and by the release
    /// helpers.
    /// </summary>
    private bool _dragSv;
    private bool _dragHue;

    public DrawColor SelectedColor { get; private set; } = DrawColor.FromArgb(255, 39, 217, 208);

    public event Action<DrawColor>? ColorConfirmed;
    public event Action? Cancelled;

    /// <summary>
    /// The current colour as HSV: hue in degrees from 0 to 360, saturation and value from 0 to 1.
    /// ApplySelected reads these fields to place the thumbs, so they must be updated before it is
    /// called.
    /// </summary>
    private double _hue = 174;
    private double _sat = 0.85;
    private double _val = 0.85;
    /// <summary>
    /// The colour passed to the latest BeginEdit; the cancel button restores it.
    /// </summary>
    private DrawColor _initialColor = DrawColor.FromArgb(255, 39, 217, 208);

    public ColorPickerPanel()
    {
        Background = new SolidColorBrush(UiColor.FromRgb(34, 38, 44));
        BorderBrush = new SolidColorBrush(UiColor.FromRgb(68, 72, 78));
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(12);
        Width = 248;

        var panel = new StackPanel();
        Child = panel;

        var title = new TextBlock
        {
            Text = "标注颜色",
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        };
        panel.Children.Add(title);

        _svHost = new Grid
        {
            Width = 200,
            Height = 160,
            Margin = new Thickness(0, 0, 0, 10)
        };

        _svBase = new Rectangle { RadiusX = 6, RadiusY = 6 };
        _svWhite = new Rectangle { RadiusX = 6, RadiusY = 6, IsHitTestVisible = false };
        // Angle 0 runs the gradient left to right, so white fades out towards the right edge; over
        // the pure-hue base this makes saturation rise from left to right.
        _svWhite.Fill = new LinearGradientBrush(Colors.White, Colors.Transparent, 0);
        _svBlack = new Rectangle { RadiusX = 6, RadiusY = 6, IsHitTestVisible = false };
        // The top-to-bottom fade into black darkens the lower rows, matching UpdateSvFromPoint,
        // where value falls from 1 at the top to 0 at the bottom.
        _svBlack.Fill = new LinearGradientBrush(Colors.Transparent, Colors.Black, new Point(0.5, 0), new Point(0.5, 1));

        _svHost.Children.Add(_svBase);
        _svHost.Children.Add(_svWhite);
        _svHost.Children.Add(_svBlack);

        // A transparent rather than null background makes the whole canvas hit-testable, so a
        // press anywhere on the square reaches these handlers while the overlay rectangles and the
        // thumb ignore the mouse.
        _svCanvas = new Canvas { Width = 200, Height = 160, Background = Brushes.Transparent };
        _svThumb = new Ellipse
        {
            Width = 14, Height = 14,
            Stroke = Brushes.White, StrokeThickness = 2,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };
        _svCanvas.Children.Add(_svThumb);
        _svHost.Children.Add(_svCanvas);

        _svCanvas.MouseLeftButtonDown += SvCanvas_OnDown;
        _svCanvas.MouseMove += SvCanvas_OnMove;
        _svCanvas.MouseLeftButtonUp += SvCanvas_OnUp;
        // If capture is taken away without a button-up, the canvas stops reacting to moves.
        _svCanvas.LostMouseCapture += delegate { _dragSv = false; };

        // This tunnelling handler on the whole panel ends a square drag on any left-button release
        // routed through it, before the canvas's own handler runs.
        PreviewMouseLeftButtonUp += delegate { ReleaseSvCapture(); };

        panel.Children.Add(_svHost);

        _hueTrack = new Grid
        {
            Width = 200,
            Height = 28,
            Margin = new Thickness(0, 0, 0, 10),
            Background = new SolidColorBrush(UiColor.FromArgb(1, 255, 255, 255)),
            Cursor = Cursors.Hand
        };
        var hueBar = new Border
        {
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(8),
            Background = BuildHueBrush(),
            IsHitTestVisible = false
        };
        _hueTrack.Children.Add(hueBar);

        _hueThumbLayer = new Canvas
        {
            Height = 28,
            IsHitTestVisible = false
        };
        _hueThumb = new Ellipse
        {
            Width = 14, Height = 14,
            Stroke = Brushes.White, StrokeThickness = 2,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };
        _hueThumbLayer.Children.Add(_hueThumb);
        _hueTrack.Children.Add(_hueThumbLayer);

        // Each handler marks its tunnelling event handled, which also stops the matching bubbling
        // event.
        _hueTrack.PreviewMouseLeftButtonDown += HueTrack_OnDown;
        _hueTrack.PreviewMouseMove += HueTrack_OnMove;
        _hueTrack.PreviewMouseLeftButtonUp += HueTrack_OnUp;
        _hueTrack.LostMouseCapture += delegate { _dragHue = false; };
        panel.Children.Add(_hueTrack);

        var previewRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        _preview = new Border
        {
            Width = 36, Height = 36,
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(UiColor.FromRgb(85, 85, 85)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 10, 0)
        };
        _hexText = new TextBlock
        {
            Foreground = new SolidColorBrush(UiColor.FromRgb(154, 163, 173)),
            FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center
        };
        previewRow.Children.Add(_preview);
        previewRow.Children.Add(_hexText);
        panel.Children.Add(previewRow);

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancelButton = new Button
        {
            Content = "取消",
            Width = 72,
            Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush(UiColor.FromRgb(17, 20, 23)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(UiColor.FromRgb(68, 72, 78)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand
        };
        cancelButton.Click += delegate
        {
            ReleaseSvCapture();
            ReleaseHueCapture();
            // This restores the colour given to BeginEdit, HSV fields included, without raising
            // ColorConfirmed.
            SetColor(_initialColor);
            Cancelled?.Invoke();
        };
        var okButton = new Button
        {
            Content = "确定",
            Width = 72,
            Height = 32,
            Background = new SolidColorBrush(UiColor.FromRgb(39, 217, 208)),
            Foreground = new SolidColorBrush(UiColor.FromRgb(5, 59, 56)),
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand
        };
        okButton.Click += delegate
        {
            ReleaseSvCapture();
            ReleaseHueCapture();
            ColorConfirmed?.Invoke(SelectedColor);
        };
        buttonRow.Children.Add(cancelButton);
        buttonRow.Children.Add(okButton);
        panel.Children.Add(buttonRow);

        // Once the panel is loaded, this redraws with the current state, when the canvas may have
        // a real size for placing the thumbs.
        Loaded += delegate
        {
            ApplySelected(SelectedColor, notify: false);
        };
    }

    /// <summary>
    /// Any drag ends first so stale pointer moves cannot overwrite the new colour; the colour is
    /// then stored for cancel and shown.
    /// </summary>
    public void BeginEdit(DrawColor color)
    {
        ReleaseInteractionCapture();
        _initialColor = color;
        SetColor(color);
    }

    public void ReleaseInteractionCapture()
    {
        ReleaseSvCapture();
        ReleaseHueCapture();
    }

    /// <summary>
    /// The colour is converted to HSV and back, so SelectedColor always gets alpha 255 whatever the
    /// argument's alpha. A grey or black input sets hue to 0, which moves the hue thumb to the left
    /// end.
    /// </summary>
    public void SetColor(DrawColor color)
    {
        RgbToHsv(color.R, color.G, color.B, out _hue, out _sat, out _val);
        ApplySelected(HsvToRgb(_hue, _sat, _val));
    }

    private void SvCanvas_OnDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the press handled stops it bubbling to parents. Capturing the mouse keeps moves
        // arriving when the pointer leaves the square, and UpdateSvFromPoint clamps those outside
        // positions to the edges.
        e.Handled = true;
        _dragSv = true;
        _svCanvas.CaptureMouse();
        UpdateSvFromPoint(e.GetPosition(_svCanvas));
    }

    private void SvCanvas_OnMove(object sender, MouseEventArgs e)
    {
        // Moves are ignored unless a press began on the square.
        if (!_dragSv) return;
        UpdateSvFromPoint(e.GetPosition(_svCanvas));
    }

    private void SvCanvas_OnUp(object sender, MouseButtonEventArgs e)
    {
        _dragSv = false;
        ReleaseSvCapture();
        e.Handled = true;
    }

    private void ReleaseSvCapture()
    {
        _dragSv = false;
        if (_svCanvas.IsMouseCaptured)
            _svCanvas.ReleaseMouseCapture();
    }

    private void ReleaseHueCapture()
    {
        _dragHue = false;
        if (_hueTrack.IsMouseCaptured)
            _hueTrack.ReleaseMouseCapture();
    }

    private void HueTrack_OnDown(object sender, MouseButtonEventArgs e)
    {
        _dragHue = true;
        _hueTrack.CaptureMouse();
        UpdateHueFromPoint(e.GetPosition(_hueTrack));
        e.Handled = true;
    }

    private void HueTrack_OnMove(object sender, MouseEventArgs e)
    {
        // Hue keeps updating while a drag is active or whenever the left button is down over the
        // track, so a press that began elsewhere and slides onto the bar also changes the hue.
        if (!_dragHue && e.LeftButton != MouseButtonState.Pressed)
            return;
        UpdateHueFromPoint(e.GetPosition(_hueTrack));
        e.Handled = true;
    }

    private void HueTrack_OnUp(object sender, MouseButtonEventArgs e)
    {
        ReleaseHueCapture();
        e.Handled = true;
    }

    private void UpdateSvFromPoint(Point p)
    {
        // The pointer position maps linearly: on a 200×160 canvas, x = 150 gives saturation 0.75,
        // and y = 40 gives value 1 − 40/160 = 0.75. Points outside the canvas clamp to 0 or 1.
        _sat = Math.Clamp(p.X / _svCanvas.ActualWidth, 0, 1);
        _val = Math.Clamp(1 - (p.Y / _svCanvas.ActualHeight), 0, 1);
        ApplySelected(HsvToRgb(_hue, _sat, _val));
    }

    private void UpdateHueFromPoint(Point p)
    {
        // This uses the track's fixed 200 px width: x = 100 gives 0.5 × 360 = 180 degrees, and x
        // below 0 or above 200 clamps to 0 or 360.
        _hue = Math.Clamp(p.X / 200.0, 0, 1) * 360;
        ApplySelected(HsvToRgb(_hue, _sat, _val));
    }

    /// <summary>
    /// Every visible part is recomputed from color and the HSV fields, so callers set those fields
    /// first.
    /// </summary>
    private void ApplySelected(DrawColor color, bool notify = false)
    {
        SelectedColor = color;
        var media = UiColor.FromArgb(color.A, color.R, color.G, color.B);
        // The square's base is always the pure hue at full saturation and value; the white and
        // black overlays supply the rest.
        _svBase.Fill = new SolidColorBrush(HsvToWpf(_hue, 1, 1));
        _preview.Background = new SolidColorBrush(media);
        // The hex label shows RGB only, without alpha.
        _hexText.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";

        // Before layout the actual size is 0, so the fixed design size is used instead.
        var svWidth = _svCanvas.ActualWidth > 0 ? _svCanvas.ActualWidth : 200;
        var svHeight = _svCanvas.ActualHeight > 0 ? _svCanvas.ActualHeight : 160;
        // Subtracting 7, half the 14 px thumb, centres the thumb on the point. For example,
        // saturation 0.75 on a 200 px width puts its left edge at 143, and the clamp keeps the
        // centre within the square.
        Canvas.SetLeft(_svThumb, Math.Clamp(_sat * svWidth - 7, -7, svWidth - 7));
        Canvas.SetTop(_svThumb, Math.Clamp((1 - _val) * svHeight - 7, -7, svHeight - 7));

        // The hue thumb is centred the same way on the fixed 200 px track: hue 180 gives 93, and
        // 193 is 200 − 7. A top of 7 centres the 14 px thumb in the 28 px track.
        Canvas.SetLeft(_hueThumb, Math.Clamp((_hue / 360.0) * 200 - 7, -7, 193));
        Canvas.SetTop(_hueThumb, 7);

        if (notify) ColorConfirmed?.Invoke(color);
    }

    /// <summary>
    /// The brush has seven stops at 0, 60, …, 360 degrees, evenly spaced along the bar. HsvToRgb
    /// wraps 360 to 0, so both ends are red.
    /// </summary>
    private static LinearGradientBrush BuildHueBrush()
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5)
        };
        for (var i = 0; i <= 6; i++)
        {
            var hue = i / 6.0 * 360;
            brush.GradientStops.Add(new GradientStop(HsvToWpf(hue, 1, 1), i / 6.0));
        }

        return brush;
    }

    private static UiColor HsvToWpf(double h, double s, double v)
    {
        var c = HsvToRgb(h, s, v);
        return UiColor.FromArgb(c.A, c.R, c.G, c.B);
    }

    private static DrawColor HsvToRgb(double h, double s, double v)
    {
        // C#'s % keeps the sign, so a negative hue needs 360 added; for example, −30 becomes 330.
        h %= 360;
        if (h < 0) h += 360;
        // Chroma c, the middle component x and the offset m are computed per 60-degree sector. For
        // example, h = 174 and s = v = 0.85 give c = 0.7225, x = 0.65025 and m = 0.1275, which in
        // the 120–180 branch yields RGB (33, 217, 198).
        var c = v * s;
        var x = c * (1 - Math.Abs((h / 60.0 % 2) - 1));
        var m = v - c;
        double rp, gp, bp;
        if (h < 60) { rp = c; gp = x; bp = 0; }
        else if (h < 120) { rp = x; gp = c; bp = 0; }
        else if (h < 180) { rp = 0; gp = c; bp = x; }
        else if (h < 240) { rp = 0; gp = x; bp = c; }
        else if (h < 300) { rp = x; gp = 0; bp = c; }
        else { rp = c; gp = 0; bp = x; }
        // Alpha is always 255.
        return DrawColor.FromArgb(
            255,
            (byte)Math.Round((rp + m) * 255),
            (byte)Math.Round((gp + m) * 255),
            (byte)Math.Round((bp + m) * 255));
    }

    private static void RgbToHsv(byte r, byte g, byte b, out double h, out double s, out double v)
    {
        var rp = r / 255.0;
        var gp = g / 255.0;
        var bp = b / 255.0;
        var max = Math.Max(rp, Math.Max(gp, bp));
        var min = Math.Min(rp, Math.Min(gp, bp));
        var delta = max - min;
        v = max;
        // Black (max 0) gets saturation 0 instead of dividing by zero.
        s = max <= 0 ? 0 : delta / max;
        // Greys have no defined hue, so 0 is used.
        if (delta <= 0)
        {
            h = 0;
            return;
        }

        // The hue formula depends on which channel is largest. For (39, 217, 208), green is the
        // max and delta = 178/255, so h = 60 × (169/178 + 2) ≈ 177, s = 178/217 ≈ 0.82 and v ≈
        // 0.85.
        if (max == rp)
        {
            // When red is the max and blue is above green, this result is negative. For example,
            // (255, 0, 128) gives about −30, which the check below shifts to about 330.
            h = 60 * (((gp - bp) / delta) % 6);
        }
        else if (max == gp)
        {
            h = 60 * (((bp - rp) / delta) + 2);
        }
        else
        {
            h = 60 * (((rp - gp) / delta) + 4);
        }

        if (h < 0) h += 360;
    }
}
