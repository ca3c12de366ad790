/*
 * Keeps a JSON registry of game builds under a per-user local application data folder and installs
 * new builds from a remote catalog. Discover gathers candidate roots from the current root, the
 * managed Builds folder and earlier records, then rewrites the records and keeps the active root
 * pointing at a valid build; ResolveStartupRoot, SetActive and RegisterBuildRoot all build on it.
 * An install validates the catalog entry and a signed install response, downloads into a
 * transaction folder, checks size and SHA-256, extracts with path and size limits, matches the
 * manifest against the extracted files, then moves the payload into Builds and makes it active.
 * The state field is loaded once in the constructor and written back whole by Save after each
 * change. RunSelfTest runs these paths in a temporary folder and returns 0 or a distinct failure
 * code.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Compression;

namespace ValsaLor
{
    /// <summary>
    /// Each instance holds its own copy of the registry state, loaded at construction; two
    /// instances on the same folder each write their whole state, so the later Save overwrites the
    /// earlier one.
    /// </summary>
    internal sealed class BuildRegistry
    {
        /// <summary>
        /// 2 GiB (2^31 bytes) cap on the package size declared by the install response; it is
        /// checked in ValidateInstallResponse and enforced while streaming through
        /// DownloadPackage's expectedSize.
        /// </summary>
        private const long MaximumPackageBytes = 2147483648L;
        /// <summary>
        /// 16 GiB (2^34 bytes) cap used both for the sum of uncompressed zip entry lengths and for
        /// any single file size in the package manifest.
        /// </summary>
        private const long MaximumExpandedBytes = 17179869184L;

        /// <summary>
        /// Stored without trailing separators, so Path.GetDirectoryName in EnsureManagedRootSafe
        /// yields the parent folder; for example "C:\Data\App\" becomes "C:\Data\App" with parent
        /// "C:\Data".
        /// </summary>
        private readonly string storageRoot;
        private readonly string registryPath;
        private readonly string buildsRoot;
        /// <summary>
        /// Replaced only by Load; Discover rewrites its builds list and active fields, and Save
        /// serializes it as a whole.
        /// </summary>
        private BuildRegistryState state;

        public BuildRegistry() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BoostPlus")) { }

        /// <summary>
        /// Lets callers such as RunSelfTest point the registry at any folder instead of the
        /// application data path.
        /// </summary>
        internal BuildRegistry(string storageRootPath)
        {
            storageRoot = Path.GetFullPath(storageRootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            registryPath = Path.Combine(storageRoot, "build-registry.json");
            buildsRoot = Path.Combine(storageRoot, "Builds");
            // Load returns an empty state instead of throwing when the file is missing, unreadable
            // or has an unknown schema, so a damaged registry file does not stop construction.
            state = Load();
        }

        /// <summary>
        /// Candidates are gathered in priority order: currentRoot first, then each subfolder of
        /// Builds, then every recorded root_path. AddCandidate drops duplicates by normalized path,
        /// ignoring case.
        /// </summary>
        public IList<BuildDescriptor> Discover(string currentRoot)
        {
            var previousRecords = state.builds ?? new List<BuildRegistryRecord>();
            var candidates = new List<string>();
            AddCandidate(candidates, currentRoot);
            if (Directory.Exists(buildsRoot))
            {
                foreach (string directory in Directory.GetDirectories(buildsRoot))
                {
                    AddCandidate(candidates, directory);
                }
            }

            foreach (BuildRegistryRecord record in previousRecords)
            {
                AddCandidate(candidates, record.root_path);
            }

            // FromRoot returns null for folders that hold no valid build, and those are dropped.
            // GroupBy keeps groups in first-appearance order and First takes the earliest
            // candidate, so for a shared RegistryKey the current root beats a Builds copy, which
            // beats an old record. The list is then sorted by name and path.
            List<BuildDescriptor> discovered = candidates
                .Select(BuildDescriptor.FromRoot)
                .Where(build => build != null)
                .GroupBy(build => build.RegistryKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(build => build.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(build => build.RootPath, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Round-trip "O" format, stamped as last_seen_utc on every build found in this pass.
            string now = DateTime.UtcNow.ToString("O");
            List<BuildRegistryRecord> records = discovered.Select(build => ToRecord(build, now)).ToList();
            // Records whose root no longer yields a build are carried over unchanged, keeping
            // their old last_seen_utc, so they stay candidates on the next call; records with a
            // blank path are dropped.
            foreach (BuildRegistryRecord record in previousRecords.Where(record => !records.Any(current => SamePath(current.root_path, record.root_path))))
            {
                if (!string.IsNullOrWhiteSpace(record.root_path)) records.Add(record);
            }

            state.builds = records;
            // First-time choice: prefer the build at currentRoot, else the first build in sorted
            // order.
            if (string.IsNullOrWhiteSpace(state.active_root_path) && discovered.Count > 0)
            {
                BuildDescriptor active = discovered.FirstOrDefault(build => SamePath(build.RootPath, currentRoot)) ?? discovered[0];
                SetActiveState(active);
            }

            // Also replaces an active path whose build has vanished. When nothing was discovered,
            // replacement is null and the old active path is left in place.
            if (!discovered.Any(build => SamePath(build.RootPath, state.active_root_path)))
            {
                BuildDescriptor replacement = discovered.FirstOrDefault(build => SamePath(build.RootPath, currentRoot)) ?? discovered.FirstOrDefault();
                if (replacement != null) SetActiveState(replacement);
            }

            // Save runs on every call, even when nothing changed, so each Discover writes the
            // registry file.
            Save();
            return discovered;
        }

        /// <summary>
        /// Discover has already moved the active root to a discovered build whenever one exists, so
        /// the fallback to currentRoot is taken only when no build was found at all.
        /// </summary>
        public string ResolveStartupRoot(string currentRoot)
        {
            IList<BuildDescriptor> builds = Discover(currentRoot);
            BuildDescriptor activeDescriptor = builds.FirstOrDefault(build => SamePath(build.RootPath, state.active_root_path));
            if (activeDescriptor != null) return activeDescriptor.RootPath;
            return Path.GetFullPath(currentRoot);
        }

        /// <summary>
        /// The folder is re-read from disk with FromRoot rather than trusting the passed
        /// descriptor, so a build removed since discovery, or one not marked Installed, is rejected
        /// before anything is changed.
        /// </summary>
        public void SetActive(BuildDescriptor build)
        {
            if (build == null || !build.Installed || BuildDescriptor.FromRoot(build.RootPath) == null)
                throw new InvalidOperationException("Выбранная сборка больше не доступна.");
            SetActiveState(build);
            Save();
        }

        /// <summary>
        /// Passing the new root to Discover as currentRoot makes it the first candidate, so it wins
        /// any RegistryKey tie and gets recorded. The result must match on both path and Id,
        /// otherwise registration fails. SetActive then saves a second time.
        /// </summary>
        public BuildDescriptor RegisterBuildRoot(string rootPath)
        {
            BuildDescriptor descriptor = BuildDescriptor.FromRoot(rootPath);
            if (descriptor == null) throw new InvalidDataException("Папка не содержит корректную игровую сборку BoostPlus.");
            BuildDescriptor verified = Discover(descriptor.RootPath)
                .FirstOrDefault(build => SamePath(build.RootPath, descriptor.RootPath) && build.Id.Equals(descriptor.Id, StringComparison.Ordinal));
            if (verified == null) throw new InvalidDataException("Игровую сборку не удалось зарегистрировать.");
            SetActive(verified);
            return verified;
        }

        /// <summary>
        /// Adds the update channel and a Unix-seconds timestamp to the query. Any failure, whether
        /// network, timeout, size, parse or validation, falls back to LoadPackagedCatalog. Only the
        /// live response is parsed with requireCanonical.
        /// </summary>
        public async Task<IList<RemoteBuildEntry>> LoadRemoteCatalogAsync(LauncherConfig config, string currentRoot)
        {
            try
            {
                Uri catalogUri = config.GetCatalogApiUri();
                using (TimeoutWebClient client = NewClient(9000))
                {
                    string url = AddQuery(catalogUri.AbsoluteUri, "channel=" + Uri.EscapeDataString(config.UpdateChannel) + "&ts=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    string json = await client.DownloadStringTaskAsync(url);
                    // The limit counts characters of the decoded string and matches the
                    // MaxJsonLength that ParseCatalog uses.
                    if (json.Length > 2097152) throw new InvalidDataException("Каталог BoostPlus слишком велик.");
                    return ParseCatalog(json, catalogUri, requireCanonical: true);
                }
            }
            catch
            {
                return LoadPackagedCatalog(config, currentRoot);
            }
        }

        /// <summary>
        /// When the managed folder already holds a valid build, that build is returned without a
        /// download. A folder that exists but does not pass FromRoot is never overwritten; the
        /// method throws instead.
        /// </summary>
        public async Task<BuildDescriptor> InstallAsync(RemoteBuildEntry entry, LauncherConfig config, Action<string> report, CancellationToken cancellationToken)
        {
            ValidateCatalogEntry(entry, config.GetCatalogApiUri());
            if (!entry.CanInstall) throw new InvalidOperationException("Для этой сборки установка пока недоступна.");
            // entry.id has just been rewritten by ValidateCatalogEntry to the resolved product id,
            // so this id is the same one the catalog checks used.
            string productId = DorviRaUpdate.UpdateSecurity.RequireProductId(entry.id);
            var managedRoot = ManagedBuildRoot(productId);
            var existing = BuildDescriptor.FromRoot(managedRoot);
            if (existing != null) return existing;
            if (Directory.Exists(managedRoot)) throw new IOException("Папка управляемой сборки уже существует и не будет перезаписана: " + managedRoot);
            // A no-op delegate is substituted so the later report calls need no null checks.
            if (report == null) report = delegate(string ignored) { };
            report("Получаем подписанный manifest установки…");

            Uri endpoint = config.GetBuildInstallApiUri(productId);
            // The install endpoint must share scheme, host and port with the catalog endpoint, the
            // same origin rule applied to the package URL.
            EnsureSameOrigin(endpoint, config.GetCatalogApiUri());
            DorviRaUpdate.UpdateResponse response;
            using (TimeoutWebClient client = NewClient(15000))
            {
                string url = AddQuery(endpoint.AbsoluteUri, "channel=" + Uri.EscapeDataString(config.UpdateChannel) + "&ts=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                string json = await client.DownloadStringTaskAsync(url);
                // 4 MB JSON limit. A null result is rejected by ValidateInstallResponse.
                response = new JavaScriptSerializer { MaxJsonLength = 4194304 }.Deserialize<DorviRaUpdate.UpdateResponse>(json);
            }
            ValidateInstallResponse(response, productId, config.GetCatalogApiUri());

            // The reparse-point check runs both before and after CreateDirectory, so a Builds
            // folder that is a reparse point after this step is also rejected.
            EnsureManagedRootSafe();
            Directory.CreateDirectory(buildsRoot);
            EnsureManagedRootSafe();
            // The ".install-" prefix is exactly what SafeDeleteTransaction requires before it
            // deletes anything. The GUID gives each install attempt its own folder.
            string transaction = Path.Combine(buildsRoot, ".install-" + productId + "-" + Guid.NewGuid().ToString("N"));
            string packagePath = Path.Combine(transaction, "package.zip");
            string extractRoot = Path.Combine(transaction, "extract");
            Directory.CreateDirectory(transaction);
            try
            {
                string expectedProductId = productId;
                string expectedVersion = response.version;
                // Size shown in MB (1,048,576 bytes) rounded to one decimal; for example 1,572,864
                // bytes shows as 1.5.
                report("Загружаем " + Math.Round(response.package.size_bytes / 1048576.0, 1) + " МБ…");
                // Download and extraction use blocking I/O and run on the thread pool. The package
                // must again come from the catalog origin.
                await Task.Run(() => DownloadPackage(new Uri(response.package.url), packagePath, response.package.size_bytes, config.GetCatalogApiUri(), cancellationToken));
                // Size and SHA-256 from the signed response are checked before the zip is ever
                // opened.
                ValidateFile(packagePath, response.package.size_bytes, response.package.sha256);

                report("Проверяем и распаковываем файлы…");
                string payload = await Task.Run(() => ExtractAndValidatePackage(packagePath, extractRoot, expectedProductId, expectedVersion, cancellationToken));
                BuildDescriptor installed = BuildDescriptor.FromRoot(payload);
                // The payload must be a build whose Id equals the requested product id, not just
                // any valid build.
                if (installed == null || !installed.Id.Equals(expectedProductId, StringComparison.Ordinal)) throw new InvalidDataException("Установочный пакет не содержит корректную игровую сборку.");
                cancellationToken.ThrowIfCancellationRequested();

                // The earlier existence check may be out of date after a long download, so it is
                // repeated just before the move.
                if (Directory.Exists(managedRoot)) throw new IOException("Папка сборки появилась во время установки; существующие данные не изменены.");
                // The transaction folder lives inside Builds, so payload and target share a parent
                // volume.
                Directory.Move(payload, managedRoot);
                // The build is re-read at its final location before it becomes active.
                BuildDescriptor final = BuildDescriptor.FromRoot(managedRoot);
                if (final == null) throw new InvalidDataException("Установленная сборка не прошла итоговую проверку.");
                SetActive(final);
                report("Сборка установлена.");
                return final;
            }
            finally
            {
                // Runs on success, failure and cancellation. After a successful move only the zip
                // and the extracted manifest are left to delete.
                SafeDeleteTransaction(transaction);
            }
        }

        /// <summary>
        /// Accepts schema_version 1 only. With requireCanonical, default_product_id and each
        /// entry's product_id must be present; otherwise absent values are left to ResolveProductId
        /// together with default_build_id and id.
        /// </summary>
        internal static IList<RemoteBuildEntry> ParseCatalog(string json, Uri trustedCatalogUri, bool requireCanonical = false)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 2097152 };
            RemoteBuildCatalog catalog = serializer.Deserialize<RemoteBuildCatalog>(json);
            if (catalog == null || catalog.schema_version != 1 || catalog.builds == null) throw new InvalidDataException("Неизвестная схема каталога BoostPlus.");
            if (requireCanonical && string.IsNullOrWhiteSpace(catalog.default_product_id))
                throw new InvalidDataException("Live-каталог не содержит default_product_id.");
            string defaultProductId = DorviRaUpdate.UpdateSecurity.ResolveProductId(catalog.default_product_id, catalog.default_build_id, catalog.builds.Count > 0);
            foreach (RemoteBuildEntry entry in catalog.builds)
            {
                if (requireCanonical && string.IsNullOrWhiteSpace(entry.product_id))
                    throw new InvalidDataException("Live-каталог не содержит product_id.");
                // ValidateCatalogEntry changes each entry, writing the resolved id into both
                // product_id and id, so the default and duplicate checks below compare resolved
                // ids.
                ValidateCatalogEntry(entry, trustedCatalogUri);
            }
            List<RemoteBuildEntry> entries = catalog.builds.ToList();
            // An empty builds list is accepted and skips the default check.
            if (entries.Count > 0 && !entries.Any(entry => entry.id.Equals(defaultProductId, StringComparison.Ordinal)))
                throw new InvalidDataException("default_product_id отсутствует среди сборок каталога.");
            // Duplicates are found ignoring case, although the default lookup above is ordinal.
            if (entries.GroupBy(entry => entry.id, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
                throw new InvalidDataException("Каталог содержит повторяющийся product_id.");
            return entries;
        }

        /// <summary>
        /// Tries a catalog file in currentRoot, then one in the application base directory, with
        /// duplicates removed ignoring case. The first file that parses is returned; read or parse
        /// errors move on to the next candidate, and an empty list is returned when none work. URLs
        /// must still match the configured catalog origin.
        /// </summary>
        private IList<RemoteBuildEntry> LoadPackagedCatalog(LauncherConfig config, string currentRoot)
        {
            string[] candidates =
            {
                Path.Combine(currentRoot, "DorviRaBuildCatalog.json"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DorviRaBuildCatalog.json")
            };
            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try { if (File.Exists(candidate)) return ParseCatalog(File.ReadAllText(candidate, Encoding.UTF8), config.GetCatalogApiUri()); }
                catch { }
            }
            return new List<RemoteBuildEntry>();
        }

        /// <summary>
        /// Turns ValidateCatalogEntry's exception into false. The entry may already have had its
        /// ids rewritten when false is returned.
        /// </summary>
        private static bool IsValidCatalogEntry(RemoteBuildEntry entry, Uri trustedCatalogUri)
        {
            try { ValidateCatalogEntry(entry, trustedCatalogUri); return true; }
            catch { return false; }
        }

        /// <summary>
        /// An empty product_type is accepted; any other value but "game" is rejected. Each present
        /// URL among website, download_url, download.url and both artwork URLs must be absolute
        /// HTTPS and share host and port with the catalog; blank ones are skipped.
        /// </summary>
        private static void ValidateCatalogEntry(RemoteBuildEntry entry, Uri trustedCatalogUri)
        {
            if (entry == null) throw new InvalidDataException("Каталог содержит пустую сборку.");
            string productId = DorviRaUpdate.UpdateSecurity.ResolveProductId(entry.product_id, entry.id, true);
            if (!DorviRaUpdate.UpdateSecurity.IsValidProductId(productId) || string.IsNullOrWhiteSpace(entry.DisplayName))
                throw new InvalidDataException("Каталог содержит некорректную сборку.");
            entry.product_id = productId;
            entry.id = productId;
            if (!string.IsNullOrWhiteSpace(entry.product_type) && !entry.product_type.Equals("game", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Каталог содержит продукт неподдерживаемого типа.");
            foreach (string value in new[] { entry.website, entry.download_url, entry.download == null ? null : entry.download.url, entry.artwork == null ? null : entry.artwork.icon_url, entry.artwork == null ? null : entry.artwork.cover_url })
            {
                if (string.IsNullOrWhiteSpace(value)) continue;
                Uri uri;
                if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Каталог содержит небезопасный URL.");
                EnsureSameOrigin(uri, trustedCatalogUri);
            }
        }

        /// <summary>
        /// Two passes. First, entries are screened and extracted: at most 30,000 entries, total
        /// uncompressed size at most 16 GiB, enough free space, only package-manifest.json and
        /// files under payload, no duplicates or symbolic links. Second, the manifest must match
        /// product, version and schema 2, and every listed file is checked by size and hash. The
        /// set of payload files must then equal the manifest set exactly. Returns the payload
        /// folder.
        /// </summary>
        private string ExtractAndValidatePackage(string packagePath, string extractRoot, string productId, string version, CancellationToken token)
        {
            Directory.CreateDirectory(extractRoot);
            var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            using (ZipArchive archive = ZipFile.OpenRead(packagePath))
            {
                if (archive.Entries.Count > 30000) throw new InvalidDataException("В пакете слишком много файлов.");
                // checked arithmetic makes an overflowing sum throw OverflowException instead of
                // wrapping. These are the lengths declared in the archive; the running total below
                // repeats the limit per entry during extraction.
                long expected = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).Aggregate(0L, (current, entry) => checked(current + entry.Length));
                if (expected > MaximumExpandedBytes) throw new InvalidDataException("Распакованный пакет слишком велик.");
                string root = Path.GetPathRoot(Path.GetFullPath(extractRoot));
                // 256 MiB of headroom is required; for example, 1 GiB of expected content needs at
                // least 1.25 GiB free on that drive.
                if (new DriveInfo(root).AvailableFreeSpace < expected + 256L * 1024L * 1024L) throw new IOException("Недостаточно места для безопасной установки сборки.");
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    // Entries with an empty Name are directory entries. They are skipped, and
                    // their folders are created as files are extracted.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    string relative = NormalizeRelative(entry.FullName);
                    // The test runs after NormalizeRelative, so "payload/a" and "payload\a" both
                    // arrive in native-separator form.
                    if (!relative.Equals("package-manifest.json", StringComparison.OrdinalIgnoreCase) &&
                        !relative.StartsWith("payload" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Пакет содержит неизвестный файл: " + entry.FullName);
                    // Two entries that differ only in case count as a duplicate.
                    if (!declared.Add(relative)) throw new InvalidDataException("Пакет содержит повторяющийся путь.");
                    total = checked(total + entry.Length);
                    if (total > MaximumExpandedBytes) throw new InvalidDataException("Распакованный пакет слишком велик.");
                    // For archives made with Unix tools, the upper 16 bits of ExternalAttributes
                    // hold the Unix mode. Masking with 0xF000 keeps the file-type bits, and 0xA000
                    // is the symbolic-link type.
                    int mode = (entry.ExternalAttributes >> 16) & 0xF000;
                    if (mode == 0xA000) throw new InvalidDataException("Символические ссылки в пакете запрещены.");
                    string destination = SafeCombinedPath(extractRoot, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // overwrite is false, so a file that already exists makes extraction throw.
                    entry.ExtractToFile(destination, false);
                }
            }
            string manifestPath = Path.Combine(extractRoot, "package-manifest.json");
            // A missing manifest and one larger than 32 MiB are rejected with the same message.
            if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 33554432L) throw new InvalidDataException("Package manifest отсутствует.");
            var manifest = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.Deserialize<DorviRaUpdate.PackageManifest>(File.ReadAllText(manifestPath, Encoding.UTF8));
            // The version must match the signed response exactly, as an ordinal string comparison.
            if (manifest == null || manifest.schema_version != 2 || !string.Equals(manifest.product_type, "game", StringComparison.Ordinal) ||
                !DorviRaUpdate.UpdateSecurity.ResolveProductId(manifest.product_id, manifest.build_id, true).Equals(productId, StringComparison.Ordinal) ||
                manifest.version != version || manifest.files == null)
                throw new InvalidDataException("Package manifest не соответствует выбранной сборке.");
            var fileSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DorviRaUpdate.RepairFile file in manifest.files)
            {
                token.ThrowIfCancellationRequested();
                ValidateRepairFile(file);
                string normalized = NormalizeRelative(file.path);
                if (!fileSet.Add(normalized)) throw new InvalidDataException("Manifest содержит повторяющийся файл.");
                // Manifest paths may use forward slashes; SafeCombinedPath normalizes them and
                // keeps them inside the payload folder before the size and hash check.
                ValidateFile(SafeCombinedPath(Path.Combine(extractRoot, "payload"), normalized), file.size_bytes, file.sha256);
            }
            // preserve_if_exists and delete lists are only validated here; nothing is preserved or
            // deleted during a fresh install.
            ValidatePreserveIfExists(manifest.preserve_if_exists, fileSet, manifest.delete);
            string payloadRoot = Path.Combine(extractRoot, "payload");
            // Removing payloadRoot and one separator gives paths in NormalizeRelative's form; for
            // example payloadRoot\cstrike\config.cfg becomes cstrike\config.cfg. Disk paths are
            // unique, so equal counts plus containment prove the two sets are equal, ignoring
            // case.
            List<string> actualFiles = Directory.GetFiles(payloadRoot, "*", SearchOption.AllDirectories).Select(path => path.Substring(payloadRoot.Length + 1)).ToList();
            if (actualFiles.Count != fileSet.Count || actualFiles.Any(path => !fileSet.Contains(path)))
                throw new InvalidDataException("Состав пакета не совпадает с подписанным manifest.");
            return payloadRoot;
        }

        /// <summary>
        /// Cheap structural checks come first: available, full package, matching product, the
        /// dual-v1-v2 scheme, size between 1 byte and 2 GiB, a 64-character hash, and a same-origin
        /// package URL. VerifyPackageV2 runs last and must return true.
        /// </summary>
        private static void ValidateInstallResponse(DorviRaUpdate.UpdateResponse response, string productId, Uri trustedOrigin)
        {
            if (response == null || !response.available || response.package == null || response.package.kind != "full")
                throw new InvalidDataException("Сервер не предоставил полный пакет установки.");
            if (!DorviRaUpdate.UpdateSecurity.ResolveProductId(response.product_id, response.build_id, true).Equals(productId, StringComparison.Ordinal))
                throw new InvalidDataException("Сервер вернул пакет другой сборки.");
            if (!string.Equals(response.signature_scheme, "dual-v1-v2", StringComparison.Ordinal))
                throw new InvalidDataException("Сервер не объявил обязательную схему подписи v2.");
            // 64 is the length of a hex SHA-256 digest. Only the length is checked here; the value
            // is compared in ValidateFile.
            if (response.package.size_bytes <= 0 || response.package.size_bytes > MaximumPackageBytes || string.IsNullOrWhiteSpace(response.package.sha256) || response.package.sha256.Length != 64)
                throw new InvalidDataException("Manifest установки повреждён.");
            Uri packageUri;
            if (!Uri.TryCreate(response.package.url, UriKind.Absolute, out packageUri)) throw new InvalidDataException("Некорректный URL пакета.");
            EnsureSameOrigin(packageUri, trustedOrigin);
            if (!DorviRaUpdate.UpdateSecurity.VerifyPackageV2(response, productId))
                throw new InvalidDataException("Подпись v2 установочного пакета недействительна.");
        }

        /// <summary>
        /// Zero-byte files are allowed. NormalizeRelative is called only so that a bad path throws;
        /// its result is discarded.
        /// </summary>
        private static void ValidateRepairFile(DorviRaUpdate.RepairFile file)
        {
            if (file == null || string.IsNullOrWhiteSpace(file.path) || file.size_bytes < 0 || file.size_bytes > MaximumExpandedBytes || string.IsNullOrWhiteSpace(file.sha256) || file.sha256.Length != 64)
                throw new InvalidDataException("Package manifest содержит некорректный файл.");
            NormalizeRelative(file.path);
        }

        /// <summary>
        /// Null lists count as empty. Delete paths must be unique. Each preserve path must be
        /// unique, listed among the manifest files and absent from the delete list. Returns the
        /// normalized preserve set.
        /// </summary>
        private static HashSet<string> ValidatePreserveIfExists(IEnumerable<string> paths, ISet<string> declaredFiles, IEnumerable<string> deletedPaths)
        {
            var deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawDelete in deletedPaths ?? Enumerable.Empty<string>())
            {
                string normalizedDelete = NormalizeRelative(rawDelete);
                if (!deleted.Add(normalizedDelete)) throw new InvalidDataException("Manifest содержит повторяющийся delete-путь.");
            }
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawPath in paths ?? Enumerable.Empty<string>())
            {
                string normalized = NormalizeRelative(rawPath);
                if (!result.Add(normalized)) throw new InvalidDataException("Manifest содержит повторяющийся preserve_if_exists путь.");
                if (!declaredFiles.Contains(normalized)) throw new InvalidDataException("preserve_if_exists должен ссылаться на файл из package manifest.");
                if (deleted.Contains(normalized)) throw new InvalidDataException("Файл одновременно объявлен для сохранения и удаления.");
            }
            return result;
        }

        /// <summary>
        /// storageRoot must have a parent folder, so it cannot be a drive root. storageRoot and
        /// Builds are rejected when either exists as a reparse point.
        /// </summary>
        private void EnsureManagedRootSafe()
        {
            string localRoot = Path.GetDirectoryName(storageRoot);
            if (string.IsNullOrWhiteSpace(localRoot)) throw new InvalidDataException("Некорректная папка данных BoostPlus.");
            foreach (string path in new[] { storageRoot, buildsRoot })
            {
                if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("BoostPlus не устанавливает сборки через reparse point.");
            }
        }

        /// <summary>
        /// The folder name is the product id. After full-path normalization the result must still
        /// sit below Builds, otherwise this throws.
        /// </summary>
        private string ManagedBuildRoot(string productId)
        {
            string normalizedRoot = Path.GetFullPath(buildsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string candidate = Path.GetFullPath(Path.Combine(normalizedRoot, DorviRaUpdate.UpdateSecurity.RequireProductId(productId)));
            if (!candidate.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Небезопасный путь сборки.");
            return candidate;
        }

        /// <summary>
        /// Bytes are written only after the running total is checked, so a response longer than
        /// expectedSize stops before the extra data is written. A shorter one passes here and fails
        /// the size check in ValidateFile.
        /// </summary>
        private static void DownloadPackage(Uri uri, string destination, long expectedSize, Uri trustedOrigin, CancellationToken cancellationToken)
        {
            EnsureSameOrigin(uri, trustedOrigin);
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.UserAgent = "ValsaLor/3.1.0";
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            // Decompression is off, so the bytes counted and hashed are exactly the bytes sent.
            request.AutomaticDecompression = DecompressionMethods.None;
            // Cancellation aborts the request. The loop also checks the token between reads.
            using (CancellationTokenRegistration registration = cancellationToken.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream source = response.GetResponseStream())
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[131072];
                long downloaded = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    downloaded += read;
                    if (downloaded > expectedSize) throw new InvalidDataException("Размер пакета превышает подписанный manifest.");
                    output.Write(buffer, 0, read);
                }
                // Flush(true) pushes the data through to disk before the file is measured and
                // hashed.
                output.Flush(true);
            }
        }

        /// <summary>
        /// Schema 1 and 2 are accepted and raised to 2 in memory. For older data, product_id is
        /// filled from id and active_product_id from active_build_id. Anything else gives an empty
        /// state.
        /// </summary>
        private BuildRegistryState Load()
        {
            if (!File.Exists(registryPath)) return new BuildRegistryState();
            try
            {
                string json = File.ReadAllText(registryPath, Encoding.UTF8);
                var loaded = new JavaScriptSerializer { MaxJsonLength = 2097152 }.Deserialize<BuildRegistryState>(json);
                if (loaded == null || loaded.schema_version < 1 || loaded.schema_version > 2) return new BuildRegistryState();
                loaded.schema_version = 2;
                if (loaded.builds == null) loaded.builds = new List<BuildRegistryRecord>();
                foreach (BuildRegistryRecord record in loaded.builds)
                {
                    if (string.IsNullOrWhiteSpace(record.product_id)) record.product_id = record.id;
                }
                if (string.IsNullOrWhiteSpace(loaded.active_product_id)) loaded.active_product_id = loaded.active_build_id;
                return loaded;
            }
            catch { return new BuildRegistryState(); }
        }

        /// <summary>
        /// The state is written to a uniquely named temporary file next to the registry, which then
        /// replaces the registry file or, on the first save, is moved into place, so the file is
        /// swapped as a whole. The finally block removes the temporary file if the replace or move
        /// failed.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(storageRoot);
            string temporary = registryPath + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(state), new UTF8Encoding(false));
            try
            {
                // No backup file is kept, and the last argument tells File.Replace to ignore
                // metadata merge errors.
                if (File.Exists(registryPath)) File.Replace(temporary, registryPath, null, true);
                else File.Move(temporary, registryPath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Writes the same id to both the new and older active field names. It does not save;
        /// callers follow with Save.
        /// </summary>
        private void SetActiveState(BuildDescriptor build)
        {
            state.active_product_id = build.Id;
            state.active_build_id = build.Id;
            state.active_root_path = Path.GetFullPath(build.RootPath);
        }

        /// <summary>
        /// The descriptor Id goes into both product_id and id, matching the two names Load
        /// understands.
        /// </summary>
        private static BuildRegistryRecord ToRecord(BuildDescriptor build, string now)
        {
            return new BuildRegistryRecord
            {
                product_id = build.Id,
                id = build.Id,
                name = build.Name,
                publisher = build.Publisher,
                version = build.Version,
                root_path = build.RootPath,
                last_seen_utc = now
            };
        }

        /// <summary>
        /// Normalizes the path and drops trailing separators before the case-insensitive duplicate
        /// check. A path that makes GetFullPath throw is silently skipped.
        /// </summary>
        private static void AddCandidate(ICollection<string> candidates, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!candidates.Contains(full, StringComparer.OrdinalIgnoreCase)) candidates.Add(full);
            }
            catch { }
        }

        /// <summary>
        /// A blank or invalid path never matches, not even another blank one. Comparison ignores
        /// case and trailing separators.
        /// </summary>
        private static bool SamePath(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            try
            {
                string a = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string b = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return a.Equals(b, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static TimeoutWebClient NewClient(int timeout)
        {
            // UTF-8 decoding plus fixed User-Agent and JSON Accept headers for both catalog and
            // install requests.
            var client = new TimeoutWebClient(timeout) { Encoding = Encoding.UTF8 };
            client.Headers[HttpRequestHeader.UserAgent] = "ValsaLor/3.1.0";
            client.Headers[HttpRequestHeader.Accept] = "application/json";
            return client;
        }

        private static string AddQuery(string url, string query) { return url + (url.Contains("?") ? "&" : "?") + query; }

        /// <summary>
        /// Both URIs must be HTTPS with the same host, ignoring case, and the same port. Paths are
        /// not compared.
        /// </summary>
        private static void EnsureSameOrigin(Uri candidate, Uri trusted)
        {
            if (candidate == null || trusted == null || candidate.Scheme != Uri.UriSchemeHttps || trusted.Scheme != Uri.UriSchemeHttps ||
                !candidate.Host.Equals(trusted.Host, StringComparison.OrdinalIgnoreCase) || candidate.Port != trusted.Port)
                throw new InvalidDataException("Получен недоверенный HTTPS-адрес.");
        }

        /// <summary>
        /// Rejects blank, rooted or colon-containing paths. It converts "/" to the native separator
        /// and rejects empty, "." or ".." segments; for example "payload/cstrike/config.cfg" is
        /// accepted, while "a//b" and "a/../b" throw.
        /// </summary>
        private static string NormalizeRelative(string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0) throw new InvalidDataException("Небезопасный путь в пакете.");
            string normalized = relative.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            string[] segments = normalized.Split(Path.DirectorySeparatorChar);
            if (segments.Any(segment => segment.Length == 0 || segment == "." || segment == "..")) throw new InvalidDataException("Небезопасный путь в пакете.");
            return normalized;
        }

        /// <summary>
        /// The relative path is normalized again, and the full result must begin with the base plus
        /// a separator, so the base folder itself and anything outside it are refused.
        /// </summary>
        private static string SafeCombinedPath(string basePath, string relative)
        {
            string normalizedBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string candidate = Path.GetFullPath(Path.Combine(normalizedBase, NormalizeRelative(relative)));
            if (!candidate.StartsWith(normalizedBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Путь выходит за разрешённую папку.");
            return candidate;
        }

        /// <summary>
        /// The file must exist, match the size and match the hash. The expected hash is lowercased
        /// before FixedTimeEquals compares it with FileSha256's result. The error names only the
        /// file, not its full path.
        /// </summary>
        private static void ValidateFile(string path, long size, string sha256)
        {
            if (!File.Exists(path) || new FileInfo(path).Length != size || !DorviRaUpdate.UpdateSecurity.FixedTimeEquals(DorviRaUpdate.UpdateSecurity.FileSha256(path), (sha256 ?? string.Empty).ToLowerInvariant()))
                throw new InvalidDataException("Файл не совпадает с подписанным manifest: " + Path.GetFileName(path));
        }

        /// <summary>
        /// Deletes only a folder under Builds whose name starts with ".install-". Errors are
        /// swallowed so that cleanup in a finally block does not replace the install's own result
        /// or exception.
        /// </summary>
        private void SafeDeleteTransaction(string path)
        {
            try
            {
                string normalizedBuilds = Path.GetFullPath(buildsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string full = Path.GetFullPath(path);
                if (full.StartsWith(normalizedBuilds + Path.DirectorySeparatorChar + ".install-", StringComparison.OrdinalIgnoreCase) && Directory.Exists(full)) Directory.Delete(full, true);
            }
            catch { }
        }

        /// <summary>
        /// Return codes by stage: 2 first discovery, 3 reload of hand-added record, 9 register, 10
        /// empty folder accepted, 11 startup root, 4 active switch persisted, 5 catalog parse, 6
        /// foreign host accepted, 7 extracted folder not a build, 12 file content, 8 wrong product
        /// accepted, 0 all passed. The temporary folder is always removed.
        /// </summary>
        public static int RunSelfTest()
        {
            string temp = Path.Combine(Path.GetTempPath(), "BoostPlusBuildRegistryTest-" + Guid.NewGuid().ToString("N"));
            try
            {
                string external = Path.Combine(temp, "external-current");
                string externalSecond = Path.Combine(temp, "external-second");
                string localData = Path.Combine(temp, "local", "BoostPlus");
                CreateFakeBuild(external, "valmeza-csgame", "VALMEZACSGAME CS 1.6", "3.1.0", true);
                CreateFakeBuild(externalSecond, "classic-hd", "Classic HD", "1.2.3", false);

                var registry = new BuildRegistry(localData);
                // Only the first fake build is found, because the second is not yet in any
                // candidate source.
                IList<BuildDescriptor> found = registry.Discover(external);
                if (found.Count != 1 || found[0].Id != "valmeza-csgame") return 2;

                string registryPath = Path.Combine(localData, "build-registry.json");
                var loaded = new JavaScriptSerializer().Deserialize<BuildRegistryState>(File.ReadAllText(registryPath, Encoding.UTF8));
                // The record is added straight to the file to show that recorded root paths become
                // candidates after reload.
                loaded.builds.Add(ToRecord(BuildDescriptor.FromRoot(externalSecond), DateTime.UtcNow.ToString("O")));
                File.WriteAllText(registryPath, new JavaScriptSerializer().Serialize(loaded), new UTF8Encoding(false));

                var reloaded = new BuildRegistry(localData);
                found = reloaded.Discover(external);
                if (found.Count != 2 || !found.Any(build => build.Id == "classic-hd" && SamePath(build.RootPath, externalSecond))) return 3;
                BuildDescriptor registered = reloaded.RegisterBuildRoot(external);
                if (registered.Id != "valmeza-csgame" || !SamePath(registered.RootPath, external) || !Directory.Exists(external)) return 9;
                string invalid = Path.Combine(temp, "invalid-build");
                Directory.CreateDirectory(invalid);
                // An empty folder must be refused with InvalidDataException; returning normally
                // means failure.
                try { reloaded.RegisterBuildRoot(invalid); return 10; } catch (InvalidDataException) { }
                var afterRegister = new BuildRegistry(localData);
                // A fresh instance reads the saved file, proving that registration persisted the
                // active root.
                if (!SamePath(afterRegister.ResolveStartupRoot(external), external)) return 11;
                reloaded.SetActive(found.Single(build => build.Id == "classic-hd"));
                var again = new BuildRegistry(localData);
                if (!SamePath(again.ResolveStartupRoot(external), externalSecond)) return 4;

                IList<RemoteBuildEntry> valid = ParseCatalog("{\"schema_version\":1,\"default_product_id\":\"valmeza-csgame\",\"builds\":[{\"product_id\":\"valmeza-csgame\",\"product_type\":\"game\",\"title\":\"VALMEZACSGAME CS 1.6\",\"publisher\":\"VALMEZACSGAME\",\"release\":{\"version\":\"3.1.0\",\"channel\":\"stable\"},\"capabilities\":{\"install\":true},\"download\":{\"url\":\"https://updates.example/downloads/setup.exe\"}}]}", new Uri("https://updates.example/api/v1/client/catalog"), true);
                if (valid.Count != 1 || valid[0].DisplayName != "VALMEZACSGAME CS 1.6" || valid[0].DisplayVersion != "3.1.0" || !valid[0].CanInstall) return 5;
                // The same catalog with only the download host changed must fail the same-origin
                // check.
                try { ParseCatalog("{\"schema_version\":1,\"default_product_id\":\"valmeza-csgame\",\"builds\":[{\"product_id\":\"valmeza-csgame\",\"product_type\":\"game\",\"title\":\"VALMEZACSGAME CS 1.6\",\"publisher\":\"VALMEZACSGAME\",\"release\":{\"version\":\"3.1.0\",\"channel\":\"stable\"},\"capabilities\":{\"install\":true},\"download\":{\"url\":\"https://updates.example/downloads/setup.exe\"}}]}".Replace("updates.example/downloads", "evil.example/downloads"), new Uri("https://updates.example/api/v1/client/catalog"), true); return 6; }
                catch (InvalidDataException) { }

                string packageSource = Path.Combine(temp, "package-source");
                string packagePayload = Path.Combine(packageSource, "payload");
                CreateFakeBuild(packagePayload, "test-build", "Test Build", "9.9.9", true);
                string configPath = Path.Combine(packagePayload, "cstrike", "config.cfg");
                Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                File.WriteAllText(configPath, "fresh-default", new UTF8Encoding(false));
                // Manifest entries are built from the real payload files with forward-slash paths,
                // and the preserved config file is one of them.
                var files = Directory.GetFiles(packagePayload, "*", SearchOption.AllDirectories).Select(path =>
                {
                    string relative = path.Substring(packagePayload.Length + 1).Replace('\\', '/');
                    return new DorviRaUpdate.RepairFile { path = relative, size_bytes = new FileInfo(path).Length, sha256 = DorviRaUpdate.UpdateSecurity.FileSha256(path), url = string.Empty };
                }).ToList();
                var manifest = new DorviRaUpdate.PackageManifest { schema_version = 2, product_id = "test-build", product_type = "game", version = "9.9.9", files = files, delete = new List<string>(), preserve_if_exists = new List<string> { "cstrike/config.cfg" } };
                File.WriteAllText(Path.Combine(packageSource, "package-manifest.json"), new JavaScriptSerializer().Serialize(manifest), new UTF8Encoding(false));
                string packagePath = Path.Combine(temp, "test-build.zip");
                // Without the base directory, zip entries come out as package-manifest.json and
                // payload/..., the only layout extraction accepts.
                ZipFile.CreateFromDirectory(packageSource, packagePath, CompressionLevel.NoCompression, false);
                string extracted = reloaded.ExtractAndValidatePackage(packagePath, Path.Combine(temp, "verified"), "test-build", "9.9.9", CancellationToken.None);
                if (BuildDescriptor.FromRoot(extracted) == null) return 7;
                if (File.ReadAllText(Path.Combine(extracted, "cstrike", "config.cfg"), Encoding.UTF8) != "fresh-default") return 12;
                // The same valid package must be refused when a different product id is expected.
                try { reloaded.ExtractAndValidatePackage(packagePath, Path.Combine(temp, "foreign"), "foreign-build", "9.9.9", CancellationToken.None); return 8; }
                catch (InvalidDataException) { }
                return 0;
            }
            finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
        }

        /// <summary>
        /// Writes an ini file, a placeholder executable and a build JSON into root. schema2 selects
        /// product_id or build_id as the id key and sets schema_version to 2 or 1.
        /// </summary>
        private static void CreateFakeBuild(string root, string id, string product, string version, bool schema2)
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "ValsaLor.ini"), "BrandName=BoostPlus\r\nProductId=" + id + "\r\n", new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(root, "hl.exe"), "fake", Encoding.ASCII);
            var build = new Dictionary<string, object>
            {
                { "schema_version", schema2 ? 2 : 1 },
                { schema2 ? "product_id" : "build_id", id },
                { "product_type", "game" },
                { "product", product },
                { "version", version }
            };
            File.WriteAllText(Path.Combine(root, "DorviRaBuild.json"), new JavaScriptSerializer().Serialize(build), new UTF8Encoding(false));
        }
    }
}
