using Microsoft.AspNetCore.Builder;
using PelroVelServer;
using Xunit;

namespace DoShot.Tests;

/// <summary>
/// Hosts the PelroVel stand-in in-process on 127.0.0.1 with a port picked at start; QR tickets
/// expire after 4 s so the expiry path can be reached.
/// </summary>
public sealed class CloudStubFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = StubServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--QrTtlSeconds", "4", "--Logging:LogLevel:Default", "Warning" });
        await _app.StartAsync();
        BaseUrl = _app.Urls.First() + "/api/v1";
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}

/// <summary>CloudServices is static: every test that uses it runs in this one collection, one at a time.</summary>
[CollectionDefinition("Cloud")]
public sealed class CloudCollection : ICollectionFixture<CloudStubFixture>
{
}
