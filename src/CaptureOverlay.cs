// 准星捕获：全屏遮罩 + 十字光标，左键点中的顶层窗口即为结果；右键 / Esc 取消
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TrayDock {
    public static class CaptureOverlay {
        const uint GA_ROOT = 2;
        const int WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;

        public static IntPtr Ask(IWin32Window owner, IntPtr prev) {
            Point pt = Point.Empty;
            bool picked = false;
            Rectangle vs = SystemInformation.VirtualScreen;
            using (var shot = new Bitmap(vs.Width, vs.Height))
            using (var f = new Form()) {
                // 遮罩铺的是当前屏幕的截图，看上去像透明的
                using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(vs.Location, Point.Empty, vs.Size);
                f.FormBorderStyle = FormBorderStyle.None; f.ShowInTaskbar = false; f.TopMost = true;
                f.StartPosition = FormStartPosition.Manual; f.Bounds = vs;
                f.BackgroundImage = shot; f.Cursor = Cursors.Cross; f.KeyPreview = true;
                f.MouseUp += delegate(object s, MouseEventArgs e) {
                    if (e.Button == MouseButtons.Left) { pt = Cursor.Position; picked = true; }
                    f.Close();
                };
                f.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) f.Close(); };
                f.ShowDialog(owner);
            }
            if (!picked) return IntPtr.Zero;
            // 遮罩已经关掉，再读点下去的那个窗口
            Application.DoEvents();
            System.Threading.Thread.Sleep(80);
            IntPtr child = Native.WindowFromPoint(new POINTW { X = pt.X, Y = pt.Y });
            IntPtr h = child == IntPtr.Zero ? IntPtr.Zero : Native.GetAncestor(child, GA_ROOT);
            if (h == IntPtr.Zero) h = child;
            string cls = h == IntPtr.Zero ? "" : Native.ClassOf(h);
            if (cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd") return FromTaskbar(child, pt);
            // 点在桌面或自己身上 → 用抓取前的前台窗口
            uint pid; Native.GetWindowThreadProcessId(h, out pid);
            if (h == IntPtr.Zero || Windows.IsSkipClass(cls) || (int)pid == System.Diagnostics.Process.GetCurrentProcess().Id) return prev;
            return h;
        }

        // 点的是任务栏按钮：把这一下交给任务栏，最多等 2 秒，取之后到前台的窗口
        static IntPtr FromTaskbar(IntPtr button, Point pt) {
            IntPtr before = Native.GetForegroundWindow();
            RECT rc; Native.GetWindowRect(button, out rc);
            IntPtr lp = (IntPtr)(((pt.Y - rc.Top) << 16) | ((pt.X - rc.Left) & 0xFFFF));
            Native.PostMessage(button, WM_LBUTTONDOWN, (IntPtr)1, lp);
            Native.PostMessage(button, WM_LBUTTONUP, IntPtr.Zero, lp);
            for (int i = 0; i < 20; i++) {
                System.Threading.Thread.Sleep(100);
                IntPtr fg = Native.GetForegroundWindow();
                if (fg != IntPtr.Zero && fg != before && !Windows.IsSkipClass(Native.ClassOf(fg))) return fg;
            }
            return IntPtr.Zero;
        }
    }
}
