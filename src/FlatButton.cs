/*
 * Paints a rounded button in either a solid primary or an outlined secondary style. The mouse,
 * focus, enabled and text overrides record hover and press state and invalidate. OnPaint then asks
 * Fill and Fore for the colors of that state. Fit sizes the width from the current text, so it
 * should be called after Text is set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BackupBox.Common
{
    // 自绘按钮：primary 实心品牌色 / secondary 描边。hover / press / focus
    // 各有配色，焦点框为圆角描边。
    public class FlatButton : Button
    {
        private readonly bool _primary;
        /// <summary>
        /// Hover is set on enter and cleared on leave; the pressed flag is set only by the left
        /// button and is cleared on release or leave.
        /// </summary>
        private bool _hover, _down;

        public FlatButton(bool primary)
        {
            _primary = primary;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            Font = primary ? Theme.BodyBold() : Theme.Body();
            Size = new Size(96, 32);
            Margin = new Padding(0, 0, 8, 0);
            Padding = new Padding(14, 0, 14, 0);
            UseMnemonic = false;
            Cursor = Cursors.Hand;
            Text = "";
        }

        // 按文字宽度自适应，保证中文按钮不会被吃掉
        public FlatButton Fit(int min = 84, int gap = 14)
        {
            // Measures single-line text with no padding. For example, text 40 wide plus Padding 28
            // plus gap 14 gives 82, which is raised to the minimum of 84. The button is returned
            // for chaining.
            Size t = TextRenderer.MeasureText(Text, Font, Size.Empty,
                                              TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            Width = Math.Max(min, t.Width + Padding.Horizontal + gap);
            return this;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Clearing the press here keeps the pressed color from sticking when the button is
        /// released outside.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) _down = true;
            Invalidate();
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        private Color Fill()
        {
            // Checks run in priority order: disabled, pressed, hover, then normal, so a pressed
            // button under the cursor shows the pressed color.
            if (!Enabled) return _primary ? Theme.Disabled : Theme.Line;
            if (_down) return _primary ? Theme.AccentPressed : Theme.AccentSoft;
            if (_hover) return _primary ? Theme.AccentHover : Theme.Page;
            return _primary ? Theme.Accent : Theme.Card;
        }

        private Color Fore()
        {
            if (!Enabled) return _primary ? Color.White : Theme.Disabled;
            return _primary ? Color.White : Theme.Text1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Card);
            if (Width < 2 || Height < 2) return;     // 被压成一条线时不画
            Theme.Smooth(g);
            Rectangle r = new Rectangle(0, 0, Width, Height);
            using (GraphicsPath p = Theme.RoundRect(r, 4))
            {
                using (SolidBrush b = new SolidBrush(Fill()))
                    g.FillPath(b, p);
                // A primary button's border uses its own fill color, so the outline merges into
                // the fill; secondary buttons get a visible border.
                using (Pen pen = new Pen(_primary ? Fill() : (Enabled ? Theme.CardBorder : Theme.Line)))
                    g.DrawPath(pen, p);
            }
            // Text is centered in the area left after the horizontal padding, with the width
            // clamped at 0.
            Rectangle tr = new Rectangle(Padding.Left, 0,
                                         Math.Max(0, Width - Padding.Horizontal), Height);
            TextRenderer.DrawText(g, Text, Font, tr, Fore(),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // The focus ring is drawn 2 pixels inside the edge, and only when Windows reports that
            // focus cues should show.
            if (Focused && ShowFocusCues)
            {
                Rectangle fr = r; fr.Inflate(-2, -2);
                using (GraphicsPath p = Theme.RoundRect(fr, 4))
                using (Pen pen = new Pen(Theme.Brand, 1.5f))
                    g.DrawPath(pen, p);
            }
        }
    }
}
