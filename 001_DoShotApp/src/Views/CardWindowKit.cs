using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DoShot.App.Services.Cloud;

namespace DoShot.App.Views;

/// <summary>
/// Light-card chrome, text, flat buttons and small helpers shared by the windows written in the
/// light house style (login, AI progress, OCR result, translation, 小Do chat, history, settings, notes).
/// </summary>
internal static class CardWindowKit
{
    public static readonly FontFamily Font = new("Segoe UI, Microsoft YaHei UI");
    public static readonly Brush TitleInk = Rgb(26, 29, 33);
    public static readonly Brush Muted = Rgb(107, 115, 124);
    public static readonly Brush Accent = Rgb(39, 217, 208);
    public static readonly Brush AccentInk = Rgb(5, 59, 56);
    public static readonly Brush RowBg = Rgb(247, 248, 250);
    public static readonly Brush RowLine = Rgb(227, 230, 234);
    public static readonly Brush Danger = Rgb(226, 75, 75);

    public static SolidColorBrush Rgb(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

    /// <summary>
    /// Sets the borderless topmost chrome, puts a white card with a title row (and a ✕ when
    /// closable) as Content, and drags the window from anywhere but buttons, inputs and Borders tagged "row".
    /// Returns the card's panel; <paramref name="subtitle"/> is the line under the title.
    /// </summary>
    public static DockPanel Card(Window w, string title, out TextBlock subtitle, bool closable = true)
    {
        w.Title = title;
        w.WindowStyle = WindowStyle.None;
        w.AllowsTransparency = true;
        w.Background = Brushes.Transparent;
        w.Topmost = true;
        w.ShowInTaskbar = false;
        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new DockPanel { Margin = new Thickness(16, 12, 16, 14) };
        w.Content = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            BorderBrush = Rgb(230, 233, 238),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(8),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 22,
                ShadowDepth = 0,
                Opacity = 0.18
            },
            Child = root
        };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        if (closable)
        {
            var close = Btn("✕");
            close.Click += (_, _) => w.Close();
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
        }
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(Text(title, 16, TitleInk, bold: true));
        subtitle = Text("", 11, Muted);
        subtitle.Margin = new Thickness(0, 2, 0, 0);
        titles.Children.Add(subtitle);
        header.Children.Add(titles);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        w.MouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject o &&
                (FindAncestor<ButtonBase>(o) is not null || FindAncestor<TextBoxBase>(o) is not null ||
                 FindAncestor<PasswordBox>(o) is not null || FindAncestor<Border>(o) is { Tag: "row" }))
            {
                return;
            }

            try
            {
                w.DragMove();
            }
            catch
            {
                // ignore
            }
        };
        return root;
    }

    public static TextBlock Text(string text, double size, Brush fg, bool bold = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = fg,
        FontFamily = Font,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Flat button: teal with dark ink when primary, light grey otherwise; <paramref name="fg"/> replaces
    /// the ink. A single character (✕ or a Segoe MDL2 glyph) gives a 28 px square button.
    /// </summary>
    public static Button Btn(string text, bool primary = false, Brush? fg = null)
    {
        var single = text.Length == 1;
        var b = new Button
        {
            Content = text,
            Background = primary ? Accent : Rgb(244, 246, 248),
            Foreground = fg ?? (primary ? AccentInk : TitleInk),
            BorderThickness = new Thickness(0),
            Padding = single ? new Thickness(0) : new Thickness(14, 7, 14, 7),
            Width = single ? 28 : double.NaN,
            Height = single ? 28 : double.NaN,
            Margin = new Thickness(8, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontFamily = text[0] >= '\uE000' && text[0] <= '\uF8FF' ? new FontFamily("Segoe MDL2 Assets") : Font,
            FontSize = 13
        };
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        b.Template = template;
        return b;
    }

    /// <summary>Multi-line text field in the row colours; read-only fields stay selectable.</summary>
    public static TextBox Field(string text, bool readOnly) => new()
    {
        Text = text,
        IsReadOnly = readOnly,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Background = RowBg,
        BorderBrush = RowLine,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(8, 6, 8, 6),
        FontFamily = Font,
        FontSize = 13,
        Foreground = TitleInk
    };

    /// <summary>API errors read as message plus code, as the overlay shows them.</summary>
    public static string ErrorText(Exception ex) =>
        ex is DoShotApiException api ? api.Message + "\n（" + api.Code + "）" : ex.Message;

    /// <summary>Decodes PNG or JPEG bytes fully, keeping no stream open.</summary>
    public static BitmapImage LoadImage(byte[] bytes)
    {
        var img = new BitmapImage();
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(bytes);
        img.EndInit();
        img.Freeze();
        return img;
    }

    /// <summary>False when the clipboard is held by another program.</summary>
    public static bool Copy(string text)
    {
        try
        {
            Clipboard.SetText(text ?? "");
            return true;
        }
        catch
        {
            return false;
        }
    }
}
