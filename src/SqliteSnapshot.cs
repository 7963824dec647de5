using System;
using System.Data.SQLite;
using System.IO;

namespace BackupBox.Common {
    // SQLite online-backup wrapper. Takes a consistent copy of a SQLite
    // database that may be in use by another process, without closing it.
    public static class SqliteSnapshot {
        public static void Take(string srcPath, string destPath) {
            if (!File.Exists(srcPath)) throw new FileNotFoundException("源数据库文件不存在", srcPath);
            // Any earlier copy is removed first, so New=True starts from an empty database.
            if (File.Exists(destPath)) File.Delete(destPath);

            // FailIfMissing stops a source that vanished after the check from being created empty.
            // The 10 s timeout waits out another process's lock, and without pooling the file
            // handles close on dispose.
            var csb = new SQLiteConnectionStringBuilder {
                DataSource = srcPath,
                Version = 3,
                FailIfMissing = true,
                DefaultTimeout = 10,
                Pooling = false
            };
            // A builder for the destination too keeps a ';' or '=' in its path part of the path.
            var dcsb = new SQLiteConnectionStringBuilder {
                DataSource = destPath,
                Version = 3,
                Pooling = false
            };
            dcsb["New"] = true;
            using (var src = new SQLiteConnection(csb.ToString()))
            using (var dst = new SQLiteConnection(dcsb.ToString())) {
                src.Open();
                dst.Open();
                // -1 copies all pages in one step. Failures propagate, and a partial destination
                // file is left in place.
                src.BackupDatabase(dst, "main", "main", -1, null, 0);
                dst.Close();
                src.Close();
            }
        }

        public static bool LooksLikeSqlite(string path) {
            try {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    byte[] buf = new byte[16];
                    // Files under 16 bytes, or that cannot be opened, count as not SQLite.
                    // ReadWrite sharing lets the check run while another process writes.
                    if (fs.Read(buf, 0, 16) < 16) return false;
                    return buf[0] == 'S' && buf[1] == 'Q' && buf[2] == 'L'
                        && buf[3] == 'i' && buf[4] == 't' && buf[5] == 'e' && buf[15] == 0;
                }
            } catch { return false; }
        }
    }
}
