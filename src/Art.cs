/*
 * Renders the arrow-tile artwork at any pixel size and packs it into Windows icon data in memory.
 * Draw paints one bitmap. Dib turns bitmaps smaller than 256 into the bottom-up pixel format that
 * icons use. Ico writes the directory header and then the images in order. MakeIcon wraps a single
 * size in an Icon, while WriteIco saves eight sizes, from 256 down to 16, to disk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace NetWidget {

    /// <summary>The application icon as a rounded tile with download/upload arrows, drawn in code;
    /// the alert variant uses a red tile with white arrows.</summary>
    internal static class Art {
        static Bitmap Draw(int s, bool alert) {
            Bitmap bmp = new Bitmap(s, s, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                // The corner radius is a fifth of the side; the right and bottom arcs are pulled
                // in half a pixel so the anti-aliased edge stays inside the bitmap.
                float r = s * 0.2f, d = r * 2;
                using (GraphicsPath p = new GraphicsPath()) {
                    p.AddArc(0, 0, d, d, 180, 90);
                    p.AddArc(s - d - 0.5f, 0, d, d, 270, 90);
                    p.AddArc(s - d - 0.5f, s - d - 0.5f, d, d, 0, 90);
                    p.AddArc(0, s - d - 0.5f, d, d, 90, 90);
                    p.CloseFigure();
                    using (SolidBrush fill = new SolidBrush(alert ? Color.FromArgb(0xC6, 0x28, 0x28)
                                                                  : Palette.Bg))
                        g.FillPath(fill, p);
                }
                // The stroke is 11 percent of the side but never below 1.6; at 32 pixels it is
                // 3.52, at 14 pixels the floor applies.
                float pen = Math.Max(1.6f, s * 0.11f);
                // The left arrow runs down from 20 to 80 percent of the height and the right one
                // runs up from 80 to 20 percent, each with a head 17 percent of the side; at 32
                // pixels they sit at x 10.56 and 21.44.
                Arrow(g, alert ? Color.White : Palette.Down, pen,
                      s * 0.33f, s * 0.2f, s * 0.8f, s * 0.17f, true);
                Arrow(g, alert ? Color.White : Palette.Up, pen,
                      s * 0.67f, s * 0.8f, s * 0.2f, s * 0.17f, false);
            }
            return bmp;
        }

        static void Arrow(Graphics g, Color c, float w, float x, float from, float to, float head, bool down) {
            using (Pen p = new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
                g.DrawLine(p, x, from, x, to);
                // For a downward arrow the wing ends sit head above the tip, for an upward one
                // below it, so the V always points along the shaft.
                float b = down ? to - head : to + head;
                g.DrawLines(p, new PointF[] { new PointF(x - head, b), new PointF(x, to), new PointF(x + head, b) });
            }
        }

        static byte[] Dib(Bitmap bmp) {
            int s = bmp.Width;
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms)) {
                // A 40-byte BITMAPINFOHEADER. The height is twice the width because icon images
                // count the colour rows and the mask rows together. It uses 32 bits per pixel,
                // followed by six zero fields.
                w.Write(40); w.Write(s); w.Write(s * 2); w.Write((short)1); w.Write((short)32);
                for (int i = 0; i < 6; i++) w.Write(0);
                BitmapData d = bmp.LockBits(new Rectangle(0, 0, s, s), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] row = new byte[s * 4];
                // Rows are written from the bottom up, as DIB data expects, each copied from the
                // locked scan line at y times the stride.
                for (int y = s - 1; y >= 0; y--) {
                    Marshal.Copy((IntPtr)(d.Scan0.ToInt64() + (long)y * d.Stride), row, 0, row.Length);
                    w.Write(row);
                }
                bmp.UnlockBits(d);
                // The trailing AND mask is all zeros, one bit per pixel padded to four bytes per
                // row, so transparency comes only from the alpha channel; at 16 pixels it is 4
                // bytes times 16 rows, 64 bytes.
                w.Write(new byte[((s + 31) / 32) * 4 * s]);
                w.Flush();
                return ms.ToArray();
            }
        }

        static byte[] Ico(int[] sizes, bool alert) {
            List<byte[]> images = new List<byte[]>();
            foreach (int s in sizes) {
                using (Bitmap b = Draw(s, alert)) {
                    // Sizes of 256 and above are stored as PNG, the others as DIB data.
                    if (s >= 256) {
                        using (MemoryStream m = new MemoryStream()) {
                            b.Save(m, ImageFormat.Png);
                            images.Add(m.ToArray());
                        }
                    } else images.Add(Dib(b));
                }
            }
            using (MemoryStream ms = new MemoryStream()) {
                using (BinaryWriter w = new BinaryWriter(ms)) {
                    // Icon directory header: reserved zero, type 1, then the image count.
                    w.Write((short)0); w.Write((short)1); w.Write((short)sizes.Length);
                    // Image data starts after the 6-byte header and one 16-byte entry per image;
                    // for the eight sizes of WriteIco the first offset is 134.
                    int offset = 6 + 16 * sizes.Length;
                    for (int i = 0; i < sizes.Length; i++) {
                        // Width and height are single bytes in an entry, where 0 stands for 256.
                        byte e = (byte)(sizes[i] >= 256 ? 0 : sizes[i]);
                        w.Write(e); w.Write(e); w.Write((byte)0); w.Write((byte)0);
                        w.Write((short)1); w.Write((short)32);
                        w.Write(images[i].Length); w.Write(offset);
                        offset += images[i].Length;
                    }
                    foreach (byte[] im in images) w.Write(im);
                    w.Flush();
                    return ms.ToArray();
                }
            }
        }

        public static Icon MakeIcon(int size, bool alert) {
            // The stream holds exactly one image of the requested size, which the Icon constructor
            // selects.
            using (MemoryStream ms = new MemoryStream(Ico(new int[] { size }, alert)))
                return new Icon(ms, size, size);
        }

        /// <summary>Writes a multi-size icon file to the given path.</summary>
        public static void WriteIco(string path) {
            File.WriteAllBytes(path, Ico(new int[] { 256, 64, 48, 40, 32, 24, 20, 16 }, false));
        }
    }
}
