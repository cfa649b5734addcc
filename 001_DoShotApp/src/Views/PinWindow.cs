/*
 * Shows a bitmap in a borderless, always-on-top, transparent window that the user can drag, zoom,
 * fade, copy and close, and the bitmap is disposed when the window closes. The constructor puts an
 * Image inside a Border and wires the mouse, wheel, keyboard and context-menu handlers. Every zoom
 * path goes through SetScale and every fade through SetOpacity, which keep the last clamped values
 * in fields so repeated steps build on them. Focus changes swap the border between a thin outline
 * and a thicker, lighter one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DoShot.App.Services;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingImage = System.Drawing.Image;

namespace DoShot.App.Views;

/// <summary>
/// 桌面贴图窗口：置顶、可缩放、可透明度调整、置顶后统一青绿色高亮边框。
/// </summary>
public class PinWindow : Window
{
    /// <summary>
    /// The window keeps this bitmap for clipboard copies and disposes it on Closed, so it must not
    /// be used after the window closes.
    /// </summary>
    private readonly DrawingBitmap _image;
    private readonly Image _imgControl;
    private readonly Border _border;
    private readonly int _baseW;
    private readonly int _baseH;
    private double _scale = 1.0;
    private double _opacity = 1.0;

    public PinWindow(DrawingBitmap image)
    {
        _image = image;
        // The base size is the image size clamped per axis. A 1920x1080 capture gets a 900x700
        // base, and a 40x40 one gets 80x80. Uniform stretch letterboxes the image inside that box,
        // and scaling multiplies the base, not the image.
        _baseW = Math.Clamp(image.Width, 80, 900);
        _baseH = Math.Clamp(image.Height, 80, 700);

        Title = "DoShot Pin";
        WindowStyle = WindowStyle.None;
        // WPF only allows transparency on a window whose WindowStyle is None, which is why that is
        // set just above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Focusable = true;
        ShowActivated = true;
        Width = _baseW;
        Height = _baseH;

        _imgControl = new Image
        {
            Source = ToSource(image),
            Stretch = System.Windows.Media.Stretch.Uniform
        };

        // 青绿色边框（主色 #27D9D0）==== 统一应用
        _border = new Border
        {
            BorderBrush = new SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#27D9D0")),
            BorderThickness = new Thickness(1.5),
            Child = _imgControl,
            Opacity = _opacity
        };

        Content = _border;

        // 焦点明暗反馈
        GotFocus += (_, _) => UpdateFocusBorder(true);
        LostFocus += (_, _) => UpdateFocusBorder(false);

        // 左键按下时即抢焦点（不等 MouseDown 冒泡），Esc 关闭会立即生效
        PreviewMouseLeftButtonDown += (_, _) => Focus();

        // 左键单击不关闭，左键拖动窗口；关闭靠双击 / Esc
        MouseLeftButtonDown += (_, e) =>
        {
            // The first click of a double click still reaches DragMove. That call returns when the
            // button is released, so the second click arrives here with ClickCount 2.
            if (e.ClickCount >= 2)
            {
                Close();
                e.Handled = true;
                return;
            }
            DragMove();
        };
        MouseWheel += OnWheel;
        KeyDown += OnKeyDown;

        var menu = new ContextMenu();
        menu.Items.Add(Menu("复制", () => _ = CopyAsync()));
        menu.Items.Add(Menu("放大", () => SetScale(_scale + 0.1)));
        menu.Items.Add(Menu("缩小", () => SetScale(_scale - 0.1)));
        menu.Items.Add(Menu("1:1", () => SetScale(1.0)));
        menu.Items.Add(Menu("透明度 80%", () => SetOpacity(0.8)));
        menu.Items.Add(Menu("透明度 100%", () => SetOpacity(1.0)));
        menu.Items.Add(Menu("关闭", Close));
        _border.ContextMenu = menu;

        Closed += (_, _) => _image.Dispose();
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel event moves the scale by one 0.1 step, whatever the size of Delta.
        SetScale(_scale + (e.Delta > 0 ? 0.1 : -0.1));
        e.Handled = true;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.OemPlus || e.Key == Key.Add)
            SetScale(_scale + 0.1);
        if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
            SetScale(_scale - 0.1);
        if (e.Key == Key.D0)
            SetScale(1.0);
    }

    private void UpdateFocusBorder(bool focused)
    {
        // Focused uses a 2.5 border in a lighter colour, and unfocused restores the constructor's
        // 1.5 border and base colour.
        _border.BorderThickness = focused ? new Thickness(2.5) : new Thickness(1.5);
        _border.BorderBrush = new SolidColorBrush(
            focused
                ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#5AF0E8")
                : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#27D9D0"));
    }

    private void SetScale(double scale)
    {
        // With a 900x700 base, the 0.25 to 8.0 range gives sizes from 225x175 to 7200x5600. The 80
        // floor only matters for small bases: an 80x80 base at 0.25 would be 20, so it is raised
        // to 80.
        _scale = Math.Clamp(scale, 0.25, 8.0);
        Width = Math.Max(80, _baseW * _scale);
        Height = Math.Max(80, _baseH * _scale);
    }

    private void SetOpacity(double opacity)
    {
        _opacity = Math.Clamp(opacity, 0.1, 1.0);
        // Opacity is set on the border, so the outline and the image fade together.
        _border.Opacity = _opacity;
    }

    private static MenuItem Menu(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    private static BitmapSource ToSource(DrawingBitmap bitmap) =>
        BitmapSourceHelper.ToDisplayBitmapSource(bitmap, 4000000);

    private async Task CopyAsync()
    {
        try
        {
            // Failures are logged rather than rethrown, because the menu discards the returned
            // task and nothing else would observe the exception.
            await ClipboardCopy.CopyImageAsync(_image);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "PinWindow copy");
        }
    }
}
