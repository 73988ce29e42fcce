/*
 * Covers the three stages of self-update: staging a signed installer behind a policy of canonical
 * process, dwell time, cohort rollout, metered network, free disk and a failure latch; applying a
 * staged build over the canonical executable with rollback and recovery; and migrating to a
 * bootstrapper with a shortcut. Helpers build a signed release served by a fake HTTP layer and
 * wire each service to paths inside a TempDir, with a fixed clock so dwell and cohort decisions
 * repeat. Staging and apply share the su folder's state.json, staged.exe and its receipt, and
 * StageForApplyAsync prepares what apply expects staging to have left.
 */
using System.Text;
using RalsaVex.Desktop.Services;
using RalsaVex.UpdateContract;

namespace RalsaVex.Tests
{
    /// <summary>Staging and logging write under AppPaths, which the API session moves to a temp folder.</summary>
    [Collection(ApiSessionCollection.Name)]
    public class SelfUpdateTests
    {
        /// <summary>
        /// Two distinct byte images let every assertion tell which build ended up in which file.
        /// </summary>
        private static readonly byte[] OldImage = Encoding.UTF8.GetBytes("old build");
        private static readonly byte[] NewImage = Encoding.UTF8.GetBytes("new build 2.0.0");

        /// <summary>
        /// Returns the same instant on every call, so first-seen ages and receipt checks do not
        /// drift during a test.
        /// </summary>
        private sealed class FixedClock(DateTimeOffset now) : TimeProvider
        {
            public override DateTimeOffset GetUtcNow() => now;
        }

        /// <summary>
        /// Writes a text file instead of a real shortcut so the test can read back the target path.
        /// </summary>
        private sealed class TestShellLinks : IShellLinkFileFactory
        {
            public void Create(string path, string targetPath) =>
                File.WriteAllText(path, "shell link -> " + targetPath);
        }

        private static SignedRelease Release(TestKeys keys)
        {
            var release = new SignedRelease(keys);
            release.AddProduct("alpha", "Alpha", "1.0.0", Encoding.UTF8.GetBytes("package"));
            return release;
        }

        /// <summary>
        /// The same fake HTTP client serves both client slots, and the manifest receipt is kept
        /// inside the test folder.
        /// </summary>
        private static ManifestClient Manifests(SignedRelease release, TimeProvider clock, TempDir dir) =>
            new(release.Keys.Store, clock, release.Http.Client, release.Http.Client, dir.Combine("manifest.receipt.json"));

        private static SignedArtifactDownloadService Downloads(SignedRelease release) =>
            new(release.Http, release.Keys.Store);

        // ---- staging ----

        private static SelfUpdateStagingService Staging(SignedRelease release, FixedClock clock, TempDir dir) =>
            new(ct => Manifests(release, clock, dir).LoadVerifiedAsync(ct), Downloads(release), release.Keys.Store,
                () => false, clock, dir.Combine("su", "staged.exe"), dir.Combine("su", "staged.receipt.json"),
                dir.Combine("su", "state.json"), dir.Combine("su", "self-update.lock"), isCanonicalProcess: () => true);

        /// <summary>Publishes installer 9.0.0 and dates its first sighting past the dwell and every cohort step.</summary>
        private static string PublishInstaller(SignedRelease release, FixedClock clock, TempDir dir, TestKeys? sidecarSigner = null)
        {
            var installer = release.Artifact("installer", "9.0.0", NewImage, "setup.exe", serve: sidecarSigner is null);
            var url = (string)installer["url"]!;
            if (sidecarSigner is not null)
                release.Http.Add(url, NewImage).Add(url + ".sig", sidecarSigner.Sidecar(NewImage));
            release.Extra["installer"] = installer;
            release.Publish();

            var sha = TestKeys.Sha256Hex(NewImage);
            // Written to the same state.json the staging service reads, with the first sighting
            // four days before the fixed clock's now.
            var state = new SelfUpdateState { CohortSeed = "seed" };
            state.NoteFirstSeen(sha, clock.GetUtcNow().AddDays(-4));
            state.Save(dir.Combine("su", "state.json"));
            return sha;
        }

        [Fact]
        public async Task StagingDownloadsTheSignedInstallerAndWritesItsReceipt()
        {
            using var keys = new TestKeys();
            using var dir = new TempDir();
            var clock = new FixedClock(DateTimeOffset.UtcNow);
            var release = Release(keys);
            var sha = PublishInstaller(release, clock, dir);

            // The staging decision allows download, so this runs the full download, signature
            // check and receipt write.
            var outcome = await Staging(release, clock, dir).TryStageAsync(CancellationToken.None);

            Assert.Equal(SelfUpdateDecision.WillDownload, outcome.Decision);
            Assert.Null(outcome.FailureReason);
            Assert.Equal(NewImage, File.ReadAllBytes(dir.Combine("su", "staged.exe")));
            // The receipt must verify against the release keys and the staged bytes and name the
            // 9.0.0 installer.
            var cached = await new VerifiedCacheReceiptStore(dir.Combine("su", "staged.receipt.json"), keys.Store)
                .LoadAndVerifyInstallerAsync(dir.Combine("su", "staged.exe"));
            Assert.Equal("9.0.0", cached.Installer.Version);
            // The state records which installer hash is staged, tying state.json to staged.exe.
            Assert.Equal(sha, SelfUpdateState.Load(dir.Combine("su", "state.json")).StagedSha256);
        }

        [Fact]
        public async Task StagingRefusesAnInstallerWithABadSignature()
        {
            using var keys = new TestKeys();
            using var otherKeys = new TestKeys();
            using var dir = new TempDir();
            var clock = new FixedClock(DateTimeOffset.UtcNow);
            var release = Release(keys);
            // The image is served intact but its .sig comes from unrelated keys.
            PublishInstaller(release, clock, dir, sidecarSigner: otherKeys);

            var outcome = await Staging(release, clock, dir).TryStageAsync(CancellationToken.None);

            Assert.Equal("signature", outcome.FailureReason);
            // A failed signature leaves neither a staged file nor a receipt behind.
            Assert.False(File.Exists(dir.Combine("su", "staged.exe")));
            Assert.False(File.Exists(dir.Combine("su", "staged.receipt.json")));
            var state = SelfUpdateState.Load(dir.Combine("su", "state.json"));
            Assert.Null(state.StagedSha256);
            // The failure is counted against the state so repeated failures can latch.
            Assert.Equal(1, state.ConsecutiveFailures);
        }

        /// <summary>
        /// Rows differ from a baseline of canonical, 100 hours, unmetered and 300 free bytes in one
        /// input each; in the cohort rows percentile 23 is above the 30-hour ceiling of 10, so it
        /// waits, and below the 60-hour ceiling of 50, so it downloads.
        /// </summary>
        [Theory]
        [InlineData(false, 100, false, 300, SelfUpdateDecision.NotCanonical)]
        [InlineData(true, 1, false, 300, SelfUpdateDecision.DwellWait)]
        [InlineData(true, 30, false, 300, SelfUpdateDecision.CohortWait)] // percentile 23, ceiling 10
        [InlineData(true, 60, false, 300, SelfUpdateDecision.WillDownload)] // ceiling 50
        [InlineData(true, 100, true, 300, SelfUpdateDecision.MeteredSkip)]
        [InlineData(true, 100, false, 299, SelfUpdateDecision.DiskSkip)] // needs 3 x 100 bytes
        public void PolicyDecidesStaging(bool canonical, int hoursSinceFirstSeen, bool metered, long freeBytes,
            SelfUpdateDecision expected)
        {
            var now = DateTimeOffset.UtcNow;
            var sha = new string('a', 64);
            var state = new SelfUpdateState { CohortSeed = "seed" };
            state.NoteFirstSeen(sha, now.AddHours(-hoursSinceFirstSeen));

            // Running 1.0.0 against offered 2.0.0, with a 100-byte artifact.
            var decision = SelfUpdatePolicy.DecideStaging(state, canonical, sha, "2.0.0", "1.0.0",
                metered, freeBytes, artifactSizeBytes: 100, now);

            Assert.Equal(expected, decision);
        }

        [Fact]
        public void ThreeFailuresLatchOnlyTheirOwnInstaller()
        {
            var now = DateTimeOffset.UtcNow;
            string first = new('a', 64), next = new('b', 64);
            var state = new SelfUpdateState { CohortSeed = "seed" };
            state.NoteFirstSeen(first, now.AddHours(-100));
            // Both hashes have been seen long enough, so only their failure counts can separate
            // their decisions.
            state.NoteFirstSeen(next, now.AddHours(-100));
            SelfUpdateDecision Decide(string sha) => SelfUpdatePolicy.DecideStaging(state, true, sha, "2.0.0", "1.0.0",
                false, 300, artifactSizeBytes: 100, now);

            // Three recorded failures latch this installer.
            for (var i = 0; i < 3; i++) state.RecordFailure(first, now);
            Assert.Equal(SelfUpdateDecision.Latched, Decide(first));
            state.RecordFailure(next, now);

            // One failure on another hash neither latches it nor inherits the first hash's count.
            Assert.Equal(SelfUpdateDecision.WillDownload, Decide(next));
        }

        // ---- apply ----

        private sealed class ApplyLayout(TempDir dir)
        {
            /// <summary>
            /// The canonical executable and the bootstrapper receipt live in app, the staged items
            /// in su.
            /// </summary>
            public string Canonical { get; } = dir.Combine("app", "EvsaRa.exe");
            public string Staged { get; } = dir.Combine("su", "staged.exe");
            public string Receipt { get; } = dir.Combine("su", "staged.receipt.json");
            public string State { get; } = dir.Combine("su", "state.json");
            /// <summary>
            /// Settable so the rollback test can point it at a folder that does not exist.
            /// </summary>
            public string BootstrapperReceipt { get; set; } = dir.Combine("app", "verified-installer-receipt.json");

            /// <summary>
            /// The running version is fixed at 1.0.0, which decides the upgrade direction and the
            /// from-version in the outcome.
            /// </summary>
            public SelfUpdateApplyService Service(TestKeys keys, TimeProvider clock) =>
                new(keys.Store, clock, Canonical, Staged, Receipt, State, dir.Combine("su", "self-update.lock"),
                    dir.Combine("app", "bootstrapper.lock"), dir.Combine("cache", "manifest.receipt.json"),
                    BootstrapperReceipt, isCanonicalProcess: () => true, runningVersion: "1.0.0");
        }

        /// <summary>The running image is 1.0.0; 2.0.0 is staged with the receipt of a verified manifest.</summary>
        private static async Task<ApplyLayout> StageForApplyAsync(TestKeys keys, TimeProvider clock, TempDir dir)
        {
            var layout = new ApplyLayout(dir);
            Directory.CreateDirectory(Path.GetDirectoryName(layout.Canonical)!);
            Directory.CreateDirectory(Path.GetDirectoryName(layout.Staged)!);
            File.WriteAllBytes(layout.Canonical, OldImage);
            File.WriteAllBytes(layout.Staged, NewImage);

            var release = Release(keys);
            // Not served because apply never downloads; it only checks the staged file against the
            // receipt.
            release.Extra["installer"] = release.Artifact("installer", "2.0.0", NewImage, "setup.exe", serve: false);
            var manifest = release.ManifestBytes();
            var verified = SignedManifestVerifier.Verify(manifest, keys.Envelope(manifest), keys.Store, clock);
            // The sidecar is computed over NewImage, so the receipt holds only while staged.exe
            // keeps those exact bytes.
            await new VerifiedCacheReceiptStore(layout.Receipt, keys.Store).SaveInstallerAsync(verified, keys.Sidecar(NewImage));
            return layout;
        }

        [Fact]
        public async Task ApplySwapsTheStagedBuildInAndPurgesTheDisplacedImage()
        {
            using var keys = new TestKeys();
            using var dir = new TempDir();
            var clock = new FixedClock(DateTimeOffset.UtcNow);
            var layout = await StageForApplyAsync(keys, clock, dir);
            var service = layout.Service(keys, clock);

            var outcome = await service.TryApplyAsync(CancellationToken.None);

            Assert.Equal(SelfUpdateApplyResult.Applied, outcome.Result);
            Assert.Equal(SelfUpdateApplyDirection.Upgrade, outcome.Direction);
            Assert.Equal(("1.0.0", "2.0.0"), (outcome.FromVersion, outcome.ToVersion));
            Assert.Equal(NewImage, File.ReadAllBytes(layout.Canonical));
            // The staged receipt has moved from su to the bootstrapper receipt path in app.
            Assert.True(File.Exists(layout.BootstrapperReceipt));
            Assert.False(File.Exists(layout.Receipt));
            Assert.Equal(7, SelfUpdateState.Load(layout.State).AppliedReleaseSequence);
            // The displaced 1.0.0 image is kept beside the canonical path under a previous-* name
            // until purged.
            var previous = Assert.Single(Directory.GetFiles(dir.Combine("app"), "EvsaRa.exe.previous-*"));
            Assert.Equal(OldImage, File.ReadAllBytes(previous));

            service.PurgeDisplacedImages();
            Assert.Empty(Directory.GetFiles(dir.Combine("app"), "EvsaRa.exe.previous-*"));
        }

        [Fact]
        public async Task ApplyRollsBackWhenTheSwapFails()
        {
            using var keys = new TestKeys();
            using var dir = new TempDir();
            var clock = new FixedClock(DateTimeOffset.UtcNow);
            var layout = await StageForApplyAsync(keys, clock, dir);
            // The installer receipt cannot be promoted into a folder that does not exist.
            layout.BootstrapperReceipt = dir.Combine("missing", "verified-installer-receipt.json");

            var outcome = await layout.Service(keys, clock).TryApplyAsync(CancellationToken.None);

            Assert.Equal(SelfUpdateApplyResult.RolledBack, outcome.Result);
            // Rollback puts the old image back and keeps the new build aside under a rejected-*
            // name.
            Assert.Equal(OldImage, File.ReadAllBytes(layout.Canonical));
            Assert.Equal(NewImage, File.ReadAllBytes(Assert.Single(Directory.GetFiles(dir.Combine("app"), "EvsaRa.exe.rejected-*"))));
            Assert.Equal(1, SelfUpdateState.Load(layout.State).ConsecutiveFailures);
        }

        [Fact]
        public async Task ApplyRefusesAStagedFileThatNoLongerMatchesItsReceipt()
        {
            using var keys = new TestKeys();
            using var dir = new TempDir();
            var clock = new FixedClock(DateTimeOffset.UtcNow);
            var layout = await StageForApplyAsync(keys, clock, dir);
            // Changing the staged bytes after the receipt was written breaks the match.
            File.WriteAllBytes(layout.Staged, Encoding.UTF8.GetBytes("new build 2.0.1"));

            var outcome = await layout.Service(keys, clock).TryApplyAsync(CancellationToken.None);

            // Verification failure counts as nothing to do rather than a rollback, and the
            // canonical image is never touched.
            Assert.Equal((SelfUpdateApplyResult.NothingToDo, "verify_failed"), (outcome.Result, outcome.Reason));
            Assert.Equal(OldImage, File.ReadAllBytes(layout.Canonical));
        }

        [Fact]
        public void RecoveryRestoresAMissingCanonicalImage()
        {
            using var dir = new TempDir();
            using var keys = new TestKeys();
            var layout = new ApplyLayout(dir);
            Directory.CreateDirectory(dir.Combine("app"));
            // Only a previous-* copy exists, as after a swap interrupted between moving the old
            // image out and the new one in.
            File.WriteAllBytes(layout.Canonical + ".previous-1", OldImage);

            layout.Service(keys, TimeProvider.System).RecoverCanonicalIfMissing();

            Assert.Equal(OldImage, File.ReadAllBytes(layout.Canonical));
        }

        // ---- launcher migration ----

        private static BootstrapperMigrationService Migration(SignedRelease release, TempDir dir) =>
            new(ct => Manifests(release, new FixedClock(DateTimeOffset.UtcNow), dir).LoadAsync(ct),
                (artifact, version, destination, ct) =>
                    Downloads(release).DownloadVerifiedFileAsync(artifact, version, destination, null, ct),
                new AtomicBootstrapperShortcutInstaller(new TestShellLinks()),
                dir.Combine("Bootstrapper", "RalsaVexSetup.exe"),
                dir.Combine("Programs", "RalsaVex Setup.lnk"));

        [Fact]
        public async Task MigrationInstallsTheBootstrapperAndWritesItsShortcut()
        {
            using var keys = new TestKeys();
            using var dir = new TempDir();
            var release = Release(keys);
            var launcher = Encoding.UTF8.GetBytes("bootstrapper 1.3.0");
            release.Extra["bootstrapper"] = release.Artifact("bootstrapper", "1.3.0", launcher, "RalsaVexSetup.exe");
            // The required minimum equals the offered version, so the 1.3.0 bootstrapper is
            // accepted.
            release.Extra["minBootstrapperVersion"] = "1.3.0";
            release.Publish();

            var result = await Migration(release, dir).EnsureInstalledAsync();

            Assert.True(result.LauncherUpdated);
            Assert.Equal(launcher, File.ReadAllBytes(result.LauncherPath));
            Assert.Equal("shell link -> " + result.LauncherPath, File.ReadAllText(result.ShortcutPath));
        }

        [Fact]
        public async Task MigrationRefusesABootstrapperBelowTheMigrationMinimum()
        {
            using var keys = new TestKeys();
            using var dir = new TempDir();
            var release = Release(keys);
            // No minimum is published here, yet 1.2.9 is still refused, so the service has a lower
            // bound of its own.
            release.Extra["bootstrapper"] = release.Artifact("bootstrapper", "1.2.9", Encoding.UTF8.GetBytes("old"), "RalsaVexSetup.exe");
            release.Publish();

            await Assert.ThrowsAsync<UpdateSecurityException>(() => Migration(release, dir).EnsureInstalledAsync());

            // The refusal happens before anything is written: no launcher and no shortcut.
            Assert.False(File.Exists(dir.Combine("Bootstrapper", "RalsaVexSetup.exe")));
            Assert.False(File.Exists(dir.Combine("Programs", "RalsaVex Setup.lnk")));
        }
    }
}
