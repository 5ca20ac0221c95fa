/*
 * Runs the built TrayDock.exe under mono from throwaway folders, so tests see its behaviour end to
 * end through console output and the diag.txt it writes. Parallel test runs are switched off for
 * the whole assembly because tests share static settings such as Store.OverrideDir, and
 * environment variables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TrayDock.Tests {
    // 在临时目录里放一份 TrayDock.exe，像用户一样用 mono 跑它
    static class Exe {
        public static string Built { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrayDock.exe"); } }

        public static string NewDir(bool portable) {
            // Eight hex characters of a GUID keep the folders apart; portable.txt marks a copy
            // whose tests expect its data under the folder's own data directory.
            string d = Path.Combine(Path.GetTempPath(), "td-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            File.Copy(Built, Path.Combine(d, "TrayDock.exe"));
            if (portable) File.WriteAllText(Path.Combine(d, "portable.txt"), "");
            return d;
        }

        // 返回控制台输出；diag.txt 在 dir 里
        public static string Run(string dir, string args, int ms = 30000) {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "TrayDock.exe") + "\" " + args) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir
            };
            using (var p = Process.Start(psi)) {
                // Both streams are drained asynchronously before the wait, so a full pipe cannot
                // stall the child; on timeout the child is killed and args becomes the exception
                // message.
                var err = p.StandardError.ReadToEndAsync();
                var o = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(ms)) { p.Kill(); throw new TimeoutException(args); }
                Task.WaitAll(new Task[] { o, err }, 3000);                        // 它起的新进程可能还拿着输出
                return (o.IsCompleted ? o.Result : "") + (err.IsCompleted ? err.Result : "");
            }
        }

        public static string Diag(string dir) { return File.ReadAllText(Path.Combine(dir, "diag.txt")); }
    }
}
