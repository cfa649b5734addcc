/*
 * Signs the user in to the cloud service in a modal card that offers a password mode and a QR
 * mode. The password mode calls CloudServices.Auth.LoginWithPasswordAsync. The QR mode fetches a
 * code, renders its DeepLink as a PNG and polls under a CancellationTokenSource kept in _qrCts.
 * _qrCts marks the one live QR attempt: StopQr cancels and clears it, and StartQrAsync compares it
 * with its own source after each await before touching the UI. Finish sets DialogResult unless the
 * window has already closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DoShot.App.Services.Cloud;
using QRCoder;
using static DoShot.App.Views.CardWindowKit;

namespace DoShot.App.Views;

/// <summary>
/// PelroVel 登录：账号密码，或扫描 QrCreateData.DeepLink 的二维码（轮询至确认、过期或关闭，可刷新）。
/// Shown with ShowDialog; it sets DialogResult = true once logged in, closing without login cancels.
/// </summary>
public sealed class LoginWindow : Window
{
    private readonly TextBox _account;
    private readonly PasswordBox _password;
    private readonly TextBlock _error;
    private readonly Button _loginBtn;
    private readonly StackPanel _passwordPanel;
    private readonly StackPanel _qrPanel;
    private readonly Image _qrImage;
    private readonly TextBlock _qrStatus;
    private readonly Button _refreshBtn;
    private readonly Button _pwdTab;
    private readonly Button _qrTab;
    /// <summary>
    /// Owned by the live QR attempt and null when no code is being polled. Only StartQrAsync sets
    /// it and only StopQr clears it.
    /// </summary>
    private CancellationTokenSource? _qrCts;
    /// <summary>
    /// Set on Closed, so late async results neither set DialogResult nor show status text.
    /// </summary>
    private bool _closed;

    public LoginWindow()
    {
        Width = 360;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        var root = Card(this, "登录 PelroVel", out var sub);
        sub.Text = "登录后可使用云端识别、翻译与小Do";

        // The -8 left margin cancels the 8 px left margin that Btn gives each button, so the first
        // tab lines up with the card edge.
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-8, 0, 0, 12) };
        _pwdTab = Btn("账号密码");
        _qrTab = Btn("扫码登录");
        tabs.Children.Add(_pwdTab);
        tabs.Children.Add(_qrTab);
        DockPanel.SetDock(tabs, Dock.Top);
        root.Children.Add(tabs);

        var body = new StackPanel();
        root.Children.Add(body);

        _passwordPanel = new StackPanel();
        _passwordPanel.Children.Add(Text("账号", 11, Muted));
        _account = new TextBox { Margin = new Thickness(0, 4, 0, 10) };
        _passwordPanel.Children.Add(_account);
        _passwordPanel.Children.Add(Text("密码", 11, Muted));
        _password = new PasswordBox { Margin = new Thickness(0, 4, 0, 10) };
        foreach (var c in new Control[] { _account, _password })
        {
            c.Padding = new Thickness(8, 6, 8, 6);
            c.FontFamily = Font;
            c.FontSize = 13;
            c.Background = RowBg;
            c.BorderBrush = RowLine;
        }
        // Enter logs in just like the button does. The IsEnabled check in LoginWithPasswordAsync
        // stops a second request while one is running.
        _password.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) await LoginWithPasswordAsync();
        };
        _passwordPanel.Children.Add(_password);
        _loginBtn = Btn("登录", primary: true);
        _loginBtn.Margin = new Thickness(0, 4, 0, 0);
        _loginBtn.Click += async (_, _) => await LoginWithPasswordAsync();
        _passwordPanel.Children.Add(_loginBtn);
        _error = Text("", 12, Danger);
        _error.Margin = new Thickness(0, 10, 0, 0);
        _passwordPanel.Children.Add(_error);
        body.Children.Add(_passwordPanel);

        _qrPanel = new StackPanel();
        _qrImage = new Image { Width = 200, Height = 200, Margin = new Thickness(0, 0, 0, 10) };
        // Nearest-neighbour scaling keeps the QR modules sharp-edged when the PNG is scaled to 200
        // px.
        RenderOptions.SetBitmapScalingMode(_qrImage, BitmapScalingMode.NearestNeighbor);
        _qrPanel.Children.Add(_qrImage);
        _qrStatus = Text("", 12, Muted);
        _qrStatus.TextAlignment = TextAlignment.Center;
        _qrPanel.Children.Add(_qrStatus);
        _refreshBtn = Btn("刷新二维码", primary: true);
        _refreshBtn.Margin = new Thickness(0, 10, 0, 0);
        _refreshBtn.HorizontalAlignment = HorizontalAlignment.Center;
        _refreshBtn.Click += async (_, _) => await StartQrAsync();
        _qrPanel.Children.Add(_refreshBtn);
        body.Children.Add(_qrPanel);

        _pwdTab.Click += (_, _) => ShowMode(qr: false);
        _qrTab.Click += async (_, _) =>
        {
            ShowMode(qr: true);
            // A running poll keeps its code; a fresh one is fetched only when none is live.
            if (_qrCts is null) await StartQrAsync();
        };
        // Starts in password mode without fetching a code; a QR code is requested only when the QR
        // tab is opened.
        ShowMode(qr: false);
        Loaded += (_, _) => _account.Focus();
        // Cancels a running poll so that it does not outlive the window.
        Closed += (_, _) =>
        {
            _closed = true;
            StopQr();
        };
    }

    private void ShowMode(bool qr)
    {
        _passwordPanel.Visibility = qr ? Visibility.Collapsed : Visibility.Visible;
        _qrPanel.Visibility = qr ? Visibility.Visible : Visibility.Collapsed;
        _pwdTab.Background = qr ? Rgb(244, 246, 248) : Rgb(223, 248, 246);
        _qrTab.Background = qr ? Rgb(223, 248, 246) : Rgb(244, 246, 248);
    }

    private async Task LoginWithPasswordAsync()
    {
        // _loginBtn.IsEnabled doubles as the in-flight flag, so Enter and the button cannot start
        // overlapping logins.
        if (!_loginBtn.IsEnabled) return;
        _loginBtn.IsEnabled = false;
        _error.Text = "";
        try
        {
            await CloudServices.Auth.LoginWithPasswordAsync(_account.Text, _password.Password);
            Finish();
        }
        catch (Exception ex)
        {
            // API errors show message plus code. The finally block re-enables the button in every
            // case.
            _error.Text = ErrorText(ex);
        }
        finally
        {
            _loginBtn.IsEnabled = true;
        }
    }

    private async Task StartQrAsync()
    {
        // Cancels any previous attempt first. Its poll then ends in OperationCanceledException,
        // which is swallowed below.
        StopQr();
        _qrImage.Source = null;
        _refreshBtn.Visibility = Visibility.Collapsed;
        _qrStatus.Text = "正在获取二维码…";
        CancellationTokenSource? cts = null;
        try
        {
            var (qr, owned) = await CloudServices.Auth.BeginQrLoginAsync();
            if (_closed || _qrCts is not null)
            {
                // The window closed or another refresh started while this code was fetched.
                owned.Dispose();
                return;
            }
            _qrCts = cts = owned;
            // Uses error correction level M and 8 pixels per module.
            _qrImage.Source = LoadImage(PngByteQRCodeHelper.GetQRCode(qr.DeepLink, QRCodeGenerator.ECCLevel.M, 8));
            _qrStatus.Text = string.IsNullOrWhiteSpace(qr.TargetClient) ? "请使用手机 App 扫码登录" : $"请使用 {qr.TargetClient} 扫码登录";
            // The status callback writes only while this attempt is still current, so a replaced
            // poll cannot overwrite the new code's text.
            var session = await CloudServices.Auth.PollQrUntilDoneAsync(qr.Ticket, qr.PollIntervalMs,
                s => { if (_qrCts == cts) _qrStatus.Text = QrStatusText(s); }, cts.Token);
            // Replaced or stopped while polling, so the UI is left to whichever attempt owns it
            // now.
            if (_qrCts != cts) return;
            if (session is not null)
            {
                Finish();
                return;
            }
            // A null session means polling ended without a login; the code is released below and
            // refresh is offered.
            _qrStatus.Text = "二维码已过期或已取消，请刷新";
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Errors of a code that was already replaced or closed are dropped.
            if (_closed || _qrCts != cts) return;
            _qrStatus.Text = ErrorText(ex);
        }
        // Reached after expiry or an error: releases this attempt's source and shows the refresh
        // button.
        StopQr();
        _refreshBtn.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Matching ignores case. Any other status, including unknown ones, reads as waiting.
    /// </summary>
    private static string QrStatusText(string status) => status.ToLowerInvariant() switch
    {
        "scanned" => "已扫码，请在手机上确认登录",
        "confirmed" => "登录成功",
        _ => "等待扫码…"
    };

    /// <summary>
    /// The field is cleared before cancelling, so callbacks and continuations that compare _qrCts
    /// with their own source already see it as replaced.
    /// </summary>
    private void StopQr()
    {
        var cts = _qrCts;
        _qrCts = null;
        if (cts is null) return;
        cts.Cancel();
        cts.Dispose();
    }

    private void Finish()
    {
        // Setting DialogResult closes the ShowDialog window; it is skipped once Closed has run.
        if (!_closed) DialogResult = true;
    }
}
