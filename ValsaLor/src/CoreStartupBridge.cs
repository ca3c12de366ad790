/*
 * When the launcher runs from a build folder other than the per-user core folder, it copies the
 * updater, build catalog and launcher into that folder and starts the launcher there with the
 * chosen build root. Snapshots of both folders feed DecideTuplePolicy, which compares versions and
 * SHA-256 hashes to choose between replacing, treating the files as already identical, keeping a
 * newer set, or refusing. Replacement runs as a small transaction: staged copies and backups go
 * into a per-run folder, files are committed one by one, and committed files are rolled back in
 * reverse if anything throws. RunSelfTest drives the same routines against temporary folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ValsaLor
{
    /// <summary>
    /// Copies the three core files from the running build folder into
    /// %LOCALAPPDATA%\Programs\DorviRa, then restarts the launcher from that folder. Every step
    /// refuses files whose version resource, hashes or catalog do not check out.
    /// </summary>
    internal static class CoreStartupBridge
    {
        /// <summary>
        /// Staging, commit and rollback all follow this order, so the updater is committed first
        /// and the launcher last.
        /// </summary>
        private static readonly string[] CoreFiles =
        {
            "DorviRaUpdater.exe",
            "DorviRaBuildCatalog.json",
            "ValsaLor.exe",
        };

        /// <summary>
        /// Describes the target file relative to the source one, so Newer means the file already
        /// installed carries the higher version.
        /// </summary>
        private enum ComponentRelation { Missing, Older, Same, Newer, Conflict }

        /// <summary>
        /// ExistingNewer means the core folder kept its own newer set and nothing was copied.
        /// </summary>
        private enum CoreInstallOutcome
        {
            Synchronized,
            ExistingNewer,
        }

        /// <summary>
        /// Result of DecideTuplePolicy: ReplaceOlder runs the copy transaction, SameBinary and
        /// KeepNewer only revalidate the core folder, and HashConflict aborts the install.
        /// </summary>
        private enum CoreVersionPolicy
        {
            ReplaceOlder,
            SameBinary,
            KeepNewer,
            HashConflict,
        }

        /// <summary>
        /// One record per core file inside a transaction; Existed is set only in the commit loop
        /// and tells Rollback whether to restore Backup or delete Target.
        /// </summary>
        private sealed class BridgeEntry
        {
            public string Name;
            public string Source;
            public string Staged;
            public string Target;
            public string Backup;
            public bool Existed;
        }

        /// <summary>
        /// Presence, file version and lowercase SHA-256 of the three core files in one folder; the
        /// version and hash of a missing file stay null.
        /// </summary>
        private sealed class CoreSnapshot
        {
            public bool HasLauncher;
            public bool HasUpdater;
            public bool HasCatalog;
            public Version LauncherVersion;
            public Version UpdaterVersion;
            public string LauncherHash;
            public string UpdaterHash;
            public string CatalogHash;
            public bool HasAny { get { return HasLauncher || HasUpdater || HasCatalog; } }
            public bool IsComplete { get { return HasLauncher && HasUpdater && HasCatalog; } }

            public static CoreSnapshot Read(string root)
            {
                var launcher = Path.Combine(root, "ValsaLor.exe");
                var updater = Path.Combine(root, "DorviRaUpdater.exe");
                var catalog = Path.Combine(root, "DorviRaBuildCatalog.json");
                var snapshot = new CoreSnapshot
                {
                    HasLauncher = File.Exists(launcher),
                    HasUpdater = File.Exists(updater),
                    HasCatalog = File.Exists(catalog)
                };
                if (snapshot.HasLauncher)
                {
                    snapshot.LauncherVersion = ExecutableVersion(launcher);
                    snapshot.LauncherHash = FileSha256(launcher);
                }
                if (snapshot.HasUpdater)
                {
                    snapshot.UpdaterVersion = ExecutableVersion(updater);
                    snapshot.UpdaterHash = FileSha256(updater);
                }
                if (snapshot.HasCatalog) snapshot.CatalogHash = FileSha256(catalog);
                return snapshot;
            }

            /// <summary>
            /// Builds a complete snapshot without touching the disk, so RunSelfTest can feed
            /// invented versions and hashes to DecideTuplePolicy.
            /// </summary>
            public static CoreSnapshot ForTest(Version launcherVersion, string launcherHash, Version updaterVersion, string updaterHash, string catalogHash)
            {
                return new CoreSnapshot
                {
                    HasLauncher = true,
                    HasUpdater = true,
                    HasCatalog = true,
                    LauncherVersion = launcherVersion,
                    LauncherHash = launcherHash,
                    UpdaterVersion = updaterVersion,
                    UpdaterHash = updaterHash,
                    CatalogHash = catalogHash
                };
            }
        }

        /// <summary>
        /// Returns true only when the core-folder launcher was started and is still running 1.2
        /// seconds later; every failure, including any exception, yields false.
        /// </summary>
        public static bool TryMigrateAndRelaunch(BuildRegistry registry, string selectedBuildRoot)
        {
            try
            {
                var sourceRoot = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var centralRoot = DefaultCentralRoot();
                // Returns false when this process already runs from the core folder or its folder
                // is not a recognised build.
                if (!ShouldBridge(sourceRoot, centralRoot)) return false;
                var sourceDescriptor = BuildDescriptor.FromRoot(sourceRoot);
                var selectedDescriptor = BuildDescriptor.FromRoot(selectedBuildRoot);
                if (sourceDescriptor == null || selectedDescriptor == null) return false;

                // The selected build is registered and marked active before the lock is taken, so
                // this happens even when the later copy or start fails.
                registry.Discover(selectedDescriptor.RootPath);
                registry.SetActive(selectedDescriptor);

                Process central = null;
                // The named mutex in the Local namespace keeps two bridges in the same session
                // from installing core files at the same time.
                using (var mutex = new Mutex(false, "Local\\DorviRa-Core-Bridge-3.1"))
                {
                    bool locked = false;
                    try
                    {
                        // An abandoned mutex is still owned by this thread after the exception, so
                        // it counts as acquired and is released in the finally block.
                        try { locked = mutex.WaitOne(TimeSpan.FromSeconds(8)); }
                        catch (AbandonedMutexException) { locked = true; }
                        if (!locked) return false;

                        // Passing true and -1 pins the install to the standard core folder and
                        // disables the injected failure.
                        var outcome = InstallCoreFiles(sourceRoot, centralRoot, true, -1);
                        var centralLauncher = Path.Combine(centralRoot, "ValsaLor.exe");
                        // After a sync the installed launcher must equal the running one byte for
                        // byte; with ExistingNewer the newer installed launcher is started
                        // instead.
                        if (outcome == CoreInstallOutcome.Synchronized && !SameFile(sourceRoot, centralRoot, "ValsaLor.exe")) return false;
                        ValidateExecutable(centralLauncher, "DorviRa Launcher");
                        central = Process.Start(new ProcessStartInfo
                        {
                            FileName = centralLauncher,
                            Arguments = "--build-root " + QuoteArgument(selectedDescriptor.RootPath),
                            WorkingDirectory = centralRoot,
                            UseShellExecute = true
                        });
                    }
                    finally { if (locked) mutex.ReleaseMutex(); }
                }
                if (central == null) return false;
                // WaitForExit returns true when the process ended within 1200 ms, so a launcher
                // that exits at once counts as a failed bridge.
                return !central.WaitForExit(1200);
            }
            catch { return false; }
        }

        private static bool ShouldBridge(string sourceRoot, string centralRoot)
        {
            return !SamePath(sourceRoot, centralRoot) &&
                BuildDescriptor.FromRoot(sourceRoot) != null;
        }

        private static string DefaultCentralRoot()
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.GetFullPath(Path.Combine(localApp, "Programs", "DorviRa")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// With enforceStandardRoot false any folder under LocalApplicationData is accepted, and a
        /// non-negative failAfterCommits throws an IOException once that many files have been
        /// committed.
        /// </summary>
        private static CoreInstallOutcome InstallCoreFiles(string sourceRoot, string centralRoot, bool enforceStandardRoot, int failAfterCommits)
        {
            sourceRoot = Path.GetFullPath(sourceRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            centralRoot = Path.GetFullPath(centralRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (enforceStandardRoot && !SamePath(centralRoot, DefaultCentralRoot())) throw new InvalidDataException("Некорректная папка DorviRa Core.");
            // This first check skips folders that do not exist yet; the repeat after
            // CreateDirectory also inspects the newly created folders for reparse points.
            ValidateCoreRoot(centralRoot);
            foreach (var name in CoreFiles)
            {
                var path = Path.Combine(sourceRoot, name);
                if (!File.Exists(path)) throw new FileNotFoundException("Файл DorviRa Core отсутствует.", path);
            }
            ValidateExecutable(Path.Combine(sourceRoot, "ValsaLor.exe"), "DorviRa Launcher");
            ValidateExecutable(Path.Combine(sourceRoot, "DorviRaUpdater.exe"), "DorviRa Updater");
            ValidateCatalog(Path.Combine(sourceRoot, "DorviRaBuildCatalog.json"));
            Directory.CreateDirectory(centralRoot);
            ValidateCoreRoot(centralRoot);

            var source = CoreSnapshot.Read(sourceRoot);
            var target = CoreSnapshot.Read(centralRoot);
            // An empty core folder goes straight to the copy transaction with no policy check.
            if (target.HasAny)
            {
                var policy = DecideTuplePolicy(source, target);
                // A kept newer set must be complete and valid itself, otherwise the install fails
                // rather than falling back to the older source.
                if (policy == CoreVersionPolicy.KeepNewer)
                {
                    if (!target.IsComplete) throw new InvalidDataException("Более новый DorviRa Core неполон.");
                    ValidateExecutable(Path.Combine(centralRoot, "ValsaLor.exe"), "DorviRa Launcher");
                    ValidateExecutable(Path.Combine(centralRoot, "DorviRaUpdater.exe"), "DorviRa Updater");
                    ValidateCatalog(Path.Combine(centralRoot, "DorviRaBuildCatalog.json"));
                    return CoreInstallOutcome.ExistingNewer;
                }
                if (policy == CoreVersionPolicy.HashConflict) throw new InvalidDataException("Компоненты DorviRa Core имеют несовместимые версии или hash и не будут перезаписаны.");
                // Identical binaries and catalog only need revalidation, and the result counts as
                // Synchronized.
                if (policy == CoreVersionPolicy.SameBinary)
                {
                    ValidateExecutable(Path.Combine(centralRoot, "ValsaLor.exe"), "DorviRa Launcher");
                    ValidateExecutable(Path.Combine(centralRoot, "DorviRaUpdater.exe"), "DorviRa Updater");
                    ValidateCatalog(Path.Combine(centralRoot, "DorviRaBuildCatalog.json"));
                    return CoreInstallOutcome.Synchronized;
                }
            }

            // The transaction folder sits inside the core folder under a fresh GUID, so staged
            // copies and backups never collide with earlier runs.
            var transaction = Path.Combine(centralRoot, ".bridge-transaction-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(transaction);
            var entries = new List<BridgeEntry>();
            foreach (var name in CoreFiles)
            {
                var sourcePath = Path.Combine(sourceRoot, name);
                var staged = Path.Combine(transaction, "staged-" + name);
                File.Copy(sourcePath, staged, false);
                // Each staged copy is confirmed by length and SHA-256 before any target is
                // touched.
                if (!FilesEqual(sourcePath, staged)) throw new IOException("Не удалось проверить копию " + name + ".");
                entries.Add(new BridgeEntry
                {
                    Name = name,
                    Source = sourcePath,
                    Staged = staged,
                    Target = Path.Combine(centralRoot, name),
                    Backup = Path.Combine(transaction, "backup-" + name)
                });
            }
            var committed = new List<BridgeEntry>();
            try
            {
                foreach (var entry in entries)
                {
                    // A target already equal to its source is skipped without a backup; it is
                    // never added to committed, so Rollback leaves it alone.
                    if (File.Exists(entry.Target) && FilesEqual(entry.Source, entry.Target))
                    {
                        File.Delete(entry.Staged);
                        continue;
                    }
                    entry.Existed = File.Exists(entry.Target);
                    // The backup is taken before the injected failure point, so a failing entry
                    // leaves a backup in the transaction folder even though it was not committed.
                    if (entry.Existed) File.Copy(entry.Target, entry.Backup, false);
                    if (failAfterCommits >= 0 && committed.Count >= failAfterCommits)
                        throw new IOException("Injected bridge failure.");
                    // File.Replace swaps the staged file over an existing target (no extra backup
                    // name, metadata errors ignored); a missing target simply receives the staged
                    // file by move.
                    if (entry.Existed) File.Replace(entry.Staged, entry.Target, null, true);
                    else File.Move(entry.Staged, entry.Target);
                    committed.Add(entry);
                }
                // The final check covers every entry, including skipped ones, and then revalidates
                // the installed set as a whole.
                foreach (var entry in entries)
                    if (!FilesEqual(entry.Source, entry.Target)) throw new IOException("DorviRa Core не прошёл итоговую проверку: " + entry.Name);
                ValidateExecutable(Path.Combine(centralRoot, "ValsaLor.exe"), "DorviRa Launcher");
                ValidateExecutable(Path.Combine(centralRoot, "DorviRaUpdater.exe"), "DorviRa Updater");
                ValidateCatalog(Path.Combine(centralRoot, "DorviRaBuildCatalog.json"));
            }
            catch
            {
                // Only committed entries are undone; the transaction folder with its backups stays
                // on disk and the original exception is rethrown.
                Rollback(committed, transaction);
                throw;
            }
            // If any backup exists the transaction folder is kept; otherwise it holds nothing once
            // the staged leftovers are deleted and is removed non-recursively.
            var restorable = entries.Any(entry => entry.Existed && File.Exists(entry.Backup));
            foreach (var entry in entries) if (File.Exists(entry.Staged)) File.Delete(entry.Staged);
            if (!restorable && Directory.Exists(transaction)) Directory.Delete(transaction, false);
            return CoreInstallOutcome.Synchronized;
        }

        /// <summary>
        /// Catalog hashes are compared only when both executables are Same. Example from the
        /// self-test: a target launcher at 3.2 against a source at 3.1 gives Newer, and with a Same
        /// updater the result is KeepNewer; a target updater at 3.0 alongside that newer launcher
        /// gives Older and so HashConflict.
        /// </summary>
        private static CoreVersionPolicy DecideTuplePolicy(CoreSnapshot source, CoreSnapshot target)
        {
            // An incomplete source can never be installed, so it is reported as a conflict.
            if (source == null || !source.IsComplete || target == null) return CoreVersionPolicy.HashConflict;
            var launcher = CompareComponent(source.LauncherVersion, source.LauncherHash, target.HasLauncher, target.LauncherVersion, target.LauncherHash);
            var updater = CompareComponent(source.UpdaterVersion, source.UpdaterHash, target.HasUpdater, target.UpdaterVersion, target.UpdaterHash);
            if (launcher == ComponentRelation.Conflict || updater == ComponentRelation.Conflict) return CoreVersionPolicy.HashConflict;
            if (launcher == ComponentRelation.Newer || updater == ComponentRelation.Newer)
            {
                // Keeping the target requires a complete target in which neither executable is
                // older or missing; a mix of newer and older is refused.
                return target.IsComplete && launcher != ComponentRelation.Older && launcher != ComponentRelation.Missing && updater != ComponentRelation.Older && updater != ComponentRelation.Missing
                    ? CoreVersionPolicy.KeepNewer
                    : CoreVersionPolicy.HashConflict;
            }
            if (launcher == ComponentRelation.Same && updater == ComponentRelation.Same)
            {
                // With matching executables but no installed catalog, the copy runs and supplies
                // the catalog.
                if (!target.HasCatalog) return CoreVersionPolicy.ReplaceOlder;
                return string.Equals(source.CatalogHash, target.CatalogHash, StringComparison.OrdinalIgnoreCase)
                    ? CoreVersionPolicy.SameBinary
                    : CoreVersionPolicy.HashConflict;
            }
            // Reached when nothing is newer or conflicting but at least one executable is older or
            // missing, for example an older launcher with a Same updater.
            return CoreVersionPolicy.ReplaceOlder;
        }

        /// <summary>
        /// Versions are compared first; the hash decides only at equal versions, where a different
        /// hash gives Conflict rather than a replacement.
        /// </summary>
        private static ComponentRelation CompareComponent(Version sourceVersion, string sourceHash, bool targetExists, Version targetVersion, string targetHash)
        {
            if (!targetExists) return ComponentRelation.Missing;
            int comparison = targetVersion.CompareTo(sourceVersion);
            if (comparison > 0) return ComponentRelation.Newer;
            if (comparison < 0) return ComponentRelation.Older;
            return string.Equals(sourceHash, targetHash, StringComparison.OrdinalIgnoreCase)
                ? ComponentRelation.Same
                : ComponentRelation.Conflict;
        }

        private static Version ExecutableVersion(string path)
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // Negative parts are clamped to zero because the Version constructor throws on
            // negative components.
            return new Version(Math.Max(0, info.FileMajorPart), Math.Max(0, info.FileMinorPart), Math.Max(0, info.FileBuildPart), Math.Max(0, info.FilePrivatePart));
        }

        /// <summary>
        /// Walks committed entries in reverse commit order. A replaced file is restored from a copy
        /// of its backup so the backup itself survives, and a newly created file is deleted. Errors
        /// are swallowed per entry so the remaining entries still roll back.
        /// </summary>
        private static void Rollback(IEnumerable<BridgeEntry> committed, string transactionRoot)
        {
            foreach (var entry in committed.Reverse())
            {
                try
                {
                    if (entry.Existed && File.Exists(entry.Backup))
                    {
                        var restore = Path.Combine(transactionRoot, "restore-" + entry.Name);
                        File.Copy(entry.Backup, restore, true);
                        if (File.Exists(entry.Target)) File.Replace(restore, entry.Target, null, true);
                        else File.Move(restore, entry.Target);
                    }
                    else if (File.Exists(entry.Target)) File.Delete(entry.Target);
                }
                catch { }
            }
        }

        /// <summary>
        /// Requires the folder to lie strictly below LocalApplicationData, then climbs parent by
        /// parent up to and including LocalApplicationData and rejects any existing folder marked
        /// as a reparse point.
        /// </summary>
        private static void ValidateCoreRoot(string centralRoot)
        {
            var localApp = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (SamePath(centralRoot, localApp) || !centralRoot.StartsWith(localApp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("DorviRa Core выходит за LOCALAPPDATA.");
            // The length bound stops the climb if the parent chain passes LocalApplicationData
            // without an exact path match.
            for (var probe = centralRoot; !string.IsNullOrWhiteSpace(probe) && probe.Length >= localApp.Length; probe = Path.GetDirectoryName(probe))
            {
                if (Directory.Exists(probe) && (File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("DorviRa Core не устанавливается через reparse point.");
                if (SamePath(probe, localApp)) return;
            }
        }

        /// <summary>
        /// Checks only the version resource: company must be exactly "DorviRa", the product name
        /// must match exactly, and the file major version must be at least 3.
        /// </summary>
        private static void ValidateExecutable(string path, string productName)
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            if (!string.Equals(info.CompanyName, "DorviRa", StringComparison.Ordinal) ||
                !string.Equals(info.ProductName, productName, StringComparison.Ordinal) ||
                info.FileMajorPart < 3)
                throw new InvalidDataException("Получен неподходящий исполняемый файл DorviRa Core.");
        }

        /// <summary>
        /// Property names mirror the JSON keys because JavaScriptSerializer maps members by name.
        /// </summary>
        private sealed class CoreCatalog
        {
            public int schema_version { get; set; }
            public string default_product_id { get; set; }
            public List<CoreCatalogBuild> builds { get; set; }
        }

        private sealed class CoreCatalogBuild
        {
            public string product_id { get; set; }
            public string product_type { get; set; }
        }

        /// <summary>
        /// Accepts files of 1 byte up to 2 MiB with schema 1 or 2 and at least one build. Every
        /// build must be of type "game" and have a distinct product_id after RequireProductId, and
        /// the default_product_id must be among them.
        /// </summary>
        private static void ValidateCatalog(string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length <= 0 || new FileInfo(path).Length > 2097152)
                throw new InvalidDataException("Каталог DorviRa Core отсутствует или слишком велик.");
            CoreCatalog catalog;
            try
            {
                // MaxJsonLength is raised to the same 2 MiB as the size cap above, so any file
                // that passes the size check is not rejected for length.
                var serializer = new JavaScriptSerializer { MaxJsonLength = 2097152 };
                catalog = serializer.Deserialize<CoreCatalog>(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception error) { throw new InvalidDataException("Каталог DorviRa Core повреждён.", error); }
            if (catalog == null || catalog.schema_version < 1 || catalog.schema_version > 2 || catalog.builds == null || catalog.builds.Count == 0)
                throw new InvalidDataException("Каталог DorviRa Core имеет неподдерживаемую схему.");
            var defaultProductId = DorviRaUpdate.UpdateSecurity.RequireProductId(catalog.default_product_id);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var build in catalog.builds)
            {
                if (build == null || !string.Equals(build.product_type, "game", StringComparison.Ordinal))
                    throw new InvalidDataException("Каталог DorviRa Core содержит неподходящий продукт.");
                var productId = DorviRaUpdate.UpdateSecurity.RequireProductId(build.product_id);
                if (!seen.Add(productId)) throw new InvalidDataException("Каталог DorviRa Core содержит повторяющийся product_id.");
            }
            if (!seen.Contains(defaultProductId)) throw new InvalidDataException("Каталог DorviRa Core не содержит default_product_id.");
        }

        /// <summary>
        /// Returns false when either copy is missing, so two absent files never count as equal.
        /// </summary>
        private static bool SameFile(string sourceRoot, string targetRoot, string name)
        {
            var source = Path.Combine(sourceRoot, name);
            var target = Path.Combine(targetRoot, name);
            return File.Exists(source) && File.Exists(target) && FilesEqual(source, target);
        }

        /// <summary>
        /// Unequal lengths short-circuit before any hashing.
        /// </summary>
        private static bool FilesEqual(string left, string right)
        {
            if (!File.Exists(left) || !File.Exists(right)) return false;
            if (new FileInfo(left).Length != new FileInfo(right).Length) return false;
            return string.Equals(FileSha256(left), FileSha256(right), StringComparison.Ordinal);
        }

        /// <summary>
        /// Produces lowercase hex without dashes, the same form stored in CoreSnapshot, so the two
        /// can be compared directly.
        /// </summary>
        private static string FileSha256(string path)
        {
            using (var stream = File.OpenRead(path)) using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Compares full paths case-insensitively with trailing separators removed; blank or
        /// unresolvable paths give false instead of throwing.
        /// </summary>
        private static bool SamePath(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            try
            {
                var first = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var second = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return first.Equals(second, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Embedded double quotes are refused because the value is wrapped in quotes as a single
        /// argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.IndexOf('"') >= 0) throw new InvalidDataException("Некорректная папка сборки.");
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Returns 0 on success or a distinct code for the first failed check. The source folder
        /// goes under the temp path, while the core folder uses a unique path under the real
        /// LocalApplicationData so ValidateCoreRoot accepts it. The running executable, updater and
        /// catalog must be present in the base directory.
        /// </summary>
        public static int RunSelfTest()
        {
            var temp = Path.Combine(Path.GetTempPath(), "DorviRaCoreBridgeTest-" + Guid.NewGuid().ToString("N"));
            var fakeLocalApp = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DorviRaBridgeTests",
                Guid.NewGuid().ToString("N"));
            try
            {
                var source = Path.Combine(temp, "source-game");
                var central = Path.Combine(fakeLocalApp, "Programs", "DorviRa");
                Directory.CreateDirectory(source);
                File.Copy(Application.ExecutablePath, Path.Combine(source, "ValsaLor.exe"));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DorviRaUpdater.exe"), Path.Combine(source, "DorviRaUpdater.exe"));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DorviRaBuildCatalog.json"), Path.Combine(source, "DorviRaBuildCatalog.json"));
                // These extra build files must not reach the core folder; check 6 confirms that
                // only the three core files were copied.
                File.WriteAllText(Path.Combine(source, "ValsaLor.ini"), "ProductId=test-build\r\n", new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(source, "hl.exe"), "fake", Encoding.ASCII);
                File.WriteAllText(Path.Combine(source, "DorviRaBuild.json"), "{\"schema_version\":2,\"product_id\":\"test-build\",\"product_type\":\"game\",\"product\":\"Test Build\",\"version\":\"1.0.0\"}", new UTF8Encoding(false));
                if (!ShouldBridge(source, central)) return 2;
                if (InstallCoreFiles(source, central, false, -1) != CoreInstallOutcome.Synchronized) return 7;
                if (CoreFiles.Any(name => !SameFile(source, central, name))) return 3;
                if (File.Exists(Path.Combine(central, "hl.exe")) || File.Exists(Path.Combine(central, "ValsaLor.ini")) || File.Exists(Path.Combine(central, "DorviRaBuild.json"))) return 6;
                // Overwriting two core files sets up the rollback test. With failAfterCommits 1
                // the updater differs, is backed up and committed; the catalog is then backed up
                // and the injected IOException fires because one commit exists. Rollback restores
                // the updater, and the launcher is never reached, so all three files must match
                // their pre-run state.
                File.WriteAllText(Path.Combine(central, "DorviRaUpdater.exe"), "old-DorviRaUpdater.exe", Encoding.ASCII);
                File.WriteAllText(Path.Combine(central, "DorviRaBuildCatalog.json"), "old-DorviRaBuildCatalog.json", Encoding.ASCII);
                try
                {
                    InstallCoreFiles(source, central, false, 1);
                    return 4;
                }
                catch (IOException) { }
                if (!SameFile(source, central, "ValsaLor.exe")) return 5;
                if (File.ReadAllText(Path.Combine(central, "DorviRaUpdater.exe"), Encoding.ASCII) != "old-DorviRaUpdater.exe") return 5;
                if (File.ReadAllText(Path.Combine(central, "DorviRaBuildCatalog.json"), Encoding.ASCII) != "old-DorviRaBuildCatalog.json") return 5;

                // Each pair below is traced through DecideTuplePolicy; the last two cover a
                // different updater hash at equal versions and a different catalog hash with
                // matching executables, both of which must be refused.
                var newerSource = CoreSnapshot.ForTest(new Version(3, 1, 0, 0), "launcher-31", new Version(3, 1, 0, 0), "updater-31", "catalog-31");
                var newerTarget = CoreSnapshot.ForTest(new Version(3, 2, 0, 0), "launcher-32", new Version(3, 1, 0, 0), "updater-31", "catalog-32");
                if (DecideTuplePolicy(newerSource, newerTarget) != CoreVersionPolicy.KeepNewer) return 8;
                var newerUpdater = CoreSnapshot.ForTest(new Version(3, 1, 0, 0), "launcher-31", new Version(3, 2, 0, 0), "updater-32", "catalog-32");
                if (DecideTuplePolicy(newerSource, newerUpdater) != CoreVersionPolicy.KeepNewer) return 9;
                var conflictTarget = CoreSnapshot.ForTest(new Version(3, 1, 0, 0), "launcher-31", new Version(3, 1, 0, 0), "different-updater", "catalog-31");
                if (DecideTuplePolicy(newerSource, conflictTarget) != CoreVersionPolicy.HashConflict) return 10;
                var mixedNewerTarget = CoreSnapshot.ForTest(new Version(3, 2, 0, 0), "launcher-32", new Version(3, 0, 0, 0), "updater-30", "catalog-mixed");
                if (DecideTuplePolicy(newerSource, mixedNewerTarget) != CoreVersionPolicy.HashConflict) return 11;
                var differentCatalog = CoreSnapshot.ForTest(new Version(3, 1, 0, 0), "launcher-31", new Version(3, 1, 0, 0), "updater-31", "different-catalog");
                if (DecideTuplePolicy(newerSource, differentCatalog) != CoreVersionPolicy.HashConflict) return 12;
                return 0;
            }
            finally
            {
                // Cleanup errors are swallowed, and the shared DorviRaBridgeTests parent is
                // removed only when empty, so folders from other concurrent runs stay untouched.
                try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
                try
                {
                    if (Directory.Exists(fakeLocalApp)) Directory.Delete(fakeLocalApp, true);
                    var parent = Path.GetDirectoryName(fakeLocalApp);
                    if (Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any()) Directory.Delete(parent, false);
                }
                catch { }
            }
        }
    }
}
