/*
 * Entry point for the tray utility, with many one-shot command-line modes that each do one job,
 * log through Diag and exit. Main checks the arguments in a fixed order: window hide and show by
 * process id, moving a launcher item, shortcuts, migration, update checks and membership commands
 * all return early. Only after those does it handle the handoff from an old process, the first-run
 * welcome, copying itself to the install folder and relaunching elevated. The screenshot and
 * self-test modes come next, and finally the single-instance mutex that guards the tray form.
 * Relocation and migration both start the new copy with --installed=1, --oldpid and --old, so that
 * process waits for this one to exit and then deletes the old executable.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TrayDock
{
    internal static class Program
    {
        /// <summary>
        /// Set from --nowelcome in Main before any form is created.
        /// </summary>
        public static bool SkipWelcome = false;
        /// <summary>
        /// Set from --showpanel in Main before any form is created.
        /// </summary>
        public static bool ShowPanelOnStart = false;

        /// <summary>
        /// The order of the branches below matters: one-shot commands run before setup, relocation
        /// and elevation, so they never trigger an install or a UAC prompt.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
            // The first log line of every run records the argument count, the admin role, the
            // integrity value and the restricted-job flag, so later branch logs can be read
            // against them.
            Diag.Reset("main start argc=" + (args == null ? 0 : args.Length) +
                " elevated=" + IsElevated() + " integrity=" + Native.CurrentIntegrity() +
                " sandboxed=" + Native.InRestrictedJob());
            SkipWelcome = HasArg(args, "--nowelcome");
            ShowPanelOnStart = HasArg(args, "--showpanel");

            var pidHide = ArgInt(args, "--pidhide=");
            // Mode defaults to "hide" when --mode= is absent or empty; state is saved before
            // returning because this process exits at once.
            if (pidHide > 0) { WindowHider.LoadState(); int fn; string mode = ArgStr(args, "--mode="); if (string.IsNullOrEmpty(mode)) mode = "hide"; int h = WindowHider.HidePid(pidHide, mode, out fn); Diag.Write("pidhide " + pidHide + " hidden=" + h + " found=" + fn); WindowHider.SaveState(); return; }
            var pidShow = ArgInt(args, "--pidshow=");
            if (pidShow > 0) { WindowHider.LoadState(); Diag.Write("pidshow " + pidShow + " restored=" + WindowHider.UnhidePid(pidShow)); WindowHider.SaveState(); return; }
            // Needs exactly four comma-separated integers, e.g. --movec=0,2,1,0 moves item 2 of
            // category 0 into category 1 with before=0; any other part count falls through to
            // normal startup.
            var movec = ArgStr(args, "--movec=");      // cat,idx,targetCat,before
            if (!string.IsNullOrEmpty(movec))
            {
                var pp = movec.Split(',');
                if (pp.Length == 4)
                {
                    // int.Parse throws on non-numeric parts, and that exception reaches the outer
                    // catch, which logs FATAL and rethrows.
                    int fc = int.Parse(pp[0]), fi = int.Parse(pp[1]), tc = int.Parse(pp[2]), before = int.Parse(pp[3]);
                    var cfg = Store.Load();
                    // Short-circuiting means MoveItem runs only when the source category and item
                    // indices are below their counts; the config is saved only if the move reports
                    // success.
                    bool ok = fc < cfg.Categories.Count && fi < cfg.Categories[fc].Items.Count &&
                              cfg.MoveItem(cfg.Categories[fc].Items[fi], tc, before);
                    if (ok) Store.Save(cfg);
                    Diag.Write("movec " + movec + " ok=" + ok);
                    // Writes every category's item names to the log, each followed by "|", so the
                    // result of the move can be checked.
                    for (int cc = 0; cc < cfg.Categories.Count; cc++)
                    {
                        string s = ""; for (int ii = 0; ii < cfg.Categories[cc].Items.Count; ii++) s += cfg.Categories[cc].Items[ii].Name + "|";
                        Diag.Write("  cat" + cc + " " + cfg.Categories[cc].Name + ": " + s);
                    }
                    return;
                }
            }
            // Shows the About dialog without an owner and exits.
            if (HasArg(args, "--about")) { AboutForm.ShowAbout(null); return; }
            if (HasArg(args, "--mkshortcut"))
            {
                // Places a shortcut named TrayDock, using the Shortcut helper's own default
                // location; the log records the desktop path next to the result.
                bool ok = Shortcut.Create("TrayDock", "TrayDock - 隐藏窗口 + 任务栏图标");
                Diag.Write("mkshortcut: " + ok + " desktop=" + Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); return;
            }
            var migrateTo = ArgStr(args, "--migrate=");
            if (!string.IsNullOrEmpty(migrateTo))
            {
                // MigrateInstall starts the copy in the new folder itself, so this process only
                // logs and exits.
                bool ok = MigrateInstall(migrateTo);
                Diag.Write("migrate: " + ok + " -> " + migrateTo); return;
            }
            if (HasArg(args, "--checkupdate"))
            {
                var cfg = Store.Load();
                // --manifest= overrides the update URL saved in the config.
                string murl = ArgStr(args, "--manifest="); if (string.IsNullOrEmpty(murl)) murl = cfg.UpdateUrl;
                string merr;
                var m = UpdateSupport.FetchAny(murl, out merr);
                // The remote version is compared against the local ChangelogForm.Current; a failed
                // fetch gives null, and newer stays false.
                bool newer = m != null && UpdateSupport.IsNewer(m.version, ChangelogForm.Current);
                Diag.Write("checkupdate: local=1.50 remote=" + (m == null ? "(none)" : m.version) + " newer=" + newer + (merr.Length > 0 ? " err=" + merr : ""));
                // An update is downloaded and applied only when --apply is also given; after a
                // successful apply the process waits 600 ms before exiting.
                if (newer && HasArg(args, "--apply"))
                {
                    string em;
                    if (!UpdateSupport.DownloadAndApply(m, out em)) Diag.Write("checkupdate: apply failed " + em);
                    else System.Threading.Thread.Sleep(600);
                }
                return;
            }
            // 会员：--member-url=URL 覆盖接口地址（测试用）
            var memUrl = ArgStr(args, "--member-url="); if (!string.IsNullOrEmpty(memUrl)) Member.BaseUrl = memUrl;
            // Prints the machine code through Member.Say and exits.
            if (HasArg(args, "--mc")) { Member.Say("machine=" + Member.MachineCode); Diag.Write("mc " + Member.MachineCode); return; }
            if (HasArg(args, "--member"))
            {
                // The serialized member info is printed only when the sync succeeds; otherwise
                // only the error message is shown.
                string msg; bool ok = Member.Sync(out msg, 8000); string json = MemberJson();
                Member.Say("sync=" + ok + (ok ? "" : " err=" + msg)); if (ok) Member.Say(json);
                Diag.Write("member sync=" + ok + " " + (ok ? json : "err=" + msg)); return;
            }
            var inv = ArgStr(args, "--invite=");
            if (!string.IsNullOrEmpty(inv))
            {
                // A null result from Bind means the invite failed, and err holds the reason.
                string err; var r = Member.Bind(inv, out err);
                var say = r != null ? ("bind ok +" + r.InviteeDays + "d exp=" + Member.ExpireText + " inviter_invites=" + r.InviterInvites) : ("bind fail: " + err);
                Member.Say(say); Diag.Write("invite " + inv + " " + say); return;
            }
            if (HasArg(args, "--rec-issue"))
            {
                // A null token means issuing failed, and err holds the reason.
                string err; var tk = Member.IssueRecovery(out err);
                Member.Say(tk == null ? "recovery fail: " + err : "recovery=" + tk);
                Diag.Write("rec-issue " + (tk == null ? "err=" + err : tk)); return;
            }
            var recTok = ArgStr(args, "--rec-apply=");
            if (!string.IsNullOrEmpty(recTok))
            {
                string err; bool ok = Member.ApplyRecovery(recTok, out err);
                Member.Say(ok ? "recovery applied exp=" + Member.ExpireText : "recovery fail: " + err);
                Diag.Write("rec-apply " + ok + " " + (ok ? Member.ExpireText : err)); return;
            }
            // Opens the membership dialog modally and exits when it closes; --invitedetail below
            // does the same with the invite detail dialog.
            if (HasArg(args, "--memberform")) { using (var f = new MemberForm()) f.ShowDialog(); return; }
            if (HasArg(args, "--invitedetail")) { using (var f = new InviteDetailForm()) f.ShowDialog(); return; }

            // 更新/迁移交接：等旧进程退出
            var oldpid = ArgInt(args, "--oldpid=");
            // Waits up to 6000 ms for the process being replaced; errors such as that process
            // already being gone are ignored.
            if (oldpid > 0) { try { System.Diagnostics.Process.GetProcessById(oldpid).WaitForExit(6000); } catch { } }
            // 清理旧位置的 exe
            var oldExe = ArgStr(args, "--old=");
            // Runs after the wait so the old process has had time to release its executable.
            if (!string.IsNullOrEmpty(oldExe)) CleanupOldExe(oldExe);

            // 首次启动引导：开机启动 + 安装目录 + 欢迎
            string setupDir = ReadChosenDir();
            // ReadChosenDir fills setupDir from the marker file when one is present; otherwise the
            // welcome dialog asks for a folder, with InstallDir offered as the default.
            if (NeedsSetup(args))
            {
                string chosen = ReadChosenDir();
                if (!string.IsNullOrEmpty(chosen)) { setupDir = chosen; /* silent upgrade */ }
                else
                {
                    // Passes the default hotkey of a new Config, because no user config has been
                    // loaded yet.
                    using (var wf = new WelcomeForm(new Config().Hotkey, /*askDir*/ true, InstallDir))
                    {
                        // Cancelling the welcome dialog ends the program before anything is copied
                        // or installed.
                        if (wf.ShowDialog() != DialogResult.OK) return;
                        setupDir = wf.ChosenDir;
                    }
                }
            }
            // 首次启动：从 Downloads 等游离目录复制到安装目录 + 建桌面快捷方式 + 重启
            // --installed= 跳过复制（即已经安装后的重启）
            if (!HasPrefix(args, "--installed=") && TryRelocateSelf(args, setupDir))
                return;
            // Elevation is skipped when already relaunched with --elevated, which prevents a
            // relaunch loop, and in the self-test and screenshot modes.
            if (!HasArg(args, "--elevated") && !HasArg(args, "--selftest") && !HasArg(args, "--shot"))
            {
                int myIl = Native.CurrentIntegrity();
                // Relaunches only when the reported integrity is positive and below 12288; zero or
                // negative skips it.
                if (myIl > 0 && myIl < 12288)
                {
                    try
                    {
                        // Re-quotes each original argument, e.g. {"--showpanel"} becomes
                        // --elevated "--showpanel".
                        string rest = ""; if (args != null && args.Length > 0) rest = " \"" + string.Join("\" \"", args) + "\"";
                        // If the UAC prompt is declined, Process.Start throws; the catch logs it
                        // and startup goes on unelevated.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath,
                            ("--elevated" + rest).Trim()) { UseShellExecute = true, Verb = "runas", WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory });
                        Diag.Write("elevate: relaunched with runas"); return;
                    }
                    catch (Exception ex) { Diag.Write("elevate failed: " + ex.Message); }
                }
            }

            if (HasArg(args, "--mklnk"))
            {
                // The first argument ending in .lnk, in any letter case, is used as the shortcut
                // path; without one, the default shortcut is created.
                string cust = null; if (args != null) for (int mi = 0; mi < args.Length; mi++) if (args[mi].EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) { cust = args[mi]; break; }
                bool ok = cust != null ? Shortcut.CreateAt(cust, "TrayDock - 分类面板 + 隐藏任务栏图标") : Shortcut.Create("TrayDock", "TrayDock - 分类面板 + 隐藏任务栏图标");
                Diag.Write("mklnk ok=" + ok); return;
            }
            // Both internal modes must be the first argument, and --shot also needs a second
            // argument giving the output PNG path.
            if (args != null && args.Length > 0 && args[0] == "--selftest") { Diag.Write("main: selftest branch"); SelfTest.Run(); return; }
            if (args != null && args.Length > 1 && args[0] == "--shot") { Diag.Write("main: shot branch"); Shot.Run(args[1]); return; }

                // The process owns the named mutex until it is disposed after Application.Run
                // returns, so a second launch sees createdNew false for the whole life of the tray
                // form.
                using (var mutex = new System.Threading.Mutex(true, "TrayDock.SingleInstance.v1", out bool createdNew))
                {
                    Diag.Write("main: mutex createdNew=" + createdNew);
                    if (!createdNew)
                    {
                        // The second instance looks up the window titled TrayDockPanel and posts
                        // it message 0x8001, then exits; if no such window is found it exits
                        // silently.
                        var existing = Native.FindWindow(null, "TrayDockPanel");
                        Diag.Write("main: existing hwnd=" + existing.ToInt64().ToString("X"));
                        if (existing != IntPtr.Zero) Native.PostMessage(existing, 0x8001, IntPtr.Zero, IntPtr.Zero);
                        return;
                    }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Diag.Write("main: creating form");
                    Application.Run(new DockForm());
                    Diag.Write("main: run returned");
                }
            }
            catch (Exception ex) { Diag.Write("FATAL " + ex); throw; }
        }

        /// <summary>
        /// Matches whole arguments only, ignoring case; the static string.Equals also handles null
        /// entries.
        /// </summary>
        private static bool HasArg(string[] args, string name)
        {
            if (args == null) return false;
            foreach (var a in args) if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// True when any non-null argument starts with the prefix, ignoring case.
        /// </summary>
        private static bool HasPrefix(string[] args, string prefix)
        {
            if (args == null) return false;
            foreach (var a in args) if (a != null && a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// The first match wins; the prefix is removed, then spaces and surrounding quotes are
        /// trimmed, e.g. --mode= "taskbar" gives taskbar. Returns null when there is no match.
        /// </summary>
        private static string ArgStr(string[] args, string prefix)
        {
            if (args == null) return null;
            foreach (var a in args) if (a != null && a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return a.Substring(prefix.Length).Trim().Trim('"');
            return null;
        }
        /// <summary>
        /// A missing or non-numeric value gives 0 (e.g. --pidhide=abc), and callers treat 0 as the
        /// option being absent.
        /// </summary>
        private static int ArgInt(string[] args, string prefix)
        {
            var s = ArgStr(args, prefix); int n; return int.TryParse(s, out n) ? n : 0;
        }
        /// <summary>
        /// Falls back to "{}" if serialization throws.
        /// </summary>
        private static string MemberJson()
        {
            try { return new JavaScriptSerializer().Serialize(Member.Info); } catch { return "{}"; }
        }

        /// <summary>安装目录：环境变量 TRAYDOCK_HOME &gt; 默认</summary>
        public static string InstallDir
        {
            // A non-empty TRAYDOCK_HOME value is returned as is, without checking it; otherwise
            // the folder is LocalApplicationData\TrayDock.
            get
            {
                string env = Environment.GetEnvironmentVariable("TRAYDOCK_HOME");
                if (!string.IsNullOrEmpty(env)) return env;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TrayDock");
            }
        }

        /// <summary>把自身（TrayDock.exe + data\config.json）复制到新位置并重启</summary>
        public static bool MigrateInstall(string newDir)
        {
            // Returns false without doing anything when the target is the current folder, and
            // false on any exception; it returns true only after the new copy has been started.
            try
            {
                string src = Application.ExecutablePath;
                string oldDir = Path.GetDirectoryName(src);
                newDir = Path.GetFullPath(newDir);
                // Trailing backslashes are removed before the case-insensitive comparison, so a
                // folder path with and without a final backslash counts as the same.
                string newNorm = newDir.TrimEnd('\\'), oldNorm = Path.GetFullPath(oldDir).TrimEnd('\\');
                if (string.Equals(newNorm, oldNorm, StringComparison.OrdinalIgnoreCase)) return false;
                string exe = Path.Combine(newDir, "TrayDock.exe");
                Directory.CreateDirectory(newDir); Directory.CreateDirectory(Path.Combine(newDir, "data"));
                // 先把 data 目录（config 和快捷方式源）复制过去
                string srcCfg = Path.Combine(oldDir, "data"), dstCfg = Path.Combine(newDir, "data");
                // Copies only the top-level files of data, with overwrite, and ignores failures
                // for each file, so one locked file doesn't stop the migration.
                if (Directory.Exists(srcCfg)) foreach (string f in Directory.GetFiles(srcCfg))
                    { try { File.Copy(f, Path.Combine(dstCfg, Path.GetFileName(f)), true); } catch { } }
                // exe 最后复制
                File.Copy(src, exe, true);
                // The desktop shortcut and the install marker are written after the executable is
                // copied, so they point at a file that already exists.
                Shortcut.CreateFor(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TrayDock.lnk"), exe, "TrayDock - 隐藏窗口 + 任务栏图标");
                WriteChosenDir(newDir);
                // 重启新位置的副本（--nowelcome 因为已经有 data 设置了）
                string args = "--installed=1 --oldpid=" + System.Diagnostics.Process.GetCurrentProcess().Id + " --nowelcome --old=\"" + src + "\"";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = true, WorkingDirectory = newDir });
                Diag.Write("migrated: " + src + " -> " + exe);
                return true;
            }
            catch (Exception ex) { Diag.Write("migrate fail: " + ex.GetBaseException().Message); return false; }
        }

        /// <summary>
        /// The marker lives in the roaming ApplicationData\TrayDock folder, apart from the install
        /// folder; this returns an empty string on failure, which callers check.
        /// </summary>
        private static string MarkerPath()
        {
            try
            {
                var appdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TrayDock");
                return Path.Combine(appdata, "install.txt");
            }
            catch { return ""; }
        }
        /// <summary>
        /// Creates the marker folder if needed; every failure is ignored.
        /// </summary>
        private static void WriteChosenDir(string dir)
        {
            try { var p = MarkerPath(); if (string.IsNullOrEmpty(p)) return; Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, dir, Encoding.UTF8); } catch { }
        }
        /// <summary>
        /// Returns an empty string when the marker is missing, blank or unreadable, or when the
        /// folder it names no longer exists, so a deleted install counts as not installed.
        /// </summary>
        private static string ReadChosenDir()
        {
            try { var p = MarkerPath(); if (string.IsNullOrEmpty(p) || !File.Exists(p)) return ""; var d = File.ReadAllText(p, Encoding.UTF8).Trim(); if (d.Length == 0) return ""; if (!Directory.Exists(d)) return ""; return d; }
            catch { return ""; }
        }

        /// <summary>是否要跑欢迎/重定位：任意目录 + 未安装重启 + 不在安装目录 + 未设便携 + 无安装 marker</summary>
        private static bool NeedsSetup(string[] args)
        {
            // Any exception gives false, so when in doubt the welcome dialog is skipped rather
            // than shown.
            try
            {
                if (HasPrefix(args, "--installed=")) return false; // 已经是安装后重启
                if (HasArg(args, "--shot") || HasArg(args, "--selftest")) return false; // 内部模式
                if (HasArg(args, "--mkshortcut") || HasArg(args, "--checkupdate")) return false;
                string exeDir = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                // A portable.txt or build.ps1 file next to the executable keeps it running where
                // it is.
                if (System.IO.File.Exists(System.IO.Path.Combine(exeDir, "portable.txt"))) return false; // 便携：不装到 LocalAppData
                if (System.IO.File.Exists(System.IO.Path.Combine(exeDir, "build.ps1"))) return false; // 开发目录
                if (!string.IsNullOrEmpty(ReadChosenDir())) return false;
                // 已经在安装目录里的话不跑欢迎
                string norm = System.IO.Path.GetFullPath(exeDir).TrimEnd('\\');
                // Compares full paths with trailing backslashes removed, so an executable already
                // in InstallDir needs no setup.
                if (string.Equals(norm, System.IO.Path.GetFullPath(InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>把自己复制到安装目录并重启；复制成功则返回 true（调用方应 return）</summary>
        private static bool TryRelocateSelf(string[] args, string wantedDir)
        {
            // This is called even when setup was skipped; wantedDir is then the marker's folder, or
            // null with InstallDir as the target. Every exception gives false, so the program
            // keeps running from its current place.
            try
            {
                string cur = System.Windows.Forms.Application.ExecutablePath;
                string curDir = System.IO.Path.GetDirectoryName(cur);
                string targetDir = string.IsNullOrEmpty(wantedDir) ? InstallDir : wantedDir;
                string target = System.IO.Path.Combine(targetDir, "TrayDock.exe");
                // When the running file is already the target, there is nothing to copy.
                if (string.Equals(System.IO.Path.GetFullPath(cur), System.IO.Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    return false; // 已经在安装目录
                if (System.IO.File.Exists(System.IO.Path.Combine(curDir, "portable.txt"))) return false; // 便携
                if (System.IO.File.Exists(System.IO.Path.Combine(curDir, "build.ps1"))) return false;    // 显眼的开发目录

                // 已安装的副本不比当前旧 → 跳过迁移
                if (System.IO.File.Exists(target))
                {
                    // Copies only when the running file was written later than the installed one;
                    // equal or older timestamps skip the copy, so an older download never
                    // overwrites a newer install.
                    DateTime ca = System.IO.File.GetLastWriteTimeUtc(cur);
                    DateTime cb = System.IO.File.GetLastWriteTimeUtc(target);
                    if (ca <= cb) { Diag.Write("relocate skipped: installed copy is newer"); return false; }
                }

                // 确保安装目录存在
                if (!System.IO.Directory.Exists(targetDir)) System.IO.Directory.CreateDirectory(targetDir);
                // 首次迁移时带走配置（如果有的话）
                string curCfg = System.IO.Path.Combine(curDir, @"data\config.json");
                string newCfg = System.IO.Path.Combine(targetDir, @"data\config.json");
                // The config travels only when the target has none, so existing user settings in
                // the install folder are never overwritten.
                if (System.IO.File.Exists(curCfg) && !System.IO.File.Exists(newCfg))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(targetDir, "data"));
                    System.IO.File.Copy(curCfg, newCfg, true);
                }
                System.IO.File.Copy(cur, target, true);
                // 邀请码文件也带走
                try
                {
                    // Both invite-file names are copied when present; failures are ignored so they
                    // cannot block relocation.
                    string[] inviteNames = { "邀请码.txt", "invite.txt" };
                    foreach (var n in inviteNames)
                    {
                        string src = System.IO.Path.Combine(curDir, n);
                        if (System.IO.File.Exists(src)) System.IO.File.Copy(src, System.IO.Path.Combine(targetDir, n), true);
                    }
                }
                catch { }
                try { WriteChosenDir(targetDir); } catch { }
                // 桌面快捷方式
                Shortcut.CreateFor(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TrayDock.lnk"), target, "TrayDock - 分类面板 + 隐藏任务栏图标");
                // 附加参数
                string passthrough = "--installed=1 --oldpid=" + System.Diagnostics.Process.GetCurrentProcess().Id + " --old=\"" + cur + "\"" +
                    (string.IsNullOrEmpty(wantedDir) ? "" : " --nowelcome");
                // --nowelcome is added only when wantedDir was given, meaning the welcome dialog
                // has already been shown in this run.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target, passthrough)
                    { UseShellExecute = true, WorkingDirectory = targetDir });
                Diag.Write("relocated: " + cur + " -> " + target);
                return true;
            }
            catch (Exception ex) { Diag.Write("relocate failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Tries up to 10 times, 300 ms apart (about 3 s), because the old process may still hold
        /// the file; it stops as soon as the file is gone or deleted.
        /// </summary>
        private static void CleanupOldExe(string oldPath)
        {
            try { for (int i = 0; i < 10; i++) { if (!System.IO.File.Exists(oldPath)) return; try { System.IO.File.Delete(oldPath); return; } catch { System.Threading.Thread.Sleep(300); } } } catch { }
        }

        /// <summary>
        /// Checks membership of the built-in Administrators role for the current token; any failure
        /// counts as not elevated.
        /// </summary>
        public static bool IsElevated()
        {
            try
            {
                var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                var p = new System.Security.Principal.WindowsPrincipal(id);
                return p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Plain sequential structs with the field order of the Win32 POINT, RECT and WINDOWPLACEMENT
    /// types, for interop calls.
    /// </summary>
    public struct POINTW { public int X, Y; }
    public struct RECT { public int Left, Top, Right, Bottom; }
    public struct WINDOWPLACEMENT
    {
        /// <summary>
        /// length is the size field of the Win32 WINDOWPLACEMENT structure.
        /// </summary>
        public int length, flags, showCmd;
        public POINTW ptMinPosition, ptMaxPosition;
        public RECT rcNormalPosition;
    }

    /// <summary>离屏验证：显示面板，截图到文件</summary>
    internal static class Shot
    {
        /// <summary>
        /// Shows the panel, pumps messages 20 times with 20 ms waits (about 400 ms) so layout and
        /// painting can finish, then draws the form to a PNG of its own size. The finally block
        /// restores every window through WindowHider whether or not the capture worked.
        /// </summary>
        public static void Run(string path)
        {
            try
            {
                using (var form = new DockForm())
                {
                    form.Opacity = 1; form.Show();
                    for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                    form.Opacity = 1;
                    using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    Diag.Write("shot: saved " + path + " " + form.Width + "x" + form.Height + " tilePaintCount=" + Tile.PaintCount);
                }
            }
            catch (Exception ex) { Diag.Write("shot: FAILED " + ex); }
            finally { WindowHider.RestoreAll(); }
        }
    }

    /// <summary>
    /// 功能自测：在专属配置目录上完成，从不触碰用户配置；写 selftest.txt
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Setting Store.OverrideDir first sends every config read and write to selftest_cfg beside
        /// the executable, so later Store calls never touch the user's config. Each step adds a
        /// PASS or FAIL line, and the finally block writes the report, or whatever was built before
        /// an exception, to selftest.txt as UTF-8 without a BOM.
        /// </summary>
        public static void Run()
        {
            string dir = System.AppDomain.CurrentDomain.BaseDirectory;
            var sb = new System.Text.StringBuilder();
            string outPath = System.IO.Path.Combine(dir, "selftest.txt");
            Diag.Write("selftest: begin");
            try
            {
                Store.OverrideDir = System.IO.Path.Combine(dir, "selftest_cfg");
                // 1. 窗口枚举
                sb.AppendLine("TrayDock selftest " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("os=" + Environment.OSVersion.VersionString + " 64bit=" + Environment.Is64BitProcess);
                sb.AppendLine("config dir=" + Store.Dir);
                var all = Windows.TopLevelVisible();
                sb.AppendLine("visible-windows=" + all.Count);
                // Lists at most the first 8 visible windows, by process name and title.
                for (int i = 0; i < Math.Min(all.Count, 8); i++) sb.AppendLine("  - " + all[i].ProcName + " | " + all[i].Title);
                Diag.Write("selftest: enumerated " + all.Count);

                // 2. 启动测试窗口（注册表编辑器）
                System.Diagnostics.Process regedit = null;
                IntPtr target = IntPtr.Zero;
                try { regedit = System.Diagnostics.Process.Start("regedit.exe"); Diag.Write("selftest: regedit started pid=" + (regedit == null ? -1 : regedit.Id)); } catch (Exception ex2) { Diag.Write("selftest: start regedit failed " + ex2.Message); }
                // Polls up to 40 times, 150 ms apart (about 6 s), for the first visible regedit
                // window; if none appears, only window-find=FAIL is written and the hide steps are
                // skipped.
                for (int i = 0; i < 40 && target == IntPtr.Zero; i++)  // 发现轮询（最多 6s）
                {
                    System.Threading.Thread.Sleep(150);
                    var wins = Windows.AllOf("regedit");
                    foreach (var w in wins)
                        if (Native.IsWindowVisible(w.Hwnd)) { target = w.Hwnd; break; }
                }
                Diag.Write("selftest: find done h=0x" + target.ToInt64().ToString("X"));
                if (target == IntPtr.Zero)
                {
                    sb.AppendLine("window-find=FAIL");
                }
                else
                {
                    int before = Native.GetExStyle(target);
                    sb.AppendLine("target hwnd=0x" + target.ToInt64().ToString("X") + " exstyle0=0x" + before.ToString("X8"));

                    // 3. 仅隐藏 → 校验
                    int r1 = WindowHider.HideProc("regedit", "taskbar");
                    int during = Native.GetExStyle(target);
                    // Taskbar mode passes when at least one window was changed and the
                    // WS_EX_TOOLWINDOW bit is now set on the target.
                    bool ok1 = r1 >= 1 && (during & Native.WS_EX_TOOLWINDOW) != 0;
                    sb.AppendLine("hide-taskbar n=" + r1 + " exstyle=0x" + during.ToString("X8") + " -> " + (ok1 ? "PASS" : "FAIL"));
                    bool q = WindowHider.IsHiddenProc("regedit");
                    sb.AppendLine("state-query=" + (q ? "PASS" : "FAIL"));

                    // 4. 恢复 → 校验
                    int r2 = WindowHider.UnhideProc("regedit");
                    int after = Native.GetExStyle(target);
                    // Restore passes only when the extended style equals the value read before
                    // hiding, bit for bit.
                    bool ok2 = r2 >= 1 && after == before;
                    sb.AppendLine("restore n=" + r2 + " exstyle=0x" + after.ToString("X8") + " -> " + (ok2 ? "PASS" : "FAIL"));

                    // 5. 完全隐藏 → 不可见 → 恢复
                    int r3 = WindowHider.HideProc("regedit", "hide");
                    bool ok3 = r3 >= 1 && !Native.IsWindowVisible(target);
                    sb.AppendLine("full-hide k=" + r3 + " -> " + (ok3 ? "PASS" : "FAIL"));
                    int r4 = WindowHider.UnhideProc("regedit");
                    // Waits 400 ms after unhiding before checking that the window is visible
                    // again.
                    System.Threading.Thread.Sleep(400);
                    bool ok4 = r4 >= 1 && Native.IsWindowVisible(target);
                    sb.AppendLine("full-hide-restore=" + (ok4 ? "PASS" : "FAIL"));
                }
                // The test window is killed whatever the results; a failure to kill is only
                // logged.
                if (regedit != null) { try { regedit.Kill(); } catch (Exception ex2) { Diag.Write("selftest: kill failed " + ex2.Message); } }

                // 6. 配置往返
                var cfg = Config.CreateDefault();
                bool saved = Store.Save(cfg);
                var re = Store.Load();
                // The round trip compares category counts, the first category's item count and the
                // hotkey strings, and needs at least one category.
                bool ok5 = saved && re.Categories.Count == cfg.Categories.Count && re.Categories.Count > 0
                    && re.Categories[0].Items.Count == cfg.Categories[0].Items.Count && re.Hotkey.ToString() == cfg.Hotkey.ToString();
                sb.AppendLine("config-save=" + (saved ? "PASS" : "FAIL") + " file=" + Store.File);
                sb.AppendLine("config-roundtrip=" + (ok5 ? "PASS" : "FAIL"));
                sb.AppendLine("hotkey=" + re.Hotkey + " hideall=" + re.HideAllHotkey);
                Diag.Write("selftest: config roundtrip saved=" + saved + " ok=" + ok5);
            }
            catch (Exception ex) { sb.AppendLine("EXCEPTION " + ex); Diag.Write("selftest: EXCEPTION " + ex); }
            finally
            {
                try { System.IO.File.WriteAllText(outPath, sb.ToString(), new System.Text.UTF8Encoding(false)); Diag.Write("selftest: result written"); } catch (Exception ex) { Diag.Write("selftest: result write failed " + ex.Message); }
            }
        }
    }
}
