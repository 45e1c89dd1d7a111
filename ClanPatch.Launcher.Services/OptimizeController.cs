/*
 * Keeps the INI files in line with the saved on/off choice. SetAsync records and announces a
 * change, then calls ReconcileAsync. That applies the values when the option is on and access is
 * allowed, or restores them when it is off and a backup exists. Nothing is touched while the game
 * runs.
 */
using ClanPatch.Shared;

namespace ClanPatch.Launcher.Services;

/// <summary>
/// Reconciles INI to desired state while holding a lock. Reconcile runs only
/// while the game is not running.
/// </summary>
public sealed class OptimizeController(AppSettings settings, GraphicsOptimizer optimizer, EventQueue events)
{
    private readonly SemaphoreSlim _lock = new(1, 1);

    public bool GameRunning { get; set; }
    public bool AccessAllowed { get; set; }
    public bool IsOn => settings.OptimizeGraphics;
    public event Action? Changed;

    public async Task SetAsync(bool on)
    {
        // Setting the current value again does nothing, so no duplicate event is queued.
        if (settings.OptimizeGraphics == on) return;
        settings.OptimizeGraphics = on;
        settings.SaveAsync();
        events.Add(on ? EventTypes.OptimizeOn : EventTypes.OptimizeOff, null);
        Changed?.Invoke();
        await ReconcileAsync().ConfigureAwait(false);
    }

    public async Task ReconcileAsync()
    {
        var game = settings.GamePath;
        if (GameRunning || string.IsNullOrEmpty(game)) return;
        // This waits rather than skipping, so back-to-back toggles run one after another and the
        // settings read last decide.
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // File work runs on the thread pool, off the caller's thread.
            await Task.Run(() =>
            {
                if (settings.OptimizeGraphics && AccessAllowed) optimizer.Apply(game);
                else if (!settings.OptimizeGraphics && optimizer.IsApplied) optimizer.Restore();
            }).ConfigureAwait(false);
        }
        catch (Exception e) { AppLog.Write("optimize.reconcile", e); }
        finally { _lock.Release(); }
    }
}
