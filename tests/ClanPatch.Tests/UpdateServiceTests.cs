/*
 * Self-update against a signed manifest made in the test: download and check, the hash mismatch,
 * the versions it leaves alone, and the report of the previous attempt.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using ClanPatch.Launcher.Services;
using ClanPatch.Shared;

namespace ClanPatch.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// These bytes are what the fake server returns for every request that is not the manifest, and
    /// they set the manifest's default hash and length.
    /// </summary>
    private static readonly byte[] Package = [1, 2, 3, 4];
    private static string Pending => Path.Combine(AppPaths.UpdatesDir, "pending.json");

    /// <summary>
    /// Each test builds its own Setup, with a cleared data folder, an event queue, a new key and a
    /// fake server. Downloads counts every request other than the manifest.
    /// </summary>
    private sealed class Setup
    {
        public readonly AppSettings Settings = new();
        public readonly EventQueue Events;
        public readonly UpdateService Update;
        public int Downloads;

        /// <summary>
        /// The SHA-256 of hashed goes into the manifest, so passing anything other than Package
        /// makes the download fail its hash check.
        /// </summary>
        public Setup(string version, byte[]? hashed = null)
        {
            // Clearing first keeps files from an earlier test, such as pending.json, out of this
            // one.
            TestSetup.ClearData();
            Events = new EventQueue();
            // The key lives only for the constructor: it seals the manifest, and its public PEM
            // goes to UpdateService, so the service verifies with the matching key.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var manifest = Signing.Seal(key, new UpdateManifest(version, "/files/u.zip", Signing.Sha256Hex(hashed ?? Package), Package.Length, false, "", 0));
            var server = new ServerClient(["http://s"], new Answer(req =>
            {
                // Any other path counts as the package download.
                if (req.RequestUri!.AbsolutePath == "/api/v1/update/latest") return Answer.Json(manifest);
                Downloads++;
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) };
            }));
            Update = new UpdateService(server, key.ExportSubjectPublicKeyInfoPem(), Settings, Events);
        }
    }

    [Fact]
    public async Task ANewerSignedUpdateIsDownloadedCheckedAndRecordedAsPending()
    {
        var setup = new Setup("1.1.0");
        await setup.Update.CheckAndApplyAsync(CancellationToken.None);

        // The package is saved under UpdatesDir, named by the manifest version, and pending.json
        // records that version.
        Assert.Equal(Package, File.ReadAllBytes(Path.Combine(AppPaths.UpdatesDir, "update-1.1.0.zip")));
        Assert.Contains("1.1.0", File.ReadAllText(Pending));
    }

    [Fact]
    public async Task AHashMismatchDeletesTheDownloadAndReportsTheVersion()
    {
        var setup = new Setup("1.1.0", hashed: [9]);

        Assert.Equal(UpdateOutcome.Skipped, await setup.Update.CheckAndApplyAsync(CancellationToken.None));
        // After a mismatch, UpdatesDir holds no files and the queue holds exactly one event,
        // UpdateFailed, carrying the version.
        Assert.Empty(Directory.GetFiles(AppPaths.UpdatesDir));
        var failed = Assert.Single(setup.Events.Peek());
        Assert.Equal(EventTypes.UpdateFailed, failed.Type);
        Assert.Equal("1.1.0", failed.Data["version"]);
    }

    [Fact]
    public async Task TheRunningOrAOnceFailedVersionIsNotDownloaded()
    {
        // A manifest naming the running version gives UpToDate without a download.
        var running = new Setup(AppPaths.CurrentVersion);
        Assert.Equal(UpdateOutcome.UpToDate, await running.Update.CheckAndApplyAsync(CancellationToken.None));
        Assert.Equal(0, running.Downloads);

        var failedBefore = new Setup("1.1.0");
        // A version already recorded as failed is skipped before any download.
        failedBefore.Settings.FailedUpdateVersion = "1.1.0";
        Assert.Equal(UpdateOutcome.Skipped, await failedBefore.Update.CheckAndApplyAsync(CancellationToken.None));
        Assert.Equal(0, failedBefore.Downloads);
    }

    [Fact]
    public void ThePreviousAttemptIsReportedAppliedOnlyWhenItsVersionIsRunning()
    {
        // Case one: pending.json names the running version, so the service reports UpdateApplied
        // and FailedUpdateVersion stays null. Case two: it names 1.1.0, so the service reports
        // UpdateFailed and records 1.1.0. In both cases pending.json is removed.
        foreach (var (version, reported) in new[] { (AppPaths.CurrentVersion, EventTypes.UpdateApplied), ("1.1.0", EventTypes.UpdateFailed) })
        {
            var setup = new Setup(version);
            Directory.CreateDirectory(AppPaths.UpdatesDir);
            // Only a version property is written, which is all the report needs here.
            File.WriteAllText(Pending, JsonSerializer.Serialize(new { version }));

            setup.Update.ReportPreviousAttempt();

            Assert.Equal(reported, Assert.Single(setup.Events.Peek()).Type);
            Assert.Equal(reported == EventTypes.UpdateFailed ? version : null, setup.Settings.FailedUpdateVersion);
            Assert.False(File.Exists(Pending));
        }
    }
}
