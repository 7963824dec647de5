/*
 * Builds the program's update panel and a shared set of styled WinForms pieces. UpdatePanel loads
 * its settings through the host options, fetches an update manifest on a background thread and
 * posts the result back to the UI thread. If the build is newer and allowed, it downloads the
 * package and hands it to UpdateClient.Apply, then asks the host to exit. It asks the host whether
 * it is busy before the download and again after it, and the _busy flag keeps a check and an
 * install from running at once. Util supplies timestamp, hashing, hex, size and file-name helpers,
 * and Card, MetricTile, Badge, Dot and the Widgets factory paint or style controls with Theme
 * colours and fonts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Timer = System.Windows.Forms.Timer;

namespace BackupBox.Common {
    // “更新” panel: check the source for a new build, and hand off to the
    // Updater to install it.
    //
    // Settings are persisted through the host's Setting/Save (keys `update_*`).
    public class UpdatePanel : Panel {
        /// <summary>
        /// Host hooks: stored settings, log output, busy test, exit request, version and paths;
        /// everything the panel persists or reports goes through this object.
        /// </summary>
        private readonly UpdateOptions _o;
        private Label _cur;
        private TextBox _url;
        private CheckBox _auto;
        private CheckBox _silent;
        private Badge _state;
        private Label _detail;
        private ProgressBar _prog;
        private FlatButton _btnCheck;
        private FlatButton _btnApply;
        /// <summary>
        /// Manifest from the last check that reported a newer build, or null; StartApply installs
        /// only this manifest, and the Apply button is enabled only while it is set.
        /// </summary>
        private UpdateManifest _found;
        /// <summary>
        /// True while a check or a download/install is in flight. The background threads never
        /// touch it; only UI-thread code sets and clears it, and entry points return early while it
        /// is set.
        /// </summary>
        private volatile bool _busy;
        /// <summary>
        /// Stays false until LoadSettings has filled the controls, so the CheckedChanged handlers
        /// do not write defaults back while the stored values are being loaded.
        /// </summary>
        private bool _loaded;

        private const string KeyBase = "update_base_url";
        private const string KeyAuto = "update_auto_check";
        private const string KeySilent = "update_auto_apply";
        private const string KeyLast = "update_last_check";
        /// <summary>
        /// Minimum gap between automatic checks; MaybeAutoCheck compares it with the stored time of
        /// the last successful check.
        /// </summary>
        private const int AutoCheckHours = 20;

        /// <summary>
        /// Build must run before LoadSettings, because LoadSettings writes into the text box and
        /// check boxes that Build creates.
        /// </summary>
        public UpdatePanel(UpdateOptions o) {
            _o = o;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Theme.Card;
            Margin = new Padding(0);
            Build();
            LoadSettings();
        }

        private void Build() {
            var grid = new FormGrid(110) { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Card };

            _cur = Widgets.Text("v" + _o.CurrentVersion);
            _cur.Font = Theme.Mono(9.5f, FontStyle.Regular);
            grid.Add("当前版本", _cur);

            _url = new TextBox { Width = 320 };
            grid.Add("更新源", Widgets.Field(_url, 320));

            _auto = Check("启动后自动检查更新");
            _silent = Check("发现新版后自动安装并重启（空闲时）");
            // Each toggle is saved as soon as it changes, but only after loading has finished (see
            // _loaded).
            _auto.CheckedChanged += (s, e) => { if (_loaded) SaveSettings(); };
            _silent.CheckedChanged += (s, e) => { if (_loaded) SaveSettings(); };
            _silent.Margin = new Padding(0, 0, 0, 10);

            _state = new Badge { Text = "尚未检查", Margin = new Padding(0, 2, 0, 6) };
            _state.SetInfo("尚未检查");
            grid.Add("状态", _state);

            _btnCheck = Widgets.Button("检查更新", (s, e) => StartCheck(false), true);
            _btnApply = Widgets.Button("立即升级", (s, e) => StartApply(false), false);
            // Apply starts disabled and is enabled only by EndCheck (an upgradable build was
            // found) or by the failure and deferral paths, and then only if _found is set.
            _btnApply.Enabled = false;
            grid.AddRight(Widgets.ButtonRow(new Control[] { _btnCheck, _btnApply }));

            // Maximum of 1000 gives the download progress in tenths of a percent; the bar is
            // hidden until a download starts.
            _prog = new ProgressBar {
                Height = 18, Width = 420, Minimum = 0, Maximum = 1000, Visible = false,
                Style = ProgressBarStyle.Continuous, Margin = new Padding(0, 2, 0, 8)
            };
            _prog.AccessibleName = "下载进度";

            _detail = Widgets.Hint("");
            _detail.MaximumSize = new Size(760, 0);

            grid.AddSpan(_detail);
            grid.AddSpan(_prog);
            grid.AddSpan(_auto);
            grid.AddSpan(_silent);
            Controls.Add(grid);
        }

        private CheckBox Check(string text) {
            return new CheckBox {
                Text = text, AutoSize = true, Font = Theme.Body(), ForeColor = Theme.Text1,
                BackColor = Theme.Card, Margin = new Padding(0, 2, 0, 6)
            };
        }

        /// <summary>
        /// An empty stored URL falls back to the built-in default, so the field is never left
        /// blank. Auto-check defaults to on ("1") and silent install to off ("0").
        /// </summary>
        private void LoadSettings() {
            string url = _o.Setting(KeyBase, "https://update-source.example");
            _url.Text = string.IsNullOrEmpty(url) ? "https://update-source.example" : url;
            _auto.Checked = _o.Setting(KeyAuto, "1") == "1";
            _silent.Checked = _o.Setting(KeySilent, "0") == "1";
            _loaded = true;
        }

        /// <summary>
        /// Saves the trimmed, slash-stripped URL from BaseUrl, not the raw text, so a trailing '/'
        /// typed by the user is never stored.
        /// </summary>
        public void SaveSettings() {
            _o.Save(KeyBase, BaseUrl());
            _o.Save(KeyAuto, _auto.Checked ? "1" : "0");
            _o.Save(KeySilent, _silent.Checked ? "1" : "0");
        }

        /// <summary>
        /// Trailing slashes are removed so callers can append paths; a blank field gives the
        /// default source.
        /// </summary>
        private string BaseUrl() {
            string url = _url.Text.Trim();
            if (!string.IsNullOrEmpty(url)) return url.TrimEnd('/');
            return "https://update-source.example";
        }

        /// <summary>
        /// Entry for the host, for example at startup. It does nothing when auto-check is off or
        /// work is running, and runs a silent check once AutoCheckHours have passed.
        /// </summary>
        public void MaybeAutoCheck() {
            if (!_auto.Checked || _busy) return;
            DateTime last = Util.Parse(_o.Setting(KeyLast, ""));
            // A missing or unparseable timestamp parses to MinValue, which always leads to a
            // check. For example, a last check 5 hours ago gives 5 < 20 and is skipped; one 21
            // hours ago goes ahead.
            if (last != DateTime.MinValue && (DateTime.Now - last).TotalHours < AutoCheckHours) return;
            StartCheck(true);
        }

        /// <summary>
        /// silent marks checks started by MaybeAutoCheck. It suppresses the "fetching from" detail
        /// text, and with the silent-install option on it lets EndCheck go straight to StartApply.
        /// </summary>
        private void StartCheck(bool silent) {
            if (_busy) return;
            _busy = true;
            // Settings are saved first, so the URL being checked is the one stored for the next
            // start.
            SaveSettings();
            SetState(Theme.Info, "正在检查…");
            SetDetail(silent ? "" : "正在从 " + BaseUrl() + " 取升级清单");
            _btnCheck.Enabled = false;
            _btnApply.Enabled = false;

            // The URL is read on the UI thread before the thread starts; the worker only uses this
            // copy and never reads controls.
            string baseUrl = BaseUrl();
            new Thread(() => {
                UpdateManifest m;
                string err;
                bool ok = UpdateClient.Fetch(baseUrl, _o.App, out m, out err);
                // The outcome is marshalled back through Post, so EndCheck and every control
                // update run on the UI thread.
                Post(() => EndCheck(ok, m, err, silent));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on the UI thread. It clears the busy flag and any earlier find before deciding, so
        /// a failed or up-to-date check leaves Apply disabled.
        /// </summary>
        private void EndCheck(bool ok, UpdateManifest m, string err, bool silent) {
            _busy = false;
            _btnCheck.Enabled = true;
            _found = null;
            _btnApply.Enabled = false;

            if (!ok) {
                SetState(Theme.Err, "检查失败");
                SetDetail(err);
                _o.Say("检查更新失败: " + err);
                return;
            }

            // The last-check time is written only after a successful fetch, so a failed check is
            // retried on the next MaybeAutoCheck.
            _o.Save(KeyLast, Util.Now());

            if (!UpdateClient.IsNewer(_o.CurrentVersion, m)) {
                _o.Say("检查更新：当前 v" + _o.CurrentVersion + " 已是最新（源上 v" + m.version + "）");
                if (silent) SetState(Theme.Ok, "已是最新 v" + _o.CurrentVersion);
                else SetState(Theme.Ok, "已是最新");
                SetDetail("源上最新是 v" + m.version + "，本机 v" + _o.CurrentVersion + "，不需要升级。");
                return;
            }

            // A newer build can still be blocked; UpdateClient.AutoUpgradable returns the reason
            // in why. _found is set either way, so the manifest stays known even when Apply stays
            // disabled.
            string why;
            bool upgradable = UpdateClient.AutoUpgradable(_o.CurrentVersion, m, out why);
            _found = m;
            if (!upgradable) {
                SetState(Theme.Warn, "有新版但不能自动升");
                SetDetail(why + "（新版 v" + m.version + "）");
                _o.Say("发现新版 v" + m.version + "，但不能自动升级: " + why);
                return;
            }

            _btnApply.Enabled = true;
            SetState(Theme.Warn, "发现新版 v" + m.version);
            SetDetail(Describe(m));
            _o.Say("发现新版 v" + m.version + "（" + Util.HumanSize(m.size) + "）");

            // _busy was cleared at the top of this method, so StartApply can proceed here. Only a
            // silent check with the silent-install option on installs without a click.
            if (silent && _silent.Checked) StartApply(true);
        }

        /// <summary>
        /// Text shown under the status: version and size, plus the release date and notes when the
        /// manifest has them, the notes on a new line.
        /// </summary>
        private static string Describe(UpdateManifest m) {
            string s = "新版 v" + m.version + "，" + Util.HumanSize(m.size);
            if (!string.IsNullOrEmpty(m.released)) s += "，发布 " + m.released;
            if (!string.IsNullOrEmpty(m.notes)) s += "\n" + m.notes;
            return s;
        }

        /// <summary>
        /// auto is true when called from a silent check and only changes the wording of the
        /// "skipped" state. Nothing happens without a found manifest or while other work is
        /// running.
        /// </summary>
        private void StartApply(bool auto) {
            UpdateManifest m = _found;
            if (m == null || _busy) return;

            // Busy is checked before downloading because installing restarts the program. The
            // host's work is not interrupted; the user can click Apply later, or a later automatic
            // check can retry.
            if (Busy()) {
                _o.Say("发现新版 v" + m.version + "，但本机正在忙，本次不升级");
                if (auto) SetState(Theme.Info, "本次跳过自动升级");
                else SetState(Theme.Warn, "现在不能升级");
                SetDetail("本机正在传备份或跑快照，而升级要重启程序。已推迟，不会掉断传到一半的快照；等面板上显示空闲了再点「立即升级」，或下次启动时自动重试。");
                return;
            }

            // From here until EndApply or the busy branch of AfterDownload, both buttons stay
            // disabled and the progress bar is shown.
            _busy = true;
            _btnCheck.Enabled = false;
            _btnApply.Enabled = false;
            _prog.Visible = true;
            _prog.Value = 0;
            SetState(Theme.Info, "正在下载…");

            string baseUrl = BaseUrl();
            // Download runs off the UI thread. Its result is posted back either to AfterDownload
            // on success or to EndApply with the error.
            new Thread(() => {
                string zip;
                string err;
                // Progress callback from the download thread; an unknown or zero total is skipped,
                // so the bar does not move when no size is known.
                Action<long, long> progress = (got, total) => {
                    if (total <= 0) return;
                    Post(() => {
                        _prog.Maximum = 1000;
                        // The product is done in long before the int cast and clamped to 1000. For
                        // example, 512 KB of 2048 KB gives 512*1000/2048 = 250, a quarter of the
                        // bar.
                        _prog.Value = Math.Min(1000, (int)(got * 1000L / total));
                        SetDetail("已下载 " + Util.HumanSize(got) + " / " + Util.HumanSize(total));
                    });
                };
                if (UpdateClient.Download(baseUrl, _o.App, m, _o.DownloadDir, progress, out zip, out err)) {
                    Post(() => AfterDownload(zip, m));
                    return;
                }
                Post(() => EndApply(false, err, m));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on the UI thread after a verified download. Busy is tested again because the host
        /// may have started work during a long download.
        /// </summary>
        private void AfterDownload(string zip, UpdateManifest m) {
            // On a deferral, _found is kept and Apply re-enabled, so a later click starts
            // StartApply again.
            if (Busy()) {
                _busy = false;
                _prog.Visible = false;
                _btnCheck.Enabled = true;
                _btnApply.Enabled = _found != null;
                SetState(Theme.Warn, "包已下载，等空闲时安装");
                SetDetail("新版包已下载并校验通过（" + Util.HumanSize(m.size) + "），但本机正在传备份，不能重启。忙完后点「立即升级」会直接用本地这份包。");
                _o.Say("升级包已就绪，但本机正忙，推迟安装");
                return;
            }
            string err;
            // The app directory, main exe name and manifest hash go to UpdateClient.Apply; on
            // failure its error text is passed to EndApply.
            bool ok = UpdateClient.Apply(zip, AppDir(), _o.MainExe, m.sha256, out err);
            EndApply(ok, ok ? null : err, m);
        }

        /// <summary>
        /// A missing IsBusy hook, or one that throws, counts as not busy, so the check itself never
        /// stops the update flow with an exception.
        /// </summary>
        private bool Busy() {
            try {
                return _o.IsBusy != null && _o.IsBusy();
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Shared end of the install path. On failure, Apply is re-enabled only while a manifest is
        /// still held.
        /// </summary>
        private void EndApply(bool ok, string err, UpdateManifest m) {
            _busy = false;
            _prog.Visible = false;
            _btnCheck.Enabled = true;

            if (!ok) {
                _btnApply.Enabled = _found != null;
                SetState(Theme.Err, "升级失败");
                SetDetail(err + "\n本机程序未改动，可以继续用当前版本。");
                _o.Say("升级失败: " + err);
                return;
            }

            SetState(Theme.Ok, "正在升级到 v" + m.version);
            SetDetail("升级程序已启动，本窗口即将退出并在几秒后自动重启。若没起来，去官网下载 v" + m.version + " 安装包覆盖安装。");
            _o.Say("已交给 Updater：v" + _o.CurrentVersion + " → v" + m.version + "，主程序即将退出");
            // Exit is requested through BeginInvoke, so it runs after this handler returns and the
            // status and detail set above are applied first.
            BeginInvoke(new Action(() => {
                if (_o.RequestExit != null) _o.RequestExit();
            }));
        }

        /// <summary>
        /// The base directory usually ends with a backslash; it is trimmed so the path passed to
        /// Apply has no trailing separator.
        /// </summary>
        private static string AppDir() {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        }

        /// <summary>
        /// The badge dot uses the given colour, and its background uses the matching soft colour
        /// from Soft.
        /// </summary>
        private void SetState(Color kind, string text) {
            _state.SetKind(kind, Soft(kind));
            _state.Text = text;
        }

        /// <summary>
        /// Maps each main status colour to its soft variant by equality; any colour other than Ok,
        /// Warn or Err gets InfoSoft.
        /// </summary>
        private static Color Soft(Color kind) {
            if (kind == Theme.Ok) return Theme.OkSoft;
            if (kind == Theme.Warn) return Theme.WarnSoft;
            if (kind == Theme.Err) return Theme.ErrSoft;
            return Theme.InfoSoft;
        }

        /// <summary>
        /// Null becomes an empty string, and the same text is set as the accessible name so screen
        /// readers announce status details.
        /// </summary>
        private void SetDetail(string s) {
            _detail.Text = s ?? "";
            _detail.AccessibleName = s ?? "";
        }

        /// <summary>
        /// Used by the worker threads. Work is dropped when the panel has no handle or is disposed,
        /// and a failing BeginInvoke is swallowed, so a closing window does not raise on a
        /// background thread.
        /// </summary>
        private void Post(Action a) {
            try {
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke(a);
            } catch {
            }
        }
    }

    public static class Util {
        /// <summary>
        /// One fixed format with the invariant culture, so Now and Format write text that Parse
        /// reads back on any system locale.
        /// </summary>
        public const string TimeFmt = "yyyy-MM-dd HH:mm:ss";

        public static string Now() {
            return DateTime.Now.ToString(TimeFmt, CultureInfo.InvariantCulture);
        }

        public static string Format(DateTime dt) {
            return dt.ToString(TimeFmt, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Strict inverse of Format: only exactly "yyyy-MM-dd HH:mm:ss" parses. Null, empty or any
        /// other shape returns DateTime.MinValue, which callers treat as "never".
        /// </summary>
        public static DateTime Parse(string s) {
            DateTime dt;
            if (!string.IsNullOrEmpty(s) &&
                DateTime.TryParseExact(s, TimeFmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return dt;
            return DateTime.MinValue;
        }

        /// <summary>
        /// Streams the file through SHA-256. FileShare.ReadWrite allows hashing a file that another
        /// handle still has open for writing; the result is lowercase hex.
        /// </summary>
        public static string Sha256File(string path) {
            using (SHA256 sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                return Hex(sha.ComputeHash(fs));
            }
        }

        /// <summary>
        /// Hashes only the count bytes starting at offset, not the whole array.
        /// </summary>
        public static string Sha256Bytes(byte[] data, int offset, int count) {
            using (SHA256 sha = SHA256.Create()) {
                return Hex(sha.ComputeHash(data, offset, count));
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so the result length is always twice the byte count,
        /// for example {0x0A, 0xFF} gives "0aff".
        /// </summary>
        public static string Hex(byte[] bytes) {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Random string from the cryptographic generator: bytes random bytes as hex, so the
        /// default 16 gives 32 characters.
        /// </summary>
        public static string Token(int bytes = 16) {
            byte[] buf = new byte[bytes];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(buf);
            }
            return Hex(buf);
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit reaches TB. For example, 1536
        /// gives 1.5 then "1.5 KB", 1023 stays "1023 B", and a negative input stays in B.
        /// </summary>
        public static string HumanSize(long bytes) {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            while (size >= 1024d && unit < units.Length - 1) {
                size /= 1024d;
                unit++;
            }
            // "0.#" keeps at most one decimal and drops a trailing .0 (2048 gives "2 KB"); the
            // current culture chooses the decimal separator.
            return size.ToString("0.#") + " " + units[unit];
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '.', '_' and '-', replacing every other character one
        /// for one with '_'. For example, "备份 A" gives "___A"; null or empty gives "unnamed".
        /// </summary>
        public static string SafeName(string s) {
            if (string.IsNullOrEmpty(s)) return "unnamed";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s) {
                bool keep = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')
                            || ch == '.' || ch == '_' || ch == '-';
                sb.Append(keep ? ch : '_');
            }
            string name = sb.ToString();
            // Cut to at most 96 characters after replacement.
            return name.Length <= 96 ? name : name.Substring(0, 96);
        }
    }

    // A flat, rounded card: page backdrop with a white panel floated above it.
    public class Card : Panel {
        private readonly Label _title;
        private readonly Label _subtitle;

        /// <summary>
        /// Container for the card's content; it is laid out inside the white area below the header
        /// strip.
        /// </summary>
        public Panel Body { get; private set; }

        public Color BodyColor {
            get { return Body != null ? Body.BackColor : Theme.Card; }
            set { if (Body != null) Body.BackColor = value; }
        }

        public string Title {
            get { return _title.Text; }
            set { _title.Text = value ?? ""; }
        }

        public string Subtitle {
            get { return _subtitle.Text; }
            set {
                _subtitle.Text = value ?? "";
                LayoutPieces();
            }
        }

        /// <summary>
        /// head is the header height, stored as Padding.Top; LayoutPieces reads it from there, so
        /// changing Padding.Top moves the body and recentres the title.
        /// </summary>
        public Card(string title = null, int head = 48) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Page;
            Margin = new Padding(0, 0, 0, 12);
            Padding = new Padding(0, head, 0, 0);

            _title = new Label {
                Text = title ?? "", AutoSize = true, Font = Theme.CardTitle(),
                ForeColor = Theme.Text1, BackColor = Theme.Card
            };
            _subtitle = new Label {
                AutoSize = true, Font = Theme.Hint(), ForeColor = Theme.Text3, BackColor = Theme.Card,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            Body = new Panel { BackColor = Theme.Card, TabStop = false };

            // All three children are added before the first layout; LayoutPieces needs _title,
            // _subtitle and Body to exist.
            Controls.Add(Body);
            Controls.Add(_subtitle);
            Controls.Add(_title);
            LayoutPieces();
        }

        /// <summary>
        /// The body and labels are repositioned on every resize, because their bounds depend on
        /// Width and Height.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            LayoutPieces();
        }

        public void EmphasizeTitle() {
            _title.Font = Theme.PageTitle();
            LayoutPieces();
        }

        /// <summary>
        /// Layout is done by hand, not by docking: Body is inset 20 px left, right and bottom, and
        /// the title and subtitle are vertically centred in the header.
        /// </summary>
        private void LayoutPieces() {
            // Guards calls made before the constructor has created Body, for example a size change
            // raised while the constructor sets up the control.
            if (Body == null) return;
            int head = Padding.Top;
            // Sizes are clamped at zero so a very small card does not produce negative bounds.
            Body.SetBounds(20, head, Math.Max(0, Width - 40), Math.Max(0, Height - head - 20));
            _title.SetBounds(20, (head - _title.Height) / 2, _title.Width, _title.Height);
            if (_subtitle.Text.Length > 0) {
                // The subtitle is right-aligned and limited to the space left after the title plus
                // a 12 px gap. For example, Width 600 and a 200 px title give at most
                // 600-40-200-12 = 348 px. An empty subtitle is not repositioned.
                int w = Math.Min(_subtitle.PreferredWidth, Math.Max(0, Width - 40 - _title.Width - 12));
                _subtitle.SetBounds(Width - 20 - w, (head - _subtitle.Height) / 2, w, _subtitle.Height);
            }
        }

        /// <summary>
        /// The whole control is cleared to the page colour, and a rounded rectangle (radius 6) is
        /// filled with the card colour and outlined with the border colour.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Page);
            // Below 2 px in either direction there is no room for the rounded shape, so only the
            // cleared background is drawn.
            if (Width < 2 || Height < 2) return;
            Theme.Smooth(g);
            using (GraphicsPath path = Theme.RoundRect(new Rectangle(0, 0, Width, Height), 6))
            using (var fill = new SolidBrush(Theme.Card))
            using (var pen = new Pen(Theme.CardBorder)) {
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            }
        }
    }

    /// <summary>
    /// Custom-painted number tile: caption at the top, value at the bottom in the metric font,
    /// optional unit after the value. Null setter values become empty strings.
    /// </summary>
    public class MetricTile : Control {
        private string _caption = "";
        private string _value = "-";
        private string _unit = "";
        private Color _valueColor = Theme.Text1;

        public string Caption {
            get { return _caption; }
            set {
                _caption = value ?? "";
                SyncName();
                Invalidate();
            }
        }

        public string Value {
            get { return _value; }
            set {
                _value = value ?? "";
                SyncName();
                Invalidate();
            }
        }

        public string Unit {
            get { return _unit; }
            set {
                _unit = value ?? "";
                SyncName();
                Invalidate();
            }
        }

        public Color ValueColor {
            get { return _valueColor; }
            set {
                _valueColor = value;
                Invalidate();
            }
        }

        public MetricTile() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            ForeColor = Theme.Text1;
            Font = Theme.Body();
            Size = new Size(150, 56);
            TabStop = false;
        }

        /// <summary>
        /// Caption, value and unit are joined into Text and AccessibleName; Trim removes the spaces
        /// left by empty parts.
        /// </summary>
        private void SyncName() {
            string name = (_caption + " " + _value + " " + _unit).Trim();
            Text = name;
            AccessibleName = name;
        }

        /// <summary>
        /// The value is measured so it can sit against the bottom edge, and so the unit can start
        /// right after it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            TextRenderer.DrawText(g, _caption, Theme.Body(), new Point(0, 0), Theme.Text2, TextFormatFlags.NoPadding);

            Font valueFont = Theme.Metric();
            Size valueSize = TextRenderer.MeasureText(g, _value, valueFont, Size.Empty, TextFormatFlags.NoPadding);
            int y = Height - valueSize.Height;
            TextRenderer.DrawText(g, _value, valueFont, new Point(0, y), _valueColor, TextFormatFlags.NoPadding);

            if (_unit.Length > 0) {
                Font unitFont = Theme.Body();
                Size unitSize = TextRenderer.MeasureText(g, _unit, unitFont, Size.Empty, TextFormatFlags.NoPadding);
                // The unit is placed 5 px right of the value and centred on the value's height,
                // plus 1 px. For example, a 30 px value and a 16 px unit put the unit 8 px below
                // the value's top.
                TextRenderer.DrawText(g, _unit, unitFont,
                    new Point(valueSize.Width + 5, y + (valueSize.Height - unitSize.Height) / 2 + 1),
                    Theme.Text2, TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>
    /// Status pill: rounded soft background, a coloured dot and darkened text. Setting Text alone
    /// keeps the current colours; SetKind or the Set* helpers change them.
    /// </summary>
    public class Badge : Label {
        private Color _dot = Theme.Ok;
        private Color _bg = Theme.OkSoft;
        private Color _fg = Theme.Ok;

        public Badge() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AutoSize = true;
            Font = Theme.BodyBold();
            Padding = new Padding(11, 5, 12, 5);
            Margin = new Padding(0, 0, 10, 0);
            UseMnemonic = false;
            TabStop = false;
        }

        /// <summary>
        /// The text colour is the kind colour darkened by 12 per channel, floored at 0. For
        /// example, (40,160,80) gives (28,148,68), and a channel of 5 becomes 0.
        /// </summary>
        public void SetKind(Color kind, Color soft) {
            _dot = kind;
            _bg = soft;
            _fg = Color.FromArgb(Math.Max(0, kind.R - 12), Math.Max(0, kind.G - 12), Math.Max(0, kind.B - 12));
            ForeColor = _fg;
            BackColor = _bg;
            Invalidate();
        }

        public void SetOk(string text) {
            Text = text;
            SetKind(Theme.Ok, Theme.OkSoft);
        }

        public void SetWarn(string text) {
            Text = text;
            SetKind(Theme.Warn, Theme.WarnSoft);
        }

        public void SetErr(string text) {
            Text = text;
            SetKind(Theme.Err, Theme.ErrSoft);
        }

        public void SetInfo(string text) {
            Text = text;
            SetKind(Theme.Info, Theme.InfoSoft);
        }

        /// <summary>
        /// Sizes itself from single-line text, the padding and 15 extra pixels, which leaves room
        /// for the dot. With the default padding, width is the text width + 23 + 15.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize) {
            Size text = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // Height is at least the font height plus the padding and 4 px, so short text still
            // gives a full pill.
            return new Size(text.Width + Padding.Horizontal + 15,
                            Math.Max(text.Height + Padding.Vertical, Font.Height + Padding.Vertical + 4));
        }

        /// <summary>
        /// The corners outside the pill are cleared to the parent's colour (or the card colour
        /// without a parent), then the pill is filled with radius 11.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Parent == null ? Theme.Card : Parent.BackColor);
            Theme.Smooth(g);

            using (GraphicsPath path = Theme.RoundRect(new Rectangle(0, 0, Width, Height), 11))
            using (var fill = new SolidBrush(_bg)) {
                g.FillPath(fill, path);
            }

            const int dotSize = 7;
            // With the default left padding of 11, the 7 px dot starts at x = 7 and is centred
            // vertically.
            var dotRect = new RectangleF(Padding.Left - 4, (Height - dotSize) / 2f, dotSize, dotSize);
            using (var brush = new SolidBrush(_dot)) {
                g.FillEllipse(brush, dotRect);
            }

            // Text starts 11 px past the left padding, to clear the dot, and is vertically centred
            // on one line.
            var textRect = new Rectangle(Padding.Left + 11, 0, Width - Padding.Left - 11 - Padding.Right, Height);
            TextRenderer.DrawText(g, Text, Font, textRect, _fg,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Small round status indicator; setting Color repaints it.
    /// </summary>
    public class Dot : Control {
        private Color _color = Theme.Ok;

        public Dot() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(10, 10);
            TabStop = false;
        }

        public Color Color {
            get { return _color; }
            set {
                _color = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // Without a parent the background falls back to the navigation colour.
            g.Clear(Parent == null ? Theme.Nav : Parent.BackColor);
            Theme.Smooth(g);
            using (var brush = new SolidBrush(_color)) {
                // The circle is inset 1 px, and its size is 3 px less than the control, so edge
                // antialiasing is not cut off.
                g.FillEllipse(brush, new RectangleF(1f, 1f, Width - 3, Height - 3));
            }
        }
    }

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
            // Auto-size is turned off and the width is set by Fit instead; a null handler leaves
            // the button with no click action.
            FlatButton b = new FlatButton(primary) { Text = text };
            b.AutoSize = false;
            if (onClick != null) b.Click += onClick;
            return b.Fit();
        }

        /// <summary>
        /// Buttons are placed left to right in the given order and may wrap; the panel shrinks to
        /// its content.
        /// </summary>
        public static FlowLayoutPanel ButtonRow(params Control[] buttons)
        {
            FlowLayoutPanel p = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Theme.Card, Margin = new Padding(0, 4, 0, 0), Padding = new Padding(0)
            };
            foreach (Control b in buttons) p.Controls.Add(b);
            return p;
        }

        // 统一指标行：仪表盘这类"数字类块"全用它，视觉一致、布局干净。
        public static FlowLayoutPanel MetricRow(params MetricTile[] tiles)
        {
            // Each tile gets a 34 px right margin and a 6 px bottom margin, so every metric row
            // has the same spacing.
            FlowLayoutPanel r = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Theme.Card, Margin = new Padding(0, 2, 0, 6), Padding = new Padding(0)
            };
            foreach (MetricTile t in tiles)
            {
                t.Margin = new Padding(0, 0, 34, 6);
                r.Controls.Add(t);
            }
            return r;
        }

        /// <summary>
        /// Wraps an input in a FieldHost of the given width.
        /// </summary>
        public static FieldHost Field(Control input, int width) => new FieldHost(input, width);

        /// <summary>
        /// Read-only text box plus a copy button. The text is also used as the box's accessible
        /// name and is copied exactly as given.
        /// </summary>
        public static Panel CopyRow(string text, int boxWidth = 400, bool mono = false)
        {
            TextBox t = new TextBox { Text = text, ReadOnly = true };
            FieldHost f = new FieldHost(t, boxWidth);
            if (mono) t.Font = Theme.Mono(9.5f, FontStyle.Regular);
            t.AccessibleName = text;
            f.Margin = new Padding(0, 0, 8, 0);
            FlatButton btn = Button("复制", null);
            // The clipboard can be unavailable, for example while another process holds it. A
            // failure shows the text in a message box so it can be copied by hand.
            btn.Click += delegate
            {
                try
                {
                    Clipboard.SetText(text);
                    btn.Text = "已复制";
                    // Restores the button label after 1.4 s; the timer disposes itself on its
                    // first tick, so it fires once.
                    Timer back = new Timer { Interval = 1400 };
                    back.Tick += delegate { btn.Text = "复制"; back.Dispose(); };
                    back.Start();
                }
                catch
                {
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
            // Read-only, full-row, single-select grid with a fixed 38 px header, horizontal lines
            // only and 34 px rows.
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
            // Header visual styles must be off, or the header colours and font set below are
            // ignored.
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersHeight = 38;
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;

            DataGridViewCellStyle h = g.ColumnHeadersDefaultCellStyle;
            h.BackColor = Theme.GridHeader;
            h.ForeColor = Theme.Text2;
            h.Font = Theme.BodyBold();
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

            // Hover tints the row's own style; header events have RowIndex -1 and are skipped.
            g.CellMouseEnter += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0) return;
                g.Rows[e.RowIndex].DefaultCellStyle.BackColor = Theme.AccentSoft;
            };
            g.CellMouseLeave += delegate(object s, DataGridViewCellEventArgs e)
            {
                // The row may be gone by the time the mouse leaves, for example after SyncRows
                // removed trailing rows, so the index is checked against the current count.
                if (e.RowIndex < 0 || e.RowIndex >= g.Rows.Count) return;
                DataGridViewRow r = g.Rows[e.RowIndex];
                // Restores the zebra colour by row index: odd rows get the alternating colour and
                // even rows the card colour, matching AlternatingRowsDefaultCellStyle.
                r.DefaultCellStyle.BackColor = (r.Index % 2 == 1) ? Theme.GridAlt : Theme.Card;
            };
        }

        // 原地同步表格行：只更新值有变化的单元格，多余行从末尾删除。
        // 刷新不清零已排序的列头 Glyph、不丢用户选择。
        public static void SyncRows(DataGridView g, IList<object[]> rows,
                                    IList<object> tags = null)
        {
            // A null grid or row list does nothing. Each object[] holds cell values in column
            // order, and tags, when given, is matched to rows by index.
            if (g == null || rows == null) return;
            // Extra rows are removed from the end, so the rows before them keep their identity and
            // selection.
            while (g.Rows.Count > rows.Count)
                g.Rows.RemoveAt(g.Rows.Count - 1);
            for (int i = 0; i < rows.Count; i++)
            {
                // Existing rows are reused by position; missing rows are appended.
                DataGridViewRow row = i < g.Rows.Count ? g.Rows[i] : g.Rows[g.Rows.Add()];
                object[] v = rows[i];
                if (v != null)
                {
                    for (int c = 0; c < v.Length && c < row.Cells.Count; c++)
                    {
                        // Old and new values are compared as invariant-culture text, and only
                        // changed cells are written. For example, the number 1.5 and the string
                        // "1.5" count as equal and the cell is left alone.
                        if (!string.Equals(CellText(row.Cells[c].Value), CellText(v[c]), StringComparison.Ordinal))
                            row.Cells[c].Value = v[c];
                    }
                    // The tag goes on the first cell of the row; a null row entry leaves the row's
                    // cells and tag unchanged.
                    if (tags != null && i < tags.Count) row.Cells[0].Tag = tags[i];
                }
            }
        }
        /// <summary>
        /// Null becomes "". If the invariant conversion throws, the object's own ToString is used
        /// instead.
        /// </summary>
        private static string CellText(object v)
        {
            if (v == null) return "";
            try { return Convert.ToString(v, CultureInfo.InvariantCulture); }
            catch { return v.ToString(); }
        }

        // 列：width 为固定宽度；fit=true 按显示内容定宽，width 为最小宽；
        // minWidth>0 为留白列，按 width 比例填充剩余宽度。
        public static DataGridViewColumn Col(string name, string header, int width, int minWidth = 0, bool fit = false)
        {
            // Every column is read-only and not sortable by clicking.
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = header, Width = width, ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // minWidth takes priority over fit. A fill column shares spare width by weight, so
            // Col("a","A",200,80) gets twice the share of a weight-100 fill column and never goes
            // below 80 px.
            if (minWidth > 0)
            {
                c.MinimumWidth = minWidth;
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                c.FillWeight = width;
            }
            else if (fit)
            {
                // For fit columns, width is the minimum, and the column widens to the content of
                // the displayed cells.
                c.MinimumWidth = width;
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
            }
            return c;
        }

        // 内容列：按显示内容定宽
        public static DataGridViewColumn ColFit(string name, string header, int min)
            => Col(name, header, min, 0, true);

        /// <summary>
        /// Fill-docked grid with StyleGrid already applied.
        /// </summary>
        public static DataGridView Grid()
        {
            DataGridView g = new DataGridView();
            g.Dock = DockStyle.Fill;
            StyleGrid(g);
            return g;
        }

        /// <summary>
        /// Tree look: lines in the border colour, 24 px items, and a selection that stays visible
        /// when the tree loses focus.
        /// </summary>
        public static void StyleTree(TreeView t)
        {
            t.BorderStyle = BorderStyle.None;
            t.BackColor = Theme.Card;
            t.ForeColor = Theme.Text1;
            t.Font = Theme.Body();
            t.ShowLines = true;
            t.LineColor = Theme.CardBorder;
            t.HideSelection = false;
            t.FullRowSelect = true;
            t.ItemHeight = 24;
            t.Indent = 20;
        }

        public static void StyleCombo(ComboBox c)
        {
            c.FlatStyle = FlatStyle.Flat;
            // The drop-down-list style lets the user pick only existing items, not type free text.
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.Font = Theme.Body();
            c.BackColor = Theme.Card;
            c.ForeColor = Theme.Text1;
        }

        /// <summary>
        /// Read-only, docked, word-wrapped monospace box with a vertical scroll bar.
        /// </summary>
        public static TextBox LogBox()
        {
            return new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
                BackColor = Theme.LogBg, ForeColor = Theme.LogFg, Font = Theme.Mono(9.5f, FontStyle.Regular)
            };
        }

        /// <summary>
        /// Page colour, body font, and the 32 px application icon from Branding.
        /// </summary>
        public static void ThemeForm(Form f)
        {
            f.BackColor = Theme.Page;
            f.Font = Theme.Body();
            f.Icon = Branding.AppIcon(32);
        }

        // 统一输入框视觉
        public static void StyleInputs(params Control[] cs)
        {
            // Each type test runs on its own, so a control gets the styling of every type it
            // matches; controls of other types are left alone.
            foreach (Control c in cs)
            {
                if (c is TextBox tb)
                {
                    tb.Font = Theme.Body();
                    tb.BackColor = Theme.Card;
                    tb.ForeColor = Theme.Text1;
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
                // Only labels still using the system default text colour are recoloured, so labels
                // given their own colour keep it.
                if (c is Label l && l.ForeColor == SystemColors.ControlText)
                    l.ForeColor = Theme.Text1;
            }
        }

        // 状态说明横条：色块底 + 略深的主调前景
        public static Panel Note(string text, Color kind, Color soft, out Label label)
        {
            // Panel with a soft background around one wrapping label, which is returned through
            // label so callers can change its text later.
            Panel p = new Panel
            {
                BackColor = soft, AutoSize = true, Margin = new Padding(0, 0, 0, 10),
                Padding = new Padding(14, 10, 14, 10)
            };
            // The text is the kind colour darkened by 10 per channel, floored at 0, and wraps at
            // 660 px.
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
