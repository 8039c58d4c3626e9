using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NetWidget.Tests {
    /// <summary>The switches, through NetWidget.exe started as the widget and the installer start it,
    /// each in a home folder of its own so that nothing outside it is touched.</summary>
    public class ProgramTests : IDisposable {
        readonly string home = Path.Combine(Path.GetTempPath(), "netwidget-" + Guid.NewGuid().ToString("N"));

        public ProgramTests() { Directory.CreateDirectory(home); }
        public void Dispose() { try { Directory.Delete(home, true); } catch { } }

        /// <summary>Starts NetWidget.exe, or runs it on the given runtime file.</summary>
        Process Start(string args, string runtime = null) {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetWidget.exe");
            var psi = runtime == null ? new ProcessStartInfo(exe, args) : new ProcessStartInfo(runtime, "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = home;
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["NETWIDGET_SERVER"] = "http://127.0.0.1:" + Services.FreePort();
            return Process.Start(psi);
        }

        int Run(string args) {
            using (var p = Start(args)) {
                Assert.True(p.WaitForExit(60000), args + " did not end");
                return p.ExitCode;
            }
        }

        [Fact]
        public void IconWritesAllEightSizes() {
            string ico = Path.Combine(home, "widget.ico");
            Assert.Equal(0, Run("--icon \"" + ico + "\""));
            byte[] b = File.ReadAllBytes(ico);
            Assert.Equal(1, BitConverter.ToInt16(b, 2));
            Assert.Equal(8, BitConverter.ToInt16(b, 4));
        }

        // No Windows Firewall or Task Scheduler here: each step fails, and the exit code says so.
        [Theory]
        [InlineData("--guard-install")]
        [InlineData("--guard-remove")]
        [InlineData("--internet-on")]
        public void GuardSwitchesExitNonZeroWithoutFirewall(string sw) {
            Assert.NotEqual(0, Run(sw));
        }

        [Fact]
        public void AutostartOffRemovesTheShortcut() {
            // The Startup folder is an empty path under Mono, so the shortcut's path is the working folder.
            string lnk = Path.Combine(home, "Виджет сети.lnk");
            File.WriteAllText(lnk, "");
            Assert.Equal(0, Run("--autostart off"));
            Assert.False(File.Exists(lnk));
        }

        [Fact]
        public void QuietUninstallRemovesTheInstallFolder() {
            string dir = Path.Combine(home, "Programs", "NetWidget");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{}");
            Assert.Equal(0, Run("--uninstall --quiet"));
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void SecondStartHandsOverAndExits() {
            // Windows names the process after its exe; under Mono it is named after the runtime's
            // file, so the first copy runs on a copy of the runtime named NetWidget. It waits at the
            // install question; the second start finds it and exits at once.
            string runtime = Path.Combine(home, "NetWidget");
            File.Copy("/proc/self/exe", runtime);
            using (var first = Start("", runtime)) {
                try {
                    Assert.True(Services.Until(() => Process.GetProcessesByName("NetWidget").Length > 0, 20000));
                    Assert.Equal(0, Run(""));
                    Assert.False(first.HasExited);
                } finally { first.Kill(); }
            }
        }
    }
}
