/*
 * Sends JSON requests to a list of redundant server bases, trying each in turn from the last one
 * that answered, and returns null instead of throwing when none does. The list comes from
 * LoadEndpoints. _preferred is shared state: SendAsync updates it, and DownloadAsync reads it to
 * resolve relative URLs. Timeouts are set per call through linked cancellation sources, not
 * through the HttpClient.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using ClanPatch.Shared;

namespace ClanPatch.Launcher.Services;

/// <summary>
/// HTTP-клиент с перебором резервных баз.
/// </summary>
public sealed class ServerClient
{
    private readonly HttpClient _http;
    private readonly string[] _bases;
    private int _preferred;

    public ServerClient(IEnumerable<string> bases, HttpMessageHandler? handler = null)
    {
        // Trailing slashes are removed so paths beginning with "/" join cleanly; empty entries are
        // dropped, and an empty list makes SendAsync return null at once.
        _bases = bases.Select(b => b.TrimEnd('/')).Where(b => b.Length > 0).ToArray();
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Долгая загрузка не должна быть убита таймаутом клиента; у каждой операции свой CancellationToken.
        _http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
    }

    public string? CurrentBase => _bases.Length == 0 ? null : _bases[_preferred % _bases.Length];

    /// <summary>Адреса — в ресурсах лаунчера; без них — локальный адрес по умолчанию.</summary>
    public static string[] LoadEndpoints()
    {
        try
        {
            string? json = AppPaths.ReadResourceText("endpoints.json");
            var list = json is null ? null : System.Text.Json.JsonSerializer.Deserialize<string[]>(json);
            // An empty or missing array falls through to the default below, the same as a parse
            // error.
            if (list is { Length: > 0 }) return list;
        }
        catch (Exception ex) { AppLog.Write("endpoints", ex); }
        return new[] { "http://127.0.0.1:5080" };
    }

    /// <summary>
    /// Пробует базы по порядку, начиная с последнего удачного хоста. Провал — null;
    /// вызывающий решает, что это fail-closed.
    /// </summary>
    public async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string path, object? body,
                                                      string? bearer, TimeSpan timeout,
                                                      CancellationToken ct = default)
    {
        for (int n = 0; n < _bases.Length; n++)
        {
            // Rotation starts at the last good host: with three bases and _preferred = 1 the order
            // is 1, 2, 0.
            int idx = (_preferred + n) % _bases.Length;
            // A fresh request is built for each base because HttpClient will not send the same
            // HttpRequestMessage twice.
            using var req = new HttpRequestMessage(method, _bases[idx] + path);
            if (bearer is not null) req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            if (body is not null) req.Content = JsonContent.Create(body, body.GetType(), options: Signing.Json);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            try
            {
                var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                // A 5xx response counts as a host failure and moves on to the next base; 4xx
                // responses are returned to the caller, and only a returned response updates
                // _preferred.
                if ((int)resp.StatusCode >= 500) { resp.Dispose(); continue; }   // своё прокси без upstream отвечает 502
                _preferred = idx;
                return resp;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException) { }
        }
        return null;
    }

    /// <summary>GET потоком на диск: патч/установщик — десятки мегабайт.</summary>
    public async Task<bool> DownloadAsync(string url, string destFile, TimeSpan timeout, CancellationToken ct = default)
    {
        // A relative URL resolves against the currently preferred base; on Unix a rooted path such
        // as "/api/x" parses as an absolute file URI, so file URIs count as relative too.
        Uri target = Uri.TryCreate(url, UriKind.Absolute, out var abs) && !abs.IsFile ? abs : new Uri(CurrentBase + "/" + url.TrimStart('/'));

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            using var resp = await _http.GetAsync(target, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;

            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
            await using var src = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            await using var dst = File.Create(destFile);
            await src.CopyToAsync(dst, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException) { return false; }
    }
}
