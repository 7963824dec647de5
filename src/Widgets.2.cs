using System;
using System.Drawing;
using System.Windows.Forms;

namespace BackupBox.Common
{
    // 简单界面控件：统一配色与字体的工厂方法。
    public static class Widgets
    {
        // 正文文本标签
        public static Label Text(string s) => new Label
        {
            Text = s, AutoSize = true, Font = Theme.Body(),
            ForeColor = Theme.Text1, BackColor = Theme.Card
        };

        // 辅助说明标签：较小字号
        public static Label Hint(string s) => new Label
        {
            Text = s, AutoSize = true, Font = Theme.Hint(),
            ForeColor = Theme.Text3, BackColor = Theme.Card,
            MaximumSize = new Size(620, 0)
        };

        // 小节标题（组内粗标签）
        public static Label Caption(string s) => new Label
        {
            Text = s, AutoSize = true, Font = Theme.BodyBold(), ForeColor = Theme.Text2,
            BackColor = Theme.Card, Margin = new Padding(0, 0, 0, 6)
        };

        // 自绘按钮，宽度按文字自适应。
        public static FlatButton Button(string text, EventHandler onClick, bool primary = false)
        {
            FlatButton b = new FlatButton(primary) { Text = text };
            // AutoSize off so the width computed by Fit is kept.
            b.AutoSize = false;
            // A null handler is allowed; CopyRow attaches its own afterwards.
            if (onClick != null) b.Click += onClick;
            return b.Fit();
        }

        public static FlowLayoutPanel ButtonRow(params Control[] buttons)
        {
            FlowLayoutPanel p = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Theme.Card, Margin = new Padding(0, 4, 0, 0), Padding = new Padding(0)
            };
            // Controls appear in argument order and wrap to a new line when the row is too narrow.
            foreach (Control b in buttons) p.Controls.Add(b);
            return p;
        }

        // 统一指标行：仪表盘这类"数字类块"全用它，视觉一致、布局干净。
        public static FlowLayoutPanel MetricRow(params MetricTile[] tiles)
        {
            FlowLayoutPanel r = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Theme.Card, Margin = new Padding(0, 2, 0, 6), Padding = new Padding(0)
            };
            foreach (MetricTile t in tiles)
            {
                // Overwrites any margin a tile had, giving a uniform 34 px gap between tiles.
                t.Margin = new Padding(0, 0, 34, 6);
                r.Controls.Add(t);
            }
            return r;
        }

        public static FieldHost Field(Control input, int width) => new FieldHost(input, width);

        public static Panel CopyRow(string text, int boxWidth = 400, bool mono = false)
        {
            TextBox t = new TextBox { Text = text, ReadOnly = true };
            FieldHost f = new FieldHost(t, boxWidth);
            // Must come after the FieldHost constructor, which resets a TextBox font to the body
            // font.
            if (mono) t.Font = Theme.Mono(9.5f, FontStyle.Regular);
            t.AccessibleName = text;
            f.Margin = new Padding(0, 0, 8, 0);
            FlatButton btn = Button("复制", null);
            // Handler is attached here because it needs the button reference to change its
            // caption.
            btn.Click += delegate
            {
                try
                {
                    Clipboard.SetText(text);
                    btn.Text = "已复制";
                    // One-shot timer: restores the caption after 1.4 s and disposes itself on its
                    // first tick.
                    Timer back = new Timer { Interval = 1400 };
                    back.Tick += delegate { btn.Text = "复制"; back.Dispose(); };
                    back.Start();
                }
                catch
                {
                    // Clipboard access can throw when another process holds the clipboard; the
                    // text is then shown for manual copying.
                    MessageBox.Show("剪贴板暂时不可用，请手动选中复制：\n" + text,
                                    "BackupBox", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            // 行容器横向收缩到内容宽度，文本框和按钮不换行。
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Theme.Card, Margin = new Padding(0, 0, 0, 8), Padding = new Padding(0),
                Controls = { f, btn }
            };
        }

        // 统一表格样式：表头淡灰+粗字，无竖向网格，斑马纹+hover，选中整行。
        public static void StyleGrid(DataGridView g)
        {
            g.BackgroundColor = Theme.Card;
            g.BorderStyle = BorderStyle.None;
            g.GridColor = Theme.GridLine;
            g.Font = Theme.Body();
            g.ForeColor = Theme.Text1;
            g.RowHeadersVisible = false;
            g.AllowUserToAddRows = false;
            g.AllowUserToResizeRows = false;
            g.AllowUserToResizeColumns = true;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.ReadOnly = true;
            // Header colours below take effect only with visual styles off for headers.
            g.EnableHeadersVisualStyles = false;
            // Resizing is disabled so the fixed header height of 38 holds.
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersHeight = 38;
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;

            DataGridViewCellStyle h = g.ColumnHeadersDefaultCellStyle;
            h.BackColor = Theme.GridHeader;
            h.ForeColor = Theme.Text2;
            h.Font = Theme.BodyBold();
            // Selection colours equal the normal ones so headers never look highlighted.
            h.SelectionBackColor = Theme.GridHeader;
            h.SelectionForeColor = Theme.Text2;
            h.Padding = new Padding(8, 0, 8, 0);
            h.WrapMode = DataGridViewTriState.False;

            DataGridViewCellStyle d = g.DefaultCellStyle;
            d.BackColor = Theme.Card;
            d.ForeColor = Theme.Text1;
            d.SelectionBackColor = Theme.GridSel;
            d.SelectionForeColor = Theme.GridSelText;
            d.Padding = new Padding(8, 0, 4, 0);

            g.AlternatingRowsDefaultCellStyle.BackColor = Theme.GridAlt;
            g.AlternatingRowsDefaultCellStyle.SelectionBackColor = Theme.GridSel;
            g.RowTemplate.Height = 34;

            // Hover sets a per-row style, which overrides the alternating colour until the pointer
            // leaves.
            g.CellMouseEnter += delegate(object s, DataGridViewCellEventArgs e)
            {
                // Header cells report RowIndex -1.
                if (e.RowIndex < 0) return;
                g.Rows[e.RowIndex].DefaultCellStyle.BackColor = Theme.AccentSoft;
            };
            g.CellMouseLeave += delegate(object s, DataGridViewCellEventArgs e)
            {
                // The row may already be gone, for example trimmed by SyncRows, before the leave
                // event fires.
                if (e.RowIndex < 0 || e.RowIndex >= g.Rows.Count) return;
                DataGridViewRow r = g.Rows[e.RowIndex];
                // Odd-indexed rows are the alternating rows, so parity restores the zebra colour.
                r.DefaultCellStyle.BackColor = (r.Index % 2 == 1) ? Theme.GridAlt : Theme.Card;
            };
        }

        // 原地同步表格行：只更新值有变化的单元格，多余行从末尾删除。
        // 刷新不清零已排序的列头 Glyph、不丢用户选择。
        public static void SyncRows(DataGridView g, System.Collections.Generic.IList<object[]> rows,
                                    System.Collections.Generic.IList<object> tags = null)
        {
            // A null grid or row list is a no-op.
            if (g == null || rows == null) return;
            while (g.Rows.Count > rows.Count)
                g.Rows.RemoveAt(g.Rows.Count - 1);
            for (int i = 0; i < rows.Count; i++)
            {
                // Existing rows are reused in place; missing rows are appended.
                DataGridViewRow row = i < g.Rows.Count ? g.Rows[i] : g.Rows[g.Rows.Add()];
                object[] v = rows[i];
                // A null entry leaves that row's cells unchanged.
                if (v != null)
                {
                    // Cells beyond the shorter of values and columns are left as they are.
                    for (int c = 0; c < v.Length && c < row.Cells.Count; c++)
                    {
                        // Compared as invariant-culture text, so 3 and "3" count as equal and the
                        // cell is not rewritten.
                        if (!string.Equals(CellText(row.Cells[c].Value), CellText(v[c]), StringComparison.Ordinal))
                            row.Cells[c].Value = v[c];
                    }
                    // The tag is stored on the first cell; rows beyond the end of tags keep their
                    // old tag.
                    if (tags != null && i < tags.Count) row.Cells[0].Tag = tags[i];
                }
            }
        }
        private static string CellText(object v)
        {
            if (v == null) return "";
            // Falls back to ToString if conversion throws.
            try { return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return v.ToString(); }
        }

        // 列：width 为固定宽度；fit=true 按显示内容定宽，width 为最小宽；
        // minWidth>0 为留白列，按 width 比例填充剩余宽度。
        public static DataGridViewColumn Col(string name, string header, int width, int minWidth = 0, bool fit = false)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = header, Width = width, ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // minWidth takes precedence over fit. Fill columns share leftover width by weight:
            // widths 200 and 100 split it 2:1.
            if (minWidth > 0)
            {
                c.MinimumWidth = minWidth;
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                c.FillWeight = width;
            }
            else if (fit)
            {
                // With fit, width only serves as the lower bound.
                c.MinimumWidth = width;
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
            }
            return c;
        }

        // 内容列：按显示内容定宽
        public static DataGridViewColumn ColFit(string name, string header, int min)
            => Col(name, header, min, 0, true);

        public static DataGridView Grid()
        {
            DataGridView g = new DataGridView();
            g.Dock = DockStyle.Fill;
            StyleGrid(g);
            return g;
        }

        public static void StyleTree(TreeView t)
        {
            t.BorderStyle = BorderStyle.None;
            t.BackColor = Theme.Card;
            t.ForeColor = Theme.Text1;
            t.Font = Theme.Body();
            t.ShowLines = true;
            t.LineColor = Theme.CardBorder;
            // Keeps the selected node highlighted when the tree loses focus.
            t.HideSelection = false;
            t.FullRowSelect = true;
            t.ItemHeight = 24;
            t.Indent = 20;
        }

        public static void StyleCombo(ComboBox c)
        {
            c.FlatStyle = FlatStyle.Flat;
            // DropDownList allows picking from the list only, with no free text.
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.Font = Theme.Body();
            c.BackColor = Theme.Card;
            c.ForeColor = Theme.Text1;
        }

        public static TextBox LogBox()
        {
            return new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
                BackColor = Theme.LogBg, ForeColor = Theme.LogFg, Font = Theme.Mono(9.5f, FontStyle.Regular)
            };
        }

        public static void ThemeForm(Form f)
        {
            f.BackColor = Theme.Page;
            f.Font = Theme.Body();
            f.Icon = Branding.AppIcon(32);
        }

        // 统一输入框视觉
        public static void StyleInputs(params Control[] cs)
        {
            foreach (Control c in cs)
            {
                if (c is TextBox tb)
                {
                    tb.Font = Theme.Body();
                    tb.BackColor = Theme.Card;
                    tb.ForeColor = Theme.Text1;
                    // Gives a plain single-line border; applied to an input inside a FieldHost it
                    // would bring back a second border.
                    tb.BorderStyle = BorderStyle.FixedSingle;
                }
                // FlatButton 自绘自有边框，不改动
                if (c is Button b && !(b is FlatButton))
                {
                    b.FlatStyle = FlatStyle.Flat;
                    b.Font = Theme.Body();
                }
                if (c is NumericUpDown n)
                {
                    n.Font = Theme.Body();
                    n.BackColor = Theme.Card;
                    n.BorderStyle = BorderStyle.FixedSingle;
                }
                if (c is CheckBox cb)
                {
                    cb.Font = Theme.Body();
                    cb.ForeColor = Theme.Text1;
                }
                // Only labels still using the default text colour are recoloured; explicit colours
                // are kept.
                if (c is Label l && l.ForeColor == SystemColors.ControlText)
                    l.ForeColor = Theme.Text1;
            }
        }

        // 状态说明横条：色块底 + 略深的主调前景
        public static Panel Note(string text, Color kind, Color soft, out Label label)
        {
            Panel p = new Panel
            {
                BackColor = soft, AutoSize = true, Margin = new Padding(0, 0, 0, 10),
                Padding = new Padding(14, 10, 14, 10)
            };
            // Passed out so the caller can update the text later.
            label = new Label
            {
                Text = text, AutoSize = true, Font = Theme.Body(),
                ForeColor = Color.FromArgb(Math.Max(0, kind.R - 10), Math.Max(0, kind.G - 10), Math.Max(0, kind.B - 10)),
                BackColor = soft, MaximumSize = new Size(660, 0)
            };
            p.Controls.Add(label);
            return p;
        }
    }
}
