/*
 * Keeps the launcher's access state from a server-signed pass. StartAsync first applies a
 * signature-checked cached pass from disk as offline, then calls RefreshAsync. RefreshAsync
 * fetches a fresh pass under a semaphore, registering the device when there is no token or after a
 * 401. A successful fetch replaces Current, rewrites the cache and arms an expiry timer. A failed
 * one only re-evaluates the existing pass against the clock, so a cached pass grants entry no
 * longer than its own expiry. Every refresh reschedules itself, sooner after a failure.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using ClanPatch.Shared;

namespace ClanPatch.Launcher.Services;

public enum PassState { Unknown, Allowed, AllowedOffline, Closed }

/// <summary>
/// Пропуск в клан. Без актуального пропуска вход закрыт.
/// </summary>
public sealed class PassService : IDisposable
{
    public static readonly TimeSpan RenewEvery = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan RetryAfterFail = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);

    private readonly ServerClient _server;
    private readonly string _pubKeyPem;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Serializes RefreshAsync so a timer-triggered renew and a direct call never fetch or apply at
    /// the same time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private System.Threading.Timer? _renew;
    private System.Threading.Timer? _expiry;
    private bool _lastFetchFailed;

    public PassService(ServerClient server, string publicKeyPem, Func<DateTimeOffset>? clock = null)
    {
        _server = server;
        _pubKeyPem = publicKeyPem;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public Pass? Current { get; private set; }
    public PassState State { get; private set; } = PassState.Unknown;
    public event Action? Changed;

    public bool HasAccess => State == PassState.Allowed || State == PassState.AllowedOffline;

    public async Task StartAsync()
    {
        try
        {
            // Any read, parse or signature failure here is logged and ignored, and the network
            // refresh below still runs, so a bad cache only loses the offline fallback.
            if (File.Exists(AppPaths.PassFile))
            {
                var env = System.Text.Json.JsonSerializer.Deserialize<SignedEnvelope>(
                    await File.ReadAllTextAsync(AppPaths.PassFile), Signing.Json);
                var pass = Signing.Open<Pass>(_pubKeyPem, env);
                // A cached pass that is already outside its allowed time is dropped rather than
                // applied as Closed, leaving State Unknown until the refresh decides.
                if (pass is not null && pass.IsAllowed(_clock().ToUnixTimeSeconds()))
                    Apply(pass, offline: true);
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("pass.load", ex);
        }

        await RefreshAsync().ConfigureAwait(false);
    }

    public async Task RefreshAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var pass = await FetchAsync().ConfigureAwait(false);
            // A null pass means an unreachable server, a refusal or a bad signature; Current is
            // kept and only its expiry is rechecked.
            _lastFetchFailed = pass is null;
            if (pass is not null) Apply(pass, offline: false);
            else RecheckExpiry();
        }
        catch (Exception ex)
        {
            // Ошибка сети никогда не даёт пропуск: кэшированный отдаётся только в пределах его же срока.
            _lastFetchFailed = true;
            AppLog.Write("pass.refresh", ex);
            RecheckExpiry();
        }
        finally
        {
            _lock.Release();
            // Scheduled in finally so renewal continues after exceptions: a failed fetch retries
            // in 1 minute, a successful one in 20.
            ScheduleRenew(_lastFetchFailed ? RetryAfterFail : RenewEvery);
        }
    }

    /// <summary>null — сервер недостижим / отказ; подпись не проверилась — так же; 401 — токен сброшен.</summary>
    private async Task<Pass?> FetchAsync()
    {
        string? token = DeviceIdentity.LoadToken();

        // At most two rounds; the second exists only to register again after a 401 clears the
        // stored token.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (token is null)
            {
                token = await RegisterAsync().ConfigureAwait(false);
                if (token is null) return null;
            }

            var req = new SessionRequest(AppPaths.CurrentVersion);
            using var resp = await _server.SendAsync(HttpMethod.Post, "/api/v1/session", req,
                                                    token, RequestTimeout).ConfigureAwait(false);
            if (resp is null) return null;
            // A rejected token is wiped so the next round registers afresh; a second 401 ends the
            // loop and returns null.
            if (resp.StatusCode == HttpStatusCode.Unauthorized) { DeviceIdentity.ClearToken(); token = null; continue; }
            if (!resp.IsSuccessStatusCode) return null;

            var env = await resp.Content.ReadFromJsonAsync<SignedEnvelope>(Signing.Json).ConfigureAwait(false);
            var pass = Signing.Open<Pass>(_pubKeyPem, env);
            if (pass is null) { AppLog.Write("pass: подпись пропуска не прошла"); return null; }

            try
            {
                // The raw envelope, not the decoded pass, is cached so StartAsync checks the
                // signature again on load; a save failure is logged and the pass is still
                // returned.
                await AppPaths.WriteAtomicAsync(AppPaths.PassFile,
                    System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(env!, Signing.Json)).ConfigureAwait(false);
            }
            catch (Exception ex) { AppLog.Write("pass.save", ex); }
            return pass;
        }

        return null;
    }

    private async Task<string?> RegisterAsync()
    {
        var req = new RegisterRequest(DeviceIdentity.ComputeHwid(), AppPaths.CurrentVersion, DeviceIdentity.OsString());
        using var resp = await _server.SendAsync(HttpMethod.Post, "/api/v1/device/register", req, null, RequestTimeout)
            .ConfigureAwait(false);
        if (resp is null || !resp.IsSuccessStatusCode) return null;

        var r = await resp.Content.ReadFromJsonAsync<RegisterResponse>(Signing.Json).ConfigureAwait(false);
        if (r is null || string.IsNullOrEmpty(r.DeviceToken)) return null;
        await DeviceIdentity.SaveTokenAsync(r.DeviceToken).ConfigureAwait(false);
        return r.DeviceToken;
    }

    private void Apply(Pass pass, bool offline)
    {
        Current = pass;
        long now = _clock().ToUnixTimeSeconds();
        // State comes from the pass's own validity, so even a freshly fetched pass becomes Closed
        // if IsAllowed rejects it now; offline only picks which allowed state.
        State = pass.IsAllowed(now) ? (offline ? PassState.AllowedOffline : PassState.Allowed) : PassState.Closed;
        ScheduleExpiry(pass);
        Changed?.Invoke();
    }

    /// <summary>
    /// Runs after a failed fetch and from the expiry timer: a still-valid Current is demoted to
    /// AllowedOffline, otherwise the state is Closed, and Changed fires only on an actual change.
    /// </summary>
    private void RecheckExpiry()
    {
        var pass = Current;
        long now = _clock().ToUnixTimeSeconds();
        PassState next = pass is not null && pass.IsAllowed(now) ? PassState.AllowedOffline : PassState.Closed;
        if (pass is null && State == PassState.Unknown) next = PassState.Closed;
        if (next != State)
        {
            State = next;
            Changed?.Invoke();
        }
    }

    private void ScheduleRenew(TimeSpan after)
    {
        _renew?.Dispose();
        _renew = new System.Threading.Timer(_ => _ = RefreshAsync(), null, after, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void ScheduleExpiry(Pass pass)
    {
        _expiry?.Dispose();
        long wait = pass.ExpiresAt - _clock().ToUnixTimeSeconds();
        if (wait <= 0 || pass.Access != "allowed") return;
        // Fires one second after ExpiresAt, so ExpiresAt = now + 600 gives a 601 s delay and the
        // recheck lands past the boundary; the cap of 2147483 s keeps the delay under
        // Int32.MaxValue milliseconds.
        _expiry = new System.Threading.Timer(_ => RecheckExpiry(), null,
            TimeSpan.FromSeconds(Math.Min(wait + 1, int.MaxValue / 1000)), System.Threading.Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        _renew?.Dispose();
        _expiry?.Dispose();
    }
}
