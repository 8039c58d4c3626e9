/*
 * Embeds an IP readout as a child window of the horizontal taskbar's rebar and narrows the
 * task-button area so both fit; Detach gives that space back. CanAttach decides whether this is
 * tried at all, Attach creates the child, and each later Layout call re-applies both positions and
 * occasionally resamples the taskbar colour. RefreshIfChanged compares the model's visible state
 * with what was last painted and requests a repaint only on a difference. Painting happens only in
 * WM_PAINT, through an off-screen bitmap. Mouse messages drive the hover highlight, a delayed
 * tooltip and the Clicked and RightClicked callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NetWidget {

    /// <summary>
    /// Sequential layout matches the Win32 POINT, RECT and TRACKMOUSEEVENT structures these calls
    /// marshal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Win32Point { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Win32Rect { public int L; public int T; public int R; public int B; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Win32TrackMouseEvent {
        /// <summary>
        /// cbSize must hold the structure's own size; it is set from Marshal.SizeOf where the
        /// structure is filled.
        /// </summary>
        public int cbSize; public uint dwFlags; public IntPtr hwndTrack; public uint dwHoverTime;
    }

    /// <summary>The indicator built into the main taskbar as a child window of its rebar.
    /// The task switcher is narrowed so that it ends where the indicator begins.
    /// The indicator draws inside WM_PAINT and validates the region with ValidateRect.</summary>
    internal class TaskbarStrip : NativeWindow {
        /// <summary>
        /// WS_CLIPSIBLINGS keeps the indicator from drawing over neighbouring rebar children.
        /// </summary>
        const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPSIBLINGS = 0x04000000;
        const uint SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;

        [DllImport("user32.dll")] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out Win32Rect r);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out Win32Rect r);
        [DllImport("user32.dll")] static extern bool MoveWindow(IntPtr h, int x, int y, int w, int hgt, bool repaint);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hgt, uint flags);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool InvalidateRect(IntPtr h, IntPtr r, bool erase);
        [DllImport("user32.dll")] static extern bool ValidateRect(IntPtr h, IntPtr r);
        [DllImport("user32.dll")] static extern bool TrackMouseEvent(ref Win32TrackMouseEvent e);
        [DllImport("user32.dll")] static extern IntPtr SetCursor(IntPtr c);
        [DllImport("user32.dll")] static extern IntPtr LoadCursor(IntPtr inst, IntPtr name);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Win32Point p);
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h, uint flags);

        /// <summary>
        /// The same flags are used for measuring and for drawing, so the measured widths match the
        /// drawn text.
        /// </summary>
        const TextFormatFlags F = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        readonly Model m;
        readonly float k;
        readonly Font font = new Font("Segoe UI", 9f);
        readonly TipWindow tip;
        /// <summary>
        /// Fixed pixel width, computed once in the constructor.
        /// </summary>
        readonly int width;
        /// <summary>
        /// Handles of the taskbar, its rebar, the task switcher and the notification area; all zero
        /// while detached.
        /// </summary>
        IntPtr tray, rebar, taskSw, notify;
        /// <summary>
        /// Background used until SampleColor reads the taskbar's actual colour.
        /// </summary>
        Color bg = Color.FromArgb(30, 30, 30);
        /// <summary>
        /// True while the pointer is over the indicator; it lightens the fill and allows the
        /// tooltip.
        /// </summary>
        bool hot;
        /// <summary>
        /// Key of the state last painted, compared by RefreshIfChanged.
        /// </summary>
        string drawn;
        /// <summary>
        /// Counts Layout calls for the periodic colour resample.
        /// </summary>
        int ticks;
        /// <summary>
        /// Hover delay before the tooltip appears.
        /// </summary>
        readonly Timer tipTimer = new Timer { Interval = 600 };

        public Action Clicked;
        public Action RightClicked;

        int S(float v) { return (int)Math.Round(v * k); }

        public TaskbarStrip(Model model, float scale) {
            m = model;
            k = scale;
            int w = 0;
            // The width fits the wider of a full-length address and the no-internet text, plus
            // S(12) for the dot and S(10) on each side; at scale 1.5 that adds 48 pixels.
            foreach (string s in new string[] { "255.255.255.255", "нет интернета" })
                w = Math.Max(w, TextRenderer.MeasureText(s, font, Size.Empty, F).Width);
            width = w + S(12) + 2 * S(10);

            tip = new TipWindow(scale);
            tipTimer.Tick += (o, e) => { tipTimer.Stop(); ShowTip(); };
        }

        /// <summary>
        /// False before Attach, after Detach, or once either the rebar or the switcher window no
        /// longer exists.
        /// </summary>
        public bool Attached { get { return Handle != IntPtr.Zero && IsWindow(rebar) && IsWindow(taskSw); } }

        public Rectangle ScreenBounds {
            // Screen coordinates of the indicator, used to place the tooltip.
            get { Win32Rect r; GetWindowRect(Handle, out r); return Rectangle.FromLTRB(r.L, r.T, r.R, r.B); }
        }

        /// <summary>True when MSTaskSwWClass is inside ReBarWindow32 inside Shell_TrayWnd; otherwise true unless
        /// the system is Windows 11.  NETWIDGET_NO_TASKBAR=1 forces the floating fallback.</summary>
        public static bool CanAttach() {
            if (Environment.GetEnvironmentVariable("NETWIDGET_NO_TASKBAR") == "1") return false;
            IntPtr tray = FindWindow("Shell_TrayWnd", null);
            IntPtr rebar = FindWindowEx(tray, IntPtr.Zero, "ReBarWindow32", null);
            bool known = tray != IntPtr.Zero && rebar != IntPtr.Zero
                         && FindWindowEx(rebar, IntPtr.Zero, "MSTaskSwWClass", null) != IntPtr.Zero;
            if (known) return true;
            return !IsWin11();
        }

        /// <summary>Windows 11 is recognised by a build number of 22000 or later.</summary>
        static bool IsWin11() {
            // Any registry failure counts as not Windows 11, so CanAttach then returns true.
            try {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")) {
                    int build;
                    return key != null && int.TryParse(Convert.ToString(key.GetValue("CurrentBuildNumber")), out build)
                           && build >= 22000;
                }
            } catch { return false; }
        }

        public bool Attach() {
            // Detaching first restores the task switcher and destroys any earlier child before the
            // handles are looked up again.
            Detach();
            tray = FindWindow("Shell_TrayWnd", null);
            rebar = FindWindowEx(tray, IntPtr.Zero, "ReBarWindow32", null);
            taskSw = FindWindowEx(rebar, IntPtr.Zero, "MSTaskSwWClass", null);
            notify = FindWindowEx(tray, IntPtr.Zero, "TrayNotifyWnd", null);
            if (tray == IntPtr.Zero || rebar == IntPtr.Zero || taskSw == IntPtr.Zero) return false;

            // A vertical taskbar is not supported.
            Win32Rect t; GetWindowRect(rebar, out t);
            // The rebar must be wider than tall; a vertical one returns false before any window is
            // created.
            if (t.R - t.L < t.B - t.T) return false;

            // X is in rebar client coordinates, so the child sits flush with the rebar's right end
            // at full height.
            CreateHandle(new CreateParams {
                Caption = "NetWidget IP",
                Style = WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS,
                Parent = rebar,
                X = (t.R - t.L) - width,
                Width = width,
                Height = t.B - t.T
            });
            // The colour is sampled before the first layout so the first paint already uses the
            // taskbar background.
            SampleColor();
            Layout();
            return true;
        }

        public void Detach() {
            tip.Hide();
            tipTimer.Stop();
            if (Handle != IntPtr.Zero) DestroyHandle();
            if (IsWindow(rebar) && IsWindow(taskSw)) {
                Win32Rect r; GetWindowRect(rebar, out r);
                Win32Rect ts; GetWindowRect(taskSw, out ts);
                // Converts the screen rectangles to rebar-relative coordinates and widens the
                // switcher back to the rebar's right edge, returning the indicator's space.
                MoveWindow(taskSw, ts.L - r.L, ts.T - r.T, r.R - ts.L, ts.B - ts.T, true);
            }
            tray = rebar = taskSw = notify = IntPtr.Zero;
            hot = false;
        }

        /// <summary>Keeps the task switcher and the indicator in place and resamples the colour every 20 calls.</summary>
        public void Layout() {
            if (!Attached) return;
            Win32Rect r; GetWindowRect(rebar, out r);
            Win32Rect ts; GetWindowRect(taskSw, out ts);
            Win32Rect me; GetWindowRect(Handle, out me);
            int barH = r.B - r.T;
            // at is the screen x where the indicator starts; a rebar ending at 1700 with a
            // 120-pixel indicator gives 1580.
            int at = r.R - width;

            // The switcher is moved only when its right edge is off, so repeated calls do nothing
            // once it is in place; Math.Max keeps its width from going negative.
            if (ts.R != at)
                MoveWindow(taskSw, ts.L - r.L, ts.T - r.T, Math.Max(0, at - ts.L), ts.B - ts.T, true);
            // SetWindowPos takes rebar-relative coordinates, hence at - r.L and a y of 0.
            if (me.L != at || me.T != r.T || me.B - me.T != barH)
                SetWindowPos(Handle, IntPtr.Zero, at - r.L, 0, width, barH, SWP_NOACTIVATE | SWP_SHOWWINDOW);

            // The colour is re-read on every 20th call.
            if (++ticks % 20 == 0) SampleColor();
        }

        /// <summary>Samples the taskbar colour from a one-pixel row at the top of the notification area;
        /// the median brightness is taken as the background.</summary>
        void SampleColor() {
            Win32Rect n;
            // Skipped when the notification area is gone or narrower than 10 pixels.
            if (!IsWindow(notify) || !GetWindowRect(notify, out n) || n.R - n.L < 10) return;
            // Only sample when the point belongs to the taskbar itself.
            IntPtr at = WindowFromPoint(new Win32Point { X = n.L + 2, Y = n.T + 1 });
            // The root of the window under the sample point must be the taskbar, so a window
            // covering it is never sampled.
            if (GetAncestor(at, 2 /*GA_ROOT*/) != tray) return;
            int areaWidth = n.R - n.L;
            try {
                using (Bitmap strip = new Bitmap(areaWidth, 1, PixelFormat.Format24bppRgb))
                using (Graphics g = Graphics.FromImage(strip)) {
                    g.CopyFromScreen(n.L, n.T + 1, 0, 0, new Size(areaWidth, 1));
                    List<Color> seen = new List<Color>();
                    // Every fifth pixel from x 1 is collected; a 200-pixel area gives 40 samples,
                    // and after sorting by Lum element 20 is taken.
                    for (int x = 1; x < areaWidth; x += 5) seen.Add(strip.GetPixel(x, 0));
                    seen.Sort(delegate(Color a, Color b) { return Lum(a).CompareTo(Lum(b)); });
                    Color picked = seen[seen.Count / 2];   // the median is the background, not the theme accent
                    // Repaints only when the colour actually changed.
                    if (picked.ToArgb() != bg.ToArgb()) { bg = picked; Invalidate(); }
                }
            } catch { }
        }

        /// <summary>
        /// Weighted brightness with weights 3, 6 and 1, so white scores 2550 and black 0.
        /// </summary>
        static int Lum(Color c) { return c.R * 3 + c.G * 6 + c.B; }

        static Color Blend(Color a, Color b, float t) {
            // Linear mix per channel; a t of 0.12 moves each channel 12 percent of the way toward
            // b.
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Marks the whole client dirty without erasing, so a WM_PAINT follows.
        /// </summary>
        void Invalidate() { if (Handle != IntPtr.Zero) InvalidateRect(Handle, IntPtr.Zero, false); }

        /// <summary>
        /// Alarm when the model reports a mismatch or guard state 3.
        /// </summary>
        bool Alarm { get { return m.Mismatch || m.Guard == 3; } }

        string Text(out Color c) {
            // Below 1280, about half of the maximum 2550, the text is white, and in alarm it is
            // always white.
            bool light = Lum(bg) < 1280;
            c = Alarm || light ? Color.White : Color.Black;
            // The order sets priority: the guard-state-3 text, then the address, then the failure
            // text in Palette.Bad, then a dimmed placeholder.
            if (m.Guard == 3) return "нет интернета";
            if (m.Ext.Ip != null) return m.Ext.Ip;
            if (m.Ext.Failed) { c = Palette.Bad; return "нет связи"; }
            c = light ? Palette.Dim : Color.DimGray;
            return "IP …";
        }

        public void RefreshIfChanged() {
            Color fg;
            // Same key as Paint stores in drawn; it leaves out bg and hot because their changes
            // already invalidate on their own.
            string key = Text(out fg) + "|" + m.Guard + "|" + Alarm + "|" + fg.ToArgb();
            if (key != drawn) Invalidate();
        }

        void Paint() {
            Win32Rect cr;
            GetClientRect(Handle, out cr);
            int w = cr.R, h = cr.B;
            if (w > 0 && h > 0) {
                // Drawing into an off-screen bitmap and copying it in one step means a half-drawn
                // frame never reaches the screen.
                using (Bitmap off = new Bitmap(w, h, PixelFormat.Format24bppRgb)) {
                    using (Graphics g = Graphics.FromImage(off)) {
                        bool alarm = Alarm;
                        Color fill = alarm ? Palette.Alarm : bg;
                        // Hovering lightens the fill by blending in 12 percent white.
                        g.Clear(hot ? Blend(fill, Color.White, 0.12f) : fill);

                        Color fg;
                        string txt = Text(out fg);
                        drawn = txt + "|" + m.Guard + "|" + alarm + "|" + fg.ToArgb();

                        Size textSize = TextRenderer.MeasureText(g, txt, font, Size.Empty, F);
                        // The status dot and the text are centred together as one group.
                        int dot = (m.Guard != 0 && !alarm) ? S(12) : 0;
                        // The dot gets an S(12) slot but is drawn 7k wide, leaving a gap before
                        // the text; a client of 120 with a 12 slot and 90 of text puts the group
                        // at 9 and the text at 21.
                        int left = (w - dot - textSize.Width) / 2;

                        if (dot > 0) {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            // Guard state 1 uses Palette.Good, 2 uses Palette.Warn, any other
                            // non-zero value Palette.Bad.
                            Color dotColor = m.Guard == 1 ? Palette.Good : (m.Guard == 2 ? Palette.Warn : Palette.Bad);
                            float d = 7 * k;
                            using (SolidBrush sb = new SolidBrush(dotColor))
                                g.FillEllipse(sb, left, h / 2f - d / 2f, d, d);
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
                        }
                        TextRenderer.DrawText(g, txt, font, new Point(left + dot, (h - textSize.Height) / 2), fg, F);
                    }
                    using (Graphics g = Graphics.FromHwnd(Handle))
                        g.DrawImageUnscaled(off, 0, 0);
                }
            }
            // Runs even when the client has no area; Paint never calls BeginPaint, so a region
            // left invalid would make Windows send WM_PAINT again at once.
            ValidateRect(Handle, IntPtr.Zero);
        }

        void ShowTip() {
            // The timer can fire after the pointer has left; nothing is shown then.
            if (!hot || Handle == IntPtr.Zero) return;
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append("Внешний IP: ").Append(m.Ext.Ip ?? "—");
            if (!string.IsNullOrEmpty(m.Ext.Geo)) s.Append('\n').Append(m.Ext.Geo);
            if (m.Mismatch) s.Append("\nНЕ ТОТ IP — должен быть ").Append(m.Trusted);
            // Speeds come from the newest point of the Down and Up series, with Fmt.Speed's two
            // parts joined by a space.
            string[] down = Fmt.Speed(m.Down[Model.N - 1], m.Bytes);
            string[] up = Fmt.Speed(m.Up[Model.N - 1], m.Bytes);
            s.Append("\n↓ ").Append(down[0]).Append(' ').Append(down[1])
             .Append("   ↑ ").Append(up[0]).Append(' ').Append(up[1]);
            if (m.Guard == 1) s.Append("\nЗащита IP включена");
            else if (m.Guard == 2) s.Append("\nЗащита IP на паузе");
            else if (m.Guard == 3) s.Append("\nИнтернет отключён защитой");
            s.Append("\n\nЩелчок — открыть виджет, правая кнопка — меню");
            // Shown above the indicator's own screen bounds.
            tip.ShowAbove(s.ToString(), ScreenBounds);
        }

        protected override void WndProc(ref Message msg) {
            switch (msg.Msg) {
                case 0x000F: Paint(); return;                        // WM_PAINT – the rebar repaints over anything drawn later
                case 0x0014: msg.Result = (IntPtr)1; return;         // WM_ERASEBKGND – the whole client is covered by Paint
                case 0x0020:                                          // WM_SETCURSOR
                    SetCursor(LoadCursor(IntPtr.Zero, (IntPtr)32649)); msg.Result = (IntPtr)1; return; // IDC_HAND
                case 0x0021: msg.Result = (IntPtr)3; return;         // MA_NOACTIVATE – a click must not steal focus
                case 0x0200:                                          // WM_MOUSEMOVE
                    // Only the first move after entering does the setup, so TME_LEAVE is requested
                    // once per hover and WM_MOUSELEAVE later clears hot.
                    if (!hot) {
                        hot = true;
                        Win32TrackMouseEvent t = new Win32TrackMouseEvent {
                            cbSize = Marshal.SizeOf(typeof(Win32TrackMouseEvent)),
                            dwFlags = 2,                              // TME_LEAVE
                            hwndTrack = Handle
                        };
                        TrackMouseEvent(ref t);
                        Invalidate();
                        tipTimer.Start();
                    }
                    // Falls through to the base handling after the hover setup.
                    break;
                case 0x0202:                                          // WM_LBUTTONUP
                    tip.Hide();
                    if (Clicked != null) Clicked();
                    return;
                case 0x0205:                                          // WM_RBUTTONUP
                    tip.Hide();
                    if (RightClicked != null) RightClicked();
                    return;
                case 0x02A3:                                          // WM_MOUSELEAVE
                    hot = false;
                    tipTimer.Stop();
                    tip.Hide();
                    Invalidate();
                    break;
                case 0x8051:                                          // WM_APP + 0x51 – show the tip now
                    // Forcing hot lets ShowTip's check pass without any mouse movement; it is given
                    // back after, so only WM_MOUSEMOVE sets hover and requests its WM_MOUSELEAVE.
                    bool was = hot;
                    hot = true;
                    ShowTip();
                    hot = was;
                    return;
            }
            base.WndProc(ref msg);
        }
    }

    /// <summary>Подсказка индикатора: окно без рамки поверх всех, не забирает фокус и не видно в панели задач.
    /// Размер — по тексту с полями, место — над индикатором, внутри рабочей области его экрана.</summary>
    internal class TipWindow : Form {
        const TextFormatFlags F = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        readonly float k;
        readonly Font font = new Font("Segoe UI", 9f);
        string text = "";

        int S(float v) { return (int)Math.Round(v * k); }

        public TipWindow(float scale) {
            k = scale;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Palette.Bg;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams {
            // WS_EX_TOOLWINDOW keeps it out of Alt+Tab, WS_EX_NOACTIVATE keeps the focus where it is.
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x80 | 0x08000000; return p; }
        }

        /// <summary>Lines are joined by '\n'; the tip sits S(6) above the anchor, clamped into the working area.</summary>
        public void ShowAbove(string s, Rectangle anchor) {
            text = s;
            Size t = TextRenderer.MeasureText(s, font, Size.Empty, F);
            int w = t.Width + 2 * S(10), h = t.Height + 2 * S(8);
            Rectangle wa = Screen.FromRectangle(anchor).WorkingArea;
            int x = Math.Max(wa.Left, Math.Min(anchor.Left + (anchor.Width - w) / 2, wa.Right - w));
            int y = Math.Max(wa.Top, Math.Min(anchor.Top - h - S(6), wa.Bottom - h));
            Bounds = new Rectangle(x, y, w, h);
            Invalidate();
            if (!Visible) Show();
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(Palette.Bg);
            using (Pen p = new Pen(Palette.Border))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            TextRenderer.DrawText(e.Graphics, text, font, new Point(S(10), S(8)), Palette.Fg, F);
        }
    }
}
