/*
 * Appends one timestamped line per call to launcher.log in the data folder. Writes are serialized
 * by a lock, and any failure is swallowed so that logging never breaks the caller.
 */
using System.IO;

namespace ClanPatch.Launcher.Services;

/// <summary>Журнал лаунчера в папке данных.</summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                File.AppendAllText(Path.Combine(AppPaths.DataDir, "launcher.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }
        catch { }
    }

    public static void Write(string context, Exception ex) => Write(context + ": " + ex);
}
