/*
 * Polls for a running game process every 4 seconds, starting at once, and raises RunningChanged
 * only when the state flips. Running starts false, so the first event fires only if the game is
 * already up.
 */
namespace ClanPatch.Launcher.Services;

public sealed class GameWatcher : IDisposable
{
    private System.Threading.Timer? _timer;
    private int _busy;

    public bool Running { get; private set; }
    public event Action<bool>? RunningChanged;

    public void Start()
    {
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.Zero, TimeSpan.FromSeconds(4));
    }

    private void Tick()
    {
        // Timer callbacks can overlap on the thread pool; this flag makes a tick that finds
        // another in progress return at once.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var running = GameLocator.IsGameRunning();
            if (running == Running) return;
            Running = running;
            // The event is raised on the timer's thread, not the UI thread.
            RunningChanged?.Invoke(running);
        }
        catch (Exception e)
        {
            AppLog.Write("gamewatcher", e);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    public void Dispose() => _timer?.Dispose();
}
