using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace TrayDock.Tests {
    // 文件夹窗口（Explorer 替身）、快捷方式（wscript 替身）、--selftest
    public class ShellTests {
        static string TempDir() {
            string d = Path.Combine(Path.GetTempPath(), "td-sh-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
        static int State(string dir) { return FolderSupport.FolderStates(new List<string> { dir })[dir]; }
        /// <summary>
        /// Polls up to 60 times at 100 ms and then checks once more, so a late success is still
        /// seen.
        /// </summary>
        static bool Wait(Func<bool> ok) { for (int i = 0; i < 60 && !ok(); i++) Thread.Sleep(100); return ok(); }
        // .lnk 里是否写着这个路径（LinkInfo 的 Unicode 本地路径）
        static bool Names(string lnk, string path) {
            // The file bytes and the path's UTF-16 bytes pass through the same single-byte
            // encoding, so Contains becomes a raw byte search.
            var l1 = Encoding.GetEncoding(28591);
            return l1.GetString(File.ReadAllBytes(lnk)).Contains(l1.GetString(Encoding.Unicode.GetBytes(path)));
        }

        [Fact]
        public void FolderStatesFollowTheExplorerWindowOfExactlyThatFolder() {
            Store.OverrideDir = TempDir();
            string a = TempDir(), b = Path.Combine(a, "sub");
            Directory.CreateDirectory(b);
            Assert.Equal(0, State(a));
            // The third window opens with no folder; below, it reports an empty folder path.
            var procs = new[] { Process.Start("explorer.exe", "\"" + a + "\""), Process.Start("explorer.exe", "\"" + b + "\""), Process.Start("explorer.exe") };
            try {
                Assert.True(Wait(() => FolderSupport.WindowHandlesOf(a).Count == 1 && FolderSupport.WindowHandlesOf(b).Count == 1));
                List<IntPtr> wa = FolderSupport.WindowHandlesOf(a);
                Assert.Equal(a, FolderSupport.ExplorerFolderOf(wa[0]));
                Assert.Equal(1, State(a));
                int found;
                Assert.Equal(1, WindowHider.HideHandles(wa, "hide", out found));
                // The state changes some time after hiding, so it is polled rather than read once.
                Assert.True(Wait(() => State(a) == 2));
                Assert.Equal(1, State(b));                                   // 子文件夹的窗口不算、也没被动
                Assert.True(Wait(() => Windows.AllOfPid(procs[2].Id).Count > 0));
                Assert.Equal("", FolderSupport.ExplorerFolderOf(Windows.AllOfPid(procs[2].Id)[0].Hwnd));   // 此电脑
                Assert.Equal(1, WindowHider.RestoreHandles(wa));
                Assert.True(Wait(() => State(a) == 1));
                // Closing the folder's only window must bring its state back to 0.
                procs[0].Kill();
                Assert.True(Wait(() => State(a) == 0));
            } finally {
                foreach (var p in procs) try { p.Kill(); } catch { }
            }
        }

        [Fact]
        public void MkshortcutWritesTrayDockLnkOnTheDesktopThroughWscript() {
            string dir = Exe.NewDir(true), desk = TempDir();
            // The child run inherits XDG_DESKTOP_DIR, so the .lnk lands in the temp folder.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desk);
            Exe.Run(dir, "--mkshortcut");
            Assert.Contains("mkshortcut: True", Exe.Diag(dir));
            Assert.True(Names(Path.Combine(desk, "TrayDock.lnk"), Path.Combine(dir, "TrayDock.exe")));
        }

        [Fact]
        public void RepairPointsABrokenDesktopShortcutAtTheRunningExe() {
            string desk = TempDir(), lnk = Path.Combine(desk, "TrayDock.lnk"), gone = Path.Combine(desk, "old", "TrayDock.exe");
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desk);
            // gone points into a folder that never exists, so the shortcut is broken;
            // RepairDesktopShortcut must rewrite it to the running executable's path.
            Assert.True(Shortcut.CreateFor(lnk, gone, "d"));
            Assert.True(Names(lnk, gone));
            Shortcut.RepairDesktopShortcut();
            Assert.True(Names(lnk, System.Windows.Forms.Application.ExecutablePath));
        }

        [Fact]
        public void NoSuccessWhenWscriptWritesNoFile() {
            string p = Path.Combine(TempDir(), "TrayDock.txt");                 // wscript 只保存 .lnk
            // CreateFor has to confirm that the file really appeared, not just that wscript ran.
            Assert.False(Shortcut.CreateFor(p, Exe.Built, "d"));
            Assert.False(File.Exists(p));
        }

        [Fact]
        public void SelftestPassesEveryWindowAndConfigStep() {
            string dir = Exe.NewDir(true);
            Exe.Run(dir, "--selftest", 60000);
            string[] lines = File.ReadAllLines(Path.Combine(dir, "selftest.txt"));
            // Each named step needs a line that starts with its name and contains PASS, and no
            // line anywhere may mention FAIL or EXCEPTION.
            foreach (string step in new[] { "hide-taskbar", "state-query", "restore", "full-hide", "full-hide-restore", "config-save", "config-roundtrip" })
                Assert.Contains(lines, l => l.StartsWith(step) && l.Contains("PASS"));
            Assert.DoesNotContain(lines, l => l.Contains("FAIL") || l.Contains("EXCEPTION"));
        }

        [Fact]
        public void AStartInTheChosenInstallFolderStaysThere() {
            // Non-portable copy: install.txt under XDG_CONFIG_HOME names dir as the chosen folder,
            // and TRAYDOCK_HOME gives an empty alternative home.
            string dir = Exe.NewDir(false), cfg = TempDir(), home = TempDir();
            Directory.CreateDirectory(Path.Combine(cfg, "TrayDock"));
            File.WriteAllText(Path.Combine(cfg, "TrayDock", "install.txt"), dir);    // 安装时选的目录
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg);
            Environment.SetEnvironmentVariable("TRAYDOCK_HOME", home);
            try { Exe.Run(dir, "--mklnk \"" + Path.Combine(TempDir(), "t.lnk") + "\""); }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); Environment.SetEnvironmentVariable("TRAYDOCK_HOME", null); }
            Assert.Contains("mklnk ok=True", Exe.Diag(dir));
            // Starting from the chosen folder must not copy the exe into home or point install.txt
            // elsewhere; Trim drops a leading byte-order mark in case the file was rewritten with
            // one.
            Assert.False(File.Exists(Path.Combine(home, "TrayDock.exe")));
            Assert.Equal(dir, File.ReadAllText(Path.Combine(cfg, "TrayDock", "install.txt")).Trim('\uFEFF'));
        }

        [Fact]
        public void DocNameFromTitleKeepsTheWholeExtension() {
            // Only the " - Word" suffix and any directory part are removed; the whole extension
            // stays, .docx as well as .doc.
            Assert.Equal("Plan.docx", DocSupport.DocNameFromTitle("Plan.docx - Word"));
            Assert.Equal("Plan.doc", DocSupport.DocNameFromTitle("C:\\a\\Plan.doc - Word"));
        }
    }
}
