using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValsaLor
{
    /// <summary>
    /// Settings of one build: ValsaLor.ini in the build root (BrandName, ProductId, UpdateServer,
    /// UpdateChannel) and the build's DorviRaBuild.json. No server address is built in; every API
    /// address is made from UpdateServer.
    /// </summary>
    internal sealed class LauncherConfig
    {
        public string RootPath { get; set; }
        public string ProductId { get; set; }
        public string BuildName { get; set; }
        public string BuildVersion { get; set; }
        public string UpdateChannel { get; set; }
        public string UpdateServer { get; set; }

        public LauncherConfig()
        {
            ProductId = string.Empty;
            BuildName = string.Empty;
            BuildVersion = string.Empty;
            UpdateChannel = "stable";
            UpdateServer = string.Empty;
        }

        /// <summary>
        /// Missing files leave the defaults, and the manifest wins over the ini. The version the
        /// updater recorded in .boostplus\client-version.txt wins over the manifest's, since a
        /// delta package need not carry a new manifest.
        /// </summary>
        public static LauncherConfig Load(string rootPath)
        {
            string root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var config = new LauncherConfig { RootPath = root };
            Dictionary<string, string> ini = ReadIni(Path.Combine(root, "ValsaLor.ini"));
            string value;
            if (ini.TryGetValue("UpdateServer", out value)) config.UpdateServer = value;
            if (ini.TryGetValue("UpdateChannel", out value) && value.Length > 0) config.UpdateChannel = value;
            if (ini.TryGetValue("BrandName", out value)) config.BuildName = value;
            if (ini.TryGetValue("ProductId", out value)) config.ProductId = value;
            BuildDescriptor build = BuildDescriptor.FromRoot(root);
            if (build != null)
            {
                config.ProductId = build.Id;
                config.BuildName = build.Name;
                config.BuildVersion = build.Version;
            }
            string marker = Path.Combine(root, ".boostplus", "client-version.txt");
            if (File.Exists(marker))
            {
                string recorded = File.ReadAllText(marker, Encoding.UTF8).Trim();
                if (recorded.Length > 0) config.BuildVersion = recorded;
            }
            if (string.IsNullOrWhiteSpace(config.BuildName)) config.BuildName = Path.GetFileName(root);
            return config;
        }

        public Uri GetCatalogApiUri() { return Api("catalog"); }

        public Uri GetBuildInstallApiUri(string productId) { return Api("builds/" + DorviRaUpdate.UpdateSecurity.RequireProductId(productId) + "/install"); }

        public Uri GetBuildUpdateApiUri(string productId) { return Api("builds/" + DorviRaUpdate.UpdateSecurity.RequireProductId(productId) + "/update"); }

        public Uri GetBuildRepairApiUri(string productId) { return Api("builds/" + DorviRaUpdate.UpdateSecurity.RequireProductId(productId) + "/repair"); }

        public Uri GetLauncherUpdateApiUri() { return Api("launcher/update"); }

        /// <summary>
        /// Every endpoint lives under {UpdateServer}/api/v1/client/, and only an absolute HTTPS
        /// server is accepted.
        /// </summary>
        private Uri Api(string relative)
        {
            Uri server;
            if (string.IsNullOrWhiteSpace(UpdateServer) || !Uri.TryCreate(UpdateServer.Trim(), UriKind.Absolute, out server) || server.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("Сервер обновлений не настроен: укажите UpdateServer=https://… в ValsaLor.ini сборки.");
            return new Uri(new Uri(server.AbsoluteUri.TrimEnd('/') + "/"), "api/v1/client/" + relative);
        }

        /// <summary>
        /// key=value lines; blank lines, ';' or '#' comments and [sections] are skipped. Keys
        /// ignore case.
        /// </summary>
        private static Dictionary<string, string> ReadIni(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return values;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                int separator = line.IndexOf('=');
                if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[' || separator <= 0) continue;
                values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            return values;
        }
    }
}
