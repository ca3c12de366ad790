/*
 * Applies a signed update to a product folder. Run checks the job's product, target kind and
 * signature scheme, and confines the launcher and target root to allowed folders. It then waits
 * for the launcher to exit and, for games, makes sure no "hl" process is running from root. The
 * files to write come either from an extracted zip package or from a repair list, and every one is
 * checked against its declared size and SHA-256 before any product file is replaced. ReplaceFile
 * and DeleteManagedFile back up each old file into a timestamped rollback folder and record a
 * RollbackEntry, so a failure while applying makes Rollback undo the entries in reverse order. The
 * fields root and rollbackRoot must be set, as Run does, before the path helpers or ReplaceFile
 * are used.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using DorviRaUpdate;

namespace BoostPlusUpdater {
    /// <summary>
    /// One instance handles one job. Run fills root, rollbackRoot and rollbackEntries as it goes.
    /// RunSelfTest sets root and rollbackRoot directly so it can call the private helpers on their
    /// own.
    /// </summary>
    internal sealed class UpdaterEngine {
        private readonly UpdaterJob job;
        private readonly Action<string> report;
        /// <summary>
        /// 1024 * 1024 * 64 = 67,108,864 characters. The package manifest is refused above 32 MiB
        /// on disk before it is read, so that size check fires before this limit can.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 * 64 };
        /// <summary>
        /// This is the full path with no trailing separator. Every containment check compares
        /// against root plus one separator, so a trailing separator here would make all of them
        /// fail.
        /// </summary>
        private string root;
        /// <summary>
        /// This is set only after all validation and the free-space check. ReplaceFile and
        /// DeleteManagedFile place their backups under it.
        /// </summary>
        private string rollbackRoot;
        /// <summary>
        /// Entries are added in the order files are changed. Rollback walks them backwards, so a
        /// path touched twice ends up with its earliest backup.
        /// </summary>
        private readonly List<RollbackEntry> rollbackEntries = new List<RollbackEntry>();

        public UpdaterEngine(UpdaterJob job, Action<string> report) {
            this.job = job;
            // A null callback is replaced by a no-op, so report can be called anywhere without a
            // null check. RunSelfTest relies on this by passing null.
            this.report = report ?? (_ => { });
        }

        public void Run() {
            // GetFullPath resolves relative and ".." parts, and trimming the separators keeps the
            // prefix checks exact. For example, "D:\Games\Build\" becomes "D:\Games\Build".
            root = Path.GetFullPath(job.root_path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Папка продукта BoostPlus не найдена.");
            // A schema version of 2 or higher turns on the stricter rules. These are: a required
            // product_id, the dual signature scheme, a registered target root, v2 signed payloads,
            // manifest schema and type checks, and preserve_if_exists handling.
            bool strictV2 = job.schema_version >= 2;
            if (strictV2 && string.IsNullOrWhiteSpace(job.product_id))
                throw new InvalidDataException("Updater job не содержит product_id.");
            var productId = UpdateSecurity.ResolveProductId(job.product_id, job.build_id, true);
            // A blank target_kind defaults to "game", and the value is lowercased, so "Launcher"
            // is accepted. ValidatePackageJob derives the same value again with the same rule.
            var targetKind = string.IsNullOrWhiteSpace(job.target_kind) ? "game" : job.target_kind.ToLowerInvariant();
            if (targetKind != "game" && targetKind != "launcher")
                throw new InvalidDataException("Updater job содержит неизвестный тип продукта.");
            if (strictV2 && !string.Equals(job.signature_scheme, "dual-v1-v2", StringComparison.Ordinal))
                throw new InvalidDataException("Updater job не содержит обязательную схему подписи v2.");
            // The launcher's product id is reserved both ways: launcher updates must carry it, and
            // game updates must not.
            if (targetKind == "launcher" && productId != "dorvira-launcher")
                throw new InvalidDataException("Обновление ядра содержит неверный product_id.");
            if (targetKind == "game" && productId == "dorvira-launcher")
                throw new InvalidDataException("Игровое обновление содержит product_id ядра.");
            // The launcher path is checked before any waiting, so a bad path stops the job early.
            // ValidateTargetRoot also needs its directory as one of the accepted roots.
            var launcher = ValidateLauncherPath(job.launcher_path);
            ValidateTargetRoot(productId, targetKind, launcher, strictV2);
            // The launcher is waited for first, then running game processes are checked. Both
            // happen before any hashing or extraction.
            WaitForLauncher();
            if (targetKind == "game") EnsureGameClosed();
            report("Проверка подписи BoostPlus…");
            List<RepairFile> files;
            List<string> deleted;
            string staging;
            if (job.mode == "package") {
                ValidatePackageJob();
                // Extraction runs only after ValidatePackageJob has matched the archive's size,
                // hash and signature.
                staging = ExtractPackage();
                var manifestPath = Path.Combine(staging, "package-manifest.json");
                // 32L * 1024 * 1024 = 33,554,432 bytes. A missing manifest and an oversized one
                // are rejected the same way.
                if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 32L * 1024 * 1024)
                    throw new InvalidDataException("Package manifest отсутствует или слишком велик.");
                var manifest = serializer.Deserialize<PackageManifest>(File.ReadAllText(manifestPath, Encoding.UTF8));
                // The manifest version must equal the job version exactly, compared as an ordinal
                // string.
                if (manifest == null || manifest.version != job.version || manifest.files == null)
                    throw new InvalidDataException("Package manifest не соответствует версии.");
                if (strictV2 && (manifest.schema_version != 2 || string.IsNullOrWhiteSpace(manifest.product_id)))
                    throw new InvalidDataException("Package manifest не соответствует schema 2.");
                if (strictV2 && !string.Equals(manifest.product_type, targetKind, StringComparison.Ordinal))
                    throw new InvalidDataException("Package manifest содержит неверный тип продукта.");
                // If the resolved manifest product is blank, the comparison below is skipped.
                var manifestProduct = UpdateSecurity.ResolveProductId(manifest.product_id, manifest.build_id, strictV2);
                if (!string.IsNullOrWhiteSpace(manifestProduct) && !manifestProduct.Equals(productId, StringComparison.Ordinal))
                    throw new InvalidDataException("Package manifest предназначен для другой игровой сборки.");
                files = manifest.files;
                deleted = manifest.delete ?? new List<string>();
                // Without the strict schema, the set is empty, so nothing is preserved and every
                // listed file is written.
                var replaceablePaths = strictV2
                    ? ValidatePreserveIfExists(manifest.preserve_if_exists, files, deleted)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every listed file is hashed, including ones that will be preserved and then
                // dropped below. A package must therefore carry a matching copy even of files it
                // will not write.
                foreach (var file in files) {
                    // Manifest paths are relative to the archive's payload folder, and
                    // SafeCombinedPath keeps the result inside staging.
                    var source = SafeCombinedPath(staging, Path.Combine("payload", NormalizeRelative(file.path)));
                    ValidateFile(source, file.size_bytes, file.sha256);
                    file.staged_path = source;
                }
                // The filtering runs after validation. A preserved file that already exists in
                // root is neither replaced nor deleted, while a missing one is installed fresh.
                files = KeepReplaceableFiles(files, replaceablePaths);
                deleted = KeepDeletablePaths(deleted, replaceablePaths);
            } else if (job.mode == "repair") {
                files = job.repair_files ?? new List<RepairFile>();
                deleted = job.delete ?? new List<string>();
                // The signature covers the lists as they were received. The core-file filter below
                // runs only after verification, so dropping entries does not invalidate it.
                bool signatureOk = strictV2
                    ? UpdateSecurity.Verify(UpdateSecurity.RepairPayloadV2(productId, job.version, job.channel, files, deleted), job.repair_signature_v2)
                    : UpdateSecurity.Verify(UpdateSecurity.RepairPayload(job.version, job.channel, files, deleted), job.repair_signature);
                if (!signatureOk)
                    throw new InvalidDataException("Подпись manifest восстановления недействительна.");
                if (strictV2 && targetKind == "game") {
                    // Game repairs under the strict schema drop root-level launcher, updater and
                    // catalog entries. A null file entry passes this filter as non-core.
                    files = files.Where(file => !IsCoreBridgePath(file == null ? null : file.path)).ToList();
                    deleted = deleted.Where(path => !IsCoreBridgePath(path)).ToList();
                }
                // Each run gets its own GUID-named staging folder under the product's .boostplus
                // folder.
                staging = SafeCombinedPath(root, Path.Combine(".boostplus", "update-staging", Guid.NewGuid().ToString("N")));
                Directory.CreateDirectory(staging);
                foreach (var file in files) {
                    var local = SafeTargetPath(file.path);
                    // An entry with a blank staged_path is only verified in place against its
                    // hash. The filter after the loop then removes it, so it is never rewritten.
                    if (string.IsNullOrWhiteSpace(file.staged_path)) {
                        ValidateFile(local, file.size_bytes, file.sha256);
                    } else {
                        var source = Path.GetFullPath(file.staged_path);
                        // The staged source must lie strictly inside job.staging_root. The
                        // separator appended to the root means a folder such as "C:\stage2" does
                        // not pass for the root "C:\stage".
                        if (string.IsNullOrWhiteSpace(job.staging_root)
                            || !source.StartsWith(Path.GetFullPath(job.staging_root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Repair staging path выходит за разрешённую папку.");
                        // The source is hashed, and then the copy made inside this run's staging
                        // folder is what gets moved into place later.
                        ValidateFile(source, file.size_bytes, file.sha256);
                        var destination = SafeCombinedPath(staging, NormalizeRelative(file.path));
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.Copy(source, destination, true);
                        file.staged_path = destination;
                    }
                }
                // Only entries that received a staged copy are applied.
                files = files.Where(item => !string.IsNullOrWhiteSpace(item.staged_path)).ToList();
            } else {
                throw new InvalidDataException("Неизвестный режим updater.");
            }
            // Each file is counted twice, once for the new copy and once for the rollback backup,
            // plus a 128 MiB margin. For example, 300 MiB of files needs 300 * 2 + 128 = 728 MiB
            // free. Negative sizes count as zero.
            long required = files.Sum(file => Math.Max(0L, file.size_bytes)) * 2L + 128L * 1024 * 1024;
            var drive = new DriveInfo(Path.GetPathRoot(root));
            if (drive.AvailableFreeSpace < required) throw new IOException("Недостаточно места для обновления и rollback.");
            if (targetKind == "game") {
                report("Подготовка моделей и звуков…");
                // Cosmetics are prepared before the rollback folder exists. A failure here
                // therefore aborts with nothing to roll back.
                PrepareCosmeticsForUpdate();
            }
            // The name is the UTC timestamp as yyyyMMdd-HHmmss. Names of that form sort
            // chronologically as plain strings, which PruneRollbacks relies on.
            rollbackRoot = SafeCombinedPath(root, Path.Combine(".boostplus", "rollback", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")));
            Directory.CreateDirectory(rollbackRoot);
            try {
                report("Применение " + files.Count + " файлов…");
                // All replacements happen before any deletion. Each step records its rollback
                // entry before changing the disk.
                foreach (var file in files) ReplaceFile(file.path, file.staged_path);
                foreach (var relative in deleted) DeleteManagedFile(relative);
                if (targetKind == "game") {
                    report("Возвращаем выбранный профиль мастерской…");
                    ReapplyCosmeticsAfterUpdate();
                }
                // The version marker is written last, so it changes only after every file is in
                // place. Because it goes through ReplaceFile, it is rolled back too if this step
                // fails.
                WriteVersionMarker(staging, targetKind);
            } catch (Exception exc) {
                // If Rollback itself fails, both exceptions are wrapped together. Otherwise the
                // original exception is rethrown with its stack intact.
                try { Rollback(); }
                catch (Exception rollbackExc) { throw new RollbackFailedException(exc, rollbackExc); }
                throw;
            }
            // Pruning runs only after a committed update, so a failed run leaves every earlier
            // rollback folder in place.
            PruneRollbacks();
            if (job.relaunch) {
                // The build root is passed quoted. QuoteArgument refuses values containing a quote
                // character.
                string relaunchArgs = !string.IsNullOrWhiteSpace(job.relaunch_build_root)
                    ? "--build-root " + QuoteArgument(Path.GetFullPath(job.relaunch_build_root))
                    : string.Empty;
                // A detached start is not waited for, and if the launcher file is missing the
                // restart is simply skipped.
                RunLauncherCommand(relaunchArgs, true);
            }
        }

        private void ValidatePackageJob() {
            // The package kind must be exactly one of the three values, compared with case.
            if (!new[] { "delta", "full", "launcher" }.Contains(job.kind))
                throw new InvalidDataException("Недопустимый тип пакета.");
            var targetKind = string.IsNullOrWhiteSpace(job.target_kind) ? "game" : job.target_kind.ToLowerInvariant();
            // Under the strict schema, launcher targets accept only "launcher" packages, and game
            // targets accept any kind except "launcher".
            if (job.schema_version >= 2
                && ((targetKind == "launcher" && job.kind != "launcher")
                    || (targetKind == "game" && job.kind == "launcher")))
                throw new InvalidDataException("Тип пакета не соответствует типу продукта.");
            // The size is compared first, so an archive of the wrong size is rejected without
            // being hashed.
            if (!File.Exists(job.package_path) || new FileInfo(job.package_path).Length != job.size_bytes)
                throw new InvalidDataException("Пакет обновления отсутствует или имеет неверный размер.");
            // The expected hash is lowercased before the fixed-time comparison, and a null hash
            // becomes an empty string, which cannot match.
            if (!UpdateSecurity.FixedTimeEquals(UpdateSecurity.FileSha256(job.package_path), (job.sha256 ?? string.Empty).ToLowerInvariant()))
                throw new InvalidDataException("SHA256 пакета обновления не совпадает.");
            bool strictV2 = job.schema_version >= 2;
            var productId = UpdateSecurity.ResolveProductId(job.product_id, job.build_id, strictV2);
            // The signed payload describes the package: version, kind, from_version, hash, size
            // and url. The v2 form also binds the product id.
            bool signatureOk = strictV2
                ? UpdateSecurity.Verify(UpdateSecurity.PackagePayloadV2(productId, job.version, job.kind, job.from_version, job.sha256, job.size_bytes, job.url), job.signature_v2)
                : UpdateSecurity.Verify(UpdateSecurity.PackagePayload(job.version, job.kind, job.from_version, job.sha256, job.size_bytes, job.url), job.signature);
            if (!signatureOk) throw new InvalidDataException("Подпись пакета обновления недействительна.");
        }

        private string ExtractPackage() {
            var staging = SafeCombinedPath(root, Path.Combine(".boostplus", "update-staging", Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(staging);
            using (var archive = ZipFile.OpenRead(job.package_path)) {
                foreach (var entry in archive.Entries) {
                    // Entries with an empty Name are folder entries, whose FullName ends in '/'.
                    // They are skipped because folders are created as files need them.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    var name = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    // Only package-manifest.json at the archive root and files under payload/ are
                    // allowed. Any other entry aborts the extraction.
                    if (!name.Equals("package-manifest.json", StringComparison.OrdinalIgnoreCase)
                        && !name.StartsWith("payload" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Пакет содержит неизвестный файл: " + entry.FullName);
                    // SafeCombinedPath rejects entries such as "payload/../../x" that would
                    // resolve outside staging.
                    var destination = SafeCombinedPath(staging, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Overwrite is on, so if the archive repeats an entry name, the last one
                    // extracted wins.
                    entry.ExtractToFile(destination, true);
                }
            }
            return staging;
        }

        /// <summary>
        /// Replaces one file under root with a staged file, and leaves a backup and a rollback
        /// entry first. The staged file is consumed by the move or replace.
        /// </summary>
        private void ReplaceFile(string relative, string staged) {
            var target = SafeTargetPath(relative);
            // A linked folder anywhere between root and the target stops the write before anything
            // is copied.
            ValidateNoReparsePoint(target);
            var backup = SafeCombinedPath(rollbackRoot, NormalizeRelative(relative));
            bool existed = File.Exists(target);
            if (existed) {
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                File.Copy(target, backup, true);
            }
            // The entry is recorded even when there is no backup. A null Backup tells Rollback to
            // delete a file that the update created.
            rollbackEntries.Add(new RollbackEntry { Target = target, Backup = existed ? backup : null });
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(target)) {
                // The read-only flag is cleared first, because File.Replace fails on a read-only
                // destination. RunSelfTest exercises this case.
                File.SetAttributes(target, FileAttributes.Normal);
                // No backup file is asked for here, since the copy under rollbackRoot already
                // serves that purpose.
                File.Replace(staged, target, null, true);
            } else {
                File.Move(staged, target);
            }
        }

        private void DeleteManagedFile(string relative) {
            var target = SafeTargetPath(relative);
            ValidateNoReparsePoint(target);
            // A path that is already absent is skipped, and no rollback entry is added for it.
            if (!File.Exists(target)) return;
            var backup = SafeCombinedPath(rollbackRoot, NormalizeRelative(relative));
            Directory.CreateDirectory(Path.GetDirectoryName(backup));
            File.Copy(target, backup, true);
            // The entry is added before the delete, so if the delete fails, Rollback still copies
            // the backup over whatever remains.
            rollbackEntries.Add(new RollbackEntry { Target = target, Backup = backup });
            File.SetAttributes(target, FileAttributes.Normal);
            File.Delete(target);
        }

        private void WriteVersionMarker(string staging, string targetKind) {
            // The marker path is a root-relative path that goes through NormalizeRelative like any
            // manifest path.
            var markerPath = targetKind == "launcher"
                ? ".boostplus\\launcher-version.txt"
                : ".boostplus\\client-version.txt";
            // The folder is created in case it does not exist, because RunSelfTest passes a folder
            // that has not been made yet.
            Directory.CreateDirectory(staging);
            var staged = SafeCombinedPath(staging, "version-marker.tmp");
            // The content is the version followed by a newline, written as UTF-8 without a byte
            // order mark.
            File.WriteAllText(staged, job.version + Environment.NewLine, new UTF8Encoding(false));
            ReplaceFile(markerPath, staged);
        }
        /// <summary>
        /// Undoes every recorded change, newest first. Each entry is handled on its own, so one
        /// failure does not stop the rest, and all failures are collected into one
        /// AggregateException.
        /// </summary>
        private void Rollback() {
            report("Ошибка. Восстанавливаем предыдущие файлы…");
            var failures = new List<Exception>();
            foreach (var entry in rollbackEntries.AsEnumerable().Reverse()) {
                try {
                    // If a recorded backup has since gone missing, the code falls through to the
                    // delete branch and removes the target instead.
                    if (entry.Backup != null && File.Exists(entry.Backup)) {
                        Directory.CreateDirectory(Path.GetDirectoryName(entry.Target));
                        // File.Copy with overwrite fails on a read-only target, so the flag is
                        // cleared first. RunSelfTest marks files read-only before calling Rollback
                        // to cover this.
                        if (File.Exists(entry.Target)) File.SetAttributes(entry.Target, FileAttributes.Normal);
                        File.Copy(entry.Backup, entry.Target, true);
                    } else if (File.Exists(entry.Target)) {
                        File.SetAttributes(entry.Target, FileAttributes.Normal);
                        File.Delete(entry.Target);
                    }
                } catch (Exception exc) {
                    // The message keeps only the file name, and the original exception is kept as
                    // the inner exception.
                    failures.Add(new IOException("Не восстановлен файл " + Path.GetFileName(entry.Target) + ".", exc));
                }
            }
            if (failures.Count > 0) throw new AggregateException("Rollback завершён не полностью.", failures);
        }
        private void WaitForLauncher() {
            // A pid of zero or less means there is no launcher to wait for.
            if (job.source_pid <= 0) return;
            try {
                using (var process = Process.GetProcessById(job.source_pid)) {
                    // HasExited is polled: under Mono WaitForExit does not wait for a process
                    // that is not this one's child, and the launcher is the updater's parent.
                    var deadline = DateTime.UtcNow.AddSeconds(45);
                    while (!process.HasExited && DateTime.UtcNow < deadline) System.Threading.Thread.Sleep(100);
                    // With 100 ms pauses over a 45-second deadline, the exit is checked about 450
                    // times before giving up.
                    if (!process.HasExited) throw new IOException("Launcher не закрылся за 45 секунд.");
                }
            } catch (ArgumentException) {
            }
        }

        private void EnsureGameClosed() {
            // Only processes named "hl" are examined, and only those whose executable lies under
            // root block the update.
            var processes = Process.GetProcessesByName("hl");
            try {
                foreach (var process in processes) {
                    try {
                        var path = Path.GetFullPath(process.MainModule.FileName);
                        if (path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Закройте Counter-Strike перед обновлением клиента.");
                    } catch (Win32Exception) {
                    }
                }
            } finally {
                // Every Process object is disposed, also when the loop throws.
                foreach (var process in processes) process.Dispose();
            }
        }

        /// <summary>
        /// Runs the validated launcher with the given arguments. Detached runs use the shell and
        /// are not waited for. Other runs have no window, must finish within 30 seconds and must
        /// exit with code 0.
        /// </summary>
        private void RunLauncherCommand(string arguments, bool detached) {
            // The launcher path is checked again on every call rather than reusing the earlier
            // result.
            var launcher = ValidateLauncherPath(job.launcher_path);
            if (!File.Exists(launcher)) {
                // A missing launcher is tolerated only for the detached restart, and is an error
                // for every helper command.
                if (detached) return;
                throw new FileNotFoundException("ValsaLor.exe не найден.", launcher);
            }
            var start = new ProcessStartInfo {
                FileName = launcher,
                Arguments = arguments,
                WorkingDirectory = root,
                UseShellExecute = detached,
                CreateNoWindow = !detached
            };
            using (var process = Process.Start(start)) {
                if (process == null) throw new InvalidOperationException("Не удалось запустить launcher helper.");
                // A helper that runs past the limit is killed, so it does not go on changing files
                // while the update is aborted.
                if (!detached && !process.WaitForExit(30000)) {
                    // Kill throws InvalidOperationException if the process exits between the
                    // timeout and the kill. That exception is ignored.
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    throw new TimeoutException("Launcher helper не завершился вовремя.");
                }
                // When this runs inside Run's try block, for the reapply step, a helper failure
                // triggers a full rollback.
                if (!detached && process.ExitCode != 0) throw new InvalidOperationException("Launcher helper завершился с ошибкой.");
            }
        }

        /// <summary>
        /// Launchers with a major version of 3 or higher do the preparation themselves. For older
        /// ones, the selection is read, all cosmetics are restored, and the state file is written
        /// back.
        /// </summary>
        private void PrepareCosmeticsForUpdate() {
            var launcher = ValidateLauncherPath(job.launcher_path);
            if (LauncherMajorVersion(launcher) >= 3) {
                RunLauncherCommand("--cosmetics-prepare-update --root " + QuoteArgument(root), false);
                return;
            }
            // The legacy state file sits at a fixed path under root. It is refused if it is over 1
            // MiB (1,048,576 bytes).
            var statePath = SafeTargetPath(".boostplus\\cosmetics\\state.json");
            Dictionary<string, string> selected = null;
            if (File.Exists(statePath)) {
                if (new FileInfo(statePath).Length > 1024 * 1024)
                    throw new InvalidDataException("Состояние мастерской слишком велико.");
                var state = serializer.Deserialize<LegacyCosmeticState>(File.ReadAllText(statePath, Encoding.UTF8));
                if (state != null && state.Selected != null)
                    selected = new Dictionary<string, string>(state.Selected, StringComparer.OrdinalIgnoreCase);
            }
            // The restore command runs even when there is no state file or no selection, and in
            // that case nothing is written back.
            RunLauncherCommand("--cosmetics-restore-all", false);
            if (selected == null) return;
            // The state is written back after the restore command, so the file ends up holding the
            // earlier selection with an empty backup list, whatever the command left there.
            var clean = new LegacyCosmeticState { Selected = selected, Backups = new List<object>() };
            // The new state is written to a temporary file first and then swapped in. The finally
            // block removes the temporary file if the swap did not consume it.
            var tempState = statePath + ".update-tmp";
            File.WriteAllText(tempState, serializer.Serialize(clean), new UTF8Encoding(false));
            try {
                if (File.Exists(statePath)) File.Replace(tempState, statePath, null, true);
                else File.Move(tempState, statePath);
            } finally {
                if (File.Exists(tempState)) File.Delete(tempState);
            }
        }

        private void ReapplyCosmeticsAfterUpdate() {
            var launcher = ValidateLauncherPath(job.launcher_path);
            // Older launchers get no reapply step here; only the prepare step above handles them.
            if (LauncherMajorVersion(launcher) < 3) return;
            RunLauncherCommand("--cosmetics-reapply-after-update --root " + QuoteArgument(root), false);
        }

        private static int LauncherMajorVersion(string launcher) {
            // This is the major part of the executable's version resource. Any failure reading it
            // gives 0, which selects the legacy cosmetics path.
            try { return FileVersionInfo.GetVersionInfo(launcher).FileMajorPart; }
            catch { return 0; }
        }

        private static string QuoteArgument(string value) {
            // A quote character inside the value would end the quoted argument early, so such
            // values and null are refused. For example, C:\A B becomes "C:\A B".
            if (value == null || value.IndexOf('"') >= 0)
                throw new InvalidDataException("Некорректный путь клиента.");
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Root-relative manifest path to a full path inside root. NormalizeRelative rejects the
        /// path shape first, and SafeCombinedPath then checks where it resolves.
        /// </summary>
        private string SafeTargetPath(string relative) {
            return SafeCombinedPath(root, NormalizeRelative(relative));
        }

        private static string NormalizeRelative(string relative) {
            // Blank, rooted and colon-containing paths are refused, so no drive prefix or stream
            // name gets through.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0)
                throw new InvalidDataException("Небезопасный путь в manifest.");
            var value = relative.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            var segments = value.Split(Path.DirectorySeparatorChar);
            // Empty, "." and ".." segments are refused, so "a//b", a trailing separator and
            // "folder\..\outside" all fail. For example, "cstrike/config.cfg" becomes cstrike,
            // separator, config.cfg.
            if (segments.Any(segment => segment.Length == 0 || segment == "." || segment == ".."))
                throw new InvalidDataException("Небезопасный путь в manifest.");
            return value;
        }

        /// <summary>
        /// Only root-level names count, so "bin/ValsaLor.exe" is not a core path.
        /// </summary>
        private static bool IsCoreBridgePath(string relative) {
            if (string.IsNullOrWhiteSpace(relative)) return false;
            // Backslashes are unified and leading slashes trimmed before the single-segment test,
            // so "\ValsaLor.exe" still counts as a root-level name.
            var value = relative.Replace('\\', '/').TrimStart('/');
            if (value.IndexOf('/') >= 0) return false;
            return value.Equals("ValsaLor.exe", StringComparison.OrdinalIgnoreCase)
                || value.Equals("DorviRaUpdater.exe", StringComparison.OrdinalIgnoreCase)
                || value.Equals("DorviRaBuildCatalog.json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Normalizes the file, delete and preserve lists into case-insensitive sets, so "A/b" and
        /// "a\B" count as the same path. It throws on a null file, on a duplicate in any list, on a
        /// preserve path not among the files, or on one that is also being deleted. It returns the
        /// preserve set.
        /// </summary>
        private static HashSet<string> ValidatePreserveIfExists(IEnumerable<string> paths,
                                                                IEnumerable<RepairFile> files,
                                                                IEnumerable<string> deletedPaths) {
            var declaredFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files ?? Enumerable.Empty<RepairFile>()) {
                if (file == null) throw new InvalidDataException("Package manifest содержит пустой файл.");
                var normalized = NormalizeRelative(file.path);
                if (!declaredFiles.Add(normalized)) throw new InvalidDataException("Package manifest содержит повторяющийся файл.");
            }
            var deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var deletedPath in deletedPaths ?? Enumerable.Empty<string>()) {
                var normalized = NormalizeRelative(deletedPath);
                if (!deleted.Add(normalized)) throw new InvalidDataException("Package manifest содержит повторяющийся delete-путь.");
            }
            var preserve = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths ?? Enumerable.Empty<string>()) {
                var normalized = NormalizeRelative(path);
                if (!preserve.Add(normalized)) throw new InvalidDataException("Package manifest содержит повторяющийся preserve_if_exists путь.");
                if (!declaredFiles.Contains(normalized)) throw new InvalidDataException("preserve_if_exists должен ссылаться на файл из package manifest.");
                if (deleted.Contains(normalized)) throw new InvalidDataException("Файл одновременно объявлен для сохранения и удаления.");
            }
            return preserve;
        }

        /// <summary>
        /// Keeps a file unless it is preserved and already exists in root, as checked at filter
        /// time. A null set keeps everything. In RunSelfTest, config.cfg exists and is dropped;
        /// once deleted, both files are kept.
        /// </summary>
        private List<RepairFile> KeepReplaceableFiles(IEnumerable<RepairFile> files, ISet<string> preserved) {
            return (files ?? Enumerable.Empty<RepairFile>())
                .Where(file => {
                    var normalized = NormalizeRelative(file.path);
                    return preserved == null
                        || !preserved.Contains(normalized)
                        || !File.Exists(SafeTargetPath(normalized));
                })
                .ToList();
        }

        /// <summary>
        /// This applies the same rule as KeepReplaceableFiles to delete paths. With the set Run
        /// passes, ValidatePreserveIfExists has already refused any overlap between preserve and
        /// delete, so every path is kept.
        /// </summary>
        private List<string> KeepDeletablePaths(IEnumerable<string> paths, ISet<string> preserved) {
            return (paths ?? Enumerable.Empty<string>())
                .Where(path => {
                    var normalized = NormalizeRelative(path);
                    return preserved == null
                        || !preserved.Contains(normalized)
                        || !File.Exists(SafeTargetPath(normalized));
                })
                .ToList();
        }

        private static string SafeCombinedPath(string basePath, string relative) {
            var baseFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // GetFullPath resolves ".." before the test. With base C:\g, "..\x" becomes C:\x and
            // fails. A sibling such as C:\g2\x fails because of the separator, and a path equal to
            // the base itself also fails.
            var full = Path.GetFullPath(Path.Combine(baseFull, relative));
            if (!full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Путь выходит за разрешённую папку.");
            return full;
        }

        /// <summary>
        /// The launcher must be named exactly ValsaLor.exe and sit under root or under
        /// LocalApplicationData\Programs\DorviRa.
        /// </summary>
        private string ValidateLauncherPath(string path) {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("Launcher path отсутствует.");
            var value = Path.GetFullPath(path);
            if (!Path.GetFileName(value).Equals("ValsaLor.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Updater запускает только ValsaLor.exe.");
            // This reads root, so Run has to set root before the first call.
            var underTarget = value.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            var embeddedUserLauncher = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "DorviRa")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var sameEmbeddedRoot = value.StartsWith(embeddedUserLauncher + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            if (!underTarget && !sameEmbeddedRoot)
                throw new InvalidDataException("Launcher path находится вне разрешённой папки BoostPlus.");
            return value;
        }

        private void ValidateTargetRoot(string productId, string targetKind, string launcherPath, bool strictV2) {
            // Root registration is enforced only under the strict schema.
            if (!strictV2) return;
            var launcherRoot = Path.GetDirectoryName(launcherPath);
            if (targetKind == "launcher") {
                var embeddedUserLauncher = Path.GetFullPath(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "DorviRa")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // A launcher update must target the per-user programs folder or the folder that
                // holds the launcher itself.
                if (!SamePath(root, embeddedUserLauncher) && !SamePath(root, launcherRoot))
                    throw new InvalidDataException("Обновление BoostPlus Core направлено в незарегистрированную папку.");
                return;
            }
            // The managed location for a game build is a per-user Builds folder named after the
            // product id.
            var managedRoot = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BoostPlus", "Builds", productId)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A game root is accepted if it is the managed folder, the launcher's own folder, or a
            // root recorded for this product in the registry file.
            if (SamePath(root, managedRoot) || SamePath(root, launcherRoot) || IsRegisteredExternalRoot(productId, root))
                return;
            throw new InvalidDataException("Игровая сборка не зарегистрирована в BoostPlus.");
        }

        private static bool IsRegisteredExternalRoot(string productId, string candidateRoot) {
            try {
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BoostPlus", "build-registry.json");
                // A registry that is missing or over 2 MiB counts as not registered.
                if (!File.Exists(path) || new FileInfo(path).Length > 2L * 1024 * 1024) return false;
                var serializer = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };
                var document = serializer.Deserialize<RegistrySnapshot>(File.ReadAllText(path, Encoding.UTF8));
                if (document == null || document.builds == null) return false;
                return document.builds.Any(record => {
                        var recordProduct = UpdateSecurity.ResolveProductId(record.product_id, record.id, false);
                        // A record matches only when its resolved product equals the job's product
                        // exactly and its root path is the same folder.
                        return recordProduct.Equals(productId, StringComparison.Ordinal)
                            && SamePath(record.root_path, candidateRoot);
                    });
            } catch {
                // Any error, including a null record or unreadable JSON, counts as not registered.
                return false;
            }
        }

        private static bool SamePath(string left, string right) {
            // Blank paths never match, even each other.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            try {
                // Paths are compared after full resolution, ignoring trailing separators and case.
                // Paths that GetFullPath cannot handle compare as different.
                return Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Equals(Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                            StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Walks from the target's folder up to and including root, and refuses a reparse point in
        /// any existing folder on the way. For root C:\g and target C:\g\a\b\f, it checks C:\g\a\b,
        /// then C:\g\a, then C:\g. Folders that do not exist yet are skipped, and the target file
        /// itself is not checked.
        /// </summary>
        private void ValidateNoReparsePoint(string target) {
            var current = Path.GetDirectoryName(target);
            // The length guard ends the walk if it somehow climbs above root without passing
            // through it.
            while (!string.IsNullOrEmpty(current) && current.Length >= root.Length) {
                if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Updater не изменяет файлы через reparse point.");
                if (current.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
                current = Path.GetDirectoryName(current);
            }
        }

        private static void ValidateFile(string path, long size, string sha256) {
            // The length is compared before the file is hashed, and the expected hash is
            // lowercased. The error names only the file, not its folder.
            if (!File.Exists(path) || new FileInfo(path).Length != size
                || !UpdateSecurity.FixedTimeEquals(UpdateSecurity.FileSha256(path), (sha256 ?? string.Empty).ToLowerInvariant()))
                throw new InvalidDataException("Файл не совпадает с подписанным manifest: " + Path.GetFileName(path));
        }

        private void PruneRollbacks() {
            try {
                var rollbackDirectory = SafeCombinedPath(root, Path.Combine(".boostplus", "rollback"));
                if (!Directory.Exists(rollbackDirectory)) return;
                // Folder names are timestamps, so sorting by name in descending order puts the
                // newest first. The two newest are kept and the rest are deleted.
                var directories = new DirectoryInfo(rollbackDirectory)
                    .GetDirectories()
                    .OrderByDescending(value => value.Name)
                    .Skip(2);
                foreach (var item in directories) {
                    try {
                        DeleteRollbackDirectory(item, rollbackDirectory);
                    } catch (Exception exc) {
                        // A folder that cannot be deleted is reported and skipped. Even the report
                        // is wrapped in a try, because a failing callback must not break a
                        // committed update; RunSelfTest checks this with a callback that throws.
                        try { report("Старый rollback " + item.Name + " будет очищен позже (" + exc.GetType().Name + ")."); }
                        catch { }
                    }
                }
            } catch (Exception exc) {
                try { report("Очистка старых rollback будет повторена позже (" + exc.GetType().Name + ")."); }
                catch { }
            }
        }

        /// <summary>
        /// Deletes one rollback folder without following links. Files are deleted during a
        /// depth-first walk, and the folders are then removed deepest first.
        /// </summary>
        private static void DeleteRollbackDirectory(DirectoryInfo item, string rollbackDirectory) {
            var allowed = Path.GetFullPath(rollbackDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var candidate = Path.GetFullPath(item.FullName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The folder must lie strictly inside the rollback directory before anything in it is
            // touched.
            if (!candidate.StartsWith(allowed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Rollback path выходит за разрешённую папку.");
            var pending = new Stack<DirectoryInfo>();
            var directories = new List<DirectoryInfo>();
            pending.Push(item);
            while (pending.Count > 0) {
                var current = pending.Pop();
                // Each folder is checked for being a reparse point before its contents are listed,
                // so the walk never enters a linked folder.
                if ((File.GetAttributes(current.FullName) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Updater не очищает rollback через reparse point.");
                directories.Add(current);
                foreach (var file in current.GetFiles()) {
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("Updater не очищает rollback через reparse point.");
                    // Attributes are cleared because read-only files cannot be deleted.
                    // RunSelfTest covers this with a read-only rollback file.
                    File.SetAttributes(file.FullName, FileAttributes.Normal);
                    file.Delete();
                }
                foreach (var child in current.GetDirectories()) pending.Push(child);
            }
            // A child's path is always longer than its parent's, so this ordering empties children
            // first. That lets the non-recursive Delete succeed.
            foreach (var directory in directories.OrderByDescending(value => value.FullName.Length)) {
                File.SetAttributes(directory.FullName, FileAttributes.Normal);
                directory.Delete(false);
            }
        }

        /// <summary>
        /// Exercises the path checks, core-file detection, preserve filtering, read-only
        /// replacement, the version marker, rollback and pruning inside a temporary folder. It
        /// returns 0 on success and throws on the first mismatch.
        /// </summary>
        public static int RunSelfTest() {
            var temp = Path.Combine(Path.GetTempPath(), "BoostPlusUpdaterTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try {
                var engine = new UpdaterEngine(new UpdaterJob { root_path = temp, launcher_path = Path.Combine(temp, "ValsaLor.exe"), version = "3.1.2" }, null);
                // Root is set directly, skipping Run's validation, because the path helpers need
                // it.
                engine.root = Path.GetFullPath(temp).TrimEnd(Path.DirectorySeparatorChar);
                var safe = engine.SafeTargetPath("cstrike/config.cfg");
                if (!safe.StartsWith(engine.root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Safe path failed.");
                // The cases are a parent escape, a drive path, an inner "..", and a network share
                // path. Each must raise InvalidDataException.
                foreach (var bad in new[] { "..\\outside", "C:\\outside", "folder\\..\\outside", "\\\\server\\share" }) {
                    try { engine.SafeTargetPath(bad); throw new InvalidOperationException("Unsafe path was accepted: " + bad); }
                    catch (InvalidDataException) { }
                }
                if (!IsCoreBridgePath("DorviRaUpdater.exe") || IsCoreBridgePath("ValsaLor.ini"))
                    throw new InvalidOperationException("Game repair/core separation failed.");
                var launcherJob = new UpdaterJob { root_path = temp, launcher_path = Path.Combine(temp, "ValsaLor.exe"), version = "3.1.2" };
                var launcherEngine = new UpdaterEngine(launcherJob, _ => { throw new InvalidOperationException("Cleanup reporting must stay best-effort."); });
                // There is no rollback folder yet, so this returns early without reporting
                // anything.
                launcherEngine.PruneRollbacks();
                var preservedTarget = engine.SafeTargetPath("cstrike/config.cfg");
                Directory.CreateDirectory(Path.GetDirectoryName(preservedTarget));
                File.WriteAllText(preservedTarget, "user-value", new UTF8Encoding(false));
                var declared = new List<RepairFile> {
                    new RepairFile { path = "cstrike/config.cfg", sha256 = new string('a', 64), size_bytes = 7 },
                    new RepairFile { path = "cstrike/default.cfg", sha256 = new string('b', 64), size_bytes = 7 }
                };
                // Only config.cfg is preserved, and it exists on disk, so it must be filtered out
                // while its content stays untouched.
                var preserved = ValidatePreserveIfExists(new[] { "cstrike/config.cfg" }, declared, new string[0]);
                var replaceable = engine.KeepReplaceableFiles(declared, preserved);
                if (replaceable.Count != 1 || replaceable[0].path != "cstrike/default.cfg"
                    || File.ReadAllText(preservedTarget, Encoding.UTF8) != "user-value")
                    throw new InvalidOperationException("Existing preserve_if_exists file was not protected.");
                File.Delete(preservedTarget);
                if (engine.KeepReplaceableFiles(declared, preserved).Count != 2)
                    throw new InvalidOperationException("Missing preserve_if_exists file was not available for fresh installation.");
                // rollbackRoot is set directly so ReplaceFile can store backups without a full
                // Run.
                engine.rollbackRoot = Path.Combine(temp, ".boostplus", "self-test-rollback");
                Directory.CreateDirectory(engine.rollbackRoot);
                var target = engine.SafeTargetPath("MasterServer.vdf");
                var staged = Path.Combine(temp, "MasterServer.staged");
                File.WriteAllText(target, "old", new UTF8Encoding(false));
                // The target is made read-only to prove that ReplaceFile clears the flag.
                File.SetAttributes(target, FileAttributes.ReadOnly);
                File.WriteAllText(staged, "new", new UTF8Encoding(false));
                engine.ReplaceFile("MasterServer.vdf", staged);
                if (File.ReadAllText(target, Encoding.UTF8) != "new")
                    throw new InvalidOperationException("Readonly update replacement failed.");

                var clientVersion = engine.SafeTargetPath(".boostplus\\client-version.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(clientVersion));
                File.WriteAllText(clientVersion, "3.0.0" + Environment.NewLine, new UTF8Encoding(false));
                engine.WriteVersionMarker(Path.Combine(temp, ".boostplus", "marker-stage"), "game");
                if (File.ReadAllText(clientVersion, Encoding.UTF8).Trim() != "3.1.2")
                    throw new InvalidOperationException("Transactional version marker update failed.");
                File.SetAttributes(target, FileAttributes.ReadOnly);
                File.SetAttributes(clientVersion, FileAttributes.ReadOnly);
                // Two entries exist: the data file and the version marker. Undoing them newest
                // first must bring back "old" and "3.0.0" even though both targets are read-only.
                engine.Rollback();
                if (File.ReadAllText(target, Encoding.UTF8) != "old")
                    throw new InvalidOperationException("Readonly rollback restore failed.");
                if (File.ReadAllText(clientVersion, Encoding.UTF8).Trim() != "3.0.0")
                    throw new InvalidOperationException("Version marker rollback failed.");

                // The entries are cleared so that the pruning checks below are not mixed up with
                // the earlier changes.
                engine.rollbackEntries.Clear();
                File.SetAttributes(target, FileAttributes.Normal);
                File.SetAttributes(clientVersion, FileAttributes.Normal);
                var rollbackRoot = Path.Combine(temp, ".boostplus", "rollback");
                // These are four timestamp-named folders. Keeping the two newest by name leaves
                // the two oldest to delete, and one of those is read-only.
                foreach (var name in new[] { "20260101-000000", "20260101-000001", "20260101-000002", "20260101-000003" }) {
                    var directory = Path.Combine(rollbackRoot, name);
                    Directory.CreateDirectory(directory);
                    File.WriteAllText(Path.Combine(directory, "MasterServer.vdf"), name, new UTF8Encoding(false));
                }
                var readOnlyRollback = Path.Combine(rollbackRoot, "20260101-000001");
                File.SetAttributes(Path.Combine(readOnlyRollback, "MasterServer.vdf"), FileAttributes.ReadOnly);
                var lockedRollback = Path.Combine(rollbackRoot, "20260101-000000");
                // FileShare.None holds the lock so that deleting the oldest rollback fails, which
                // must not stop pruning. Outside Windows an open file does not block its deletion,
                // so there the oldest folder is pruned too.
                var lockHolds = Environment.OSVersion.Platform == PlatformID.Win32NT;
                using (File.Open(Path.Combine(lockedRollback, "MasterServer.vdf"), FileMode.Open, FileAccess.Read, FileShare.None)) {
                    engine.PruneRollbacks();
                    if (Directory.Exists(readOnlyRollback)
                        || Directory.Exists(lockedRollback) != lockHolds
                        || new DirectoryInfo(rollbackRoot).GetDirectories().Length != (lockHolds ? 3 : 2))
                        throw new InvalidOperationException("Readonly/best-effort rollback pruning failed.");
                    if (File.ReadAllText(target, Encoding.UTF8) != "old"
                        || File.ReadAllText(clientVersion, Encoding.UTF8).Trim() != "3.0.0")
                        throw new InvalidOperationException("Rollback pruning changed committed product files.");
                }
                return 0;
            } finally {
                // Attributes are cleared first so that the recursive delete is not blocked by the
                // read-only files this test created.
                if (Directory.Exists(temp)) {
                    foreach (var file in Directory.GetFiles(temp, "*", SearchOption.AllDirectories))
                        File.SetAttributes(file, FileAttributes.Normal);
                    Directory.Delete(temp, true);
                }
            }
        }

        /// <summary>
        /// Backup is null when the target did not exist before the update, and Rollback then
        /// deletes the target instead of restoring it.
        /// </summary>
        private sealed class RollbackEntry {
            public string Target;
            public string Backup;
        }
        /// <summary>
        /// The field names match the JSON keys the serializer reads and writes in the legacy state
        /// file. Only Selected is carried across an update.
        /// </summary>
        private sealed class LegacyCosmeticState {
            public Dictionary<string, string> Selected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<object> Backups = new List<object>();
        }
        /// <summary>
        /// The field name matches the JSON key holding the list of registered builds.
        /// </summary>
        private sealed class RegistrySnapshot {
            public List<RegistryRecord> builds = new List<RegistryRecord>();
        }
        /// <summary>
        /// Each record names a build's product id, its id used to resolve the product, and its root
        /// folder.
        /// </summary>
        private sealed class RegistryRecord {
            public string product_id;
            public string id;
            public string root_path;
        }
    }
}
