/*
 * Hosts one input control inside a painted rounded frame. The constructor strips a TextBox's or
 * NumericUpDown's own border and restyles it, and size changes re-run the layout. Focus events on
 * the input flip a flag that OnPaint reads to pick the accent border.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BackupBox.Common
{
    // 带边框的输入框容器：输入控件做成无边框嵌入其中，
    // 获得焦点时边框变品牌色。NumericUpDown / TextBox / ComboBox 都能套用。
    public class FieldHost : Panel
    {
        /// <summary>
        /// Set and cleared only by the input's GotFocus and LostFocus handlers; each change
        /// invalidates so the border color is repainted.
        /// </summary>
        private bool _focus;

        public Control Input { get; private set; }

        public FieldHost(Control input, int width = 260)
        {
            Input = input;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            Margin = new Padding(0, 0, 0, 10);
            Height = 28;
            Width = width;

            // Other control types, such as a ComboBox, keep their own border and colors; only the
            // zero margin and the layout below apply to them.
            if (input is TextBox tb)
            {
                tb.BorderStyle = BorderStyle.None;
                tb.BackColor = Theme.Card;
                tb.ForeColor = Theme.Text1;
                tb.Font = Theme.Body();
            }
            if (input is NumericUpDown nud)
            {
                nud.BorderStyle = BorderStyle.None;
                nud.BackColor = Theme.Card;
                nud.ForeColor = Theme.Text1;
                nud.Font = Theme.Body();
            }
            input.Margin = new Padding(0);
            Controls.Add(input);
            input.GotFocus += (s, e) => { _focus = true; Invalidate(); };
            input.LostFocus += (s, e) => { _focus = false; Invalidate(); };
            LayoutInput();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            LayoutInput();
        }

        // 输入控件在容器内垂直居中；NumericUpDown 则按容器高度铺满内边距区域。
        private void LayoutInput()
        {
            if (Input == null) return;
            // With Height 28 and an input 20 high, y = (28 - 20 - 1) / 2 + 1 = 4; the 9-pixel x
            // and Width - 18 leave equal side gutters, and the width is clamped to 0 when the host
            // is narrower than 18.
            Input.SetBounds(9, (Height - Input.Height - 1) / 2 + 1, Math.Max(0, Width - 18), Input.Height);
            // Replaces the centered bounds set just above, stretching the NumericUpDown from y 4
            // to a height of Height - 8.
            if (Input is NumericUpDown)
                Input.SetBounds(9, 4, Math.Max(0, Width - 18), Height - 8);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's color makes the corners outside the rounded path blend with
            // whatever the frame sits on.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Card);
            Theme.Smooth(g);
            using (GraphicsPath p = Theme.RoundRect(new Rectangle(0, 0, Width, Height), 4))
            {
                using (SolidBrush b = new SolidBrush(Enabled ? Theme.Card : Theme.Page))
                    g.FillPath(b, p);
                using (Pen pen = new Pen(_focus ? Theme.Accent : Theme.CardBorder, _focus ? 1.5f : 1f))
                    g.DrawPath(pen, p);
            }
        }
    }
}
