/*
 * Checks the server for a signed launcher manifest, downloads and verifies the archive, and hands
 * it to an updater process. Before launching, it records the target version in pending.json. On
 * the next start, ReportPreviousAttempt compares that version with the running one to report
 * success or failure. A failed version is stored in settings so CheckAndApplyAsync skips it
 * afterwards. Errors in both methods are logged, and CheckAndApplyAsync returns Skipped instead of
 * throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using ClanPatch.Shared;

namespace ClanPatch.Launcher.Services;

public enum UpdateOutcome { UpToDate, Installing, Skipped }

/// <summary>
/// Проверка, скачивание и установка подписанных обновлений лаунчера через отдельный апдейтер.
/// </summary>
public sealed class UpdateService
{
    private readonly ServerClient _server;
    private readonly string _pubKeyPem;
    private readonly AppSettings _settings;
    private readonly EventQueue _events;

    public UpdateService(ServerClient server, string publicKeyPem, AppSettings settings, EventQueue events)
    {
        _server = server; _pubKeyPem = publicKeyPem; _settings = settings; _events = events;
    }

    /// <summary>Исход прошлой попытки обновления.</summary>
    public void ReportPreviousAttempt()
    {
        try
        {
            if (!File.Exists(PendingFile)) return;
            var pend = System.Text.Json.JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingFile), Signing.Json);
            // Deleted before the outcome is examined, so each attempt is reported once even if the
            // rest throws.
            File.Delete(PendingFile);
            if (pend is null) return;

            // A match means the running launcher is the version handed to the updater; any other
            // version means the install did not take.
            if (pend.Version == AppPaths.CurrentVersion)
                _events.Add(EventTypes.UpdateApplied, new() { ["version"] = pend.Version });
            else
            {
                _settings.FailedUpdateVersion = pend.Version;
                _settings.SaveAsync();
                _events.Add(EventTypes.UpdateFailed, new() { ["version"] = pend.Version, ["stage"] = "install" });
            }
        }
        catch (Exception ex) { AppLog.Write("update.pending", ex); }
    }

    public async Task<UpdateOutcome> CheckAndApplyAsync(CancellationToken ct)
    {
        // Set once the manifest is accepted so the failure event can name the version; earlier
        // failures report it empty.
        string? failedVersion = null;
        try
        {
            using var resp = await _server.SendAsync(HttpMethod.Get, "/api/v1/update/latest", null, null,
                TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
            if (resp is null) return UpdateOutcome.Skipped;
            if (resp.StatusCode == HttpStatusCode.NoContent) return UpdateOutcome.UpToDate;
            if (!resp.IsSuccessStatusCode) return UpdateOutcome.Skipped;

            var env = await resp.Content.ReadFromJsonAsync<SignedEnvelope>(Signing.Json, ct).ConfigureAwait(false);
            var manifest = ManifestVerifier.Open(_pubKeyPem, env);
            if (manifest is null) { AppLog.Write("update: манифест не прошёл проверку подписи"); return UpdateOutcome.Skipped; }

            if (!ManifestVerifier.IsNewer(manifest.Version, AppPaths.CurrentVersion)) return UpdateOutcome.UpToDate;
            // Only the single last failed version is skipped; a newer manifest version is tried
            // normally.
            if (_settings.FailedUpdateVersion == manifest.Version) return UpdateOutcome.Skipped;   // не петлять на сломанном патче

            failedVersion = manifest.Version;
            Directory.CreateDirectory(AppPaths.UpdatesDir);
            string zip = Path.Combine(AppPaths.UpdatesDir, "update-" + manifest.Version + ".zip");
            // The download goes to a .part file and is renamed only after hash and size pass, so
            // the zip name never holds unverified data.
            string part = zip + ".part";

            if (!await _server.DownloadAsync(manifest.Url, part, TimeSpan.FromMinutes(3), ct).ConfigureAwait(false))
                throw new IOException("скачивание не удалось");
            if (!ManifestVerifier.FileMatches(part, manifest))
            {
                File.Delete(part);
                throw new InvalidDataException("SHA-256 или размер не совпали с манифестом");
            }
            File.Move(part, zip, overwrite: true);

            // Written before launch so that the launcher's next start finds the attempted version.
            await File.WriteAllTextAsync(PendingFile,
                System.Text.Json.JsonSerializer.Serialize(new Pending(manifest.Version), Signing.Json), ct).ConfigureAwait(false);
            // Журнал этой сессии сохраняется до запуска апдейтера.
            _events.SaveNow();

            if (!LaunchUpdater(zip)) throw new IOException("апдейтер не запустился");
            return UpdateOutcome.Installing;
        }
        catch (OperationCanceledException) { return UpdateOutcome.Skipped; }
        catch (Exception ex)
        {
            AppLog.Write("update", ex);
            _events.Add(EventTypes.UpdateFailed, new()
            {
                ["version"] = failedVersion ?? "", ["stage"] = "download", ["type"] = ex.GetType().Name,
            });
            return UpdateOutcome.Skipped;
        }
    }

    private static string PendingFile => Path.Combine(AppPaths.UpdatesDir, "pending.json");

    /// <summary>Копирует апдейтер во %TEMP% и запускает копию.</summary>
    private static bool LaunchUpdater(string zip)
    {
        string app = AppPaths.AppDir;
        if (!File.Exists(Path.Combine(app, "ClanPatch.Updater.exe"))) return false;

        // A unique temp folder per launch lets the updater run from a copy outside the --target
        // directory it rewrites, with debug symbols left out.
        string temp = Path.Combine(Path.GetTempPath(), "clanpatch-updater-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        foreach (var f in Directory.GetFiles(app, "ClanPatch.Updater.*"))
            if (!f.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase))
                File.Copy(f, Path.Combine(temp, Path.GetFileName(f)), overwrite: true);

        string target = app.TrimEnd(Path.DirectorySeparatorChar);
        string restart = Environment.ProcessPath ?? Path.Combine(app, "ClanPatch.Launcher.exe");
        var psi = new ProcessStartInfo(Path.Combine(temp, "ClanPatch.Updater.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = temp,
            ArgumentList = { "--wait-pid", Environment.ProcessId.ToString(),
                             "--zip", zip, "--target", target, "--restart", restart },
        };
        // True only means the process started; whether the update worked is learned from
        // pending.json on the next start.
        return Process.Start(psi) is not null;
    }

    private sealed record Pending(string Version);
}
