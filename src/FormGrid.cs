/*
 * Two TableLayoutPanel builders append rows through a private counter. FormGrid pairs a label
 * column with a control column. Stack piles blocks in one column, where fixed blocks take their
 * content height and growing blocks share the rest. Rows are only appended, so controls appear in
 * the order their Add calls are made.
 */
using System.Windows.Forms;

namespace BackupBox.Common
{
    // 两列表单：左列文字标签 / 右列控件（可用 FieldHost 包一层获得新边框）。
    public class FormGrid : TableLayoutPanel
    {
        private int _row;

        public FormGrid(int labelWidth = 176)
        {
            // Labels get a fixed-width first column, and the second column takes all the remaining
            // width.
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Margin = new Padding(0);
            BackColor = Theme.Card;
            CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
        }

        public Control Add(string label, Control input)
        {
            Label l = new Label
            {
                Text = label, AutoSize = true, Font = Theme.Body(), ForeColor = Theme.Text2,
                BackColor = Theme.Card, Margin = new Padding(0, 7, 12, 0)
            };
            Control c = Wrap(input);
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(l, 0, _row);
            Controls.Add(c, 1, _row);
            _row++;
            // Returns the control that was passed in, not the label, so callers can keep working
            // with the input itself.
            return input;
        }

        public Control AddSpan(Control c)
        {
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(c, 0, _row);
            SetColumnSpan(c, 2);
            _row++;
            return c;
        }

        /// <summary>
        /// Leaves the label column empty in this row, so the control lines up under the inputs.
        /// </summary>
        public Control AddRight(Control c)
        {
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(c, 1, _row);
            _row++;
            return c;
        }

        private static Control Wrap(Control input)
        {
            // Both branches anchor top-left only, so the control keeps its own width instead of
            // stretching across the percent column.
            if (input is FieldHost f)
            {
                f.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                return f;
            }
            input.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            return input;
        }
    }

    // 纵向堆叠的顶层容器：固定块按内容取高，弹性块吸收剩余高度。
    public class Stack : TableLayoutPanel
    {
        private int _row;

        public Stack()
        {
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AutoScroll = false;           // 顶层不滚动：内容超出由窗口大小决定
            BackColor = Theme.Page;
            Margin = new Padding(0);
            Padding = new Padding(0);
            CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
        }

        public Control Add(Control c, bool grow = false)
        {
            // 固定块按内容量保留自身高度；弹性块（log/tree/grid）吸收剩余高度。
            RowStyles.Add(new RowStyle(grow ? SizeType.Percent : SizeType.AutoSize, grow ? 100 : 0));
            // Auto-sized blocks keep their natural width, and the rest stretch across the column;
            // growing blocks also stretch to the bottom of their row.
            c.Anchor = c.AutoSize ? AnchorStyles.Top | AnchorStyles.Left
                                  : AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            if (grow) c.Anchor |= AnchorStyles.Bottom;
            Controls.Add(c, 0, _row);
            _row++;
            return c;
        }

        public void Reset()
        {
            // Suspending layout avoids a relayout on each removal, and resetting the counter makes
            // the next Add start again at row 0.
            SuspendLayout();
            Controls.Clear();
            RowStyles.Clear();
            _row = 0;
            ResumeLayout(true);
        }
    }
}
