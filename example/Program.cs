/*
 * Starts one WinForms window that logs to a folder beside the program and keeps string settings in
 * a JSON file there. It fills a page host with three pages: a metrics card, an update panel and a
 * live log view. The update panel reaches settings and logging only through the callbacks it is
 * handed. Log lines reach the window from the ring at startup and from the event afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using BackupBox.Common;
using Newtonsoft.Json;

namespace BackupBox.Example {
    // A short shell standing in for the client and server programs: one window that creates the
    // library's controls and sets them going.
    public static class Program {
        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded apartment, for example for the
        /// clipboard and common dialogs.
        /// </summary>
        [STAThread]
        public static void Main() {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(AppDomain.CurrentDomain.BaseDirectory));
        }
    }

    public class MainForm : Form {
        private readonly string _settingsFile;
        private readonly Dictionary<string, string> _settings;

        public MainForm(string here) {
            // Logging starts before anything else so the startup line below has a folder to go to.
            BxLog.Init(Path.Combine(here, "logs"));
            _settingsFile = Path.Combine(here, "settings.json");
            // A missing settings file means an empty dictionary; every value is a string.
            _settings = File.Exists(_settingsFile)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_settingsFile))
                : new Dictionary<string, string>();
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            BxLog.Info("示例启动 v" + version);

            Text = "BackupBox 示例";
            Size = new System.Drawing.Size(1100, 720);
            Widgets.ThemeForm(this);
            var header = new HeaderBand("示例外壳");
            var host = new PageHost();
            Controls.Add(host);
            Controls.Add(header);
            header.SetStatus("运行中", "v" + version, Theme.Ok);

            var overview = new Card("本机") { Height = 150 };
            overview.Body.Controls.Add(Widgets.MetricRow(
                new MetricTile { Caption = "版本", Value = version },
                new MetricTile { Caption = "启动于", Value = DateTime.Now.ToString("HH:mm") },
                new MetricTile { Caption = "页面", Value = "3", Unit = "个" }));
            host.AddStack("home", "概览").Add(overview);

            // The panel gets settings only through these callbacks: an unknown key returns the
            // caller's default, and each save rewrites the whole dictionary as indented JSON.
            var updates = new UpdatePanel(new UpdateOptions {
                CurrentVersion = version,
                App = "example",
                DownloadDir = Path.Combine(here, "updates"),
                MainExe = Path.GetFileName(Assembly.GetExecutingAssembly().Location),
                Setting = (key, def) => _settings.TryGetValue(key, out string v) ? v : def,
                Save = (key, value) => {
                    // The dictionary changes first, so if the write throws the new value still
                    // holds in memory for this run.
                    _settings[key] = value;
                    File.WriteAllText(_settingsFile, JsonConvert.SerializeObject(_settings, Formatting.Indented));
                },
                Say = BxLog.Info,
                RequestExit = Close
            }) { Dock = DockStyle.Fill };
            var updateCard = new Card("程序更新") { Height = 420 };
            updateCard.Body.Controls.Add(updates);
            host.AddStack("update", "更新").Add(updateCard);

            TextBox log = Widgets.LogBox();
            // Preloads the lines logged before this box existed, such as the startup line; later
            // ones are appended with a leading newline because Lines leaves no trailing one.
            log.Lines = BxLog.Recent().ToArray();
            BxLog.Line += line => {
                // The event can fire on any thread, so the append is posted to the UI thread;
                // BeginInvoke needs a live handle, hence the check.
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => log.AppendText(Environment.NewLine + line)));
            };
            host.AddFillCard("log", "日志").Body.Controls.Add(log);

            // Opens on the overview page.
            host.ShowPage("home");
            Shown += delegate {
                // The update page is not shown yet, and the panel posts its results through its
                // own handle: create it before the check starts.
                IntPtr handle = updates.Handle;
                updates.MaybeAutoCheck();
            };
        }
    }
}
