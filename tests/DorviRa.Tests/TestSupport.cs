using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using DorviRaUpdate;
using Xunit;

// The programs under test open windows on one display; the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorviRa.Tests
{
    /// <summary>
    /// Runs the built programs under Mono as a user would, and makes folders, packages and
    /// signatures for them.
    /// </summary>
    internal static class TestSupport
    {
#if DEBUG
        private const string Configuration = "Debug";
#else
        private const string Configuration = "Release";
#endif
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string LauncherOutput = Path.Combine(RepoRoot, "ValsaLor", "bin", Configuration, "net48");
        public static readonly string Launcher = Path.Combine(LauncherOutput, "ValsaLor.exe");
        public static readonly string Updater = Path.Combine(LauncherOutput, "DorviRaUpdater.exe");
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        private static string FindRepoRoot()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(directory, "ValsaLor"))) directory = Path.GetDirectoryName(directory.TrimEnd('/'));
            return directory;
        }

        public static string TempDirectory(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), "DorviRaTests", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A game build made of the stand-in game and the launcher's output.
        /// </summary>
        public static string MakeBuildFolder()
        {
            string root = TempDirectory("build");
            CopyDirectory(Path.Combine(RepoRoot, "stubs", "game"), root);
            CopyDirectory(LauncherOutput, root);
            return root;
        }

        public static void CopyDirectory(string source, string destination)
        {
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(destination, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>
        /// Output is captured only when asked: a launcher that outlives the test would die writing
        /// to a pipe nobody reads any more.
        /// </summary>
        public static Process Start(string exe, string arguments, string workingDirectory, string dataHome, IDictionary<string, string> environment = null, bool captureOutput = false)
        {
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(exe),
                UseShellExecute = false,
                RedirectStandardOutput = captureOutput,
                RedirectStandardError = captureOutput
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome ?? TempDirectory("data");
            foreach (var pair in environment ?? new Dictionary<string, string>()) start.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(start);
        }

        /// <summary>
        /// Runs to the end and returns the exit code with everything printed.
        /// </summary>
        public static int Run(string exe, string arguments, out string output, string workingDirectory = null, string dataHome = null, IDictionary<string, string> environment = null, int timeoutMs = 180000)
        {
            using (Process process = Start(exe, arguments, workingDirectory, dataHome, environment, true))
            {
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(timeoutMs), "timed out: " + exe + " " + arguments);
                output += error.Result;
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Waits for a window on screen whose title matches the pattern (a button's title is its
        /// text), focuses it and presses Enter: that closes a message box or clicks its button.
        /// A window listed before it takes keys loses the key, so Enter is pressed again while the
        /// window is still there; it fails if the window stays.
        /// </summary>
        public static void PressEnterIn(string title, Process process)
        {
            bool pressed = false;
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 45000 && !process.HasExited; )
            {
                string id = Xdotool("search --onlyvisible --name '" + title + "'").Split('\n').FirstOrDefault(line => line.Length > 0);
                if (id == null)
                {
                    if (pressed) return;
                    Thread.Sleep(150);
                    continue;
                }
                Xdotool("windowfocus --sync " + id + " key Return");
                pressed = true;
                Thread.Sleep(1000);
            }
            Assert.True(pressed && process.HasExited, (pressed ? "window stayed: " : "no window: ") + title);
        }

        /// <summary>
        /// Clicks at a point of the first window whose title matches the pattern. Controls are
        /// found by their place: xdotool does not match their non-Latin titles.
        /// </summary>
        public static void ClickIn(string title, int x, int y, Process process)
        {
            for (int i = 0; i < 300 && !process.HasExited; i++)
            {
                string id = Xdotool("search --name '" + title + "'").Split('\n').FirstOrDefault(line => line.Length > 0);
                if (id != null)
                {
                    Thread.Sleep(500);
                    Xdotool("mousemove --window " + id + " --sync " + x + " " + y + " click 1");
                    return;
                }
                Thread.Sleep(150);
            }
            Assert.True(false, "no window: " + title);
        }

        /// <summary>
        /// Mono passes only ASCII arguments intact, so the command goes through a script file.
        /// </summary>
        private static string Xdotool(string arguments)
        {
            string script = Path.Combine(Path.GetTempPath(), "DorviRaTests", "xdotool.sh");
            File.WriteAllText(script, "xdotool " + arguments + "\n", new UTF8Encoding(false));
            using (Process process = Process.Start(new ProcessStartInfo("sh", script) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Waits until the condition holds, for at most the given time; else fails naming the
        /// windows on screen.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int timeoutMs = 90000)
        {
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < timeoutMs; Thread.Sleep(200))
            {
                try { if (condition()) return; }
                catch (IOException) { }
            }
            Assert.True(false, "timed out; windows: " + Xdotool("search --name . | while read w; do xdotool getwindowname $w; done").Replace('\n', '|'));
        }

        /// <summary>
        /// Ids of the processes whose command line holds the text.
        /// </summary>
        public static List<int> ProcessesWith(string text)
        {
            var found = new List<int>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                int id;
                if (!int.TryParse(Path.GetFileName(folder), out id)) continue;
                try { if (File.ReadAllText(Path.Combine(folder, "cmdline")).Contains(text)) found.Add(id); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return found;
        }

        public static void KillProcessesWith(string text)
        {
            foreach (int id in ProcessesWith(text))
            {
                try { Process.GetProcessById(id).Kill(); }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Signs with the stand-in server's key, the private half of UpdateSecurity's key.
        /// </summary>
        public static string Sign(string payload)
        {
            string xml = File.ReadAllText(Path.Combine(RepoRoot, "stubs", "UpdateServer", "signing-key.xml"));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(xml.Substring(xml.IndexOf("<RSAKeyValue>", StringComparison.Ordinal)));
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        /// <summary>
        /// A package as the server sends it: package-manifest.json and payload/..., listing each
        /// file with its size and SHA-256.
        /// </summary>
        public static string MakePackage(string folder, string productId, string productType, string version, IDictionary<string, string> files, IList<string> delete = null)
        {
            string source = Path.Combine(folder, "package-source");
            var listed = new List<RepairFile>();
            foreach (var file in files)
            {
                string path = Path.Combine(source, "payload", file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Value);
                listed.Add(new RepairFile { path = file.Key, size_bytes = new FileInfo(path).Length, sha256 = UpdateSecurity.FileSha256(path) });
            }
            var manifest = new PackageManifest { schema_version = 2, product_id = productId, product_type = productType, version = version, files = listed, delete = delete == null ? new List<string>() : delete.ToList() };
            File.WriteAllText(Path.Combine(source, "package-manifest.json"), Json.Serialize(manifest));
            string package = Path.Combine(folder, "package.zip");
            ZipFile.CreateFromDirectory(source, package, CompressionLevel.Optimal, false);
            Directory.Delete(source, true);
            return package;
        }

        /// <summary>
        /// A signed package job as ClientUpdateManager writes it.
        /// </summary>
        public static UpdaterJob PackageJob(string root, string launcherPath, string package, string productId, string targetKind, string kind, string version)
        {
            string sha = UpdateSecurity.FileSha256(package);
            long size = new FileInfo(package).Length;
            string url = "https://localhost:7443/downloads/" + Path.GetFileName(package);
            return new UpdaterJob
            {
                schema_version = 2, mode = "package", root_path = root, launcher_path = launcherPath, package_path = package,
                version = version, product_id = productId, target_kind = targetKind, channel = "stable", kind = kind,
                from_version = string.Empty, sha256 = sha, size_bytes = size, url = url,
                signature = Sign(UpdateSecurity.PackagePayload(version, kind, string.Empty, sha, size, url)),
                signature_v2 = Sign(UpdateSecurity.PackagePayloadV2(productId, version, kind, string.Empty, sha, size, url)),
                signature_scheme = "dual-v1-v2"
            };
        }

        public static string WriteJob(UpdaterJob job)
        {
            string path = Path.Combine(TempDirectory("job"), "update-job.json");
            File.WriteAllText(path, Json.Serialize(job), new UTF8Encoding(false));
            return path;
        }
    }
}
