/*
 * The user's saved choices: the game folder, the graphics option, the overlay button's position
 * and the last update version that failed to install. Load reads settings.json from the data
 * folder at start; SaveAsync writes it back one save at a time and only logs a failure, since its
 * callers discard the task.
 */
using System.IO;
using System.Text.Json;

namespace ClanPatch.Launcher.Services;

/// <summary>Настройки лаунчера.</summary>
public sealed class AppSettings
{
    private static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");
    private readonly SemaphoreSlim _lock = new(1, 1);

    public string? GamePath { get; set; }
    public bool OptimizeGraphics { get; set; }
    public double? FloatX { get; set; }
    public double? FloatY { get; set; }
    public string? FailedUpdateVersion { get; set; }

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) { AppLog.Write("settings.load", ex); }
        return new();
    }

    public async Task SaveAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await AppPaths.WriteAtomicAsync(FilePath, JsonSerializer.SerializeToUtf8Bytes(this)).ConfigureAwait(false);
        }
        catch (Exception ex) { AppLog.Write("settings.save", ex); }
        finally { _lock.Release(); }
    }
}
