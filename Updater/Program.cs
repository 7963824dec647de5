using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace BackupBox.Updater {
    // Started by UpdateClient.Apply as: Updater.exe <zip> <appDir> <mainExe> <pid>. Waits for the
    // program to exit, extracts the package over its folder and starts it again.
    public static class Program {
        public static int Main(string[] args) {
            if (args.Length < 4) {
                Console.Error.WriteLine("usage: Updater.exe <zip> <appDir> <mainExe> <pid>");
                return 2;
            }
            string zip = args[0], appDir = Path.GetFullPath(args[1]), mainExe = args[2];
            try {
                using (Process p = Process.GetProcessById(int.Parse(args[3]))) p.WaitForExit();
            } catch (ArgumentException) {
                // Already gone.
            }
            int rc = 0;
            try {
                using (ZipArchive archive = ZipFile.OpenRead(zip)) {
                    foreach (ZipArchiveEntry e in archive.Entries) {
                        string target = Path.GetFullPath(Path.Combine(appDir, e.FullName));
                        if (e.Name.Length == 0) {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        e.ExtractToFile(target, true);
                    }
                }
            } catch (Exception ex) {
                // The program is started again all the same, so the user keeps the old version.
                Console.Error.WriteLine("解压升级包失败: " + ex.Message);
                rc = 1;
            }
            Process.Start(new ProcessStartInfo(Path.Combine(appDir, mainExe)) { WorkingDirectory = appDir });
            return rc;
        }
    }
}
