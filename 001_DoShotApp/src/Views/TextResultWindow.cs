using System.Windows;
using System.Windows.Controls;
using DoShot.App.Services;
using DoShot.App.Services.Cloud;
using static DoShot.App.Views.CardWindowKit;

namespace DoShot.App.Views;

/// <summary>
/// AI 翻译结果：原文与译文并列，各自可复制。Ownerless and topmost; errors show in place of the
/// translation.
/// </summary>
public sealed class TextResultWindow : Window
{
    private readonly TextBlock _subtitle;
    private readonly TextBox _translation;

    private TextResultWindow(string source)
    {
        Width = 560;
        Height = 460;
        MinWidth = 360;
        MinHeight = 300;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        var root = Card(this, "AI 翻译", out _subtitle);
        _subtitle.Text = "正在翻译…";

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(grid);

        _translation = Field("", readOnly: true);
        AddSection(grid, 0, "原文", Field(source, readOnly: true));
        AddSection(grid, 2, "译文", _translation);
    }

    private void AddSection(Grid grid, int row, string label, TextBox box)
    {
        var head = new DockPanel { Margin = new Thickness(0, row == 0 ? 0 : 10, 0, 6) };
        var copy = Btn("复制" + label);
        copy.Padding = new Thickness(10, 4, 10, 4);
        copy.Click += (_, _) => _subtitle.Text = Copy(box.Text) ? $"已复制{label}" : "剪贴板被占用，请重试";
        DockPanel.SetDock(copy, Dock.Right);
        head.Children.Add(copy);
        head.Children.Add(Text(label, 12, Muted, bold: true));
        Grid.SetRow(head, row);
        Grid.SetRow(box, row + 1);
        grid.Children.Add(head);
        grid.Children.Add(box);
    }

    /// <summary>
    /// Opens the window with <paramref name="text"/> as the source, then fills in the cloud
    /// translation into <paramref name="targetLanguage"/>. Never throws for API errors.
    /// </summary>
    public static async Task ShowTranslateFromTextAsync(string text, string targetLanguage)
    {
        var w = new TextResultWindow(text);
        WindowFrontHelper.Show(null, w);
        try
        {
            var tr = await CloudServices.Ai.TranslateTextAsync(text, targetLanguage);
            w._translation.Text = tr.TranslatedText;
            w._subtitle.Text = $"{tr.SourceLanguage} → {tr.TargetLanguage}";
        }
        catch (Exception ex)
        {
            AppLog.Warn("Translate text: " + ex.Message);
            w._translation.Foreground = Danger;
            w._translation.Text = ErrorText(ex);
            w._subtitle.Text = "翻译失败";
        }
    }
}
