/*
 * A chat window about one screenshot. Each question goes through WithLoginAsync to the cloud AI
 * service, with the earlier turns as history. Only a question that gets an answer is added to
 * _turns and shown as a pair of bubbles. Saving sends all turns and keeps the note id that comes
 * back, so later saves pass that id for the same note. SetBusy disables both buttons while any
 * request runs, so sending and saving never overlap. Failures end up in the status line instead of
 * escaping the click handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DoShot.App.Services;
using DoShot.App.Services.Cloud;
using static DoShot.App.Views.CardWindowKit;

namespace DoShot.App.Views;

/// <summary>
/// 问小Do：围绕一张截图多轮问答；「写入笔记」把对话写成一条 PelroVel 笔记，之后再写只更新同一条。
/// </summary>
public sealed class XiaoDoChatWindow : Window
{
    /// <summary>
    /// The image bytes exactly as given; they are sent with every question and shown in the
    /// preview.
    /// </summary>
    private readonly byte[] _png;
    /// <summary>
    /// Answered turns in order, user then assistant; a question whose call fails is never added
    /// here.
    /// </summary>
    private readonly List<ChatTurn> _turns = new();
    /// <summary>
    /// Null until the first successful save; after that it holds the id the service returned and is
    /// passed on each later save.
    /// </summary>
    private string? _noteId;
    private readonly StackPanel _messages;
    private readonly ScrollViewer _scroll;
    private readonly TextBox _input;
    private readonly TextBlock _status;
    private readonly Button _sendBtn;
    private readonly Button _noteBtn;

    private XiaoDoChatWindow(byte[] png)
    {
        _png = png;
        Width = 460;
        Height = 640;
        MinWidth = 360;
        MinHeight = 420;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        // Card returns the content panel and hands out the status line that SetBusy later
        // rewrites.
        var root = Card(this, "问小Do", out _status);
        _status.Text = "就这张截图问点什么吧";

        var preview = new Border
        {
            Background = RowBg,
            BorderBrush = RowLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6),
            Margin = new Thickness(0, 0, 0, 10),
            Child = new Image { Source = LoadImage(png), Stretch = Stretch.Uniform, MaxHeight = 150 }
        };
        DockPanel.SetDock(preview, Dock.Top);
        root.Children.Add(preview);

        var inputRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        _noteBtn = Btn("写入笔记");
        _noteBtn.Click += async (_, _) => await SaveNoteAsync();
        _sendBtn = Btn("发送", primary: true);
        _sendBtn.Click += async (_, _) => await SendAsync();
        // Both are docked right in the order they are added, so _noteBtn sits at the far right
        // with _sendBtn to its left. The input, added last, fills the rest because a new DockPanel
        // fills with its last child.
        DockPanel.SetDock(_noteBtn, Dock.Right);
        DockPanel.SetDock(_sendBtn, Dock.Right);
        inputRow.Children.Add(_noteBtn);
        inputRow.Children.Add(_sendBtn);
        _input = Field("", readOnly: false);
        _input.MaxHeight = 120;
        // Enter sends; Shift+Enter starts a new line.
        _input.PreviewKeyDown += async (_, e) =>
        {
            // The Shift test uses HasFlag, so Ctrl+Shift+Enter also falls through as a newline,
            // while Ctrl+Enter sends.
            if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
            // The key is marked handled before the await, so the Enter never reaches the TextBox
            // as a line break.
            e.Handled = true;
            await SendAsync();
        };
        inputRow.Children.Add(_input);
        DockPanel.SetDock(inputRow, Dock.Bottom);
        root.Children.Add(inputRow);

        _messages = new StackPanel();
        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _messages };
        root.Children.Add(_scroll);
        Loaded += (_, _) => _input.Focus();
    }

    /// <summary>Opens a chat about <paramref name="png"/> (PNG or JPEG bytes); the caller has passed the cloud gate.</summary>
    public static void ShowForImage(byte[] png, Window? owner = null)
    {
        WindowFrontHelper.Show(owner, new XiaoDoChatWindow(png));
    }

    private async Task SendAsync()
    {
        var q = _input.Text.Trim();
        // The keyboard path skips the disabled button, so the IsEnabled check is what makes Enter
        // do nothing while a send or save is running.
        if (q.Length == 0 || !_sendBtn.IsEnabled) return;
        SetBusy(true, "小Do 正在看图思考…");
        try
        {
            // The earlier turns go as history; the new question is sent on its own.
            var r = await WithLoginAsync(() => CloudServices.Ai.AskAboutImageAsync(_png, q, _turns));
            // History and bubbles change only after a reply arrives, so on failure the question
            // stays in the input box and can be resent as is.
            _turns.Add(new ChatTurn("user", q));
            _turns.Add(new ChatTurn("assistant", r.Answer));
            AddBubble(q, user: true);
            AddBubble(r.Answer, user: false);
            _input.Clear();
            SetBusy(false, "");
        }
        catch (Exception ex)
        {
            SetBusy(false, ErrorText(ex));
        }
    }

    private async Task SaveNoteAsync()
    {
        SetBusy(true, "正在写入笔记…");
        try
        {
            // This is read before the call, so only the save that first gets an id reports 已写入. If
            // the call throws, the assignment is skipped and _noteId keeps its old value.
            var created = _noteId is null;
            _noteId = await WithLoginAsync(() => CloudServices.Ai.UpsertXiaoDoNoteAsync(_noteId, _turns));
            SetBusy(false, created ? "已写入笔记" : "已更新笔记");
        }
        catch (Exception ex)
        {
            SetBusy(false, ErrorText(ex));
        }
    }

    /// <summary>On an auth error the service has already dropped the session: log in again and retry once.</summary>
    private async Task<T> WithLoginAsync<T>(Func<Task<T>> call)
    {
        // The call is passed as a factory so it can be made a second time. Only one retry happens,
        // and any error from it, including another auth error, goes to the caller's catch.
        try
        {
            return await call();
        }
        catch (DoShotApiException ex) when (ex.IsAuthError)
        {
            // The modal login blocks here. If the user is still logged out when it closes, the
            // original auth error is rethrown.
            WindowFrontHelper.ShowDialog(this, new LoginWindow());
            if (!CloudServices.Auth.IsLoggedIn) throw;
            return await call();
        }
    }

    private void SetBusy(bool busy, string status)
    {
        // Both buttons switch together, so this window never has a send and a save in flight at
        // once.
        _sendBtn.IsEnabled = _noteBtn.IsEnabled = !busy;
        _status.Text = status;
    }

    private void AddBubble(string text, bool user)
    {
        // Field yields a TextBox; even read-only, its text can still be selected and copied.
        var body = Field(text, readOnly: true);
        body.Background = Brushes.Transparent;
        body.BorderThickness = new Thickness(0);
        body.Padding = new Thickness(0);
        // The bubble never scrolls on its own; the outer _scroll scrolls the whole message list.
        body.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        body.Foreground = user ? AccentInk : TitleInk;
        _messages.Children.Add(new Border
        {
            Background = user ? Accent : RowBg,
            BorderBrush = user ? Accent : RowLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = user ? new Thickness(48, 0, 0, 8) : new Thickness(0, 0, 48, 8),
            HorizontalAlignment = user ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = body
        });
        // This is called once per bubble, so after an exchange the last call follows the answer.
        _scroll.ScrollToEnd();
    }
}
