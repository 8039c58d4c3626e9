/*
 * Drives a real Widget over a bare Model: the Compact size switch, copying the IP, the click
 * callbacks and dragging, all through the widget's own mouse overrides. xUnit builds the class
 * anew for each test, so each test starts with a fresh widget shown at 100,100. TipWindowTests
 * checks that a tip shown for an anchor at the screen's corner stays above the anchor and on
 * screen.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace NetWidget.Tests {
    public class WidgetTests : IDisposable {
        readonly Model m = new Model();
        readonly ContextMenuStrip menu = new ContextMenuStrip();
        readonly Widget w;

        public WidgetTests() {
            w = new Widget(m, menu) { Location = new Point(100, 100) };
            w.Show();
        }

        public void Dispose() { w.Dispose(); menu.Dispose(); }

        /// <summary>The mouse as Windows Forms hands it to the window, at 96-dpi design coordinates.</summary>
        void Mouse(string what, MouseButtons b, float x, float y) {
            // The protected OnMouse handlers are invoked through reflection, which reaches
            // Widget's overrides; S scales the 96-dpi coordinates to the screen's DPI.
            typeof(Control).GetMethod("OnMouse" + what, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(w, new object[] { new MouseEventArgs(b, 1, w.S(x), w.S(y), 0) });
        }

        void Click(float x, float y) { Mouse("Down", MouseButtons.Left, x, y); Mouse("Up", MouseButtons.Left, x, y); }

        [Fact]
        public void CompactChangesTheSizeAtOnce() {
            Size full = w.Size;
            w.Compact = true;
            Assert.True(w.Height < full.Height && w.Width < full.Width);
            w.Compact = false;
            Assert.Equal(full, w.Size);
        }

        [Fact]
        public void CopyIpPutsTheAddressOnTheClipboard() {
            m.Ext.Ip = "198.51.100.7";
            w.CopyIp();
            Assert.Equal("198.51.100.7", Clipboard.GetText());
        }

        [Fact]
        public void ButtonsAndGuardMarkRaiseTheirCallbacks() {
            string seen = "";
            w.SpeedClicked = () => seen += "speed ";
            w.GuardClicked = () => seen += "guard ";
            w.CloseClicked = () => seen += "close ";
            w.CollapseClicked = () => seen += "collapse ";
            // These points are in the 300-wide full layout: 60,260 is in the speed button, 16,40
            // in the guard mark, 287,13 in Close and 261,13 in Collapse.
            Click(60, 260);
            Click(16, 40);          // no guard mark while the guard is off
            m.Guard = 3;
            Click(16, 40);
            Click(287, 13);
            Click(261, 13);
            // Pressed on the speed button, released elsewhere: no click.
            Mouse("Down", MouseButtons.Left, 60, 260);
            // 200,160 is on no part, so Hit differs from the pressed part and no callback fires.
            Mouse("Up", MouseButtons.Left, 200, 160);
            Assert.Equal("speed guard close collapse ", seen);
        }

        [Fact]
        public void DragMovesTheWindowAndReportsIt() {
            int moved = 0;
            w.Moved = () => moved++;
            Point at = w.Location;
            // 150,160 is on no part, so the press starts a drag instead of a click.
            Mouse("Down", MouseButtons.Left, 150, 160);
            Mouse("Move", MouseButtons.Left, 170, 190);
            Mouse("Up", MouseButtons.Left, 170, 190);
            Assert.Equal(new Point(at.X + w.S(20), at.Y + w.S(30)), w.Location);
            Assert.Equal(1, moved);
        }
    }

    public class TipWindowTests {
        [Fact]
        public void ShowAboveStaysAboveTheAnchorAndOnScreen() {
            using (var tip = new TipWindow(1f)) {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // The anchor runs 80 pixels past the working area's right edge, so the tip must be
                // moved left as well as placed above it.
                Rectangle anchor = new Rectangle(wa.Right - 40, wa.Bottom - 30, 120, 30);
                tip.ShowAbove("Внешний IP: 192.0.2.1\n↓ 1 Мбит/с   ↑ 2 Мбит/с", anchor);
                Assert.True(tip.Visible);
                Assert.True(tip.Bottom <= anchor.Top);
                Assert.True(wa.Contains(tip.Bounds));
                // The text has two lines, so the tip must be taller than two font heights.
                Assert.True(tip.Height > tip.Font.Height * 2);
                tip.Hide();
                Assert.False(tip.Visible);
            }
        }
    }
}
