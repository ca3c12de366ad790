using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ValsaLor
{
    /// <summary>
    /// A verified manifest: the licence evidence shared by its packs and the packs by id.
    /// </summary>
    internal sealed class WorkshopManifestBundle
    {
        public WorkshopEvidence Evidence;
        public Dictionary<string, WorkshopResolvedPack> Packs = new Dictionary<string, WorkshopResolvedPack>(StringComparer.Ordinal);
    }

    internal sealed class WorkshopEvidence
    {
        public string AuthorsDisplay;
        public string SourceUrl;
        public string LicenseSummary;
        public string Redistribution;
    }

    /// <summary>
    /// PreviewRelatives are relative to the build root, as the catalogue writes them. Each
    /// mapping's Source is a full path inside the pack folder.
    /// </summary>
    internal sealed class WorkshopResolvedPack
    {
        public string Id;
        public string Title;
        public string Description;
        public string Badge;
        public string Category;
        public List<string> PreviewRelatives = new List<string>();
        public List<CosmeticFileMapping> Mappings = new List<CosmeticFileMapping>();
    }

    internal static class WorkshopManifestLoader
    {
        /// <summary>
        /// The manifest's folder is the pack folder: previews and sources are relative to it,
        /// targets to the build root. Any unsafe or missing part throws InvalidDataException.
        /// </summary>
        public static WorkshopManifestBundle Load(string rootPath, string manifestRelative)
        {
            string root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string manifestPath = Path.GetFullPath(Path.Combine(root + Path.DirectorySeparatorChar, CheckRelative(manifestRelative)));
            if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 1024 * 1024)
                throw new InvalidDataException("Проверенный манифест мастерской не найден: " + manifestRelative);
            string packFolder = Path.GetDirectoryName(manifestPath);
            string packRelative = manifestRelative.Replace('/', '\\');
            packRelative = packRelative.Substring(0, Math.Max(0, packRelative.LastIndexOf('\\')));
            ManifestDocument document;
            try { document = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 }.Deserialize<ManifestDocument>(File.ReadAllText(manifestPath, Encoding.UTF8)); }
            catch (Exception ex) { throw new InvalidDataException("Проверенный манифест мастерской повреждён.", ex); }
            if (document == null || document.schema_version != 1 || document.evidence == null || document.packs == null || document.packs.Count == 0)
                throw new InvalidDataException("Проверенный манифест мастерской имеет неизвестную схему.");
            var bundle = new WorkshopManifestBundle
            {
                Evidence = new WorkshopEvidence
                {
                    AuthorsDisplay = Required(document.evidence.authors_display),
                    SourceUrl = Required(document.evidence.source_url),
                    LicenseSummary = Required(document.evidence.license_summary),
                    Redistribution = Required(document.evidence.redistribution)
                }
            };
            foreach (ManifestPack pack in document.packs)
            {
                if (pack == null || pack.previews == null || pack.files == null || pack.files.Count == 0)
                    throw new InvalidDataException("Проверенный манифест содержит неполный пак.");
                var resolved = new WorkshopResolvedPack
                {
                    Id = Required(pack.id),
                    Title = Required(pack.title),
                    Description = Required(pack.description),
                    Badge = Required(pack.badge),
                    Category = Required(pack.category),
                    PreviewRelatives = pack.previews.Select(preview => packRelative + "\\" + CheckRelative(preview).Replace(Path.DirectorySeparatorChar, '\\')).ToList()
                };
                foreach (ManifestFile file in pack.files)
                {
                    if (file == null || file.sha256 == null || file.sha256.Length != 64 || !file.sha256.All(Uri.IsHexDigit))
                        throw new InvalidDataException("Файл пака не содержит SHA-256: " + resolved.Id);
                    resolved.Mappings.Add(new CosmeticFileMapping
                    {
                        Source = Path.GetFullPath(Path.Combine(packFolder, CheckRelative(file.source))),
                        TargetRelative = CheckRelative(file.target),
                        ExpectedSha256 = file.sha256.ToLowerInvariant()
                    });
                }
                if (bundle.Packs.ContainsKey(resolved.Id)) throw new InvalidDataException("Проверенный манифест содержит повторяющийся пак: " + resolved.Id);
                bundle.Packs[resolved.Id] = resolved;
            }
            return bundle;
        }

        public static string ComputeSha256(string path)
        {
            return DorviRaUpdate.UpdateSecurity.FileSha256(path);
        }

        /// <summary>
        /// A relative path with no rooted form, drive, empty, "." or ".." part, in the platform's
        /// separators.
        /// </summary>
        private static string CheckRelative(string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || relative.IndexOf(':') >= 0)
                throw new InvalidDataException("Проверенный манифест содержит небезопасный путь: " + relative);
            string[] parts = relative.Split('/', '\\');
            if (parts.Any(part => part.Length == 0 || part == "." || part == ".."))
                throw new InvalidDataException("Проверенный манифест содержит небезопасный путь: " + relative);
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }

        private static string Required(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Проверенный манифест содержит пустое поле.");
            return value;
        }

        private sealed class ManifestDocument
        {
            public int schema_version = 0;
            public ManifestEvidence evidence = null;
            public List<ManifestPack> packs = null;
        }

        private sealed class ManifestEvidence
        {
            public string authors_display = null;
            public string source_url = null;
            public string license_summary = null;
            public string redistribution = null;
        }

        private sealed class ManifestPack
        {
            public string id = null;
            public string title = null;
            public string description = null;
            public string badge = null;
            public string category = null;
            public List<string> previews = null;
            public List<ManifestFile> files = null;
        }

        private sealed class ManifestFile
        {
            public string source = null;
            public string target = null;
            public string sha256 = null;
        }
    }
}
