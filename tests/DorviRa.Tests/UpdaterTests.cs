/*
 * Runs the updater executable as a separate process against job files written by TestSupport, then
 * checks the install folder it was pointed at. Jobs expected to succeed go through TestSupport.Run
 * and must exit 0, with the captured output as the failure message. Refused jobs go through
 * AssertRefused, which dismisses the updater's error window and expects a non-zero exit. Each test
 * builds its own temp root with LauncherRoot or MakeBuildFolder, so no state is shared between
 * tests.
 */
using System.Collections.Generic;
using System.IO;
using DorviRaUpdate;
using Xunit;

namespace DorviRa.Tests
{
    /// <summary>
    /// DorviRaUpdater.exe: its self-test and the jobs the launcher hands it.
    /// </summary>
    public class UpdaterTests
    {
        [Fact]
        public void SelfTestPasses()
        {
            string output;
            // Passing the output as the assertion message shows what the updater printed when the
            // self-test fails.
            Assert.True(TestSupport.Run(TestSupport.Updater, "--self-test", out output) == 0, output);
        }

        /// <summary>
        /// Builds a fresh "core" temp root holding two old files for the package tests to
        /// overwrite, delete or keep; the launcher path is only computed and no file is written
        /// there.
        /// </summary>
        private static string LauncherRoot(out string launcherPath)
        {
            string root = TestSupport.TempDirectory("core");
            launcherPath = Path.Combine(root, "ValsaLor.exe");
            // "old catalog" is the baseline that the rollback and refusal tests compare against
            // afterwards.
            File.WriteAllText(Path.Combine(root, "DorviRaBuildCatalog.json"), "old catalog");
            File.WriteAllText(Path.Combine(root, "notes.txt"), "old notes");
            return root;
        }

        [Fact]
        public void LauncherPackageReplacesFilesAndWritesMarker()
        {
            string launcher;
            string root = LauncherRoot(out launcher);
            // The new notes land under docs/, and the last argument lists the root notes.txt; the
            // assertions below expect that file gone, so that list works as a delete list.
            string package = TestSupport.MakePackage(TestSupport.TempDirectory("package"), "dorvira-launcher", "launcher", "3.2.0",
                new Dictionary<string, string> { { "DorviRaBuildCatalog.json", "new catalog" }, { "docs/notes.txt", "new notes" } },
                new List<string> { "notes.txt" });
            string job = TestSupport.WriteJob(TestSupport.PackageJob(root, launcher, package, "dorvira-launcher", "launcher", "launcher", "3.2.0"));

            string output;
            // The job path is wrapped in quotes so a temp path with spaces reaches the updater as
            // one argument.
            Assert.True(TestSupport.Run(TestSupport.Updater, "--job \"" + job + "\"", out output) == 0, output);
            Assert.Equal("new catalog", File.ReadAllText(Path.Combine(root, "DorviRaBuildCatalog.json")));
            Assert.Equal("new notes", File.ReadAllText(Path.Combine(root, "docs", "notes.txt")));
            Assert.False(File.Exists(Path.Combine(root, "notes.txt")));
            // Trim allows the marker file to end with a line break.
            Assert.Equal("3.2.0", File.ReadAllText(Path.Combine(root, ".boostplus", "launcher-version.txt")).Trim());
        }

        /// <summary>
        /// The second file cannot be written (a folder stands at its path): the first one is put
        /// back and no version marker is left.
        /// </summary>
        [Fact]
        public void FailureMidApplyRollsEverythingBack()
        {
            string launcher;
            string root = LauncherRoot(out launcher);
            // A directory is created at the exact path of a package file, so that file cannot be
            // written as a regular file.
            Directory.CreateDirectory(Path.Combine(root, "blocked.txt"));
            string package = TestSupport.MakePackage(TestSupport.TempDirectory("package"), "dorvira-launcher", "launcher", "3.2.0",
                new Dictionary<string, string> { { "DorviRaBuildCatalog.json", "new catalog" }, { "blocked.txt", "cannot land" } });
            string job = TestSupport.WriteJob(TestSupport.PackageJob(root, launcher, package, "dorvira-launcher", "launcher", "launcher", "3.2.0"));

            AssertRefused(job);
            Assert.Equal("old catalog", File.ReadAllText(Path.Combine(root, "DorviRaBuildCatalog.json")));
            // A missing marker shows that no version was recorded for the failed apply.
            Assert.False(File.Exists(Path.Combine(root, ".boostplus", "launcher-version.txt")));
        }

        [Fact]
        public void TamperedSignatureIsRefusedWithNothingChanged()
        {
            string launcher;
            string root = LauncherRoot(out launcher);
            string package = TestSupport.MakePackage(TestSupport.TempDirectory("package"), "dorvira-launcher", "launcher", "3.2.0",
                new Dictionary<string, string> { { "DorviRaBuildCatalog.json", "new catalog" } });
            UpdaterJob job = TestSupport.PackageJob(root, launcher, package, "dorvira-launcher", "launcher", "launcher", "3.2.0");
            // Re-signs the job over version 3.2.1 while the job still says 3.2.0, with the same
            // hash, size and URL, so the version mismatch is the only thing that can break the
            // signature check.
            job.signature_v2 = TestSupport.Sign(UpdateSecurity.PackagePayloadV2("dorvira-launcher", "3.2.1", "launcher", string.Empty, job.sha256, job.size_bytes, job.url));

            AssertRefused(TestSupport.WriteJob(job));
            Assert.Equal("old catalog", File.ReadAllText(Path.Combine(root, "DorviRaBuildCatalog.json")));
            // The absence of a rollback folder shows the job was refused before any backup or file
            // change began.
            Assert.False(Directory.Exists(Path.Combine(root, ".boostplus", "rollback")));
        }

        /// <summary>
        /// The error is shown in a message box; the updater exits non-zero once it is closed.
        /// </summary>
        private static void AssertRefused(string job)
        {
            // Start is used instead of Run because the updater waits on an error window and does
            // not exit by itself.
            using (var process = TestSupport.Start(TestSupport.Updater, "--job \"" + job + "\"", null, null))
            {
                try
                {
                    // The window is matched by a title pattern, and pressing Enter closes it so
                    // the process can exit.
                    TestSupport.PressEnterIn("^DorviRa Updater .+", process);
                    // WaitForExit returns false after 60000 ms, so an updater that hangs fails the
                    // test instead of blocking it.
                    Assert.True(process.WaitForExit(60000));
                    Assert.NotEqual(0, process.ExitCode);
                }
                finally
                {
                    // The finally block kills the updater if an assertion failed first, so it is
                    // not left running.
                    if (!process.HasExited) process.Kill();
                }
            }
        }

        [Fact]
        public void RepairReplacesDamagedFilesAndAppliesDeleteList()
        {
            // The config.cfg from the build folder is read first and serves as the known good
            // content that the repair must restore.
            string root = TestSupport.MakeBuildFolder();
            string config = Path.Combine(root, "cstrike", "config.cfg");
            string good = File.ReadAllText(config);
            File.WriteAllText(config, "damaged");
            File.WriteAllText(Path.Combine(root, "cstrike", "obsolete.cfg"), "obsolete");
            string staging = TestSupport.TempDirectory("repair");
            // The staged copy holds the good content and is given as staged_path for config.cfg;
            // the model entry takes its size and hash from the file already on disk, so it matches
            // as it stands.
            string staged = Path.Combine(staging, "000001.bin");
            File.WriteAllText(staged, good);
            string model = Path.Combine(root, "cstrike", "models", "player", "arctic", "arctic.mdl");
            var files = new List<RepairFile>
            {
                new RepairFile { path = "cstrike/config.cfg", size_bytes = new FileInfo(staged).Length, sha256 = UpdateSecurity.FileSha256(staged), url = "https://localhost:7443/files/config.cfg", staged_path = staged },
                new RepairFile { path = "cstrike/models/player/arctic/arctic.mdl", size_bytes = new FileInfo(model).Length, sha256 = UpdateSecurity.FileSha256(model), url = "https://localhost:7443/files/arctic.mdl" }
            };
            var delete = new List<string> { "cstrike/obsolete.cfg" };
            // The repair signature is computed over the same files and delete lists placed in the
            // job, so changing either list after signing would break the match.
            var job = new UpdaterJob
            {
                schema_version = 2, mode = "repair", root_path = root, launcher_path = Path.Combine(root, "ValsaLor.exe"), staging_root = staging,
                version = "1.0.0", product_id = "sample-cs16", target_kind = "game", channel = "stable", signature_scheme = "dual-v1-v2",
                repair_signature_v2 = TestSupport.Sign(UpdateSecurity.RepairPayloadV2("sample-cs16", "1.0.0", "stable", files, delete)),
                repair_files = files, delete = delete
            };

            string output;
            Assert.True(TestSupport.Run(TestSupport.Updater, "--job \"" + TestSupport.WriteJob(job) + "\"", out output) == 0, output);
            Assert.Equal(good, File.ReadAllText(config));
            Assert.False(File.Exists(Path.Combine(root, "cstrike", "obsolete.cfg")));
            // The staged copy is expected to still be in staging after the repair.
            Assert.True(File.Exists(staged));
        }
    }
}
