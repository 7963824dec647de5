/*
 * Hosts pages in a left-aligned TabControl whose tab area is overlaid by a custom-painted rail.
 * AddPage creates a tab and appends its key to _order, keeping each key at the same index as its
 * TabPage. Page, AddStack and AddFillCard add a tab on first use and build a pane holding a title
 * label and a body panel. ShowPage parents only the selected pane into its TabPage and detaches
 * the rest, syncs the tab selection, repaints the rail and raises Navigate when the key changed.
 * Rail clicks and TabControl selection changes both end in ShowPage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BackupBox.Common {
    // Left vertical navigation (208px deep) hosting one page per nav item.
    // Page titles are added by each page as its own heading label.
    public class PageHost : Panel, IPageFlow {
        private readonly RailSkin _rail;
        private const int Border = 4;

        private readonly TabControl _tabsCtl = new TabControl();
        private readonly Dictionary<string, Control> _panels = new Dictionary<string, Control>();
        private readonly Dictionary<string, Label> _heads = new Dictionary<string, Label>();
        private readonly Dictionary<string, TabPage> _tabs = new Dictionary<string, TabPage>();
        private readonly List<string> _order = new List<string>();
        /// <summary>
        /// True while ShowPage sets SelectedIndex itself, so the SelectedIndexChanged handler does
        /// not call ShowPage a second time.
        /// </summary>
        private bool _syncing;
        private string _current = "";

        public event Action<string> Navigate;

        public PageHost() {
            Dock = DockStyle.Fill;
            BackColor = Theme.Page;

            _tabsCtl.Dock = DockStyle.Fill;
            _tabsCtl.Alignment = TabAlignment.Left;
            _tabsCtl.SizeMode = TabSizeMode.Fixed;
            // Pitch takes each rail row's height from the first value, and Thickness takes the
            // rail's width from the second.
            _tabsCtl.ItemSize = new Size(36, 208);
            _tabsCtl.DrawMode = TabDrawMode.Normal;
            _tabsCtl.Appearance = TabAppearance.Normal;
            _tabsCtl.BackColor = Theme.Nav;
            _tabsCtl.Font = Theme.Body();
            // Runs both for selection made inside the TabControl, such as by keyboard, and for
            // ShowPage's own change. The rail repaints either way, but only a change not made by
            // ShowPage navigates.
            _tabsCtl.SelectedIndexChanged += delegate {
                InvalidateRail();
                if (_syncing) return;
                string k = KeyAt(_tabsCtl.SelectedIndex);
                if (k != null) ShowPage(k);
            };
            // Focus changes repaint the rail because PaintRow draws an outline while the tab
            // control has focus.
            _tabsCtl.Enter += delegate { InvalidateRail(); };
            _tabsCtl.Leave += delegate { InvalidateRail(); };
            Controls.Add(_tabsCtl);

            // The rail is added after the TabControl and brought to front in LayoutRail, so it
            // lies over the left edge and takes the clicks there.
            _rail = new RailSkin(this);
            Controls.Add(_rail);
            LayoutRail();
        }

        // One nav row: the tab item size plus a 4px gutter.
        private int Pitch { get { return _tabsCtl.ItemSize.Width + Border; } }
        /// <summary>
        /// Rail width is 208 + 4 = 212 px, and rows are 36 + 4 = 40 px tall.
        /// </summary>
        private int Thickness { get { return _tabsCtl.ItemSize.Height + Border; } }

        public void AddPage(string key, string label) {
            TabPage tp;
            // A repeated key only relabels its existing tab. New keys are appended to _order and
            // TabPages together, which lets KeyAt map a tab index back to a key.
            if (_tabs.TryGetValue(key, out tp)) { tp.Text = label; InvalidateRail(); return; }
            tp = new TabPage(label) { BackColor = Theme.Page, UseVisualStyleBackColor = false };
            _tabs[key] = tp;
            _order.Add(key);
            _tabsCtl.TabPages.Add(tp);
            InvalidateRail();
        }

        private void EnsureTab(string key, string title) {
            if (!_tabs.ContainsKey(key)) AddPage(key, title);
        }

        // Tabs add themselves lazily on first use, so the key list starts
        // empty and grows in navigation order.
        private string KeyAt(int index) {
            if (index < 0 || index >= _order.Count) return null;
            return _order[index];
        }

        // A page column, padded 18 24 14. The title label is docked on top
        // with a 14px bottom margin; the body fills the rest.
        private Panel EnsurePage(string key, string title) {
            EnsureTab(key, title);
            Control existing;
            // The body was added to the pane before the title, so it is child 0. A later call gets
            // the same body back, and its title argument is ignored.
            if (_panels.TryGetValue(key, out existing))
                return existing.Controls[0] as Panel;
            Panel pane = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Page,
                Padding = new Padding(24, 18, 24, 14) };
            Label head = new Label { Text = title, AutoSize = true,
                Font = Theme.PageTitle(), ForeColor = Theme.Text1, BackColor = Theme.Page,
                Margin = new Padding(0, 0, 0, 14), Dock = DockStyle.Top };
            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Page,
                Padding = new Padding(0), Margin = new Padding(0) };
            pane.Controls.Add(body);
            pane.Controls.Add(head);   // Top-docked: first child, above the fill body.
            _panels[key] = pane;
            _heads[key] = head;
            return body;
        }
        // The page owns its head label (built into its own header card).
        private void SuppressHead(string key) {
            Label head;
            if (!_heads.TryGetValue(key, out head)) return;
            // Only the text and margin are cleared; the label stays in the pane.
            head.Text = "";
            head.Margin = new Padding(0);
        }

        // Plain page body.
        public Panel Page(string key, string title) {
            return EnsurePage(key, title);
        }

        // Scrolling stack column for sections whose rows are rounded panels.
        public Stack AddStack(string key, string title) {
            Panel body = EnsurePage(key, title);
            // Each call adds one more stack to the same scrolling body, placed below the stacks
            // added before it.
            body.AutoScroll = true;
            Stack s = new Stack { Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink };
            body.Controls.Add(s);
            // The last child docks topmost; at index 0 the new stack docks below the earlier ones.
            s.BringToFront();
            return s;
        }

        // Fill card: the card fills the remaining height of the page.
        public Card AddFillCard(string key, string title) {
            Panel body = EnsurePage(key, title);
            // No scrolling here: the card is docked to fill the body and takes whatever height the
            // page has.
            body.AutoScroll = false;
            Card c = new Card(title, 48) { Dock = DockStyle.Fill,
                Margin = new Padding(0) };
            SuppressHead(key);   // the card title replaces the page title
            c.EmphasizeTitle();
            body.Controls.Add(c);
            return c;
        }

        public void ShowPage(string key) {
            TabPage wanted;
            if (!_tabs.TryGetValue(key, out wanted)) return;
            bool moved = _current != key;
            _current = key;
            // Only the shown page's pane is attached to a TabPage, and every other pane is
            // detached; hidden pages keep their controls but sit outside the form. A key added by
            // AddPage alone has no pane and shows an empty tab.
            foreach (var kv in _panels) {
                TabPage owner = kv.Key == key ? _tabs[kv.Key] : null;
                if (owner == null) {
                    if (kv.Value.Parent != null) kv.Value.Parent.Controls.Remove(kv.Value);
                } else if (!ReferenceEquals(kv.Value.Parent, owner)) {
                    owner.Controls.Add(kv.Value);
                }
            }
            // The key was found in _tabs, so it is also in _order and i is a valid tab index.
            int i = _order.IndexOf(key);
            _syncing = true;
            try {
                if (_tabsCtl.SelectedIndex != i) _tabsCtl.SelectedIndex = i;
            } finally {
                _syncing = false;
            }
            InvalidateRail();
            // Navigate fires only when the key differs from the current one; reselecting the same
            // page just repaints.
            if (moved) {
                Action<string> h = Navigate;
                if (h != null) h(key);
            }
        }

        public string Current { get { return _current; } }

        public IEnumerable<string> PageKeys { get { return _order; } }

        void IPageFlow.NavigateTo(string key) {
            ShowPage(key);
        }

        private Rectangle RowRect(int index) {
            // Row i spans y = 40 i to 40 i + 40 across the rail's full width; for example, row 2
            // is (0, 80, 212, 40).
            return new Rectangle(0, index * Pitch, Thickness, Pitch);
        }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            LayoutRail();
        }

        private void LayoutRail() {
            if (_rail == null) return;
            // The height is at least 1 because the host may have no size yet when the constructor
            // calls this. The null check covers OnSizeChanged firing before _rail is assigned.
            _rail.SetBounds(0, 0, Thickness, Math.Max(ClientSize.Height, 1));
            _rail.BringToFront();
        }

        private void InvalidateRail() {
            if (_rail != null) _rail.Invalidate();
        }

        private void PaintRow(Graphics g, int index, bool hover) {
            Rectangle row = RowRect(index);
            bool selected = index == _tabsCtl.SelectedIndex;
            // The pill is inset 10 px on the left, 14 px on the right and 4 px at top and bottom,
            // so a 40 px row gives a 188 by 32 pill at x 10.
            Rectangle pill = new Rectangle(row.Left + 10, row.Top + 4,
                Math.Max(0, row.Width - 24), row.Height - 8);
            if (selected || hover) {
                // Selected / hover row background, rounded 6.
                using (GraphicsPath gp = Theme.RoundRect(pill, 6))
                using (SolidBrush b = new SolidBrush(selected ? Theme.NavActive : Theme.NavHover))
                    g.FillPath(b, gp);
            }
            if (selected) {
                // The 3 x 16 brand bar marking the selected row.
                using (SolidBrush b = new SolidBrush(Theme.Brand))
                    g.FillRectangle(b, pill.Left + 4, row.Top + (row.Height - 16) / 2, 3, 16);
            }
            // The label starts 16 px into the pill, clear of the 3 px bar at pill.Left + 4, and is
            // centred vertically in the full row.
            Rectangle text = new Rectangle(pill.Left + 16, row.Top,
                Math.Max(0, pill.Width - 24), row.Height);
            Font f = selected ? Theme.BodyBold() : Theme.Body();
            TextRenderer.DrawText(g, _tabsCtl.TabPages[index].Text, f, text,
                selected ? Theme.NavTextActive : Theme.NavText,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (_tabsCtl.Focused && ShowKeyboardCues) {
                using (GraphicsPath gp = Theme.RoundRect(Rectangle.Inflate(pill, -1, -1), 6))
                using (Pen p = new Pen(Color.FromArgb(150, Theme.Brand)))
                    g.DrawPath(p, gp);
            }
        }

        /// <summary>
        /// Panel laid over the tab area that paints every row through PaintRow and turns mouse
        /// hover and clicks into row indices.
        /// </summary>
        private sealed class RailSkin : Panel {
            private readonly PageHost _owner;
            /// <summary>
            /// Index of the row under the mouse, or -1 when there is none.
            /// </summary>
            private int _hover = -1;

            public RailSkin(PageHost owner) {
                _owner = owner;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Nav;
                TabStop = false;
            }

            private int RowAt(Point p) {
                // Needed because integer division truncates toward zero, so y from -39 to -1 would
                // otherwise give row 0. Points below the last row also give -1.
                if (p.Y < 0) return -1;
                int i = p.Y / _owner.Pitch;
                return i >= 0 && i < _owner._tabsCtl.TabPages.Count ? i : -1;
            }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                using (SolidBrush inkBrush = new SolidBrush(Theme.Nav))
                    g.FillRectangle(inkBrush, ClientRectangle);
                for (int i = 0; i < _owner._tabsCtl.TabPages.Count; i++)
                    _owner.PaintRow(g, i, i == _hover);
                // 1px dark seam at the nav's inner edge (nav right border).
                using (SolidBrush b = new SolidBrush(Theme.NavDivider))
                    g.FillRectangle(b, Width - 1, 0, 1, Height);
            }

            protected override void OnMouseMove(MouseEventArgs e) {
                int r = RowAt(e.Location);
                if (r != _hover) {
                    int old = _hover;
                    _hover = r;
                    // Only the old and new rows are repainted, not the whole rail.
                    if (old >= 0) Invalidate(_owner.RowRect(old));
                    if (r >= 0) Invalidate(_owner.RowRect(r));
                }
                base.OnMouseMove(e);
            }

            protected override void OnMouseLeave(EventArgs e) {
                if (_hover != -1) {
                    int old = _hover;
                    _hover = -1;
                    Invalidate(_owner.RowRect(old));
                }
                base.OnMouseLeave(e);
            }

            protected override void OnMouseDown(MouseEventArgs e) {
                base.OnMouseDown(e);
                int r = RowAt(e.Location);
                // An index with no key maps to the empty string, which ShowPage ignores unless a
                // page was added under that key.
                if (r >= 0) _owner.ShowPage(_owner.KeyAt(r) ?? "");
            }
        }
    }
}
