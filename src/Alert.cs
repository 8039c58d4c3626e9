/*
 * Builds a DPI-scaled borderless warning dialog whose height follows its wrapped body text, and
 * reports how it was closed. Button clicks and the link all go through Choose, which records a
 * code and closes the form. OnFormClosed then passes that code to Choice once, so every way of
 * closing, Escape included, reports a value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NetWidget {

    /// <summary>Borderless topmost dialog with a title, a body text, one or two buttons and an optional link.
    /// The choice is reported through <see cref="Choice"/> when the form closes.</summary>
    internal class Alert : Form {
        /// <summary>
        /// Invoked only from OnFormClosed; when it is null, the choice goes nowhere.
        /// </summary>
        public Action<int> Choice;          // 1 primary, 2 secondary, 3 link
        /// <summary>
        /// Starts at 2, so any close that is not a button or link click, such as Escape, reports
        /// the secondary choice even when no secondary button exists.
        /// </summary>
        int chosen = 2;
        /// <summary>
        /// Screen DPI divided by 96, read once in the constructor; at 120 DPI it is 1.25.
        /// </summary>
        readonly float k;

        /// <summary>
        /// Converts a 96-DPI length to pixels, rounding to the nearest pixel; S(24) is 30 at a
        /// scale of 1.25.
        /// </summary>
        int S(float v) { return (int)Math.Round(v * k); }

        public Alert(string title, string body, string primary, string secondary, string link) {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) k = g.DpiX / 96f;
            Text = title;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = true;
            BackColor = Palette.Bg;
            KeyPreview = true;

            // At scale 1.25 the padding is 30 and the fixed client width is 588, so the body text
            // wraps at 528 pixels.
            int pad = S(24), width = S(470);

            Label head = new Label {
                Text = title,
                Font = new Font("Segoe UI Semibold", 14f),
                ForeColor = Palette.Bad,
                AutoSize = true,
                Location = new Point(pad, S(18))
            };
            Controls.Add(head);

            Label text = new Label {
                Text = body,
                Font = new Font("Segoe UI", 9.75f),
                ForeColor = Palette.Fg,
                AutoSize = false
            };
            // A fixed width with zero height makes the label wrap and report the height it needs,
            // and that height decides where the button row starts.
            text.Size = text.GetPreferredSize(new Size(width - 2 * pad, 0));
            text.Location = new Point(pad, S(58));
            Controls.Add(text);

            int rowY = text.Bottom + S(20);
            int right = width - pad;

            // The primary button is right-aligned against the padding; the secondary one, if
            // given, sits S(10) to its left.
            Button ok = MakeButton(primary, Palette.Button, 1);
            ok.Location = new Point(right - ok.Width, rowY);
            Controls.Add(ok);
            AcceptButton = ok;

            if (secondary != null) {
                Button dismiss = MakeButton(secondary, Palette.ButtonDim, 2);
                dismiss.Location = new Point(ok.Left - S(10) - dismiss.Width, rowY);
                Controls.Add(dismiss);
                CancelButton = dismiss;
            }

            // The client height ends S(20) below the lowest element: the link when present,
            // otherwise the button row.
            int bottom = ok.Bottom;
            if (link != null) {
                LinkLabel linkLabel = new LinkLabel {
                    Text = link,
                    Font = new Font("Segoe UI", 9f),
                    AutoSize = true,
                    LinkColor = Palette.Down,
                    ActiveLinkColor = Color.White,
                    LinkBehavior = LinkBehavior.HoverUnderline,
                    Location = new Point(pad, ok.Bottom + S(16)),
                    BackColor = Palette.Bg
                };
                // A zero height in MaximumSize leaves the height free while capping the width, so
                // a long link text wraps inside the padding.
                linkLabel.MaximumSize = new Size(width - 2 * pad, 0);
                linkLabel.LinkClicked += (o, e) => Choose(3);
                Controls.Add(linkLabel);
                bottom = linkLabel.Bottom;
            }

            ClientSize = new Size(width, bottom + S(20));
            // KeyPreview lets this handler see Escape before the focused button does.
            KeyDown += (o, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        Button MakeButton(string text, Color bg, int choice) {
            Button b = new Button {
                Text = text,
                Font = new Font("Segoe UI Semibold", 9.75f),
                ForeColor = Color.White,
                BackColor = bg,
                FlatStyle = FlatStyle.Flat,
                AutoSize = false,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderSize = 0;
            Size textSize = TextRenderer.MeasureText(text, b.Font);
            b.Size = new Size(Math.Max(S(130), textSize.Width + S(32)), S(34));
            b.Click += (o, e) => Choose(choice);
            return b;
        }

        void Choose(int c) {
            chosen = c;
            Close();
        }

        /// <summary>Warning border in the alarm colour.</summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // A pen 2k wide is centred on its path, so insetting the rectangle by k keeps the
            // whole stroke inside the client area.
            using (Pen p = new Pen(Palette.Bad, 2f * k))
                e.Graphics.DrawRectangle(p, k, k,
                    ClientSize.Width - 2f * k, ClientSize.Height - 2f * k);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            base.OnFormClosed(e);
            if (Choice != null) Choice(chosen);
        }
    }
}
