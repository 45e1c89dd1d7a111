/*
 * STAND-IN for the ClanPatch server, which can't be had: a small working server with just the
 * calls the launcher makes. It registers devices (the same hardware id keeps its ids, each
 * registration gets a new token), answers a session with a signed pass that always refuses access,
 * prints uploaded usage events and, when started with --update FILE --version V, serves a signed
 * manifest of that file and the file itself. Its ECDSA P-256 key is made at each start and only
 * the public half is written, as PEM, to the file given with --public-key.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ClanPatch.Shared;

var app = WebApplication.CreateBuilder(args).Build();
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
File.WriteAllText(app.Configuration["public-key"] ?? throw new ArgumentException("нужен --public-key FILE"),
                  key.ExportSubjectPublicKeyInfoPem());
string? updateFile = app.Configuration["update"];
string updateVersion = app.Configuration["version"] ?? "";

var devicesByHwid = new ConcurrentDictionary<string, RegisterResponse>();
var devicesByToken = new ConcurrentDictionary<string, RegisterResponse>();

RegisterResponse? Caller(HttpRequest request)
{
    var auth = request.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ") && devicesByToken.TryGetValue(auth["Bearer ".Length..], out var device) ? device : null;
}

app.MapPost("/api/v1/device/register", (RegisterRequest req) =>
{
    var device = devicesByHwid.GetOrAdd(req.Hwid, _ => new RegisterResponse(
        "acc-" + Guid.NewGuid().ToString("N")[..12], "dev-" + Guid.NewGuid().ToString("N")[..12], ""));
    var issued = device with { DeviceToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) };
    devicesByToken[issued.DeviceToken] = issued;
    return issued;
});

app.MapPost("/api/v1/session", (HttpRequest http) =>
{
    if (Caller(http) is not { } device) return Results.Unauthorized();
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    return Results.Ok(Signing.Seal(key, new Pass(device.AccountId, device.DeviceId, Pass.Blocked,
        "тестовый сервер доступ не выдаёт", "none", now, now + 3600, [])));
});

app.MapPost("/api/v1/events", (HttpRequest http, EventBatch batch) =>
{
    if (Caller(http) is null) return Results.Unauthorized();
    foreach (var e in batch.Events)
        Console.WriteLine($"событие {e.Type} {e.Ts} {string.Join(' ', e.Data.Select(kv => kv.Key + "=" + kv.Value))}");
    return Results.NoContent();
});

app.MapGet("/api/v1/update/latest", () =>
{
    if (updateFile is null) return Results.NoContent();
    var bytes = File.ReadAllBytes(updateFile);
    return Results.Ok(Signing.Seal(key, new UpdateManifest(updateVersion, "/api/v1/update/file",
        Signing.Sha256Hex(bytes), bytes.Length, false, "", DateTimeOffset.UtcNow.ToUnixTimeSeconds())));
});

app.MapGet("/api/v1/update/file", () =>
    updateFile is null ? Results.NotFound() : Results.File(Path.GetFullPath(updateFile), "application/zip"));

app.Run();
