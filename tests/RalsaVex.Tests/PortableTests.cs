/*
 * Exercises the portable-install side of the desktop app against real folders: building base ZIPs
 * from an installed terminal and its data folder, the base and instance registries, an install
 * that runs up to the chart-setup step, the golden image cache, EA parameter edits with a
 * relaunch, start-up repairs and health probes. Every test reads and writes under AppPaths roots,
 * which the constructor and Dispose both wipe, and Dispose also puts back the process-start hook
 * that one test replaces. Write, TerminalWithData and Snapshot build file trees and compare them
 * as sorted "relative=content" text.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Tests;

/// <summary>
/// Portable installs, MT5 bases and their registries live under AppPaths, which the API session
/// moves to a temp folder; each test starts and ends with those folders gone.
/// </summary>
[Collection(ApiSessionCollection.Name)]
public sealed class PortableTests : IDisposable
{
    /// <summary>
    /// Cleaning on the way in as well as out means leftovers from an aborted run cannot inflate
    /// registry counts or directory listings in the next test.
    /// </summary>
    public PortableTests() => Clean();

    public void Dispose()
    {
        // StartProcess is static, so the recorder installed by the EA-parameter test would
        // otherwise stay in place for every later test in the process.
        PortableInstallService.StartProcess = Process.Start;
        Clean();
    }

    private static void Clean()
    {
        // Deletes nothing unless LocalAppRoot is under the temp path, so if AppPaths was not
        // redirected the recursive deletes below never reach real user folders.
        if (!AppPaths.LocalAppRoot.StartsWith(Path.GetTempPath(), StringComparison.Ordinal)) return;
        foreach (var dir in new[] { AppPaths.PortableRoot, AppPaths.PortableRegistryRoot, AppPaths.PortableBasesRoot, AppPaths.PortableBasesRegistryRoot })
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        // Removing the cached golden image makes the golden test start from zero downloads.
        if (File.Exists(AppPaths.GoldenMt5CachePath)) File.Delete(AppPaths.GoldenMt5CachePath);
    }

    /// <summary>
    /// Calls the delegate inline on each Report, unlike Progress&lt;T&gt;, which posts through a
    /// captured SynchronizationContext or the thread pool; the status list is therefore complete
    /// and in order when the install call returns.
    /// </summary>
    private sealed class Reports<T>(Action<T> add) : IProgress<T>
    {
        public void Report(T value) => add(value);
    }

    /// <summary>
    /// Creates any missing parent folders, overwrites an existing file, and returns the full path
    /// so callers can read or delete it later.
    /// </summary>
    private static string Write(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>An installed terminal and its AppData data folder, which knows more servers.</summary>
    private static (string Terminal, string Data) TerminalWithData(TempDir temp)
    {
        // The install folder holds a one-server servers.dat, a .srv file, the user's expert and a
        // log; the data folder holds a fuller servers.dat and two Bases folders.
        var terminal = temp.Combine("MetaTrader 5");
        Write(terminal, "terminal64.exe", "exe");
        Write(terminal, "Config/servers.dat", "one server");
        Write(terminal, "Config/Broker-Demo.srv", "srv");
        // The expert and the log are files a built base must leave out; the ZIP listing in the
        // first test has neither.
        Write(terminal, "MQL5/Experts/own.ex5", "the user's own expert");
        Write(terminal, "Logs/20260101.log", "log");
        var data = temp.Combine("data");
        Write(data, "Config/servers.dat", "all the servers");
        Write(data, "Bases/Broker-Live/history.hcc", "history");
        // Bases/Default is also absent from the built ZIP and from the server list, while
        // Bases/Broker-Live is kept.
        Write(data, "Bases/Default/news.dat", "news");
        return (terminal, data);
    }

    /// <summary>
    /// Relative paths use the platform separator, which is why the install test builds its expected
    /// snapshot with Path.DirectorySeparatorChar.
    /// </summary>
    private static string Snapshot(string dir) => string.Join("\n", Directory
        .EnumerateFiles(dir, "*", SearchOption.AllDirectories).Order()
        .Select(f => Path.GetRelativePath(dir, f) + "=" + File.ReadAllText(f)));

    [Fact]
    public async Task A_base_built_from_a_terminal_is_a_zip_the_registry_lists_until_deleted()
    {
        using var temp = new TempDir();
        var (terminal, data) = TerminalWithData(temp);
        var registry = new PortableBaseRegistry();

        // The data folder is passed as an extra source; its files win over the terminal's, as the
        // servers.dat content check below shows.
        var entry = await new PortableBaseBuilder().BuildAsync(terminal, "Broker base", [data]);
        registry.Save(entry);

        Assert.Equal(entry.ZipPath, Assert.Single(registry.GetAll()).ZipPath);
        // The two names match the .srv file in the terminal and the Bases folder in the data
        // folder; Default is not reported as a server.
        Assert.Equal(["Broker-Demo", "Broker-Live"], entry.Servers);
        using (var zip = ZipFile.OpenRead(entry.ZipPath))
        {
            // Exactly four entries: the expert, the log and the Default news file are dropped, and
            // servers.dat comes from the data folder, not the terminal.
            Assert.Equal(["Bases/Broker-Live/history.hcc", "Config/Broker-Demo.srv", "Config/servers.dat", "terminal64.exe"],
                zip.Entries.Select(e => e.FullName).Order());
            using var reader = new StreamReader(zip.GetEntry("Config/servers.dat")!.Open());
            Assert.Equal("all the servers", reader.ReadToEnd());
        }

        // Deleting a base, as the MT5 Bases tab does: its ZIP and its entry.
        File.Delete(entry.ZipPath);
        registry.Remove(entry.Id);
        Assert.Empty(registry.GetAll());
        // With the ZIP deleted nothing else remains under the bases root, so the builder leaves no
        // working files there.
        Assert.Empty(Directory.EnumerateFileSystemEntries(AppPaths.PortableBasesRoot));
    }

    /// <summary>
    /// The chart-setup service (MQL5\Services\CloudSetup.ex5) is not in this build, so an install
    /// gets as far as that step and must then leave no trace.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_portable_install_from_a_base_installs_the_bot_then_stops_cleanly_at_chart_setup(bool previousInstall)
    {
        using var temp = new TempDir();
        using var world = new ManifestWorld("port-ai", "2.0.0");
        world.Release.Publish();
        var manifest = await world.Client().LoadAsync();
        var (terminal, data) = TerminalWithData(temp);
        var customBase = await new PortableBaseBuilder().BuildAsync(terminal, "Broker base", [data]);
        var registry = new PortableInstanceRegistry();
        // The folder name follows the "login_server" pattern that the seeded registry entry also
        // uses as its Id.
        var liveDir = Path.Combine(AppPaths.PortableRoot, "1001_Broker-Live");
        // When true, a prior install with its own cloud.ini and registry entry already exists, and
        // the failed install must leave both exactly as they were.
        if (previousInstall)
        {
            Write(liveDir, "Config/cloud.ini", "Login=1001");
            registry.Save(new PortableInstance { Id = "1001_Broker-Live", ProductId = "port-ai", InstallDir = liveDir });
        }
        // Captured before the install so the assertion can prove the registry gained or lost no
        // entries.
        var recordBefore = registry.GetAll().Select(i => i.InstallDir).ToList();
        var statuses = new List<string>();
        var bot = new BotConfig
        {
            ProductId = "port-ai", ProductName = "Bot port-ai", ExpertPath = @"Experts\EASY Bots\Bot port-ai.ex5",
            LicenseFileName = world.LicenseFileName, AccessId = "ACC-9", AccessKey = "KEY-9", Symbols = ["EURUSD"],
        };

        // The install is expected to fail with InvalidDataException; everything asserted
        // afterwards describes what it did before failing and what it cleaned up.
        var failure = await Assert.ThrowsAsync<InvalidDataException>(() =>
            new PortableInstallService(world.Installer(), new LicenseService(world.CommonFiles)).InstallMultiAsync(
                "full", "1001", "secret", "Broker-Live", [bot], manifest, null!, customBase, new(),
                new Reports<InstallStatus>(s => statuses.Add(s.Message)), null, CancellationToken.None));

        Assert.Contains("chart setup service", failure.Message);
        // The final status shows the failure came at chart setup, after signature verification and
        // the bot install had run.
        Assert.Equal("Installing chart setup service...", statuses[^1]);
        Assert.Contains("Verifying package signature...", statuses);
        // The install fills in the bot's mode, the manifest's 2.0.0 version and its template name
        // on the BotConfig passed in.
        Assert.Equal(("full", "2.0.0", "cloud_ea_0.tpl"), (bot.ModeId, bot.BotVersion, bot.TemplateName));
        // The license file lands in the shared common-files folder, outside the install directory,
        // and is not removed by the cleanup.
        Assert.Contains("AIAccessID:ACC-9", File.ReadAllText(Path.Combine(world.CommonFiles, world.LicenseFileName)));
        // No new install folder survives; with a prior install only its folder remains.
        Assert.Equal(previousInstall ? [liveDir] : [], Directory.GetDirectories(AppPaths.PortableRoot));
        Assert.Equal(recordBefore, registry.GetAll().Select(i => i.InstallDir));
        if (previousInstall)
            Assert.Equal("Config" + Path.DirectorySeparatorChar + "cloud.ini=Login=1001", Snapshot(liveDir));
    }

    [Fact]
    public async Task The_golden_image_is_fetched_once_through_the_signed_path_and_again_when_the_cached_copy_is_damaged()
    {
        using var world = new ManifestWorld("golden-ai");
        world.Release.Publish();
        var golden = (await world.Client().LoadAsync()).GoldenMt5!;
        var cache = new GoldenMt5CacheService(new SignedArtifactDownloadService(world.Release.Http, world.Keys.Store));
        // Counts requests for the golden URL alone, ignoring the manifest and signature fetches.
        int Fetches() => world.Release.Http.Requests.Count(r => r.RequestUri!.AbsoluteUri == golden.Url);

        await cache.EnsureCachedAsync(golden, null, CancellationToken.None);
        await cache.EnsureCachedAsync(golden, null, CancellationToken.None);
        // The second EnsureCachedAsync finds a good copy and does not download, so the count stays
        // at 1.
        Assert.Equal(("golden", 1), (File.ReadAllText(cache.CachePath), Fetches()));

        // Overwriting the cached bytes makes the next call treat the copy as damaged and fetch it
        // again, giving 2 requests and the original content back.
        File.WriteAllText(cache.CachePath, "damage");
        await cache.EnsureCachedAsync(golden, null, CancellationToken.None);
        Assert.Equal(("golden", 2), (File.ReadAllText(cache.CachePath), Fetches()));
    }

    [Fact]
    public void The_instance_registry_saves_finds_by_base_and_product_and_removes()
    {
        var registry = new PortableInstanceRegistry();
        // Instance 1 carries product fortress only through its second bot, not through ProductId.
        registry.Save(new PortableInstance { Id = "1_Srv", ProductId = "alpha", BaseId = "b1", Bots = [new() { ProductId = "alpha" }, new() { ProductId = "fortress" }] });
        registry.Save(new PortableInstance { Id = "2_Srv", ProductId = "beta", BaseId = "b1" });
        registry.Save(new PortableInstance { Id = "3_Srv", ProductId = "fortress" });

        Assert.Equal(["1_Srv", "2_Srv"], registry.GetByBase("b1").Select(i => i.Id).Order());
        // "Fortress" with a capital matches "fortress", so the product lookup ignores case and
        // searches both ProductId and each bot's ProductId: 1_Srv via its bot, 3_Srv directly.
        Assert.Equal(["1_Srv", "3_Srv"], registry.GetByProduct("Fortress").Select(i => i.Id).Order());
        // Bots are stored and read back in their original order.
        Assert.Equal("fortress", registry.Get("1_Srv")!.Bots[1].ProductId);

        registry.Remove("1_Srv");
        Assert.Null(registry.Get("1_Srv"));
        Assert.Equal(["2_Srv", "3_Srv"], registry.GetAll().Select(i => i.Id).Order());
    }

    [Fact]
    public void Editing_EA_parameters_rewrites_cloud_setup_json_and_relaunches_with_the_portable_command_line()
    {
        var dir = Path.Combine(AppPaths.PortableRoot, "7_Srv");
        Write(dir, "terminal64.exe", "");
        // NewsEnable starts at 0 and lines end in CRLF; the relaunch is expected to flip it to 1.
        var ini = Write(dir, "Config/cloud.ini", "[Common]\r\nLogin=7\r\nNewsEnable=0\r\n");
        // A leftover result file from an earlier run; the edit must delete it.
        var stale = Write(dir, "MQL5/Files/cloud_result.json", "{}");
        var instance = new PortableInstance
        {
            Id = "7_Srv", InstallDir = dir, ProductId = "alpha", EaParams = new() { SymbolSuffix = ".m" },
            Bots =
            [
                new() { ProductId = "alpha", ProductName = "Alpha", TemplateName = "cloud_ea_0.tpl", Symbols = ["EURUSD"], EaParams = new() { SymbolSuffix = ".m" } },
                new() { ProductId = "nova", ProductName = "Nova", IsIndicator = true },
                new() { ProductId = "fortress", ProductName = "Fortress", TemplateName = "cloud_ea_2.tpl", Symbols = ["AUDNZD"], EaParams = new() { SymbolSuffix = ".f" } },
            ],
        };
        ProcessStartInfo? started = null;
        // The recorder returns no process, so nothing is launched and the captured start info can
        // be inspected.
        PortableInstallService.StartProcess = psi => { started = psi; return null; };

        // Only product alpha's bot gets the new parameters and symbols; the other bots keep their
        // own settings.
        PortableInstallService.UpdateEaParams(instance, new Product { Id = "alpha", Name = "Alpha" },
            new PortableEaParams { CloudSetType = 3, MmOverride = true, Lot = 0.1 }, ["GBPUSD", "USDJPY"]);

        var setup = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "MQL5", "Files", "cloud_setup.json")))!;
        Assert.Equal(2, (int)setup["version"]!);
        // Nova, an indicator with no template, gets no setup entry; alpha takes the new symbols
        // and keeps its suffix, while fortress keeps AUDNZD and ".f".
        Assert.Equal("""[{"template":"cloud_ea_0.tpl","symbols":["GBPUSD","USDJPY"],"suffix":".m"},{"template":"cloud_ea_2.tpl","symbols":["AUDNZD"],"suffix":".f"}]""",
            setup["setups"]!.ToJsonString());
        var templates = Path.Combine(dir, "MQL5", "Profiles", "Templates");
        // CloudSetType reaches the fortress template too, so that setting is written to every bot
        // template, not just alpha's.
        Assert.Contains("InpCloudSetType=3\r\n", File.ReadAllText(Path.Combine(templates, "cloud_ea_2.tpl")));
        // Lot 0.1 is written with two decimals as 0.10, and only alpha's template gets money
        // settings because only its edit set MmOverride.
        Assert.Contains("InpMoney_Lot=0.10\r\n", File.ReadAllText(Path.Combine(templates, "cloud_ea_0.tpl")));
        Assert.DoesNotContain("InpMoney_", File.ReadAllText(Path.Combine(templates, "cloud_ea_2.tpl")));
        Assert.False(File.Exists(stale));

        Assert.Equal(Path.Combine(dir, "terminal64.exe"), started!.FileName);
        // The terminal is started in portable mode with the quoted full path of the instance's
        // cloud.ini.
        Assert.Equal($"/portable /config:\"{ini}\"", started.Arguments);
        Assert.Equal((dir, false), (started.WorkingDirectory, started.UseShellExecute));
        Assert.Contains("NewsEnable=1\r\n", File.ReadAllText(ini));
        // A fresh registry reads LastLaunched back from disk, so UpdateEaParams saved the instance
        // after launching.
        Assert.NotNull(new PortableInstanceRegistry().Get("7_Srv")!.LastLaunched);
    }

    [Fact]
    public void The_start_up_repairs_change_an_instance_that_needs_them_and_leave_a_current_one_alone()
    {
        // Each instance gets a single-bot template, a cloud.ini and a result file, all under the
        // portable root.
        PortableInstance Instance(string id, string tpl, string ini)
        {
            var dir = Path.Combine(AppPaths.PortableRoot, id);
            Write(dir, "MQL5/Profiles/Templates/cloud_ea.tpl", tpl);
            Write(dir, "Config/cloud.ini", ini);
            Write(dir, "MQL5/Files/cloud_result.json", "{}");
            return new PortableInstance { Id = id, InstallDir = dir, ProductId = "alpha" };
        }
        // This instance needs both repairs: API host mode 1 and news disabled.
        var old = Instance("1_Old", "InpApiHostMode=1", "[Common]\nLogin=1\nNewsEnable=0\n");
        // Already current: mode 0 and news enabled, so no repair should touch its files.
        var current = Instance("2_New", "InpApiHostMode=0", "[Common]\nNewsEnable=1\n");
        var currentFiles = Snapshot(current.InstallDir);
        var product = new Product { Id = "alpha", Name = "Alpha" };

        // Returns how many instances it changed: only the old one.
        Assert.Equal(1, PortableInstallService.MigrateApiHostModeIfNeeded([(old, product), (current, product)]));
        Assert.Equal(new PortableInstallService.NewsServiceRetrofit(1, 0, 0), PortableInstallService.EnableNewsService([old, current]));
        // Without the service binary in this build the chart-setup repair provisions nothing and
        // leaves both installations as they were.
        Assert.Equal(0, PortableInstallService.RepairChartSetupService([old, current]));

        var tpl = File.ReadAllText(Path.Combine(old.InstallDir, "MQL5", "Profiles", "Templates", "cloud_ea.tpl"));
        // The migrated template is rewritten whole with CRLF lines, including an expert path built
        // from the product name.
        Assert.Contains("path=Experts\\EASY Bots\\Alpha.ex5\r\n", tpl);
        Assert.Contains("InpApiHostMode=0\r\n", tpl);
        // Only the NewsEnable value changes; the ini keeps its LF line endings and the login line.
        Assert.Equal("[Common]\nLogin=1\nNewsEnable=1\n", File.ReadAllText(Path.Combine(old.InstallDir, "Config", "cloud.ini")));
        // Unlike the parameter edit, the repairs leave the result file in place.
        Assert.True(File.Exists(Path.Combine(old.InstallDir, "MQL5", "Files", "cloud_result.json")));
        Assert.Equal(currentFiles, Snapshot(current.InstallDir));
        // A second pass over the repaired instance changes nothing.
        Assert.Equal(0, PortableInstallService.MigrateApiHostModeIfNeeded([(old, product)]));

        // Several bots in one terminal each have a template of their own name.
        var multi = Instance("3_Multi", "", "");
        // With Bots set, the migration looks at each bot's own template rather than the single
        // cloud_ea.tpl.
        multi.Bots = [new BotConfig { ProductName = "Alpha", TemplateName = "cloud_ea_0.tpl" }];
        var botTpl = Write(multi.InstallDir, "MQL5/Profiles/Templates/cloud_ea_0.tpl", "InpApiHostMode=1");
        // Counts 1 for this instance and rewrites the bot's template to mode 0.
        Assert.Equal(1, PortableInstallService.MigrateApiHostModeIfNeeded([(multi, product)]));
        Assert.Contains("InpApiHostMode=0\r\n", File.ReadAllText(botTpl));
    }

    [Fact]
    public void Health_reports_a_missing_terminal_or_expert()
    {
        var dir = Path.Combine(AppPaths.PortableRoot, "5_Srv");
        var instance = new PortableInstance { Id = "5_Srv", BrokerLogin = "5", InstallDir = dir };

        // With no install folder at all, the probe reports Missing.
        Assert.Equal(PortableInstallPresence.Missing, PortableInstallHealth.Probe(instance));
        Directory.CreateDirectory(dir);
        // A folder without terminal64.exe counts as Incomplete, and RequireDeployTarget refuses it
        // with that presence on the exception.
        var unavailable = Assert.Throws<PortableInstanceUnavailableException>(() => PortableInstallHealth.RequireDeployTarget(instance));
        Assert.Equal(PortableInstallPresence.Incomplete, unavailable.Presence);
        Write(dir, "terminal64.exe", "");
        // Once the terminal exists, the deploy target's data directory is the install folder
        // itself.
        Assert.Equal(dir, PortableInstallHealth.RequireDeployTarget(instance).DataDirectory);

        Write(dir, "MQL5/Experts/EASY Bots/Alpha.ex5", "expert");
        PackageInstallService.VerifyAndStampBotVersion(dir, null, "Alpha", "1.2.0");
        // The stamped 1.2.0 is shown and flagged as verified, in place of the fallback 1.0.0.
        Assert.Equal(new("1.2.0", true), BotVersionMarker.ResolveForDisplay(dir, null, "Alpha", "1.0.0", present: true));
        Directory.Delete(Path.Combine(dir, "MQL5", "Experts"), recursive: true);
        // With the expert folder gone, the stamp is no longer used and the fallback 1.0.0 comes
        // back unverified.
        Assert.Equal(new("1.0.0", false), BotVersionMarker.ResolveForDisplay(dir, null, "Alpha", "1.0.0", present: true));
    }
}
