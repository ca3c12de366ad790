/*
 * Drives the built launcher as separate processes under Mono, through TestSupport.Run and
 * TestSupport.Start, and checks what it leaves on disk: cosmetic files put back or reinstalled,
 * copies in the central Programs/DorviRa folder, the build registry and crash-report markers. Each
 * test makes its own temporary build folder with TestSupport.MakeBuildFolder, so no files are
 * shared between tests. A separate data folder, passed as XDG_DATA_HOME, keeps the launcher's
 * per-user storage inside the test. The last two tests call BuildDescriptor and LauncherConfig in
 * process instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ValsaLor;
using Xunit;

namespace DorviRa.Tests
{
    /// <summary>
    /// ValsaLor.exe: its starts, the commands the updater runs, and the rules a build rests on.
    /// </summary>
    public class LauncherTests
    {
        /// <summary>
        /// Runs --self-test with the environment variable pointing the build root at the launcher's
        /// own output folder. Both exit code 0 and an "&lt;name&gt;: OK" line for each of the six
        /// components are required. The captured output is the failure message, so a failing check
        /// shows what was printed.
        /// </summary>
        [Fact]
        public void SelfTestPassesEveryCheck()
        {
            string output;
            int code = TestSupport.Run(TestSupport.Launcher, "--self-test", out output,
                environment: new Dictionary<string, string> { { "BOOSTPLUS_COSMETICS_TEST_BUILD_ROOT", TestSupport.LauncherOutput } });
            Assert.True(code == 0, output);
            foreach (string name in new[] { "CrashAnalyzer", "BuildRegistry", "ClientUpdateManager", "CoreStartupBridge", "CosmeticManager", "CosmeticsForm" })
                Assert.Contains(name + ": OK", output);
        }

        /// <summary>
        /// Prepare puts the originals back and keeps the selection; reapply installs it again;
        /// the legacy restore-all works on its working folder.
        /// </summary>
        [Fact]
        public void CosmeticsCommandsPrepareReapplyAndRestore()
        {
            string root = TestSupport.MakeBuildFolder();
            string model = Path.Combine(root, "cstrike", "models", "player", "arctic", "arctic.mdl");
            string original = File.ReadAllText(model);
            string pack = TestSupport.TempDirectory("pack");
            string custom = Path.Combine(pack, "cstrike", "models", "player", "arctic", "arctic.mdl");
            Directory.CreateDirectory(Path.GetDirectoryName(custom));
            File.WriteAllText(custom, "custom arctic");
            // Applying the imported player profile from the pack folder replaces arctic.mdl in the
            // build with the custom text. The next assertion confirms that starting state before
            // any command runs.
            new CosmeticManager(root).ApplyImported(CosmeticCatalog.Find("players-import"), pack);
            Assert.Equal("custom arctic", File.ReadAllText(model));
            string output;

            // Prepare must restore the original model but leave players-import recorded as the
            // selection, because reapply reads that selection to know what to install again.
            Assert.True(TestSupport.Run(TestSupport.Launcher, "--cosmetics-prepare-update --root \"" + root + "\"", out output) == 0, output);
            Assert.Equal(original, File.ReadAllText(model));
            Assert.Equal("players-import", new CosmeticManager(root).SelectedProfile("players"));

            // Reapply reads the kept selection and installs the custom model again.
            Assert.True(TestSupport.Run(TestSupport.Launcher, "--cosmetics-reapply-after-update --root \"" + root + "\"", out output) == 0, output);
            Assert.Equal("custom arctic", File.ReadAllText(model));

            // No --root here: root is passed as the working-directory argument. Afterwards the
            // selection must also read players-classic, not only the file be original.
            Assert.True(TestSupport.Run(TestSupport.Launcher, "--cosmetics-restore-all", out output, root) == 0, output);
            Assert.Equal(original, File.ReadAllText(model));
            Assert.Equal("players-classic", new CosmeticManager(root).SelectedProfile("players"));

            // A --root that does not exist must give a non-zero exit code; only the code is
            // checked.
            Assert.NotEqual(0, TestSupport.Run(TestSupport.Launcher, "--cosmetics-prepare-update --root \"" + Path.Combine(root, "missing") + "\"", out output));
        }

        /// <summary>
        /// Started from a game folder, the launcher copies its core files into
        /// Programs/DorviRa, registers the build and hands over to that copy.
        /// </summary>
        [Fact]
        public void StartFromBuildFolderMovesToCentralCopy()
        {
            string root = TestSupport.MakeBuildFolder();
            string data = TestSupport.TempDirectory("data");
            try
            {
                // Empty arguments and the build folder as working directory start it the way a
                // user would. The first process must exit with 0 within 60 seconds after handing
                // over, and Programs and BoostPlus are created under the data folder given as
                // XDG_DATA_HOME.
                using (var process = TestSupport.Start(Path.Combine(root, "ValsaLor.exe"), string.Empty, root, data))
                {
                    Assert.True(process.WaitForExit(60000));
                    Assert.Equal(0, process.ExitCode);
                }
                string central = Path.Combine(data, "Programs", "DorviRa");
                // A byte-for-byte comparison with the build folder's files proves the three files
                // were copied unchanged.
                foreach (string name in new[] { "ValsaLor.exe", "DorviRaUpdater.exe", "DorviRaBuildCatalog.json" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(root, name)), File.ReadAllBytes(Path.Combine(central, name)));
                string registry = File.ReadAllText(Path.Combine(data, "BoostPlus", "build-registry.json"));
                // The registry JSON must name sample-cs16 as the active product and contain the
                // build's root path.
                Assert.Contains("\"active_product_id\":\"sample-cs16\"", registry);
                Assert.Contains(root, registry);
                // Exactly one process runs the central copy: the launcher that was handed over to,
                // still open.
                Assert.Single(TestSupport.ProcessesWith(Path.Combine(central, "ValsaLor.exe")));
            }
            finally
            {
                // Kills everything whose command line holds the data path, including the central
                // launcher, even when an assertion failed.
                TestSupport.KillProcessesWith(data);
            }
        }

        /// <summary>
        /// A crash report is shown once at start and then marked as handled.
        /// </summary>
        [Fact]
        public void CrashReportIsShownOnceAtStart()
        {
            string root = TestSupport.MakeBuildFolder();
            // The name carries a time and the body holds engine error text. The launcher is
            // expected to find it as a pending report at start.
            File.WriteAllText(Path.Combine(root, "Exception_01_01_2026_10_00_00.json"), "Host_Error\r\nCL_EntityNum: 2100 is an invalid number, cl.max_edicts is 1365");
            // Starting the built launcher with --build-root skips the hand-over to a central copy.
            // A null dataHome makes Start create a fresh data folder.
            using (var process = TestSupport.Start(TestSupport.Launcher, "--build-root \"" + root + "\"", root, null))
            {
                try
                {
                    // Enter in the window titled exactly OK dismisses the report. PressEnterIn
                    // returns once that window is gone.
                    TestSupport.PressEnterIn("^OK$", process);
                    string marker = Path.Combine(root, ".boostplus", "crash-reports", "Exception_01_01_2026_10_00_00.json.done");
                    // Polls up to 100 times at 100 ms, about ten seconds, because the marker is
                    // written by the launcher process independently of the test thread.
                    for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
                    Assert.True(File.Exists(marker));
                    // With the .done marker present, FindPending returns null, so the same report
                    // would not be shown again.
                    Assert.Null(new CrashAnalyzer(root).FindPending());
                }
                finally
                {
                    // The launcher keeps running after the dialog, so it is killed here whether or
                    // not the assertions passed.
                    process.Kill();
                }
            }
        }

        [Fact]
        public void BuildDescriptorAcceptsOnlyValidBuilds()
        {
            string root = TestSupport.MakeBuildFolder();
            // The trailing separator is trimmed: RootPath must equal root without it.
            BuildDescriptor build = BuildDescriptor.FromRoot(root + Path.DirectorySeparatorChar);
            Assert.Equal("sample-cs16", build.Id);
            Assert.Equal("Sample CS 1.6", build.Name);
            Assert.Equal("1.0.0", build.Version);
            Assert.Equal(root, build.RootPath);

            string manifest = Path.Combine(root, "DorviRaBuild.json");
            string good = File.ReadAllText(manifest);
            // Each variant must give null: product type launcher instead of game, an id with
            // capitals, schema version 1 still using product_id, and text that is not JSON.
            foreach (string broken in new[] { good.Replace("\"game\"", "\"launcher\""), good.Replace("sample-cs16", "Sample-CS16"), good.Replace("\"schema_version\": 2", "\"schema_version\": 1"), "{ not json" })
            {
                File.WriteAllText(manifest, broken);
                Assert.Null(BuildDescriptor.FromRoot(root));
            }
            // Schema version 1 is accepted when the id is under build_id.
            File.WriteAllText(manifest, good.Replace("\"product_id\"", "\"build_id\"").Replace("\"schema_version\": 2", "\"schema_version\": 1"));
            Assert.Equal("sample-cs16", BuildDescriptor.FromRoot(root).Id);
            // Even with a valid manifest, a missing hl.exe means the folder is not a build.
            File.Delete(Path.Combine(root, "hl.exe"));
            Assert.Null(BuildDescriptor.FromRoot(root));
        }

        [Fact]
        public void LauncherConfigBuildsAddressesOnlyFromUpdateServer()
        {
            string root = TestSupport.MakeBuildFolder();
            // This ini sets only the brand and UpdateServer; the product id and the stable channel
            // are not given in it.
            File.WriteAllText(Path.Combine(root, "ValsaLor.ini"), "BrandName=Brand\r\nUpdateServer=https://localhost:7443/\r\n");
            Directory.CreateDirectory(Path.Combine(root, ".boostplus"));
            // client-version.txt overrides the version: BuildVersion reads 1.1.0 although the
            // manifest says 1.0.0.
            File.WriteAllText(Path.Combine(root, ".boostplus", "client-version.txt"), "1.1.0\r\n");
            LauncherConfig config = LauncherConfig.Load(root);
            Assert.Equal("sample-cs16", config.ProductId);
            Assert.Equal("1.1.0", config.BuildVersion);
            Assert.Equal("stable", config.UpdateChannel);
            Assert.Equal("https://localhost:7443/api/v1/client/builds/sample-cs16/update", config.GetBuildUpdateApiUri(config.ProductId).AbsoluteUri);
            Assert.Equal("https://localhost:7443/api/v1/client/catalog", config.GetCatalogApiUri().AbsoluteUri);

            File.WriteAllText(Path.Combine(root, "ValsaLor.ini"), "BrandName=Brand\r\nUpdateChannel=beta\r\n");
            config = LauncherConfig.Load(root);
            Assert.Equal("beta", config.UpdateChannel);
            // Without UpdateServer, asking for an address throws InvalidOperationException whose
            // message names UpdateServer.
            Assert.Contains("UpdateServer", Assert.Throws<InvalidOperationException>(() => config.GetCatalogApiUri()).Message);
            config.UpdateServer = "http://localhost:7443";
            Assert.Throws<InvalidOperationException>(() => config.GetLauncherUpdateApiUri());
        }
    }
}
