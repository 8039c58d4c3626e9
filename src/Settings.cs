/*
 * Stores the widget's options as public fields and saves them as JSON in the program's own folder;
 * it also manages a shortcut in the Startup folder. Store.Load never throws. A missing, unreadable
 * or malformed file gives a fresh Settings with its defaults. Store.Save writes to a temporary
 * file, swaps it in and swallows any error. Autostart treats the shortcut's existence as its
 * on/off state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace NetWidget
{
    /// <summary>
    /// Параметры, которые запоминает виджет. Всё в файле settings.json рядом с программой.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Both coordinates start at int.MinValue rather than zero, so a Settings that was never
        /// given a position holds no ordinary screen coordinate.
        /// </summary>
        public int x = int.MinValue;
        public int y = int.MinValue;
        public bool topmost = true;
        public bool visible = true;
        public bool taskbar = true;
        public bool compact;
        public bool bytes;
        public bool paused;
        public bool guard;
        public bool watch = true;
        /// <summary>Адреса, которым разрешён выход: правильный IP, будь он свой или чужой VPN. Несколько адресов — несколько разрешённых выходов.</summary>
        public List<string> trusted = new List<string>();
        public string leakIp;
        public bool hintShown;
        public bool askedTrusted;
    }

    /// <summary>
    /// Файл настроек рядом с программой.
    /// System.Web.Script.Serialization сам есть в любой .NET, отдельных библиотек не надо.
    /// </summary>
    static class Store
    {
        /// <summary>
        /// The application base directory normally ends with a backslash; trimming it leaves a
        /// plain folder path for Path.Combine and for callers.
        /// </summary>
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        static readonly string FilePath = Path.Combine(Dir, "settings.json");

        public static Settings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // JavaScriptSerializer builds the object with its field initializers and then
                    // sets only the keys found in the JSON. An older file that lacks a key keeps
                    // that field's default. Only an explicit null for trusted gets through, and
                    // the next step replaces it with an empty list.
                    var s = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath, Encoding.UTF8));
                    if (s != null)
                    {
                        if (s.trusted == null) s.trusted = new List<string>();
                        return s;
                    }
                }
            }
            catch { }
            return new Settings();
        }

        /// <summary>Атомарно: пишем рядом и меняем местами, чтобы полудописанный файл нельзя было прочитать.</summary>
        public static void Save(Settings s)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(s), new UTF8Encoding(false));
                // File.Replace needs the destination to exist, so the very first save moves the
                // temp file into place instead. Any failure here leaves the previous settings.json
                // as it was.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
            catch { }
        }
    }

    /// <summary>Запуск вместе с Windows через ярлык в папке «Автозагрузка».</summary>
    static class Autostart
    {
        static string Lnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Виджет сети.lnk"); } }

        public static bool IsOn { get { return File.Exists(Lnk); } }

        public static void Set(bool on)
        {
            // Turning autostart off only deletes the shortcut, after which IsOn reports false.
            if (!on) { if (File.Exists(Lnk)) File.Delete(Lnk); return; }

            /* WScript.Shell через late-binding. */
            var t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            // Late binding through the WScript.Shell ProgID needs no interop reference.
            // CreateShortcut only builds the shortcut object in memory; the file on disk appears
            // when Save is invoked.
            object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { Lnk });
            try
            {
                var lt = link.GetType();
                /* Путь к текущему exe: по ярлыку запустится именно этот файл. */
                lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { System.Windows.Forms.Application.ExecutablePath });
                lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) });
                lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { "Скорость интернета и IP на рабочем столе" });
                lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(link);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
        }
    }
}
