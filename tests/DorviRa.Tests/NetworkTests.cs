/*
 * Runs the update jobs against a StandInServer, an UpdateServer process on a free localhost port
 * with its own copy of the data. The catalogue and install tests call BuildRegistry in process.
 * The update, launcher update and repair tests start the built launcher from a build folder and
 * wait for the hand-over to its central copy under the data folder. They then click a button in
 * its window by position and watch the disk and /proc until the updater has started a new launcher
 * on the build. Each using block disposes the server, which stops its process, and finally blocks
 * kill launchers found by the data path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorviRaUpdate;
using ValsaLor;
using Xunit;

namespace DorviRa.Tests
{
    /// <summary>
    /// The jobs that talk to the update server, against the stand-in: the catalogue and install in
    /// process, and update, launcher update and repair from the launcher's window through the real
    /// updater.
    /// </summary>
    public class NetworkTests
    {
        [Fact]
        public async Task CatalogueListsServerBuildsAndInstallLandsInManagedFolder()
        {
            using (var server = new StandInServer())
            {
                string root = server.MakeBuildFolder();
                string storage = TestSupport.TempDirectory("storage");
                var registry = new BuildRegistry(storage);
                LauncherConfig config = LauncherConfig.Load(root);

                IList<RemoteBuildEntry> catalog = await registry.LoadRemoteCatalogAsync(config, root);
                // Catalogue entries come back in server order by id.
                Assert.Equal(new[] { "sample-cs16", "sample-cs16-hd" }, catalog.Select(entry => entry.id));
                // The first entry can be installed. The HD entry cannot, and instead carries a
                // website address under the server's /builds path.
                Assert.True(catalog[0].CanInstall);
                Assert.False(catalog[1].CanInstall);
                Assert.Equal(server.Address + "/builds/sample-cs16-hd", catalog[1].website);

                // With no progress callback and no cancellation, InstallAsync fetches the 1.1.0
                // package into storage/Builds/<id> and returns the installed descriptor.
                BuildDescriptor installed = await registry.InstallAsync(catalog[0], config, null, CancellationToken.None);
                string managed = Path.Combine(storage, "Builds", "sample-cs16");
                Assert.Equal(managed, installed.RootPath);
                Assert.Equal("1.1.0", installed.Version);
                // The 1.1.0 contents bring userconfig.cfg and no config.cfg, which tells the
                // installed package apart from the packaged build folder.
                Assert.True(File.Exists(Path.Combine(managed, "cstrike", "userconfig.cfg")));
                Assert.False(File.Exists(Path.Combine(managed, "cstrike", "config.cfg")));
                // The registry in storage must record the managed folder as the active root.
                Assert.Contains("\"active_root_path\":\"" + managed + "\"", File.ReadAllText(Path.Combine(storage, "build-registry.json")));
            }
        }

        /// <summary>
        /// With the server gone the library shows the packaged catalogue.
        /// </summary>
        [Fact]
        public async Task CatalogueFallsBackToPackagedWhenServerIsDown()
        {
            string root;
            // The server runs only long enough for the build folder to take its address. Its
            // process is killed before the catalogue call, so nothing answers on that port.
            using (var server = new StandInServer()) root = server.MakeBuildFolder();
            IList<RemoteBuildEntry> catalog = await new BuildRegistry(TestSupport.TempDirectory("storage")).LoadRemoteCatalogAsync(LauncherConfig.Load(root), root);
            // The fallback yields a single entry, named as in the build's own manifest.
            Assert.Equal("Sample CS 1.6", catalog.Single().DisplayName);
        }

        // Centres of the main window's buttons "Проверить обновления" and "Восстановить файлы".
        private const int UpdatesX = 134, RepairX = 368, SecondRowY = 255;

        /// <summary>
        /// Starts the launcher from the build folder (it moves to its central copy) and clicks a
        /// button of its window.
        /// </summary>
        private static System.Diagnostics.Process StartLauncherAndClick(string root, string data, int x, int y)
        {
            // Waits up to 60 seconds for the first launcher to exit after handing over; its exit
            // code is not checked here.
            using (var process = TestSupport.Start(Path.Combine(root, "ValsaLor.exe"), string.Empty, root, data))
                Assert.True(process.WaitForExit(60000));
            // The launcher to click is the single process whose command line mentions the data
            // folder's Programs path.
            var central = System.Diagnostics.Process.GetProcessById(TestSupport.ProcessesWith(Path.Combine(data, "Programs")).Single());
            TestSupport.ClickIn("^DorviRa Launcher", x, y, central);
            return central;
        }

        /// <summary>
        /// The launcher the updater started again on the build, other than the one before.
        /// </summary>
        private static int Relaunched(string root, string data, System.Diagnostics.Process before)
        {
            // A relaunch is a process whose command line has --build-root, the root and the data
            // path, and whose id differs from the earlier launcher. FirstOrDefault yields 0 when
            // none matches, and callers compare against 0.
            return TestSupport.ProcessesWith("--build-root").FirstOrDefault(id => id != before.Id && TestSupport.ProcessesWith(root).Contains(id) && TestSupport.ProcessesWith(data).Contains(id));
        }

        [Fact]
        public void BuildUpdateIsAppliedByUpdaterAndLauncherRestarts()
        {
            using (var server = new StandInServer())
            {
                string root = server.MakeBuildFolder();
                string data = TestSupport.TempDirectory("data");
                try
                {
                    // The "check updates" button opens a confirmation, and Enter on its Yes button
                    // accepts the offer.
                    var central = StartLauncherAndClick(root, data, UpdatesX, SecondRowY);
                    TestSupport.PressEnterIn("^Yes$", central);
                    string marker = Path.Combine(root, ".boostplus", "client-version.txt");
                    // Both conditions are needed: the version marker and a relaunched launcher on
                    // the same build.
                    TestSupport.WaitFor(() => File.Exists(marker) && Relaunched(root, data, central) != 0);
                    Assert.Equal("1.1.0", File.ReadAllText(marker).Trim());
                    Assert.Equal("1.1.0", BuildDescriptor.FromRoot(root).Version);
                    Assert.True(File.Exists(Path.Combine(root, "cstrike", "userconfig.cfg")));
                    Assert.False(File.Exists(Path.Combine(root, "cstrike", "config.cfg")));
                    // A fresh check, with the config now reading 1.1.0, must find nothing
                    // available. .Result blocks because this test is synchronous.
                    Assert.False((new ClientUpdateManager(LauncherConfig.Load(root)).CheckAsync().Result).available);
                }
                finally
                {
                    TestSupport.KillProcessesWith(data);
                }
            }
        }

        [Fact]
        public void LauncherUpdateIsAppliedToCentralCopy()
        {
            // The hook adds a launcher/3.1.1 folder with release notes to the server's data copy
            // before the server starts.
            using (var server = new StandInServer(data =>
            {
                Directory.CreateDirectory(Path.Combine(data, "launcher", "3.1.1"));
                File.WriteAllText(Path.Combine(data, "launcher", "3.1.1", "release-notes.txt"), "3.1.1");
            }))
            {
                string root = server.MakeBuildFolder();
                string data = TestSupport.TempDirectory("data");
                string central = Path.Combine(data, "Programs", "DorviRa");
                try
                {
                    var process = StartLauncherAndClick(root, data, UpdatesX, SecondRowY);
                    TestSupport.PressEnterIn("^Yes$", process);
                    // The launcher version marker lives in the central copy, not in the build.
                    string marker = Path.Combine(central, ".boostplus", "launcher-version.txt");
                    TestSupport.WaitFor(() => File.Exists(marker) && Relaunched(root, data, process) != 0);
                    Assert.Equal("3.1.1", File.ReadAllText(marker).Trim());
                    Assert.Equal("3.1.1", File.ReadAllText(Path.Combine(central, "release-notes.txt")));
                    // The absence of client-version.txt in the build shows that only the launcher
                    // was updated.
                    Assert.False(File.Exists(Path.Combine(root, ".boostplus", "client-version.txt")));
                }
                finally
                {
                    TestSupport.KillProcessesWith(data);
                }
            }
        }

        [Fact]
        public void RepairRestoresDamagedAndMissingFilesAndDeletesObsolete()
        {
            using (var server = new StandInServer())
            {
                string root = server.MakeBuildFolder();
                string data = TestSupport.TempDirectory("data");
                // Three kinds of damage are set up: a changed file, a deleted file and an extra
                // file unknown to the build.
                string config = Path.Combine(root, "cstrike", "config.cfg");
                string portrait = Path.Combine(root, "cstrike", "gfx", "vgui", "arctic.tga");
                string good = File.ReadAllText(config);
                File.WriteAllText(config, "damaged");
                File.Delete(portrait);
                File.WriteAllText(Path.Combine(root, "cstrike", "obsolete.cfg"), "obsolete");
                try
                {
                    // Repair starts without a confirmation, so no Enter is pressed before waiting.
                    var before = StartLauncherAndClick(root, data, RepairX, SecondRowY);
                    // Waiting on the deleted portrait coming back plus a relaunch covers both the
                    // file restore and the restart.
                    TestSupport.WaitFor(() => File.Exists(portrait) && Relaunched(root, data, before) != 0);
                    Assert.Equal(good, File.ReadAllText(config));
                    Assert.False(File.Exists(Path.Combine(root, "cstrike", "obsolete.cfg")));

                    // Nothing left to repair: the launcher says so.
                    var process = System.Diagnostics.Process.GetProcessById(Relaunched(root, data, before));
                    // The second repair runs on the relaunched launcher. PressEnterIn fails if the
                    // OK window never shows or stays open.
                    TestSupport.ClickIn("^DorviRa Launcher", RepairX, SecondRowY, process);
                    TestSupport.PressEnterIn("^OK$", process);
                }
                finally
                {
                    TestSupport.KillProcessesWith(data);
                }
            }
        }

        /// <summary>
        /// An offer is refused before anything is downloaded when it points elsewhere, names
        /// another product or is not signed as sent.
        /// </summary>
        [Fact]
        public async Task ForeignOrTamperedOffersAreRefused()
        {
            using (var server = new StandInServer())
            {
                var manager = new ClientUpdateManager(LauncherConfig.Load(server.MakeBuildFolder()));
                // Each change breaks one part of the offer: the download host, the product id, the
                // size by one byte, or the hash.
                var tampering = new List<Action<UpdateResponse>>
                {
                    response => response.package.url = response.package.url.Replace("localhost", "127.0.0.1"),
                    response => response.product_id = "sample-cs16-hd",
                    response => response.package.size_bytes += 1,
                    response => response.package.sha256 = new string('0', 64)
                };
                foreach (var tamper in tampering)
                {
                    // A fresh offer is fetched each round, so one change never carries into the
                    // next, and it must be available before it is altered.
                    UpdateResponse response = await manager.CheckAsync();
                    Assert.True(response.available);
                    tamper(response);
                    // The download must throw InvalidDataException for every altered offer.
                    await Assert.ThrowsAsync<InvalidDataException>(() => manager.DownloadAndApplyAsync(null, response));
                }
            }
        }
    }
}
