/*
 * Extracts a zip archive into a folder, first checking every entry path and throwing
 * InvalidDataException before writing anything if one is rooted, contains a colon, or resolves
 * outside the destination.
 */
using System.IO.Compression;

namespace ClanPatch.Updater;

/// <summary>Распаковка zip с запретом выхода за целевую папку.</summary>
public static class SafeZip
{
    public static void ExtractToDirectory(string zipPath, string destinationDirectory)
    {
        var dest = Path.GetFullPath(destinationDirectory);
        // The trailing separator keeps the prefix check exact: with dest C:\stage\, an entry
        // resolving to C:\stage2\a.txt does not start with it.
        if (!dest.EndsWith(Path.DirectorySeparatorChar))
            dest += Path.DirectorySeparatorChar;

        Directory.CreateDirectory(dest);
        using var archive = ZipFile.OpenRead(zipPath);
        var entries = new List<(ZipArchiveEntry Entry, string OutPath)>();
        foreach (var entry in archive.Entries)
        {
            // Backslashes become forward slashes, so names built with either separator are checked
            // the same way.
            var name = entry.FullName.Replace('\\', '/');
            if (name.Length == 0) continue;
            if (Path.IsPathRooted(name) || name.Contains(':'))
                throw new InvalidDataException($"Недопустимый путь в архиве: {entry.FullName}");

            var outPath = Path.GetFullPath(Path.Combine(dest, name));
            if (!outPath.StartsWith(dest, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Путь выходит за папку: {entry.FullName}");
            entries.Add((entry, outPath));
        }

        // Entries ending in a separator become folders; for files the parent folder is created
        // first and existing files are overwritten.
        foreach (var (entry, outPath) in entries)
        {
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(outPath);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
            entry.ExtractToFile(outPath, overwrite: true);
        }
    }
}
