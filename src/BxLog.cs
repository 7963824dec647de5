/*
 * Keeps the last 500 log lines in memory, appends each line to a per-day file in the directory
 * given to Init, and passes it to any Line subscribers. One lock serialises the ring and the file
 * work, and subscribers are called after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BackupBox.Common {
    // File + ring-buffer logger. Writes the line only; the live view (if any)
    // subscribes to Line. Logging must never crash the worker, so every
    // filesystem touch is wrapped.
    public static class BxLog {
        private static readonly object _lock = new object();
        private static readonly Queue<string> _ring = new Queue<string>();
        private const int RingCap = 500;

        private static string _dir;
        private const long MaxFileBytes = 5L * 1024 * 1024;

        public static event Action<string> Line;

        public static void Init(string logDir) {
            lock (_lock) {
                _dir = logDir;
                try { Directory.CreateDirectory(_dir); } catch { }
            }
        }

        public static void Info(string msg) { Write("I", msg); }
        public static void Warn(string msg) { Write("W", msg); }
        public static void Error(string msg) { Write("E", msg); }

        private static void Write(string lvl, string msg) {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + lvl + "] " + msg;
            Action<string> h;
            lock (_lock) {
                // Once more than 500 lines are held, the oldest are dropped; Recent returns a copy
                // in oldest-first order.
                _ring.Enqueue(line);
                while (_ring.Count > RingCap) _ring.Dequeue();
                try {
                    // Before Init runs, _dir is null and lines are kept only in memory.
                    if (_dir != null) {
                        string f = Path.Combine(_dir, "bx-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                        // The size check runs before the append, so a file can pass 5 MiB by one
                        // line. It is then renamed to .1, replacing any earlier .1 for that day.
                        if (File.Exists(f) && new FileInfo(f).Length > MaxFileBytes) {
                            if (File.Exists(f + ".1")) File.Delete(f + ".1");
                            File.Move(f, f + ".1");
                        }
                        File.AppendAllText(f, line + Environment.NewLine, Encoding.UTF8);
                    }
                } catch { }
            }
            // Copied to a local so that a subscriber removed on another thread cannot null the
            // field between the check and the call; handler exceptions are swallowed.
            h = Line;
            if (h != null) { try { h(line); } catch { } }
        }

        public static List<string> Recent() {
            lock (_lock) return new List<string>(_ring);
        }
    }
}
