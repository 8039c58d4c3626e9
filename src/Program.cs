/*
 * The start. Switches come first, because the widget and the installer start copies of themselves
 * with switches while they run; a switch's exit code is 0 only when its step succeeded. Without a
 * switch a second copy asks the running one to show its widget and exits, a copy outside the
 * install folder offers to install itself, and otherwise the app runs.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
namespace NetWidget {
 internal static class Program {
  [STAThread]
  static int Main(string[] args) {
   try {
    switch (args.Length > 0 ? args[0] : "") {
     case "--uninstall": return Installer.Uninstall(Array.IndexOf(args, "--quiet") < 0) ? 0 : 1;
     case "--guard-install": return Guard.Setup() ? 0 : 1;
     case "--guard-remove": return Guard.Teardown() ? 0 : 1;
     case "--internet-on": return Guard.Unblock() ? 0 : 1;
     case "--autostart": Autostart.Set(args[1] == "on"); return 0;
     case "--icon": Art.WriteIco(args[1]); return 0;
    }
   } catch { return 1; }
   // Other copies are found as Installer.StopRunning finds them: by name, leaving out this one.
   int me = Process.GetCurrentProcess().Id;
   if (Array.Exists(Process.GetProcessesByName("NetWidget"), p => p.Id != me)) {
    using (var ev = Signals.Show) ev.Set();
    return 0;
   }
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   if (!Installer.RunningInstalled() && Installer.Offer()) return 0;
   Application.Run(new App());
   return 0;
  }
 }
}
