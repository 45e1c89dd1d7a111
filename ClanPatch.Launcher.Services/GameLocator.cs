/*
 * Locates the game folder by the presence of the launcher executable. Find first tries the folder
 * of a running process named "l2". It then tries a fixed list of folders on every ready fixed
 * drive, then one level under each drive's top folders. IsGameRunning is the cheap process check
 * used for polling.
 */
using System.Diagnostics;
using System.IO;

namespace ClanPatch.Launcher.Services;

/// <summary>
/// Finds the game client install.
/// </summary>
public static class GameLocator
{
    public const string LauncherExe = "BOHPTS_Launcher.exe";
    public const string FolderName = "BOH PTS L2";

    /// <summary>File existence check only.</summary>
    public static bool IsGameRoot(string dir)
        => !string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, LauncherExe));

    /// <summary>
    /// Accepts the executable's folder or one of its ancestors up to 3 levels
    /// as the root.
    /// </summary>
    public static string? RootFromExe(string? exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return null;
        var dir = Path.GetDirectoryName(exePath);
        // Checks the executable's folder and up to three ancestors; for X\BOH PTS
        // L2\system\l2.exe, the system folder fails and X\BOH PTS L2 is returned. The loop ends
        // early once GetDirectoryName passes the root and gives null.
        for (int i = 0; i < 4 && dir is { }; i++, dir = Path.GetDirectoryName(dir))
            if (IsGameRoot(dir)) return dir;
        return null;
    }

    public static string? FromRunningProcess()
    {
        string? found = null;
        foreach (var p in Process.GetProcessesByName("l2"))
        {
            try
            {
                // MainModule can throw for a process owned by another user or one that has already
                // exited; such a process is skipped, and every process object is disposed either
                // way, also those after the first root found.
                found ??= RootFromExe(p.MainModule?.FileName);
            }
            catch { /* access denied / exited */ }
            finally { p.Dispose(); }
        }
        return found;
    }

    public static string? FromCommonPaths(IEnumerable<string>? roots = null)
    {
        roots ??= DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName);

        foreach (var root in roots)
        {
            // The empty prefix checks the drive root itself, because Path.Combine skips empty
            // parts.
            foreach (var pre in new[] { "", "GAMES", "Games", "Program Files", "Program Files (x86)", "Игры" })
            {
                var hit = Path.Combine(root, pre, FolderName);
                if (IsGameRoot(hit)) return hit;
            }
            // bounded one-level sweep of the drive's top folders
            try
            {
                // A failure to list one drive drops only that drive's sweep; the loop goes on to
                // the next root.
                foreach (var d in Directory.EnumerateDirectories(root))
                {
                    var hit = Path.Combine(d, FolderName);
                    if (IsGameRoot(hit)) return hit;
                }
            }
            catch { }
        }
        return null;
    }

    public static string? Find() => FromRunningProcess() ?? FromCommonPaths();

    public static bool IsGameRunning()
    {
        var running = Process.GetProcessesByName("l2");
        bool any = running.Length > 0;
        // Process objects hold handles, so they are disposed even though only the count is needed.
        foreach (var p in running) p.Dispose();
        return any;
    }
}
