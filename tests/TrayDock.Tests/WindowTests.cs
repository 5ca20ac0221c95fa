using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TrayDock.Tests {
    // 真实 X 窗口上的隐藏 / 恢复、状态判定与全局热键（user32 替身）
    public class WindowTests {
        static bool Wait(Func<bool> ok) { for (int i = 0; i < 60 && !ok(); i++) Thread.Sleep(100); return ok(); }

        // 新的空数据目录
        static string NewStore() {
            string dir = Path.Combine(Path.GetTempPath(), "td-w-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            // The assignment also yields dir, so callers switch the store and get its path in one
            // step.
            return Store.OverrideDir = dir;
        }
        // 以独有的进程名跑一个 xmessage，返回进程
        static Process Note(string name) {
            // Copying xmessage under name means a lookup by process name finds only this note. The
            // copy lives in a new store folder, so every Note call also switches
            // Store.OverrideDir.
            string exe = Path.Combine(NewStore(), name);
            File.Copy("/usr/bin/xmessage", exe);
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            var p = Process.Start(exe, "-title " + name + " hello");
            // Returns only once one of the note's windows is visible, so callers can look it up at
            // once.
            Assert.True(Wait(() => Windows.AllOfPid(p.Id).Exists(w => Native.IsWindowVisible(w.Hwnd))));
            return p;
        }
        static IntPtr Win(Process p) { return Windows.AllOfPid(p.Id).Find(w => w.Title != "").Hwnd; }
        // X 服务器自己说的映射状态
        static bool Mapped(IntPtr h) {
            var x = Process.Start(new ProcessStartInfo("xwininfo", "-id " + h) { UseShellExecute = false, RedirectStandardOutput = true });
            string o = x.StandardOutput.ReadToEnd(); x.WaitForExit();
            // xwininfo reports IsViewable only for a window the server currently shows.
            return o.Contains("IsViewable");
        }

        [Theory]
        [InlineData("hide")]
        [InlineData("taskbar")]
        public void HidePidAndUnhidePidChangeTheXWindowAndPutItBack(string mode) {
            var p = Note("tdnote" + mode);
            try {
                IntPtr h = Win(p);
                // The window is placed at 120,90 first, so the later rect check has a known
                // starting point.
                Native.SetWindowPos(h, IntPtr.Zero, 120, 90, 0, 0, Constants.SWP_NOSIZE | Constants.SWP_NOZORDER);
                RECT before; Native.GetWindowRect(h, out before);
                int found;
                Assert.Equal(1, WindowHider.HidePid(p.Id, mode, out found));
                // hide mode unmaps the window; taskbar mode keeps it mapped and only sets the 0x80
                // bit.
                Assert.Equal(mode == "taskbar", Mapped(h));
                Assert.Equal(mode == "taskbar", (Native.GetExStyle(h) & 0x80) != 0);
                Assert.Contains("\"Pid\":" + p.Id, File.ReadAllText(Path.Combine(Store.Dir, "hidden.json")));
                // Moving the window while it is hidden checks that unhide puts back the position
                // recorded at hide time; taskbar mode skips that check.
                Native.SetWindowPos(h, IntPtr.Zero, 400, 300, 0, 0, Constants.SWP_NOSIZE | Constants.SWP_NOZORDER | Constants.SWP_NOACTIVATE);

                Assert.Equal(1, WindowHider.UnhidePid(p.Id));
                Assert.True(Mapped(h));
                Assert.Equal(0, Native.GetExStyle(h) & 0x80);
                RECT after; Native.GetWindowRect(h, out after);
                if (mode == "hide") Assert.Equal(before, after);             // 完全隐藏：回到隐藏前的位置
                // Restoring removes the entry, which leaves an empty JSON array.
                Assert.Equal("[]", File.ReadAllText(Path.Combine(Store.Dir, "hidden.json")));
            } finally { p.Kill(); }
        }

        [Fact]
        public void ProbeProcsTellsNoneShownAndHidden() {
            const string name = "tdprobe";
            var names = new List<string> { name };
            // ProbeProcs maps each name to 0 with no process, 1 when shown and 2 when hidden, and
            // the sequence below steps through all three.
            Assert.Equal(0, WindowHider.ProbeProcs(names)[name]);
            var p = Note(name);
            try {
                Assert.Equal(1, WindowHider.ProbeProcs(names)[name]);
                Assert.Equal(1, WindowHider.HideProc(name, "hide"));
                Assert.Equal(2, WindowHider.ProbeProcs(names)[name]);
                WindowHider.RestoreAll();
                Assert.Equal(1, WindowHider.ProbeProcs(names)[name]);
            } finally { p.Kill(); }
            // The killed process goes away only after a moment, so the final 0 is polled.
            Assert.True(Wait(() => WindowHider.ProbeProcs(names)[name] == 0));
        }

        // 面板里只放这一个项目，点两下：每次点完看 X 窗口
        static void ClickTwice(Item it, Action afterFirst, Action afterSecond) {
            Member.BaseUrl = "http://127.0.0.1:1/";                              // 面板的后台同步不出本机
            // Update checks are turned off, and the item joins the default first category before
            // saving; the panel is created only after the save.
            var cfg = Config.CreateDefault(); cfg.UpdateCheck = false;
            cfg.Categories[0].Items.Add(it);
            Store.Save(cfg);
            using (var f = new DockForm()) {
                f.RunItem(it);
                afterFirst();
                f.RunItem(it);
                afterSecond();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TileClickInTaskbarModeHidesTheButtonAndTheNextClickBringsItBack(bool byPid) {
            var p = Note("tdtask");
            try {
                IntPtr h = Win(p);
                // With byPid false the item names only the process; with true it also carries the
                // note's pid. Either way the first click sets the 0x80 bit and leaves the window
                // mapped, and the second clears it.
                ClickTwice(new Item { Name = "n", Process = "tdtask", Mode = "taskbar", Pid = byPid ? p.Id : 0 },
                    () => { Assert.True(Mapped(h)); Assert.NotEqual(0, Native.GetExStyle(h) & 0x80); },
                    () => { Assert.True(Mapped(h)); Assert.Equal(0, Native.GetExStyle(h) & 0x80); });
            } finally { WindowHider.RestoreAll(); p.Kill(); }
        }

        [Fact]
        public void SiteTileHidesTheBrowserShowingItsAddressAndTheNextClickShowsIt() {
            string chrome = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/bin/chrome.exe"));   // 浏览器替身
            NewStore();
            var p = Process.Start(chrome, "http://example.com/page");
            try {
                Assert.True(Wait(() => Windows.AllOfPid(p.Id).Count > 0));
                IntPtr h = Win(p);
                // A site item names the browser process and the page address; the first click must
                // unmap the window showing that address, and the second maps it again.
                ClickTwice(new Item { Name = "s", Kind = "site", Path = "http://example.com/page", Process = "chrome", App = chrome },
                    () => Assert.False(Mapped(h)),
                    () => Assert.True(Mapped(h)));
            } finally { WindowHider.RestoreAll(); foreach (var c in Process.GetProcessesByName("chrome")) c.Kill(); }
        }

        [Fact]
        public void PidHideAndPidShowRunsKeepWhatEarlierRunsHid() {
            var a = Note("tdpida"); var b = Note("tdpidb");
            // Both notes switched Store.OverrideDir, but the exe runs keep their state in the
            // portable copy's data/hidden.json.
            string dir = Exe.NewDir(true), state = Path.Combine(dir, "data", "hidden.json");
            try {
                Exe.Run(dir, "--pidhide=" + a.Id + " --mode=taskbar");
                // b's run has no --mode, and its hide must add to the file without dropping a's
                // entry.
                Exe.Run(dir, "--pidhide=" + b.Id);
                Assert.Contains("\"Pid\":" + a.Id, File.ReadAllText(state));
                Exe.Run(dir, "--pidshow=" + b.Id);
                Assert.True(Mapped(Win(b)));
                Assert.Contains("\"Pid\":" + a.Id, File.ReadAllText(state));
                Assert.DoesNotContain("\"Pid\":" + b.Id, File.ReadAllText(state));
                Exe.Run(dir, "--pidshow=" + a.Id);
                Assert.Contains("pidshow " + a.Id + " restored=1", Exe.Diag(dir));
                Assert.Equal(0, Native.GetExStyle(Win(a)) & 0x80);
            } finally { a.Kill(); b.Kill(); }
        }

        class HotkeyForm : Form {
            public readonly List<int> Got = new List<int>();
            protected override void WndProc(ref Message m) {
                // WParam of WM_HOTKEY carries the id given to RegisterHotKey, so Got lists which
                // registration fired.
                if (m.Msg == Native.WM_HOTKEY) Got.Add(m.WParam.ToInt32());
                base.WndProc(ref m);
            }
        }

        [Fact]
        public void RegisteredHotkeyPressedOnTheServerReachesTheForm() {
            var hk = new Config().Hotkey;                                          // 默认 Ctrl+Alt+Space
            using (var f = new HotkeyForm()) {
                f.Show();
                Assert.True(Native.RegisterHotKey(f.Handle, 41, hk.Modifiers, (uint)hk.KeyCode));
                Assert.False(Native.RegisterHotKey(f.Handle, 42, hk.Modifiers, (uint)hk.KeyCode));   // 同一组合已被占用
                try {
                    Process.Start("xdotool", "key ctrl+alt+space").WaitForExit();
                    // DoEvents inside the poll pumps the form's messages so WM_HOTKEY can arrive
                    // on this thread; exactly one press, with id 41, is expected.
                    Assert.True(Wait(() => { Application.DoEvents(); return f.Got.Count > 0; }));
                    Assert.Equal(new List<int> { 41 }, f.Got);
                } finally { Native.UnregisterHotKey(f.Handle, 41); }
            }
        }

        [Fact]
        public void HotkeyDialogRecordsTheWindowsKey() {
            // Ask is modal, so this timer fires inside the dialog's own message loop after 800 ms
            // and drives it from outside.
            var t = new System.Windows.Forms.Timer { Interval = 800 };
            t.Tick += (s, e) => {
                t.Stop();
                var b = Application.OpenForms[Application.OpenForms.Count - 1].Bounds;       // 键盘跟着鼠标（没有窗口管理器）
                // The pointer moves to the dialog's horizontal middle, 60 px below its top. Super
                // is then held while k is pressed, and Return ends the recording.
                Process.Start("xdotool", "mousemove " + (b.X + b.Width / 2) + " " + (b.Y + 60) + " sleep 0.3 keydown super key k sleep 0.5 keyup super key Return");
            };
            t.Start();
            HotkeyCfg hk = TrayDock.HotkeyForm.Ask(null, new Config().Hotkey);
            Assert.Equal("Win+K", hk.ToString());
        }

        /// <summary>
        /// Yields every descendant depth first, because tiles sit inside nested containers.
        /// </summary>
        static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; } }

        [Fact]
        public void TileDroppedOnACategoryOfTheScrolledPanelLandsInIt() {
            NewStore();
            Member.BaseUrl = "http://127.0.0.1:1/";
            var cfg = Config.CreateDefault(); cfg.UpdateCheck = false; cfg.Panel.ShowWelcome = false; cfg.Panel.Height = 300;
            cfg.Categories.Add(new Category { Name = "第二类" });
            // i / 5 puts i0 to i4 in the first category and i5 to i9 in 第二类, and the 300 px height
            // gives the body something to scroll.
            for (int i = 0; i < 10; i++) cfg.Categories[i / 5].Items.Add(new Item { Name = "i" + i, Kind = "launch", Path = "/bin/true" });
            Store.Save(cfg);
            using (var f = new DockForm()) {
                f.Show(); Application.DoEvents();
                Tile t = All(f).OfType<Tile>().First(x => x.Item.Name == "i0");
                var body = (ScrollableControl)t.Parent;
                body.PerformLayout();                                              // Mono 先算出滚动条
                // The drop point therefore lies in a scrolled region, and the drag handlers must
                // still map it to 第二类.
                body.AutoScrollPosition = new Point(0, 10000);                     // 滚到底
                Tile last = All(body).OfType<Tile>().First(x => x.Item.Name == "i9");
                Point drop = body.PointToScreen(new Point(last.Right + 20, last.Top + 10));   // 第二类最后一格右边的空处
                f.TileDragMove(t, drop);
                // Move and then end, as a real drag does; the result is read back from the saved
                // config after the form is disposed.
                f.TileDragEnd(t, drop);
            }
            Assert.Equal("i0", Store.Load().Categories[1].Items.Last().Name);
        }

        [Fact]
        public void ReloadingTheConfigKeepsTheShownPanelVisible() {
            NewStore();
            Member.BaseUrl = "http://127.0.0.1:1/";
            var cfg = Config.CreateDefault(); cfg.UpdateCheck = false; cfg.Panel.ShowWelcome = false;
            Store.Save(cfg);
            using (var f = new DockForm()) {
                f.Show(); Application.DoEvents();
                // Opacity rises only after Show, so the test waits for it to pass 0.9 before
                // reloading.
                Assert.True(Wait(() => { Application.DoEvents(); return f.Opacity > 0.9; }));
                // ApplyConfig is private and looked up by name; renaming it makes GetMethod return
                // null and this call throw.
                typeof(DockForm).GetMethod("ApplyConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);   // 「重新载入配置」的这一步
                Assert.True(f.Opacity > 0.9);
            }
        }
    }
}
