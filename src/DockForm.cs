/*
 * Runs a borderless floating panel that shows configured categories of items (process windows,
 * folders, documents, websites and plain launchers) as tiles, and toggles their windows through
 * WindowHider, FolderSupport and DocSupport. The configuration is loaded once into _cfg. Every
 * edit mutates it, saves it through Store.Save and calls RebuildContent, which throws away and
 * recreates every control in _body and records per-category vertical bands for drag-and-drop.
 * Several timers drive the behaviour: _watch re-applies hiding to processes remembered in
 * _keepHidden, _stateTimer tracks the trial limit and refreshes status dots, _auto hides the panel
 * after the cursor leaves, and _fade animates opacity. Global hotkeys are registered on the form
 * handle and dispatched in WndProc. On close, every hidden window is restored before the
 * configuration is saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TrayDock {
    // TrayDock：一个“浮动面板”，把电脑里的窗口分类放进去，
    // 点一下就藏起来 / 再点一下显示。默认用“隐藏窗口 + 不显示任务栏图标”，
    // 这样只是藏起来，不会把程序关掉。
    public class DockForm : Form {
        const int HotkeyToggleId = 0x7A01; // 呼出/隐藏面板
        const int HotkeyHideAllId = 0x7A02; // 一键隐藏全部受管窗口

        // 试用结束后的限制：分类数 / 每类项目数（超出的部分不显示，不删数据）
        const int FreeCats = 2, FreeItems = 5;

        /// <summary>
        /// Live configuration that every handler reads and mutates in place; changes reach disk
        /// only through Store.Save, and the reload menu replaces the whole object with a fresh
        /// Store.Load.
        /// </summary>
        Config _cfg;
        Panel _header;
        Panel _body;
        Label _title;
        Label _member;
        Label _footer;
        MiniButton _btnAdd;
        MiniButton _btnSet;
        Timer _fade;
        Timer _auto;
        /// <summary>
        /// True while _fade is lowering opacity toward zero; TogglePanel, AutoTick and the state
        /// timer treat a fading-out panel as already hidden.
        /// </summary>
        bool _fadingOut;
        /// <summary>
        /// Number of consecutive AutoTick ticks with the cursor outside the panel; any tick with
        /// the cursor inside, a menu open or grace remaining resets it to 0.
        /// </summary>
        int _leaveTicks;
        /// <summary>
        /// Count of context menus currently open: ShowMenu increments it and each menu's Closed
        /// event decrements it, so auto-hide pauses while any menu is up; ShowPanel resets it to 0.
        /// </summary>
        int _suppress;
        /// <summary>
        /// Trial-limit state seen on the previous state-timer tick, so the panel is rebuilt only
        /// when the limit actually switches on or off.
        /// </summary>
        bool _wasLimited;
        /// <summary>
        /// Total height of the laid-out body content from the last RebuildContent, in scaled
        /// pixels; FitHeight sizes the form from it.
        /// </summary>
        int _contentH;
        /// <summary>
        /// Set when a capture adds an item while the panel is hidden; the next ShowPanel rebuilds
        /// once and clears it, so hidden captures skip a rebuild.
        /// </summary>
        bool _dirty;
        Timer _watch;
        Timer _stateTimer;
        Timer _upTimer;
        Font _fTitle;
        Font _fSection;
        Font _fTile;
        Font _fSmall;
        Font _fGlyph;
        Panel _dropBar;
        /// <summary>
        /// The first ShowPanel starts at full opacity 0.97 with no fade-in; later shows start from
        /// 0 and fade in.
        /// </summary>
        bool _firstShow = true;
        /// <summary>
        /// DPI scale factor DpiX / 96 measured in InitUi, used by S(); at 144 DPI it is 1.5.
        /// </summary>
        float _sc = 1f;
        /// <summary>
        /// Tiles of the current rebuild keyed by Item.Id; ClearBody empties it, and RefreshItem,
        /// ShowDropBar and FindDropTarget look tiles up here.
        /// </summary>
        readonly Dictionary<string, Tile> _tiles = new Dictionary<string, Tile>();
        /// <summary>
        /// Process name to hide mode for processes that must stay hidden, compared
        /// case-insensitively; WatchTick re-enforces them and user actions that show a process
        /// remove its entry.
        /// </summary>
        readonly Dictionary<string, string> _keepHidden = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ToolTip _tip = new ToolTip();
        /// <summary>
        /// One int[3] per visible category, holding {category index, top y, bottom y} in body
        /// coordinates; FindDropTarget uses it when the cursor is in a category but not over a
        /// tile.
        /// </summary>
        List<int[]> _catBands = new List<int[]>();
        /// <summary>
        /// Target category of the drag in progress, or -1 when the cursor is over no valid target;
        /// TileDragEnd drops nothing when it is -1.
        /// </summary>
        int _dropCat = -1;
        int _dropIndex = -1;

        /// <summary>
        /// Scales a 96-DPI length by _sc and rounds it; with _sc 1.25, S(14) = 17.5, which rounds
        /// to 18.
        /// </summary>
        int S(int v) { return (int)Math.Round(v * _sc); }

        /// <summary>
        /// Order matters here: the palette is applied before InitUi because each control copies
        /// Palette colours when it is created, and ApplyConfig and RebuildContent need the controls
        /// that InitUi builds.
        /// </summary>
        public DockForm() {
            Diag.Write("form: ctor begin");
            _cfg = Store.Load();
            Palette.Apply(_cfg.Panel.Theme == "light");
            WindowHider.RestorePos = _cfg.Options.RestoreWindowPos;
            Shortcut.RepairDesktopShortcut();     // 自动修复坏掉的启动方式
            WindowHider.LoadState();
            Diag.Write("form: config loaded categories=" + _cfg.Categories.Count + " dir=" + Store.Dir);
            InitUi();
            Diag.Write("form: ui built");
            ApplyConfig();
            Diag.Write("form: config applied size=" + Width + "x" + Height);
            RebuildContent();
            Diag.Write("form: content rebuilt");
            // Records the starting trial-limit state so the state timer reacts only to a later
            // change.
            _wasLimited = FreeLimited;
            // 启动后在后台同步会员状态，并处理待绑定的邀请
            try {
                // Waits 6 seconds off the UI thread, then syncs membership (passing 8000 to
                // Member.Sync) and tries a pending invite; UI updates are marshalled back with
                // BeginInvoke, and every exception, including one from a form whose handle is
                // gone, is swallowed.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                    try {
                        System.Threading.Thread.Sleep(6000);
                        string emsg;
                        if (Member.Sync(out emsg, 8000)) {
                            string pmsg; bool bound = Member.TryPendingInvite(out pmsg);
                            try { BeginInvoke(new System.Action(delegate {
                                RefreshMemberBadge();
                                // The content is rebuilt only when an invite was bound, because
                                // that can change the trial limit and the number of visible
                                // categories and items.
                                if (bound) { RebuildContent(); Toast.ShowMessage(pmsg, 4200); }
                            })); } catch { }
                        }
                    } catch { }
                });
            } catch { }
        }

        void InitUi() {
            // DPI is measured before any font or size is built, because every size in the form
            // goes through S() or is multiplied by _sc.
            using (System.Drawing.Graphics gg = CreateGraphics()) { _sc = gg.DpiX / 96f; }
            Text = "TrayDockPanel";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Palette.Bg;
            KeyPreview = true;
            // Automatic scaling is off because all sizes are already multiplied by _sc; WinForms
            // scaling on top would scale them twice.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            // User painting with double buffering works with the empty OnPaintBackground and an
            // OnPaint that fills the whole client area, so the panel repaints without erasing
            // first.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            _fTitle = new Font("Microsoft YaHei UI", 11.5f * _sc, FontStyle.Bold);
            _fSection = new Font("Microsoft YaHei UI", 8.4f * _sc, FontStyle.Bold);
            _fTile = new Font("Microsoft YaHei UI", 8.1f * _sc);
            _fSmall = new Font("Microsoft YaHei UI", 8.0f * _sc);
            _fGlyph = new Font("Segoe UI Symbol", 15f * _sc);
            Font = new Font("Microsoft YaHei UI", 9f * _sc);

            // The header and title show a move cursor because a left press on either starts a
            // system window drag through the drag handler below.
            _header = new Panel { BackColor = Palette.Bg, Cursor = Cursors.SizeAll };
            Controls.Add(_header);
            _title = new Label { Text = "TrayDock", Font = _fTitle, ForeColor = Palette.Text, BackColor = Palette.Bg, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Cursor = Cursors.SizeAll };
            _header.Controls.Add(_title);
            // Width is set later by LayoutChildren; AutoEllipsis cuts long membership text, and a
            // click opens the membership window.
            _member = new Label { Text = "", Font = new Font("Microsoft YaHei UI", 9.4f * _sc, FontStyle.Bold), ForeColor = Palette.Dim, BackColor = Palette.Bg, AutoSize = false, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Cursor = Cursors.Hand };
            _member.Click += delegate { ShowMemberWindow(); };
            _header.Controls.Add(_member);
            _btnAdd = new MiniButton { Text = "＋", Font = _fGlyph };
            _btnAdd.Click += delegate { ShowAddMenu(); };
            _header.Controls.Add(_btnAdd);
            _btnSet = new MiniButton { Text = "⚙", Font = _fGlyph };
            _btnSet.Click += delegate { ShowSettingsMenu(); };
            _header.Controls.Add(_btnSet);

            _body = new Panel { AutoScroll = true, BackColor = Palette.Bg };
            Controls.Add(_body);

            _footer = new Label { AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = Palette.Dim, BackColor = Palette.Bg, Font = _fSmall };
            Controls.Add(_footer);

            // 空白处右键 = 快捷菜单（避免摸不到设置按钮）
            _header.MouseUp += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Right) ShowSettingsMenu(); };
            _body.MouseUp += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Right) ShowAddMenu(); };
            _footer.MouseUp += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Right) ShowSettingsMenu(); };
            // Releasing mouse capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows
            // treat the press as a title-bar drag, so the borderless form moves in the system move
            // loop; when that loop ends, WndProc receives WM_EXITSIZEMOVE and clamps and saves the
            // position.
            MouseEventHandler drag = delegate(object s, MouseEventArgs e) {
                if (e.Button != MouseButtons.Left) return;
                Native.ReleaseCapture();
                Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero);
            };
            _header.MouseDown += drag; _title.MouseDown += drag;

            // Fade runs every 15 ms; the 120 ms auto-hide interval is also used in AutoTick to
            // turn tick counts into milliseconds of HideDelay.
            _fade = new Timer { Interval = 15 }; _fade.Tick += FadeTick;
            _auto = new Timer { Interval = 120 }; _auto.Tick += AutoTick;
            // The watch timer starts at once and keeps running while the panel is hidden, because
            // enforcing hidden windows must not depend on the panel being visible.
            _watch = new Timer { Interval = 1200 };
            _watch.Tick += WatchTick; _watch.Start();
            // 会员状态每 2.5 秒检查一次：状态变化时更新页面，否则刷新状态点
            _stateTimer = new Timer { Interval = 2500 };
            // When the limit switches, the badge and content are rebuilt; otherwise the status
            // dots are refreshed only while the panel is visible and not fading out, which avoids
            // probing windows for an invisible panel.
            _stateTimer.Tick += delegate {
                bool lim = FreeLimited;
                if (lim != _wasLimited) { _wasLimited = lim; RefreshMemberBadge(); RebuildContent(); }
                else if (Visible && !_fadingOut) RefreshAllTiles();
            };
            _stateTimer.Start();
            // One-shot update check 4 seconds after start: the tick handler stops the timer before
            // anything else, so it fires once.
            _upTimer = new Timer { Interval = 4000 };
            _upTimer.Tick += delegate { _upTimer.Stop(); if (_cfg.UpdateCheck) CheckUpdates(false); };
            _upTimer.Start();
        }

        /// <summary>
        /// ShowPanel sets this to 10 ticks, about 1.2 seconds at the 120 ms auto interval.
        /// </summary>
        int _graceTicks;   // 面板刚弹出时的宽限期，防止启动/定位时误判“鼠标已离开”
        /// <summary>
        /// Counts only the ticks that get past the empty-_keepHidden early return; the
        /// every-fourth-tick work keys off it.
        /// </summary>
        int _watchTick;
        /// <summary>
        /// Runs every 1.2 seconds: it reveals documents that RevealSwitchedDocs reports, re-applies
        /// recorded hiding, and every fourth counted tick also hides newly appeared managed windows
        /// and re-checks each remembered process.
        /// </summary>
        void WatchTick(object sender, EventArgs e) {
            // This check runs on every tick, before the early return, so it still works when
            // nothing is recorded in _keepHidden.
            if (WindowHider.RevealSwitchedDocs() > 0) RefreshAllTiles();
            // With nothing recorded, no enforcement runs at all; the AutoHideNew sweep below is
            // skipped as well.
            if (_keepHidden.Count == 0) return;
            int fixedCount = WindowHider.EnforceRecorded();
            _watchTick++;
            // 每 4 次（约 4.8 秒）把新出现的受管窗口也藏起来
            if (_watchTick % 4 == 0 && _cfg.Panel.AutoHideNew) {
                fixedCount += HideAllWindowItems();
            }
            // 已记录的进程反复确认保持隐藏
            if (_watchTick % 4 == 0) {
                // The keys are copied into a list and each value is read again with TryGetValue,
                // so the loop never enumerates the dictionary itself and tolerates an entry going
                // missing.
                List<string> ks = new List<string>(_keepHidden.Keys);
                for (int i = 0; i < ks.Count; i++) { string m; if (_keepHidden.TryGetValue(ks[i], out m)) fixedCount += WindowHider.EnforceProc(ks[i], m); }
            }

            // Status dots are redrawn only when something was actually re-hidden, which keeps idle
            // ticks cheap.
            if (fixedCount > 0) { Diag.Write("watch: re-applied " + fixedCount + " window(s)"); RefreshAllTiles(); }
        }

        /// <summary>
        /// Sizes come from the configuration in 96-DPI units, go through S(), and are capped to the
        /// primary working area minus S(40); at scale 1, a 900 px height on an 860 px working area
        /// becomes 820. Before the first show opacity starts at 0 so nothing shows until ShowPanel;
        /// a reload while the panel is shown keeps its opacity.
        /// </summary>
        void ApplyConfig() {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int w = S(_cfg.Panel.Width), h = S(_cfg.Panel.Height);
            if (h > wa.Height - S(40)) h = wa.Height - S(40);
            if (w > wa.Width - S(40)) w = wa.Width - S(40);
            Size = new Size(w, h);
            TopMost = _cfg.Panel.TopMost;
            if (!Visible) Opacity = 0;   // 重新载入时面板正显示着，不能变透明
            LayoutChildren();
            UpdateFooter();
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            Diag.Write("form: handle=0x" + Handle.ToInt64().ToString("X") + " showInTaskbar=" + ShowInTaskbar);
        }

        /// <summary>
        /// Guards the hotkey registration in OnShown so it happens once; later changes call
        /// RegisterHotkeys directly.
        /// </summary>
        bool _hotkeysReady;

        /// <summary>
        /// Startup sequence once the form is on screen: register hotkeys, show and position the
        /// panel, optionally hide all managed windows, warn about low integrity or missing
        /// elevation when window items exist, then handle the show-panel flag and the welcome
        /// dialog.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            Diag.Write("form: shown visible=" + Visible);
            // 快捷键等窗口真正显示后再注册（只注册一次）
            if (!_hotkeysReady) { _hotkeysReady = true; RegisterHotkeys(); Diag.Write("form: hotkeys registered"); }
            ShowPanel();
            // Posted with BeginInvoke so the hide pass runs after OnShown returns and the panel
            // has painted.
            if (_cfg.Panel.AutoHideOnStart) BeginInvoke(new System.Action(delegate { int hh = HideAllWindowItems(); Diag.Write("form: autohide-on-start hid=" + hh); if (hh > 0) RefreshAllTiles(); }));
            Diag.Write("form: show panel done, integrity=" + Native.CurrentIntegrity());
            // The sandbox warning takes precedence over the elevation hint, and neither is shown
            // when no item can hide windows.
            if (Native.InLowIntegritySandbox() && HasWindowItems())
                Toast.ShowMessage("当前是低完整性沙箱环境（无法修改其他程序窗口）。请到文件夹里双击 TrayDock.exe 启动", 5000);
            else if (!Program.IsElevated() && HasWindowItems())
                Toast.ShowMessage("提示：当前不是管理员权限，管理员程序（如服务端）的窗口可能隐藏失败");
            // A second ShowPanel is queued behind the other posted work when the start flag asks
            // for the panel, unless auto-hide-on-start is configured.
            if (Program.ShowPanelOnStart && !_cfg.Panel.AutoHideOnStart) {
                BeginInvoke(new System.Action(delegate { ShowPanel(); }));
            }
            // The skip-welcome flag also saves ShowWelcome = false, so later normal starts skip
            // the welcome too.
            if (Program.SkipWelcome) { _cfg.Panel.ShowWelcome = false; Store.Save(_cfg); }
            else if (_cfg.Panel.ShowWelcome) {
                BeginInvoke(new System.Action(delegate { ShowWelcome(); }));
            }
        }

        /// <summary>
        /// Builds a plain-text report of environment, configured items and live process and window
        /// matches, then shows it in a modal DiagForm.
        /// </summary>
        void ShowDiag() {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("TrayDock 诊断信息");
            sb.AppendLine("================================================");
            sb.AppendLine("程序版本 : v" + ChangelogForm.Current);
            sb.AppendLine("联系方式 : contact@mail.example");
            sb.AppendLine("软件著作 : 示例作者");
            sb.AppendLine("程序位置 : " + Application.ExecutablePath);
            sb.AppendLine("编译时间 : " + File.GetLastWriteTime(Application.ExecutablePath));
            sb.AppendLine("文件大小 : " + (new FileInfo(Application.ExecutablePath).Length / 1024) + " KB");
            sb.AppendLine("操作系统 : " + Environment.OSVersion.VersionString);
            sb.AppendLine("系统位数 : " + (Environment.Is64BitOperatingSystem ? "64 位" : "32 位") + "，本进程 " + (Environment.Is64BitProcess ? "64 位" : "32 位"));
            sb.AppendLine(".NET 版本: " + Environment.Version);
            sb.AppendLine("权限级别 : 完整性 0x" + Native.CurrentIntegrity().ToString("X") + "，管理员=" + Program.IsElevated());
            sb.AppendLine("配置目录 : " + Store.Dir);
            sb.AppendLine();
            // procs collects each distinct non-empty process name of hideable items, in
            // configuration order, for the matching table below.
            int nWin = 0, nLaunch = 0; List<string> procs = new List<string>();
            for (int ci = 0; ci < _cfg.Categories.Count; ci++) {
                Category cc = _cfg.Categories[ci];
                foreach (Item it in cc.Items) {
                    sb.AppendLine("· [" + cc.Name + "] " + it.Name + "  (" + (it.CanHide ? "窗口项" : "启动项") + ")");
                    if (it.CanHide) { nWin++; sb.AppendLine("    进程名 : " + it.Process + "    隐藏方式 : " + it.Mode); if (!string.IsNullOrEmpty(it.Process) && !procs.Contains(it.Process)) procs.Add(it.Process); }
                    else { nLaunch++; sb.AppendLine("    路径   : " + it.Path); }
                }
            }
            sb.AppendLine();
            sb.AppendLine("================================================");
            sb.AppendLine("窗口项匹配结果（窗口数 / 状态）：");
            // A single ProbeProcs call serves every row; state 1 prints as shown, 0 or a missing
            // key as not running, and any other value as hidden.
            Dictionary<string, int> states = procs.Count > 0 ? WindowHider.ProbeProcs(procs) : new Dictionary<string, int>();
            for (int pi = 0; pi < procs.Count; pi++) {
                string p = procs[pi];
                List<WindowInfo> wins = Windows.AllOf(p);
                int vis = 0;
                for (int wi = 0; wi < wins.Count; wi++) if (Native.IsWindowVisible(wins[wi].Hwnd)) vis++;
                int st; states.TryGetValue(p, out st);
                string s = st == 1 ? "已显示" : (st == 0 ? "未运行" : "已隐藏");
                // Each row pads the name to 24 characters and the counts to 3, so the columns line
                // up in a monospaced view.
                sb.AppendLine("  " + p.PadRight(24) + " 窗口 " + wins.Count.ToString().PadLeft(3) + " / 可见 " + vis.ToString().PadLeft(3) + "  → " + s);
            }
            sb.AppendLine();
            sb.AppendLine("================================================");
            sb.AppendLine("系统里当前有可见窗口的进程（可用于核对进程名）：");
            // WindowProcesses maps process name to window count; the names are sorted
            // case-insensitively, and an asterisk marks those already configured as window items.
            Dictionary<string, int> winProcs = WindowHider.WindowProcesses();
            List<string> keys = new List<string>(winProcs.Keys);
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            for (int ki = 0; ki < keys.Count; ki++) {
                bool mark = false;
                for (int pj = 0; pj < procs.Count; pj++) if (string.Equals(procs[pj], keys[ki], StringComparison.OrdinalIgnoreCase)) mark = true;
                sb.AppendLine("  " + (mark ? "* " : "  ") + keys[ki] + "  (" + winProcs[keys[ki]] + " 个窗口)");
            }
            sb.AppendLine();
            sb.AppendLine("提示：带 * 的是面板里已经有对应窗口项的程序。");
            sb.AppendLine("如果程序出现在列表里但面板显示“未运行”，说明配置里的进程名和实际不一致。");
            using (DiagForm df = new DiagForm(sb.ToString())) df.ShowDialog(this);
        }

        /// <summary>
        /// A first-run dialog: Abort closes the panel, any result other than OK changes nothing,
        /// and OK saves the hotkey and the show-again choice, re-registers hotkeys and may move the
        /// installation.
        /// </summary>
        void ShowWelcome() {
            using (WelcomeForm dlg = new WelcomeForm(_cfg.Hotkey, Path.GetDirectoryName(Application.ExecutablePath))) {
                DialogResult r = dlg.ShowDialog(this);
                if (r == DialogResult.Abort) { Close(); return; }              // 用户取消首次设置 → 退出
                if (r != DialogResult.OK) return;

                if (dlg.MakeShortcut) Shortcut.Create("TrayDock", "TrayDock - 分类面板 + 隐藏任务栏图标");              // 桌面快捷方式

                // The old hotkey is kept so the toast shows only when the string form of the
                // hotkey really changed.
                HotkeyCfg old = _cfg.Hotkey;
                _cfg.Hotkey = dlg.ResultHotkey;
                _cfg.Panel.ShowWelcome = !dlg.DontShowAgain;
                Store.Save(_cfg);

                // Re-registering is needed because the dialog may have changed the toggle hotkey,
                // and RegisterHotkeys rebuilds the whole table from _cfg.
                RegisterHotkeys();
                UpdateFooter();                                       // 底部显示的快捷键
                if (old.ToString() != _cfg.Hotkey.ToString())
                    Toast.ShowMessage("快捷键已改为：" + _cfg.Hotkey, 2600);

                // 换安装位置
                string target = dlg.ChosenDir;
                string cur = Path.GetDirectoryName(Application.ExecutablePath);
                if (!string.IsNullOrEmpty(target)) {
                    // Trailing backslashes are removed and the comparison ignores case, so
                    // "C:\App\" and "c:\app" count as the same folder and no move happens.
                    string t1 = target.TrimEnd('\\'), t2 = (cur ?? "").TrimEnd('\\');
                    if (!string.Equals(t1, t2, StringComparison.OrdinalIgnoreCase)) {
                        // Hidden-window state is saved first because a successful migration ends
                        // the process immediately through Environment.Exit; if MigrateInstall
                        // returns false the panel keeps running.
                        WindowHider.SaveState();
                        if (Program.MigrateInstall(target)) Environment.Exit(0);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at the first item that can hide windows, scanning categories in order; an
        /// empty configuration returns false.
        /// </summary>
        bool HasWindowItems() {
            for (int i = 0; i < _cfg.Categories.Count; i++) {
                Category cc = _cfg.Categories[i];
                for (int j = 0; j < cc.Items.Count; j++) if (cc.Items[j].CanHide) return true;
            }
            return false;
        }

        // === 布局 ===
        int HeaderH { get { return S(50); } }
        /// <summary>
        /// Layout metrics in 96-DPI units; TileH is the tile height and also the width step used to
        /// work out how many columns fit.
        /// </summary>
        int FooterH { get { return S(30); } }
        int Pad { get { return S(14); } }
        int TileH { get { return S(92); } }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutChildren(); }

        /// <summary>
        /// Lays out the fixed chrome: the add button sits at the right edge, settings to its left,
        /// and the membership label fills the space between the title area and the buttons. At
        /// scale 1 and a 360 px client width, mx is 114 and avail is 360-114-38-6-38-8-14 = 142.
        /// The null check covers resize events that arrive before InitUi has created _header.
        /// </summary>
        void LayoutChildren() {
            if (_header == null) return;
            _header.SetBounds(0, 0, ClientSize.Width, HeaderH);
            _title.SetBounds(Pad, 0, S(96), HeaderH);
            int bw = S(38), bh = bw, gap = S(6), by = (HeaderH - bh) / 2;
            _btnAdd.SetBounds(ClientSize.Width - Pad - bw, by, bw, bh);
            _btnSet.SetBounds(ClientSize.Width - Pad - bw - gap - bw, by, bw, bh);
            int mx = Pad + S(100), avail = Math.Max(S(60), ClientSize.Width - mx - bw - gap - bw - S(8) - Pad);
            _member.SetBounds(mx, 0, avail, HeaderH);
            // The body fills the space between header and footer, clamped to 0 when the form is
            // shorter than both together.
            _body.SetBounds(0, HeaderH, ClientSize.Width, Math.Max(0, ClientSize.Height - HeaderH - FooterH));
            _footer.SetBounds(Pad, ClientSize.Height - FooterH, ClientSize.Width - Pad * 2, FooterH);
        }

        /// <summary>
        /// Left empty so the background is never erased separately; OnPaint fills the whole client
        /// area itself.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush br = new SolidBrush(Palette.Bg)) g.FillRectangle(br, ClientRectangle);
            // A one-pixel border plus two divider lines: one at the header bottom and one just
            // above the footer.
            using (Pen pb = new Pen(Palette.Border)) g.DrawRectangle(pb, 0, 0, Width - 1, Height - 1);
            using (Pen pl = new Pen(Palette.Divider)) {
                g.DrawLine(pl, 1, HeaderH, Width - 2, HeaderH);
                g.DrawLine(pl, 1, Height - FooterH - 1, Width - 2, Height - FooterH - 1);
            }
        }

        // === 内容重建（只在 _body 上做） ===
        void ClearBody() {
            // The tile map is cleared first so no lookup finds a disposed tile. Controls are
            // copied, removed from _body and only then disposed, so disposal never touches a
            // collection being enumerated; this also disposes _dropBar, which TileDragBegin
            // recreates.
            _tiles.Clear();
            // 先从 _body 移除，再逐个释放
            List<System.Windows.Forms.Control> old = new List<System.Windows.Forms.Control>();
            foreach (Control c in _body.Controls) old.Add(c);
            _body.Controls.Clear();
            for (int i = 0; i < old.Count; i++) { if (old[i] is MiniButton) old[i].Font.Dispose(); old[i].Dispose(); }   // 分类行小按钮的字体是每次重建新建的
        }

        // 鼠标一松开就停（改用定时器查鼠标键，绕开“松手消息被吞导致卡住”的问题）
        Timer _dragTimer;
        /// <summary>
        /// The tile being dragged; null makes DragTick stop polling.
        /// </summary>
        Tile _dragTile;
        /// <summary>
        /// Polls every 30 ms: when Control.MouseButtons reports no button pressed, the drop happens
        /// at the current cursor position; otherwise the drop indicator follows the cursor.
        /// </summary>
        void DragTick(object s, EventArgs e) {
            Tile t = _dragTile;
            if (t == null) { _dragTimer.Stop(); return; }
            Point pt = System.Windows.Forms.Cursor.Position;
            if (System.Windows.Forms.Control.MouseButtons == MouseButtons.None) {
                _dragTimer.Stop();
                Diag.Write("drag tick end at " + pt);
                TileDragEnd(t, pt);
                return;
            }
            TileDragMove(t, pt);
        }

        /// <summary>
        /// Timer and drop bar are created lazily; the drop bar is rebuilt whenever a rebuild has
        /// disposed it. The first TileDragMove places the indicator at once instead of waiting for
        /// the first tick.
        /// </summary>
        public void TileDragBegin(Tile t, Point screen) {
            Diag.Write("drag begin: " + t.Item.Name + " at " + screen);
            _dragTile = t;
            if (_dragTimer == null) { _dragTimer = new Timer(); _dragTimer.Interval = 30; _dragTimer.Tick += DragTick; }
            _dragTimer.Start();
            if (_dropBar == null || _dropBar.IsDisposed) {
                _dropBar = new Panel();
                _dropBar.BackColor = Color.FromArgb(92, 138, 255);
                _dropBar.Visible = false;
                _body.Controls.Add(_dropBar);
                _dropBar.BringToFront();
            }
            _dropBar.Visible = false;
            _dropBar.Size = new Size(S(3), TileH);
            TileDragMove(t, screen);
        }
        /// <summary>
        /// With no target the indicator is hidden and _dropCat becomes -1, so releasing the mouse
        /// there moves nothing.
        /// </summary>
        public void TileDragMove(Tile t, Point screen) {
            int ci, ii;
            if (!FindDropTarget(screen, out ci, out ii)) { if (_dropBar != null) _dropBar.Visible = false; _dropCat = -1; Diag.Write("drag move: no target at " + screen); return; }
            _dropCat = ci; _dropIndex = ii;
            Diag.Write("drag move: target cat=" + ci + " idx=" + ii + " at " + screen);
            ShowDropBar(ci, ii);
        }
        /// <summary>
        /// The target is read before the fields are reset; a failing EndDragState is ignored so the
        /// drag state is always cleared, and the item moves only when a category was found.
        /// </summary>
        public void TileDragEnd(Tile t, Point screen) {
            if (_dropBar != null) _dropBar.Visible = false;
            int tc = _dropCat, ti = _dropIndex;
            Diag.Write("drag end: " + t.Item.Name + " -> cat=" + tc + " idx=" + ti + " at " + screen);
            if (_dragTimer != null) _dragTimer.Stop();
            try { t.EndDragState(); } catch { }
            _dropCat = _dropIndex = -1; _dragTile = null;
            if (tc < 0) return;
            MoveItemTo(t.Item, tc, ti);
        }

        /// <summary>
        /// ii is an insertion index: if a tile exists at ii, the bar is drawn 3 px left of it; if
        /// ii is past the last tile, it is drawn just right of the last tile that exists. When the
        /// category has no tile at all (empty or collapsed), the bar is not repositioned.
        /// </summary>
        void ShowDropBar(int ci, int ii) {
            if (_dropBar == null) return;
            Category c = _cfg.Categories[ci];
            Tile before = null;
            if (ii >= 0 && ii < c.Items.Count) _tiles.TryGetValue(c.Items[ii].Id, out before);
            if (before != null) { _dropBar.SetBounds(before.Left - S(3), before.Top, S(3), before.Height); _dropBar.Visible = true; _dropBar.BringToFront(); return; }
            Tile lastT = null;
            for (int i = c.Items.Count - 1; i >= 0; i--) { Tile tt; if (_tiles.TryGetValue(c.Items[i].Id, out tt)) { lastT = tt; break; } }
            if (lastT != null) { _dropBar.SetBounds(lastT.Right + S(1), lastT.Top, S(3), lastT.Height); _dropBar.Visible = true; _dropBar.BringToFront(); return; }
        }
        // 光标在某个格子上 / 在某个分类区 → 给出目标分类 & 插入位置（“左侧=往前插，右侧=往后插”）
        bool FindDropTarget(Point screen, out int catIdx, out int itemIdx) {
            catIdx = -1; itemIdx = -1;
            if (_body == null) return false;
            // Converts to body client coordinates, the same space as tile Bounds; the band y values
            // were recorded at scroll 0, so they are compared with the scrolled-back y.
            Point pt = _body.PointToClient(screen);
            foreach (KeyValuePair<string, Tile> kv in _tiles) {
                Tile t = kv.Value;
                if (t == null || t.IsDisposed || !t.Visible) continue;
                if (t.Bounds.Contains(pt)) {
                    for (int ci = 0; ci < _cfg.Categories.Count; ci++) {
                        Category c = _cfg.Categories[ci];
                        for (int ii = 0; ii < c.Items.Count; ii++) {
                            if (c.Items[ii].Id != t.Item.Id) continue;
                            catIdx = ci; itemIdx = pt.X < t.Left + t.Width / 2 ? ii : ii + 1; return true;
                        }
                    }
                }
            }
            int y = pt.Y - _body.AutoScrollPosition.Y;
            for (int bi = 0; bi < _catBands.Count; bi++) {
                int[] b = _catBands[bi];
                if (y >= b[1] && y <= b[2]) { catIdx = b[0]; itemIdx = _cfg.Categories[b[0]].Items.Count; return true; }
            }
            return false;
        }

        // 把项目挪到某个分类的某个位置（支持跨分类）
        void MoveItemTo(Item it, int toCat, int toIndex) {
            int fromCat = -1;
            for (int ci = 0; ci < _cfg.Categories.Count && fromCat < 0; ci++) {
                Category c = _cfg.Categories[ci];
                for (int i = 0; i < c.Items.Count; i++) if (object.ReferenceEquals(c.Items[i], it)) { fromCat = ci; break; }
            }
            if (!_cfg.MoveItem(it, toCat, toIndex)) { Diag.Write("drag move rejected: " + it.Name + " from cat " + fromCat + " -> " + toCat + "@" + toIndex); return; }
            Diag.Write("drag moved: " + it.Name + " -> cat " + toCat + "@" + toIndex);
            Store.Save(_cfg);
            RebuildContent();
            if (fromCat >= 0 && fromCat != toCat) Toast.ShowMessage("已移动到「" + _cfg.Categories[toCat].Name + "」", 1800);
        }

        /// <summary>
        /// Rebuilds every control in the body from _cfg: an optional trial banner, then for each
        /// visible category a separator, a header row with four buttons, and a grid of tiles, and
        /// finally the scroll range and the fitted height. Tile states come from one batched probe
        /// of processes and folders.
        /// </summary>
        public void RebuildContent() {
            if (_body == null) return;
            // Layout is suspended so dozens of additions do not each trigger a layout pass.
            _body.SuspendLayout();
            ClearBody();
            // Scroll is reset to the top before placing controls, so the y values used for
            // positions and bands start from 0.
            _body.AutoScrollPosition = new Point(0, 0);
            // 一次性把涉及的进程/文件夹状态探测好，之后所有格子直接读结果
            List<string> procList = new List<string>();
            List<string> folderList = new List<string>();
            for (int ci = 0; ci < _cfg.Categories.Count; ci++) {
                Category cc = _cfg.Categories[ci];
                for (int ii = 0; ii < cc.Items.Count; ii++) {
                    Item ti = cc.Items[ii];
                    // The first matching rule wins: any item with a process (including sites bound
                    // to a browser) is probed by name, folders by path, and the rest need no batch
                    // probe.
                    if (!string.IsNullOrEmpty(ti.Process)) { procList.Add(ti.Process); continue; }
                    if (ti.Kind == "folder" && !string.IsNullOrEmpty(ti.Path)) { folderList.Add(ti.Path); continue; }
                }
            }
            // One probe of all processes and one of all folders per rebuild; each tile below reads
            // its state from these dictionaries.
            Dictionary<string, int> pstates = WindowHider.ProbeProcs(procList);
            Dictionary<string, int> fstates = FolderSupport.FolderStates(folderList);

            Size body = _body.ClientSize;
            // S(22) stays free at the right edge, and Pad on both sides is taken from it to get
            // the inner width.
            int contentW = body.Width - S(22);
            int innerW = contentW - Pad * 2;
            // Column count: at scale 1 with a 360 px body, contentW is 338, (338-28+6)/98 = 3
            // columns, and tw = (338-28-12)/3 = 99, never below S(56).
            int maxCols = Math.Max(1, (contentW - Pad * 2 + S(6)) / (TileH + S(6)));
            int gapMain = S(6);
            int tw = Math.Max(S(56), (contentW - Pad * 2 - gapMain * (maxCols - 1)) / maxCols);
            int th = TileH;
            int y = S(8);
            _catBands.Clear();

            // 会员到期时：分类和项目都只显示试用之内的部分，顶部显示提示条
            bool limit = FreeLimited;
            int catsVisible = _cfg.Categories.Count;
            if (limit) {
                Label note = new Label { Text = "试用已结束：现在只能使用 " + FreeCats + " 个分类、每类 " + FreeItems + " 个项目。\r\n邀请好友或填邀请码可增加会员天数，点这里查看。", Font = _fSmall, ForeColor = Palette.BannerText, BackColor = Palette.BannerBg, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Cursor = Cursors.Hand };
                note.Click += delegate { ShowMemberWindow(); };
                note.SetBounds(Pad, y, Math.Max(10, innerW), S(46));
                _body.Controls.Add(note); y += S(54);
                if (catsVisible > FreeCats) catsVisible = FreeCats;
            }
            for (int ci = 0; ci < catsVisible; ci++) {
                Category cc = _cfg.Categories[ci];
                // The band starts before the separator, so dropping on the gap above a category
                // header targets that category.
                int bandTop = y;                                   // 这一块（从上一块尾部开始）都算“这个分类”
                // 分类之间留一点分隔线
                if (ci > 0) {
                    Panel sep = new Panel { BackColor = Palette.Divider };
                    sep.SetBounds(Pad + S(6), y, Math.Max(10, innerW - S(12)), 1);
                    _body.Controls.Add(sep); y += S(12);
                }
                // A collapsed header shows the item count; a limited header also says that only
                // the first FreeItems items are shown.
                Label sec = new Label { Text = cc.Collapsed ? cc.Name + "　（已折叠 " + cc.Items.Count + " 项）" : cc.Name, Font = _fSection, ForeColor = Palette.SectionText, BackColor = Palette.Bg, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
                if (limit && cc.Items.Count > FreeItems) sec.Text += "　（会员到期，只显示前 " + FreeItems + " 项）";
                // 右上角四个小按钮：◎准星捕获 / ▲折叠 / ▼展开 / ＋添加
                int secBtn = S(24), secRight = Pad + Math.Max(10, innerW), secCapW = S(30);
                sec.SetBounds(Pad, y, Math.Max(10, secRight - Pad - secBtn * 3 - S(4) - secCapW - S(12)), S(22));
                // Right-clicking a header opens that category's menu, the same one the ＋ button
                // opens.
                sec.MouseUp += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Right) ShowCategoryMenu(cc); };
                _body.Controls.Add(sec);
                MiniButton secCap = new MiniButton {
                    Font = new Font("Segoe UI Symbol", 17f * _sc, FontStyle.Bold), Text = "◎"
                };
                secCap.SetBounds(secRight - secBtn * 3 - S(4) - secCapW - S(4), y - S(4), secCapW, secCapW);
                SetTip(secCap, "准星捕获：点一下后鼠标变准星，点要收的窗口（或任务栏按钮），捕获后自动隐藏");
                // Each handler captures the category object of its own row, so it acts on the
                // category it was built for even after the configuration is reloaded.
                secCap.Click += delegate { BeginCapture(cc); };
                _body.Controls.Add(secCap);
                // ▲ 折叠（收成一行，省空间）
                MiniButton secFold = new MiniButton { Font = new Font("Segoe UI Symbol", 10f * _sc), Text = "▲" };
                // Collapse is enabled only while expanded and expand only while collapsed; the
                // handlers check the state again before acting.
                secFold.Enabled = !cc.Collapsed;
                secFold.SetBounds(secRight - secBtn * 3 - S(4), y + S(1), secBtn, secBtn);
                SetTip(secFold, "折叠这个分类（只留标题）");
                secFold.Click += delegate { if (cc.Collapsed) return; cc.Collapsed = true; Store.Save(_cfg); RebuildContent(); };
                _body.Controls.Add(secFold);
                // ▼ 展开（恢复显示）
                MiniButton secOpen = new MiniButton { Font = new Font("Segoe UI Symbol", 10f * _sc), Text = "▼" };
                secOpen.Enabled = cc.Collapsed;
                secOpen.SetBounds(secRight - secBtn * 2 - S(2), y + S(1), secBtn, secBtn);
                SetTip(secOpen, "展开这个分类");
                secOpen.Click += delegate { if (!cc.Collapsed) return; cc.Collapsed = false; Store.Save(_cfg); RebuildContent(); };
                _body.Controls.Add(secOpen);
                // ＋ 添加
                MiniButton secAdd = new MiniButton { Font = new Font("Segoe UI Symbol", 12f * _sc), Text = "＋" };
                secAdd.SetBounds(secRight - secBtn, y + S(1), secBtn, secBtn);
                SetTip(secAdd, "往这个分类里添加…");
                secAdd.Click += delegate { ShowCategoryMenu(cc); };
                _body.Controls.Add(secAdd);
                y += S(28);

                // A collapsed category still records a band, so a drop on its header appends the
                // item to the end.
                if (cc.Collapsed) { y += S(6); _catBands.Add(new int[] { ci, bandTop, y }); continue; }

                int col = 0, row = 0;
                int show = cc.Items.Count;
                if (limit && show > FreeItems) show = FreeItems;
                for (int ii = 0; ii < show; ii++) {
                    Item it = cc.Items[ii];
                    // State codes used by tiles: 1 shown, 0 not running, 2 hidden; launchers and
                    // sites without a process keep 1, and a process missing from the probe becomes
                    // 0 through TryGetValue.
                    int state = 1; // 默认显示
                    if (!string.IsNullOrEmpty(it.Process)) { pstates.TryGetValue(it.Process, out state); }
                    else if (it.Kind == "folder") { state = 0; fstates.TryGetValue(it.Path, out state); }
                    else if (it.Kind == "doc") {
                        // 文档：看打开它的窗口是否可见
                        List<IntPtr> h = DocSupport.WindowsShowing(it.Path);
                        state = 0;
                        for (int i = 0; i < h.Count; i++) { state = 2; if (Native.IsWindowVisible(h[i])) { state = 1; break; } }
                    }

                    // The tile gets this form as its owner; the public methods RunItem,
                    // ShowItemMenu, SetTip and the TileDrag methods are its callbacks.
                    Tile t = new Tile(it, this, state);
                    t.Font = _fTile;
                    t.Size = new Size(tw, th);
                    // Grid position: with tw 99 and a gap of 6, column 2 of row 1 sits at x = 14 +
                    // 2*105 = 224 and y = y + 98.
                    t.Location = new Point(Pad + col * (tw + gapMain), y + row * (th + gapMain));
                    _body.Controls.Add(t);
                    // Keyed by Id, so RefreshItem and the drop code find the tile of an item
                    // without walking the controls.
                    _tiles[it.Id] = t;

                    col++;
                    if (col >= maxCols) { col = 0; row++; }
                }
                // A partly filled last row still counts: 5 items in 3 columns end at row 1, column
                // 2, which makes 2 rows.
                if (col > 0) row++;
                // The empty-category hint depends on the real item count, not on the number shown
                // under the trial limit.
                if (cc.Items.Count == 0) {
                    Label empty = new Label { Text = "（空分类，右键标题可改名/删除）", Font = _fSmall, ForeColor = Palette.EmptyText, BackColor = Palette.Bg, AutoSize = false };
                    empty.SetBounds(Pad + S(2), y, Math.Max(10, innerW), S(20));
                    _body.Controls.Add(empty); y += S(24);
                } else y += row * (th + gapMain) + S(10);
                // The band ends after the trailing spacing, so the bottom margin of a category
                // still belongs to it as a drop area.
                _catBands.Add(new int[] { ci, bandTop, y });
            }

            if (_cfg.Categories.Count == 0) {
                Label empty = new Label { Text = "还没有分类。\r\n点右上角 ＋ 新建分类并添加程序。", Font = _fSmall, ForeColor = Palette.Dim, BackColor = Palette.Bg, AutoSize = false };
                empty.SetBounds(Pad, y + S(10), Math.Max(10, innerW), S(60));
                _body.Controls.Add(empty); y += S(80);
            }

            // AutoScrollMinSize sets the scroll range that ScrollBody clamps against; _contentH
            // keeps the same height for FitHeight.
            _body.AutoScrollMinSize = new Size(0, y + S(10));
            _contentH = y + S(10);
            _body.ResumeLayout();
            Control first = _body.Controls.Count > 0 ? _body.Controls[0] : null;
            Diag.Write("rebuild: body=" + _body.ClientSize.Width + "x" + _body.ClientSize.Height + " controls=" + _body.Controls.Count + " contentY=" + y + (first == null ? "" : " first=" + first.GetType().Name + "@" + first.Bounds));
            // Called last because it needs the _contentH just computed.
            FitHeight();
        }

        /// <summary>
        /// With AutoFit on, the form height follows the content but stays between S(300) and the
        /// smaller of the configured height and the working area minus S(40). At scale 1, content
        /// 400 gives 50+400+30 = 480; content 100 gives 180, raised to 300. Nothing changes while
        /// the client width is 0.
        /// </summary>
        void FitHeight() {
            if (!_cfg.Panel.AutoFit) return;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int max = Math.Min(S(_cfg.Panel.Height), wa.Height - S(40));
            int desired = HeaderH + _contentH + FooterH;
            int newH = Math.Max(S(300), Math.Min(desired, max));
            if (Height != newH) {
                if (ClientSize.Width > 0) {
                    Height = newH;
                    LayoutChildren();
                }
            }
        }

        /// <summary>
        /// Shows both global hotkeys in the footer using the string form of HotkeyCfg; it does
        /// nothing before the footer or the configuration exist.
        /// </summary>
        void UpdateFooter() {
            if (_footer == null || _cfg == null) return;
            _footer.Text = "呼出 / 隐藏：" + _cfg.Hotkey + "    隐藏全部窗口：" + _cfg.HideAllHotkey;
        }

        /// <summary>
        /// One shared ToolTip component serves every control that gets a tip.
        /// </summary>
        public void SetTip(Control c, string text) { _tip.SetToolTip(c, text); }

        /// <summary>
        /// Menu label prefix: a check mark for on, two full-width spaces for off, so checked and
        /// unchecked labels line up.
        /// </summary>
        static string Mark(bool on) { return on ? "✔ " : "　　"; }

        // === 动作 ===
        public void RunItem(Item it) {
            if (it == null) return;
            if (it.Kind == "site") { OpenSite(it); return; }
            if (it.Kind == "doc") { ToggleDocument(it); return; }
            if (it.Kind == "folder") { ToggleFolder(it); return; }
            if (!string.IsNullOrEmpty(it.Process)) { ToggleWindowItem(it, it.Mode); return; }
            Launch(it);
        }

        // 文件夹按钮：文件夹对应的窗口在时切换隐藏/显示；窗口不在时直接打开这个文件夹
        void ToggleFolder(Item it) {
            string path = it.Path;
            if (string.IsNullOrEmpty(path)) return;
            List<IntPtr> wins = FolderSupport.WindowHandlesOf(path);
            if (wins.Count > 0) {
                bool anyVis = false;
                for (int i = 0; i < wins.Count; i++) if (Native.IsWindowVisible(wins[i]) && !WindowHider.IsHiddenWindow(wins[i])) { anyVis = true; break; }   // 只藏了任务栏图标的窗口也算藏着
                if (anyVis) {
                    int found; int ok = WindowHider.HideHandles(wins, it.Mode, out found);
                    Diag.Write("folder: hide " + path + " n=" + ok + " found=" + found);
                    if (ok > 0) Toast.ShowMessage("已隐藏：「" + it.Name + "」共 " + ok + " 个窗口");
                    else if (found > 0) Toast.ShowMessage("隐藏失败：权限不足（本程序 " + Native.CurrentIntegrity() + "，目标更高）", 2600);
                    else Toast.ShowMessage("这个文件夹的窗口已经藏起来了");
                } else {
                    int ok = WindowHider.RestoreHandles(wins);
                    Diag.Write("folder: restore " + path + " n=" + ok);
                    Toast.ShowMessage(ok > 0 ? "已显示：「" + it.Name + "」" : "没找到需要恢复的窗口");
                }
                RefreshItem(it);
                return;
            }
            OpenFolder(it);
        }

        // 直接打开这个文件夹
        void OpenFolder(Item it) {
            string path = it.Path;
            if (string.IsNullOrEmpty(path)) return;
            if (Directory.Exists(path)) {
                try {
                    Process.Start("explorer.exe", "\"" + path + "\"");
                    HidePanel();
                } catch (Exception ex) {
                    MessageBox.Show(this, "打不开这个文件夹：\r\n" + path + "\r\n\r\n" + ex.Message, "TrayDock");
                }
                return;
            }
            MessageBox.Show(this, "找不到这个文件夹，可能已被删除、改名或移动了：\r\n\r\n" + path + "\r\n\r\n" +
                "如果要换成新的位置：删掉这个图标，再用「＋ → 添加文件夹…」重新添加，或者打开那个文件夹后按分组快捷键捕获一次。", "TrayDock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// UseShellExecute lets shortcuts, scripts, consoles and URL files start through their
        /// shell associations; arguments are passed only when set, and a failure is shown in a
        /// message box.
        /// </summary>
        void Launch(Item it) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = it.Path;
                if (!string.IsNullOrEmpty(it.Args)) psi.Arguments = it.Args;
                psi.UseShellExecute = true;
                Process.Start(psi);
                HidePanel();
            } catch (Exception ex) {
                MessageBox.Show(this, "无法启动：\r\n" + it.Path + "\r\n\r\n" + ex.Message, "TrayDock");
            }
        }

        // 网址项：已记住浏览器＋实际开着同一个网址 → 切换隐藏/显示“整个浏览器”；否则用记住的浏览器打开
        void OpenSite(Item it) {
            if (it == null || string.IsNullOrEmpty(it.Path)) return;
            if (!string.IsNullOrEmpty(it.Process)) {
                int st = WindowHider.StateOf(it.Process);
                if (st == 2) { ToggleWindowItem(it, it.Mode); if (Visible) RefreshItem(it); return; }   // 整个浏览器都藏起来了 → 恢复显示
                if (st == 1 && SiteSupport.IsUrlOpen(it.Process, it.Path)) { ToggleWindowItem(it, it.Mode); if (Visible) RefreshItem(it); return; } // 显示且同一个网址 → 再藏起来
            }
            OpenUrl(it);
        }

        /// <summary>
        /// Uses the remembered browser when its exe still exists, quoting the URL and turning
        /// embedded double quotes into %22 so the argument keeps its quoting; otherwise the URL
        /// goes to the shell. The toast tells which of the three cases happened.
        /// </summary>
        void OpenUrl(Item it) {
            if (it == null || string.IsNullOrEmpty(it.Path)) return;
            try {
                string exe = it.App;
                bool chosen = false;
                if (!string.IsNullOrEmpty(exe) && File.Exists(exe)) {
                    Process.Start(exe, "\"" + it.Path.Replace("\"", "%22") + "\"");
                    chosen = true;
                }
                if (!chosen) Process.Start(it.Path);   // 没记住浏览器 / 该浏览器已删除 → 交给系统默认浏览器
                Diag.Write("site: open " + it.Path + " app=" + (chosen ? exe : "(default)"));
                HidePanel();
                if (chosen) Toast.ShowMessage("正在用 " + SiteSupport.BrowserName(exe) + " 打开：" + it.Name);
                else if (!string.IsNullOrEmpty(exe)) Toast.ShowMessage("原来的浏览器找不到了，已用默认浏览器打开：" + it.Name);
                else Toast.ShowMessage("正在打开：" + it.Name);
            } catch (Exception ex) { MessageBox.Show(this, "打开失败：" + ex.Message + "\r\n\r\n" + it.Path, "TrayDock"); }
        }

        // 文档窗口（Word/WPS/PDF 等）：开着就切换隐藏/显示，没开就打开
        void ToggleDocument(Item it) {
            if (it == null) return;
            string p = it.Path;
            if (string.IsNullOrEmpty(p)) return;
            List<IntPtr> docWins = DocSupport.WindowsShowing(p);
            if (docWins.Count > 0) {
                bool anyVis = false;
                for (int i = 0; i < docWins.Count; i++) if (Native.IsWindowVisible(docWins[i])) { anyVis = true; break; }
                bool docFound = false;
                // 先让打开文档的应用自己切换可见性；不行再逐窗口隐藏/恢复
                if (DocSupport.SetDocumentVisible(p, !anyVis, out docFound)) {
                    // On the show path the handles are also restored, because WindowHider may have
                    // hidden them in a way the application cannot undo by itself.
                    if (!anyVis) WindowHider.RestoreHandles(docWins);   // 显示时也把可能藏着的窗口还原
                    Diag.Write("doc: com visible=" + (!anyVis) + " " + it.Name);
                    RefreshItem(it); Toast.ShowMessage((anyVis ? "已隐藏：" : "已恢复显示：") + it.Name); return;
                }
                if (docFound) Diag.Write("doc: com found but set failed " + it.Name);
                if (anyVis) {
                    // Fallback path: hide or restore the handles directly and save hidden state,
                    // so the windows can be restored later.
                    int found; int n = WindowHider.HideHandles(docWins, it.Mode, out found); WindowHider.SaveState();
                    if (n == 0 && found > 0) Toast.ShowMessage("权限不足：请用管理员身份运行 TrayDock");
                    else Toast.ShowMessage("已隐藏：" + it.Name);
                } else { WindowHider.RestoreHandles(docWins); WindowHider.SaveState(); Toast.ShowMessage("已恢复显示：" + it.Name); }
                RefreshItem(it); return;
            }
            if (!File.Exists(p)) {
                MessageBox.Show(this, "找不到这个文档：\r\n" + p + "\r\n\r\n可能已被删除、改名或移动到别的文件夹。", "TrayDock");
                return;
            }
            try {
                string handler = DocSupport.HandlerProcess(p);     // WPS/Word/PDF 进程名
                Diag.Write("doc: handler=" + (string.IsNullOrEmpty(handler) ? "(none)" : handler));
                if (!string.IsNullOrEmpty(handler)) {
                    // Any hidden process whose name equals, contains or is contained in the
                    // handler name (ignoring case), such as "foo" and "foo64", is unhidden and
                    // dropped from _keepHidden, so the newly opened document window is not
                    // swallowed by enforcement.
                    List<string> hp = WindowHider.HiddenProcs();
                    for (int i = 0; i < hp.Count; i++) {
                        string m = hp[i]; if (m == null) continue;
                        if (m.Equals(handler, StringComparison.OrdinalIgnoreCase) || m.IndexOf(handler, StringComparison.OrdinalIgnoreCase) >= 0 || handler.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) { _keepHidden.Remove(m); WindowHider.UnhideProc(m); Diag.Write("doc: unhid handler " + m); }
                    }
                }
                Process.Start(p); Diag.Write("doc: open " + p);
                // 如果打开后其实“又是藏着的窗口”，马上还原
                for (int wait = 0; wait < 25; wait++) {                     // 最多等约 2.5 秒
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                    List<IntPtr> cur = DocSupport.WindowsShowing(p);
                    if (cur.Count == 0) continue;
                    bool vis = false;
                    for (int i = 0; i < cur.Count; i++) if (Native.IsWindowVisible(cur[i])) { vis = true; break; }
                    if (vis) break;                                         // 已经是显示的，不用管
                    string procName = Windows.Describe(cur[0]).ProcName;
                    if (!string.IsNullOrEmpty(procName)) _keepHidden.Remove(procName);   // 这是用户主动操作 → 以后不再强行藏起来
                    WindowHider.RestoreHandles(cur);
                    WindowHider.SaveState();
                    Diag.Write("doc: unhid after open " + it.Name);
                    break;
                }
                HidePanel();
                Toast.ShowMessage("正在打开：" + it.Name);
            } catch (Exception ex) {
                MessageBox.Show(this, "打开失败：" + ex.Message + "\r\n\r\n" + p, "TrayDock");
            }
        }

        /// <summary>
        /// PID items toggle that one process: state 2 unhides, anything else hides, and a zero
        /// result is read as the instance being gone. Name items do the same by process name; on
        /// success _keepHidden records the mode after hiding and drops the entry after showing, so
        /// WatchTick follows the user's choice.
        /// </summary>
        public void ToggleWindowItem(Item it, string mode) {
            // 按进程编号（PID）记录的项目：直接按 PID 切换；否则按进程名切换
            if (it.Pid > 0) {
                int st = WindowHider.StateOfPid(it.Pid);
                if (st == 1 && mode == "taskbar" && Windows.AllOfPid(it.Pid).Exists(w => WindowHider.IsHiddenWindow(w.Hwnd))) st = 2;   // 只隐藏任务栏图标时窗口仍可见
                int n2 = 0;
                int ok2 = (st == 2) ? WindowHider.UnhidePid(it.Pid) : WindowHider.HidePid(it.Pid, mode, out n2);
                WindowHider.SaveState();
                if (ok2 == 0) Toast.ShowMessage("这个实例已经退出了（PID 变了），重新捕获一次", 2400);
                else Toast.ShowMessage((st == 2 ? "已恢复：" : "已隐藏：") + it.Name, 1600);
                if (Visible) RefreshItem(it);
                return;
            }
            bool hidden = WindowHider.StateOf(it.Process) == 2 || (mode == "taskbar" && WindowHider.IsHiddenProc(it.Process));   // 只隐藏任务栏图标时窗口仍可见
            int n = 0;
            int ok = hidden ? WindowHider.UnhideProc(it.Process) : WindowHider.HideProc(it.Process, mode, out n);
            // Zero changed: when hiding with windows found, it is a privilege problem; when hiding
            // with a path and nothing found, the program is started instead; otherwise nothing
            // matched.
            if (ok == 0) {
                if (!hidden && n > 0) Toast.ShowMessage("隐藏失败：权限不足（本程序 " + Native.CurrentIntegrity() + "，目标更高）", 2600);
                else if (!hidden && !string.IsNullOrEmpty(it.Path)) { Toast.ShowMessage("程序没在运行，正在启动：" + it.Name, 2200); Launch(it); }  // 没在运行 → 自动启动
                else Toast.ShowMessage("没找到 " + it.Process + " 的窗口（程序可能已关闭）", 2200);
                return;
            }
            Toast.ShowMessage((hidden ? "已显示：" : "已隐藏：") + it.Name);
            WindowHider.SaveState();
            if (hidden) _keepHidden.Remove(it.Process); else _keepHidden[it.Process] = it.Mode;
            RefreshItem(it);
        }

        // 单个格子的实时状态小点（不重建整个面板 → 不会闪烁）
        void RefreshItem(Item it) {
            if (it == null) return;
            Tile t;
            if (!_tiles.TryGetValue(it.Id, out t)) return;
            if (it.Kind == "site" && string.IsNullOrEmpty(it.Process)) return;        // 没记录浏览器的网址项：没有实时状态
            if (it.Pid > 0) { t.SetState(WindowHider.StateOfPid(it.Pid)); return; }        // 按 PID 记录的项目：直接读那个 PID
            if (it.Kind == "doc") {
                List<IntPtr> h = DocSupport.WindowsShowing(it.Path);
                int dst = 1;
                if (h.Count == 0) dst = 0;
                else { dst = 2; for (int i = 0; i < h.Count; i++) if (Native.IsWindowVisible(h[i])) { dst = 1; break; } }
                t.SetState(dst); return;
            }
            if (it.Kind == "folder") {
                List<string> fp = new List<string>(); fp.Add(it.Path);
                Dictionary<string, int> fs = FolderSupport.FolderStates(fp);
                int fst = 0; fs.TryGetValue(it.Path, out fst);
                t.SetState(fst); return;
            }
            if (string.IsNullOrEmpty(it.Process)) return;
            Dictionary<string, int> states = WindowHider.ProbeProcs(new List<string>{ it.Process });
            int st;
            if (states.TryGetValue(it.Process, out st)) t.SetState(st);
        }
        /// <summary>
        /// Refreshes only items that have a live state: hideable items, folders and documents.
        /// </summary>
        void RefreshCategoryTiles(Category cat) {
            if (cat == null) return;
            for (int i = 0; i < cat.Items.Count; i++) {
                Item it = cat.Items[i];
                if (it.CanHide || it.Kind == "folder" || it.Kind == "doc") RefreshItem(it);
            }
        }
        /// <summary>
        /// Batched refresh of every tile: name-based process items and folders are probed once, PID
        /// items read their own PID, and documents fall back to RefreshItem one by one. The tile
        /// list is a snapshot, so the loop does not enumerate _tiles.
        /// </summary>
        void RefreshAllTiles() {
            // 先把所有进程/文件夹的状态一次性探测好，全部格子共用结果
            List<Tile> tlist = new List<Tile>(_tiles.Values);
            List<string> procList = new List<string>();
            List<string> folderList = new List<string>();
            for (int i = 0; i < tlist.Count; i++) {
                Tile tt = tlist[i];
                if (tt.Item == null) continue;
                if (tt.Item.CanHide && tt.Item.Pid == 0) { procList.Add(tt.Item.Process); continue; }   // PID 项不参与按名字探测
                if (tt.Item.Kind == "folder" && !string.IsNullOrEmpty(tt.Item.Path)) folderList.Add(tt.Item.Path);
            }
            Dictionary<string, int> pstates = WindowHider.ProbeProcs(procList);
            Dictionary<string, int> fstates = FolderSupport.FolderStates(folderList);
            for (int i = 0; i < tlist.Count; i++) {
                Tile t = tlist[i];
                if (t.Item == null) continue;
                if (t.Item.CanHide && t.Item.Pid > 0) { t.SetState(WindowHider.StateOfPid(t.Item.Pid)); continue; }
                if (t.Item.CanHide) { int st; if (pstates.TryGetValue(t.Item.Process, out st)) t.SetState(st); continue; }
                if (t.Item.Kind == "folder") { int st = 0; if (fstates.TryGetValue(t.Item.Path, out st)) t.SetState(st); continue; }
                if (t.Item.Kind == "doc") RefreshItem(t.Item);
            }
        }

        /// <summary>
        /// Builds a new menu on each call and shows it just below the anchor tile. Sites and
        /// documents get their own complete menus and return early; every other kind gets a menu
        /// assembled from sections for folders, processes, launch paths and binding, followed by
        /// the shared rename, move and delete entries.
        /// </summary>
        public void ShowItemMenu(Item it, Control anchor) {
            ContextMenuStrip m = new ContextMenuStrip();
            m.ShowImageMargin = false;
            bool hasProc = !string.IsNullOrEmpty(it.Process);
            // Arguments alone also count as a launch path, so such items still get the launch
            // section.
            bool hasPath = !string.IsNullOrEmpty(it.Path) || !string.IsNullOrEmpty(it.Args);
            if (it.Kind == "site") {
                // 网址：保留“整个浏览器窗口”的藏/显 + 用浏览器打开 + 复制网址
                if (!string.IsNullOrEmpty(it.Process)) {
                    // The label is chosen when the menu is built; the action itself re-reads the
                    // state when clicked through ToggleWindowItem.
                    bool hid = WindowHider.IsHiddenProc(it.Process);
                    m.Items.Add(hid ? "恢复显示（整个浏览器窗口）" : "隐藏（整个浏览器窗口）", null, delegate { ToggleWindowItem(it, it.Mode); });
                    ToolStripMenuItem mode = new ToolStripMenuItem("隐藏方式");
                    ToolStripMenuItem c1 = new ToolStripMenuItem(Mark(it.Mode != "taskbar") + "连窗口一起隐藏");
                    ToolStripMenuItem c2 = new ToolStripMenuItem(Mark(it.Mode == "taskbar") + "只隐藏任务栏图标");
                    // Changing the mode only saves and rebuilds; windows already hidden keep the
                    // way they were hidden until the next toggle.
                    c1.Click += delegate { it.Mode = "hide"; AfterChange(); };
                    c2.Click += delegate { it.Mode = "taskbar"; AfterChange(); };
                    mode.DropDownItems.Add(c1); mode.DropDownItems.Add(c2);
                    m.Items.Add(mode);
                    m.Items.Add(new ToolStripSeparator());
                }
                m.Items.Add("用浏览器打开这个网址", null, delegate { OpenUrl(it); });
                string u = it.Path;
                // The URL is captured when the menu is built; clipboard failures are ignored.
                m.Items.Add("复制网址", null, delegate { try { Clipboard.SetText(u ?? ""); Toast.ShowMessage("网址已复制"); } catch { } });
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add("重命名…", null, delegate { Rename(it); });
                ToolStripMenuItem move = new ToolStripMenuItem("移动到");
                // The move submenu lists only categories that do not already hold this item, and
                // is left out entirely when that list is empty.
                for (int i = 0; i < _cfg.Categories.Count; i++) {
                    Category ct = _cfg.Categories[i];
                    if (ContainsItem(ct, it)) continue;
                    move.DropDownItems.Add(ct.Name, null, delegate { MoveTo(it, ct); });
                }
                if (move.DropDownItems.Count > 0) m.Items.Add(move);
                m.Items.Add("删除", null, delegate { DeleteItem(it); });
                ShowMenu(m, anchor, new Point(0, anchor.Height - S(6)));
                return;
            }
            bool isFolder = it.Kind == "folder";
            if (it.Kind == "doc") {
                // 文档（Word/WPS/PDF 等）：藏/显 + 打开 + 找到文件 + 重命名/移动/删除
                List<IntPtr> wins = DocSupport.WindowsShowing(it.Path);
                bool anyVis = false;
                for (int i = 0; i < wins.Count; i++) if (Native.IsWindowVisible(wins[i])) { anyVis = true; break; }
                if (wins.Count > 0) {
                    m.Items.Add(anyVis ? "隐藏这份文档的窗口（" + wins.Count + " 个）" : "恢复显示", null, delegate { ToggleDocument(it); });
                    // Restores every window of the document, saves state, then restores and
                    // activates each window in turn, so the last one ends up in front.
                    m.Items.Add("切换到该文档（显示窗口）", null, delegate {
                        List<IntPtr> hw = DocSupport.WindowsShowing(it.Path);
                        if (hw.Count == 0) return;
                        WindowHider.RestoreHandles(hw);          // 显示窗口
                        WindowHider.SaveState();
                        for (int i = 0; i < hw.Count; i++) { Native.ShowWindow(hw[i], Native.SW_RESTORE); Native.SetForegroundWindow(hw[i]); }
                    });
                    m.Items.Add(new ToolStripSeparator());
                } else {
                    m.Items.Add(File.Exists(it.Path) ? "打开文档" : "文件不存在（可能已删除或移动）", null, delegate { ToggleDocument(it); });
                    m.Items.Add(new ToolStripSeparator());
                }
                if (File.Exists(it.Path)) { string p = it.Path; m.Items.Add("在文件夹中显示", null, delegate { try { Process.Start("explorer.exe", "/select,\"" + p + "\""); } catch { } }); }
                m.Items.Add("重命名…", null, delegate { Rename(it); });
                ToolStripMenuItem move = new ToolStripMenuItem("移动到");
                for (int i = 0; i < _cfg.Categories.Count; i++) {
                    Category ct = _cfg.Categories[i];
                    if (ContainsItem(ct, it)) continue;
                    move.DropDownItems.Add(ct.Name, null, delegate { MoveTo(it, ct); });
                }
                if (move.DropDownItems.Count > 0) m.Items.Add(move);
                m.Items.Add("删除", null, delegate { DeleteItem(it); });
                ShowMenu(m, anchor, new Point(0, anchor.Height - S(6)));
                return;
            }
            if (isFolder) {
                List<IntPtr> wins = FolderSupport.WindowHandlesOf(it.Path);
                bool anyVis = false;
                for (int i = 0; i < wins.Count; i++) if (Native.IsWindowVisible(wins[i]) && !WindowHider.IsHiddenWindow(wins[i])) { anyVis = true; break; }   // 只藏了任务栏图标的窗口也算藏着
                if (wins.Count > 0) {
                    m.Items.Add(anyVis ? "隐藏这些窗口（" + wins.Count + " 个）" : "恢复显示", null, delegate { ToggleFolder(it); });
                    ToolStripMenuItem modeF = new ToolStripMenuItem("隐藏方式");
                    ToolStripMenuItem cF1 = new ToolStripMenuItem(Mark(it.Mode != "taskbar") + "连窗口一起隐藏");
                    ToolStripMenuItem cF2 = new ToolStripMenuItem(Mark(it.Mode == "taskbar") + "只隐藏任务栏图标");
                    cF1.Click += delegate { it.Mode = "hide"; AfterChange(); Toast.ShowMessage("已设为：连窗口一起隐藏"); };
                    cF2.Click += delegate { it.Mode = "taskbar"; AfterChange(); Toast.ShowMessage("已设为：只隐藏任务栏图标"); };
                    modeF.DropDownItems.Add(cF1); modeF.DropDownItems.Add(cF2);
                    m.Items.Add(modeF);
                    m.Items.Add(new ToolStripSeparator());
                }
                m.Items.Add("打开文件夹", null, delegate { OpenFolder(it); });
                if (Directory.Exists(it.Path)) { string p = it.Path; m.Items.Add("在上级文件夹中显示", null, delegate { try { Process.Start("explorer.exe", "/select,\"" + p + "\""); } catch { } }); }
                else { ToolStripMenuItem missing = new ToolStripMenuItem("文件夹不存在（可能已删除/改名）"); missing.Enabled = false; m.Items.Add(missing); }
                m.Items.Add(new ToolStripSeparator());
            }
            if (hasProc) {
                bool hid = WindowHider.IsHiddenProc(it.Process);
                m.Items.Add(hid ? "恢复显示" : "隐藏", null, delegate { ToggleWindowItem(it, it.Mode); });
                // Order matters: the process leaves _keepHidden and WindowHider's forced
                // management before it is activated, otherwise WatchTick would hide it again. The
                // tile refresh is posted so it runs after the menu closes.
                m.Items.Add("切换到该窗口（显示窗口、任务栏仍隐藏）", null, delegate {   // 想看一下又不想让它出现在任务栏
                    _keepHidden.Remove(it.Process);          // 用户主动点开 → 以后不再强行藏起来
                    WindowHider.ReleaseProc(it.Process);     // 退出强制隐藏管理，否则会被再次藏回去
                    WindowHider.ActivateProc(it.Process);    // 恢复并切到前台（窗口显示，任务栏仍隐藏）
                    BeginInvoke(new System.Action(delegate { RefreshItem(it); }));
                });
                ToolStripMenuItem mode = new ToolStripMenuItem("隐藏方式");
                ToolStripMenuItem c1 = new ToolStripMenuItem(Mark(it.Mode != "taskbar") + "连窗口一起隐藏");
                ToolStripMenuItem c2 = new ToolStripMenuItem(Mark(it.Mode == "taskbar") + "只隐藏任务栏图标");
                // Checked is set as well as the Mark prefix, so the check shows both ways.
                c1.Checked = it.Mode != "taskbar"; c2.Checked = it.Mode == "taskbar";
                c1.Click += delegate { it.Mode = "hide"; AfterChange(); Toast.ShowMessage("已设为：连窗口一起隐藏"); };
                c2.Click += delegate { it.Mode = "taskbar"; AfterChange(); Toast.ShowMessage("已设为：只隐藏任务栏图标"); };
                mode.DropDownItems.Add(c1); mode.DropDownItems.Add(c2);
                m.Items.Add(mode);
                m.Items.Add(new ToolStripSeparator());
            }
            // Folders are excluded because they already have an open-folder entry.
            if (hasPath && !isFolder) {
                m.Items.Add(hasProc ? "启动程序" : "启动", null, delegate { Launch(it); });
                if (!string.IsNullOrEmpty(it.Path)) m.Items.Add("打开所在位置", null, delegate { Reveal(it.Path); });
                m.Items.Add(new ToolStripSeparator());
            }
            // Only items without a process and that are not folders can be bound to a running
            // process.
            if (!hasProc && !isFolder) {
                m.Items.Add("关联运行中的程序…（使其可隐藏）", null, delegate { BindProcess(it); });
                m.Items.Add(new ToolStripSeparator());
            }
            m.Items.Add("重命名…", null, delegate { Rename(it); });
            ToolStripMenuItem move2 = new ToolStripMenuItem("移动到");
            for (int i = 0; i < _cfg.Categories.Count; i++) {
                Category ct = _cfg.Categories[i];
                if (ContainsItem(ct, it)) continue;
                move2.DropDownItems.Add(ct.Name, null, delegate { MoveTo(it, ct); });
            }
            if (move2.DropDownItems.Count > 0) m.Items.Add(move2);
            m.Items.Add("删除", null, delegate { DeleteItem(it); });
            ShowMenu(m, anchor, new Point(0, anchor.Height - S(6)));
        }

        /// <summary>
        /// Shown at the cursor because where is null; the hotkey entries pass 0, 1 and 2 for
        /// capture, hide group and show group.
        /// </summary>
        void ShowCategoryMenu(Category cat) {
            ContextMenuStrip m = new ContextMenuStrip();
            m.ShowImageMargin = false;
            m.Items.Add("添加程序到此…", null, delegate { AddProgram(cat); });
            m.Items.Add("管理运行中的程序（加到此）…", null, delegate { AddRunning(cat); });
            m.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem hk = new ToolStripMenuItem("分组快捷键");
            hk.DropDownItems.Add("捕获窗口：" + cat.CaptureKey + " …", null, delegate { SetCategoryHotkey(cat, 0); });
            hk.DropDownItems.Add("隐藏整组：" + cat.HideKey + " …", null, delegate { SetCategoryHotkey(cat, 1); });
            hk.DropDownItems.Add("恢复整组：" + cat.ShowKey + " …", null, delegate { SetCategoryHotkey(cat, 2); });
            m.Items.Add(hk);
            m.Items.Add(new ToolStripSeparator());
            string foldText = cat.Collapsed ? "展开这个分类" : "折叠这个分类";
            m.Items.Add(foldText, null, delegate { cat.Collapsed = !cat.Collapsed; Store.Save(_cfg); RebuildContent(); });
            m.Items.Add("重命名分类…", null, delegate { RenameCategory(cat); });
            m.Items.Add("删除分类", null, delegate { DeleteCategory(cat); });
            ShowMenu(m, _body, null);
        }

        /// <summary>
        /// A null category means the added item goes to CurrentCategory.
        /// </summary>
        void ShowAddMenu() {
            ContextMenuStrip m = new ContextMenuStrip();
            m.ShowImageMargin = false;
            m.Items.Add("添加程序…", null, delegate { AddProgram(null); });
            m.Items.Add("添加文件夹…", null, delegate { AddFolder(); });
            m.Items.Add("管理运行中的程序…", null, delegate { AddRunning(null); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("新建分类…", null, delegate { NewCategory(); });
            ShowMenu(m, _btnAdd, new Point(0, _btnAdd.Height + S(4)));
        }

        // === 在线更新 ===
        void CheckUpdates(bool interactive) {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string err;
                UpdateSupport.UpdateInfo info = UpdateSupport.FetchAny(_cfg.UpdateUrl, out err);
                bool newer = info != null && UpdateSupport.IsNewer(info.version, ChangelogForm.Current);
                // 手动检查时即使是“这个版本你点过跳过”也再问一次，否则点了会像没反应一样
                if (newer && !interactive && string.Equals(info.version, _cfg.SkippedVersion, StringComparison.OrdinalIgnoreCase)) newer = false;
                Diag.Write("update: check local=1.50 remote=" + (info == null ? "(none)" : info.version) + " newer=" + newer);
                if (!newer) {
                    if (interactive) BeginInvoke(new System.Action(delegate {
                        if (info == null) Toast.ShowMessage("检查更新失败：" + err);
                        else Toast.ShowMessage("已经是最新版本 v1.50");
                    }));
                    return;
                }
                try { BeginInvoke(new System.Action(delegate { AskUpdate(info); })); } catch { }
            });
        }
        /// <summary>
        /// Declining stores the offered version as skipped, which silences automatic checks for
        /// that version only; accepting downloads on a thread pool thread.
        /// </summary>
        void AskUpdate(UpdateSupport.UpdateInfo info) {
            string msg = "发现新版本 v" + info.version + "（当前 v1.50）\r\n\r\n";
            if (!string.IsNullOrEmpty(info.notes)) msg += info.notes + "\r\n\r\n";
            msg += "现在更新吗？更新完会自动重启。";
            DialogResult r = MessageBox.Show(this, msg, "TrayDock 更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r != DialogResult.Yes) { _cfg.SkippedVersion = info.version; Store.Save(_cfg); return; }
            Toast.ShowMessage("正在下载更新…");
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { DoUpdate(info); });
        }
        /// <summary>
        /// Runs off the UI thread; on success hidden-window state is saved before Environment.Exit,
        /// which does not route through OnFormClosing, so RestoreAll there does not run. A failure
        /// is shown on the UI thread.
        /// </summary>
        void DoUpdate(UpdateSupport.UpdateInfo info) {
            string err;
            if (UpdateSupport.DownloadAndApply(info, out err)) {
                WindowHider.SaveState();                 // 避免被隐藏的窗口卡住
                Environment.Exit(0);                     // 退出后由更新程序替换并重新启动
            } else {
                try { BeginInvoke(new System.Action(delegate { MessageBox.Show(this, "更新失败：" + err, "TrayDock"); })); } catch { }
            }
        }

        // 切换界面主题：改配置 → 保存窗口状态 → 新开一个实例接管 → 自己退出
        void SetTheme(string theme) {
            if (_cfg.Panel.Theme == theme) return;
            _cfg.Panel.Theme = theme;
            Store.Save(_cfg);
            Diag.Write("theme: " + theme);
            try {
                WindowHider.SaveState();
                Process.Start(Application.ExecutablePath,
                    "--installed=1 --nowelcome --showpanel --oldpid=" + Process.GetCurrentProcess().Id);
            } catch (Exception ex) { Diag.Write("theme restart failed: " + ex.Message); }
            Environment.Exit(0);
        }

        /// <summary>
        /// Each toggle flips one setting, saves, and confirms with a toast; settings that affect
        /// the live form (TopMost, RestorePos, edge and position) are also applied at once.
        /// Auto-start state is read from AutoStart itself, not from the configuration.
        /// </summary>
        void ShowSettingsMenu() {
            ContextMenuStrip m = new ContextMenuStrip();
            m.ShowImageMargin = false;
            m.Items.Add("会员与邀请…（免费领会员天数）", null, delegate { MemberForm.ShowMember(this); });
            m.Items.Add("首次设置 / 快捷键提示…", null, delegate { ShowWelcome(); });
            m.Items.Add("关于 TrayDock…（版本 / 联系方式）", null, delegate { AboutForm.ShowAbout(this); });
            m.Items.Add("诊断信息…（排查问题用）", null, delegate { ShowDiag(); });
            m.Items.Add("版本更新 / 修复记录…", null, delegate { ChangelogForm.ShowLog(this); });
            m.Items.Add("检查更新…（当前 v1.50）", null, delegate { CheckUpdates(true); });
            ToolStripMenuItem autoCheck = new ToolStripMenuItem(Mark(_cfg.UpdateCheck) + "启动时自动检查更新");
            autoCheck.Checked = _cfg.UpdateCheck;
            autoCheck.Click += delegate { _cfg.UpdateCheck = !_cfg.UpdateCheck; Store.Save(_cfg); Toast.ShowMessage(_cfg.UpdateCheck ? "已开启：启动时自动检查更新" : "已关闭：启动时自动检查更新"); };
            m.Items.Add(autoCheck);
            m.Items.Add("在桌面创建快捷方式", null, delegate {
                if (Shortcut.Create("TrayDock", "TrayDock - 分类面板 + 隐藏任务栏图标")) Toast.ShowMessage("已在桌面创建快捷方式");
                else Toast.ShowMessage("创建失败（可能被安全软件拦截）");
            });
            ToolStripMenuItem themeM = new ToolStripMenuItem("面板主题");
            ToolStripMenuItem tDark = new ToolStripMenuItem("夜晚模式（黑色面板）");
            tDark.Checked = _cfg.Panel.Theme != "light";
            tDark.Click += delegate { SetTheme("dark"); };
            ToolStripMenuItem tLight = new ToolStripMenuItem("明亮模式（白色面板）");
            tLight.Checked = _cfg.Panel.Theme == "light";
            tLight.Click += delegate { SetTheme("light"); };
            themeM.DropDownItems.Add(tDark);
            themeM.DropDownItems.Add(tLight);
            m.Items.Add(themeM);
            m.Items.Add("呼出快捷键：" + _cfg.Hotkey + " …", null, delegate { ChangeHotkey(false); });
            m.Items.Add("隐藏全部快捷键：" + _cfg.HideAllHotkey + " …", null, delegate { ChangeHotkey(true); });
            ToolStripMenuItem autoHide = new ToolStripMenuItem(Mark(_cfg.Panel.AutoHide) + "鼠标移开后自动隐藏");
            autoHide.Checked = _cfg.Panel.AutoHide;
            autoHide.Click += delegate { _cfg.Panel.AutoHide = !_cfg.Panel.AutoHide; Store.Save(_cfg); Toast.ShowMessage(_cfg.Panel.AutoHide ? "已开启：鼠标移开自动隐藏" : "已关闭：鼠标移开自动隐藏"); };
            m.Items.Add(autoHide);
            ToolStripMenuItem startHide = new ToolStripMenuItem(Mark(_cfg.Panel.AutoHideOnStart) + "启动时自动隐藏这些窗口");
            startHide.Checked = _cfg.Panel.AutoHideOnStart;
            startHide.Click += delegate { _cfg.Panel.AutoHideOnStart = !_cfg.Panel.AutoHideOnStart; Store.Save(_cfg); Toast.ShowMessage(_cfg.Panel.AutoHideOnStart ? "已开启：启动时自动隐藏" : "已关闭：启动时自动隐藏"); };
            m.Items.Add(startHide);
            ToolStripMenuItem autoNew = new ToolStripMenuItem(Mark(_cfg.Panel.AutoHideNew) + "新启动的程序也自动隐藏");
            autoNew.Checked = _cfg.Panel.AutoHideNew;
            autoNew.Click += delegate { _cfg.Panel.AutoHideNew = !_cfg.Panel.AutoHideNew; Store.Save(_cfg); Toast.ShowMessage(_cfg.Panel.AutoHideNew ? "已开启：新启动的程序自动隐藏" : "已关闭：新启动的程序自动隐藏"); };
            m.Items.Add(autoNew);
            ToolStripMenuItem openClosed = new ToolStripMenuItem(Mark(_cfg.Options.RestoreOpensClosed) + "恢复整组 / 一键显示时，没启动的项目也一起打开");
            openClosed.Checked = _cfg.Options.RestoreOpensClosed;
            openClosed.Click += delegate { _cfg.Options.RestoreOpensClosed = !_cfg.Options.RestoreOpensClosed; Store.Save(_cfg); Toast.ShowMessage(_cfg.Options.RestoreOpensClosed ? "已开启：恢复整组/一键显示时，没启动的文件夹和文档也会被打开" : "已关闭：只恢复已经藏起来的窗口，不打开没启动的项目"); };
            m.Items.Add(openClosed);
            ToolStripMenuItem restorePos = new ToolStripMenuItem(Mark(_cfg.Options.RestoreWindowPos) + "恢复窗口时回到原来的位置");
            restorePos.Checked = _cfg.Options.RestoreWindowPos;
            restorePos.Click += delegate { _cfg.Options.RestoreWindowPos = !_cfg.Options.RestoreWindowPos; WindowHider.RestorePos = _cfg.Options.RestoreWindowPos; Store.Save(_cfg); Toast.ShowMessage(_cfg.Options.RestoreWindowPos ? "已开启：恢复时窗口回到隐藏前的位置" : "已关闭：恢复时由程序自己决定窗口位置"); };
            m.Items.Add(restorePos);
            ToolStripMenuItem top = new ToolStripMenuItem(Mark(_cfg.Panel.TopMost) + "窗口置顶");
            top.Checked = _cfg.Panel.TopMost;
            top.Click += delegate { _cfg.Panel.TopMost = !_cfg.Panel.TopMost; TopMost = _cfg.Panel.TopMost; Store.Save(_cfg); Toast.ShowMessage(_cfg.Panel.TopMost ? "已开启：窗口置顶" : "已关闭：窗口置顶"); };
            m.Items.Add(top);
            ToolStripMenuItem toEdge = new ToolStripMenuItem("面板回到屏幕右边（贴边）");
            toEdge.Click += delegate { _cfg.Panel.FreePos = false; _cfg.Panel.Edge = "right"; Store.Save(_cfg); PlacePanel(); Toast.ShowMessage("面板已回到屏幕右边"); };
            m.Items.Add(toEdge);
            ToolStripMenuItem rememberPos = new ToolStripMenuItem(Mark(_cfg.Panel.FreePos) + "记住拖到的位置（自由摆放）");
            rememberPos.Checked = _cfg.Panel.FreePos;
            // Turning free placement on stores the current Left and Top as the remembered position
            // before PlacePanel runs.
            rememberPos.Click += delegate { _cfg.Panel.FreePos = !_cfg.Panel.FreePos; if (_cfg.Panel.FreePos) { _cfg.Panel.X = Left; _cfg.Panel.Y = Top; } Store.Save(_cfg); PlacePanel(); Toast.ShowMessage(_cfg.Panel.FreePos ? "已记住当前位置" : "已取消记忆，回到贴边"); };
            m.Items.Add(rememberPos);
            ToolStripMenuItem edgeM = new ToolStripMenuItem("贴靠屏幕边缘");
            ToolStripMenuItem eRight = new ToolStripMenuItem(Mark(_cfg.Panel.Edge == "right") + "右侧"); eRight.Checked = _cfg.Panel.Edge == "right";
            ToolStripMenuItem eLeft = new ToolStripMenuItem(Mark(_cfg.Panel.Edge == "left") + "左侧"); eLeft.Checked = _cfg.Panel.Edge == "left";
            eRight.Click += delegate { _cfg.Panel.Edge = "right"; _cfg.Panel.FreePos = false; Store.Save(_cfg); PlacePanel(); Toast.ShowMessage("已贴靠：右侧"); };
            eLeft.Click += delegate { _cfg.Panel.Edge = "left"; _cfg.Panel.FreePos = false; Store.Save(_cfg); PlacePanel(); Toast.ShowMessage("已贴靠：左侧"); };
            edgeM.DropDownItems.Add(eRight); edgeM.DropDownItems.Add(eLeft);
            m.Items.Add(edgeM);
            bool auto = AutoStart.IsOn();
            ToolStripMenuItem autoStart = new ToolStripMenuItem(Mark(auto) + "开机自动启动");
            autoStart.Checked = auto;
            autoStart.Click += delegate { AutoStart.Set(!AutoStart.IsOn()); Toast.ShowMessage(AutoStart.IsOn() ? "已开启：开机自动启动" : "已关闭：开机自动启动"); };
            m.Items.Add(autoStart);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("使用说明 / 注意事项…", null, delegate { HelpForm.ShowHelp(this); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("打开配置文件夹", null, delegate { try { Process.Start("explorer.exe", Store.Dir); } catch { } });
            // Reload first restores every hidden window, then repeats the constructor's steps:
            // load, palette, restore option, apply config, rebuild, plus hotkey re-registration.
            m.Items.Add("重新载入配置", null, delegate { WindowHider.RestoreAll(); _cfg = Store.Load(); Palette.Apply(_cfg.Panel.Theme == "light"); WindowHider.RestorePos = _cfg.Options.RestoreWindowPos; ApplyConfig(); RebuildContent(); RegisterHotkeys(); UpdateFooter(); });
            m.Items.Add("退出", null, delegate { Close(); });
            ShowMenu(m, _btnSet, new Point(0, _btnSet.Height + S(4)));
        }

        /// <summary>
        /// Raises _suppress for as long as the menu is open, so auto-hide does not fire while the
        /// cursor is over the menu; a null point shows the menu at the cursor instead of at the
        /// anchor.
        /// </summary>
        void ShowMenu(ContextMenuStrip m, Control anchor, Point? where) {
            _suppress++;
            m.Closed += delegate { _suppress--; };
            if (where == null) m.Show(Cursor.Position); else m.Show(anchor, where.Value);
        }

        // === 用户操作 ===
        bool FreeLimited { get { return Member.IsLimited; } }
        /// <summary>
        /// Always allowed while not limited; while limited, allowed only below FreeCats, so with 2
        /// categories a third is refused with a toast.
        /// </summary>
        bool AllowNewCategory() {
            if (!FreeLimited || _cfg.Categories.Count < FreeCats) return true;
            Toast.ShowMessage("试用已结束：最多 " + FreeCats + " 个分类（邀请好友 +7 天）", 3200);
            return false;
        }
        /// <summary>
        /// While limited, a null category or one that already holds FreeItems items is refused.
        /// </summary>
        bool AllowAddItem(Category c) {
            if (!FreeLimited) return true;
            if (c != null && c.Items.Count < FreeItems) return true;
            Toast.ShowMessage("试用已结束：每个分类最多 " + FreeItems + " 个项目（邀请好友 +7 天）", 3200);
            return false;
        }
        /// <summary>
        /// Creates a default category when there is none, which the caller's AfterChange saves. It
        /// returns the last category, or index FreeCats-1 while limited, so new items never go into
        /// a category that is not shown.
        /// </summary>
        Category CurrentCategory() {
            if (_cfg.Categories.Count == 0) { Category c = new Category(); c.Name = "常用"; _cfg.Categories.Add(c); }
            int i = _cfg.Categories.Count - 1;
            if (FreeLimited && i >= FreeCats) i = FreeCats - 1;          // 试用结束时，只会落在最后一个可用分类里
            return _cfg.Categories[i];
        }

        /// <summary>
        /// A chosen .exe becomes a window item whose process name is the file name without
        /// extension (app.exe becomes "app"); every other file type stays a launcher.
        /// </summary>
        void AddProgram(Category target) {
            Category c0 = target ?? CurrentCategory();                    // 先拿到目标分类，再判断该不该放行
            if (!AllowAddItem(c0)) return;
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = "选择程序";
                dlg.Filter = "程序|*.exe;*.lnk;*.bat;*.cmd;*.msc;*.url|所有文件|*.*";
                dlg.CheckFileExists = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Item it = new Item();
                it.Kind = "launch";
                it.Path = dlg.FileName;
                it.Name = Path.GetFileNameWithoutExtension(dlg.FileName);
                if (string.Equals(Path.GetExtension(dlg.FileName), ".exe", StringComparison.OrdinalIgnoreCase)) {
                    it.Process = Path.GetFileNameWithoutExtension(dlg.FileName);   // exe名（不含扩展名）作为进程名
                    it.Kind = "window";
                }
                (target ?? CurrentCategory()).Items.Add(it);
                AfterChange();
            }
        }

        // 给“启动项”（.lnk 等）补绑一个进程，让它可以隐藏 / 显示
        void BindProcess(Item it) {
            List<Item> picked = WindowPickerForm.Ask(this, true);   // 单选
            if (picked == null || picked.Count == 0) return;
            it.Process = picked[0].Process;
            it.Kind = "window";
            if (string.IsNullOrEmpty(it.Mode)) it.Mode = "hide";
            AfterChange();
            Toast.ShowMessage("已关联进程：" + it.Process + "（现在可以隐藏了）", 2600);
        }

        /// <summary>
        /// The item name is the last folder segment; when that comes out empty, the full selected
        /// path is used as the name.
        /// </summary>
        void AddFolder() {
            if (!AllowAddItem(CurrentCategory())) return;
            using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                dlg.Description = "选择一个文件夹";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Item it = new Item();
                it.Kind = "folder";
                it.Path = dlg.SelectedPath;
                it.Name = Path.GetFileName(dlg.SelectedPath.TrimEnd('\\'));
                if (string.IsNullOrEmpty(it.Name)) it.Name = dlg.SelectedPath;
                CurrentCategory().Items.Add(it);
                AfterChange();
            }
        }

        /// <summary>
        /// The limit is checked once, before picking; processes already present as window items in
        /// any category are skipped, and if every pick was skipped the user is told and nothing is
        /// saved.
        /// </summary>
        void AddRunning(Category target) {
            Category c0 = target ?? CurrentCategory();
            if (!AllowAddItem(c0)) return;
            List<Item> picked = WindowPickerForm.Ask(this);
            if (picked == null || picked.Count == 0) return;
            int added = 0;
            for (int i = 0; i < picked.Count; i++) {
                if (HasWindowItem(picked[i].Process)) continue;
                c0.Items.Add(picked[i]);
                added++;
            }
            if (added == 0) { MessageBox.Show(this, "这些程序已经在列表里了。", "TrayDock"); return; }
            AfterChange();
        }

        /// <summary>
        /// An empty or cancelled name from the prompt aborts without creating anything.
        /// </summary>
        void NewCategory() {
            if (!AllowNewCategory()) return;
            string name = PromptForm.Ask(this, "新建分类", "分类名称：", "新分类");
            if (string.IsNullOrEmpty(name)) return;
            Category c = new Category();
            c.Name = name;
            _cfg.Categories.Add(c);
            AfterChange();
        }

        void Rename(Item it) {
            string name = PromptForm.Ask(this, "重命名", "显示名称：", it.Name);
            if (string.IsNullOrEmpty(name)) return;
            it.Name = name;
            AfterChange();
        }

        void RenameCategory(Category cat) {
            string name = PromptForm.Ask(this, "重命名分类", "分类名称：", cat.Name);
            if (string.IsNullOrEmpty(name)) return;
            cat.Name = name;
            AfterChange();
        }

        /// <summary>
        /// Windows are released before the item is removed (by PID or by name, plus folder and
        /// document handles), so deleting an item never leaves its windows hidden. Every entry with
        /// the same Id is removed from every category.
        /// </summary>
        void DeleteItem(Item it) {
            if (MessageBox.Show(this, "删除「" + it.Name + "」？", "TrayDock", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            if (it.CanHide) {
                _keepHidden.Remove(it.Process);
                if (it.Pid > 0) WindowHider.UnhidePid(it.Pid); else WindowHider.UnhideProc(it.Process);
            }
            if (it.Kind == "folder") { List<IntPtr> wh = FolderSupport.WindowHandlesOf(it.Path); if (wh.Count > 0) WindowHider.RestoreHandles(wh); }
            if (it.Kind == "doc") { List<IntPtr> wh = DocSupport.WindowsShowing(it.Path); if (wh.Count > 0) WindowHider.RestoreHandles(wh); }
            for (int ci = 0; ci < _cfg.Categories.Count; ci++) {
                Category cc = _cfg.Categories[ci];
                for (int ii = 0; ii < cc.Items.Count; ii++) {
                    if (cc.Items[ii].Id == it.Id) { cc.Items.RemoveAt(ii); ii--; }
                }
            }
            AfterChange();
        }

        /// <summary>
        /// At least one category must remain; all hideable, folder and document windows of the
        /// category are restored before it is removed.
        /// </summary>
        void DeleteCategory(Category cat) {
            if (_cfg.Categories.Count <= 1) { MessageBox.Show(this, "至少要保留一个分类。", "TrayDock"); return; }
            if (MessageBox.Show(this, "删除分类「" + cat.Name + "」及其中的全部项目？", "TrayDock", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            for (int i = 0; i < cat.Items.Count; i++) if (cat.Items[i].CanHide) { _keepHidden.Remove(cat.Items[i].Process); WindowHider.UnhideProc(cat.Items[i].Process); }
            for (int i = 0; i < cat.Items.Count; i++) { if (cat.Items[i].Kind == "folder") { List<IntPtr> wh = FolderSupport.WindowHandlesOf(cat.Items[i].Path); if (wh.Count > 0) WindowHider.RestoreHandles(wh); } }
            for (int i = 0; i < cat.Items.Count; i++) { if (cat.Items[i].Kind == "doc") { List<IntPtr> wh = DocSupport.WindowsShowing(cat.Items[i].Path); if (wh.Count > 0) WindowHider.RestoreHandles(wh); } }
            _cfg.Categories.Remove(cat);
            AfterChange();
        }

        /// <summary>
        /// Removes every entry with the item's Id in any category, then appends it at the end of
        /// dest.
        /// </summary>
        void MoveTo(Item it, Category dest) {
            for (int ci = 0; ci < _cfg.Categories.Count; ci++) {
                Category cc = _cfg.Categories[ci];
                for (int ii = 0; ii < cc.Items.Count; ii++) {
                    if (cc.Items[ii].Id == it.Id) { cc.Items.RemoveAt(ii); ii--; }
                }
            }
            dest.Items.Add(it);
            AfterChange();
        }

        bool ContainsItem(Category c, Item it) {
            for (int i = 0; i < c.Items.Count; i++) if (c.Items[i].Id == it.Id) return true;
            return false;
        }

        /// <summary>
        /// Matches process names ignoring case, and only on items that can hide.
        /// </summary>
        bool HasWindowItem(string proc) {
            for (int ci = 0; ci < _cfg.Categories.Count; ci++) {
                Category cc = _cfg.Categories[ci];
                for (int ii = 0; ii < cc.Items.Count; ii++) {
                    Item it = cc.Items[ii];
                    if (it.CanHide && string.Equals(it.Process, proc, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A directory opens itself; a file opens its parent folder with the file selected; any
        /// failure is ignored.
        /// </summary>
        void Reveal(string path) {
            try {
                if (string.IsNullOrEmpty(path)) return;
                if (Directory.Exists(path)) { Process.Start("explorer.exe", "\"" + path + "\""); return; }
                if (File.Exists(path)) { Process.Start("explorer.exe", "/select,\"" + path + "\""); return; }
                MessageBox.Show(this, "路径不存在：" + path, "TrayDock");
            } catch { }
        }

        /// <summary>
        /// The standard after-edit sequence: persist, rebuild the tiles, refresh the footer hotkey
        /// text.
        /// </summary>
        void AfterChange() {
            Store.Save(_cfg);
            RebuildContent();
            UpdateFooter();
        }

        // === 快捷键 ===
        class HkAction { public int Id; public string Kind; public Category Cat; }
        /// <summary>
        /// Maps each registered hotkey id to what it does; WndProc looks ids up here.
        /// </summary>
        List<HkAction> _hkActions = new List<HkAction>();
        /// <summary>
        /// Ids start at 0x7B00 again on every RegisterHotkeys, after all previous ones have been
        /// unregistered.
        /// </summary>
        int _nextHkId = 0x7B00;
        /// <summary>
        /// An empty hotkey counts as success and registers nothing; a failed registration is logged
        /// and left out of the table, so that key does nothing.
        /// </summary>
        bool AddHk(HotkeyCfg hk, string kind, Category cat) {
            if (hk == null || hk.IsEmpty) return true;
            HkAction a = new HkAction(); a.Id = _nextHkId++; a.Kind = kind; a.Cat = cat;
            if (!Native.RegisterHotKey(Handle, a.Id, hk.Modifiers, (uint)hk.KeyCode)) { Diag.Write("hotkey FAIL " + kind + " " + hk + (cat == null ? "" : " [" + cat.Name + "]")); Store.Log("hotkey conflict: " + kind + " " + hk + (cat == null ? "" : " [" + cat.Name + "]")); return false; }
            _hkActions.Add(a);
            Diag.Write("hotkey ok " + kind + " " + hk + (cat == null ? "" : " [" + cat.Name + "]"));
            return true;
        }
        /// <summary>
        /// Unregisters every previous id, then registers the toggle key, the hide-all key and three
        /// keys per category in order. Only a failure of the toggle key is reported with a message
        /// box, since without it the panel cannot be called up.
        /// </summary>
        void RegisterHotkeys() {
            if (Handle == IntPtr.Zero) return;
            for (int i = 0; i < _hkActions.Count; i++) Native.UnregisterHotKey(Handle, _hkActions[i].Id);
            _hkActions.Clear(); _nextHkId = 0x7B00;
            bool okOpen = AddHk(_cfg.Hotkey, "toggle", null);
            AddHk(_cfg.HideAllHotkey, "hideall", null);
            for (int ci = 0; ci < _cfg.Categories.Count; ci++) {
                Category c = _cfg.Categories[ci];
                AddHk(c.CaptureKey, "capture", c);
                AddHk(c.HideKey, "hidegroup", c);
                AddHk(c.ShowKey, "showgroup", c);
            }
            UpdateFooter();
            if (!okOpen)
                MessageBox.Show(this, "呼出快捷键 " + _cfg.Hotkey + " 注册失败（可能被其他程序占用）。\r\n请点右上角 ⚙ 换一个。", "TrayDock");
        }

        /// <summary>
        /// A null result from the dialog means it was cancelled and nothing changes.
        /// </summary>
        void ChangeHotkey(bool hideAll) {
            HotkeyCfg current = hideAll ? _cfg.HideAllHotkey : _cfg.Hotkey;
            HotkeyCfg hk = HotkeyForm.Ask(this, current);
            if (hk == null) return;
            if (hideAll) _cfg.HideAllHotkey = hk; else _cfg.Hotkey = hk;
            Store.Save(_cfg);
            RegisterHotkeys();
        }

        /// <summary>
        /// which picks the key: 0 capture, 1 hide group, any other value show group.
        /// </summary>
        void SetCategoryHotkey(Category cat, int which) {
            HotkeyCfg current = which == 0 ? cat.CaptureKey : (which == 1 ? cat.HideKey : cat.ShowKey);
            HotkeyCfg hk = HotkeyForm.Ask(this, current);
            if (hk == null) return;
            if (which == 0) cat.CaptureKey = hk; else if (which == 1) cat.HideKey = hk; else cat.ShowKey = hk;
            Store.Save(_cfg);
            RegisterHotkeys();
            Toast.ShowMessage("「" + cat.Name + "」已设置：" + hk);
        }

        // === 显示/隐藏面板 ===
        public void ShowPanel() {
            _leaveTicks = 0; _graceTicks = 10; _suppress = 0;
            PlacePanel();
            if (!Visible) { Opacity = _firstShow ? 0.97 : 0; Show(); }
            if (_dirty) { _dirty = false; RebuildContent(); }
            _firstShow = false;
            _fadingOut = false;
            if (Opacity < 0.97) _fade.Start();
            _auto.Start();
            RefreshAllTiles();   // 立刻把圆点状态画对
            RefreshMemberBadge();
            BringToFront();
            Activate();
            Native.SetForegroundWindow(Handle);
        }

        /// <summary>
        /// Fading out is asynchronous: FadeTick calls Hide when opacity reaches 0; auto-hide stops
        /// at once.
        /// </summary>
        public void HidePanel() {
            if (!Visible) return;
            _fadingOut = true;
            _fade.Start();
            _auto.Stop();
        }

        void ShowMemberWindow() { MemberForm.ShowMember(this); RefreshMemberBadge(); }

        /// <summary>
        /// Three badge states: no membership id, a VIP with the days left, or an id whose
        /// membership has expired; each has its own colour.
        /// </summary>
        public void RefreshMemberBadge() {
            if (_member == null) return;
            MemberInfo m = Member.Info;
            if (m == null || string.IsNullOrEmpty(m.Mid)) { _member.Text = "未开通会员 · 点此免费领"; _member.ForeColor = Palette.Dim; return; }
            if (Member.IsVip) { _member.Text = "会员ID:" + m.Mid + "　剩" + Member.DaysLeft + "天"; _member.ForeColor = Palette.MemberGood; }
            else { _member.Text = "会员ID:" + m.Mid + "　已到期"; _member.ForeColor = Palette.MemberWarn; }
        }

        /// <summary>
        /// A panel that is fading out counts as hidden, so a hotkey press during fade-out brings it
        /// back.
        /// </summary>
        public void TogglePanel() {
            if (Visible && !_fadingOut) HidePanel();
            else ShowPanel();
        }

        /// <summary>
        /// Free placement clamps the saved point into the primary working area. Otherwise the panel
        /// sits on the left or right edge, either at OffsetY or, when OffsetY is negative, centred
        /// vertically, then clamped: a 600 px panel on a 1040 px working area starting at 0 gets y
        /// = 220.
        /// </summary>
        void PlacePanel() {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            if (_cfg.Panel.FreePos) {
                int ax = _cfg.Panel.X, ay = _cfg.Panel.Y;
                if (ax < wa.Left) ax = wa.Left;
                if (ay < wa.Top) ay = wa.Top;
                if (ax + Width > wa.Right) ax = Math.Max(wa.Left, wa.Right - Width);
                if (ay + Height > wa.Bottom) ay = Math.Max(wa.Top, wa.Bottom - Height);
                Location = new Point(ax, ay); return;
            }
            int x = _cfg.Panel.Edge == "left" ? wa.Left : wa.Right - Width;
            int y;
            if (_cfg.Panel.OffsetY >= 0) y = wa.Top + S(_cfg.Panel.OffsetY);
            else y = wa.Top + (wa.Height - Height) / 2;
            if (y + Height > wa.Bottom) y = wa.Bottom - Height;
            if (y < wa.Top) y = wa.Top;
            Location = new Point(x, y);
        }

        /// <summary>
        /// Counts managed items that are hidden right now: hideable items with state 2 by process
        /// name, folders with state 2, and documents whose windows all exist but are invisible.
        /// </summary>
        int CountHiddenManaged() {
            int n = 0;
            for (int ci = 0; ci < _cfg.Categories.Count; ci++) {
                Category cc = _cfg.Categories[ci];
                for (int ii = 0; ii < cc.Items.Count; ii++) {
                    Item it = cc.Items[ii];
                    if (it.CanHide) { if (WindowHider.StateOf(it.Process) == 2) n++; }
                    else if (it.Kind == "folder" && !string.IsNullOrEmpty(it.Path)) {
                        List<string> fp = new List<string>(); fp.Add(it.Path);
                        Dictionary<string, int> fs = FolderSupport.FolderStates(fp); int st; fs.TryGetValue(it.Path, out st);
                        if (st == 2) n++;
                    } else if (it.Kind == "doc" && !string.IsNullOrEmpty(it.Path)) {
                        List<IntPtr> h = DocSupport.WindowsShowing(it.Path);
                        bool any = false;
                        for (int ki = 0; ki < h.Count; ki++) { if (Native.IsWindowVisible(h[ki])) { any = true; break; } }
                        if (h.Count > 0 && !any) n++;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// If anything is hidden, everything is shown: every hideable item is unhidden, _keepHidden
        /// is cleared, and folders and documents are restored (closed ones opened when the option
        /// is on). Otherwise everything is hidden, without opening anything closed. Both paths save
        /// state and refresh dots.
        /// </summary>
        void ToggleAllWindows() {
            int hidden = CountHiddenManaged();
            if (hidden > 0) {
                for (int ci = 0; ci < _cfg.Categories.Count; ci++) {
                    Category cc = _cfg.Categories[ci];
                    for (int ii = 0; ii < cc.Items.Count; ii++) { Item it = cc.Items[ii]; if (it.CanHide) { if (it.Pid > 0) WindowHider.UnhidePid(it.Pid); else WindowHider.UnhideProc(it.Process); } }
                }
                _keepHidden.Clear();
                for (int ci = 0; ci < _cfg.Categories.Count; ci++) { int fd, fo; FolderGroupAction(_cfg.Categories[ci], false, _cfg.Options.RestoreOpensClosed, out fd, out fo); }
                WindowHider.SaveState();
            } else {
                List<Item> procs = new List<Item>();
                int fc = 0;
                for (int ci = 0; ci < _cfg.Categories.Count; ci++) {
                    Category cc = _cfg.Categories[ci];
                    for (int ii = 0; ii < cc.Items.Count; ii++) { Item it = cc.Items[ii]; if (it.CanHide) procs.Add(it); else if (it.Kind == "folder" && !string.IsNullOrEmpty(it.Path)) fc++; }
                }
                if (procs.Count == 0 && fc == 0) { MessageBox.Show(this, "还没有添加任何「运行中的程序」项目。\r\n点 ＋ → 管理运行中的程序。", "TrayDock"); return; }
                for (int i = 0; i < procs.Count; i++) WindowHider.HideProc(procs[i].Process, procs[i].Mode);
                for (int ci = 0; ci < _cfg.Categories.Count; ci++) { int fd, fo; FolderGroupAction(_cfg.Categories[ci], true, false, out fd, out fo); }
                WindowHider.SaveState();
            }
            RefreshAllTiles();
        }

        // ◎ 准星捕获：把一个已经在跑的程序窗口收进分类
        void BeginCapture(Category cat) {
            if (cat == null) return;
            IntPtr prev = Native.GetForegroundWindow();     // 抓取前正在用的窗口
            if (IsOwnWindow(prev)) prev = IntPtr.Zero;      // 刚按下快捷键时前台可能还是面板本身
            HidePanel(); Hide(); Application.DoEvents();

            IntPtr hit = CaptureOverlay.Ask(null, prev);
            if (hit == IntPtr.Zero) { ShowPanel(); Toast.ShowMessage("已取消捕获"); return; }

            CaptureWindowToCategory(cat, hit);
            ShowPanel();
            RefreshAllTiles();
        }

        // 把一个窗口捕获进指定分类（被收进来的窗口会立刻隐藏；返回是否成功）
        bool CaptureWindowToCategory(Category cat, IntPtr hwnd) {
            if (cat == null || hwnd == IntPtr.Zero) return false;
            if (!AllowAddItem(cat)) return false;               // 试用结束后每类最多 FreeItems 个：满了就拒绝
            if (IsOwnWindow(hwnd)) { Toast.ShowMessage("不能捕获 TrayDock 自己"); return false; }
            WindowInfo win = Windows.Describe(hwnd);
            Diag.Write("capture: hwnd=0x" + hwnd.ToInt64().ToString("X") + " proc=" + win.ProcName + " path=" + win.ExePath);
            if (win.ProcName.Length == 0) { Diag.Write("capture: abort no-proc"); Toast.ShowMessage("无法识别该窗口的进程"); return false; }
            string own = Process.GetCurrentProcess().ProcessName;
            if (string.Equals(win.ProcName, own, StringComparison.OrdinalIgnoreCase)) { Toast.ShowMessage("不能捕获 TrayDock 自己"); return false; }
            if (string.Equals(win.ProcName, "ApplicationFrameHost", StringComparison.OrdinalIgnoreCase)) { Toast.ShowMessage("这是系统外壳窗口，换一个试试"); return false; }
            if (string.Equals(win.ProcName, "StartMenuExperienceHost", StringComparison.OrdinalIgnoreCase) || string.Equals(win.ProcName, "ShellExperienceHost", StringComparison.OrdinalIgnoreCase)) { Toast.ShowMessage("这是开始菜单/系统面板，不是程序窗口"); return false; }
            // For a browser the URL is read from the window, or asked for when it cannot be read,
            // then normalised; a duplicate URL only updates which browser opens it, and the method
            // still returns false.
            if (SiteSupport.IsBrowser(win.ProcName)) {
                string url = SiteSupport.ReadUrl(hwnd);
                Diag.Write("capture: browser url=" + (string.IsNullOrEmpty(url) ? "(none)" : url));
                if (string.IsNullOrEmpty(url)) url = SiteSupport.AskUrl(this, win.Title);
                if (string.IsNullOrEmpty(url)) { Toast.ShowMessage("已取消：没记录网址"); return false; }
                url = SiteSupport.NormalizeUrl(url);
                for (int i = 0; i < cat.Items.Count; i++) {                      // 同一个网址已经记过了
                    Item e = cat.Items[i];
                    if (e.Kind == "site" && string.Equals(e.Path ?? "", url, StringComparison.OrdinalIgnoreCase)) {
                        e.App = win.ExePath ?? "";                              // 顺手把打开方式更新成最新在用的那个浏览器
                        Store.Save(_cfg); Toast.ShowMessage("「" + e.Name + "」已经在「" + cat.Name + "」里了（已更新为 " + SiteSupport.BrowserName(win.ExePath) + "）"); return false;
                    }
                }
                Item it = new Item(); it.Kind = "site"; it.Path = url; it.Name = SiteSupport.NameFrom(win.Title, url);
                it.Mode = "hide"; it.App = win.ExePath ?? ""; it.Process = win.ProcName;
                cat.Items.Add(it); Store.Save(_cfg);
                // The whole browser process is recorded in _keepHidden and hidden, matching how
                // site items toggle the entire browser.
                _keepHidden[it.Process] = it.Mode;
                int n2 = WindowHider.HideProc(it.Process, it.Mode); WindowHider.SaveState();
                Diag.Write("capture: added site " + url + " hidden=" + n2);
                if (Visible) RebuildContent(); else _dirty = true;
                Toast.ShowMessage("已记录并隐藏：" + it.Name); return true;
            }
            // Explorer windows count only when they show a real folder path; duplicates are
            // compared without trailing backslashes and ignoring case.
            if (string.Equals(win.ProcName, "explorer", StringComparison.OrdinalIgnoreCase)) {
                string folder = FolderSupport.ExplorerFolderOf(hwnd);
                Diag.Write("capture: explorer folder=" + (folder == null ? "(null)" : folder));
                if (string.IsNullOrEmpty(folder)) { Toast.ShowMessage("这个资源管理器窗口不是具体文件夹（比如「此电脑」），换一个文件夹窗口试试"); return false; }
                string norm = folder.TrimEnd('\\');
                for (int i = 0; i < cat.Items.Count; i++) {
                    Item e = cat.Items[i];
                    if (e.Kind == "folder" && string.Equals((e.Path ?? "").TrimEnd('\\'), norm, StringComparison.OrdinalIgnoreCase)) {
                        Diag.Write("capture: folder dup " + folder); Toast.ShowMessage("「" + e.Name + "」已经在「" + cat.Name + "」里了"); return false;
                    }
                }
                Item it = new Item(); it.Kind = "folder"; it.Path = folder; it.Name = Path.GetFileName(norm);
                if (string.IsNullOrEmpty(it.Name)) it.Name = folder;
                it.Process = ""; it.Mode = "hide";
                cat.Items.Add(it); Store.Save(_cfg);
                List<IntPtr> handles = FolderSupport.WindowHandlesOf(folder);
                int fh2 = 0;
                if (handles.Count > 0) { int fnd; fh2 = WindowHider.HideHandles(handles, it.Mode, out fnd); }
                Diag.Write("capture: added folder " + folder + " hidden=" + fh2 + " (visible=" + Visible + ")");
                if (Visible) RebuildContent(); else _dirty = true;
                Toast.ShowMessage("已捕获并隐藏：" + it.Name + "（文件夹）");
                return true;
            }
            string docPath = DocSupport.PathOf(hwnd, win.ProcName);
            Diag.Write("capture: doc path=" + (string.IsNullOrEmpty(docPath) ? "(none)" : docPath) + " proc=" + win.ProcName);
            if (!string.IsNullOrEmpty(docPath)) {
                string norm = docPath.TrimEnd('\\');
                for (int i = 0; i < cat.Items.Count; i++) {
                    Item e = cat.Items[i];
                    if (e.Kind == "doc" && string.Equals(e.Path ?? "", norm, StringComparison.OrdinalIgnoreCase)) {
                        Toast.ShowMessage("「" + e.Name + "」已经在「" + cat.Name + "」里了"); return false;
                    }
                }
                Item it = new Item(); it.Kind = "doc"; it.Path = norm; it.Name = Path.GetFileName(norm);
                if (string.IsNullOrEmpty(it.Name)) it.Name = norm;
                it.Mode = "hide";
                cat.Items.Add(it); Store.Save(_cfg);
                // 捕获后立刻隐藏显示这份文档的窗口（按路径匹配）
                List<IntPtr> wins = DocSupport.WindowsShowing(norm);
                int n = 0;
                if (wins.Count > 0) { int fnd; n = WindowHider.HideHandles(wins, it.Mode, out fnd); }
                Diag.Write("capture: added doc " + norm + " hidden=" + n);
                if (Visible) RebuildContent(); else _dirty = true;
                Toast.ShowMessage("已捕获并隐藏：" + it.Name); return true;
            }
            // 同一进程在这个分类里已有项目 → 记下这个窗口的 PID，之后按 PID 单独管理
            int newPid = 0;
            uint callerPid; Native.GetWindowThreadProcessId(hwnd, out callerPid);
            for (int i = 0; i < cat.Items.Count; i++) {
                Item e = cat.Items[i];
                if (!e.CanHide || !string.Equals(e.Process, win.ProcName, StringComparison.OrdinalIgnoreCase)) continue;
                if (e.Pid == (int)callerPid) { Diag.Write("capture: abort dup " + win.ProcName + " pid=" + callerPid); Toast.ShowMessage("「" + e.Name + "」已经在「" + cat.Name + "」里了"); return false; }
                newPid++;   // 同进程已有的项目数
            }
            Item it2 = new Item();
            it2.Kind = "window";
            it2.Process = win.ProcName;
            it2.Path = win.ExePath;
            it2.Name = Path.GetFileNameWithoutExtension(win.ProcName);
            if (newPid > 0) it2.Name += " #" + (newPid + 1);
            if (string.IsNullOrEmpty(it2.Name)) it2.Name = win.ProcName;
            it2.Mode = "hide";
            if (newPid > 0) it2.Pid = (int)callerPid;            // 记住 PID，单独隐藏/恢复
            cat.Items.Add(it2);
            Store.Save(_cfg);
            // Only name-based items go into _keepHidden; PID items are hidden once and are not
            // re-enforced by WatchTick.
            if (it2.Pid == 0) _keepHidden[it2.Process] = it2.Mode;     // 按进程名记录，之后反复确认它保持隐藏
            int hidden;
            if (it2.Pid > 0) { int nf0; hidden = WindowHider.HidePid(it2.Pid, it2.Mode, out nf0); }
            else hidden = WindowHider.HideProc(it2.Process, it2.Mode);
            WindowHider.SaveState();
            Diag.Write("capture: added " + it2.Name + " -> " + cat.Name + " hidden=" + hidden + " (visible=" + Visible + ")");
            // A visible panel rebuilds now; a hidden one marks _dirty so ShowPanel rebuilds later.
            if (Visible) RebuildContent(); else _dirty = true;
            Toast.ShowMessage("已捕获并隐藏：「" + it2.Name + "」");
            return true;
        }

        // 安全兜底：绝不能把面板自己或什么都没有的窗口收进分类
        bool IsOwnWindow(IntPtr h) {
            if (h == IntPtr.Zero) return true;
            if (h == Handle) return true;
            uint pid;
            Native.GetWindowThreadProcessId(h, out pid);
            if (pid == 0) return true;
            return (int)pid == Process.GetCurrentProcess().Id;
        }

        // 针对一个分类里所有「文件夹」「文档」项目：隐藏 / 恢复它们对应的窗口
        int FolderGroupAction(Category cat, bool hide, bool openIfClosed, out int found, out int opened) {
            found = 0; opened = 0;
            if (cat == null) return 0;
            int ok = 0;
            for (int i = 0; i < cat.Items.Count; i++) {
                Item it = cat.Items[i];
                if (string.IsNullOrEmpty(it.Path)) continue;
                List<IntPtr> wins;
                if (it.Kind == "folder") wins = FolderSupport.WindowHandlesOf(it.Path);
                else if (it.Kind == "doc") wins = DocSupport.WindowsShowing(it.Path);
                else continue;
                if (wins.Count == 0) {
                    // 恢复时：这个文件夹/文档的窗口关着 → 顺手帮它打开
                    if (!hide && openIfClosed) { try { if (it.Kind == "folder" && Directory.Exists(it.Path)) { Process.Start("explorer.exe", "\"" + it.Path + "\""); opened++; } else if (it.Kind == "doc" && File.Exists(it.Path)) { Process.Start(it.Path); opened++; } } catch { } }
                    continue;
                }
                if (hide) { int f2; ok += WindowHider.HideHandles(wins, it.Mode, out f2); found += f2; } else ok += WindowHider.RestoreHandles(wins);
            }
            return ok;
        }

        /// <summary>
        /// Hiding skips processes already hidden and calls HideMany once per mode, then hides
        /// folders and documents. Showing unhides every hideable item by name and restores folders
        /// and documents. Afterwards state is saved and every hideable item in the category is
        /// added to or removed from _keepHidden, so WatchTick follows the group action.
        /// </summary>
        void GroupAction(Category cat, bool hide) {
            if (cat == null) return;
            int ok = 0, fd = 0, fo = 0;
            if (hide) {
                List<string> normal = new List<string>(), taskbarOnly = new List<string>();
                for (int i = 0; i < cat.Items.Count; i++) {
                    Item it = cat.Items[i];
                    if (!it.CanHide || WindowHider.IsHiddenProc(it.Process)) continue;
                    if (it.Mode == "taskbar") taskbarOnly.Add(it.Process); else normal.Add(it.Process);
                }
                int f1 = 0, f2 = 0;
                if (normal.Count > 0) ok += WindowHider.HideMany(normal, "hide", out f1);
                if (taskbarOnly.Count > 0) ok += WindowHider.HideMany(taskbarOnly, "taskbar", out f2);
                fd = f1 + f2;
                int ffd, ffo; ok += FolderGroupAction(cat, true, false, out ffd, out ffo); fd += ffd;   // 文件夹/文档：隐藏（不启动没在运行的）
            } else {
                for (int i = 0; i < cat.Items.Count; i++) {
                    Item it = cat.Items[i];
                    if (!it.CanHide) continue;
                    ok += WindowHider.UnhideProc(it.Process);
                }
                int ffd, ffo; ok += FolderGroupAction(cat, false, _cfg.Options.RestoreOpensClosed, out ffd, out ffo); fo = ffo;
            }
            // 先刷新界面上的状态点
            if (Visible) RefreshCategoryTiles(cat);
            WindowHider.SaveState();

            // 更新强制隐藏记录，避免定时检查覆盖用户意图
            for (int i = 0; i < cat.Items.Count; i++) {
                Item it = cat.Items[i];
                if (!it.CanHide) continue;
                if (hide) _keepHidden[it.Process] = it.Mode; else _keepHidden.Remove(it.Process);
            }
            if (hide) {
                if (ok > 0) Toast.ShowMessage("「" + cat.Name + "」已隐藏 " + ok + " 个窗口");
                else if (fd > 0) Toast.ShowMessage("权限不足：请以管理员身份运行 TrayDock");
                else Toast.ShowMessage("没有可隐藏的窗口（程序没开，或本来就没按钮）");
            } else {
                if (ok > 0 || fo > 0) Toast.ShowMessage("「" + cat.Name + "」已恢复 " + ok + " 个窗口" + (fo > 0 ? "，打开了 " + fo + " 个" : ""));
                else Toast.ShowMessage("「" + cat.Name + "」没有需要恢复的窗口");
            }
        }

        // 把所有“窗口项”都藏起来 → 任务栏一下子清爽
        int HideAllWindowItems() {
            // 先把窗口项按隐藏方式分好；按 PID 记录的单独处理
            List<string> procList = new List<string>(), taskbarList = new List<string>();
            // Mode per process for items actually sent to be hidden; after hiding, only those that
            // really ended up hidden are copied into _keepHidden.
            Dictionary<string, string> chosenMode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<Item> pidItems = new List<Item>();   // 按记住的 PID 隐藏

            for (int ci = 0; ci < _cfg.Categories.Count; ci++) {
                Category cc = _cfg.Categories[ci];
                for (int ii = 0; ii < cc.Items.Count; ii++) {
                    Item it = cc.Items[ii];
                    if (it.CanHide) {
                        if (it.Pid > 0) { pidItems.Add(it); continue; }
                        // A process that is already hidden is only recorded in _keepHidden, never
                        // hidden a second time.
                        if (WindowHider.IsHiddenProc(it.Process)) { _keepHidden[it.Process] = it.Mode; continue; }      // 已经藏着 → 只记录下来
                        chosenMode[it.Process] = it.Mode;
                        if (it.Mode == "taskbar") taskbarList.Add(it.Process);
                        else procList.Add(it.Process);
                    }
                }
            }
            // 进程项统一隐藏；真正藏住的才记录下来
            int n = 0;
            int found;
            if (procList.Count > 0) n += WindowHider.HideMany(procList, "hide", out found);
            if (taskbarList.Count > 0) n += WindowHider.HideMany(taskbarList, "taskbar", out found);
            // PID items are hidden one PID at a time and never go into _keepHidden.
            for (int p = 0; p < pidItems.Count; p++) { int nf=0; n += WindowHider.HidePid(pidItems[p].Pid, pidItems[p].Mode, out nf); }
            foreach (KeyValuePair<string, string> kv in chosenMode) { if (WindowHider.IsHiddenProc(kv.Key)) _keepHidden[kv.Key] = kv.Value; }
            // 文件夹项和文档项（Word/WPS/PDF 等）——不启动没在运行的
            for (int ci = 0; ci < _cfg.Categories.Count; ci++) {
                int fd, fo; n += FolderGroupAction(_cfg.Categories[ci], true, false, out fd, out fo);
            }
            // Returns the total count hidden across processes, PIDs, folders and documents;
            // callers use it to decide whether to refresh dots.
            WindowHider.SaveState();
            return n;
        }

        /// <summary>
        /// Steps opacity by 0.16 every 15 ms toward the target and snaps once within one step:
        /// fading in from 0 goes 0.16, 0.32 … 0.96, then snaps to 0.97 on the seventh tick, about
        /// 105 ms. Fade-out ends by hiding the form and keeping opacity at 0.
        /// </summary>
        void FadeTick(object sender, EventArgs e) {
            double target = _fadingOut ? 0 : 0.97;
            double step = 0.16;
            double cur = Opacity;
            if (Math.Abs(target - cur) <= step) { Opacity = target; _fade.Stop(); if (_fadingOut) { Hide(); Opacity = 0; } }
            else Opacity = cur + (target > cur ? step : -step);
        }

        /// <summary>
        /// With a HideDelay of 600 ms, five ticks of 120 ms outside the panel hide it; while a menu
        /// is open, while the cursor is inside, or during the grace period the counter stays at 0.
        /// </summary>
        void AutoTick(object sender, EventArgs e) {
            if (!_cfg.Panel.AutoHide || !Visible || _fadingOut) return;
            if (_suppress > 0) { _leaveTicks = 0; return; }               // 有右键菜单开着 → 别因为鼠标移开菜单就把面板藏了
            if (Bounds.Contains(Cursor.Position)) { _leaveTicks = 0; return; }
            if (_graceTicks > 0) { _graceTicks--; _leaveTicks = 0; return; }  // 刚定位时先给一点宽限
            _leaveTicks++;
            if (_leaveTicks * _auto.Interval >= _cfg.Panel.HideDelay) HidePanel();
        }

        // === 全局热键 + 消息 ===
        protected override void WndProc(ref System.Windows.Forms.Message m) {
            if (m.Msg == Native.WM_HOTKEY) {
                try {
                    int id = m.WParam.ToInt32();
                    for (int i = 0; i < _hkActions.Count; i++) {
                        if (_hkActions[i].Id == id) {
                            HkAction a = _hkActions[i];
                            if (a.Kind == "toggle") TogglePanel();
                            else if (a.Kind == "hideall") ToggleAllWindows();
                            else if (a.Kind == "capture") BeginCapture(a.Cat);
                            else if (a.Kind == "hidegroup") GroupAction(a.Cat, true);
                            else if (a.Kind == "showgroup") GroupAction(a.Cat, false);
                            break;
                        }
                    }
                } catch (Exception ex) { Diag.Write("hotkey action EXC " + ex); }
                return;
            } else if (m.Msg == Native.WM_EXITSIZEMOVE) {
                try {
                    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                    int nx = Math.Max(wa.Left, Math.Min(Left, wa.Right - Width));
                    int ny = Math.Max(wa.Top, Math.Min(Top, wa.Bottom - Height));
                    if (nx != Left || ny != Top) Location = new Point(nx, ny);   // 不让拖出屏幕外面（右边的按钮够不到）
                    // Any finished move or size loop, including the header drag, switches the
                    // panel to free placement at its clamped position.
                    _cfg.Panel.FreePos = true;     // 用户亲手拖过 → 记住这个位置
                    _cfg.Panel.X = Left; _cfg.Panel.Y = Top;
                    Store.Save(_cfg);
                    Diag.Write("panel pos saved: " + Left + "," + Top);
                } catch (Exception ex) { Diag.Write("panel pos save fail " + ex.Message); }
            } else if (m.Msg == 0x8001) {   // 请求显示面板
                ShowPanel();
                return;
            } else if (m.Msg == 0x020A) {   // WM_MOUSEWHEEL：滚轮滚动分类列表
                // The wheel delta sits in the high word of WParam; the cast to short keeps its
                // sign, and a positive delta (wheel up) scrolls toward the top.
                int delta = (short)(m.WParam.ToInt64() >> 16);
                Point pt = _body.PointToClient(Cursor.Position);
                if (_body.ClientRectangle.Contains(pt)) { ScrollBody(delta > 0 ? -S(60) : S(60)); return; }
            }
            base.WndProc(ref m);
        }

        // 给 _body 加/减滚动量（对应滚轮向上/向下），不越界
        void ScrollBody(int amount) {
            int cur = -_body.AutoScrollPosition.Y;
            int maxv = Math.Max(0, _body.AutoScrollMinSize.Height - _body.ClientSize.Height);
            int v = cur + amount; if (v < 0) v = 0; if (v > maxv) v = maxv;
            _body.AutoScrollPosition = new Point(0, v);
        }

        /// <summary>
        /// Escape hides the visible panel and counts as handled; other keys go to the default
        /// processing.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (keyData == Keys.Escape && Visible) { HidePanel(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Every hidden window is restored before exit so none stays hidden after the panel closes,
        /// then the configuration is saved.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            WindowHider.RestoreAll();
            Store.Save(_cfg);
            base.OnFormClosing(e);
        }
    }
}
