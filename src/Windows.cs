// 顶层窗口枚举与进程名识别（EnumWindows 一次遍历）
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TrayDock {
    public class WindowInfo {
        public IntPtr Hwnd;
        public string Title = "";
        public string ProcName = "";   // 不含 .exe；未知时为空串
        public string ExePath = "";
    }

    public static class Windows {
        const uint GW_HWNDNEXT = 2, GW_CHILD = 5;

        // 任务栏、桌面这类外壳窗口
        static readonly HashSet<string> SkipClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW", "NotifyIconOverflowWindow",
            "DV2ControlHost", "Windows.UI.Core.CoreWindow", "TopLevelWindowForOverflowXamlIsland"
        };
        public static bool IsSkipClass(string cls) { return !string.IsNullOrEmpty(cls) && SkipClasses.Contains(cls); }

        // GDI+ 钩子、输入法、提示条等内部辅助窗口
        public static bool IsHelperWindow(string cls, string title) {
            cls = cls ?? ""; title = title ?? "";
            if (cls.StartsWith("GDI+ Hook", StringComparison.OrdinalIgnoreCase) || title == "GDI+ Window") return true;
            if (cls == "IME" || cls == "MSCTFIME UI" || title == "Default IME" || title == "MSCTFIME UI") return true;
            if (cls.IndexOf("tooltips_class", StringComparison.OrdinalIgnoreCase) >= 0 || cls.IndexOf("ToolTip", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        static DateTime _namesAt = DateTime.MinValue;
        // PID → 进程名（几秒内缓存，PID 复用后会重新读）；读不到返回 ""
        public static string ProcNameCached(int pid) {
            if (pid <= 0) return "";
            lock (_names) {
                if ((DateTime.UtcNow - _namesAt).TotalSeconds > 3) { _names.Clear(); _namesAt = DateTime.UtcNow; }
                string n;
                if (_names.TryGetValue(pid, out n)) return n;
                try { using (var p = Process.GetProcessById(pid)) n = p.ProcessName ?? ""; } catch { n = ""; }
                _names[pid] = n;
                return n;
            }
        }

        static string ExeOf(int pid) {
            try { using (var p = Process.GetProcessById(pid)) return p.MainModule.FileName ?? ""; } catch { return ""; }
        }

        static int PidOf(IntPtr h) { uint pid; Native.GetWindowThreadProcessId(h, out pid); return (int)pid; }

        public static WindowInfo Describe(IntPtr h) {
            int pid = PidOf(h);
            // UWP 外壳窗口：取它里面承载的真正进程
            if (string.Equals(Native.ClassOf(h), "ApplicationFrameWindow", StringComparison.OrdinalIgnoreCase)) {
                for (IntPtr c = Native.GetWindow(h, GW_CHILD); c != IntPtr.Zero; c = Native.GetWindow(c, GW_HWNDNEXT)) {
                    int cp = PidOf(c);
                    if (cp != 0 && cp != pid) { pid = cp; break; }
                }
            }
            return new WindowInfo { Hwnd = h, Title = Native.TitleOf(h) ?? "", ProcName = ProcNameCached(pid), ExePath = ExeOf(pid) };
        }

        // 其他程序的可见、有标题的顶层窗口（给“管理运行中的程序”和自检用）
        public static List<WindowInfo> TopLevelVisible() {
            var res = new List<WindowInfo>();
            int me = Process.GetCurrentProcess().Id;
            Native.EnumWindows(delegate(IntPtr h, IntPtr l) {
                if (!Native.IsWindowVisible(h) || Native.GetWindowTextLength(h) == 0) return true;
                string cls = Native.ClassOf(h);
                if (IsSkipClass(cls) || IsHelperWindow(cls, Native.TitleOf(h))) return true;
                if (PidOf(h) == me) return true;
                var w = Describe(h);
                if (w.ProcName.Length > 0) res.Add(w);
                return true;
            }, IntPtr.Zero);
            return res;
        }

        // 进程名匹配的所有顶层窗口（含不可见）
        public static List<WindowInfo> AllOf(string proc) {
            var res = new List<WindowInfo>();
            if (string.IsNullOrEmpty(proc)) return res;
            Native.EnumWindows(delegate(IntPtr h, IntPtr l) {
                int pid = PidOf(h);
                if (string.Equals(ProcNameCached(pid), proc, StringComparison.OrdinalIgnoreCase))
                    res.Add(new WindowInfo { Hwnd = h, Title = Native.TitleOf(h) ?? "", ProcName = ProcNameCached(pid) });
                return true;
            }, IntPtr.Zero);
            return res;
        }

        public static List<WindowInfo> AllOfPid(int pid) {
            var res = new List<WindowInfo>();
            if (pid <= 0) return res;
            Native.EnumWindows(delegate(IntPtr h, IntPtr l) {
                if (PidOf(h) == pid) res.Add(new WindowInfo { Hwnd = h, Title = Native.TitleOf(h) ?? "", ProcName = ProcNameCached(pid) });
                return true;
            }, IntPtr.Zero);
            return res;
        }
    }
}
