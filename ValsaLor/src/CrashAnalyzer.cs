/*
 * Finds recent crash reports in a root directory whose text contains an invalid-entity-number
 * error, and returns the newest unhandled one as a CrashDiagnostic. FindPending skips any report
 * that has a marker file. MarkHandled writes that marker into a subdirectory of the root, so later
 * FindPending calls skip the report. RunSelfTest runs both steps against a temporary directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValsaLor
{
    internal sealed class CrashAnalyzer
    {
        /// <summary>
        /// Captures both numbers from the error text: "CL_EntityNum: 1780 is an invalid number,
        /// cl.max_edicts is 1365" yields entity 1780 and max 1365.
        /// </summary>
        private static readonly Regex EntityError = new Regex(
            @"CL_EntityNum:\s*(?<entity>\d+)\s+is\s+an\s+invalid\s+number,\s*cl\.max_edicts\s+is\s+(?<max>\d+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private readonly string root;
        private readonly string markerDirectory;

        public CrashAnalyzer(string rootPath)
        {
            // Trailing separators are trimmed so that SafePath can append exactly one separator
            // for its prefix check.
            root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Resolved once here; the constructor throws if the marker path would fall outside the
            // root.
            markerDirectory = SafePath(@".boostplus\crash-reports");
        }

        public CrashDiagnostic FindPending()
        {
            DateTime cutoff = DateTime.UtcNow.AddDays(-14);
            // Only top-level files that are non-empty, at most 2 MiB and written within the last
            // 14 days are considered, newest first, so the first match returned is the most recent
            // unhandled report.
            foreach (string path in Directory.GetFiles(root, "Exception_*.json", SearchOption.TopDirectoryOnly)
                .Select(value => new FileInfo(value))
                .Where(info => info.Length > 0 && info.Length <= 2L * 1024 * 1024 && info.LastWriteTimeUtc >= cutoff)
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .Select(info => info.FullName))
            {
                if (File.Exists(MarkerPath(path)))
                    continue;
                string text = ReadBounded(path);
                Match match = EntityError.Match(text);
                if (!match.Success)
                    continue;
                int entity = int.Parse(match.Groups["entity"].Value);
                int max = int.Parse(match.Groups["max"].Value);
                return new CrashDiagnostic
                {
                    ReportPath = path,
                    EntityIndex = entity,
                    MaxEdicts = max,
                    ServerProtocolOverflow = entity > 2047
                };
            }
            return null;
        }

        public void MarkHandled(CrashDiagnostic diagnostic)
        {
            if (diagnostic == null || string.IsNullOrWhiteSpace(diagnostic.ReportPath))
                return;
            Directory.CreateDirectory(markerDirectory);
            // FindPending only checks whether the marker exists; the UTC round-trip timestamp
            // inside it is not read here.
            File.WriteAllText(MarkerPath(diagnostic.ReportPath), DateTime.UtcNow.ToString("O"), new UTF8Encoding(false));
        }

        private string MarkerPath(string reportPath)
        {
            // Built from the file name alone, which is unique because reports come only from the
            // root's top directory.
            string name = Path.GetFileName(reportPath) + ".done";
            return Path.Combine(markerDirectory, name);
        }

        private static string ReadBounded(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // The size is checked again because the file may have grown since it was filtered.
            if (bytes.Length > 2 * 1024 * 1024)
                throw new InvalidDataException("Crash report is too large.");
            string text = Encoding.UTF8.GetString(bytes);
            // The bytes are decoded as UTF-8 first and fall back to Encoding.Default when the
            // error keyword is not found, so reports written in either encoding can match.
            return text.IndexOf("CL_EntityNum", StringComparison.OrdinalIgnoreCase) >= 0
                ? text
                : Encoding.Default.GetString(bytes);
        }

        private string SafePath(string relative)
        {
            string result = Path.GetFullPath(Path.Combine(root, relative));
            // Comparing against the root plus a separator rejects the root itself and sibling
            // folders: for root C:\Game, C:\GameX fails.
            if (!result.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Небезопасный путь crash analyzer.");
            return result;
        }

        public static int RunSelfTest()
        {
            // Returns 0 when parsing and marking both behave as expected and throws otherwise; the
            // temporary directory is deleted either way.
            string temp = Path.Combine(Path.GetTempPath(), "BoostPlusCrashTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                string json = Path.Combine(temp, "Exception_12_07_2026_15_25_09.json");
                File.WriteAllText(json, "// pseudo json C:\\\\Games\\\\BoostPlusBuild\r\nHost_Error: recursively\r\nCL_EntityNum: 1780 is an invalid number, cl.max_edicts is 1365", Encoding.Default);
                var analyzer = new CrashAnalyzer(temp);
                CrashDiagnostic result = analyzer.FindPending();
                if (result == null || result.EntityIndex != 1780 || result.MaxEdicts != 1365 || result.ServerProtocolOverflow)
                    throw new InvalidOperationException("Crash signature parser failed.");
                analyzer.MarkHandled(result);
                if (analyzer.FindPending() != null)
                    throw new InvalidOperationException("Handled crash report was shown again.");
                return 0;
            }
            finally
            {
                if (Directory.Exists(temp))
                    Directory.Delete(temp, true);
            }
        }
    }
}
