/*
 * Shows a floating recording panel with a pulsing dot, a "REC" label, an elapsed-time counter and
 * a stop button. When a recording region is given, the panel is placed next to that region. The
 * constructor builds the whole visual tree in code and starts a 100 ms dispatcher timer that
 * rewrites the counter and gives it a short scale pop. Placement waits for Loaded, because it
 * needs the panel's measured size. Clicking stop only invokes the supplied callback, and OnClosed
 * stops the timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace DoShot.App.Views;

public sealed class RecordingControlWindow : Window
{
    private readonly TextBlock _timerText;
    private readonly ScaleTransform _timerScale;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Invoked when the stop button is clicked; that click handler does not close this window.
    /// </summary>
    private readonly Action _onStop;
    /// <summary>
    /// Recording region in physical pixels. When it is null, or narrower or shorter than 2 pixels,
    /// the panel goes to the bottom-right corner of SystemParameters.WorkArea instead.
    /// </summary>
    private readonly System.Drawing.Rectangle? _regionPhysical;
    /// <summary>
    /// Set in the constructor, so the counter measures wall-clock time from construction, not from
    /// when the window is shown.
    /// </summary>
    private DateTime _started;

    public RecordingControlWindow(Action onStop, string stopHotkey, System.Drawing.Rectangle? regionPhysical = null)
    {
        _onStop = onStop;
        _regionPhysical = regionPhysical;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowActivated = false;

        _timerScale = new ScaleTransform(1, 1);
        _timerText = new TextBlock
        {
            Text = "00:00.0",
            Foreground = Brushes.White,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            FontFamily = new System.Windows.Media.FontFamily("Consolas, JetBrains Mono, Courier New"),
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = _timerScale,
            RenderTransformOrigin = new Point(0.5, 0.5),
        };

        var statusText = new TextBlock
        {
            Text = "REC",
            Foreground = new SolidColorBrush(Color.FromRgb(255, 90, 90)),
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };

        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = new SolidColorBrush(Color.FromRgb(255, 69, 69)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        StartDotPulse(dot);

        var timerBlock = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        timerBlock.Children.Add(dot);
        timerBlock.Children.Add(statusText);
        timerBlock.Children.Add(_timerText);

        var stopBtn = CreateStopButton(stopHotkey);
        // Marking the event handled keeps the click from bubbling to parent elements.
        stopBtn.MouseLeftButtonUp += (_, e) => { _onStop(); e.Handled = true; };

        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column takes up the spare width when the 240-unit MinWidth exceeds the content,
        // which pushes the stop button to the right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(timerBlock, 0);
        Grid.SetColumn(stopBtn, 2);
        grid.Children.Add(timerBlock);
        grid.Children.Add(stopBtn);

        var innerBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(242, 34, 38, 44)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 10, 10),
            Child = grid,
            MinWidth = 240,
        };

        var accentBar = new Border
        {
            Height = 3,
            CornerRadius = new CornerRadius(10, 10, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(255, 69, 69)),
            VerticalAlignment = VerticalAlignment.Top,
        };

        var root = new Grid();
        root.Children.Add(innerBorder);
        // Added after innerBorder, so the accent bar is drawn over its top edge. Its top corner
        // radius of 10 matches the border's corners.
        root.Children.Add(accentBar);

        root.Effect = new DropShadowEffect
        {
            Color = System.Windows.Media.Colors.Black,
            BlurRadius = 20,
            ShadowDepth = 4,
            Opacity = 0.35,
            Direction = 270,
        };

        Content = root;

        _started = DateTime.Now;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += UpdateElapsed;
        _timer.Start();

        Loaded += (_, _) => PlaceNearRecordingRegion();
    }

    private void PlaceNearRecordingRegion()
    {
        // Forces a layout pass so ActualWidth and ActualHeight reflect SizeToContent. If they are
        // still near zero, DesiredSize is used, and after that the fixed fallback of 260 by 56.
        UpdateLayout();
        var width = ActualWidth > 1 ? ActualWidth : DesiredSize.Width;
        var height = ActualHeight > 1 ? ActualHeight : DesiredSize.Height;
        if (width < 1) width = 260;
        if (height < 1) height = 56;

        if (_regionPhysical is not { } rect || rect.Width < 2 || rect.Height < 2)
        {
            Left = SystemParameters.WorkArea.Right - width - 16;
            Top = SystemParameters.WorkArea.Bottom - height - 16;
            return;
        }

        // This window's DPI scale converts both the region and the monitor work area, so all later
        // comparisons use WPF units.
        var dpi = VisualTreeHelper.GetDpi(this);
        var scaleX = dpi.DpiScaleX;
        var scaleY = dpi.DpiScaleY;

        var regionLeft = rect.X / scaleX;
        var regionTop = rect.Y / scaleY;
        var regionWidth = rect.Width / scaleX;
        var regionHeight = rect.Height / scaleY;

        // Screen.FromRectangle picks the monitor that holds most of the region, and WorkingArea
        // excludes the taskbar.
        var screenArea = System.Windows.Forms.Screen.FromRectangle(rect).WorkingArea;
        var screenLeft = screenArea.Left / scaleX;
        var screenTop = screenArea.Top / scaleY;
        var screenRight = screenArea.Right / scaleX;
        var screenBottom = screenArea.Bottom / scaleY;

        const double margin = 12;
        const double edgeMargin = 8;
        // A region whose left or right edge comes within 96 units of that side of the screen
        // counts as near that edge.
        const double minPanelMargin = 96;

        // 默认放在选区下方；下方放不下则放到选区上方；竖屏或上下都挤时放到侧边。
        var hasRoomBelow = regionTop + regionHeight + margin + height <= screenBottom - edgeMargin;
        var hasRoomAbove = regionTop - margin - height >= screenTop + edgeMargin;
        var isNearRightEdge = regionLeft + regionWidth > screenRight - minPanelMargin;
        var isNearLeftEdge = regionLeft < screenLeft + minPanelMargin;
        var isPortrait = regionHeight >= regionWidth;

        // Side placement is considered for tall regions, or when neither below nor above has room.
        // It is only used when the region is also near an edge, because the side the panel goes to
        // is chosen from that edge.
        var useSideSpace = isPortrait || (!hasRoomBelow && !hasRoomAbove);
        if (useSideSpace && (isNearRightEdge || isNearLeftEdge))
        {
            // 靠近右边就放左侧，靠近左边就放右侧；两侧都挤时仍放左侧，但会被夹紧到屏幕内。
            var placeOnLeft = isNearRightEdge || !isNearLeftEdge;
            Left = placeOnLeft
                ? regionLeft - width - margin
                : regionLeft + regionWidth + margin;

            // 尽量与选区垂直居中；上下挤时由后面的夹紧逻辑兜底。
            var verticalCenter = regionTop + Math.Max(0, (regionHeight - height) / 2);
            Top = verticalCenter;
        }
        else if (hasRoomBelow)
        {
            Left = regionLeft;
            Top = regionTop + regionHeight + margin;
        }
        else if (hasRoomAbove)
        {
            Left = regionLeft;
            Top = regionTop - height - margin;
        }
        else
        {
            // With no room above or below, the panel is still placed below the region, and the
            // clamp that follows pulls it back onto the screen.
            Left = regionLeft;
            Top = regionTop + regionHeight + margin;
        }

        // 夹紧到屏幕工作区内。
        Left = Math.Clamp(Left, screenLeft + edgeMargin, Math.Max(screenLeft + edgeMargin, screenRight - width - edgeMargin));
        Top = Math.Clamp(Top, screenTop + edgeMargin, Math.Max(screenTop + edgeMargin, screenBottom - height - edgeMargin));
    }

    private static Border CreateStopButton(string stopHotkey)
    {
        var content = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
        };

        var stopLabel = new TextBlock
        {
            Text = "停止",
            Foreground = Brushes.White,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        content.Children.Add(stopLabel);

        // The hotkey badge is added only when the hotkey text is not blank.
        if (!string.IsNullOrWhiteSpace(stopHotkey))
        {
            var hotkeyBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 2, 5, 2),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = stopHotkey,
                    Foreground = new SolidColorBrush(Color.FromRgb(215, 221, 227)),
                    FontSize = 10,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas, Segoe UI"),
                },
            };
            content.Children.Add(hotkeyBadge);
        }

        var btn = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 7, 12, 7),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            Child = content,
        };

        // Hover swaps in a lighter red and leaving restores the original colour; each swap creates
        // a new brush.
        btn.MouseEnter += (_, _) => btn.Background = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        btn.MouseLeave += (_, _) => btn.Background = new SolidColorBrush(Color.FromRgb(220, 38, 38));

        return btn;
    }

    private static void StartDotPulse(Ellipse dot)
    {
        // Fades opacity from 1 to 0.35 over 700 ms and back again, repeating forever, which gives
        // a 1.4 s cycle.
        var dotPulse = new DoubleAnimation(1.0, 0.35, TimeSpan.FromMilliseconds(700))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
        };
        dot.BeginAnimation(OpacityProperty, dotPulse);
    }

    private void UpdateElapsed(object? sender, EventArgs e)
    {
        var elapsed = DateTime.Now - _started;
        // Yields the tenths-of-a-second digit. For example, 12 345 ms gives 123 and 123 % 10 = 3.
        var centiSeconds = (int)(elapsed.TotalMilliseconds / 100) % 10;
        // From one hour up, whole hours lead the text, because the Minutes component wraps at 60.
        // For example, 3725.4 s shows as "01:02:05.4", while 125.4 s shows as "02:05.4".
        _timerText.Text = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}.{centiSeconds}"
            : $"{elapsed.Minutes:00}:{elapsed.Seconds:00}.{centiSeconds}";

        // Each tick starts a 120 ms pop, from 1.12 scale back to 1.0 about the text's centre.
        // Ticks come every 100 ms, so each new BeginAnimation replaces the previous pop before it
        // ends.
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(120),
        };
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1.12, System.Windows.Media.Animation.KeyTime.FromPercent(0), new QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, System.Windows.Media.Animation.KeyTime.FromPercent(1), new QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }));
        _timerScale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        _timerScale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timer so it no longer updates the text once the window is closed.
        _timer.Stop();
        base.OnClosed(e);
    }
}
