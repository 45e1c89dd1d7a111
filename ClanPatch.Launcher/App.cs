/*
 * The launcher program's start. It creates the services and the overlay, refreshes the overlay on
 * the UI thread whenever the pass or the game state changes, and starts the services; when an
 * update is being installed it exits so that the updater can replace its folder. At exit it closes
 * the overlay and disposes the services. It has no main window.
 */
using System.Windows;
using ClanPatch.Launcher.Services;

namespace ClanPatch.Launcher;

public sealed class App : Application
{
    private AppServices? _services;
    private FloatingController? _overlay;

    [STAThread]
    public static void Main() => new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var services = _services = new AppServices();
        var overlay = _overlay = new FloatingController(services);
        services.Pass.Changed += () => Dispatcher.InvokeAsync(overlay.Update);
        services.Watcher.RunningChanged += _ => Dispatcher.InvokeAsync(overlay.Update);
        if (await services.StartAsync() == UpdateOutcome.Installing) Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _overlay?.Close();
        _services?.Dispose();
        base.OnExit(e);
    }
}
