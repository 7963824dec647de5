/*
 * WinForms tests for the library's layout and widgets: the page host and its navigation, the
 * header status block, cards, metric tiles, badges and notes, rounded painting, the form grid and
 * field hosts, stacks, input styling, the copy row and data-grid helpers. They build controls
 * directly and check bounds, parents, colors and sizes. Several use Assert.Same on Theme fonts, so
 * each Theme font method is expected to return one shared instance. Where an event depends on
 * window messages, the test forces a handle first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// WinForms under Mono keeps per-thread state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupBox.Common.Tests {
    public class PageHostTests {
        [Fact]
        public void PagesListInOrderAndNavigationSwitchesThem() {
            var host = new PageHost();
            var moves = new List<string>();
            // Recording Navigate shows which calls count as a page change.
            host.Navigate += moves.Add;
            Panel plain = host.Page("home", "概览");
            Stack stack = host.AddStack("jobs", "任务");
            Card card = host.AddFillCard("log", "日志");
            // Page, AddStack and AddFillCard each register a page, and PageKeys keeps the order
            // they were added.
            Assert.Equal(new[] { "home", "jobs", "log" }, host.PageKeys);

            // Four navigation calls yield only two events, jobs then log: one of the two calls for
            // log raises nothing, and the unknown key neither raises nor changes Current.
            host.ShowPage("jobs");
            ((IPageFlow)host).NavigateTo("log");
            host.ShowPage("log");
            host.ShowPage("nowhere");
            Assert.Equal(new[] { "jobs", "log" }, moves);
            Assert.Equal("log", host.Current);
            // Only the shown page is parented, inside its own tab.
            Assert.IsType<TabPage>(card.Parent.Parent.Parent);
            // For the hidden pages both parent chains run out in null before reaching any tab.
            Assert.Null(stack.Parent.Parent.Parent);
            Assert.Null(plain.Parent.Parent);
        }

        [Fact]
        public void StacksOnOnePageShowInTheOrderAdded() {
            // The size gives the layout room so the two stacks get distinct positions.
            var host = new PageHost { Size = new Size(900, 600) };
            Stack first = host.AddStack("jobs", "任务");
            // The same key again adds a second stack to the existing page rather than a new page.
            Stack second = host.AddStack("jobs", "任务");
            first.Add(new Panel { Height = 40 });
            second.Add(new Panel { Height = 40 });
            host.ShowPage("jobs");
            // Both stacks share this parent; laying it out sets their positions before Top is
            // compared.
            first.Parent.PerformLayout();
            Assert.True(first.Top < second.Top);
        }

        [Fact]
        public void RelabelKeepsOrderAndTabSelectionNavigates() {
            var host = new PageHost();
            host.Page("a", "A");
            host.Page("b", "B");
            // AddPage on an existing key relabels its tab in place: no new page and no change of
            // order.
            host.AddPage("a", "A2");
            Assert.Equal(new[] { "a", "b" }, host.PageKeys);
            var tabs = host.Controls.OfType<TabControl>().Single();
            Assert.Equal("A2", tabs.TabPages[0].Text);

            // The handle must exist for the TabControl to raise its selection events.
            IntPtr handle = host.Handle;
            var moves = new List<string>();
            host.Navigate += moves.Add;
            host.ShowPage("a");
            tabs.SelectedIndex = 1;   // as the keyboard does
            // Selecting a tab directly counts as navigation and updates Current, just as ShowPage
            // does.
            Assert.Equal(new[] { "a", "b" }, moves);
            Assert.Equal("b", host.Current);
        }

        [Fact]
        public void FillCardReplacesThePageTitle() {
            var host = new PageHost();
            Card card = host.AddFillCard("log", "日志");
            Control pane = card.Parent.Parent;
            // The page pane's own title is emptied, so the title shows once, on the card, in the
            // page-title font.
            Assert.Equal("", pane.Controls.OfType<Label>().Single().Text);
            Assert.Equal("日志", card.Title);
            Assert.Same(Theme.PageTitle(), card.Controls.OfType<Label>().First(l => l.Text == "日志").Font);
        }
    }

    public class HeaderBandTests {
        [Fact]
        public void SetStatusRightAlignsTheStatusBlock() {
            var band = new HeaderBand("客户端") { Width = 900 };
            band.SetStatus("备份中", "3 个任务", Theme.Warn);
            var dot = band.Controls.OfType<Dot>().Single();
            var state = band.Controls.OfType<Label>().Single(l => l.Text == "备份中");
            var sub = band.Controls.OfType<Label>().Single(l => l.Text == "3 个任务");
            Assert.Equal(Theme.Warn, dot.Color);
            // The state label ends 22 px inside the band's right edge: text 48 px wide would start
            // at 900 - 22 - 48 = 830.
            Assert.Equal(900 - 22 - Theme.Measure("备份中", Theme.BodyBold()).Width, state.Left);
            // The sub line is right-aligned to the same edge but measured in the hint font.
            Assert.Equal(900 - 22 - Theme.Measure("3 个任务", Theme.Hint()).Width, sub.Left);
            // The dot sits 16 px left of the state label, at 814 in that example.
            Assert.Equal(state.Left - 16, dot.Left);

            // Null text clears the label, and the block is realigned for the empty width.
            band.SetStatus(null, null, Theme.Ok);
            Assert.Equal("", state.Text);
            Assert.Equal(900 - 22 - Theme.Measure("", Theme.BodyBold()).Width, state.Left);
        }
    }

    public class CardTests {
        [Fact]
        public void CardTilesBadgesAndNotesShowTheirValues() {
            var card = new Card("存储") { Size = new Size(400, 200) };
            // A 400 × 200 card leaves 20 px at each side and the bottom and 48 px on top: 400 - 40
            // = 360 wide, 200 - 48 - 20 = 132 high.
            Assert.Equal(new Rectangle(20, 48, 360, 132), card.Body.Bounds);
            card.Subtitle = "共 3 台";
            Label sub = card.Controls.OfType<Label>().Single(l => l.Text == "共 3 台");
            // The subtitle is right-aligned to the body's right edge, 400 - 20 = 380.
            Assert.Equal(380, sub.Right);

            var used = new MetricTile { Caption = "已用", Value = "12", Unit = "GB" };
            var free = new MetricTile { Caption = "剩余", Value = null };
            FlowLayoutPanel row = Widgets.MetricRow(used, free);
            Assert.Equal(new Control[] { used, free }, row.Controls.Cast<Control>());
            // The last tile in a row gets a 34 px right and 6 px bottom margin.
            Assert.Equal(new Padding(0, 0, 34, 6), free.Margin);
            // The accessible name joins caption, value and unit with spaces; a null value leaves
            // the caption alone as the text.
            Assert.Equal("已用 12 GB", used.AccessibleName);
            Assert.Equal("剩余", free.Text);

            var badge = new Badge();
            badge.SetKind(Color.FromArgb(40, 160, 90), Theme.OkSoft);
            // The badge darkens the given color by 12 per channel: 40, 160, 90 becomes 28, 148,
            // 78.
            Assert.Equal(Color.FromArgb(28, 148, 78), badge.ForeColor);
            badge.SetErr("失败");
            Assert.Equal("失败", badge.Text);
            Assert.Equal(Theme.ErrSoft, badge.BackColor);
            // The preferred width adds more than 15 px of padding to the text width.
            Assert.True(badge.GetPreferredSize(Size.Empty).Width > Theme.Measure("失败", badge.Font).Width + 15);

            Label text;
            Panel note = Widgets.Note("磁盘快满了", Color.FromArgb(5, 100, 200), Theme.WarnSoft, out text);
            Assert.Same(text, note.Controls[0]);
            Assert.Equal("磁盘快满了", text.Text);
            // The note text is darkened by 10 per channel, clamped at zero: 5, 100, 200 becomes 0,
            // 90, 190.
            Assert.Equal(Color.FromArgb(0, 90, 190), text.ForeColor);
            Assert.Equal(Theme.WarnSoft, note.BackColor);
        }

        [Fact]
        public void RoundedControlsPaintInsideTheirCorners() {
            var card = new Card("T") { Size = new Size(120, 90) };
            var button = Widgets.Button("确定", null, true);
            var dot = new Dot { Color = Theme.Err, Size = new Size(20, 20) };
            using (var bmp = new Bitmap(120, 90)) {
                card.DrawToBitmap(bmp, new Rectangle(0, 0, 120, 90));
                // The top-left pixel lies outside the rounded corner and shows the page color; the
                // middle shows the card fill and the bottom edge the border.
                Assert.Equal(Theme.Page.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
                Assert.Equal(Theme.Card.ToArgb(), bmp.GetPixel(60, 30).ToArgb());
                Assert.Equal(Theme.CardBorder.ToArgb(), bmp.GetPixel(60, 89).ToArgb());
            }
            using (var bmp = new Bitmap(button.Width, button.Height)) {
                button.DrawToBitmap(bmp, new Rectangle(Point.Empty, button.Size));
                // A primary button is filled with the accent color, checked 4 px in from the left
                // at mid-height.
                Assert.Equal(Theme.Accent.ToArgb(), bmp.GetPixel(4, button.Height / 2).ToArgb());
            }
            using (var bmp = new Bitmap(20, 20)) {
                dot.DrawToBitmap(bmp, new Rectangle(0, 0, 20, 20));
                // The dot is filled at its center and leaves its corners in the Nav color.
                Assert.Equal(Theme.Err.ToArgb(), bmp.GetPixel(10, 10).ToArgb());
                Assert.Equal(Theme.Nav.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
            }
        }
    }

    public class FormTests {
        [Fact]
        public void FormGridPlacesLabelsInputsAndButtons() {
            var grid = new FormGrid(120);
            var name = new TextBox();
            int clicks = 0;
            FlatButton save = Widgets.Button("保存设置", (s, e) => clicks++, true);
            // Add puts the label in column 0 and the field host in column 1 of a new row, and
            // returns the host, whose first child is the input.
            Assert.Same(name, grid.Add("名称", Widgets.Field(name, 200)).Controls[0]);
            // AddRight fills only column 1 of the next row, leaving column 0 empty.
            grid.AddRight(Widgets.ButtonRow(save));
            // AddSpan covers both columns, here on row 2.
            Control hint = grid.AddSpan(Widgets.Hint("说明"));

            Assert.Equal("名称", ((Label)grid.GetControlFromPosition(0, 0)).Text);
            Assert.IsType<FieldHost>(grid.GetControlFromPosition(1, 0));
            Assert.Null(grid.GetControlFromPosition(0, 1));
            Assert.Same(save, grid.GetControlFromPosition(1, 1).Controls[0]);
            Assert.Equal(2, grid.GetColumnSpan(hint));
            Assert.Equal(2, grid.GetRow(hint));

            save.PerformClick();
            Assert.Equal(1, clicks);
            int text = TextRenderer.MeasureText("保存设置", save.Font, Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
            // Width is the text width plus 28 and 14 px, but at least 84: 56 px of text gives 98.
            Assert.Equal(System.Math.Max(84, text + 28 + 14), save.Width);
            Assert.Same(Theme.BodyBold(), save.Font);
        }

        [Fact]
        public void FieldHostEmbedsItsInputBorderless() {
            var box = new TextBox { BorderStyle = BorderStyle.Fixed3D };
            var host = Widgets.Field(box, 300);
            // The field strips the input's own border and gives it the body font.
            Assert.Equal(BorderStyle.None, box.BorderStyle);
            Assert.Same(Theme.Body(), box.Font);
            // The input sits 9 px in and is 18 px narrower than the host, following it on resize:
            // 300 gives 282, 200 gives 182.
            Assert.Equal(9, box.Left);
            Assert.Equal(282, box.Width);
            host.Width = 200;
            Assert.Equal(182, box.Width);

            var num = new NumericUpDown();
            Widgets.Field(num, 100).Height = 40;
            // A numeric input lands at 9, 4 even in a 40 px high host, and is 100 - 18 = 82 wide.
            Assert.Equal(new Point(9, 4), num.Location);
            Assert.Equal(82, num.Width);

            var combo = new ComboBox { FlatStyle = FlatStyle.Popup };
            Widgets.Field(combo, 100);
            // A combo box keeps its own flat style.
            Assert.Equal(FlatStyle.Popup, combo.FlatStyle);
        }

        [Fact]
        public void StackGrowsFlexibleRowsAndResets() {
            var stack = new Stack();
            var top = new Panel();
            var log = new TextBox();
            stack.Add(top);
            // true makes the row flexible: a percent row, with the control anchored to the bottom
            // so it stretches.
            stack.Add(log, true);
            Assert.Equal(SizeType.AutoSize, stack.RowStyles[0].SizeType);
            Assert.Equal(SizeType.Percent, stack.RowStyles[1].SizeType);
            Assert.True((log.Anchor & AnchorStyles.Bottom) != 0);
            Assert.True((top.Anchor & AnchorStyles.Bottom) == 0);

            // Reset removes every control, so the next Add lands on row 0 again.
            stack.Reset();
            Assert.Empty(stack.Controls);
            stack.Add(log);
            Assert.Equal(0, stack.GetRow(log));
        }

        [Fact]
        public void StyleInputsRestylesOnlyDefaults() {
            var box = new TextBox();
            var flat = new FlatButton(false);
            var plain = new Label();
            var red = new Label { ForeColor = Color.Red };
            // Only values still at their defaults are restyled: the red label keeps its color
            // while the plain one gets Text1.
            Widgets.StyleInputs(box, flat, plain, red);
            // A TextBox starts with a 3D border, which is replaced by a single line.
            Assert.Equal(BorderStyle.FixedSingle, box.BorderStyle);
            Assert.Equal(FlatStyle.Flat, flat.FlatStyle);
            Assert.Same(Theme.Body(), flat.Font);
            Assert.Equal(Theme.Text1, plain.ForeColor);
            Assert.Equal(Color.Red, red.ForeColor);
        }

        [Fact]
        public void CopyRowPutsTextOnClipboard() {
            // The row holds the text in a read-only monospace field next to one button.
            Panel row = Widgets.CopyRow("agent-42", 300, true);
            var box = (TextBox)row.Controls.OfType<FieldHost>().Single().Input;
            var button = row.Controls.OfType<FlatButton>().Single();
            Assert.True(box.ReadOnly);
            Assert.Same(Theme.Mono(9.5f, FontStyle.Regular), box.Font);
            // Clicking copies the text to the clipboard and changes the button label.
            button.PerformClick();
            Assert.Equal("已复制", button.Text);
            Assert.Equal("agent-42", Clipboard.GetText());
        }
    }

    public class GridTests {
        [Fact]
        public void SyncRowsUpdatesInPlaceAndTrimsSurplus() {
            DataGridView grid = Widgets.Grid();
            grid.Columns.Add(Widgets.Col("name", "名称", 200, 80));
            grid.Columns.Add(Widgets.ColFit("size", "大小", 60));
            // The third argument sets the Tag on each row's first cell.
            Widgets.SyncRows(grid, new List<object[]> {
                new object[] { "a", 3 }, new object[] { "b", 4 }, new object[] { "c", 5 } },
                new List<object> { "ta", "tb", "tc" });
            DataGridViewRow first = grid.Rows[0];

            Widgets.SyncRows(grid, new List<object[]> { new object[] { "a", "3" }, new object[] { "B", 9 } });
            Assert.Equal(2, grid.Rows.Count);
            // Existing rows are reused, not rebuilt, and rows beyond the new list are removed.
            Assert.Same(first, grid.Rows[0]);
            Assert.Equal(3, grid.Rows[0].Cells[1].Value);   // "3" equals 3 as text: not rewritten
            Assert.Equal("B", grid.Rows[1].Cells[0].Value);
            Assert.Equal(9, grid.Rows[1].Cells[1].Value);
            // Without a tag list the earlier tag stays.
            Assert.Equal("tb", grid.Rows[1].Cells[0].Tag);

            // A null entry leaves that row as it is; row 2 is added, and cells past the given
            // values stay null.
            Widgets.SyncRows(grid, new List<object[]> { null, null, new object[] { "new" } });
            Assert.Equal(3, grid.Rows.Count);
            Assert.Equal("a", grid.Rows[0].Cells[0].Value);
            Assert.Equal("new", grid.Rows[2].Cells[0].Value);
            Assert.Null(grid.Rows[2].Cells[1].Value);
        }

        [Fact]
        public void ColumnsSizeByFillOrContent() {
            DataGridViewColumn fill = Widgets.Col("path", "路径", 200, 120, true);
            DataGridViewColumn fit = Widgets.ColFit("when", "时间", 90);
            DataGridViewColumn fixedCol = Widgets.Col("id", "编号", 50);
            Assert.Equal(DataGridViewAutoSizeColumnMode.Fill, fill.AutoSizeMode);
            // In fill mode the width argument becomes the fill weight, 200, not a pixel width.
            Assert.Equal(200f, fill.FillWeight);
            Assert.Equal(120, fill.MinimumWidth);
            // ColFit sizes to the displayed cells, with its argument as the minimum width.
            Assert.Equal(DataGridViewAutoSizeColumnMode.DisplayedCells, fit.AutoSizeMode);
            Assert.Equal(90, fit.MinimumWidth);
            Assert.Equal(50, fixedCol.Width);
            Assert.NotEqual(DataGridViewAutoSizeColumnMode.Fill, fixedCol.AutoSizeMode);
        }
    }
}
