/*
 * The server client's fail-over, the access pass (which a test never makes grant access) and the
 * upload of usage events, each against answers made in the test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ClanPatch.Launcher.Services;
using ClanPatch.Shared;

namespace ClanPatch.Tests;

public class NetworkTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private static Pass BlockedPass()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return new Pass("acc", "dev", Pass.Blocked, "закрыто", "none", now, now + 3600, []);
    }

    [Fact]
    public async Task ServerClientMovesPastDeadBasesAndKeepsTheOneThatAnswered()
    {
        var hosts = new List<string>();
        var server = new ServerClient(["http://a", "http://b/", "http://c"], new Answer(req =>
        {
            hosts.Add(req.RequestUri!.Host);
            return req.RequestUri.Host switch
            {
                "a" => throw new HttpRequestException("refused"),
                "b" => new HttpResponseMessage(HttpStatusCode.BadGateway),
                _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(req.RequestUri.AbsolutePath) },
            };
        }));

        using (var resp = await server.SendAsync(HttpMethod.Get, "/ping", null, null, Timeout))
            Assert.Equal(HttpStatusCode.OK, resp!.StatusCode);
        using (await server.SendAsync(HttpMethod.Get, "/ping", null, null, Timeout)) { }
        Assert.Equal(["a", "b", "c", "c"], hosts);

        var file = Path.Combine(TestSetup.TempDir(), "u.zip");
        Assert.True(await server.DownloadAsync("/files/u.zip", file, Timeout));
        Assert.Equal("c", hosts[^1]);
        Assert.Equal("/files/u.zip", File.ReadAllText(file));
    }

    [Fact]
    public async Task FirstStartRegistersStoresTheTokenAndCachesTheBlockedPassAsClosed()
    {
        TestSetup.ClearData();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var paths = new List<string>();
        var server = new ServerClient(["http://s"], new Answer(req =>
        {
            paths.Add(req.RequestUri!.AbsolutePath);
            return paths.Count == 1 ? Answer.Json(new RegisterResponse("acc", "dev", "tok-1")) : Answer.Json(Signing.Seal(key, BlockedPass()));
        }));
        using var pass = new PassService(server, key.ExportSubjectPublicKeyInfoPem());

        await pass.StartAsync();

        Assert.Equal(["/api/v1/device/register", "/api/v1/session"], paths);
        Assert.Equal("tok-1", DeviceIdentity.LoadToken());
        Assert.Equal(PassState.Closed, pass.State);
        Assert.False(pass.HasAccess);
        var cached = JsonSerializer.Deserialize<SignedEnvelope>(File.ReadAllText(AppPaths.PassFile), Signing.Json)!;
        Assert.Equal(Pass.Blocked, Signing.Open<Pass>(key.ExportSubjectPublicKeyInfoPem(), cached)!.Access);
    }

    [Fact]
    public async Task ARefusedTokenIsClearedAndTheDeviceRegistersAgain()
    {
        TestSetup.ClearData();
        await DeviceIdentity.SaveTokenAsync("stale");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var server = new ServerClient(["http://s"], new Answer(req =>
            req.RequestUri!.AbsolutePath == "/api/v1/device/register" ? Answer.Json(new RegisterResponse("acc", "dev", "fresh"))
            : req.Headers.Authorization?.ToString() == "Bearer fresh" ? Answer.Json(Signing.Seal(key, BlockedPass()))
            : new HttpResponseMessage(HttpStatusCode.Unauthorized)));
        using var pass = new PassService(server, key.ExportSubjectPublicKeyInfoPem());

        await pass.StartAsync();

        Assert.Equal("fresh", DeviceIdentity.LoadToken());
        Assert.Equal(Pass.Blocked, pass.Current?.Access);
        Assert.Equal(PassState.Closed, pass.State);
    }

    [Fact]
    public async Task APassSignedByAnotherKeyOrNoServerAtAllLeavesThePassClosed()
    {
        TestSetup.ClearData();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = new ServerClient(["http://s"], new Answer(req =>
            req.RequestUri!.AbsolutePath == "/api/v1/device/register" ? Answer.Json(new RegisterResponse("acc", "dev", "tok"))
            : Answer.Json(Signing.Seal(forger, BlockedPass() with { Access = Pass.Allowed }))));
        var none = new ServerClient(["http://s"], new Answer(_ => throw new HttpRequestException("refused")));

        foreach (var server in new[] { forged, none })
        {
            using var pass = new PassService(server, key.ExportSubjectPublicKeyInfoPem());
            await pass.StartAsync();
            Assert.Equal(PassState.Closed, pass.State);
            Assert.Null(pass.Current);
        }
    }

    [Fact]
    public async Task FlushSendsQueuedEventsOldestFirstAndDropsThemOnlyAfterASuccess()
    {
        TestSetup.ClearData();
        await DeviceIdentity.SaveTokenAsync("tok");
        var queue = new EventQueue();
        queue.Add("first", null);
        queue.Add("second", new() { ["k"] = "v" });
        bool up = false;
        var sent = new List<(string? Bearer, EventBatch Batch)>();
        var server = new ServerClient(["http://s"], new Answer(req =>
        {
            if (!up) return new HttpResponseMessage(HttpStatusCode.BadRequest);
            sent.Add((req.Headers.Authorization?.ToString(), req.Content!.ReadFromJsonAsync<EventBatch>(Signing.Json).Result!));
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }));
        using var uploader = new EventUploader(server, queue);

        await uploader.FlushAsync(Timeout);
        Assert.Equal(["first", "second"], queue.Peek().Select(e => e.Type));

        up = true;
        await uploader.FlushAsync(Timeout);
        Assert.Equal(0, queue.Count);
        var (bearer, batch) = Assert.Single(sent);
        Assert.Equal("Bearer tok", bearer);
        Assert.Equal(["first", "second"], batch.Events.Select(e => e.Type));
    }
}
