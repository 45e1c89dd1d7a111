/*
 * Finding the game folder, and the checks an update manifest and its download go through.
 */
using ClanPatch.Launcher.Services;
using ClanPatch.Shared;

namespace ClanPatch.Tests;

public class LocatorAndManifestTests
{
    internal static string MakeGameRoot(string parent)
    {
        var root = Path.Combine(parent, GameLocator.FolderName);
        Directory.CreateDirectory(Path.Combine(root, "system"));
        File.WriteAllText(Path.Combine(root, GameLocator.LauncherExe), "");
        return root;
    }

    [Fact]
    public void LocatorFindsTheRootFromTheExeUnderKnownFoldersAndOneLevelDown()
    {
        var drive = TestSetup.TempDir();
        var root = MakeGameRoot(Path.Combine(drive, "Games"));
        Assert.Equal(root, GameLocator.RootFromExe(Path.Combine(root, "system", "l2.exe")));
        Assert.Equal(root, GameLocator.FromCommonPaths([drive]));

        var other = TestSetup.TempDir();
        Assert.Null(GameLocator.FromCommonPaths([other]));
        Assert.Equal(MakeGameRoot(Path.Combine(other, "Mine")), GameLocator.FromCommonPaths([other]));
    }

    [Theory]
    [InlineData("v1.4.2-beta", "1.4.1", true)]
    [InlineData("1.4", "1.4.0", false)]
    [InlineData("1.4.0", "1.4.1", false)]
    [InlineData("1.2.3.4.5", "1.0", false)]
    [InlineData("2..0", "1.0", false)]
    [InlineData("2.0", "", false)]
    public void IsNewerComparesParsedVersionsAndNeverTakesABadOne(string candidate, string current, bool newer)
        => Assert.Equal(newer, ManifestVerifier.IsNewer(candidate, current));

    [Fact]
    public void TryParseDropsThePrefixAndTheSuffix()
    {
        Assert.True(ManifestVerifier.TryParse("v1.4.2-beta", out var version));
        Assert.Equal(new Version(1, 4, 2, 0), version);
    }

    [Fact]
    public void FileMatchesRejectsAWrongSizeOrAWrongHash()
    {
        var file = Path.Combine(TestSetup.TempDir(), "u.zip");
        File.WriteAllBytes(file, [1, 2, 3]);
        var manifest = new UpdateManifest("1.1.0", "u.zip", Signing.Sha256Hex([1, 2, 3]).ToUpperInvariant(), 3, false, "", 0);

        Assert.True(ManifestVerifier.FileMatches(file, manifest));
        Assert.False(ManifestVerifier.FileMatches(file, manifest with { Size = 4 }));
        Assert.False(ManifestVerifier.FileMatches(file, manifest with { Sha256 = Signing.Sha256Hex([1, 2, 4]) }));
    }
}
