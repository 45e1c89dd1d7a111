/*
 * The launcher's composition root. It creates each service once, joins them (the pass decides
 * whether the optimizer may work, the game watcher tells it when the game runs) and starts them in
 * order: report the last update, check for a new one, find the game folder, start watching and
 * uploading, then fetch the pass. Dispose queues the exit event, stops the timers and saves the
 * event queue.
 */
using ClanPatch.Shared;

namespace ClanPatch.Launcher.Services;

/// <summary>Сервисы лаунчера, созданные и связанные между собой.</summary>
public sealed class AppServices : IDisposable
{
    public AppSettings Settings { get; } = AppSettings.Load();
    public EventQueue Events { get; } = new();
    public GameWatcher Watcher { get; } = new();
    public PassService Pass { get; }
    public EventUploader Uploader { get; }
    public OptimizeController Optimize { get; }
    private readonly UpdateService _update;

    public AppServices()
    {
        var server = new ServerClient(ServerClient.LoadEndpoints());
        // Без ключа сервера ни один пропуск и ни один манифест не проходят проверку подписи.
        var publicKeyPem = AppPaths.ReadResourceText("server-public.pem") ?? "";
        Pass = new PassService(server, publicKeyPem);
        _update = new UpdateService(server, publicKeyPem, Settings, Events);
        Uploader = new EventUploader(server, Events);
        Optimize = new OptimizeController(Settings, new GraphicsOptimizer(AppPaths.DataDir), Events);

        Pass.Changed += () =>
        {
            Optimize.AccessAllowed = Pass.HasAccess;
            _ = Optimize.ReconcileAsync();
        };
        Watcher.RunningChanged += running =>
        {
            Optimize.GameRunning = running;
            Events.Add(running ? EventTypes.GameStart : EventTypes.GameExit, null);
            if (!running) _ = Optimize.ReconcileAsync();
        };
    }

    /// <summary>Installing means the updater was started and the program should exit.</summary>
    public async Task<UpdateOutcome> StartAsync()
    {
        Events.Add(EventTypes.AppStart, null);
        _update.ReportPreviousAttempt();
        var outcome = await _update.CheckAndApplyAsync(CancellationToken.None).ConfigureAwait(false);
        if (outcome == UpdateOutcome.Installing) return outcome;

        if (!GameLocator.IsGameRoot(Settings.GamePath ?? ""))
        {
            Settings.GamePath = GameLocator.Find();
            _ = Settings.SaveAsync();
        }
        Watcher.Start();
        Uploader.Start();
        await Pass.StartAsync().ConfigureAwait(false);
        return outcome;
    }

    public void ReportError(string context, Exception ex)
    {
        AppLog.Write(context, ex);
        Events.Add(EventTypes.Error, new() { ["context"] = context, ["type"] = ex.GetType().Name });
    }

    public void Dispose()
    {
        Events.Add(EventTypes.AppExit, null);
        Pass.Dispose();
        Uploader.Dispose();
        Watcher.Dispose();
        Events.SaveNow();
    }
}
