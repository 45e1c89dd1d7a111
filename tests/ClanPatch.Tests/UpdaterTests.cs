/*
 * The updater program, run as it is built, on zips made here, and its guard against entries that
 * leave the folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using ClanPatch.Updater;

namespace ClanPatch.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Creates update.zip in a fresh temp folder, with one text entry per name and text pair. The
    /// archive is completed when it is disposed as the method returns.
    /// </summary>
    private static string MakeZip(params (string Name, string Text)[] entries)
    {
        var zip = Path.Combine(TestSetup.TempDir(), "update.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(text);
        }
        return zip;
    }

    /// <summary>
    /// Starts the built updater DLL in a separate process, through DOTNET_HOST_PATH when set and
    /// plain "dotnet" otherwise, waits for it, and returns its exit code.
    /// </summary>
    private static int RunUpdater(params string[] args)
    {
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ClanPatch.Updater.dll"));
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void UpdaterReplacesTheFolderFromTheZipAndKeepsOtherFiles()
    {
        var target = TestSetup.TempDir();
        File.WriteAllText(Path.Combine(target, "ClanPatch.Launcher.exe"), "old");
        File.WriteAllText(Path.Combine(target, "user.txt"), "mine");
        // Both entries sit under "package/", yet the checks below find them directly in target, so
        // the updater drops that top folder.
        var zip = MakeZip(("package/ClanPatch.Launcher.exe", "new"), ("package/lib/extra.dll", "extra"));

        Assert.Equal(0, RunUpdater("--zip", zip, "--target", target));
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "ClanPatch.Launcher.exe")));
        Assert.Equal("extra", File.ReadAllText(Path.Combine(target, "lib", "extra.dll")));
        // user.txt is not in the zip and survives, so the updater overwrites and adds files rather
        // than clearing the folder.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "user.txt")));
    }

    [Fact]
    public void UpdaterWithAMissingZipExitsTwoAndTouchesNothing()
    {
        var target = TestSetup.TempDir();
        File.WriteAllText(Path.Combine(target, "ClanPatch.Launcher.exe"), "old");

        // With a missing zip the exit code is 2, and target still holds its one original file with
        // the old text.
        Assert.Equal(2, RunUpdater("--zip", Path.Combine(target, "missing.zip"), "--target", target));
        Assert.Equal("old", File.ReadAllText(Assert.Single(Directory.GetFiles(target))));
    }

    [Fact]
    public void SafeZipRefusesAnEntryThatLeavesTheFolderBeforeWritingAnything()
    {
        // The harmless a.txt comes first, so an empty dest afterwards shows that every entry is
        // checked before anything is written.
        var zip = MakeZip(("a.txt", "a"), ("../evil.txt", "evil"));
        var parent = TestSetup.TempDir();
        var dest = Path.Combine(parent, "out");

        Assert.Throws<InvalidDataException>(() => SafeZip.ExtractToDirectory(zip, dest));
        // dest must exist yet be empty, because GetFileSystemEntries throws for a missing folder.
        Assert.Empty(Directory.GetFileSystemEntries(dest));
        Assert.False(File.Exists(Path.Combine(parent, "evil.txt")));
    }
}
