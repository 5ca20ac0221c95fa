// 首次运行欢迎页：呼出快捷键、安装目录、桌面快捷方式、下次不再显示
using System.Drawing;
using System.Windows.Forms;

namespace TrayDock {
    public class WelcomeForm : Form {
        public HotkeyCfg ResultHotkey { get; private set; }
        public bool MakeShortcut { get { return _shortcut.Checked; } }
        public bool DontShowAgain { get { return _dontShow.Checked; } }
        public string ChosenDir { get { return _dir == null ? null : _dir.Text.Trim(); } }

        readonly CheckBox _shortcut, _dontShow;
        readonly TextBox _dir;

        public WelcomeForm(HotkeyCfg current, string dir) : this(current, true, dir) { }

        public WelcomeForm(HotkeyCfg current, bool askDir, string dir) {
            ResultHotkey = current.Clone();
            Text = "欢迎使用 TrayDock";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(480, askDir ? 284 : 240);
            Font = new Font("Microsoft YaHei UI", 9.5f);
            BackColor = Color.FromArgb(245, 246, 250);

            var intro = new Label { Text = "TrayDock 把窗口按分类收进一个浮动面板，点一下隐藏（连任务栏按钮），再点一下恢复。\r\n用下面的快捷键随时呼出 / 收起面板。", AutoSize = false };
            intro.SetBounds(20, 16, 440, 48);
            Controls.Add(intro);

            var hkLabel = new Label { Text = "呼出快捷键：" };
            hkLabel.SetBounds(20, 78, 96, 24);
            Controls.Add(hkLabel);
            var hk = new Label { Text = ResultHotkey.ToString(), Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(40, 110, 210) };
            hk.SetBounds(116, 74, 230, 28);
            Controls.Add(hk);
            var change = new Button { Text = "修改…" };
            change.SetBounds(360, 74, 100, 30);
            change.Click += delegate { var r = HotkeyForm.Ask(this, ResultHotkey); if (r != null) { ResultHotkey = r; hk.Text = r.ToString(); } };
            Controls.Add(change);

            int y = 118;
            if (askDir) {
                var dl = new Label { Text = "安装目录：" };
                dl.SetBounds(20, y + 4, 96, 24);
                Controls.Add(dl);
                _dir = new TextBox { Text = dir ?? "" };
                _dir.SetBounds(116, y, 236, 26);
                Controls.Add(_dir);
                var browse = new Button { Text = "浏览…" };
                browse.SetBounds(360, y - 2, 100, 30);
                browse.Click += delegate {
                    using (var fb = new FolderBrowserDialog { Description = "选择安装目录", SelectedPath = _dir.Text }) if (fb.ShowDialog(this) == DialogResult.OK) _dir.Text = fb.SelectedPath;
                };
                Controls.Add(browse);
                y += 44;
            }
            _shortcut = new CheckBox { Text = "在桌面创建快捷方式", Checked = true };
            _shortcut.SetBounds(20, y, 300, 26);
            Controls.Add(_shortcut);
            _dontShow = new CheckBox { Text = "下次不再显示" };
            _dontShow.SetBounds(20, y + 30, 300, 26);
            Controls.Add(_dontShow);

            var quit = new Button { Text = "退出", DialogResult = DialogResult.Abort };
            quit.SetBounds(260, ClientSize.Height - 48, 96, 32);
            Controls.Add(quit);
            var ok = new Button { Text = "开始使用", DialogResult = DialogResult.OK, BackColor = Color.FromArgb(47, 107, 255), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            ok.FlatAppearance.BorderSize = 0;
            ok.SetBounds(364, ClientSize.Height - 48, 96, 32);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
