// Win32 调用：user32（窗口、消息、热键）+ advapi32/kernel32（令牌完整性、作业对象）
// 所有成员失败时返回 false / 0 / 空串，不向调用方抛异常（找不到 DLL 或入口点也一样）
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TrayDock {
    public static class Native {
        public const int WS_EX_TOOLWINDOW = 0x80;
        public const int WM_HOTKEY = 0x0312;
        public const int WM_EXITSIZEMOVE = 0x0232;
        public const int WM_NCLBUTTONDOWN = 0x00A1;
        public const int HTCAPTION = 2;
        public const int SW_RESTORE = 9;
        const int GWL_EXSTYLE = -20;

        public delegate bool EnumWindowsProc(IntPtr h, IntPtr l);

        static class U {
            [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr l);
            [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
            [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
            [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
            [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")] public static extern int GetWindowTextLength(IntPtr h);
            [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr h, StringBuilder s, int max);
            [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr h, StringBuilder s, int max);
            [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
            [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] public static extern int GetWindowLong(IntPtr h, int idx);
            [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] public static extern int SetWindowLong(IntPtr h, int idx, int v);
            [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
            [DllImport("user32.dll")] public static extern bool GetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT p);
            [DllImport("user32.dll")] public static extern bool SetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT p);
            [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
            [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
            [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr h, uint cmd);
            [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
            [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
            [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string cls, string title);
            [DllImport("user32.dll", EntryPoint = "PostMessageW")] public static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
            [DllImport("user32.dll", EntryPoint = "SendMessageW")] public static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
            [DllImport("user32.dll")] public static extern bool ReleaseCapture();
            [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
            [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr h, int id);
            [DllImport("user32.dll")] public static extern short GetKeyState(int vk);
            [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(POINTW pt);
            [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr h, uint flags);
            [DllImport("advapi32.dll")] public static extern bool OpenProcessToken(IntPtr proc, uint access, out IntPtr token);
            [DllImport("advapi32.dll")] public static extern bool GetTokenInformation(IntPtr token, int cls, IntPtr buf, int len, out int ret);
            [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr h);
            [DllImport("kernel32.dll")] public static extern bool IsProcessInJob(IntPtr proc, IntPtr job, out bool result);
            [DllImport("kernel32.dll")] public static extern bool QueryInformationJobObject(IntPtr job, int cls, out int info, int len, IntPtr ret);
        }

        static T Try<T>(Func<T> f) { try { return f(); } catch { return default(T); } }

        public static bool EnumWindows(EnumWindowsProc cb, IntPtr l) { return Try(() => U.EnumWindows(cb, l)); }
        public static bool IsWindow(IntPtr h) { return Try(() => U.IsWindow(h)); }
        public static bool IsWindowVisible(IntPtr h) { return Try(() => U.IsWindowVisible(h)); }
        public static bool IsIconic(IntPtr h) { return Try(() => U.IsIconic(h)); }
        public static int GetWindowTextLength(IntPtr h) { return Try(() => U.GetWindowTextLength(h)); }

        public static string TitleOf(IntPtr h) {
            try {
                var sb = new StringBuilder(Math.Max(U.GetWindowTextLength(h), 0) + 1);
                U.GetWindowText(h, sb, sb.Capacity);
                return sb.ToString();
            } catch { return ""; }
        }
        public static string ClassOf(IntPtr h) {
            try { var sb = new StringBuilder(256); U.GetClassName(h, sb, sb.Capacity); return sb.ToString(); } catch { return ""; }
        }
        public static uint GetWindowThreadProcessId(IntPtr h, out uint pid) {
            pid = 0;
            try { return U.GetWindowThreadProcessId(h, out pid); } catch { pid = 0; return 0; }
        }

        public static int GetExStyle(IntPtr h) { return Try(() => U.GetWindowLong(h, GWL_EXSTYLE)); }
        // 原样写入扩展样式（恢复路径自己刷新框架）
        public static void SetExStyle(IntPtr h, int ex) { Try(() => U.SetWindowLong(h, GWL_EXSTYLE, ex)); }
        // 隐藏路径：写入后让任务栏立即察觉 —— 可见窗口先藏起、写入、不激活地再显示（保持最小化），再通知框架已变
        public static void SetExStyleEx(IntPtr h, int ex) {
            try {
                bool vis = U.IsWindowVisible(h), min = U.IsIconic(h);
                if (vis) U.ShowWindow(h, Constants.SW_HIDE);
                U.SetWindowLong(h, GWL_EXSTYLE, ex);
                if (vis) U.ShowWindow(h, min ? Constants.SW_SHOWMINNOACTIVE : Constants.SW_SHOWNOACTIVATE);
                U.SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, Constants.SWP_NOMOVE | Constants.SWP_NOSIZE | Constants.SWP_NOZORDER | Constants.SWP_NOACTIVATE | Constants.SWP_FRAMECHANGED);
            } catch { }
        }

        public static bool GetWindowRect(IntPtr h, out RECT r) {
            r = new RECT();
            try { return U.GetWindowRect(h, out r); } catch { r = new RECT(); return false; }
        }
        public static bool GetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT p) {
            try { return U.GetWindowPlacement(h, ref p); } catch { return false; }
        }
        public static bool SetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT p) {
            try { return U.SetWindowPlacement(h, ref p); } catch { return false; }
        }
        public static bool ShowWindow(IntPtr h, int cmd) { return Try(() => U.ShowWindow(h, cmd)); }
        public static bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags) {
            return Try(() => U.SetWindowPos(h, after, x, y, cx, cy, flags));
        }
        public static IntPtr GetWindow(IntPtr h, uint cmd) { return Try(() => U.GetWindow(h, cmd)); }
        public static bool SetForegroundWindow(IntPtr h) { return Try(() => U.SetForegroundWindow(h)); }
        public static IntPtr GetForegroundWindow() { return Try(() => U.GetForegroundWindow()); }
        public static IntPtr FindWindow(string cls, string title) { return Try(() => U.FindWindow(cls, title)); }
        public static bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l) { return Try(() => U.PostMessage(h, msg, w, l)); }
        public static IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l) { return Try(() => U.SendMessage(h, msg, w, l)); }
        public static bool ReleaseCapture() { return Try(() => U.ReleaseCapture()); }
        public static bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk) { return Try(() => U.RegisterHotKey(h, id, mods, vk)); }
        public static bool UnregisterHotKey(IntPtr h, int id) { return Try(() => U.UnregisterHotKey(h, id)); }
        public static bool IsKeyDown(int vk) { return Try(() => (U.GetKeyState(vk) & 0x8000) != 0); }
        public static IntPtr WindowFromPoint(POINTW pt) { return Try(() => U.WindowFromPoint(pt)); }
        public static IntPtr GetAncestor(IntPtr h, uint flags) { return Try(() => U.GetAncestor(h, flags)); }

        // 本进程令牌的强制完整性级别 RID：0x1000 低、0x2000 中、0x3000 高；读不到时为 0
        public static int CurrentIntegrity() {
            IntPtr tok = IntPtr.Zero, buf = IntPtr.Zero;
            try {
                // (IntPtr)(-1) = GetCurrentProcess() 的伪句柄；0x8 = TOKEN_QUERY；25 = TokenIntegrityLevel
                if (!U.OpenProcessToken((IntPtr)(-1), 0x8, out tok)) return 0;
                int len;
                U.GetTokenInformation(tok, 25, IntPtr.Zero, 0, out len);
                if (len <= 0) return 0;
                buf = Marshal.AllocHGlobal(len);
                if (!U.GetTokenInformation(tok, 25, buf, len, out len)) return 0;
                // TOKEN_MANDATORY_LABEL 首字段是 SID 指针；SID：修订号、子授权个数、6 字节授权机构，之后是子授权数组，最后一个是 RID
                IntPtr sid = Marshal.ReadIntPtr(buf);
                int n = Marshal.ReadByte(sid, 1);
                return n > 0 ? Marshal.ReadInt32(sid, 8 + 4 * (n - 1)) : 0;
            } catch { return 0; }
            finally {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                if (tok != IntPtr.Zero) Try(() => U.CloseHandle(tok));
            }
        }
        // 处在带界面限制的作业对象里（沙箱）
        public static bool InRestrictedJob() {
            try {
                bool inJob;
                if (!U.IsProcessInJob((IntPtr)(-1), IntPtr.Zero, out inJob) || !inJob) return false;
                int ui;   // 4 = JobObjectBasicUIRestrictions
                return U.QueryInformationJobObject(IntPtr.Zero, 4, out ui, 4, IntPtr.Zero) && ui != 0;
            } catch { return false; }
        }
        // 低完整性（或更低）运行：改不了其他程序的窗口
        public static bool InLowIntegritySandbox() {
            int il = CurrentIntegrity();
            return il > 0 && il < 0x2000;
        }
    }
}
