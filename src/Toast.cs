/*
 * Shows one short, borderless, topmost notice near the bottom-right of the primary screen's
 * working area that closes itself after a delay. Only one notice exists at a time: the static _cur
 * field tracks it, and each new call closes the previous one before showing its own.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace TrayDock {
// 右下角气泡：贴近工作区右下角的小气泡窗，N 毫秒后自动消失（无标题栏、置顶、不抢焦点）
public class Toast : Form {
    static Toast _cur;
    Label _lbl;
    Timer _tm;
    Toast() {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(22, 23, 28); TopMost = true; Font = new Font("Microsoft YaHei UI", 9F);
        _lbl = new Label { AutoSize = false, ForeColor = Color.FromArgb(235, 238, 245), Font = Font, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(22, 23, 28) };
        Controls.Add(_lbl);
    }
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams {
        // Together with ShowWithoutActivation, these extended styles keep the notice from taking
        // focus and from showing up as a normal app window.
        get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | Native.WS_EX_TOOLWINDOW; return cp; }
    }
    public static void ShowMessage(string text) { ShowMessage(text, 1600); }
    public static void ShowMessage(string text, int ms) {
        try {
            if (_cur != null) { try { _cur.Close(); _cur.Dispose(); } catch { } _cur = null; }
            var t = new Toast();
            t._lbl.Text = text;
            // Width is the measured text plus 40 pixels of padding, capped at 620. A 200 px
            // message gives 240, and longer text can be cut off at the cap.
            int w = Math.Min(620, TextRenderer.MeasureText(text, t._lbl.Font).Width + 40);
            int h = 42;
            t.ClientSize = new Size(w, h);
            t._lbl.SetBounds(0, 0, w, h);
            // 贴近工作区右下角
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Example: with a working area right edge of 1920 and bottom of 1040, a 240 by 42
            // notice is placed at (1656, 974), 24 pixels in from each edge.
            t.Location = new Point(wa.Right - w - 24, wa.Bottom - h - 24);
            _cur = t;
            t.Show();
            t._tm = new Timer();
            t._tm.Interval = ms;
            t._tm.Tick += delegate {
                // Clears _cur only if it still points to this notice, so a newer notice that has
                // replaced it stays tracked.
                t._tm.Stop(); t._tm.Dispose(); if (_cur == t) _cur = null;
                try { t.Close(); } catch { }
            };
            t._tm.Start();
        } catch { }
    }
}
}
