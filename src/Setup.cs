/*
 * Installs the widget per user and removes it again. Offer asks the user, then Install stops other
 * copies, copies the running exe into a folder under the user profile and writes an uninstall
 * entry under HKCU. It then adds two Start-menu shortcuts and has the installed copy switch on
 * autostart itself before launching it. Uninstall undoes these steps: it stops other copies,
 * removes the firewall rule through Guard, deletes shortcuts, autostart and the registry key, and
 * finally deletes the folder, moving the running exe out if needed. TrustedDialog collects the
 * list of trusted IP addresses, either by confirming the current IP or by editing a list.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace NetWidget
{
    /// <summary>
    /// Ярлыки, реестр «Приложения и возможности», установка и удаление.
    /// </summary>
    static class Shortcut
    {
        /// <summary>Ярлык .lnk: WScript.Shell через late-binding.</summary>
        public static void Make(string lnkPath, string target, string args, string description)
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            try
            {
                var lt = link.GetType();
                // The target also serves as the icon source and, through its folder, as the
                // working directory, so the shortcut points at one exe for all three.
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                // Arguments are set only when given; the main shortcut passes null and gets none,
                // while the second shortcut passes a switch.
                if (!string.IsNullOrEmpty(args)) lt.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { args });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
                // The ",0" suffix picks the first icon stored in the target exe.
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { description });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                // Both COM objects are released in finally so a failed property set or Save still
                // frees them.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(link);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
        }
    }

    static class Installer
    {
        public const string Version = "1.0.1";
        public const string Site = "https://apps.example/vidzhet-seti/";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NetWidget";

        /// <summary>
        /// The install folder sits under the user profile, so installing needs no administrator
        /// rights.
        /// </summary>
        public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Programs", "NetWidget");
        public static string Exe { get { return Path.Combine(Dir, "NetWidget.exe"); } }

        public static bool RunningInstalled()
        {
            // Both sides are normalised with GetFullPath and compared without case, because
            // Windows paths are case-insensitive. If path resolution throws, the copy is treated
            // as installed.
            try { return string.Equals(Path.GetFullPath(WinForms.Application.ExecutablePath), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase); }
            catch { return true; }
        }

        /// <summary>Предлагает установку. true — ставим, дальше не работаем.</summary>
        public static bool Offer()
        {
            bool exists = File.Exists(Exe);
            var text = exists
                ? "«Виджет сети» уже установлен на этом компьютере.\n\nЗаменить его этой версией? Настройки и правильный IP сохранятся."
                : "Установить «Виджет сети» на этот компьютер?\n\nОн показывает внешний IP в панели задач и подсвечивает его красным, если IP не тот (например, отвалился VPN). Запускается вместе с Windows.\n\n«Нет» — просто запустить, без установки.";
            // Any answer other than Yes, including closing the box, returns false and the caller
            // runs without installing. DefaultDesktopOnly shows the box even though no window
            // exists yet.
            if (WinForms.MessageBox.Show(text, "Виджет сети", WinForms.MessageBoxButtons.YesNo, WinForms.MessageBoxIcon.Question, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly) != WinForms.DialogResult.Yes) return false;
            return Install(true);
        }

        public static bool Install(bool loud)
        {
            try
            {
                // Stopping the other copies first is needed because a running NetWidget.exe cannot
                // be deleted or overwritten.
                StopRunning();
                Directory.CreateDirectory(Dir);
                // The old exe is deleted so that FileMode.CreateNew can create the file. CreateNew
                // throws if a file still exists, which lands in the catch below instead of
                // half-overwriting.
                if (File.Exists(Exe)) File.Delete(Exe);
                using (var inp = File.OpenRead(WinForms.Application.ExecutablePath))
                using (var outp = new FileStream(Exe, FileMode.CreateNew, FileAccess.Write))
                    inp.CopyTo(outp);

                // The uninstall entry is written after the copy, because it reads the size of the
                // installed exe.
                RegisterUninstall();

                var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                Shortcut.Make(Path.Combine(programs, "Виджет сети.lnk"), Exe, null, "Внешний IP и скорость интернета");
                Shortcut.Make(Path.Combine(programs, "Включить интернет (виджет сети).lnk"), Exe, "--internet-on", "Включить интернет, отключённый защитой IP виджета сети");

                /* Автозапуск включает уже установленная копия (--autostart on). */
                using (var p = Process.Start(new ProcessStartInfo(Exe, "--autostart on") { WorkingDirectory = Dir, UseShellExecute = false })) p.WaitForExit(10000);
                // The installed copy is started as the running widget, and returning true tells
                // the caller to exit instead of running.
                Process.Start(new ProcessStartInfo(Exe) { WorkingDirectory = Dir, UseShellExecute = false });
                return true;
            }
            catch (Exception ex)
            {
                // Any failure in the steps above ends here. With loud set the user is told the
                // widget will run without installing, and false lets the caller continue.
                if (loud) WinForms.MessageBox.Show("Не получилось установить: " + ex.Message + "\n\nВиджет запустится без установки.", "Виджет сети", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                return false;
            }
        }

        /// <summary>Запись в «Приложения и возможности».</summary>
        public static void RegisterUninstall()
        {
            // CreateSubKey opens the key if it already exists, so reinstalling overwrites the same
            // values rather than adding a second entry.
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "Виджет сети");
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", "CalvaTo");
                k.SetValue("DisplayIcon", Exe + ",0");
                k.SetValue("InstallLocation", Dir);
                // The exe path is quoted because the user profile path may contain spaces. The
                // quiet variant adds a flag so the uninstall runs without asking.
                k.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
                k.SetValue("QuietUninstallString", "\"" + Exe + "\" --uninstall --quiet");
                k.SetValue("URLInfoAbout", Site);
                // NoModify and NoRepair make the entry offer only removal.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The size is reported in kilobytes and never below one. A 300,000-byte exe gives
                // 300000 / 1024 = 292, and a 500-byte file would give 0, raised to 1.
                // FileInfo.Length throws if the exe is missing, so this call needs the installed
                // copy to exist.
                k.SetValue("EstimatedSize", (int)Math.Max(1, new FileInfo(Exe).Length / 1024), RegistryValueKind.DWord);
            }
        }

        public static bool Uninstall(bool ask)
        {
            if (ask)
            {
                // The default button is the second one (No), so pressing Enter does not remove the
                // program.
                if (WinForms.MessageBox.Show("Удалить «Виджет сети» с компьютера?\n\nУберутся ярлыки, автозапуск и папка программы с настройками. Если включали защиту IP — уберётся и её правило брандмауэра (Windows спросит разрешение — нажмите «Да»).", "Виджет сети", WinForms.MessageBoxButtons.YesNo, WinForms.MessageBoxIcon.Question, WinForms.MessageBoxDefaultButton.Button2, WinForms.MessageBoxOptions.DefaultDesktopOnly) != WinForms.DialogResult.Yes) return false;
            }

            // Other copies are stopped before anything is removed so their files and shortcuts are
            // not in use.
            StopRunning();

            string leftover = null;
            // A non-null result from Guard.IsBlocked is what triggers removal here. When it
            // reports true, Unblock runs first, and then an elevated copy is asked to remove the
            // rule. If IsBlocked is still non-null afterwards, the removal did not complete and a
            // note is added to the final message.
            if (Guard.IsBlocked() != null)
            {
                if (Guard.IsBlocked() == true) Quiet(() => Guard.Unblock());
                Guard.RunElevated("--guard-remove");
                if (Guard.IsBlocked() != null) leftover = "Правило брандмауэра «NetWidget kill switch» осталось. Оно выключено и интернету не мешает; удалить его можно в «Брандмауэр Защитника Windows → Дополнительные параметры → Правила для исходящего подключения».";
            }

            var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            foreach (var p in new[] { Path.Combine(programs, "Виджет сети.lnk"), Path.Combine(programs, "Включить интернет (виджет сети).lnk") })
                RemoveFile(p, 3);
            Quiet(() => Autostart.Set(false));
            // Passing false makes DeleteSubKeyTree skip a missing key instead of throwing; any
            // other error is only logged.
            Quiet(() => Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false));

            // The result message is shown before the folder is deleted, so it reports the steps
            // above but not the folder removal.
            if (ask) WinForms.MessageBox.Show("«Виджет сети» удалён." + (leftover != null ? "\n\n" + leftover : ""), "Виджет сети", WinForms.MessageBoxButtons.OK, leftover != null ? WinForms.MessageBoxIcon.Warning : WinForms.MessageBoxIcon.Information, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);

            // Folder removal comes last because it may move this very exe out of the folder.
            RemoveFolder();
            return true;
        }

        /// <summary>
        /// Запущенный exe может лежать в удаляемой папке: тогда он переносится в TEMP, чтобы папку можно было удалить.
        /// </summary>
        static void RemoveFolder()
        {
            if (!Directory.Exists(Dir)) return;

            // The process's current directory keeps a folder in use on Windows, so it is moved to
            // TEMP before deleting Dir.
            Quiet(() => Directory.SetCurrentDirectory(Path.GetTempPath()));

            var me = Path.GetFullPath(WinForms.Application.ExecutablePath);
            var root = Path.GetFullPath(Dir).TrimEnd('\\');
            // The separator is appended so a sibling folder whose name only starts with the same
            // text does not count as inside Dir.
            if (me.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
            {
                /* Сначала убираем копии, оставшиеся от прошлых удалений. */
                var tmp = Path.GetTempPath();
                // Errors while deleting earlier copies, such as one still running, are logged and
                // skipped.
                foreach (var old in Directory.GetFiles(tmp, "NetWidget-removed-*.exe")) Quiet(() => File.Delete(old));
                // The eight hex characters from a new GUID keep each moved copy's name distinct
                // from earlier ones.
                Quiet(() => File.Move(me, Path.Combine(tmp, "NetWidget-removed-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe")));
            }

            /* Несколько попыток: файлы в папке могут быть ещё заняты. */
            for (int i = 0; i < 12 && Directory.Exists(Dir); i++)
            {
                // Up to twelve tries 250 ms apart give roughly three seconds; only the first
                // failure is logged.
                try { Directory.Delete(Dir, true); }
                catch (Exception ex) { if (i == 0) Log(ex); Thread.Sleep(250); }
            }
        }

        static void RemoveFile(string path, int seconds)
        {
            // The number of tries is seconds times four, with a 250 ms pause after each failure,
            // so three seconds means twelve tries. The loop stops as soon as the file is gone.
            for (int i = 0; i < seconds * 4 && File.Exists(path); i++)
            {
                try { File.Delete(path); }
                catch (Exception ex) { if (i == 0) Log(ex); Thread.Sleep(250); }
            }
        }

        static void Log(Exception ex)
        {
            // Failures during uninstall go to a log in TEMP because the program folder is being
            // removed. If writing the log fails, the error is ignored.
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "NetWidget-uninstall.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + ex.Message + Environment.NewLine, System.Text.Encoding.UTF8); }
            catch { }
        }

        static void Quiet(Action a)
        {
            // Quiet never throws, so one failed step does not stop the steps after it.
            try { a(); }
            catch (Exception ex) { Log(ex); }
        }

        /// <summary>Работающую копию просим уйти через именованное событие, ждём до 10 секунд, потом завершаем.</summary>
        static void StopRunning()
        {
            int me = Process.GetCurrentProcess().Id;
            // Matching by process name and leaving out its own Id finds every other NetWidget copy
            // but never this one.
            Func<Process[]> running = () => Array.FindAll(Process.GetProcessesByName("NetWidget"), p => p.Id != me);
            if (running().Length == 0) return;
            // The handle returned by Signals.Exit is new on each call, so it is disposed right
            // after Set.
            using (var ev = Signals.Exit) ev.Set();
            // Forty checks 250 ms apart give the other copies up to ten seconds to exit on their
            // own; survivors are killed, with up to three seconds' wait each.
            for (int i = 0; i < 40 && running().Length > 0; i++) Thread.Sleep(250);
            foreach (var p in running()) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
        }
    }

    /// <summary>
    /// Запрос правильного IP. Окно собирается кодом.
    /// </summary>
    class TrustedDialog : WinForms.Form
    {
        readonly WinForms.TextBox box;
        /// <summary>
        /// Result stays null unless the user confirms with Yes or Save, so a cancelled dialog
        /// leaves it null.
        /// </summary>
        public string[] Result;
        /// <summary>
        /// quick is true while the one-question confirm screen is shown, and false once the edit
        /// screen is in use.
        /// </summary>
        bool quick;

        public TrustedDialog(string[] current, string ip, string geo, bool first)
        {
            float scale;
            // Sizes are scaled from the screen's DPI against 96. At 144 DPI the scale is 1.5, so
            // the width 470 becomes 705 pixels.
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
            int width = (int)(470 * scale);

            Text = "Виджет сети — правильный IP";
            Font = new Font("Segoe UI", 10);
            FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = WinForms.FormStartPosition.CenterScreen;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink;
            Padding = new WinForms.Padding((int)(14 * scale));
            try { Icon = Art.MakeIcon(WinForms.SystemInformation.SmallIconSize.Width, false); } catch { }

            var root = new WinForms.TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink, Dock = WinForms.DockStyle.Fill };

            var hint = new WinForms.Label
            {
                AutoSize = true,
                MaximumSize = new Size(width, 0),
                Margin = new WinForms.Padding(0, 0, 0, (int)(10 * scale)),
                Text = (first ? "Виджет показывает внешний IP в панели задач.\n\n" : "") +
                       "Впишите правильный IP — адрес вашего VPN, который должен быть всегда. Если внешний IP станет другим, адрес в панели задач загорится красным.\n\nНесколько адресов — каждый с новой строки. Пусто — не подсвечивать."
            };
            var now = new WinForms.Label
            {
                AutoSize = true,
                MaximumSize = new Size(width, 0),
                Margin = new WinForms.Padding(0, 0, 0, (int)(6 * scale)),
                ForeColor = Color.FromArgb(60, 60, 60),
                Text = ip != null ? "Сейчас внешний IP: " + ip + (string.IsNullOrEmpty(geo) ? "" : " (" + geo + ")") : "Сейчас внешний IP неизвестен — нет связи с интернетом."
            };
            box = new WinForms.TextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = WinForms.ScrollBars.Vertical,
                Width = width,
                Height = (int)(84 * scale),
                Font = new Font("Consolas", 11f),
                Text = string.Join("\r\n", current)
            };
            var useCurrent = new WinForms.Button
            {
                Text = "Вписать текущий IP",
                AutoSize = true,
                Enabled = ip != null,
                Margin = new WinForms.Padding(0, (int)(6 * scale), 0, (int)(12 * scale))
            };
            useCurrent.Click += delegate
            {
                // Parse runs silently here; unreadable text counts as an empty list, so the
                // current IP is still appended.
                var list = Parse(box.Text, false) ?? new string[0];
                if (Array.IndexOf(list, ip) >= 0) return;
                // The current IP is added on a new line after the existing text, with trailing
                // whitespace removed first; in an empty box it becomes the only line.
                box.Text = (box.Text.TrimEnd().Length > 0 ? box.Text.TrimEnd() + "\r\n" : "") + ip;
                box.SelectionStart = box.Text.Length;
            };

            var ok = new WinForms.Button { Text = "Сохранить", AutoSize = true, MinimumSize = new Size((int)(110 * scale), 0) };
            var cancel = new WinForms.Button { Text = "Отмена", AutoSize = true, DialogResult = WinForms.DialogResult.Cancel, MinimumSize = new Size((int)(110 * scale), 0) };
            ok.Click += delegate
            {
                // On a bad entry Parse has already warned the user, so the dialog stays open. An
                // empty box gives an empty array, which saves an empty trusted list.
                var list = Parse(box.Text, true);
                if (list == null) return;
                Result = list;
                DialogResult = WinForms.DialogResult.OK;
            };
            var buttons = new WinForms.FlowLayoutPanel
            {
                FlowDirection = WinForms.FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
                Dock = WinForms.DockStyle.Fill,
                Margin = WinForms.Padding.Empty
            };
            // With RightToLeft flow the first control added sits rightmost, so Cancel ends up to
            // the right of Save.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            var edit = new WinForms.TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink, Dock = WinForms.DockStyle.Fill, Margin = WinForms.Padding.Empty };
            edit.Controls.Add(hint);
            edit.Controls.Add(now);
            edit.Controls.Add(box);
            edit.Controls.Add(useCurrent);
            edit.Controls.Add(buttons);

            /* Первая встреча с виджетом: виджет уже знает IP, первое слово за пользователем — подтвердить или вписать свой. */
            quick = first && ip != null && current.Length == 0;

            var ask = new WinForms.TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink, Dock = WinForms.DockStyle.Fill, Margin = WinForms.Padding.Empty };
            ask.Controls.Add(new WinForms.Label
            {
                AutoSize = true,
                MaximumSize = new Size(width, 0),
                Margin = new WinForms.Padding(0, 0, 0, (int)(8 * scale)),
                Text = "Виджет показывает внешний IP в панели задач.\n\nСейчас ваш IP:"
            });
            ask.Controls.Add(new WinForms.Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 18f),
                Margin = new WinForms.Padding(0, 0, 0, (int)(2 * scale)),
                Text = ip ?? ""
            });
            if (!string.IsNullOrEmpty(geo))
                ask.Controls.Add(new WinForms.Label { AutoSize = true, MaximumSize = new Size(width, 0), ForeColor = Color.FromArgb(90, 90, 90), Margin = WinForms.Padding.Empty, Text = geo });
            ask.Controls.Add(new WinForms.Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 11f),
                Margin = new WinForms.Padding(0, (int)(14 * scale), 0, (int)(6 * scale)),
                Text = "Оставляем его как хороший?"
            });
            ask.Controls.Add(new WinForms.Label
            {
                AutoSize = true,
                MaximumSize = new Size(width, 0),
                Margin = new WinForms.Padding(0, 0, 0, (int)(16 * scale)),
                Text = "Если IP станет другим — например, отвалится VPN, — он загорится в панели задач красным. Если VPN сейчас выключен, нажмите «Нет» и впишите адрес VPN."
            });
            /* То же, что «Сохранить», только список — текущий IP. */
            var yes = new WinForms.Button { Text = "Да, оставить", AutoSize = true, MinimumSize = new Size((int)(130 * scale), 0) };
            // Yes saves a one-item list made of the current IP, exactly as Save would after
            // entering it.
            yes.Click += delegate { Result = new[] { ip }; DialogResult = WinForms.DialogResult.OK; };
            var elsewhere = new WinForms.Button { Text = "Нет, вписать другой", AutoSize = true, MinimumSize = new Size((int)(130 * scale), 0) };
            elsewhere.Click += delegate
            {
                /*
                 * Переход к правке: раскладка пересчитывается разом, затем окно заново центрируется по новому размеру.
                 */
                SuspendLayout();
                quick = false;
                // AcceptButton is cleared so Enter in the multiline box adds a line break instead
                // of pressing the hidden Yes button.
                AcceptButton = null;
                ask.Visible = false;
                edit.Visible = true;
                // Suspending layout while the panels are swapped makes the AutoSize form resize
                // once. The form is then recentred because its size has changed.
                ResumeLayout(true);
                if (StartPosition == WinForms.FormStartPosition.CenterScreen) CenterToScreen();
                box.Focus();
            };
            var answers = new WinForms.FlowLayoutPanel
            {
                FlowDirection = WinForms.FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
                Dock = WinForms.DockStyle.Fill,
                Margin = WinForms.Padding.Empty
            };
            answers.Controls.Add(elsewhere);
            answers.Controls.Add(yes);
            ask.Controls.Add(answers);
            // Both panels are always built and only one is visible at a time. The AutoSize form
            // sizes itself to whichever panel is showing.
            ask.Visible = quick;
            edit.Visible = !quick;

            root.Controls.Add(ask);
            root.Controls.Add(edit);
            Controls.Add(root);

            // Cancel closes the dialog with Result still null.
            CancelButton = cancel;
            if (quick) AcceptButton = yes;
            // Activate brings the topmost dialog to the front, and focus goes to Yes or to the end
            // of the box depending on the screen.
            Shown += delegate { Activate(); if (quick) { yes.Focus(); } else { box.Focus(); box.SelectionStart = box.Text.Length; } };
        }

        /* На первом вопросе кнопка «Отмена» скрыта, но Esc всё равно закрывает окно. */
        protected override bool ProcessDialogKey(WinForms.Keys keyData)
        {
            // On the quick screen Escape sets Cancel, which closes the modal dialog with Result
            // left null. Every other key, and Escape on the edit screen, goes through the normal
            // handling.
            if (quick && keyData == WinForms.Keys.Escape) { DialogResult = WinForms.DialogResult.Cancel; return true; }
            return base.ProcessDialogKey(keyData);
        }

        string[] Parse(string text, bool loud)
        {
            var list = new System.Collections.Generic.List<string>();
            // Entries may be separated by line breaks, commas, semicolons, spaces or tabs, and
            // empty pieces are dropped.
            foreach (var raw in text.Split(new[] { '\r', '\n', ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                System.Net.IPAddress a;
                // IPAddress.TryParse also accepts short IPv4 forms: "10.1" parses as 10.0.0.1.
                // Requiring exactly four dot-separated parts rejects these, while IPv6 addresses
                // are checked only by TryParse.
                if (!System.Net.IPAddress.TryParse(raw.Trim(), out a) || a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && raw.Split('.').Length != 4)
                {
                    if (loud) WinForms.MessageBox.Show(this, "Это не похоже на IP-адрес: " + raw + "\n\nIP пишется так: 203.0.113.42", "Виджет сети", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                    // The first bad entry makes the whole list null, even if the entries before it
                    // were valid.
                    return null;
                }
                // Each address is stored in its canonical ToString form, so the same address
                // written differently is kept only once.
                var s = a.ToString();
                if (!list.Contains(s)) list.Add(s);
            }
            return list.ToArray();
        }
    }
}
