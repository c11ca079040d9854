using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DranoNia.InstallerPro.Tests
{
    /// <summary>
    /// Gives the tests a data folder of their own and the stand-ins of stubs/ on PATH. Every test
    /// class touches it before the program's code runs, so Settings.Dir lies under it.
    /// </summary>
    static class Env
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "installerpro-tests-" + Guid.NewGuid().ToString("N"));

        static Env()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>A new state file for the winget stand-in, seeded from its data on first use.</summary>
        public static void FreshWinget()
        {
            Environment.SetEnvironmentVariable("WINGET_STUB_STATE", Path.Combine(Data, Guid.NewGuid().ToString("N") + ".json"));
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>The web API stand-in on a free port, for the tests of one collection.</summary>
    public class Server : IDisposable
    {
        public readonly string Site;
        readonly Process p;

        public Server()
        {
            int port = Env.FreePort();
            Site = "http://127.0.0.1:" + port + "/";
            p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Env.Stubs, "webapi.py") + "\" " + port) { UseShellExecute = false, RedirectStandardError = true });
            p.ErrorDataReceived += (o, e) => { };
            p.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            throw new Exception("the web API stand-in did not start");
        }

        public void Dispose() { try { p.Kill(); } catch (InvalidOperationException) { } }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<Server> { }
}
