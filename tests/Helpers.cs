using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share one process-wide setting (NETWIDGET_SERVER), the named events and settings.json.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetWidget.Tests {
    /// <summary>The web services' stand-in (stubs/services.py) on a free loopback port, for a test class.</summary>
    public sealed class Services : IDisposable {
        public readonly string Url;
        readonly Process server;

        public Services() {
            int port = FreePort();
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "services.py") + "\" " + port) { UseShellExecute = false });
            Url = "http://127.0.0.1:" + port;
            for (int i = 0; i < 100; i++) {
                try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("the services stand-in did not start");
        }

        public void Dispose() { try { server.Kill(); } catch { } }

        public static int FreePort() {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Repo {
            get {
                var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
                return d.FullName;
            }
        }

        /// <summary>Points the widget's requests at url for this process.</summary>
        public static void Use(string url) { Environment.SetEnvironmentVariable("NETWIDGET_SERVER", url); }

        /// <summary>Waits up to the given time for the condition, pumping the UI thread's messages.</summary>
        public static bool Until(Func<bool> done, int ms) {
            var sw = Stopwatch.StartNew();
            while (!done()) {
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
