/*
 * The floating widget window that App creates and drives. It keeps no data of its own: every paint
 * reads the Model (external IP and place, guard state, link, ping, rates with their 60-point graph,
 * speed test). App repaints it every second, and every 250 ms during a speed test. The title row
 * holds the collapse and close buttons; Compact leaves a short strip with the IP and the buttons.
 * A press on a button, the speed-test button or the guard mark raises its callback on release;
 * a press anywhere else drags the window, and Moved follows the drag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NetWidget {

    /// <summary>Виджет: окно без рамки, рисуется кодом, правая кнопка открывает общее меню.</summary>
    internal class Widget : Form {
        /// <summary>
        /// Screen DPI divided by 96, read once in the constructor; App hands it to TaskbarStrip.
        /// </summary>
        public readonly float K;
        public Action Moved, CollapseClicked, CloseClicked, SpeedClicked, GuardClicked;

        const TextFormatFlags F = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
        enum Part { None, Collapse, Close, Speed, Guard }

        readonly Model m;
        readonly Font small = new Font("Segoe UI", 8.25f);
        readonly Font font = new Font("Segoe UI", 9f);
        readonly Font ipFont = new Font("Segoe UI Semibold", 13f);
        readonly Font rateFont = new Font("Segoe UI Semibold", 11f);
        bool compact, taskbarMode;
        /// <summary>
        /// hot is the part under the pointer, pressed the part the left button went down on.
        /// </summary>
        Part hot, pressed;
        /// <summary>
        /// While dragging, grab is the pointer's offset from the window's corner; dragged records
        /// whether the window actually moved.
        /// </summary>
        bool dragging, dragged;
        Point grab;

        public int S(float v) { return (int)Math.Round(v * K); }

        public Widget(Model model, ContextMenuStrip menu) {
            m = model;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) K = g.DpiX / 96f;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Palette.Bg;
            ContextMenuStrip = menu;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            Compact = false;
        }

        /// <summary>
        /// The short strip: IP with its guard mark and the two buttons. The size changes at once,
        /// because App reads it right after setting this.
        /// </summary>
        public bool Compact {
            set { compact = value; ClientSize = value ? new Size(S(230), S(30)) : new Size(S(300), S(286)); Invalidate(); }
        }

        /// <summary>
        /// In taskbar mode the collapse button hides the widget, so it is drawn as a dash.
        /// </summary>
        public bool TaskbarMode {
            set { taskbarMode = value; Invalidate(); }
        }

        public void CopyIp() {
            string ip = m.Ext.Ip;
            if (ip != null) Clipboard.SetText(ip);
        }

        Rectangle CollapseBox { get { return new Rectangle(ClientSize.Width - S(52), compact ? S(2) : 0, S(26), S(26)); } }
        Rectangle CloseBox { get { return new Rectangle(ClientSize.Width - S(26), compact ? S(2) : 0, S(26), S(26)); } }
        Rectangle SpeedBox { get { return new Rectangle(S(10), S(246), S(130), S(30)); } }
        /// <summary>
        /// The guard mark sits left of the IP and exists only while the guard is not off.
        /// </summary>
        Rectangle GuardBox { get { return m.Guard == 0 ? Rectangle.Empty : compact ? new Rectangle(S(4), S(5), S(20), S(20)) : new Rectangle(S(6), S(30), S(20), S(22)); } }

        Part Hit(Point p) {
            if (CloseBox.Contains(p)) return Part.Close;
            if (CollapseBox.Contains(p)) return Part.Collapse;
            if (GuardBox.Contains(p)) return Part.Guard;
            if (!compact && SpeedBox.Contains(p)) return Part.Speed;
            return Part.None;
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            pressed = Hit(e.Location);
            if (pressed != Part.None) return;
            dragging = true;
            dragged = false;
            grab = e.Location;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (dragging) {
                Point at = new Point(Left + e.X - grab.X, Top + e.Y - grab.Y);
                if (at != Location) { Location = at; dragged = true; }
                return;
            }
            Part h = Hit(e.Location);
            if (h != hot) { hot = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (hot != Part.None) { hot = Part.None; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            if (dragging) {
                dragging = false;
                if (dragged && Moved != null) Moved();
                return;
            }
            Part p = pressed;
            pressed = Part.None;
            // Counts only when released over the same part it was pressed on.
            if (p == Part.None || Hit(e.Location) != p) return;
            Action a = p == Part.Close ? CloseClicked : p == Part.Collapse ? CollapseClicked : p == Part.Speed ? SpeedClicked : GuardClicked;
            if (a != null) a();
        }

        /// <summary>
        /// Red when the address is not a trusted one or the guard has cut the internet; the
        /// placeholder lasts until the first answer.
        /// </summary>
        string IpText(out Color c) {
            c = m.Mismatch || m.Guard == 3 ? Palette.Bad : Palette.Fg;
            if (m.Ext.Ip != null) return m.Ext.Ip;
            if (m.Ext.Failed) { c = Palette.Bad; return "нет связи"; }
            c = Palette.Dim;
            return "IP …";
        }

        static string Rate(double bps, bool bytes) { string[] s = Fmt.Speed(bps, bytes); return s[0] + " " + s[1]; }

        void Draw(Graphics g, string s, Font f, Color c, int x, int y, int w) {
            TextRenderer.DrawText(g, s, f, new Rectangle(x, y, w, f.Height + S(2)), c, F);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            int w = ClientSize.Width, h = ClientSize.Height;
            g.Clear(Palette.Bg);
            using (Pen p = new Pen(Palette.Border))
                g.DrawRectangle(p, 0, 0, w - 1, h - 1);

            Color ipColor;
            string ip = IpText(out ipColor);
            Rectangle gb = GuardBox;
            if (m.Guard != 0) {
                // Guard 1 armed, 2 paused, 3 internet cut: the same colours as the taskbar's dot.
                Color dot = m.Guard == 1 ? Palette.Good : m.Guard == 2 ? Palette.Warn : Palette.Bad;
                float d = S(9);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(dot))
                    g.FillEllipse(b, gb.X + (gb.Width - d) / 2f, gb.Y + (gb.Height - d) / 2f, d, d);
                g.SmoothingMode = SmoothingMode.Default;
            }
            int ipX = m.Guard != 0 ? gb.Right + S(2) : S(compact ? 8 : 10);
            if (compact) {
                Draw(g, ip, rateFont, ipColor, ipX, (h - rateFont.Height) / 2, CollapseBox.Left - ipX);
            } else {
                Draw(g, "Виджет сети", small, Palette.Dim, S(10), S(6), S(180));
                Draw(g, ip, ipFont, ipColor, ipX, S(28), w - ipX - S(10));
                Draw(g, m.Ext.Geo ?? "", font, Palette.Dim, S(10), S(56), w - S(20));
                // A mismatch names the trusted addresses; otherwise the time of the last check.
                if (m.Mismatch) Draw(g, "Должен быть: " + m.Trusted, font, Palette.Bad, S(10), S(74), w - S(20));
                else if (m.Ext.Checked != DateTime.MinValue) Draw(g, "Проверен в " + m.Ext.Checked.ToString("HH:mm:ss"), small, Palette.Dim, S(10), S(75), w - S(20));
                PaintLink(g, w);
                PaintRates(g, w);
                PaintSpeedTest(g, w);
            }
            PaintButton(g, CollapseBox, Part.Collapse, Palette.Hover);
            PaintButton(g, CloseBox, Part.Close, Palette.CloseHover);
        }

        void PaintLink(Graphics g, int w) {
            using (Pen p = new Pen(Palette.Border))
                g.DrawLine(p, S(10), S(96), w - S(10), S(96));
            LinkInfo l = m.Link;
            int right = w - S(10);
            // Vpn null: no VPN adapter; otherwise its label, which may be empty.
            if (l.Vpn != null) {
                string v = l.Vpn.Length > 0 ? "VPN " + l.Vpn : "VPN";
                Size t = TextRenderer.MeasureText(v, small, Size.Empty, F);
                Rectangle r = new Rectangle(right - t.Width - S(10), S(102), t.Width + S(10), S(18));
                using (SolidBrush b = new SolidBrush(Palette.Vpn)) g.FillRectangle(b, r);
                TextRenderer.DrawText(g, v, small, r, Color.White, F | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                right = r.Left - S(6);
            }
            if (l.Adapter == null) {
                Draw(g, "Нет сетевого подключения", font, Palette.Dim, S(10), S(102), right - S(10));
            } else {
                Draw(g, l.Adapter, font, Palette.Fg, S(10), S(102), right - S(10));
                Draw(g, l.LocalIp + (l.LinkSpeed > 0 ? " · " + Fmt.LinkSpeed(l.LinkSpeed) : ""), font, Palette.Dim, S(10), S(120), w - S(20));
            }
            // Ms: -2 not measured yet, -1 no answer; Http says it came from the HTTP probe.
            int ms = m.Ping.Ms;
            string ping = ms == -2 ? "Пинг …" : ms < 0 ? "Пинг: нет ответа" : "Пинг " + ms + " мс" + (m.Ping.Http ? " (HTTP)" : "");
            Draw(g, ping, font, ms == -1 ? Palette.Bad : Palette.Dim, S(10), S(138), w - S(20));
        }

        void PaintRates(Graphics g, int w) {
            int n = Model.N;
            Draw(g, "↓ " + Rate(m.Down[n - 1], m.Bytes), rateFont, Palette.Down, S(10), S(158), S(140));
            Draw(g, "↑ " + Rate(m.Up[n - 1], m.Bytes), rateFont, Palette.Up, S(152), S(158), w - S(162));
            Rectangle gr = new Rectangle(S(10), S(182), w - S(20), S(56));
            using (SolidBrush b = new SolidBrush(Palette.GraphBg)) g.FillRectangle(b, gr);
            // Both lines share one scale, the larger of the two peaks, at least 1 KB/s.
            double max = 1024;
            for (int i = 0; i < n; i++) max = Math.Max(max, Math.Max(m.Down[i], m.Up[i]));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (double[] series in new[] { m.Down, m.Up }) {
                PointF[] pts = new PointF[n];
                for (int i = 0; i < n; i++)
                    pts[i] = new PointF(gr.Left + i * (gr.Width - 1f) / (n - 1), gr.Bottom - 1 - (float)(series[i] / max) * (gr.Height - 2));
                using (Pen p = new Pen(series == m.Down ? Palette.Down : Palette.Up, 1.5f * K)) g.DrawLines(p, pts);
            }
            g.SmoothingMode = SmoothingMode.Default;
        }

        void PaintSpeedTest(Graphics g, int w) {
            SpeedTest t = m.Speed;
            Rectangle b = SpeedBox;
            Color fill = t.Running ? Palette.ButtonDim : hot == Part.Speed ? ControlPaint.Light(Palette.Button) : Palette.Button;
            using (SolidBrush br = new SolidBrush(fill)) g.FillRectangle(br, b);
            TextRenderer.DrawText(g, "Замерить скорость", font, b, Color.White, F | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Two lines beside the button: the phase and its live rate, or the results, or the error.
            string line1, line2 = ""; Color c = Palette.Fg;
            if (t.Running) { line1 = t.Uploading ? "Отдача…" : "Загрузка…"; line2 = (t.Uploading ? "↑ " : "↓ ") + Rate(t.Live, m.Bytes); }
            else if (t.Error != null) { line1 = t.Error; c = Palette.Bad; }
            else if (t.Down >= 0) { line1 = "↓ " + Rate(t.Down, m.Bytes) + " · " + t.When.ToString("HH:mm"); line2 = "↑ " + (t.Up >= 0 ? Rate(t.Up, m.Bytes) : "—"); }
            else return;
            int x = b.Right + S(8), tw = w - x - S(10);
            if (line2.Length == 0) TextRenderer.DrawText(g, line1, small, new Rectangle(x, b.Top, tw, b.Height), c, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter);
            else { Draw(g, line1, small, c, x, b.Top, tw); Draw(g, line2, small, c, x, b.Top + small.Height + S(2), tw); }
        }

        void PaintButton(Graphics g, Rectangle r, Part part, Color hover) {
            if (hot == part) using (SolidBrush b = new SolidBrush(hover)) g.FillRectangle(b, r);
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, a = S(4);
            using (Pen p = new Pen(Palette.Fg, 1.2f * K)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (part == Part.Close) { g.DrawLine(p, cx - a, cy - a, cx + a, cy + a); g.DrawLine(p, cx - a, cy + a, cx + a, cy - a); }
                // Taskbar mode: a dash (hide); otherwise a chevron, up to collapse, down to expand.
                else if (taskbarMode) g.DrawLine(p, cx - a, cy, cx + a, cy);
                else if (compact) g.DrawLines(p, new[] { new PointF(cx - a, cy - a / 2), new PointF(cx, cy + a / 2), new PointF(cx + a, cy - a / 2) });
                else g.DrawLines(p, new[] { new PointF(cx - a, cy + a / 2), new PointF(cx, cy - a / 2), new PointF(cx + a, cy + a / 2) });
                g.SmoothingMode = SmoothingMode.Default;
            }
        }
    }
}
