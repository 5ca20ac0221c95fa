/*
 * Modal dialogs and one registry helper for the tray app. Each form is used only through its
 * static Ask method, which builds the controls, shows the form modally over the owner and turns
 * the outcome into a return value: the result on OK, and null on cancel or close. PromptForm
 * returns trimmed text, HotkeyForm returns a key combination captured from keystrokes, and
 * WindowPickerForm returns Item records built from the visible top-level windows, with one row per
 * process name. AutoStart reads and writes the per-user Run registry value that launches the
 * executable at logon.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.IO;

namespace TrayDock {

public class PromptForm : Form {
    TextBox _tb;
    /// <summary>
    /// Returns null only on cancel or close, so a caller can tell a cancel apart from an empty
    /// answer, which comes back as "". Surrounding spaces are trimmed.
    /// </summary>
    public static string Ask(IWin32Window owner, string title, string label, string value) {
        using (var f = new PromptForm()) { f.Build(title, label, value); return f.ShowDialog(owner) == DialogResult.OK ? f._tb.Text.Trim() : null; }
    }
    void Build(string title, string label, string value) {
        Text = title; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(360, 140); Font = new Font("Microsoft YaHei UI", 9F); BackColor = Color.FromArgb(245, 246, 250);
        var lbl = new Label { Text = label, AutoSize = false, Bounds = new Rectangle(16, 16, 320, 20) };
        Controls.Add(lbl);
        _tb = new TextBox { Text = value ?? "" , Bounds = new Rectangle(16, 42, 328, 26) };
        // Selecting the prefilled text means typing replaces it instead of appending to it.
        _tb.SelectAll(); Controls.Add(_tb);
        var ok = new Button { Text = "确定", Bounds = new Rectangle(180, 92, 76, 28), DialogResult = DialogResult.OK };
        Controls.Add(ok);
        var no = new Button { Text = "取消", Bounds = new Rectangle(264, 92, 76, 28), DialogResult = DialogResult.Cancel };
        Controls.Add(no);
        AcceptButton = ok; CancelButton = no;
    }
}

public class HotkeyForm : Form {
    HotkeyCfg _result;
    TextBox _preview;
    Button _ok;
    /// <summary>
    /// current must not be null, because Build calls its ToString and Clone.
    /// </summary>
    public static HotkeyCfg Ask(IWin32Window owner, HotkeyCfg current) {
        using (var f = new HotkeyForm()) { f.Build(current); return f.ShowDialog(owner) == DialogResult.OK ? f._result : null; }
    }
    void Build(HotkeyCfg current) {
        Text = "设置快捷键"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(420, 180); Font = new Font("Microsoft YaHei UI", 9F); KeyPreview = true; BackColor = Color.FromArgb(245, 246, 250);

        Controls.Add(new Label {
            Text = "点下面的框，然后按下新的组合键（必须包含 Ctrl / Alt / Shift / Win 之一）",
            AutoSize = false, Bounds = new Rectangle(16, 14, 388, 36), ForeColor = Color.FromArgb(90, 95, 110)
        });
        _preview = new TextBox {
            Text = current.ToString(), TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White, ReadOnly = true, Multiline = true,
            Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold),
            Bounds = new Rectangle(16, 56, 388, 52)
        };
        Controls.Add(_preview);

        // Starts from a copy, so pressing OK without entering a new combination returns an equal
        // but separate object and never the caller's instance.
        _result = current.Clone();

        _ok = new Button { Text = "确定", Bounds = new Rectangle(240, 128, 76, 30), DialogResult = DialogResult.OK };
        Controls.Add(_ok);
        var no = new Button { Text = "取消", Bounds = new Rectangle(324, 128, 76, 30), DialogResult = DialogResult.Cancel };
        Controls.Add(no);
        AcceptButton = _ok; CancelButton = no;

        // 在预览框里捕获按键
        _preview.KeyDown += (s, e) => {
            Keys k = e.KeyCode;
            // Keys.Menu is the Alt key. A lone modifier press is swallowed and the dialog keeps
            // waiting, so holding Ctrl alone never becomes the hotkey.
            if (k == Keys.ControlKey || k == Keys.ShiftKey || k == Keys.Menu || k == Keys.LWin || k == Keys.RWin || k == Keys.None) {
                e.SuppressKeyPress = true; return;   // 只按了修饰键，继续等主键
            }
            bool c = (Control.ModifierKeys & Keys.Control) != 0;
            bool a = (Control.ModifierKeys & Keys.Alt) != 0;
            bool sh = (Control.ModifierKeys & Keys.Shift) != 0;
            bool w = Native.IsKeyDown((int)Keys.LWin) || Native.IsKeyDown((int)Keys.RWin);   // ModifierKeys 不含 Win 键
            // The key is suppressed before the modifier check, so a bare key such as "K" changes
            // nothing and leaves the previous _result and preview in place.
            e.SuppressKeyPress = true; e.Handled = true;
            if (!c && !a && !sh && !w) return;   // 必须带修饰键
            // Example: Ctrl+Shift+K gives HotkeyCfg(true, false, true, false, "K"), and the key
            // name comes from the Keys enum text.
            _result = new HotkeyCfg(c, a, sh, w, k.ToString());
            _preview.Text = _result.ToString();
        };
    }
    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        // Focus is given here and not in Build, because the form must be visible before the
        // preview box can take keystrokes.
        _preview.Focus();
        _preview.SelectAll();
    }
}

public class WindowPickerForm : Form {
    ListView _lv;
    Label _count;
    bool _singleOnly;   // 单选模式：只能选 1 个
    /// <summary>
    /// Stays empty until Accept runs. Ask returns it only when the dialog result is OK.
    /// </summary>
    public List<Item> Selected = new List<Item>();

    public static List<Item> Ask(IWin32Window owner) { return Ask(owner, false); }
    public static List<Item> Ask(IWin32Window owner, bool singleOnly) {
        using (var f = new WindowPickerForm()) { f._singleOnly = singleOnly; f.Build(); return f.ShowDialog(owner) == DialogResult.OK ? f.Selected : null; }
    }
    void Build() {
        Text = _singleOnly ? "选择要关联的程序（单选）" : "选择要管理的程序（可多选）"; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(640, 440); MinimumSize = new Size(520, 340); Font = new Font("Microsoft YaHei UI", 9F);
        BackColor = Color.FromArgb(245, 246, 250); ShowInTaskbar = false;

        _lv = new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true, MultiSelect = true, HideSelection = false, Dock = DockStyle.Fill };
        _lv.Columns.Add("程序", 170);
        _lv.Columns.Add("窗口标题", 430);
        _lv.SmallImageList = new ImageList { ImageSize = new Size(18, 18) };
        // 双击某行即切换该行的勾选
        _lv.DoubleClick += (s, e) => { if (_lv.SelectedItems.Count > 0) _lv.SelectedItems[0].Checked = !_lv.SelectedItems[0].Checked; };
        // 关联程序只能选 1 个：勾一个时自动取消其他已勾选的
        _lv.ItemCheck += (s, e) => {
            // Setting Checked on another row raises ItemCheck again with NewValue Unchecked. That
            // nested call skips this branch, so the loop does not recurse further.
            if (_singleOnly && e.NewValue == CheckState.Checked) {
                for (int i = 0; i < _lv.Items.Count; i++)
                    if (i != e.Index && _lv.Items[i].Checked) _lv.Items[i].Checked = false;
            }
            // CheckedItems still holds the old state while ItemCheck runs, so the count is
            // refreshed on a later message, after the change has been applied.
            BeginInvoke((Action)(() => UpdateCount()));
        };
        Controls.Add(_lv);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 62 };
        Controls.Add(bottom);
        var tip = new Label { Text = _singleOnly ? "勾选一个程序 → 点「确定」" : "勾选一个或多个程序 → 点「添加」", AutoSize = false, Bounds = new Rectangle(14, 16, 300, 20), ForeColor = Palette.DotOff };
        bottom.Controls.Add(tip);
        _count = new Label { AutoSize = false, Bounds = new Rectangle(14, 30, 300, 18), ForeColor = Color.FromArgb(40, 110, 210) };
        bottom.Controls.Add(_count);

        if (!_singleOnly) {
            var all = new Button { Text = "全选", Bounds = new Rectangle(326, 12, 76, 28) };
            all.Click += (s, e) => {
                bool anyUnchecked = false;
                // Toggles all rows: if any row is unchecked, every row is checked, and if all rows
                // are already checked, every row is cleared.
                for (int i = 0; i < _lv.Items.Count; i++) if (!_lv.Items[i].Checked) anyUnchecked = true;
                for (int i = 0; i < _lv.Items.Count; i++) _lv.Items[i].Checked = anyUnchecked;
                // Setting Checked also fires ItemCheck, which posts its own refresh. This direct
                // call updates the count at once.
                UpdateCount();
            };
            bottom.Controls.Add(all);
        }

        // This button has no DialogResult, so Enter or a click always goes through Accept, which
        // decides whether the dialog may close.
        var ok = new Button { Text = _singleOnly ? "确定" : "添加", Bounds = new Rectangle(410, 12, 88, 28) };
        ok.Click += (s, e) => Accept();
        bottom.Controls.Add(ok);

        var no = new Button { Text = "取消", Bounds = new Rectangle(506, 12, 88, 28), DialogResult = DialogResult.Cancel };
        bottom.Controls.Add(no);

        AcceptButton = ok; CancelButton = no;
        _lv.BringToFront();
        Reload();
    }
    void Reload() {
        _lv.BeginUpdate(); _lv.Items.Clear();
        var seen = new Dictionary<string, ListViewItem>();
        // Rows are keyed by process name. Windows with an empty process name are skipped, and
        // later windows of the same process only add their title to the first row.
        foreach (var w in Windows.TopLevelVisible()) {
            if (string.IsNullOrEmpty(w.ProcName)) continue;
            ListViewItem row;
            if (seen.TryGetValue(w.ProcName, out row)) {
                // 同一进程多个窗口：把标题并到已有行里（避免列表翻倍）
                if (row.SubItems[1].Text.Length < 60)
                    row.SubItems[1].Text = row.SubItems[1].Text + " / " + w.Title;
                continue;
            }
            row = new ListViewItem(w.ProcName);
            row.SubItems.Add(w.Title);
            row.Tag = w;
            try {
                var img = Icons.FromPath(w.ExePath);
                // The image index is the position of the icon just added. When loading fails or
                // returns null, the row simply shows no icon.
                if (img != null) { _lv.SmallImageList.Images.Add(img); row.ImageIndex = _lv.SmallImageList.Images.Count - 1; }
            } catch { }
            _lv.Items.Add(row);
            seen[w.ProcName] = row;
        }
        _lv.EndUpdate();
        // Preselecting the first row gives Accept's fallback to the selected rows something to use
        // when nothing is checked.
        if (_lv.Items.Count > 0) _lv.Items[0].Selected = true;
    }
    void Accept() {
        var res = new List<Item>();
        var checks = _lv.CheckedItems;
        // Checked rows take priority. Highlighted rows are used only when no box is ticked.
        if (checks.Count > 0) {
            for (int i = 0; i < checks.Count; i++) AddFromRow(checks[i], res);
        } else {
            for (int i = 0; i < _lv.SelectedItems.Count; i++) AddFromRow(_lv.SelectedItems[i], res);
        }
        if (res.Count == 0) {
            MessageBox.Show(this, "还没有勾选任何程序。\r\n勾选左边的小方框后再点「" + (_singleOnly ? "确定" : "添加") + "」。", "TrayDock");
            return;
        }
        // In single mode only the first collected row is kept.
        if (_singleOnly && res.Count > 1) res.RemoveRange(1, res.Count - 1);
        Selected = res;
        DialogResult = DialogResult.OK;
        Close();
    }
    void AddFromRow(ListViewItem row, List<Item> res) {
        var w = row.Tag as WindowInfo; if (w == null) return;
        var it = new Item {
            Kind = "window", Process = w.ProcName, Path = w.ExePath,
            Name = Path.GetFileNameWithoutExtension(w.ProcName), Mode = "hide"
        };
        if (string.IsNullOrEmpty(it.Name)) it.Name = w.ProcName;
        res.Add(it);
    }
    void UpdateCount() {
        // Guards against ItemCheck firing before _count has been created in Build.
        if (_count == null) return;
        int n = _lv.CheckedItems.Count;
        _count.Text = n > 0 ? "已勾选 " + n + " 个" : "";
    }
}

public static class AutoStart {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "TrayDock";
    public static bool IsOn() {
        // Reports on only when the value exists. Its content is not checked against the current
        // executable path, and any registry error reads as off.
        try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(ValueName) != null; }
        catch { return false; }
    }
    public static void Set(bool on) {
        try {
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true)) {
                // If the Run key is missing, nothing is created. Errors are swallowed, so a failed
                // change passes silently and callers can only detect it through IsOn.
                if (k == null) return;
                // The path is wrapped in quotes so that a path containing spaces is launched as a
                // single command.
                if (on) k.SetValue(ValueName, "\"" + Application.ExecutablePath + "\"");
                else k.DeleteValue(ValueName, false);
            }
        } catch { }
    }
}
}
