/*
 * Checks a remote service for game-build and launcher updates, downloads packages or repair files
 * into a fresh temporary folder, and hands the work to a separate updater process. Each server
 * reply is deserialized, its product id is checked, and its package fields and v2 signature are
 * verified before any download starts. Downloads are checked against the expected size and SHA-256
 * before the job is written. StartUpdater copies the updater executable and a JSON job file into
 * that folder, launches the copy and exits the application. Repair compares local files with a
 * signed manifest and stages only game files that differ or are missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DorviRaUpdate;

namespace ValsaLor
{
    /// <summary>
    /// Holds no mutable state apart from the config; each check, download or repair builds its own
    /// client, temporary folder and progress dialog.
    /// </summary>
    internal sealed class ClientUpdateManager
    {
        /// <summary>
        /// Supplies the root path, product id, build version, channel and the update and repair
        /// endpoint URIs.
        /// </summary>
        private readonly LauncherConfig config;
        /// <summary>
        /// The length limit is 64 MiB of JSON text, so large repair manifests can still be
        /// deserialized.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        /// <summary>
        /// 2^31 bytes (2 GiB). This is the upper bound for a package size and for each repair file
        /// size.
        /// </summary>
        private const long MaximumPackageBytes = 2147483648L;

        public ClientUpdateManager(LauncherConfig config)
        {
            this.config = config;
        }

        public async Task<UpdateResponse> CheckAsync()
        {
            // Checks the game build against its configured version; package kind must be "delta"
            // or "full".
            return await this.CheckProductAsync(this.config.GetBuildUpdateApiUri(this.config.ProductId), this.config.BuildVersion, this.config.ProductId, false);
        }

        public async Task<UpdateResponse> CheckLauncherAsync()
        {
            // The launcher compares its own assembly ProductVersion and accepts only packages of
            // kind "launcher".
            return await this.CheckProductAsync(this.config.GetLauncherUpdateApiUri(), Application.ProductVersion, "dorvira-launcher", true);
        }

        private async Task<UpdateResponse> CheckProductAsync(Uri endpoint, string currentVersion, string expectedProductId, bool launcherOnly)
        {
            using (TimeoutWebClient client = ClientUpdateManager.NewClient(9000))
            {
                string url = AddQuery(endpoint.AbsoluteUri,
                            "current=" + Uri.EscapeDataString(currentVersion)
                            + "&channel=" + Uri.EscapeDataString(this.config.UpdateChannel) + "&ts=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                string json = await client.DownloadStringTaskAsync(url);
                UpdateResponse response = this.serializer.Deserialize<UpdateResponse>(json);
                if (response == null) throw new InvalidDataException("Сервер обновлений вернул пустой ответ.");
                // The product scope is checked even when no update is offered. A reply for another
                // product fails here.
                ClientUpdateManager.ValidateScopedProduct(response.product_id, response.build_id, expectedProductId);
                // Package fields and signatures are checked only when an update is offered; an
                // unavailable reply is returned as is.
                if (response.available)
                {
                    this.ValidateUpdate(response, endpoint, launcherOnly);
                    if (!UpdateSecurity.VerifyPackageV2(response, expectedProductId)) throw new InvalidDataException("Подпись v2 обновления DorviRa недействительна.");
                }
                return response;
            }
        }

        public async Task DownloadAndApplyAsync(IWin32Window owner, UpdateResponse update)
        {
            // Game packages are unpacked into the configured build root and checked against the
            // build update endpoint.
            await DownloadAndApplyProductAsync(owner, update, this.config.ProductId, this.config.RootPath, "game", this.config.GetBuildUpdateApiUri(this.config.ProductId));
        }

        public async Task DownloadAndApplyLauncherAsync(IWin32Window owner, UpdateResponse update)
        {
            // Trailing separators are trimmed so the root path passed to the updater has the same
            // form as the game root.
            var root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            await DownloadAndApplyProductAsync(owner, update, "dorvira-launcher", root, "launcher",
                this.config.GetLauncherUpdateApiUri());
        }

        private async Task DownloadAndApplyProductAsync(IWin32Window owner, UpdateResponse update, string productId, string targetRoot, string targetKind, Uri trustedEndpoint)
        {
            // The target kind decides which package kinds ValidateUpdate accepts and which title
            // the dialog shows.
            bool launcherOnly = targetKind == "launcher";
            // Every check from CheckProductAsync is repeated here, because the caller can pass in
            // any UpdateResponse object.
            ValidateScopedProduct(update?.product_id, update?.build_id, productId);
            this.ValidateUpdate(update, trustedEndpoint, launcherOnly);
            if (!UpdateSecurity.VerifyPackageV2(update, productId)) throw new InvalidDataException("Подпись v2 обновления недействительна.");
            string temporary = CreateTemporaryDirectory();
            // SafeFilename keeps only the last path segment, so a server file name cannot place
            // the package outside the temporary folder.
            string packagePath = Path.Combine(temporary, SafeFilename(update.package.filename));
            TransferDialog progress = new TransferDialog(launcherOnly ? "Обновление DorviRa Core" : "Обновление сборки", "Загрузка " + update.version + "…");
            try
            {
                progress.Show(owner);
                // The blocking download runs on a pool thread so the dialog stays responsive; its
                // cancel token aborts the request.
                await Task.Run(() => DownloadWithResume(new Uri(update.package.url), packagePath, update.package.size_bytes, trustedEndpoint, progress.Token));
                progress.SetStatus("Проверка подписи и файлов…");
                // Size and hash are checked before the job is written. A mismatch throws, and the
                // updater is never started.
                ValidateDownloadedFile(packagePath, update.package.size_bytes, update.package.sha256);
                // The job repeats the package metadata and signatures, so the updater has
                // everything it needs to run its own checks. source_pid is the current process id.
                StartUpdater(temporary, new UpdaterJob
                {
                    schema_version = 2,
                    mode = "package",
                    root_path = targetRoot,
                    launcher_path = Application.ExecutablePath,
                    relaunch_build_root = this.config.RootPath,
                    package_path = packagePath,
                    version = update.version,
                    product_id = productId,
                    target_kind = targetKind,
                    channel = update.channel,
                    kind = update.package.kind,
                    from_version = update.package.from_version,
                    sha256 = update.package.sha256,
                    size_bytes = update.package.size_bytes,
                    url = update.package.url,
                    signature = update.package.signature,
                    signature_v2 = update.package.signature_v2,
                    signature_scheme = update.signature_scheme,
                    source_pid = Process.GetCurrentProcess().Id,
                    relaunch = true
                });
            }
            finally
            {
                // The dialog is closed and disposed in every case: on a failed download or check,
                // and after StartUpdater has already asked the application to exit.
                progress.Close();
                progress.Dispose();
            }
        }

        public async Task<int> RepairAsync(IWin32Window owner)
        {
            Uri endpoint = this.config.GetBuildRepairApiUri(this.config.ProductId);
            // The client is disposed in finally as soon as the manifest text has been read, before
            // the repair files are downloaded.
            TimeoutWebClient client = ClientUpdateManager.NewClient(15000);
            RepairApiResponse response;
            try
            {
                string url = AddQuery(endpoint.AbsoluteUri,
                            "version=" + Uri.EscapeDataString(this.config.BuildVersion)
                            + "&channel=" + Uri.EscapeDataString(this.config.UpdateChannel) + "&ts=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                string json = await client.DownloadStringTaskAsync(url);
                response = serializer.Deserialize<RepairApiResponse>(json);
            }
            finally
            {
                client.Dispose();
            }
            // A missing response, manifest or file list throws instead of being treated as a
            // repair with nothing to do.
            if (response == null || response.manifest == null || response.manifest.files == null) throw new InvalidDataException("Manifest восстановления недоступен.");
            // The outer response and the embedded manifest are each checked against the configured
            // product id.
            ValidateScopedProduct(response.product_id, response.build_id, this.config.ProductId);
            ValidateScopedProduct(response.manifest.product_id, response.manifest.build_id, this.config.ProductId);
            if (!UpdateSecurity.VerifyRepairV2(response, this.config.ProductId))
                throw new InvalidDataException("Подпись v2 manifest восстановления недействительна.");
            // Top-level core files (launcher, updater, catalog) are excluded. NeedsRepair
            // validates each entry and hashes the local file, so this runs on a pool thread.
            var gameRepairFiles = await Task.Run(() =>
                response.manifest.files.Where(file => !IsCoreBridgePath(file?.path) && this.NeedsRepair(file)).ToList());
            // Only game paths that exist on disk are counted as deletions, so a delete list that
            // was already applied adds no work.
            var gameDeletePaths = this.ExistingGameDeletePaths(response.manifest.delete);
            // Returns 0, with no folder, dialog or updater, when no file differs and nothing needs
            // deleting.
            if (gameRepairFiles.Count == 0 && gameDeletePaths.Count == 0) return 0;
            string temporary = CreateTemporaryDirectory();
            string staging = Path.Combine(temporary, "repair");
            Directory.CreateDirectory(staging);
            // The total counts both downloads and deletions. It is shown in the dialog and is also
            // the return value.
            int total = gameRepairFiles.Count + gameDeletePaths.Count;
            using (TransferDialog progress = new TransferDialog("Проверка файлов", "Восстановление: " + total + " изменений"))
            {
                progress.Show(owner);
                int index = 0;
                foreach (RepairFile file in gameRepairFiles)
                {
                    // Cancellation is checked between files. A cancelled repair throws before
                    // StartUpdater, so no job is written.
                    progress.Token.ThrowIfCancellationRequested();
                    index++;
                    progress.SetStatus("Файл " + index + " из " + gameRepairFiles.Count + ": " + file.path);
                    // Staged names depend only on the file's position in the list. Example: the
                    // third file becomes "000003.bin".
                    string staged = Path.Combine(staging, index.ToString("D6") + ".bin");
                    await Task.Run(() => DownloadWithResume(new Uri(file.url), staged, file.size_bytes, endpoint, progress.Token));
                    ValidateDownloadedFile(staged, file.size_bytes, file.sha256);
                    // staged_path marks which manifest entries were downloaded; it travels to the
                    // updater through repair_files.
                    file.staged_path = staged;
                }
                StartUpdater(temporary, new UpdaterJob
                {
                    schema_version = 2,
                    mode = "repair",
                    root_path = this.config.RootPath,
                    launcher_path = Application.ExecutablePath,
                    relaunch_build_root = this.config.RootPath,
                    staging_root = staging,
                    version = response.version,
                    product_id = this.config.ProductId,
                    target_kind = "game",
                    channel = response.channel,
                    repair_signature = !string.IsNullOrWhiteSpace(response.manifest.signature)
                        ? response.manifest.signature
                        : response.signature,
                    repair_signature_v2 = !string.IsNullOrWhiteSpace(response.manifest.signature_v2)
                        ? response.manifest.signature_v2
                        : response.signature_v2,
                    signature_scheme = response.signature_scheme,
                    source_pid = Process.GetCurrentProcess().Id,
                    relaunch = true,
                    repair_files = response.manifest.files,
                    delete = response.manifest.delete ?? new List<string>()
                });
            }
            return total;
        }

        private void StartUpdater(string temporary, UpdaterJob job)
        {
            // Looks next to the running executable first and falls back to the build root.
            string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DorviRaUpdater.exe");
            if (!File.Exists(updater)) updater = Path.Combine(config.RootPath, "DorviRaUpdater.exe");
            if (!File.Exists(updater)) throw new FileNotFoundException("Не найден DorviRaUpdater.exe", updater);
            // The updater runs from a copy in the job folder, so the installed DorviRaUpdater.exe
            // is not locked by its own process and can be replaced.
            string safeCopy = Path.Combine(temporary, "DorviRaUpdater.exe");
            // Overwrites any copy already in the job folder.
            File.Copy(updater, safeCopy, true);
            string jobPath = Path.Combine(temporary, "update-job.json");
            // UTF-8 without a byte-order mark. The job path is passed quoted, so spaces in the
            // temp path survive.
            File.WriteAllText(jobPath, serializer.Serialize(job), new UTF8Encoding(false));
            Process process = Process.Start(new ProcessStartInfo { FileName = safeCopy, Arguments = "--job \"" + jobPath + "\"", WorkingDirectory = temporary, UseShellExecute = true });
            if (process == null) throw new InvalidOperationException("Не удалось запустить DorviRa Updater.");
            // Exits after a successful start. The updater then works while this process shuts
            // down.
            Application.Exit();
        }

        private bool NeedsRepair(RepairFile file)
        {
            // Throws on a malformed entry, so one bad manifest row stops the whole repair scan.
            ValidateRepairFile(file);
            string path = SafeTargetPath(file.path);
            if (!File.Exists(path)) return true;
            FileInfo info = new FileInfo(path);
            // A size mismatch marks the file for repair without hashing. Only files of the right
            // size are hashed.
            if (info.Length != file.size_bytes) return true;
            // The expected hash is lowercased before the comparison, so uppercase hex in the
            // manifest still matches.
            return !UpdateSecurity.FixedTimeEquals(UpdateSecurity.FileSha256(path), file.sha256.ToLowerInvariant());
        }

        private void ValidateUpdate(UpdateResponse update, Uri trustedEndpoint, bool launcherOnly)
        {
            // A missing reply, an unavailable flag or a missing package all count as no update.
            if (update == null || !update.available || update.package == null) throw new InvalidDataException("Обновление недоступно.");
            if (update.package.size_bytes <= 0 || update.package.size_bytes > MaximumPackageBytes) throw new InvalidDataException("Некорректный размер обновления.");
            // Example: a game check receiving kind "launcher" throws, and so does a launcher check
            // receiving "full".
            string[] expectedKinds = launcherOnly ? new[] { "launcher" } : new[] { "delta", "full" };
            if (!expectedKinds.Contains(update.package.kind)) throw new InvalidDataException("Сервер вернул пакет неподходящего типа.");
            // 64 characters is the length of a SHA-256 digest written in hex.
            if (string.IsNullOrWhiteSpace(update.version) || string.IsNullOrWhiteSpace(update.package.sha256) || update.package.sha256.Length != 64) throw new InvalidDataException("Manifest обновления повреждён.");
            // The comparison is ordinal and case-sensitive, so only the exact scheme name
            // "dual-v1-v2" passes.
            if (!string.Equals(update.signature_scheme, "dual-v1-v2", StringComparison.Ordinal))
                throw new InvalidDataException("Сервер не объявил обязательную схему подписи v2.");
            // The package URL must share scheme, host and port with the endpoint the reply came
            // from.
            ValidateDownloadUri(new Uri(update.package.url), trustedEndpoint);
        }

        private static void ValidateScopedProduct(string productId, string legacyBuildId, string expectedProductId)
        {
            // Per the self-test, an empty product_id falls back to the legacy build_id, and empty
            // ids or a different product end in InvalidDataException.
            string actual = UpdateSecurity.ResolveProductId(productId, legacyBuildId, true);
            if (!actual.Equals(UpdateSecurity.RequireProductId(expectedProductId), StringComparison.Ordinal))
                throw new InvalidDataException("Сервер вернул данные для другого продукта.");
        }
        private void ValidateRepairFile(RepairFile file)
        {
            // A size of zero is allowed here, unlike packages, so empty game files can be
            // repaired.
            if (file == null || string.IsNullOrWhiteSpace(file.path) || file.size_bytes < 0 || file.size_bytes > MaximumPackageBytes || string.IsNullOrWhiteSpace(file.sha256) || file.sha256.Length != 64) throw new InvalidDataException("Manifest восстановления содержит некорректный файл.");
            // Repair file URLs are always checked against the repair endpoint, not the update
            // endpoint.
            ValidateDownloadUri(new Uri(file.url), this.config.GetBuildRepairApiUri(this.config.ProductId));
            // Called for its exception only; the resolved path is discarded.
            SafeTargetPath(file.path);
        }


        private static bool IsCoreBridgePath(string relative)
        {
            if (string.IsNullOrWhiteSpace(relative)) return false;
            // Backslashes are unified and leading slashes dropped, so "\ValsaLor.exe" and
            // "/ValsaLor.exe" count as top-level names.
            string normalized = relative.Replace('\\', '/').TrimStart('/');
            // Only top-level names count as core files. "cstrike/ValsaLor.exe" is treated as a game
            // file. The self-test relies on this.
            if (normalized.IndexOf('/') >= 0) return false;
            // The match ignores case, so "dorvirabuildcatalog.json" counts too, while
            // "ValsaLor.ini" does not.
            return normalized.Equals("ValsaLor.exe", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("DorviRaUpdater.exe", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("DorviRaBuildCatalog.json", StringComparison.OrdinalIgnoreCase);
        }

        private static List<string> GameDeletePaths(IEnumerable<string> paths)
        {
            // A null list is treated as empty. Example: {"cstrike/obsolete.cfg",
            // "DorviRaUpdater.exe"} keeps only the first entry.
            return (paths ?? Enumerable.Empty<string>()).Where(path => !IsCoreBridgePath(path)).ToList();
        }

        private List<string> ExistingGameDeletePaths(IEnumerable<string> paths)
        {
            // SafeTargetPath throws on any unacceptable entry, so one bad delete path stops the
            // selection.
            return GameDeletePaths(paths).Where(path => File.Exists(SafeTargetPath(path))).ToList();
        }

        private string SafeTargetPath(string relative)
        {
            // Rooted paths and any colon are rejected, which covers drive forms such as "C:x" and
            // alternate data streams.
            if (Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0) throw new InvalidDataException("Небезопасный путь в manifest.");
            string normalized = relative.Replace('/', Path.DirectorySeparatorChar);
            string[] parts = normalized.Split(Path.DirectorySeparatorChar);
            // Empty segments reject "a//b" and a trailing slash, and ".." segments reject upward
            // traversal.
            if (parts.Any(segment => segment == ".." || segment.Length == 0)) throw new InvalidDataException("Небезопасный путь в manifest.");
            string root = Path.GetFullPath(this.config.RootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(root, normalized));
            // The separator is appended so that "C:\Game2\x" does not pass for root "C:\Game". A
            // path equal to the root itself also fails. Example: root "C:\Game",
            // "cstrike/maps/a.bsp" gives "C:\Game\cstrike\maps\a.bsp".
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Небезопасный путь в manifest.");
            return full;
        }

        private static void ValidateDownloadUri(Uri uri, Uri trustedEndpoint)
        {
            // Both URIs must be https, and host (ignoring case) and port must match. The path is
            // not compared.
            if (uri.Scheme != Uri.UriSchemeHttps || trustedEndpoint.Scheme != Uri.UriSchemeHttps || !uri.Host.Equals(trustedEndpoint.Host, StringComparison.OrdinalIgnoreCase) || uri.Port != trustedEndpoint.Port) throw new InvalidDataException("Manifest содержит недоверенный адрес загрузки.");
        }

        private static TimeoutWebClient NewClient(int timeout)
        {
            // The timeout is in milliseconds; checks use 9000 and repair manifests 15000.
            TimeoutWebClient client = new TimeoutWebClient(timeout);
            client.Encoding = Encoding.UTF8;
            client.Headers[HttpRequestHeader.UserAgent] = "ValsaLor/3.1.0";
            client.Headers[HttpRequestHeader.Accept] = "application/json";
            return client;
        }

        private static string AddQuery(string url, string query)
        {
            return url + (url.Contains("?") ? "&" : "?") + query;
        }

        private static void DownloadWithResume(Uri uri, string destination, long expectedSize, Uri trustedEndpoint, CancellationToken cancellationToken)
        {
            // Checked again here because the download URL is followed directly, independent of the
            // caller.
            ValidateDownloadUri(uri, trustedEndpoint);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            long existing = File.Exists(destination) ? new FileInfo(destination).Length : 0;
            // A partial file larger than expected is deleted and the download starts over.
            if (existing < 0 || existing > expectedSize) { File.Delete(destination); existing = 0; }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.UserAgent = "ValsaLor/3.1.0";
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            // Decompression is off, so the bytes on disk are exactly what the size and SHA-256
            // checks expect.
            request.AutomaticDecompression = DecompressionMethods.None;
            // Example: a 4 MiB partial file of a 10 MiB package requests the range from byte
            // 4194304 onward.
            if (existing > 0) request.AddRange(existing);
            // The registration aborts the request on cancel, which also interrupts a blocking
            // GetResponse or Read.
            using (CancellationTokenRegistration registration = cancellationToken.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = new FileStream(destination, existing > 0 && response.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[128 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                }
                // Flush(true) also flushes to disk before the file is measured and hashed.
                output.Flush(true);
            }
        }

        private static void ValidateDownloadedFile(string path, long expectedSize, string expectedSha256)
        {
            // The size is checked first, so a short or oversized file fails without being hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != expectedSize) throw new InvalidDataException("Размер загруженного файла не совпадает с manifest.");
            if (!UpdateSecurity.FixedTimeEquals(UpdateSecurity.FileSha256(path), expectedSha256.ToLowerInvariant())) throw new InvalidDataException("SHA256 загруженного файла не совпадает с manifest.");
        }

        private static string CreateTemporaryDirectory()
        {
            string root = Path.Combine(Path.GetTempPath(), "DorviRaUpdate");
            Directory.CreateDirectory(root);
            // Each operation gets its own folder named by a 32-character hex GUID under one shared
            // temp subfolder.
            string directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        private static string SafeFilename(string value)
        {
            string name = Path.GetFileName(value ?? string.Empty);
            // Example: "../../pack.zip" becomes "pack.zip", and null or a bare directory gets the
            // default name.
            return string.IsNullOrWhiteSpace(name) ? "dorvira-update.zip" : name;
        }

        /// <summary>
        /// Returns 0 when every check passes; any failure throws InvalidOperationException
        /// describing the broken rule.
        /// </summary>
        public static int RunSelfTest()
        {
            string payload = UpdateSecurity.PackagePayload("3.0.0", "delta", "2.2.0", new string('0', 64), 10L, "https://dorvira.example/downloads/test.zip");
            const string Signature = "rsJkCmmhBqQyI7tVAsHpg3wZ7G2lRNpcvKULEG3IpKd0M8onPRyXTlqqKuX0cudcv2ePfldg5HB0t1Dhw8uQAJ/6hKLf0/NU3cby51P99EFXgm1QZo3sgYmIPSqUf6voAzPBTUBCmgxCO7DdzH9uDrg/EN4C7S+0OZ17q+apDwqWhLvVYjcC1t+AicZJrpHYJ9VlCd7uiD3EIqV3KLFALwagREBCBG2Ok4IUfQlm489LSfTbXE/T6iNvWy8wff6G3o2z5F45t8CbpBtbxJGk6chd9uoPRWa51YHNGgCfFJmfN2Pn9eNde8M9h4YFNAdWLUoUpXtYe4buSd/Y/kRU79bz3dsblRa2fJkecxNCLO4r1Fsf30PUBrkEzEsk6sKUjkm4F8LmIkZjG4bBeSxMLTZrwqhCLij0dmI9yldErM3RyxGtmv+ZtLPkzA/mPtHOBbfKQA9ydPxN3TQmnJ/1ycsl74T1UZI/hwzpijnvywtI5PzOE2WyUK5d6EWHkjCU";
            // The fixed signature must verify for this payload and must fail once the payload is
            // changed.
            if (!UpdateSecurity.Verify(payload, Signature)) throw new InvalidOperationException("Valid update signature was rejected.");
            if (UpdateSecurity.Verify(payload + "tampered", Signature)) throw new InvalidOperationException("Tampered update signature was accepted.");
            string packagePayloadV2 = UpdateSecurity.PackagePayloadV2(
                "redarmy-csgame", "3.1.0", "full", "", new string('a', 64), 42,
                "https://dorvira.example/downloads/client/redarmy-csgame/3.1.0/full.zip");
            // The v2 payload must begin with a header line followed by product id, version and
            // kind, each on its own line.
            if (!packagePayloadV2.StartsWith("dorvira-package-v2\nredarmy-csgame\n3.1.0\nfull\n", StringComparison.Ordinal))
                throw new InvalidOperationException("Package v2 payload contract is invalid.");
            if (UpdateSecurity.ResolveProductId("", "redarmy-csgame", true) != "redarmy-csgame")
                throw new InvalidOperationException("Legacy build_id compatibility failed.");
            // Each call must throw InvalidDataException; reaching the inner throw means a bad id
            // was accepted.
            try { ValidateScopedProduct("", "", "redarmy-csgame"); throw new InvalidOperationException("Missing product_id was accepted."); }
            catch (InvalidDataException) { }
            try { ValidateScopedProduct("classic-hd", "", "redarmy-csgame"); throw new InvalidOperationException("Foreign product_id was accepted."); }
            catch (InvalidDataException) { }
            if (UpdateSecurity.IsValidProductId("REDARMY-CSGAME") || !UpdateSecurity.IsValidProductId("redarmy-csgame"))
                throw new InvalidOperationException("Canonical product_id validation failed.");
            // Pins the top-level-only, case-insensitive rule of IsCoreBridgePath.
            if (!IsCoreBridgePath("ValsaLor.exe") || !IsCoreBridgePath("dorvirabuildcatalog.json") || IsCoreBridgePath("ValsaLor.ini") || IsCoreBridgePath("cstrike/ValsaLor.exe"))
                throw new InvalidOperationException("Game repair/core separation failed.");
            var gameDeletes = ClientUpdateManager.GameDeletePaths(new[] { "cstrike/obsolete.cfg", "DorviRaUpdater.exe" });
            if (gameDeletes.Count != 1 || gameDeletes[0] != "cstrike/obsolete.cfg")
                throw new InvalidOperationException("Delete-only repair/core separation failed.");
            string deleteRoot = Path.Combine(Path.GetTempPath(), "DorviRaDeleteRepairTest-" + Guid.NewGuid().ToString("N"));
            try
            {
                string obsoleteGameFile = Path.Combine(deleteRoot, "cstrike", "obsolete.cfg");
                Directory.CreateDirectory(Path.GetDirectoryName(obsoleteGameFile));
                File.WriteAllText(obsoleteGameFile, "obsolete", new UTF8Encoding(false));
                // A config with only RootPath set is enough, because ExistingGameDeletePaths uses
                // nothing else from it.
                ClientUpdateManager repairMigrationManager = new ClientUpdateManager(new LauncherConfig { RootPath = deleteRoot });
                var selectedGameDeletes = repairMigrationManager.ExistingGameDeletePaths(new[] { "cstrike/obsolete.cfg", "cstrike/already-gone.cfg", "DorviRaUpdater.exe" });
                if (selectedGameDeletes.Count != 1 || selectedGameDeletes[0] != "cstrike/obsolete.cfg")
                    throw new InvalidOperationException("Delete-only repair did not select only existing game files.");
                // After deleting the file, the same path must no longer be selected, so a repeated
                // repair schedules nothing.
                File.Delete(obsoleteGameFile);
                if (repairMigrationManager.ExistingGameDeletePaths(new[] { "cstrike/obsolete.cfg" }).Count != 0)
                    throw new InvalidOperationException("Completed delete-only repair was scheduled again.");
            }
            finally
            {
                // The temporary root is removed even when a check throws.
                if (Directory.Exists(deleteRoot)) Directory.Delete(deleteRoot, true);
            }
            return 0;
        }
    }
}
