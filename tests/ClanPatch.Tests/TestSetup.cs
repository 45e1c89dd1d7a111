/*
 * Points the launcher's data folder (XDG_DATA_HOME on Linux) at a temp folder before any test
 * runs, so that no test touches the user's own, and runs the tests one at a time since they share
 * it. Every temp folder the tests make lies under one root that is deleted at exit.
 */
using System.Runtime.CompilerServices;
using ClanPatch.Launcher.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClanPatch.Tests;

internal static class TestSetup
{
    private static readonly string Root = Directory.CreateTempSubdirectory("clanpatch-tests-").FullName;

    [ModuleInitializer]
    internal static void PointDataFolderAtTemp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
    }

    public static string TempDir() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    public static void ClearData()
    {
        if (Directory.Exists(AppPaths.DataDir)) Directory.Delete(AppPaths.DataDir, recursive: true);
    }
}
