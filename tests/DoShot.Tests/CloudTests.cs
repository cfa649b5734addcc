/*
 * Runs the cloud client through the static CloudServices against the test server hosted by
 * CloudStubFixture. Each test clears the saved token and calls Initialize again, which is why the
 * class belongs to the one-at-a-time Cloud collection. Logins go through WithRefreshAsync, so the
 * background profile refresh ends before the next step. Failures are checked by
 * DoShotApiException.Code. Two tests use servers of their own: a port with nothing listening, and
 * a bare app that answers success with no data.
 */
using System.Drawing;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using DoShot.App.Services.Cloud;
using DoShot.Core.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace DoShot.Tests;

/// <summary>Cloud client jobs (login, translate, XiaoDo, tasks, OCR) through CloudServices against the PelroVel stand-in.</summary>
[Collection("Cloud")]
public sealed class CloudTests(CloudStubFixture stub)
{
    // A PNG header declaring 200×50: the stand-in only reads the size, and nothing here decodes it.
    private static readonly byte[] Png200x50 =
    {
        0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52,
        0, 0, 0, 200, 0, 0, 0, 50, 8, 6, 0, 0, 0,
    };

    private static readonly ChatTurn[] Turns = { new("user", "图里是什么？"), new("assistant", "一张截图。") };

    /// <summary>
    /// TokenStore is cleared first, so a session saved by an earlier test cannot leave Initialize
    /// logged in.
    /// </summary>
    private void Start(string? baseUrl = null)
    {
        TokenStore.Clear();
        CloudServices.Initialize(new UserSettings { ApiBaseUrl = baseUrl ?? stub.BaseUrl });
    }

    /// <summary>Password login, waiting for the profile refresh it starts in the background.</summary>
    private static Task<AuthSession?> LoginAsync(string user = "alice", string password = "alice123") =>
        WithRefreshAsync(async () => await CloudServices.Auth.LoginWithPasswordAsync(user, password));

    /// <summary>Runs a login and waits for its background profile refresh, so it cannot rewrite auth.json in a later test.</summary>
    private static async Task<AuthSession?> WithRefreshAsync(Func<Task<AuthSession?>> login)
    {
        // Subscribing before the login means no SessionChanged raise is missed. The second raise
        // is taken as the refresh finishing, the first being the login itself. The 10 s WaitAsync
        // makes a missing refresh fail instead of hanging.
        var refreshed = new TaskCompletionSource();
        var changes = 0;
        void OnChanged() { if (++changes == 2) refreshed.TrySetResult(); }
        CloudServices.Auth.SessionChanged += OnChanged;
        var session = await login();
        await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        CloudServices.Auth.SessionChanged -= OnChanged;
        return session;
    }

    [Fact]
    public async Task PasswordLogin_IsKeptAcrossStarts_AndLogoutClearsIt()
    {
        Start();
        // The padded name still logs in. The avatar URL is built on the server's scheme, host and
        // port rather than on the /api/v1 base.
        var session = await LoginAsync(" alice ");
        Assert.Equal("1", session!.UserId);
        Assert.Equal(new Uri(stub.BaseUrl).GetLeftPart(UriPartial.Authority) + "/avatars/alice.png", CloudServices.Auth.Current!.AvatarUrl);

        // A new auth service over the same Api reads the saved session, as a restart would.
        var restarted = new PelroVelAuthService(CloudServices.Api);
        Assert.True(restarted.IsLoggedIn);
        Assert.Equal(session.AccessToken, restarted.Current!.AccessToken);

        await CloudServices.Auth.LogoutAsync();
        Assert.False(CloudServices.Auth.IsLoggedIn);
        // Logout also removes the saved session, so a fresh service starts logged out.
        Assert.False(new PelroVelAuthService(CloudServices.Api).IsLoggedIn);
    }

    [Theory]
    [InlineData("alice", "wrong", "INVALID_CREDENTIALS")]
    [InlineData("  ", "alice123", "INVALID_INPUT")]
    public async Task PasswordLogin_Failures_GiveTheirCodes(string user, string password, string code)
    {
        Start();
        var ex = await Assert.ThrowsAsync<DoShotApiException>(() => CloudServices.Auth.LoginWithPasswordAsync(user, password));
        Assert.Equal(code, ex.Code);
        Assert.False(CloudServices.Auth.IsLoggedIn);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("{\"userId\":\"1\",\"displayName\":\"a\",\"accessToken\":\"t\",\"expiresAt\":\"2001-01-01T00:00:00Z\"}")]
    public void StoredSession_BrokenOrExpired_StartsLoggedOut(string content)
    {
        // Start has cleared the token, then the file is overwritten. Both unreadable JSON and a
        // past expiresAt must give a logged-out service rather than an exception.
        Start();
        Directory.CreateDirectory(Path.GetDirectoryName(TokenStore.AuthPath)!);
        File.WriteAllText(TokenStore.AuthPath, content);
        Assert.False(new PelroVelAuthService(CloudServices.Api).IsLoggedIn);
    }

    [Fact]
    public async Task QrLogin_PendingThenConfirmed_GivesSession()
    {
        Start();
        var (qr, cts) = await CloudServices.Auth.BeginQrLoginAsync();
        using var _ = cts;
        using var phone = new HttpClient();
        var statuses = new List<string>();
        Task? confirm = null;
        // The callback records every status. The ??= posts the phone confirmation only on the
        // first callback, so the sequence must be pending and then confirmed.
        var session = await WithRefreshAsync(() => CloudServices.Auth.PollQrUntilDoneAsync(qr.Ticket, qr.PollIntervalMs, s =>
        {
            statuses.Add(s);
            confirm ??= phone.PostAsJsonAsync(stub.BaseUrl + "/doshot/qr/confirm", new { ticket = qr.Ticket, username = "bob" });
        }, cts.Token));
        // Awaiting the confirm task surfaces any error from that POST.
        await confirm!;
        Assert.Equal(new[] { "pending", "confirmed" }, statuses);
        Assert.Equal("u-2", session!.UserId);
        Assert.True(CloudServices.Auth.IsLoggedIn);
    }

    [Fact]
    public async Task QrLogin_ExpiredTicket_GivesNull()
    {
        Start();
        var (qr, cts) = await CloudServices.Auth.BeginQrLoginAsync();
        using var _ = cts;
        // 4.5 s is past the 4 s QR lifetime the fixture sets, so the first poll finds the ticket
        // expired.
        await Task.Delay(TimeSpan.FromSeconds(4.5));
        Assert.Null(await CloudServices.Auth.PollQrUntilDoneAsync(qr.Ticket, qr.PollIntervalMs, null, cts.Token));
        Assert.False(CloudServices.Auth.IsLoggedIn);
    }

    [Fact]
    public async Task AuthErrorFromProtectedRoute_ClearsSession()
    {
        // Initialize is called without Start so this saved session, whose token the server
        // rejects, is loaded as logged in.
        TokenStore.Save(new AuthSession("1", "alice", "revoked-token", DateTime.UtcNow.AddDays(1)));
        CloudServices.Initialize(new UserSettings { ApiBaseUrl = stub.BaseUrl });
        Assert.True(CloudServices.Auth.IsLoggedIn);

        // An INVALID_TOKEN reply clears the session both in memory and on disk.
        var ex = await Assert.ThrowsAsync<DoShotApiException>(() => CloudServices.Ai.TranslateTextAsync("hello", "zh"));
        Assert.Equal("INVALID_TOKEN", ex.Code);
        Assert.False(CloudServices.Auth.IsLoggedIn);
        Assert.Null(TokenStore.Load());
    }

    [Fact]
    public async Task TranslateText_ReturnsServerTranslation()
    {
        Start();
        await LoginAsync();
        var result = await CloudServices.Ai.TranslateTextAsync("Hello world", "zh");
        // The record comparison checks the source text, the server's translation, the target
        // language and the detected source language at once.
        Assert.Equal(new TranslateResult("Hello world", "[zh] Hello world", "zh", "en"), result);
    }

    [Fact]
    public async Task CloudOcr_SendsImageUnscaled_AndMapsBlocks()
    {
        Start();
        await LoginAsync();
        // The expected box is 10% in from the left and top, 80% wide and 20% high of 200×50. That
        // only holds if the image went up at its own size.
        var ocr = await CloudServices.Ai.RecognizeAsync(Png200x50);
        Assert.True(ocr.HasText);
        Assert.Contains("200", ocr.FullText);
        Assert.Equal(new RectangleF(20, 5, 160, 10), ocr.Blocks.Single().Bounds);
    }

    [Fact]
    public async Task AskAboutImage_RefusesEmptyQuestion_AndAnswersWithHistory()
    {
        Start();
        await LoginAsync();
        // A blank question is refused with INVALID_INPUT.
        var ex = await Assert.ThrowsAsync<DoShotApiException>(() => CloudServices.Ai.AskAboutImageAsync(Png200x50, "  "));
        Assert.Equal("INVALID_INPUT", ex.Code);

        var answer = await CloudServices.Ai.AskAboutImageAsync(Png200x50, "有几行字？", Turns);
        // Turns holds one user turn, so the answer counting this as question 2 shows the history
        // was sent. "200×50" shows the image size reached the server.
        Assert.Contains("第 2 问「有几行字？」", answer.Answer);
        Assert.Contains("200×50", answer.Answer);
    }

    [Fact]
    public async Task XiaoDoNote_CreatesThenUpdatesSameId()
    {
        Start();
        await LoginAsync();
        var id = await CloudServices.Ai.UpsertXiaoDoNoteAsync(null, Turns);
        // Updating with a known id returns that same id. An id the server does not have gives
        // NOT_FOUND.
        Assert.Equal(id, await CloudServices.Ai.UpsertXiaoDoNoteAsync(id, Turns.Append(new("user", "再看看")).ToList()));

        var ex = await Assert.ThrowsAsync<DoShotApiException>(() => CloudServices.Ai.UpsertXiaoDoNoteAsync("999999", Turns));
        Assert.Equal("NOT_FOUND", ex.Code);
    }

    [Fact]
    public async Task AssignedTasks_CompleteIsReadBack()
    {
        Start();
        await LoginAsync();
        // These calls go to Api directly, so the bearer is set up first.
        CloudServices.EnsureApiBearer();
        var tasks = await CloudServices.Api.ListAssignedTasksAsync(100);
        // ResolvedId keeps the server's order and forms, numeric and prefixed alike.
        Assert.Equal(new[] { "101", "t-102", "103" }, tasks.Select(t => t.ResolvedId));

        await CloudServices.Api.CompleteTaskAsync("101");
        var after = await CloudServices.Api.ListAssignedTasksAsync(100);
        // Completing 101 moves it to reviewing, while t-102 keeps its own status.
        Assert.Equal("reviewing", after.Single(t => t.ResolvedId == "101").Status);
        Assert.Equal("doing", after.Single(t => t.ResolvedId == "t-102").Status);
    }

    [Fact]
    public async Task NoServer_GivesNetwork()
    {
        // Binding to port 0 gets a free port, and stopping at once leaves nothing listening there,
        // so the request cannot connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Start($"http://127.0.0.1:{port}/api/v1");
        var ex = await Assert.ThrowsAsync<DoShotApiException>(() => CloudServices.Api.QrCreateAsync());
        Assert.Equal("NETWORK", ex.Code);
    }

    [Fact]
    public async Task ReplyWithoutData_GivesBadResponse()
    {
        await using var bare = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning" });
        // Every path answers success without a data field, which the client reports as
        // BAD_RESPONSE.
        bare.MapFallback(() => Results.Text("{\"success\":true}", "application/json"));
        await bare.StartAsync();
        Start(bare.Urls.First() + "/api/v1");
        var ex = await Assert.ThrowsAsync<DoShotApiException>(() => CloudServices.Api.QrCreateAsync());
        Assert.Equal("BAD_RESPONSE", ex.Code);
    }
}
