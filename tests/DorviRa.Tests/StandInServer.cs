/*
 * Starts the UpdateServer build as a dotnet child process that serves a private copy of its data
 * folder over HTTPS on a free loopback port, and stops it on Dispose. The constructor blocks until
 * the port accepts TCP connections, so callers may use Address right away. MakeBuildFolder then
 * points a fresh build's ini at that address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DorviRa.Tests
{
    /// <summary>
    /// Runs stubs/UpdateServer on a free localhost port over a copy of its data. The server and
    /// its TLS setup come from `stubs/UpdateServer/start.sh --setup-only`, which .ci/run calls.
    /// </summary>
    internal sealed class StandInServer : IDisposable
    {
        private readonly Process process;
        public readonly string Data;
        public readonly string Address;

        public StandInServer(Action<string> prepareData = null)
        {
            string home = Path.Combine(TestSupport.RepoRoot, "stubs", "UpdateServer");
            Data = TestSupport.TempDirectory("server-data");
            TestSupport.CopyDirectory(Path.Combine(home, "data"), Data);
            // The hook can change the data copy before the server reads it.
            if (prepareData != null) prepareData(Data);
            // Binding port 0 lets the system pick a free port. The listener is stopped at once so
            // the server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Address = "https://localhost:" + port;
            // The certificate folder comes from DORVIRA_STANDIN_TLS, falling back to a fixed path
            // when the variable is unset.
            string tls = Environment.GetEnvironmentVariable("DORVIRA_STANDIN_TLS") ?? "/var/tmp/dorvira-standin-tls";
            process = Process.Start(new ProcessStartInfo("dotnet",
                "\"" + Path.Combine(home, "bin", "Release", "net10.0", "UpdateServer.dll") + "\" --urls " + Address + " --data \"" + Data + "\"" +
                " --Kestrel:Certificates:Default:Path=" + tls + "/localhost.crt --Kestrel:Certificates:Default:KeyPath=" + tls + "/localhost.key" +
                " --Logging:LogLevel:Default=Warning")
            { UseShellExecute = false });
            // Polls TCP connects for up to 30 seconds. A refused connection means the server is
            // not listening yet.
            TestSupport.WaitFor(() =>
            {
                using (var client = new TcpClient())
                {
                    try { client.Connect("localhost", port); return true; }
                    catch (SocketException) { return false; }
                }
            }, 30000);
        }

        /// <summary>
        /// A build folder whose ValsaLor.ini points at this server.
        /// </summary>
        public string MakeBuildFolder()
        {
            string root = TestSupport.MakeBuildFolder();
            string ini = Path.Combine(root, "ValsaLor.ini");
            // Swaps the ini's default server address for this instance's Address, port included.
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("https://localhost:7443", Address));
            return root;
        }

        public void Dispose()
        {
            // Kills the server only if it is still running, and always releases the Process
            // handle.
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }
}
