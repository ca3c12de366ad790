/*
 * Installs cosmetic replacement files into a game folder and can undo the install, keeping a JSON
 * state file plus per-file backups in a hidden state folder inside the game root. Each install
 * route (Apply for catalog profiles, ApplyImported for a user-chosen folder, ReapplyAfterUpdate
 * from stored copies) builds a list of source-to-target mappings and hands it to ApplyMappings.
 * ApplyMappings validates the list, restores the category's earlier backups, records fresh
 * backups, copies the files atomically, then stores the selection and rewrites a generated cfg
 * file. State is loaded once in the constructor and saved after each stage, so backup records
 * reach disk before any target is overwritten. Relative target and state paths go through
 * SafeCombinedPath, which rejects rooted and ".." paths. RestoreAll, PrepareForUpdate and
 * ResetForUpdate undo installs from the recorded backups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ValsaLor
{
    /// <summary>
    /// Each instance is bound to one game root fixed at construction, and every public operation
    /// reads and changes the single state field, writing it back through SaveState.
    /// </summary>
    internal sealed class CosmeticManager
    {
        /// <summary>
        /// Extension whitelist, matched case-insensitively, so ".MDL" passes as ".mdl". It filters
        /// scanned pack folders, filters imports, and is checked again for each mapping's target
        /// and source in ValidateMappings.
        /// </summary>
        private static readonly HashSet<string> AllowedExtensions = new HashSet<string>(
            new[] { ".mdl", ".tga", ".bmp", ".spr", ".wav", ".txt", ".res" },
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full path with trailing separators removed, so prefix checks that append one separator
        /// (root + "\") cannot match a sibling such as "C:\Game2" for root "C:\Game".
        /// </summary>
        private readonly string root;
        private readonly string stateDirectory;
        private readonly string statePath;
        private readonly string backupDirectory;
        private readonly bool allowWhileGameRunning;
        /// <summary>
        /// Selected maps category to profile id, and Backups holds one record per target written by
        /// an install. ApplyMappings, the restore methods and EnsureDefaults change this object in
        /// memory, and SaveState persists it.
        /// </summary>
        private CosmeticState state;

        /// <summary>
        /// The public constructor passes false, so every operation that calls CheckGameClosed
        /// refuses to run while a process named hl exists. Only the self-tests use the private
        /// overload with true.
        /// </summary>
        public CosmeticManager(string rootPath)
            : this(rootPath, false)
        {
        }

        /// <summary>
        /// Field order matters: root must be set before SafeRootPath works, and stateDirectory must
        /// be set before SafeStatePath. LoadState then reads from statePath. A missing root throws
        /// before any state is touched.
        /// </summary>
        private CosmeticManager(string rootPath, bool allowWhileGameRunning)
        {
            root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(root))
            {
                throw new DirectoryNotFoundException("Не найдена папка игры: " + root);
            }
            this.allowWhileGameRunning = allowWhileGameRunning;
            stateDirectory = SafeRootPath(@".boostplus\cosmetics");
            statePath = SafeStatePath("state.json");
            backupDirectory = SafeStatePath("backups");
            state = LoadState();
            // A state file that lacks these members deserializes with null collections. Replacing
            // them here lets the other methods index and add without null checks.
            if (state.Selected == null)
            {
                state.Selected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            if (state.Backups == null)
            {
                state.Backups = new List<CosmeticBackup>();
            }
            // Runs after the null checks because it reads and writes state.Selected.
            EnsureDefaults();
        }

        /// <summary>
        /// A category with no entry yields the catalog default id. A stored id is passed through
        /// NormalizeProfileId before it is returned, so callers compare against the normalized form
        /// (the self-tests expect "players-cz-hd" back after applying that profile).
        /// </summary>
        public string SelectedProfile(string category)
        {
            string profileId;
            if (!state.Selected.TryGetValue(category, out profileId))
            {
                return CosmeticCatalog.DefaultProfile(category).Id;
            }
            return CosmeticCatalog.NormalizeProfileId(profileId);
        }

        /// <summary>
        /// Writes the cfg only when it is absent. An existing file is left as it is even if it no
        /// longer matches the current selections.
        /// </summary>
        public void EnsureConfiguration()
        {
            string config = SafeRootPath(@"cstrike\BoostPlusCosmetics.cfg");
            if (!File.Exists(config))
            {
                WriteConfiguration();
            }
        }

        /// <summary>
        /// Chooses how to build the mappings. Import profiles are refused because they need
        /// ApplyImported and a folder. Verified file packs take their list from a manifest. Other
        /// non-classic profiles with a SourceRelative folder scan that folder. In every remaining
        /// case the list stays empty, and ApplyMappings then only restores the category and records
        /// the selection.
        /// </summary>
        public void Apply(CosmeticProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }
            if (profile.IsImport)
            {
                throw new InvalidOperationException("Для этого профиля нужно выбрать папку мод-пака.");
            }
            var mappings = new List<CosmeticFileMapping>();
            if (profile.IsVerifiedFilePack)
            {
                WorkshopManifestBundle bundle = WorkshopManifestLoader.Load(root, profile.ManifestRelative);
                WorkshopResolvedPack resolved;
                // The pack is looked up by ManifestPackId, and its Id must also equal the
                // profile's Id exactly (ordinal comparison), so a manifest entry stored under a
                // matching key but carrying another id is refused.
                if (!bundle.Packs.TryGetValue(profile.ManifestPackId, out resolved)
                    || !string.Equals(resolved.Id, profile.Id, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Пак отсутствует в проверенном манифесте: " + profile.Id);
                }
                mappings = resolved.Mappings;
            }
            else if (!profile.IsClassic && !string.IsNullOrWhiteSpace(profile.SourceRelative))
            {
                string sourceRoot = SafeRootPath(profile.SourceRelative);
                if (!Directory.Exists(sourceRoot))
                {
                    throw new DirectoryNotFoundException("Файлы пакета не найдены: " + profile.Name);
                }
                mappings = Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories)
                    .Where(path => AllowedExtensions.Contains(Path.GetExtension(path)))
                    .Select(path => new CosmeticFileMapping
                    {
                        Source = path,
                        TargetRelative = CombineRelative(profile.TargetRelative, RelativePath(sourceRoot, path))
                    })
                    .ToList();
                // An existing folder with no usable files is an error here, rather than an empty
                // list that would only clear the category.
                if (mappings.Count == 0)
                {
                    throw new InvalidDataException("Пакет не содержит поддерживаемых файлов: " + profile.Name);
                }
            }
            ApplyMappings(profile, mappings);
        }

        /// <summary>
        /// Accepts a folder outside the game root, refuses it if any subfolder is a link, enforces
        /// size limits, keeps only files allowed for the profile's category, and maps each one to
        /// "cstrike\" plus its path relative to the resolved pack root.
        /// </summary>
        public void ApplyImported(CosmeticProfile profile, string selectedFolder)
        {
            if (profile == null || !profile.IsImport)
            {
                throw new InvalidOperationException("Выбранный профиль не поддерживает импорт.");
            }
            string sourceRoot = ResolveImportRoot(selectedFolder);
            // The separator is appended so the folder "C:\Game2" is not treated as inside the root
            // "C:\Game".
            string gamePrefix = root + Path.DirectorySeparatorChar;
            if (sourceRoot.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                sourceRoot.StartsWith(gamePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Выберите распакованный мод-пак вне папки установленной игры.");
            }
            // Every subdirectory is checked for the reparse-point attribute before the files are
            // enumerated, so a junction or symlink anywhere in the tree stops the import.
            string reparsePath = Directory.GetDirectories(sourceRoot, "*", SearchOption.AllDirectories)
                .FirstOrDefault(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0);
            if (reparsePath != null)
            {
                throw new InvalidDataException("Пакет содержит ссылку на другую папку и не может быть импортирован.");
            }
            string[] files = Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories);
            // The limits are 5000 files or 512 × 1024 × 1024 = 536,870,912 bytes in total. Both
            // count every file in the tree, including those the category filter drops afterwards.
            if (files.Length > 5000 || files.Sum(path => new FileInfo(path).Length) > 512L * 1024 * 1024)
            {
                throw new InvalidDataException("Пакет слишком большой: максимум 5000 файлов и 512 МБ.");
            }
            // With the resolved root "…\pack\cstrike", the file "models\v_ak47.mdl" becomes the
            // target "cstrike\models\v_ak47.mdl".
            var mappings = files
                .Where(path => IsAllowedImport(profile.Category, RelativePath(sourceRoot, path)))
                .Select(path => new CosmeticFileMapping
                {
                    Source = path,
                    TargetRelative = Path.Combine("cstrike", RelativePath(sourceRoot, path))
                })
                .ToList();
            if (mappings.Count == 0)
            {
                throw new InvalidDataException("В выбранной папке нет подходящих файлов для категории «" + CosmeticCatalog.CategoryName(profile.Category) + "».");
            }
            if (mappings.Select(item => item.TargetRelative).Distinct(StringComparer.OrdinalIgnoreCase).Count() != mappings.Count)
            {
                throw new InvalidDataException("Пакет содержит повторяющиеся пути файлов.");
            }
            // The accepted files are copied into the state folder once they are installed, so
            // ReapplyAfterUpdate can reinstall them without the original folder and a refused
            // import keeps the cache of the installed one. Each import replaces the whole cache
            // for its category.
            ApplyMappings(profile, mappings);
            CacheImportedMappings(profile.Category, mappings);
        }

        /// <summary>
        /// Deletes the category's whole cache folder, then copies each accepted source to
        /// imports\&lt;category&gt;\&lt;TargetRelative&gt;. Because the cache keeps the target
        /// layout, ReapplyAfterUpdate can rebuild the mappings by taking paths relative to the
        /// cache folder.
        /// </summary>
        private void CacheImportedMappings(string category, List<CosmeticFileMapping> mappings)
        {
            string cacheRoot = SafeStatePath(Path.Combine("imports", category));
            if (Directory.Exists(cacheRoot))
            {
                // The recursive delete runs only when the resolved path lies strictly inside the
                // state folder.
                string full = Path.GetFullPath(cacheRoot);
                if (!full.StartsWith(stateDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Небезопасный путь cache импортированного пака.");
                }
                Directory.Delete(full, true);
            }
            foreach (CosmeticFileMapping mapping in mappings)
            {
                // For category "weapons" and target "cstrike\models\v_ak47.mdl", the copy goes to
                // "<state>\imports\weapons\cstrike\models\v_ak47.mdl".
                string destination = SafeStatePath(Path.Combine("imports", category, mapping.TargetRelative));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(mapping.Source, destination, true);
            }
        }

        /// <summary>
        /// The order of steps is deliberate. Validation comes first, so a bad pack changes nothing.
        /// Restoring the category's earlier install returns targets to their originals before new
        /// backups are taken, so backups always hold pre-install files and never an older pack's
        /// files. The backup list is saved before any target is written, so an interrupted copy
        /// still leaves enough records to undo it.
        /// </summary>
        private void ApplyMappings(CosmeticProfile profile, List<CosmeticFileMapping> mappings)
        {
            ValidateMappings(profile, mappings);
            CheckGameClosed();
            // Restoring removes this category's backup records. The save that follows persists
            // their removal before new records are added.
            RestoreCategoryFiles(profile.Category);
            SaveState();
            try
            {
                foreach (CosmeticFileMapping mapping in mappings)
                {
                    string target = SafeRootPath(mapping.TargetRelative);
                    // The backup name is a GUID in "N" format (32 hex digits) under
                    // backups\<category>. When Existed is false, no copy is made and a later
                    // restore deletes the target instead.
                    var backup = new CosmeticBackup
                    {
                        Category = profile.Category,
                        TargetRelative = mapping.TargetRelative,
                        BackupRelative = Path.Combine("backups", profile.Category, Guid.NewGuid().ToString("N") + ".bak"),
                        Existed = File.Exists(target)
                    };
                    if (backup.Existed)
                    {
                        string backupPath = SafeStatePath(backup.BackupRelative);
                        Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                        File.Copy(target, backupPath, true);
                    }
                    state.Backups.Add(backup);
                }
                // This save must finish before the copy loop below. Every target about to be
                // written then already has a recorded backup or an Existed=false record.
                SaveState();
                foreach (CosmeticFileMapping mapping in mappings)
                {
                    // Hashes are checked again right before copying, because the source can change
                    // after ValidateMappings read it. The verified-pack self-test overwrites a
                    // payload and expects an InvalidDataException with the original file left in
                    // place.
                    if (!string.IsNullOrWhiteSpace(mapping.ExpectedSha256)
                        && !string.Equals(WorkshopManifestLoader.ComputeSha256(mapping.Source), mapping.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Исходный файл FILES-пака изменился во время установки.");
                    }
                    CopyAtomic(mapping.Source, SafeRootPath(mapping.TargetRelative));
                }
                // The selection is recorded only after every copy has succeeded.
                state.Selected[profile.Category] = profile.Id;
                SaveState();
                WriteConfiguration();
            }
            catch
            {
                RestoreCategoryFiles(profile.Category);
                state.Selected[profile.Category] = CosmeticCatalog.DefaultProfile(profile.Category).Id;
                SaveState();
                WriteConfiguration();
                throw;
            }
        }

        /// <summary>
        /// Runs before anything is written. It rejects a null list, duplicate targets
        /// (case-insensitive), missing or linked sources, disallowed extensions, targets that
        /// escape the root or pass through a link, and, for verified packs, a missing or mismatched
        /// SHA-256.
        /// </summary>
        private void ValidateMappings(CosmeticProfile profile, List<CosmeticFileMapping> mappings)
        {
            if (mappings == null)
            {
                throw new InvalidDataException("Пак не содержит списка файлов.");
            }
            if (mappings.Select(item => item.TargetRelative).Distinct(StringComparer.OrdinalIgnoreCase).Count() != mappings.Count)
            {
                throw new InvalidDataException("Пак содержит повторяющиеся целевые пути.");
            }
            foreach (CosmeticFileMapping mapping in mappings)
            {
                // The mapping == null test comes first, so a null entry reports a null file name
                // instead of failing on mapping.Source.
                if (mapping == null || string.IsNullOrWhiteSpace(mapping.Source) || !File.Exists(mapping.Source))
                {
                    throw new FileNotFoundException("Не найден исходный файл FILES-пака.", mapping == null ? null : mapping.Source);
                }
                if ((File.GetAttributes(mapping.Source) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("FILES-пак не может устанавливать файл-ссылку.");
                }
                string extension = Path.GetExtension(mapping.TargetRelative);
                // Target and source must share an extension (case-insensitively), so "arctic.MDL"
                // may install as "arctic.mdl", but a ".txt" source cannot be renamed to ".mdl".
                if (!AllowedExtensions.Contains(extension)
                    || !string.Equals(extension, Path.GetExtension(mapping.Source), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("FILES-пак содержит запрещённый тип файла: " + extension);
                }
                EnsureTargetPathNotLinked(SafeRootPath(mapping.TargetRelative));
                if (profile.IsVerifiedFilePack
                    && (string.IsNullOrWhiteSpace(mapping.ExpectedSha256)
                        || mapping.ExpectedSha256.Length != 64
                        || !string.Equals(WorkshopManifestLoader.ComputeSha256(mapping.Source), mapping.ExpectedSha256, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException("SHA256 исходного файла FILES-пака не совпадает.");
                }
            }
        }

        /// <summary>
        /// Refuses a target file that is a link, then walks each parent folder up to the root.
        /// Every parent must lie under the root and must not be a link. For root "C:\G" and target
        /// "C:\G\cstrike\models\a.mdl", it checks "C:\G\cstrike\models" and "C:\G\cstrike", then
        /// stops at "C:\G". Folders that do not exist yet are skipped, since the copy will create
        /// them.
        /// </summary>
        private void EnsureTargetPathNotLinked(string target)
        {
            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Целевой файл FILES-пака не может быть ссылкой.");
            }
            string parent = Path.GetDirectoryName(target);
            while (!string.IsNullOrWhiteSpace(parent) && !parent.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                if (!parent.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Целевой путь FILES-пака выходит за пределы сборки.");
                }
                if (Directory.Exists(parent)
                    && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Целевая папка FILES-пака не может быть ссылкой.");
                }
                parent = Path.GetDirectoryName(parent);
            }
        }

        /// <summary>
        /// If the user picked a content folder itself (for example "…\pack\models"), the search
        /// starts from its parent. Then, up to three times, the method stops at the first folder
        /// holding a content subfolder or descends into a nested "cstrike". For example, choosing
        /// "X" where only "X\cstrike\models" exists resolves to "X\cstrike". If nothing matches, it
        /// returns the last path reached, and ApplyImported then usually finds no matching files
        /// and throws.
        /// </summary>
        private static string ResolveImportRoot(string selectedFolder)
        {
            if (string.IsNullOrWhiteSpace(selectedFolder) || !Directory.Exists(selectedFolder))
            {
                throw new DirectoryNotFoundException("Папка мод-пака не найдена.");
            }
            // Only the primary separator is trimmed before Path.GetFileName, so the last folder
            // name is read correctly for a path such as "…\models\".
            string path = Path.GetFullPath(selectedFolder).TrimEnd(Path.DirectorySeparatorChar);
            string selectedName = Path.GetFileName(path).ToLowerInvariant();
            if (new[] { "models", "sound", "sprites", "gfx", "resource" }.Contains(selectedName))
            {
                path = Path.GetDirectoryName(path);
            }
            for (int depth = 0; depth < 3; depth++)
            {
                if (HasContentFolders(path))
                {
                    return path;
                }
                string nested = Path.Combine(path, "cstrike");
                if (!Directory.Exists(nested))
                {
                    break;
                }
                path = nested;
            }
            return path;
        }

        private static bool HasContentFolders(string path)
        {
            return new[] { "models", "sound", "sprites", "gfx", "resource" }
                .Any(name => Directory.Exists(Path.Combine(path, name)));
        }

        /// <summary>
        /// The relative path is lower-cased with backslash separators and no leading separator,
        /// then matched by category. Players allows models\player\ and gfx\vgui\. Weapons allows
        /// .wav under sound\weapons\, and under models\ only files starting with v_, p_ or w_, or
        /// anything under models\shield\. Audio allows .wav under sound\. Graphics allows gfx\,
        /// sprites\ and resource\. Any other category gets nothing. The extension whitelist applies
        /// first, so "models\v_blocked.dll" is refused despite its prefix.
        /// </summary>
        private static bool IsAllowedImport(string category, string relative)
        {
            string extension = Path.GetExtension(relative);
            if (!AllowedExtensions.Contains(extension))
            {
                return false;
            }
            string normalized = relative.Replace('/', '\\').TrimStart('\\').ToLowerInvariant();
            if (category == CosmeticCatalog.Players)
            {
                return normalized.StartsWith(@"models\player\") || normalized.StartsWith(@"gfx\vgui\");
            }
            if (category == CosmeticCatalog.Weapons)
            {
                if (normalized.StartsWith(@"sound\weapons\"))
                {
                    return extension.Equals(".wav", StringComparison.OrdinalIgnoreCase);
                }
                if (!normalized.StartsWith(@"models\"))
                {
                    return false;
                }
                string file = Path.GetFileName(normalized);
                return file.StartsWith("v_") || file.StartsWith("p_") || file.StartsWith("w_") || normalized.StartsWith(@"models\shield\");
            }
            if (category == CosmeticCatalog.Audio)
            {
                return normalized.StartsWith(@"sound\") && extension.Equals(".wav", StringComparison.OrdinalIgnoreCase);
            }
            return category == CosmeticCatalog.Graphics && (normalized.StartsWith(@"gfx\") || normalized.StartsWith(@"sprites\") || normalized.StartsWith(@"resource\"));
        }

        /// <summary>
        /// Restores every catalog category from its backups and resets each selection to the
        /// default, then saves once and rewrites the cfg.
        /// </summary>
        public void RestoreAll()
        {
            CheckGameClosed();
            foreach (string category in CosmeticCatalog.Categories.ToArray())
            {
                RestoreCategoryFiles(category);
                state.Selected[category] = CosmeticCatalog.DefaultProfile(category).Id;
            }
            SaveState();
            WriteConfiguration();
        }

        /// <summary>
        /// After a full restore, this deletes the generated cfg and the whole state folder,
        /// including state.json, backups and import caches. The in-memory state keeps its
        /// selections, so a later SaveState on this instance would recreate the folder.
        /// </summary>
        public void ResetForUpdate()
        {
            RestoreAll();
            string config = SafeRootPath(@"cstrike\BoostPlusCosmetics.cfg");
            if (File.Exists(config))
            {
                File.Delete(config);
            }
            if (Directory.Exists(stateDirectory))
            {
                string fullState = Path.GetFullPath(stateDirectory);
                // The recursive delete runs only when the state folder resolves strictly inside
                // the game root.
                if (!fullState.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Небезопасный путь очистки косметики.");
                }
                Directory.Delete(fullState, true);
            }
        }

        /// <summary>
        /// Restores the original files but keeps the selections, so ReapplyAfterUpdate can
        /// reinstall them. Clearing Backups afterwards also drops records whose category is not in
        /// the catalog, because RestoreCategoryFiles removes only the records it processes.
        /// </summary>
        public void PrepareForUpdate()
        {
            CheckGameClosed();
            foreach (string category in CosmeticCatalog.Categories.ToArray())
            {
                RestoreCategoryFiles(category);
            }
            state.Backups.Clear();
            SaveState();
            WriteConfiguration();
        }

        /// <summary>
        /// Reinstalls each category's stored selection. Classic profiles, unknown ids and
        /// categories without an entry are skipped. Import profiles are rebuilt from the cache made
        /// by CacheImportedMappings, and other profiles go through Apply. An exception from any
        /// category ends the loop for the rest.
        /// </summary>
        public void ReapplyAfterUpdate()
        {
            CheckGameClosed();
            // The copy keeps the selections as they were before this loop, while ApplyMappings
            // rewrites entries in state.Selected during it.
            var selectedSnapshot = new Dictionary<string, string>(state.Selected, StringComparer.OrdinalIgnoreCase);
            foreach (string category in CosmeticCatalog.Categories)
            {
                string profileId;
                if (!selectedSnapshot.TryGetValue(category, out profileId))
                {
                    continue;
                }
                CosmeticProfile profile = CosmeticCatalog.Find(profileId);
                if (profile == null || profile.IsClassic)
                {
                    continue;
                }
                if (profile.IsImport)
                {
                    string cacheRoot = SafeStatePath(Path.Combine("imports", category));
                    // Without a cache the import cannot be rebuilt, so the category falls back to
                    // its default profile.
                    if (!Directory.Exists(cacheRoot))
                    {
                        state.Selected[category] = CosmeticCatalog.DefaultProfile(category).Id;
                        continue;
                    }
                    // Cached paths relative to the cache folder equal the original targets, for
                    // example "cstrike\models\v_ak47.mdl". The category filter is not applied
                    // again, but ValidateMappings still checks extensions and paths.
                    var cached = Directory.GetFiles(cacheRoot, "*", SearchOption.AllDirectories)
                        .Select(path => new CosmeticFileMapping
                        {
                            Source = path,
                            TargetRelative = RelativePath(cacheRoot, path)
                        })
                        .ToList();
                    ApplyMappings(profile, cached);
                }
                else
                {
                    Apply(profile);
                }
            }
            SaveState();
            WriteConfiguration();
        }

        /// <summary>
        /// Works on a copied list because records are removed from state.Backups inside the loop. A
        /// target that existed before the install is copied back atomically and its backup file
        /// deleted. A target that was created by the install is deleted, after its attributes are
        /// cleared so a read-only file can be removed. A missing backup file throws and leaves that
        /// record and all later ones in place. The caller is responsible for saving state.
        /// </summary>
        private void RestoreCategoryFiles(string category)
        {
            List<CosmeticBackup> backups = state.Backups.Where(item => item.Category == category).ToList();
            foreach (CosmeticBackup backup in backups)
            {
                string target = SafeRootPath(backup.TargetRelative);
                if (backup.Existed)
                {
                    string backupPath = SafeStatePath(backup.BackupRelative);
                    if (!File.Exists(backupPath))
                    {
                        throw new FileNotFoundException("Не найден backup оригинального файла.", backupPath);
                    }
                    CopyAtomic(backupPath, target);
                    File.Delete(backupPath);
                }
                else if (File.Exists(target))
                {
                    File.SetAttributes(target, FileAttributes.Normal);
                    File.Delete(target);
                }
                state.Backups.Remove(backup);
            }
        }

        /// <summary>
        /// Builds the cfg as two header comments, then for each category a blank line, a "//
        /// &lt;category&gt;: &lt;profile&gt;" line, and one "&lt;Key&gt; &lt;Value&gt;" line per
        /// setting. An unknown selected id falls back to the category default. The file is written
        /// with CRLF endings, a final newline, and UTF-8 without a byte-order mark.
        /// </summary>
        private void WriteConfiguration()
        {
            var lines = new List<string>
            {
                "// BoostPlus Cosmetics. Generated by launcher.",
                "// Change profiles in the BoostPlus workshop instead of editing this file."
            };
            foreach (string category in CosmeticCatalog.Categories)
            {
                CosmeticProfile profile = CosmeticCatalog.Find(SelectedProfile(category))
                    ?? CosmeticCatalog.DefaultProfile(category);
                lines.Add(string.Empty);
                lines.Add("// " + CosmeticCatalog.CategoryName(category) + ": " + profile.Name);
                foreach (CosmeticSetting setting in profile.Settings)
                {
                    lines.Add(setting.Key + " " + setting.Value);
                }
            }
            lines.Add(string.Empty);
            string config = SafeRootPath(@"cstrike\BoostPlusCosmetics.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            WriteTextAtomic(config, string.Join("\r\n", lines.ToArray()) + "\r\n");
        }

        /// <summary>
        /// Normalizes each stored id, then replaces missing or unrecognized ones with the category
        /// default, so later lookups through Find and SelectedProfile resolve for every catalog
        /// category.
        /// </summary>
        private void EnsureDefaults()
        {
            foreach (string category in CosmeticCatalog.Categories)
            {
                if (state.Selected.ContainsKey(category))
                {
                    state.Selected[category] = CosmeticCatalog.NormalizeProfileId(state.Selected[category]);
                }
                if (!state.Selected.ContainsKey(category) || CosmeticCatalog.Find(state.Selected[category]) == null)
                {
                    state.Selected[category] = CosmeticCatalog.DefaultProfile(category).Id;
                }
            }
        }

        /// <summary>
        /// A missing file yields an empty state, and a JSON null also yields an empty state.
        /// Unreadable JSON, or input above 1024 × 1024 = 1,048,576 characters, throws
        /// InvalidDataException wrapping the cause, so the constructor fails instead of starting
        /// without its backup records.
        /// </summary>
        private CosmeticState LoadState()
        {
            if (!File.Exists(statePath))
            {
                return new CosmeticState();
            }
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
                return serializer.Deserialize<CosmeticState>(File.ReadAllText(statePath, Encoding.UTF8)) ?? new CosmeticState();
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("Повреждено состояние мастерской. Восстановите оригиналы из setup.", ex);
            }
        }

        /// <summary>
        /// State is written through a temp file and replace. Marking the parent ".boostplus" folder
        /// hidden is best-effort: any failure there is ignored, because the state is already on
        /// disk.
        /// </summary>
        private void SaveState()
        {
            Directory.CreateDirectory(stateDirectory);
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
            WriteTextAtomic(statePath, serializer.Serialize(state));
            try
            {
                File.SetAttributes(Path.Combine(root, ".boostplus"), FileAttributes.Hidden);
            }
            catch
            {
            }
        }

        /// <summary>
        /// GetProcessesByName returns Process objects that hold resources. The finally block
        /// disposes each one whether or not the exception is thrown.
        /// </summary>
        private void CheckGameClosed()
        {
            if (allowWhileGameRunning) return;
            Process[] games = Process.GetProcessesByName("hl");
            try
            {
                if (games.Length > 0)
                {
                    throw new InvalidOperationException("Закройте Counter-Strike перед сменой моделей или настроек.");
                }
            }
            finally
            {
                foreach (Process process in games)
                {
                    process.Dispose();
                }
            }
        }

        private string SafeRootPath(string relative)
        {
            return SafeCombinedPath(root, relative);
        }

        private string SafeStatePath(string relative)
        {
            return SafeCombinedPath(stateDirectory, relative);
        }

        /// <summary>
        /// A blank relative path yields the base folder itself. Separators are unified and leading
        /// ones trimmed, so "\cstrike" is read as "cstrike" rather than a rooted path. Rooted paths
        /// and any ".." segment are refused, and the combined full path must equal the base or lie
        /// under base + "\". For example, "..\outside.txt" is refused by the segment check, which
        /// the self-test expects.
        /// </summary>
        private static string SafeCombinedPath(string baseDirectory, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative))
            {
                return Path.GetFullPath(baseDirectory);
            }
            string normalized = relative
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(normalized)
                || normalized.Split(Path.DirectorySeparatorChar).Any(part => part == ".."))
            {
                throw new InvalidDataException("Пакет содержит небезопасный путь: " + relative);
            }
            string baseFull = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string combined = Path.GetFullPath(Path.Combine(baseFull + Path.DirectorySeparatorChar, normalized));
            if (!combined.Equals(baseFull, StringComparison.OrdinalIgnoreCase)
                && !combined.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Путь выходит за пределы установки: " + relative);
            }
            return combined;
        }

        /// <summary>
        /// The base ends with a separator so MakeRelativeUri treats it as a folder. The result is
        /// unescaped and converted to backslashes. For example, base "C:\P" and file "C:\P\models\v
        /// a.mdl" yield "models/v%20a.mdl", which becomes "models\v a.mdl".
        /// </summary>
        private static string RelativePath(string baseDirectory, string path)
        {
            var baseUri = new Uri(Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var fileUri = new Uri(Path.GetFullPath(path));
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fileUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// An empty or blank left part leaves the right part unchanged, so a profile without
        /// TargetRelative installs files at the root-relative paths found in its source folder.
        /// </summary>
        private static string CombineRelative(string left, string right)
        {
            return string.IsNullOrWhiteSpace(left) ? right : Path.Combine(left, right);
        }

        /// <summary>
        /// Copies to a uniquely named temp file beside the destination, then replaces or moves it
        /// into place, so the destination never holds a partial copy. Read-only attributes are
        /// cleared so a read-only target can be replaced. The finally block removes the temp file
        /// if a failure left it behind.
        /// </summary>
        private static void CopyAtomic(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            string temporary = destination + ".boostplus-" + Guid.NewGuid().ToString("N") + ".tmp";
            File.Copy(source, temporary, true);
            try
            {
                if (File.Exists(destination))
                {
                    File.SetAttributes(destination, FileAttributes.Normal);
                    File.Replace(temporary, destination, null, true);
                }
                else
                {
                    File.Move(temporary, destination);
                }
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// Uses the fixed name "&lt;path&gt;.tmp" and replaces or moves it over the target,
        /// clearing read-only attributes first. Text is written as UTF-8 without a byte-order mark.
        /// </summary>
        private static void WriteTextAtomic(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Replace(temporary, path, null, true);
            }
            else
            {
                File.Move(temporary, path);
            }
        }

        /// <summary>
        /// Returns 0 when every check passes, or a distinct non-zero code naming the first failed
        /// check (2–12 here, 20–28 from the verified-manifest test). It builds a fake game root in
        /// randomly named temp folders and always deletes them in the finally block.
        /// </summary>
        public static int RunSelfTest()
        {
            CosmeticCatalog.Validate();
            string temporaryRoot = Path.Combine(Path.GetTempPath(), "BoostPlusCosmeticsTest-" + Guid.NewGuid().ToString("N"));
            string temporaryPacks = Path.Combine(Path.GetTempPath(), "BoostPlusCosmeticsPack-" + Guid.NewGuid().ToString("N"));
            string temporaryManifestRoot = Path.Combine(Path.GetTempPath(), "BoostPlusManifestTest-" + Guid.NewGuid().ToString("N"));
            try
            {
                string original = Path.Combine(temporaryRoot, "cstrike", "models", "player", "urban", "urban.mdl");
                string replacement = Path.Combine(temporaryRoot, "cstrike_hd", "models", "player", "urban", "urban.mdl");
                string militia = Path.Combine(temporaryRoot, "cstrike_hd", "models", "player", "militia", "militia.mdl");
                string portrait = Path.Combine(temporaryRoot, "cstrike_hd", "gfx", "vgui", "urban.tga");
                Directory.CreateDirectory(Path.GetDirectoryName(original));
                Directory.CreateDirectory(Path.GetDirectoryName(replacement));
                Directory.CreateDirectory(Path.GetDirectoryName(militia));
                Directory.CreateDirectory(Path.GetDirectoryName(portrait));
                File.WriteAllText(original, "original", Encoding.ASCII);
                File.WriteAllText(replacement, "replacement", Encoding.ASCII);
                File.WriteAllText(militia, "added", Encoding.ASCII);
                File.WriteAllText(portrait, "portrait", Encoding.ASCII);
                // The private constructor skips the running-game check, so a running game does not
                // fail the test.
                var manager = new CosmeticManager(temporaryRoot, true);
                try
                {
                    manager.SafeRootPath(@"..\outside.txt");
                    return 6;
                }
                catch (InvalidDataException)
                {
                }
                manager.Apply(CosmeticCatalog.Find("players-cz-hd"));
                if (File.ReadAllText(original, Encoding.ASCII) != "replacement")
                {
                    return 2;
                }
                if (manager.SelectedProfile("players") != "players-cz-hd")
                {
                    return 3;
                }
                string dependency = Path.Combine(temporaryRoot, "cstrike", "gfx", "vgui", "urban.tga");
                if (!File.Exists(dependency) || File.ReadAllText(dependency, Encoding.ASCII) != "portrait")
                {
                    return 11;
                }
                manager.RestoreAll();
                if (File.ReadAllText(original, Encoding.ASCII) != "original")
                {
                    return 4;
                }
                // militia.mdl had no original, so its record has Existed=false and the restore
                // must delete it (code 7).
                if (File.Exists(Path.Combine(temporaryRoot, "cstrike", "models", "player", "militia", "militia.mdl")))
                {
                    return 7;
                }
                if (File.Exists(dependency))
                {
                    return 12;
                }
                string importedRoot = Path.Combine(temporaryPacks, "cstrike");
                string importedWeapon = Path.Combine(importedRoot, "models", "v_ak47.mdl");
                Directory.CreateDirectory(Path.GetDirectoryName(importedWeapon));
                File.WriteAllText(importedWeapon, "custom-weapon", Encoding.ASCII);
                // These files sit under models\ with a v_ prefix, so only the extension whitelist
                // keeps them out (code 9 if any are installed).
                string blockedDll = Path.Combine(importedRoot, "models", "v_blocked.dll");
                string blockedAsi = Path.Combine(importedRoot, "models", "v_blocked.asi");
                string blockedExe = Path.Combine(importedRoot, "models", "v_blocked.exe");
                File.WriteAllText(blockedDll, "blocked", Encoding.ASCII);
                File.WriteAllText(blockedAsi, "blocked", Encoding.ASCII);
                File.WriteAllText(blockedExe, "blocked", Encoding.ASCII);
                // temporaryPacks has no content folders, so ResolveImportRoot descends into its
                // "cstrike" subfolder, which holds "models".
                manager.ApplyImported(CosmeticCatalog.Find("weapons-import"), temporaryPacks);
                string installedWeapon = Path.Combine(temporaryRoot, "cstrike", "models", "v_ak47.mdl");
                if (!File.Exists(installedWeapon) || File.ReadAllText(installedWeapon, Encoding.ASCII) != "custom-weapon")
                {
                    return 8;
                }
                if (File.Exists(Path.Combine(temporaryRoot, "cstrike", "models", "v_blocked.dll"))
                    || File.Exists(Path.Combine(temporaryRoot, "cstrike", "models", "v_blocked.asi"))
                    || File.Exists(Path.Combine(temporaryRoot, "cstrike", "models", "v_blocked.exe")))
                {
                    return 9;
                }
                manager.RestoreAll();
                if (File.Exists(installedWeapon))
                {
                    return 10;
                }
                // Runs after RestoreAll, so ResetForUpdate only has to delete the cfg and the
                // state folder, and the test checks the folder is gone (code 5).
                manager.ResetForUpdate();
                if (Directory.Exists(Path.Combine(temporaryRoot, ".boostplus", "cosmetics")))
                {
                    return 5;
                }
                // The manifest test runs only when this environment variable names a build folder
                // containing the pack collection.
                string sourceManifestRoot = Environment.GetEnvironmentVariable("BOOSTPLUS_COSMETICS_TEST_BUILD_ROOT");
                if (!string.IsNullOrWhiteSpace(sourceManifestRoot))
                {
                    return RunVerifiedManifestSelfTest(sourceManifestRoot, temporaryManifestRoot);
                }
                return 0;
            }
            finally
            {
                // Each temp folder is deleted recursively only if it resolves strictly inside the
                // system temp path.
                string fullTemporary = Path.GetFullPath(temporaryRoot);
                string prefix = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
                if (fullTemporary.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(fullTemporary))
                {
                    Directory.Delete(fullTemporary, true);
                }
                string fullPackTemporary = Path.GetFullPath(temporaryPacks);
                if (fullPackTemporary.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(fullPackTemporary))
                {
                    Directory.Delete(fullPackTemporary, true);
                }
                string fullManifestTemporary = Path.GetFullPath(temporaryManifestRoot);
                if (fullManifestTemporary.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(fullManifestTemporary))
                {
                    Directory.Delete(fullManifestTemporary, true);
                }
            }
        }

        /// <summary>
        /// Copies a real pack from the build folder and writes a state.json that already selects
        /// the arctic profile without installing it. ReapplyAfterUpdate must then install the pack
        /// through its manifest: the model must match the payload by SHA-256, and the pack's tga
        /// and read-me.txt must appear. RestoreAll must undo all three. Finally, tampering with the
        /// payload must make Apply throw InvalidDataException and leave the original untouched.
        /// </summary>
        private static int RunVerifiedManifestSelfTest(string sourceRootPath, string temporaryRoot)
        {
            string sourceRoot = Path.GetFullPath(sourceRootPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            CosmeticCatalog.ValidateAssets(sourceRoot);
            string sourcePack = Path.Combine(sourceRoot, "BoostPlusPacks", "players", "css-hd");
            string basePack = Path.Combine(temporaryRoot, "BoostPlusPacks", "players", "css-hd");
            CopyTestDirectory(sourcePack, basePack);

            string original = Path.Combine(temporaryRoot, "cstrike", "models", "player", "arctic", "arctic.mdl");
            Directory.CreateDirectory(Path.GetDirectoryName(original));
            File.WriteAllText(original, "original-arctic", Encoding.ASCII);

            string stateRoot = Path.Combine(temporaryRoot, ".boostplus", "cosmetics");
            Directory.CreateDirectory(stateRoot);
            var state = new CosmeticState();
            state.Selected["players"] = "players-css-hd-arctic";
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
            File.WriteAllText(Path.Combine(stateRoot, "state.json"), serializer.Serialize(state), new UTF8Encoding(false));

            var manager = new CosmeticManager(temporaryRoot, true);
            manager.ReapplyAfterUpdate();
            string source = Path.Combine(basePack, "payload", "cstrike", "models", "player", "arctic", "arctic.MDL");
            if (!File.Exists(original) || WorkshopManifestLoader.ComputeSha256(original) != WorkshopManifestLoader.ComputeSha256(source))
            {
                return 20;
            }
            string dependency = Path.Combine(temporaryRoot, "cstrike", "gfx", "vgui", "arctic.tga");
            if (!File.Exists(dependency))
            {
                return 21;
            }
            string readme = Path.Combine(temporaryRoot, "cstrike", "models", "player", "read-me.txt");
            if (!File.Exists(readme))
            {
                return 22;
            }
            if (manager.SelectedProfile("players") != "players-css-hd-arctic")
            {
                return 23;
            }
            manager.RestoreAll();
            if (File.ReadAllText(original, Encoding.ASCII) != "original-arctic")
            {
                return 24;
            }
            if (File.Exists(dependency))
            {
                return 25;
            }
            if (File.Exists(readme))
            {
                return 26;
            }

            File.WriteAllText(source, "tampered", Encoding.ASCII);
            try
            {
                manager.Apply(CosmeticCatalog.Find("players-css-hd-arctic"));
                return 27;
            }
            catch (InvalidDataException)
            {
            }
            // After the refused Apply, ApplyMappings' rollback must have left the restored
            // original in place (code 28 otherwise).
            return File.ReadAllText(original, Encoding.ASCII) == "original-arctic" ? 0 : 28;
        }

        /// <summary>
        /// Recursively copies a folder tree, refusing a linked source folder or any linked
        /// subfolder. Copied files get Normal attributes, so the test can later overwrite a payload
        /// and the temp cleanup can delete every file.
        /// </summary>
        private static void CopyTestDirectory(string source, string destination)
        {
            if (!Directory.Exists(source))
            {
                throw new DirectoryNotFoundException("Не найдена тестовая коллекция FILES-паков: " + source);
            }
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Тестовая коллекция FILES-паков не может быть ссылкой.");
            }
            Directory.CreateDirectory(destination);
            foreach (string file in Directory.GetFiles(source))
            {
                string copiedFile = Path.Combine(destination, Path.GetFileName(file));
                File.Copy(file, copiedFile, true);
                File.SetAttributes(copiedFile, FileAttributes.Normal);
            }
            foreach (string directory in Directory.GetDirectories(source))
            {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Тестовая коллекция содержит ссылку.");
                }
                CopyTestDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
            }
        }
    }
}
