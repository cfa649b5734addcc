using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static DoShot.App.Views.CardWindowKit;

namespace DoShot.App.Views;

/// <summary>
/// Small topmost progress card shown while one OCR / translate job runs; it cycles status
/// messages, closes when the job ends and hands back its result or its exception unchanged.
/// </summary>
public sealed class AiProcessingWindow : Window
{
    public static IReadOnlyList<string> LocalOcrStatusMessages { get; } =
        new[] { "正在本地识别文字…", "正在分析文字位置…", "正在整理段落…" };

    public static IReadOnlyList<string> OcrStatusMessages { get; } =
        new[] { "正在上传当前选区…", "小Do 正在识别文字…", "正在整理识别结果…", "马上就好…" };

    public static IReadOnlyList<string> TranslateStatusMessages { get; } =
        new[] { "正在上传当前选区…", "小Do 正在识别文字…", "正在翻译…", "正在排版译文…" };

    private AiProcessingWindow(string title, string subtitle, IReadOnlyList<string> messages)
    {
        Width = 320;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        var root = Card(this, title, out var sub, closable: false);
        sub.Text = subtitle;

        var status = Text(messages.Count > 0 ? messages[0] : "", 13, TitleInk);
        DockPanel.SetDock(status, Dock.Top);
        root.Children.Add(status);
        root.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Height = 4,
            Margin = new Thickness(0, 12, 0, 2),
            Foreground = Accent,
            Background = RowBg,
            BorderThickness = new Thickness(0)
        });

        // Messages advance every 1.6 s and wrap around until the job ends.
        var index = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };
        timer.Tick += (_, _) =>
        {
            if (messages.Count > 0) status.Text = messages[index = (index + 1) % messages.Count];
        };
        Loaded += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    /// <summary>
    /// Runs <paramref name="work"/> exactly once; the card is closed before this returns or
    /// throws, so callers may show a message box right away. The card cannot cancel the job.
    /// </summary>
    public static async Task<T> RunAsync<T>(string title, string subtitle,
        IReadOnlyList<string> statusMessages, Func<Task<T>> work)
    {
        var card = new AiProcessingWindow(title, subtitle, statusMessages);
        card.Show();
        try
        {
            return await work();
        }
        finally
        {
            card.Close();
        }
    }
}
