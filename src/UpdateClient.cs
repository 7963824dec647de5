using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace BackupBox.Common {
    // What the host program hands the update panel: its version and folders, its settings store,
    // its log line and, where it has them, a busy test and a way to exit.
    public class UpdateOptions {
        public string CurrentVersion { get; set; }
        public string App { get; set; }                 // the program's folder on the update source
        public string DownloadDir { get; set; }
        public string MainExe { get; set; }             // file name restarted after the install
        public Func<string, string, string> Setting { get; set; }   // (key, default) -> value
        public Action<string, string> Save { get; set; }            // (key, value)
        public Action<string> Say { get; set; }
        public Func<bool> IsBusy { get; set; }          // null: always idle
        public Action RequestExit { get; set; }         // null: the host exits by itself
    }

    /// <summary>
    /// {base}/{app}/manifest.json. Property names are the JSON keys, as in Protocol.
    /// </summary>
    public class UpdateManifest {
        public string version { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public string released { get; set; }
        public string notes { get; set; }
        public string min_version { get; set; }       // older versions cannot upgrade in place
    }

    // The update source is a plain HTTP(S) server of static files: the manifest at
    // {base}/{app}/manifest.json and the package, a zip of the program's folder, at
    // {base}/{app}/{app}-{version}.zip.
    public static class UpdateClient {
        private const string UpdaterExe = "Updater.exe";

        public static bool Fetch(string baseUrl, string app, out UpdateManifest manifest, out string err) {
            manifest = null;
            err = null;
            string json;
            try {
                using (var wc = new WebClient()) {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    json = wc.DownloadString(baseUrl + "/" + app + "/manifest.json");
                }
            } catch (Exception ex) {
                // Runs on the panel's worker thread: a bad address must come back as an error.
                err = Describe(ex);
                return false;
            }
            try {
                manifest = JsonConvert.DeserializeObject<UpdateManifest>(json);
            } catch (JsonException) {
                err = "升级清单不是有效的 JSON";
                return false;
            }
            if (manifest == null || string.IsNullOrEmpty(manifest.version)) {
                manifest = null;
                err = "升级清单缺少版本号";
                return false;
            }
            return true;
        }

        public static bool IsNewer(string current, UpdateManifest manifest) {
            return Compare(manifest.version, current) > 0;
        }

        public static bool AutoUpgradable(string current, UpdateManifest manifest, out string why) {
            why = null;
            if (!string.IsNullOrEmpty(manifest.min_version) && Compare(current, manifest.min_version) < 0) {
                why = "当前版本低于 v" + manifest.min_version + "，不能原地升级，请手动下载安装";
                return false;
            }
            if (string.IsNullOrEmpty(manifest.sha256) || manifest.size <= 0) {
                why = "升级清单缺少 sha256 或大小，无法校验升级包";
                return false;
            }
            return true;
        }

        public static bool Download(string baseUrl, string app, UpdateManifest manifest, string dir,
                                    Action<long, long> progress, out string zip, out string err) {
            err = null;
            zip = Path.Combine(dir, app + "-" + manifest.version + ".zip");
            try {
                Directory.CreateDirectory(dir);
                // A package already here that checks out is used as it is.
                if (File.Exists(zip) && SameHash(Util.Sha256File(zip), manifest.sha256)) return true;

                var req = (HttpWebRequest)WebRequest.Create(baseUrl + "/" + app + "/" + app + "-" + manifest.version + ".zip");
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (var dst = new FileStream(zip, FileMode.Create, FileAccess.Write)) {
                    long total = resp.ContentLength > 0 ? resp.ContentLength : manifest.size;
                    byte[] buf = new byte[81920];
                    long got = 0;
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                        dst.Write(buf, 0, n);
                        got += n;
                        if (progress != null) progress(got, total);
                    }
                }
            } catch (Exception ex) {
                err = "下载升级包失败：" + Describe(ex);
            }
            if (err == null && new FileInfo(zip).Length != manifest.size)
                err = "升级包大小不符（应为 " + manifest.size + " 字节）";
            else if (err == null && !SameHash(Util.Sha256File(zip), manifest.sha256))
                err = "升级包 sha256 校验失败";
            if (err == null) return true;
            try { File.Delete(zip); } catch { }
            return false;
        }

        // Starts a copy of the Updater made beside the package, so the package may replace
        // Updater.exe in appDir as well. The Updater waits for this process to exit.
        public static bool Apply(string zip, string appDir, string mainExe, string sha256, out string err) {
            err = null;
            try {
                if (!SameHash(Util.Sha256File(zip), sha256)) {
                    err = "升级包 sha256 校验失败";
                    return false;
                }
                string updater = Path.Combine(appDir, UpdaterExe);
                if (!File.Exists(updater)) {
                    err = "程序目录里没有 " + UpdaterExe;
                    return false;
                }
                zip = Path.GetFullPath(zip);
                string copy = Path.Combine(Path.GetDirectoryName(zip), UpdaterExe);
                File.Copy(updater, copy, true);
                string args = Quote(zip) + " " + Quote(appDir) + " " + Quote(mainExe)
                              + " " + Process.GetCurrentProcess().Id;
                Process.Start(new ProcessStartInfo(copy, args) {
                    UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(copy)
                });
                return true;
            } catch (Exception ex) {
                err = "无法交给 Updater：" + ex.Message;
                return false;
            }
        }

        // Dotted version numbers compared part by part as numbers, so 1.10 is newer than 1.9.
        private static int Compare(string a, string b) {
            string[] x = (a ?? "").Split('.'), y = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                long p, q;
                long.TryParse(i < x.Length ? x[i] : "0", out p);
                long.TryParse(i < y.Length ? y[i] : "0", out q);
                if (p != q) return p < q ? -1 : 1;
            }
            return 0;
        }

        private static bool SameHash(string a, string b) {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Describe(Exception ex) {
            var we = ex as WebException;
            var resp = we != null ? we.Response as HttpWebResponse : null;
            if (resp != null) return "更新源返回 " + (int)resp.StatusCode + " " + resp.StatusDescription;
            return (we != null ? "连不上更新源：" : "") + ex.Message;
        }

        private static string Quote(string s) {
            return "\"" + s + "\"";
        }
    }
}
