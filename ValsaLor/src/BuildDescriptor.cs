using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ValsaLor
{
    /// <summary>
    /// One game build on disk: a folder with hl.exe and a valid DorviRaBuild.json (schema 1 with
    /// build_id, or schema 2 with product_id; product_type "game", product and version).
    /// </summary>
    internal sealed class BuildDescriptor
    {
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string Publisher { get; private set; }
        public string RootPath { get; private set; }
        public bool Installed { get; private set; }

        /// <summary>
        /// One key per product, so two folders of the same product count as one build.
        /// </summary>
        public string RegistryKey { get { return Id; } }

        /// <summary>
        /// Returns null for anything that is not a valid build, instead of throwing.
        /// </summary>
        public static BuildDescriptor FromRoot(string rootPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rootPath)) return null;
                string root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string manifestPath = Path.Combine(root, "DorviRaBuild.json");
                if (!File.Exists(Path.Combine(root, "hl.exe")) || !File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 1024 * 1024) return null;
                var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(manifestPath, Encoding.UTF8));
                int schema = Convert.ToInt32(Value(manifest, "schema_version"));
                string id = schema == 2 ? Value(manifest, "product_id") : schema == 1 ? Value(manifest, "build_id") : null;
                if (!DorviRaUpdate.UpdateSecurity.IsValidProductId(id)
                    || !string.Equals(Value(manifest, "product_type"), "game", StringComparison.Ordinal)
                    || string.IsNullOrWhiteSpace(Value(manifest, "product"))
                    || string.IsNullOrWhiteSpace(Value(manifest, "version")))
                    return null;
                return new BuildDescriptor
                {
                    Id = id,
                    Name = Value(manifest, "product"),
                    Version = Value(manifest, "version"),
                    Publisher = Value(manifest, "publisher") ?? string.Empty,
                    RootPath = root,
                    Installed = true
                };
            }
            catch
            {
                return null;
            }
        }

        private static string Value(Dictionary<string, object> manifest, string key)
        {
            object value;
            return manifest != null && manifest.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null;
        }
    }
}
