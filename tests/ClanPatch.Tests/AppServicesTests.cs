/*
 * The launcher's start as the program runs it, with no server to reach and a game running from a
 * folder made in the test.
 */
using System.Diagnostics;
using ClanPatch.Launcher.Services;
using ClanPatch.Shared;

namespace ClanPatch.Tests;

public class AppServicesTests
{
    [Fact]
    public async Task StartLeavesThePassClosedQueuesAppStartAndFindsTheRunningGame()
    {
        TestSetup.ClearData();
        var root = LocatorAndManifestTests.MakeGameRoot(TestSetup.TempDir());
        var l2 = Path.Combine(root, "system", "l2");
        File.Copy("/bin/sleep", l2);
        using var game = Process.Start(l2, "60");
        try
        {
            using var services = new AppServices();
            await services.StartAsync();

            Assert.Equal(PassState.Closed, services.Pass.State);
            Assert.Equal(EventTypes.AppStart, services.Events.Peek()[0].Type);
            Assert.Equal(root, services.Settings.GamePath);
        }
        finally { game.Kill(); }
    }
}
