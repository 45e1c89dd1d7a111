/*
 * Updates a launcher folder in place from a zip archive, driven by command-line flags. Main waits
 * for the given process to exit, copies the target folder to a timestamped backup in the temp
 * folder, extracts the archive into a fresh staging folder through SafeZip, and copies the package
 * root over the target. If that copy throws, the backup is copied back. The launcher is restarted
 * on every path except a failed rollback, and each step appends a line to a log file in the temp
 * folder.
 */
using System.Text;

namespace ClanPatch.Updater;

internal static class Program
{
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "clanpatch-updater.log");

    private static int Main(string[] args)
    {
        string? zip = null, target = null, relaunch = null;
        int wait = 0;
        // Each flag takes the next argument as its value and skips past it, while unknown tokens
        // are skipped one at a time; a flag in last position has no value and ends the loop.
        for (int i = 0; i < args.Length; i++)
        {
            if (i + 1 >= args.Length) break;
            switch (args[i])
            {
                case "--wait-pid":
                    // A non-numeric pid leaves wait at zero, which makes WaitForExit return at
                    // once.
                    int.TryParse(args[++i], out wait);
                    break;
                case "--zip":
                    zip = args[++i];
                    break;
                case "--target":
                    target = args[++i];
                    break;
                case "--restart":
                    relaunch = args[++i];
                    break;
            }
        }

        // Exit code 2 means nothing has been touched yet, and the launcher is not restarted.
        if (string.IsNullOrWhiteSpace(zip) || string.IsNullOrWhiteSpace(target) || !File.Exists(zip) || !Directory.Exists(target))
        {
            Log("неверные аргументы: " + string.Join(' ', args));
            return 2;
        }

        string? backup = null;
        string? stage = null;
        try
        {
            Log($"старт zip={zip} target={target} pid={wait}");
            WaitForExit(wait);

            // The backup name is unique only to the UTC second, while the staging name is always
            // unique through a GUID.
            backup = Path.Combine(Path.GetTempPath(), "clanpatch-backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
            stage = Path.Combine(Path.GetTempPath(), "clanpatch-stage-" + Guid.NewGuid().ToString("N"));
            // The backup is taken before extraction, so a failure inside SafeZip reaches the outer
            // catch with the target still unchanged.
            CopyTree(target, backup);
            Log("копия папки: " + backup);

            SafeZip.ExtractToDirectory(zip, stage);
            var root = FindRoot(stage);
            Log("корень пакета: " + root);

            // Exit codes are 4 when the rollback also fails (without restart), 5 after a
            // successful rollback, 1 for any other failure and 0 on success.
            try
            {
                CopyTree(root, target);
                Log("файлы заменены");
            }
            catch (Exception ex)
            {
                Log("ошибка замены: " + ex);
                try
                {
                    CopyTree(backup, target);
                    Log("откат выполнен");
                }
                catch (Exception ex2)
                {
                    Log("откат не удался: " + ex2);
                    return 4;
                }

                Restart(relaunch);
                return 5;
            }

            // Temp folders are removed only on success; after a rollback both the staging and
            // backup folders stay.
            TryDelete(stage);
            TryDelete(backup);
            Restart(relaunch);
            Log("готово");
            return 0;
        }
        catch (Exception ex)
        {
            Log("сбой: " + ex);
            Restart(relaunch);
            return 1;
        }
    }

    private static void WaitForExit(int pid)
    {
        // A pid of zero or below means there is nothing to wait for.
        if (pid <= 0) return;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which is
            // treated as already exited; a 60 second timeout is logged and the update goes ahead
            // anyway.
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            if (!p.WaitForExit(60000))
                Log("процесс не вышел за 60 с, продолжаю");
        }
        catch (ArgumentException)
        {
        }

        // This pause always runs, even when the process was already gone.
        Thread.Sleep(400);
    }

    private static string FindRoot(string staging)
    {
        // The package root is the staging folder or its first direct subfolder holding the
        // launcher executable; with no match the staging folder itself is used.
        if (File.Exists(Path.Combine(staging, "ClanPatch.Launcher.exe"))) return staging;
        foreach (var dir in Directory.GetDirectories(staging))
        {
            if (File.Exists(Path.Combine(dir, "ClanPatch.Launcher.exe"))) return dir;
        }

        return staging;
    }

    private static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        // A destination file that resolves to the running updater's own path, compared
        // case-insensitively, is skipped, so copying into its own folder never tries to overwrite
        // it.
        var self = Environment.ProcessPath is { } p ? Path.GetFullPath(p) : "";
        foreach (var file in Directory.GetFiles(source))
        {
            var dst = Path.Combine(destination, Path.GetFileName(file));
            if (!string.Equals(Path.GetFullPath(dst), self, StringComparison.OrdinalIgnoreCase))
                File.Copy(file, dst, overwrite: true);
        }

        // Files are copied before recursing into subfolders, and destination files absent from the
        // source are left in place.
        foreach (var dir in Directory.GetDirectories(source))
            CopyTree(dir, Path.Combine(destination, Path.GetFileName(dir)));
    }

    private static void Restart(string? exe)
    {
        try
        {
            // A missing or blank path does nothing, and a start failure is only logged.
            if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                });
            }
        }
        catch (Exception ex)
        {
            Log("не удалось запустить лаунчер: " + ex.Message);
        }
    }

    private static void TryDelete(string? path)
    {
        try
        {
            // Errors are swallowed, so cleanup never changes the exit code.
            if (path is not null && Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
        }
    }

    private static void Log(string text)
    {
        try
        {
            // Writes one UTF-8 line per call without a byte-order mark; any write error is
            // swallowed so logging cannot abort the update.
            File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + "\r\n",
                new UTF8Encoding(false));
        }
        catch
        {
        }
    }
}
