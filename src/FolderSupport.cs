/*
 * Finds the Explorer windows that show a folder. The shell (Shell.Application.Windows()) is asked
 * first for each window's folder; where it cannot be asked, a CabinetWClass window whose title is
 * an existing full folder path shows that folder. Views that are no folder (此电脑 and the like)
 * give an empty folder. Folders are compared without trailing separators, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TrayDock
{
    /// <summary>文件夹面板支撑：资源管理器窗口 ↔ 文件夹。</summary>
    public static class FolderSupport
    {
        /// <summary>路径 → 0 没有窗口，1 有窗口显示中，2 窗口全部隐藏。所有路径共用一次窗口枚举。</summary>
        public static Dictionary<string, int> FolderStates(List<string> paths)
        {
            var res = new Dictionary<string, int>();
            if (paths == null || paths.Count == 0) return res;
            List<KeyValuePair<IntPtr, string>> wins = ExplorerWindows();
            foreach (string p in paths)
            {
                if (string.IsNullOrEmpty(p)) continue;
                int st = 0;
                foreach (var w in wins)
                {
                    if (!Same(w.Value, p)) continue;
                    if (Native.IsWindowVisible(w.Key)) { st = 1; break; }
                    st = 2;
                }
                res[p] = st;
            }
            return res;
        }

        /// <summary>正好显示这个文件夹的资源管理器窗口（含已隐藏的），别的不算。</summary>
        public static List<IntPtr> WindowHandlesOf(string path)
        {
            var res = new List<IntPtr>();
            if (string.IsNullOrEmpty(path)) return res;
            foreach (var w in ExplorerWindows()) if (Same(w.Value, path)) res.Add(w.Key);
            return res;
        }

        /// <summary>资源管理器窗口显示的文件夹；不是文件夹的视图返回空。</summary>
        public static string ExplorerFolderOf(IntPtr hwnd)
        {
            return FolderOf(hwnd, ShellFolders());
        }

        // 所有顶层窗口里显示文件夹的那些：(窗口, 文件夹)
        private static List<KeyValuePair<IntPtr, string>> ExplorerWindows()
        {
            var res = new List<KeyValuePair<IntPtr, string>>();
            Dictionary<IntPtr, string> shell = ShellFolders();
            Native.EnumWindows(delegate(IntPtr h, IntPtr l) {
                string f = FolderOf(h, shell);
                if (f.Length > 0) res.Add(new KeyValuePair<IntPtr, string>(h, f));
                return true;
            }, IntPtr.Zero);
            return res;
        }

        private static string FolderOf(IntPtr h, Dictionary<IntPtr, string> shell)
        {
            string f;
            if (shell != null && shell.TryGetValue(h, out f)) return f;
            // 问不到外壳：标题是完整且存在的文件夹路径的 CabinetWClass 窗口
            if (Native.ClassOf(h) != "CabinetWClass") return "";
            string t = Native.TitleOf(h) ?? "";
            return IsFolder(t) ? t : "";
        }

        /// <summary>
        /// Shell.Application.Windows(): window handle → folder (empty for views that are no
        /// folder). Null when the shell cannot be asked.
        /// </summary>
        private static Dictionary<IntPtr, string> ShellFolders()
        {
            try
            {
                Type t = Type.GetTypeFromProgID("Shell.Application");
                if (t == null) return null;
                object shell = Activator.CreateInstance(t);
                try
                {
                    object wins = t.InvokeMember("Windows", BindingFlags.InvokeMethod, null, shell, null);
                    int n = Convert.ToInt32(Get(wins, "Count"));
                    var res = new Dictionary<IntPtr, string>();
                    for (int i = 0; i < n; i++)
                    {
                        object w = wins.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, wins, new object[] { i });
                        if (w == null) continue;
                        string p = "";
                        // 网页、此电脑等视图没有 Folder.Self.Path 或不是目录 → 空
                        try { p = Convert.ToString(Get(Get(Get(Get(w, "Document"), "Folder"), "Self"), "Path")); } catch { }
                        res[new IntPtr(Convert.ToInt64(Get(w, "HWND")))] = IsFolder(p) ? p : "";
                    }
                    return res;
                }
                finally { try { Marshal.ReleaseComObject(shell); } catch { } }
            }
            catch { return null; }
        }

        private static object Get(object o, string name)
        {
            return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null);
        }

        private static bool IsFolder(string p)
        {
            return !string.IsNullOrEmpty(p) && Path.IsPathRooted(p) && Directory.Exists(p);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
