/*
 * Names the launcher's folders and files: the data folder "ClanPatch" under the user's local
 * application data, with the updates folder and the cached pass in it, and the folder the launcher
 * runs from. Also gives the launcher version, writes files atomically through a temp file, and
 * reads the launcher's embedded resources.
 */
using System.IO;
using System.Reflection;

namespace ClanPatch.Launcher.Services;

/// <summary>Пути лаунчера и его версия.</summary>
public static class AppPaths
{
    public static string DataDir
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClanPatch");

    public static string AppDir => AppContext.BaseDirectory;
    public static string UpdatesDir => Path.Combine(DataDir, "updates");
    public static string PassFile => Path.Combine(DataDir, "pass.json");

    /// <summary>Three parts, "1.0.0", as the build's Version gives it.</summary>
    public static string CurrentVersion { get; } = typeof(AppPaths).Assembly.GetName().Version!.ToString(3);

    /// <summary>The target holds either its old or its new content, never a partial write.</summary>
    public static async Task WriteAtomicAsync(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".cptmp";
        await File.WriteAllBytesAsync(tmp, data).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Text of the launcher program's embedded resource, or null when it has none.</summary>
    public static string? ReadResourceText(string name)
    {
        using var stream = Assembly.GetEntryAssembly()?.GetManifestResourceStream(name);
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
