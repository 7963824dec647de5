/*
 * Unit tests for the shared library's non-UI parts: the static logger, SQLite snapshots, chunk
 * counting and the JSON shape of protocol DTOs, time, size, name, hash and token helpers, and the
 * embedded branding images. Every test that touches files works in a fresh folder from Temp.Dir,
 * so tests never see each other's files. The logger is static, so each of its tests calls Init on
 * a new folder first.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Xunit;

namespace BackupBox.Common.Tests {
    public class BxLogTests {
        /// <summary>
        /// Mirrors the logger's day file name: bx- plus the local date in yyyyMMdd form, with a
        /// .log extension.
        /// </summary>
        private static string TodayFile(string dir) {
            return Path.Combine(dir, "bx-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        [Fact]
        public void LinesGoToTheDayFileTheRingAndTheEvent() {
            string dir = Temp.Dir();
            BxLog.Init(dir);
            var seen = new List<string>();
            Action<string> h = seen.Add;
            // The handler is removed in finally because the event is static; left attached it
            // would collect lines from later tests.
            BxLog.Line += h;
            try {
                BxLog.Warn("磁盘将满");
            } finally {
                BxLog.Line -= h;
            }
            // One Warn call must raise exactly one line, ending in the level tag and the message.
            Assert.EndsWith(" [W] 磁盘将满", Assert.Single(seen));
            // The same text must be the newest entry in the ring.
            Assert.Equal(seen[0], BxLog.Recent()[BxLog.Recent().Count - 1]);
            // The folder is new, so the day file holds only this line plus a newline, in UTF-8.
            Assert.Equal(seen[0] + Environment.NewLine, File.ReadAllText(TodayFile(dir), Encoding.UTF8));
        }

        [Fact]
        public void RingKeepsTheLast500Lines() {
            BxLog.Init(Temp.Dir());
            for (int i = 0; i < 510; i++) BxLog.Info("line " + i);
            List<string> recent = BxLog.Recent();
            Assert.Equal(500, recent.Count);
            Assert.EndsWith("line 10", recent[0]);
            Assert.EndsWith("line 509", recent[499]);
        }

        [Fact]
        public void FilePast5MiBRollsOverToDot1() {
            string dir = Temp.Dir();
            string f = TodayFile(dir);
            // A day file one byte past 5 MiB, with an older .1 file already present.
            File.WriteAllBytes(f, new byte[5 * 1024 * 1024 + 1]);
            File.WriteAllText(f + ".1", "older");
            BxLog.Init(dir);
            BxLog.Error("after roll");
            // The oversized file must have replaced the old .1, keeping its 5 MiB + 1 bytes, while
            // the new line starts a fresh day file.
            Assert.Equal(5 * 1024 * 1024 + 1, new FileInfo(f + ".1").Length);
            Assert.EndsWith("[E] after roll" + Environment.NewLine, File.ReadAllText(f));
        }
    }

    public class SqliteSnapshotTests {
        [Fact]
        public void TakeCopiesAnOpenDatabaseWithItsRows() {
            string dir = Temp.Dir();
            string src = Path.Combine(dir, "live.db"), dst = Path.Combine(dir, "copy.db");
            // A stale file at the target shows that Take overwrites it.
            File.WriteAllText(dst, "stale");
            // Pooling=False makes disposing the connection close the file; the snapshot is taken
            // while this connection is still open.
            using (var db = new SQLiteConnection("Data Source=" + src + ";Pooling=False")) {
                db.Open();
                using (var cmd = db.CreateCommand()) {
                    cmd.CommandText = "CREATE TABLE jobs(name TEXT); INSERT INTO jobs VALUES ('a'), ('b');";
                    cmd.ExecuteNonQuery();
                }
                SqliteSnapshot.Take(src, dst);
            }
            Assert.True(SqliteSnapshot.LooksLikeSqlite(dst));
            using (var copy = new SQLiteConnection("Data Source=" + dst + ";Pooling=False")) {
                copy.Open();
                using (var cmd = copy.CreateCommand()) {
                    cmd.CommandText = "SELECT COUNT(*) FROM jobs";
                    // COUNT comes back as a 64-bit integer, hence 2L.
                    Assert.Equal(2L, cmd.ExecuteScalar());
                }
            }
        }

        [Fact]
        public void LooksLikeSqliteRejectsOtherFiles() {
            string dir = Temp.Dir();
            string text = Path.Combine(dir, "a.txt"), shortFile = Path.Combine(dir, "b.db");
            // Starts with the SQLite header text but lacks the NUL byte that ends the 16-byte
            // header.
            File.WriteAllText(text, "SQLite format 3 but not a NUL");
            // Shorter than the header.
            File.WriteAllText(shortFile, "SQLite format");
            Assert.False(SqliteSnapshot.LooksLikeSqlite(text));
            Assert.False(SqliteSnapshot.LooksLikeSqlite(shortFile));
            Assert.False(SqliteSnapshot.LooksLikeSqlite(Path.Combine(dir, "none.db")));
            Assert.Throws<FileNotFoundException>(() =>
                SqliteSnapshot.Take(Path.Combine(dir, "none.db"), Path.Combine(dir, "out.db")));
            // Take must fail on a missing source without creating it, which opening a missing path
            // in SQLite would otherwise do.
            Assert.False(File.Exists(Path.Combine(dir, "none.db")));
        }
    }

    public class ProtocolTests {
        [Fact]
        public void ChunkCountSplitsAbove20MiB() {
            const long MiB = 1024 * 1024;
            // The expected counts fit 8 MiB pieces once a file passes 20 MiB: 20 MiB is one piece,
            // 20 MiB + 1 rounds up to 3, 24 MiB is exactly 3 and one byte more needs 4.
            Assert.Equal(1, Protocol.ChunkCount(0));
            Assert.Equal(1, Protocol.ChunkCount(20 * MiB));
            Assert.Equal(3, Protocol.ChunkCount(20 * MiB + 1));
            Assert.Equal(3, Protocol.ChunkCount(24 * MiB));
            Assert.Equal(4, Protocol.ChunkCount(24 * MiB + 1));
        }

        [Fact]
        public void DtosUseSnakeCaseJsonKeys() {
            string json = JsonConvert.SerializeObject(new RegisterResponse { ok = true, agent_id = "a1", token = "t" });
            Assert.Contains("\"agent_id\":\"a1\"", json);
            // register_closed was never set but is still written, as false.
            Assert.Contains("\"register_closed\":false", json);
            var ping = JsonConvert.DeserializeObject<PingRequest>(
                "{\"device_name\":\"pc\",\"tasks\":[{\"alias\":\"docs\",\"interval_hours\":6,\"last_ok_at\":\"\"}]}");
            Assert.Equal("pc", ping.device_name);
            Assert.Equal(6, ping.tasks[0].interval_hours);
            Assert.Equal("docs", ping.tasks[0].alias);
            var status = JsonConvert.DeserializeObject<UploadStatusResponse>("{\"ok\":true,\"have\":[0,2],\"done\":1}");
            Assert.Equal(new[] { 0, 2 }, status.have);
        }
    }

    public class UtilTests {
        [Fact]
        public void TimesRoundTripAndBadInputIsMinValue() {
            var t = new DateTime(2026, 3, 4, 5, 6, 7);
            // Format writes yyyy-MM-dd HH:mm:ss, and Parse reads it back to the same value.
            Assert.Equal("2026-03-04 05:06:07", Util.Format(t));
            Assert.Equal(t, Util.Parse(Util.Format(t)));
            // Null, a date without a time and garbage all parse to DateTime.MinValue instead of
            // throwing.
            Assert.Equal(DateTime.MinValue, Util.Parse(null));
            Assert.Equal(DateTime.MinValue, Util.Parse("2026-03-04"));
            Assert.Equal(DateTime.MinValue, Util.Parse("not a time"));
        }

        [Fact]
        public void SizesAndNames() {
            Assert.Equal("1023 B", Util.HumanSize(1023));
            // 1536 bytes is 1.5 KB; the expected text is built with the current culture's decimal
            // separator.
            Assert.Equal(1.5.ToString("0.#") + " KB", Util.HumanSize(1536));
            // 2048 × 2^40 bytes stays in TB, so TB is the largest unit.
            Assert.Equal("2048 TB", Util.HumanSize(2048L << 40));
            // The space, the slash and the non-ASCII character each become an underscore.
            Assert.Equal("a_b__.txt", Util.SafeName("a b/中.txt"));
            Assert.Equal("unnamed", Util.SafeName(""));
            // Long names are cut to 96 characters.
            Assert.Equal(96, Util.SafeName(new string('x', 200)).Length);
        }

        [Fact]
        public void HashesAndTokens() {
            const string abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
            byte[] data = Encoding.ASCII.GetBytes("xabcx");
            // Bytes 1 to 3 of xabcx are abc, so the slice and a file holding abc must give the
            // same lowercase hex digest.
            Assert.Equal(abc, Util.Sha256Bytes(data, 1, 3));
            string f = Path.Combine(Temp.Dir(), "abc.bin");
            File.WriteAllText(f, "abc");
            Assert.Equal(abc, Util.Sha256File(f));
            // Token() gives 32 lowercase hex digits; Token(4) gives 8, two per byte.
            Assert.Matches("^[0-9a-f]{32}$", Util.Token());
            Assert.Equal(8, Util.Token(4).Length);
            Assert.NotEqual(Util.Token(), Util.Token());
        }
    }

    public class BrandingTests {
        [Fact]
        public void IconAndMarkComeFromTheEmbeddedAssets() {
            using (Icon small = Branding.AppIcon(16))
            using (Icon large = Branding.AppIcon(32)) {
                Assert.Equal(new Size(16, 16), small.Size);
                Assert.Equal(new Size(32, 32), large.Size);
            }
            using (Bitmap a = Branding.Mark(34))
            using (Bitmap b = Branding.Mark(34)) {
                Assert.Equal(new Size(34, 34), a.Size);
                // Each Mark call returns a new bitmap, so every caller can dispose its own.
                Assert.NotSame(a, b);
            }
        }
    }

    internal static class Temp {
        public static string Dir() {
            // A new GUID-named folder under the temp path on each call.
            string d = Path.Combine(Path.GetTempPath(), "bbtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
