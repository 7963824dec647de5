/*
 * End-to-end tests of the update path: a local HTTP source serves a manifest and a zip per app.
 * UpdateClient fetches and compares versions, downloads and verifies packages, and hands off to
 * the updater. The updater replaces files after the running program exits and then restarts it,
 * and UpdatePanel drives a check from its button. Packages are built in memory from name and text
 * pairs. The updater tests run chmod and sleep, so they need a Unix-like system.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BackupBox.Common.Tests {
    // A static update source on 127.0.0.1: path -> body, 404 for anything else.
    internal sealed class Source : IDisposable {
        private readonly HttpListener _http = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string Base;
        /// <summary>
        /// Counted on the server thread with Interlocked; tests read it to see whether a call made
        /// any request.
        /// </summary>
        public int Requests;

        public Source() {
            Base = "http://127.0.0.1:" + FreePort();
            _http.Prefixes.Add(Base + "/");
            _http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port, which is read and released for the
        /// listener.
        /// </summary>
        public static int FreePort() {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void Serve() {
            try {
                while (true) {
                    // Blocks for the next request; once Dispose closes the listener this throws
                    // and the loop ends.
                    HttpListenerContext c = _http.GetContext();
                    Interlocked.Increment(ref Requests);
                    byte[] body;
                    if (Files.TryGetValue(c.Request.Url.AbsolutePath, out body)) {
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                    } else {
                        c.Response.StatusCode = 404;
                    }
                    c.Response.Close();
                }
            } catch (Exception) {
                // Stopped.
            }
        }

        /// <summary>
        /// Serves the zip at /app/app-version.zip, for example /client/client-2.0.zip, beside a
        /// manifest.json carrying its version, size and SHA-256, so a client can find and check the
        /// package.
        /// </summary>
        public UpdateManifest Publish(string app, string version, byte[] zip) {
            var m = new UpdateManifest { version = version, size = zip.Length, sha256 = Util.Sha256Bytes(zip, 0, zip.Length) };
            Files["/" + app + "/" + app + "-" + version + ".zip"] = zip;
            Files["/" + app + "/manifest.json"] = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(m));
            return m;
        }

        public void Dispose() { _http.Close(); }
    }

    public class UpdateClientTests {
        internal static byte[] Zip(params string[] nameThenText) {
            using (var ms = new MemoryStream()) {
                // leaveOpen keeps the stream usable after the archive is disposed, which is when
                // the zip's central directory is written; ToArray must come after that.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
                    for (int i = 0; i < nameThenText.Length; i += 2)
                        using (var w = new StreamWriter(zip.CreateEntry(nameThenText[i]).Open()))
                            w.Write(nameThenText[i + 1]);
                }
                return ms.ToArray();
            }
        }

        [Fact]
        public void CheckFindsNewerOrUpToDateOrFails() {
            using (var src = new Source()) {
                src.Publish("client", "1.10.0", Zip("a.txt", "x"));
                UpdateManifest m;
                string err;
                Assert.True(UpdateClient.Fetch(src.Base, "client", out m, out err));
                Assert.Equal("1.10.0", m.version);
                // Versions compare by number per part: 1.9.5 is older than 1.10.0 because 9 < 10.
                Assert.True(UpdateClient.IsNewer("1.9.5", m));
                // An installed 1.10 is not behind 1.10.0, and neither is 2.0.
                Assert.False(UpdateClient.IsNewer("1.10", m));
                Assert.False(UpdateClient.IsNewer("2.0", m));

                // An app with no manifest fails with the HTTP status in the error and a null
                // manifest.
                Assert.False(UpdateClient.Fetch(src.Base, "server", out m, out err));
                Assert.Contains("404", err);
                Assert.Null(m);

                src.Files["/bad/manifest.json"] = Encoding.UTF8.GetBytes("{not json");
                Assert.False(UpdateClient.Fetch(src.Base, "bad", out m, out err));
                Assert.False(string.IsNullOrEmpty(err));
                // Valid JSON without a version is still refused.
                src.Files["/bare/manifest.json"] = Encoding.UTF8.GetBytes("{\"size\":3}");
                Assert.False(UpdateClient.Fetch(src.Base, "bare", out m, out err));
                Assert.Contains("版本", err);
            }
            UpdateManifest none;
            string down;
            // A port with nothing listening and an unparseable base URL both return false rather
            // than throwing.
            Assert.False(UpdateClient.Fetch("http://127.0.0.1:" + Source.FreePort(), "client", out none, out down));
            Assert.False(string.IsNullOrEmpty(down));
            Assert.False(UpdateClient.Fetch("not a url", "client", out none, out down));
        }

        [Fact]
        public void AutoUpgradableNeedsMinVersionAndChecks() {
            string why;
            var m = new UpdateManifest { version = "3.0", size = 10, sha256 = "ab", min_version = "2.5" };
            // Automatic upgrade needs the installed version at or above min_version, and the
            // reason names the required version.
            Assert.False(UpdateClient.AutoUpgradable("2.4.9", m, out why));
            Assert.Contains("2.5", why);
            // 2.10 is above 2.5 by number, though it sorts lower as text.
            Assert.True(UpdateClient.AutoUpgradable("2.10", m, out why));
            m.sha256 = null;
            // Without a hash an automatic upgrade is refused.
            Assert.False(UpdateClient.AutoUpgradable("2.10", m, out why));
            Assert.Contains("sha256", why);
        }

        [Fact]
        public void DownloadReportsProgressChecksAndReuses() {
            string dir = Temp.Dir();
            using (var src = new Source()) {
                UpdateManifest m = src.Publish("client", "2.0", Zip("a.txt", new string('z', 300000)));
                var seen = new List<long>();
                string zip, err;
                // The callback gets bytes so far and the manifest size as total; the last report
                // equals the full size.
                Assert.True(UpdateClient.Download(src.Base, "client", m, dir, (got, total) => {
                    Assert.Equal(m.size, total);
                    seen.Add(got);
                }, out zip, out err));
                // The package is saved as app-version.zip in the download folder.
                Assert.Equal(Path.Combine(dir, "client-2.0.zip"), zip);
                Assert.Equal(m.size, seen.Last());
                Assert.Equal(m.sha256, Util.Sha256File(zip));

                int before = src.Requests;
                Assert.True(UpdateClient.Download(src.Base, "client", m, dir, null, out zip, out err));
                // A file already present with the right hash is reused without any request.
                Assert.Equal(before, src.Requests);

                File.Delete(zip);
                m.sha256 = new string('0', 64);
                // After a hash mismatch the download fails and the bad file is removed.
                Assert.False(UpdateClient.Download(src.Base, "client", m, dir, null, out zip, out err));
                Assert.Contains("sha256", err);
                Assert.False(File.Exists(zip));
                m.size++;
                // A size mismatch is reported with its own message.
                Assert.False(UpdateClient.Download(src.Base, "client", m, dir, null, out zip, out err));
                Assert.Contains("大小", err);
                m.version = "9.9";
                // An unpublished version gives a 404 and leaves no file.
                Assert.False(UpdateClient.Download(src.Base, "client", m, dir, null, out zip, out err));
                Assert.Contains("404", err);
                Assert.False(File.Exists(zip));
            }
        }

        [Fact]
        public void ApplyRefusesAWrongHashOrAMissingUpdater() {
            string dir = Temp.Dir();
            string zip = Path.Combine(dir, "client-2.0.zip");
            File.WriteAllBytes(zip, Zip("a.txt", "new"));
            string err;
            // The test's own folder is the app folder here, so only the wrong hash can cause this
            // failure.
            Assert.False(UpdateClient.Apply(zip, AppDomain.CurrentDomain.BaseDirectory, "Client.exe", new string('0', 64), out err));
            Assert.Contains("sha256", err);
            // With the right hash but an app folder lacking Updater.exe, Apply refuses and copies
            // nothing next to the package.
            Assert.False(UpdateClient.Apply(zip, Temp.Dir(), "Client.exe", Util.Sha256File(zip), out err));
            Assert.Contains("Updater.exe", err);
            Assert.False(File.Exists(Path.Combine(dir, "Updater.exe")));
        }
    }

    public class UpdaterTests {
        private static string MainScript(string appDir) {
            // Stands in for the program: records that it was started again.
            string main = Path.Combine(appDir, "main.sh");
            // The script writes its marker relative to its working directory, so the marker
            // appears in appDir only when the updater starts it there.
            File.WriteAllText(main, "#!/bin/sh\necho restarted > restarted.txt\n");
            // The script cannot be started without execute permission.
            Process.Start("chmod", "+x " + main).WaitForExit();
            return main;
        }

        private static void WaitFor(string file) {
            // Polls up to 100 × 50 ms, five seconds, because the restarted script runs on its own.
            for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(50);
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void ExtractsOverTheFolderOnceTheProcessHasExited() {
            string appDir = Temp.Dir(), zip = Path.Combine(Temp.Dir(), "p.zip");
            MainScript(appDir);
            File.WriteAllText(Path.Combine(appDir, "a.txt"), "old");
            File.WriteAllText(Path.Combine(appDir, "keep.txt"), "kept");
            File.WriteAllBytes(zip, UpdateClientTests.Zip("a.txt", "new", "sub/b.txt", "b"));
            // A short sleep process stands in for the running program whose exit the updater waits
            // for.
            using (Process running = Process.Start("sleep", "1")) {
                int rc = BackupBox.Updater.Program.Main(new[] { zip, appDir, "main.sh", running.Id.ToString() });
                // Main returns only after the given process has ended.
                Assert.True(running.HasExited);
                Assert.Equal(0, rc);
            }
            Assert.Equal("new", File.ReadAllText(Path.Combine(appDir, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(appDir, "sub", "b.txt")));
            // Files not in the package are left alone, and folders in entry names such as sub/ are
            // created.
            Assert.Equal("kept", File.ReadAllText(Path.Combine(appDir, "keep.txt")));
            WaitFor(Path.Combine(appDir, "restarted.txt"));
        }

        [Fact]
        public void ABrokenPackageStillRestartsTheOldProgram() {
            string appDir = Temp.Dir(), zip = Path.Combine(Temp.Dir(), "p.zip");
            MainScript(appDir);
            File.WriteAllText(zip, "not a zip");
            // The package is not a zip: Main reports failure with a nonzero code but still
            // restarts the program.
            int rc = BackupBox.Updater.Program.Main(new[] { zip, appDir, "main.sh", "999999" });
            Assert.NotEqual(0, rc);
            WaitFor(Path.Combine(appDir, "restarted.txt"));
        }
    }

    public class UpdatePanelTests {
        [Fact]
        public void CheckButtonShowsTheNewerVersion() {
            using (var src = new Source()) {
                src.Publish("client", "2.1", UpdateClientTests.Zip("a.txt", "x"));
                // The stored base URL has a trailing slash; after the check it must be saved
                // without it.
                var settings = new Dictionary<string, string> { { "update_base_url", src.Base + "/" } };
                var said = new List<string>();
                var panel = new UpdatePanel(new UpdateOptions {
                    CurrentVersion = "2.0", App = "client", DownloadDir = Temp.Dir(), MainExe = "Client.exe",
                    Setting = (k, d) => settings.ContainsKey(k) ? settings[k] : d,
                    Save = (k, v) => settings[k] = v,
                    Say = said.Add
                });
                // The panel posts its results through its own handle, which must exist before the
                // check starts.
                IntPtr handle = panel.Handle;
                List<Control> all = Flatten(panel).ToList();
                Badge state = all.OfType<Badge>().Single();
                FlatButton check = all.OfType<FlatButton>().Single(b => b.Text == "检查更新");
                FlatButton apply = all.OfType<FlatButton>().Single(b => b.Text == "立即升级");

                check.PerformClick();
                var sw = Stopwatch.StartNew();
                // Pumps messages so the posted result can arrive, for up to 15 s while the state
                // still shows the checking text.
                while (state.Text == "正在检查…" && sw.ElapsedMilliseconds < 15000) {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Assert.Equal("发现新版 v2.1", state.Text);
                Assert.True(apply.Enabled);
                Assert.Equal(src.Base, settings["update_base_url"]);
                // A successful check saves default options: auto check on, auto apply off, and a
                // parseable last-check time.
                Assert.Equal("1", settings["update_auto_check"]);
                Assert.Equal("0", settings["update_auto_apply"]);
                Assert.NotEqual(DateTime.MinValue, Util.Parse(settings["update_last_check"]));
                Assert.Contains(said, s => s.StartsWith("发现新版 v2.1"));
                panel.Dispose();
            }
        }

        /// <summary>
        /// Yields every descendant depth-first, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> Flatten(Control c) {
            foreach (Control child in c.Controls) {
                yield return child;
                foreach (Control d in Flatten(child)) yield return d;
            }
        }
    }
}
