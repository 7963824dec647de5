/*
 * A 64 px top band that paints the wordmark, the product name and a fixed subtitle on the left,
 * and shows a right-aligned status made of a coloured dot and two labels. SetStatus updates the
 * three status controls and re-runs the layout. OnSizeChanged repeats that layout so the status
 * stays pinned to the right edge.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BackupBox.Common {
    public class HeaderBand : Panel {
        private readonly Label _state;
        private readonly Label _sub;
        private readonly Dot _dot;
        private readonly string _subtitle;
        /// <summary>
        /// Owned by this control: Branding.Mark returns a new bitmap, which Dispose releases.
        /// </summary>
        private Bitmap _mark;
        private const int MarkPx = 34;

        public HeaderBand(string subtitle) {
            _subtitle = subtitle ?? "";
            _mark = Branding.Mark(MarkPx);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Top;
            Height = 64;
            BackColor = Theme.Nav;
            Font = Theme.Body();
            _dot = new Dot { Location = new Point(0, 24), Color = Theme.Ok };
            _state = new Label { AutoSize = true, Font = Theme.BodyBold(),
                ForeColor = Theme.NavTextActive, BackColor = Theme.Nav, Text = "" };
            _sub = new Label { AutoSize = true, Font = Theme.Hint(),
                ForeColor = Theme.NavText, BackColor = Theme.Nav, Text = "" };
            Controls.Add(_dot);
            Controls.Add(_state);
            Controls.Add(_sub);
        }

        public void SetStatus(string state, string sub, Color kind) {
            _dot.Color = kind;
            _state.Text = state ?? "";
            _sub.Text = sub ?? "";
            LayoutStatus();
            Invalidate();
        }

        private void LayoutStatus() {
            // Dock and Height are set in the constructor before the labels exist, so size changes
            // can arrive while these fields are still null.
            if (_state == null || _sub == null || _dot == null || Width <= 0) return;
            Size s = Theme.Measure(_sub.Text, Theme.Hint());
            // Both labels end 22 px from the right edge. The state sits at y 14 and the subtitle
            // at y 36, and the dot goes 16 px left of the state's measured left edge.
            int right = Width - 22;
            _sub.Location = new Point(right - s.Width, 36);
            s = Theme.Measure(_state.Text, Theme.BodyBold());
            _state.Location = new Point(right - s.Width, 14);
            _dot.Location = new Point(_state.Left - 16, 19);
        }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            LayoutStatus();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Nav);
            Theme.Smooth(g);
            // The mark is drawn at x 22 and centred vertically: (64 - 34) / 2 = 15. The text
            // starts at x 66, just past it.
            if (_mark != null)
                g.DrawImage(_mark, new Rectangle(22,
                    (Height - MarkPx) / 2, MarkPx, MarkPx),
                    new Rectangle(0, 0, _mark.Width, _mark.Height), GraphicsUnit.Pixel);
            // Subtracting 400 from the width reserves the right side for the status. At 1000 px
            // the title box is 600 px wide, and narrower bands clamp it to 0.
            Rectangle tr = new Rectangle(66, 12,
                Math.Max(0, Width - 400), 22);
            TextRenderer.DrawText(g, "BackupBox", Theme.Ui(12.5f, FontStyle.Bold), tr, Color.White,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            Rectangle sr = new Rectangle(66, 36,
                Math.Max(0, Width - 400), 16);
            TextRenderer.DrawText(g, _subtitle, Theme.Hint(), sr, Theme.NavText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // Full-width divider along the header's lower edge.
            using (Pen p = new Pen(Theme.NavDivider))
                g.DrawLine(p, 0, Height - 1, Width, Height - 1);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && _mark != null) { _mark.Dispose(); _mark = null; }
            base.Dispose(disposing);
        }
    }
}
