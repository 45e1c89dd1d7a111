/*
 * Uploads queued usage events to the server in batches, on a 60-second timer or on demand. Each
 * pass peeks the oldest batch, posts it, and removes it from the queue only after a success
 * status. A failure leaves the queue as it was, so the same batch is resent next time and order is
 * kept. The semaphore is taken without waiting, so only one flush runs and overlapping calls
 * return at once.
 */
using ClanPatch.Shared;

namespace ClanPatch.Launcher.Services;

/// <summary>
/// Periodic flush loop.
/// </summary>
public sealed class EventUploader(ServerClient server, EventQueue queue) : IDisposable
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private System.Threading.Timer? _timer;

    /// <summary>
    /// The first tick fires 60 s after Start and then every 60 s, each with an 8 s budget; the task
    /// is discarded, which works because FlushAsync catches its own exceptions.
    /// </summary>
    public void Start() => _timer = new System.Threading.Timer(
        _ => _ = FlushAsync(TimeSpan.FromSeconds(8)),
        null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

    public async Task FlushAsync(TimeSpan timeout)
    {
        if (queue.Count == 0) return;
        // Without a stored device token nothing is sent and the queue is kept for a later tick.
        var token = DeviceIdentity.LoadToken();
        if (token is null) return;
        if (!await _lock.WaitAsync(0).ConfigureAwait(false)) return;   // one flush at a time
        try
        {
            // One token bounds the whole drain loop, not a single request, so a long queue stops
            // at the timeout and the rest waits for the next tick.
            using var cts = new CancellationTokenSource(timeout);
            while (queue.Count > 0)
            {
                var batch = queue.Peek();
                using var resp = await server.SendAsync(HttpMethod.Post, "/api/v1/events", new EventBatch(batch), token, timeout, cts.Token)
                    .ConfigureAwait(false);
                if (resp is null || !resp.IsSuccessStatusCode) return;         // retry later, keep order
                queue.Remove(batch.Length);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { AppLog.Write("events.flush", e); }
        finally { _lock.Release(); }
    }

    public void Dispose() => _timer?.Dispose();
}
