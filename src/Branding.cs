/*
 * Supplies the shells' window icons and header wordmark from resources embedded in this assembly.
 * The ICO is read once into a byte array and the PNG is decoded once into a Bitmap, both under one
 * shared lock, and later calls reuse those caches. AppIcon builds a new Icon from the cached bytes
 * on every call. When the bytes are missing or fail to load, it draws a fallback shape at the
 * requested size instead. Mark hands out a fresh Bitmap each time, so callers own and dispose what
 * they get.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;

namespace BackupBox.Common {
    // Resource-backed icon and wordmark assets for the Client and Server shells.
    public static class Branding {
        private const string IcoResource = "BackupBox.Common.Assets.app.ico";
        private const string MarkResource = "BackupBox.Common.Assets.mark-64.png";

        private static readonly object _lock = new object();
        /// <summary>
        /// Stays null until a read succeeds; a missing resource or a failed read leaves it null, so
        /// the next call tries again.
        /// </summary>
        private static byte[] _icoBytes;
        private static Image _mark;
        /// <summary>
        /// Set before the first load attempt, so a missing or broken PNG is tried only once and
        /// Mark keeps returning null after that.
        /// </summary>
        private static bool _markTried;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        // The authored ICO is a multi-resolution container; Icon(stream,
        // w,h) asks WinForms for the matching real member, so 16/24/32
        // small-icon slots and 32/48/256 large-icon slots are not just one
        // 256 px image shrunk under the taskbar and title bar.
        private static byte[] IcoBytes() {
            // Unlocked fast path once cached; the second check inside the lock stops two threads
            // that both saw null from copying the stream twice.
            if (_icoBytes != null) return _icoBytes;
            lock (_lock) {
                if (_icoBytes != null) return _icoBytes;
                try {
                    using (Stream s = typeof(Branding).Assembly
                               .GetManifestResourceStream(IcoResource)) {
                        if (s == null) return null;
                        using (MemoryStream ms = new MemoryStream()) {
                            s.CopyTo(ms);
                            _icoBytes = ms.ToArray();
                        }
                    }
                } catch { _icoBytes = null; }
                return _icoBytes;
            }
        }

        // Icon at the requested size, read from the embedded ICO through a stream.
        public static Icon AppIcon(int px) {
            byte[] blob = IcoBytes();
            if (blob == null) return FallbackIcon(px);
            try {
                using (MemoryStream ms = new MemoryStream(blob)) {
                    // Each call wraps the shared bytes in its own stream, so the cached array is
                    // only read; any load error drops to the drawn fallback at the same size.
                    return new Icon(ms, px, px);
                }
            } catch { return FallbackIcon(px); }
        }

        public static Bitmap Mark(int px) {
            if (!_markTried) {
                lock (_lock) {
                    if (!_markTried) {
                        _markTried = true;
                        try {
                            using (Stream s = typeof(Branding).Assembly
                                       .GetManifestResourceStream(MarkResource)) {
                                if (s != null) {
                                    using (Image img = Image.FromStream(s)) {
                                        // Copied into a standalone Bitmap so the image no longer
                                        // depends on the resource stream, which closes when its
                                        // using block ends.
                                        _mark = new Bitmap(img);
                                    }
                                }
                            }
                        } catch { _mark = null; }
                    }
                }
            }
            if (_mark == null) return null;
            // At the stored width a plain copy is returned. Any other size is redrawn with bicubic
            // interpolation onto a px by px square, so a non-square source would be stretched.
            if (px == _mark.Width) return new Bitmap(_mark);

            Bitmap b = new Bitmap(px, px);
            using (Graphics g = Graphics.FromImage(b)) {
                Theme.Smooth(g);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_mark, new Rectangle(0, 0, px, px),
                    new Rectangle(0, 0, _mark.Width, _mark.Height),
                    GraphicsUnit.Pixel);
            }
            return b;
        }

        // Rendered fallback, used only when the embedded ICO cannot be loaded,
        // so the shells never fail just because a resource is absent.
        private static Icon FallbackIcon(int px) {
            // Draws a rounded square with corner radius px / 5 (at least 1), then three polygons
            // on shared corner points. Pt scales fractions of px and rounds, so at px = 32 the top
            // point is (16, 8) and c is (16, 16).
            using (Bitmap b = new Bitmap(px, px)) {
                using (Graphics g = Graphics.FromImage(b)) {
                    Theme.Smooth(g);
                    using (SolidBrush sq = new SolidBrush(Theme.Nav))
                        g.FillPath(sq, Theme.RoundRect(new Rectangle(0, 0, px,
                            px), Math.Max(1, px / 5)));
                    Func<double, double, Point> Pt = (u, v) => new Point(
                        (int)Math.Round(px * u), (int)Math.Round(px * v));
                    Point top = Pt(0.50, 0.255);
                    Point l = Pt(0.265, 0.3725);
                    Point r = Pt(0.735, 0.3725);
                    Point c = Pt(0.50, 0.49);
                    Point bl = Pt(0.265, 0.6175);
                    Point bot = Pt(0.50, 0.735);
                    Point br = Pt(0.735, 0.6175);
                    using (SolidBrush bb = new SolidBrush(Theme.Brand))
                        g.FillPolygon(bb, new Point[] { top, r, c, l });   // lid
                    using (SolidBrush w = new SolidBrush(Color.White))
                        g.FillPolygon(w, new Point[] { l, c, bot, bl });   // front (left)
                    using (SolidBrush f = new SolidBrush(Color.FromArgb(176, 199, 224)))
                        g.FillPolygon(f, new Point[] { c, r, br, bot });  // front (right)
                    // The inner diamond is skipped below 24 px. It is the lid shrunk to 3/5 around
                    // (c.X, my); at px = 32, my = (8 + 16) / 2 = 12 and its top point is 12 - 4 *
                    // 3 / 5 = 10.
                    if (px >= 24) {
                        int my = (top.Y + c.Y) / 2;
                        Point[] slot = new Point[] {
                            new Point(c.X, my - (my - top.Y) * 3 / 5),
                            new Point(c.X + (r.X - c.X) * 3 / 5, my),
                            new Point(c.X, my + (c.Y - my) * 3 / 5),
                            new Point(c.X - (c.X - l.X) * 3 / 5, my) };
                        using (SolidBrush ink = new SolidBrush(Color.FromArgb(13, 37, 63)))
                            g.FillPolygon(ink, slot);
                    }
                }
                // Icon.FromHandle does not take ownership of the handle that GetHicon creates. The
                // clone carries its own handle, so the original can be destroyed in finally
                // whether or not cloning succeeds.
                IntPtr h = b.GetHicon();
                try {
                    using (Icon ic = Icon.FromHandle(h))
                        return (Icon)ic.Clone();
                } finally { DestroyIcon(h); }
            }
        }
    }
}
