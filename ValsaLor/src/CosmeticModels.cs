using System;
using System.Collections.Generic;

namespace ValsaLor
{
    /// <summary>
    /// .boostplus\cosmetics\state.json: the selected profile per category and the backups of the
    /// originals that the installed files replaced.
    /// </summary>
    internal sealed class CosmeticState
    {
        public Dictionary<string, string> Selected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<CosmeticBackup> Backups = new List<CosmeticBackup>();
    }

    /// <summary>
    /// Existed false means the file was added, and restoring deletes it.
    /// </summary>
    internal sealed class CosmeticBackup
    {
        public string Category;
        public string TargetRelative;
        public string BackupRelative;
        public bool Existed;
    }

    /// <summary>
    /// ExpectedSha256 is set only for verified packs.
    /// </summary>
    internal sealed class CosmeticFileMapping
    {
        public string Source;
        public string TargetRelative;
        public string ExpectedSha256;
    }

    internal sealed class CrashDiagnostic
    {
        public string ReportPath;
        public int EntityIndex;
        public int MaxEdicts;
        public bool ServerProtocolOverflow;
    }
}
