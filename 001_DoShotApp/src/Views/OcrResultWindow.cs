/*
 * Displays text recognised from one image selection and lets the user edit, copy, translate it or
 * re-run recognition in the cloud. ShowResult builds the window, fills it through SetResult and
 * shows it. SetResult later replaces the text and blocks when RetryInCloudAsync succeeds. Both
 * cloud actions first pass EnsureCloudReady, which reloads settings, checks the relevant switch,
 * asks once for upload consent and offers login. Translation itself is left to the caller's
 * callback, and the image bytes serve both the preview and the cloud retry.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DoShot.App.Services;
using DoShot.App.Services.Cloud;
using DoShot.Core.Settings;
using static DoShot.App.Views.CardWindowKit;

namespace DoShot.App.Views;

/// <summary>
/// 文字识别结果：选区预览、可编辑全文、分段复制、复制全部、翻译（交给回调），本地识别时可改用云端识别。
/// </summary>
public sealed class OcrResultWindow : Window
{
    /// <summary>
    /// Used for the preview and re-sent unchanged by the cloud retry, declared there as image/png.
    /// </summary>
    private readonly byte[] _imageBytes;
    /// <summary>
    /// Supplied by the caller. This window only gates the call and reports its exceptions.
    /// </summary>
    private readonly Func<Task> _translate;
    private readonly TextBlock _status;
    private readonly TextBox _text;
    private readonly StackPanel _blocks;
    private readonly Button _retryBtn;

    /// <summary>
    /// Private, so ShowResult is the only way in and SetResult always runs before the window is
    /// shown.
    /// </summary>
    private OcrResultWindow(byte[] imageBytes, Func<Task> translate, string statusNote, bool offerCloudRetry)
    {
        _imageBytes = imageBytes;
        _translate = translate;
        Width = 820;
        Height = 560;
        MinWidth = 520;
        MinHeight = 360;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        // The card's subtitle doubles as the status line for copy results and the cloud notice.
        var root = Card(this, "文字识别", out _status);
        _status.Text = statusNote;
        _text = Field("", readOnly: false);

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        _retryBtn = Btn("用云端识别");
        _retryBtn.Visibility = offerCloudRetry ? Visibility.Visible : Visibility.Collapsed;
        _retryBtn.Click += async (_, _) => await RetryInCloudAsync();
        var translateBtn = Btn("翻译");
        translateBtn.Click += async (_, _) => await TranslateAsync();
        var copyAll = Btn("复制全部", primary: true);
        // Copies the current contents of the text box, so the user's edits are included.
        copyAll.Click += (_, _) => _status.Text = Copy(_text.Text) ? "已复制全部文字" : "剪贴板被占用，请重试";
        footer.Children.Add(_retryBtn);
        footer.Children.Add(translateBtn);
        footer.Children.Add(copyAll);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // Left: the selection preview over the blocks; right: the editable full text.
        var grid = new Grid();
        // The 2:3 star columns mean, for example, 780 px of content width gives 312 px to the
        // preview side and 468 px to the text.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        root.Children.Add(grid);

        var left = new Grid { Margin = new Thickness(0, 0, 12, 0) };
        // The two star rows split the leftover height equally between preview and block list; the
        // label row between them sizes to its text.
        left.RowDefinitions.Add(new RowDefinition());
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition());
        var preview = new Border
        {
            Background = RowBg,
            BorderBrush = RowLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6),
            Child = new Image { Source = LoadImage(imageBytes), Stretch = Stretch.Uniform }
        };
        left.Children.Add(preview);
        var blocksLabel = Text("分段", 12, Muted, bold: true);
        blocksLabel.Margin = new Thickness(0, 10, 0, 6);
        Grid.SetRow(blocksLabel, 1);
        left.Children.Add(blocksLabel);
        _blocks = new StackPanel();
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _blocks };
        Grid.SetRow(scroll, 2);
        left.Children.Add(scroll);
        grid.Children.Add(left);

        Grid.SetColumn(_text, 1);
        grid.Children.Add(_text);
    }

    /// <summary>
    /// Shows the recognised text of one selection. <paramref name="translate"/> opens the
    /// translation of the original text; <paramref name="offerCloudRetry"/> adds 「用云端识别」.
    /// </summary>
    public static void ShowResult(byte[] imageBytes, string fullText, IReadOnlyList<string> blocks,
        Window? owner, Func<Task> translate, string statusNote, bool offerCloudRetry)
    {
        var w = new OcrResultWindow(imageBytes, translate, statusNote, offerCloudRetry);
        w.SetResult(fullText, blocks);
        WindowFrontHelper.Show(owner, w);
    }

    private void SetResult(string fullText, IReadOnlyList<string> blocks)
    {
        _text.Text = fullText;
        // Cleared first, so a cloud retry replaces the blocks rather than appending to them.
        _blocks.Children.Clear();
        foreach (var block in blocks)
        {
            var row = new DockPanel();
            var copy = Btn("复制");
            copy.Padding = new Thickness(10, 4, 10, 4);
            copy.VerticalAlignment = VerticalAlignment.Top;
            // Each copy button captures its own block's text.
            copy.Click += (_, _) => _status.Text = Copy(block) ? "已复制该段" : "剪贴板被占用，请重试";
            DockPanel.SetDock(copy, Dock.Right);
            row.Children.Add(copy);
            row.Children.Add(Text(block, 12, TitleInk));
            _blocks.Children.Add(new Border
            {
                Background = RowBg,
                BorderBrush = RowLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 8, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Child = row
            });
        }
    }

    private async Task TranslateAsync()
    {
        // Gated on the translate switch. When the gate fails, nothing is sent and the callback
        // does not run.
        if (!EnsureCloudReady(translate: true)) return;
        try
        {
            // Exceptions from the callback are shown as a warning message and do not escape the
            // click handler.
            await _translate();
        }
        catch (Exception ex)
        {
            WindowFrontHelper.ShowMessage(this, ErrorText(ex), "DoShot 翻译", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task RetryInCloudAsync()
    {
        if (!EnsureCloudReady(translate: false)) return;
        // Disabled while running so the button cannot start a second upload. The finally block
        // re-enables it, even after success, when the button is already hidden.
        _retryBtn.IsEnabled = false;
        try
        {
            // Runs recognition behind the AI progress window, using the OCR status messages.
            var ocr = await AiProcessingWindow.RunAsync("文字识别", "OCR", AiProcessingWindow.OcrStatusMessages,
                () => CloudServices.Ai.RecognizeAsync(_imageBytes, "image/png"));
            // With no text, the earlier result and the retry button stay as they were.
            if (!ocr.HasText)
            {
                WindowFrontHelper.ShowMessage(this, "云端未识别到文字。", "DoShot", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The cloud text goes through the same layout pipeline as the overlay's cloud path.
            using var ms = new MemoryStream(_imageBytes);
            using var bmp = new System.Drawing.Bitmap(ms);
            var regions = await OcrLayoutService.BuildRegionsAsync(bmp, ocr);
            var fullText = OcrLayoutService.BuildReadableText(ocr, regions);
            // Blocks are built from the same regions and full text, so the block list and the text
            // box agree.
            SetResult(fullText, OcrLayoutService.BuildReadableBlocks(ocr, regions, fullText));
            _status.Text = "本次为云端识别，仅上传当前选区";
            // Hidden once the cloud result is shown.
            _retryBtn.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            WindowFrontHelper.ShowMessage(this, ErrorText(ex), "DoShot OCR", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _retryBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// The overlay's cloud gate, on fresh settings: the feature or global AI setting, the
    /// one-time upload consent, then login.
    /// </summary>
    private bool EnsureCloudReady(bool translate)
    {
        // Loaded fresh on each click, so a switch turned on in settings while this window is open
        // takes effect.
        var settings = SettingsStore.Load();
        // Either the feature switch or AllowCloudAi is enough. For example, AllowCloudOcr false
        // with AllowCloudAi true passes.
        if (!(translate ? settings.AllowCloudTranslate : settings.AllowCloudOcr) && !settings.AllowCloudAi)
        {
            WindowFrontHelper.ShowMessage(this, $"请先在设置中开启「{(translate ? "允许 AI 翻译" : "使用云端 AI 识别")}」。",
                "DoShot", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // Consent is asked only until Yes is saved. No aborts and saves nothing.
        if (!settings.CloudFirstUseAck)
        {
            var r = WindowFrontHelper.ShowMessage(this, "将把当前选区图像发送至 PelroVel AI 服务做文字识别 / 翻译 / 小Do问答。\n" +
                "仅上传本次选区，不会默认同步全部历史。\n\n是否继续？", "DoShot 云端授权",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return false;
            settings.CloudFirstUseAck = true;
            SettingsStore.Save(settings);
        }

        // Offers login modally. The result comes from the auth state, not the dialog result, so
        // closing the dialog without logging in returns false.
        if (!CloudServices.Auth.IsLoggedIn)
            WindowFrontHelper.ShowDialog(this, new LoginWindow());
        return CloudServices.Auth.IsLoggedIn;
    }
}
