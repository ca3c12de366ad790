/*
 * Plain data classes for the builds catalogue and the local build registry. JavaScriptSerializer
 * fills the public fields by name, so renaming a field changes the JSON key it reads and writes. A
 * key missing from the JSON leaves its field at the default, so any list or nested object here can
 * be null.
 */
using System.Collections.Generic;

namespace ValsaLor
{
    /// <summary>
    /// The builds catalogue, live or packaged (DorviRaBuildCatalog.json). Field names are the JSON
    /// keys.
    /// </summary>
    internal sealed class RemoteBuildCatalog
    {
        public int schema_version;
        public string default_product_id;
        public string default_build_id;
        /// <summary>
        /// Null when the catalogue has no "builds" key.
        /// </summary>
        public List<RemoteBuildEntry> builds;
    }

    internal sealed class RemoteBuildEntry
    {
        public string id;
        public string product_id;
        public string product_type;
        public string title;
        public string publisher;
        public string description;
        public string website;
        public string download_url;
        public RemoteBuildLink download;
        public RemoteBuildArtwork artwork;
        public RemoteBuildRelease release;
        public RemoteBuildCapabilities capabilities;

        public string DisplayName { get { return title; } }
        /// <summary>
        /// Gives an empty string, never null, when the release or its version is missing.
        /// </summary>
        public string DisplayVersion { get { return release == null ? string.Empty : release.version ?? string.Empty; } }
        public string DisplayDescription { get { return description; } }
        /// <summary>
        /// Install is offered only when capabilities is present and its install flag is true.
        /// </summary>
        public bool CanInstall { get { return capabilities != null && capabilities.install; } }
    }

    internal sealed class RemoteBuildLink
    {
        public string url;
    }

    internal sealed class RemoteBuildArtwork
    {
        public string icon_url;
        public string cover_url;
    }

    internal sealed class RemoteBuildRelease
    {
        public string version;
        public string channel;
    }

    internal sealed class RemoteBuildCapabilities
    {
        public bool install;
    }

    /// <summary>
    /// build-registry.json in the BoostPlus data folder.
    /// </summary>
    internal sealed class BuildRegistryState
    {
        /// <summary>
        /// New registries start at schema 2 with an empty list, so a freshly created state
        /// serializes to complete JSON.
        /// </summary>
        public int schema_version = 2;
        public List<BuildRegistryRecord> builds = new List<BuildRegistryRecord>();
        public string active_root_path;
        public string active_product_id;
        public string active_build_id;
    }

    internal sealed class BuildRegistryRecord
    {
        public string product_id;
        public string id;
        public string name;
        public string publisher;
        public string version;
        public string root_path;
        public string last_seen_utc;
    }
}
