/*
 * The graphics optimizer on a game folder made in a temp folder, and the controller that decides
 * when it may run.
 */
using System.Text;
using ClanPatch.Launcher.Services;

namespace ClanPatch.Tests;

public class OptimizerTests
{
    private const string Option = "; r\u00e9glages\r\n[Video]\r\nPawnShadow=True\r\nGamma=0.8\r\nPostEffect = 2 \r\n[Sound]\r\nPostEffect=2\r\n";
    private const string Gameplay = "[Toggles]\r\nCoronas=1\r\nFog=1\r\nChat=1\r\n";

    private static string OptionIni(string root) => Path.Combine(root, "system", "Option.ini");
    private static string GameplayIni(string root) => Path.Combine(root, "New", "system", "Gameplay.ini");
    private static byte[] Utf16(string text) => [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(text)];

    private static string MakeGame()
    {
        var root = TestSetup.TempDir();
        Directory.CreateDirectory(Path.Combine(root, "system"));
        Directory.CreateDirectory(Path.Combine(root, "New", "system"));
        File.WriteAllBytes(OptionIni(root), Encoding.Latin1.GetBytes(Option));
        File.WriteAllBytes(GameplayIni(root), Utf16(Gameplay));
        return root;
    }

    [Fact]
    public void ApplyChangesOnlyTheRuleKeysAndRestoreGivesTheFirstOriginalsBack()
    {
        var root = MakeGame();
        var optimizer = new GraphicsOptimizer(TestSetup.TempDir());

        Assert.Equal(2, optimizer.Apply(root));
        Assert.Equal(Encoding.Latin1.GetBytes(Option.Replace("PawnShadow=True", "PawnShadow=False").Replace("PostEffect = 2 ", "PostEffect = 0 ")),
                     File.ReadAllBytes(OptionIni(root)));
        Assert.Equal(Utf16(Gameplay.Replace("Coronas=1", "Coronas=0").Replace("Fog=1", "Fog=0")), File.ReadAllBytes(GameplayIni(root)));

        optimizer.Apply(root);
        Assert.Equal(2, optimizer.Restore());
        Assert.Equal(Encoding.Latin1.GetBytes(Option), File.ReadAllBytes(OptionIni(root)));
        Assert.Equal(Utf16(Gameplay), File.ReadAllBytes(GameplayIni(root)));
        Assert.False(optimizer.IsApplied);
    }

    [Fact]
    public async Task ControllerAppliesOnlyWithAccessWhileTheGameIsClosedAndRestoresWhenTurnedOff()
    {
        TestSetup.ClearData();
        var root = MakeGame();
        var original = File.ReadAllBytes(OptionIni(root));
        var events = new EventQueue();
        var controller = new OptimizeController(new AppSettings { GamePath = root }, new GraphicsOptimizer(TestSetup.TempDir()), events);

        await controller.SetAsync(true);
        Assert.Equal(original, File.ReadAllBytes(OptionIni(root)));
        Assert.Equal("optimize_on", Assert.Single(events.Peek()).Type);

        controller.AccessAllowed = true;
        controller.GameRunning = true;
        await controller.ReconcileAsync();
        Assert.Equal(original, File.ReadAllBytes(OptionIni(root)));

        controller.GameRunning = false;
        await controller.ReconcileAsync();
        Assert.NotEqual(original, File.ReadAllBytes(OptionIni(root)));

        await controller.SetAsync(false);
        Assert.Equal(original, File.ReadAllBytes(OptionIni(root)));
    }
}
