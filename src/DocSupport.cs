/*
 * Supplies the document panel with a file's shell icon, the path of the file a window has open,
 * and a way to show or hide that file's window in a running office application. PathOf tries its
 * sources in a fixed order: first the running application's active document over COM, then the
 * owning process's command line read through WMI (quoted or space-separated tokens first, then
 * Base64 tokens), then the window title. The title is checked as a path, then matched against
 * Recent shortcuts, then looked up by bare name in common user folders. Each step returns an empty
 * string instead of throwing, so the chain simply falls through to the next step. The Exts list is
 * shared by title parsing and LooksLikeDoc, so its order decides which extension is found first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TrayDock
{
    /// <summary>文档面板支撑：图标、文件路径提取、控制 Office/WPS 窗口。</summary>
    public static class DocSupport
    {
        // ---------- Shell 图标 ----------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            /// <summary>
            /// The fixed sizes 260 and 80 must match the native structure, because Marshal.SizeOf
            /// of this struct is passed as cbFileInfo; with ByValTStr and Unicode they marshal as
            /// inline character arrays.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
            ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// SHGFI_ICON asks the shell to fill hIcon; the large-icon flag is zero, so OR-ing it in
        /// changes nothing and the large size is simply the default.
        /// </summary>
        private const uint SHGFI_ICON = 0x000000100;
        private const uint SHGFI_LARGEICON = 0x000000000;

        /// <summary>取文件的系统大图标（32px）。</summary>
        public static Image IconOf(string path)
        {
            try
            {
                // A missing file returns null without calling the shell at all.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                SHFILEINFO info = new SHFILEINFO();
                IntPtr r = SHGetFileInfo(path, 0, ref info,
                    (uint)Marshal.SizeOf(typeof(SHFILEINFO)), SHGFI_ICON | SHGFI_LARGEICON);
                // A zero return value or a zero handle means the shell produced no icon for this
                // path.
                if (r == IntPtr.Zero || info.hIcon == IntPtr.Zero) return null;
                Image img;
                // ToBitmap copies the pixels into a new image, and Icon.FromHandle does not take
                // ownership of the handle, so the handle is destroyed separately after the wrapper
                // is disposed.
                using (Icon ico = Icon.FromHandle(info.hIcon))
                    img = ico.ToBitmap();
                DestroyIcon(info.hIcon);
                return img;
            }
            catch { return null; }
        }

        // ---------- 从窗口标题提取文件名 ----------

        private static readonly string[] Exts = new[] {
            ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".pdf", ".txt",
            ".rtf", ".wps", ".et", ".dps", ".csv", ".md", ".log", ".ini",
            ".json", ".xml", ".html", ".htm", ".sql", ".psd", ".ai", ".cdr",
            ".dwg", ".wav", ".mp4" };

        /// <summary>从标题里取出文件名部分（含后缀）。找不到返回空。</summary>
        public static string DocNameFromTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return "";
            // Extensions are tried in Exts order, and the first one found anywhere in the title
            // wins, even if a later entry appears further right; within one extension, LastIndexOf
            // picks the rightmost hit. So ".docx" stands before ".doc", which it contains.
            for (int k = 0; k < Exts.Length; k++)
            {
                int idx = title.LastIndexOf(Exts[k], StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    // Everything up to the end of the extension is kept, then cut after the last
                    // slash or backslash, so a full path reduces to its file name; e.g.
                    // "C:\a\Plan.txt - editor" becomes "C:\a\Plan.txt" and then "Plan.txt".
                    string s = title.Substring(0, idx + Exts[k].Length).Trim();
                    int cut = s.LastIndexOfAny(new char[] { '\\', '/' });
                    if (cut >= 0) s = s.Substring(cut + 1);
                    return s.Trim().Trim('"');
                }
            }
            return "";
        }

        /// <summary>查系统默认应用 ProgId，取可执行文件名。</summary>
        public static string HandlerProcess(string path)
        {
            try
            {
                string ext = System.IO.Path.GetExtension(path);
                if (string.IsNullOrEmpty(ext)) return "";
                string prog = "";
                // The user's chosen ProgId for the extension is read from the per-user UserChoice
                // key; if none is recorded the method returns empty and looks at no other
                // association keys.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + ext + @"\UserChoice"))
                    if (k != null) prog = Convert.ToString(k.GetValue("ProgId"));
                if (string.IsNullOrEmpty(prog)) return "";
                string cmd = "";
                // The open verb's command under that ProgId names the program that handles the
                // file.
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(prog + @"\shell\open\command"))
                    if (k != null) cmd = Convert.ToString(k.GetValue(""));
                if (string.IsNullOrEmpty(cmd)) return "";
                string t = cmd.Trim();
                string exe = "";
                // A quoted command takes the text between the first pair of quotes, so spaces in
                // the program path survive; otherwise the first space-separated token is used.
                // E.g. "\"C:\Program Files\App\app.exe\" \"%1\"" gives C:\Program
                // Files\App\app.exe, then app.
                if (t.StartsWith("\""))
                {
                    int q = t.IndexOf('"', 1);
                    if (q > 1) exe = t.Substring(1, q - 1);
                }
                if (exe.Length == 0) exe = t.Split(' ')[0];
                if (exe.Length == 0) return "";
                // Only the bare name without folder or extension is returned, the same form
                // Process.ProcessName uses.
                return System.IO.Path.GetFileNameWithoutExtension(exe);
            }
            catch { return ""; }
        }

        /// <summary>从窗口里尽量找出正在打开的文件路径。</summary>
        public static string PathOf(IntPtr hwnd, string proc)
        {
            // 0. Office/WPS COM
            string p = FromOffice(proc);
            if (p.Length > 0 && File.Exists(p)) return p;
            // 1. 进程命令行
            int pid = 0;
            try
            {
                uint windowPid;
                // The window's owning process id feeds the WMI query; a failure leaves pid at zero
                // and the command-line step is skipped.
                Native.GetWindowThreadProcessId(hwnd, out windowPid);
                pid = (int)windowPid;
            }
            catch { }
            if (pid > 0)
            {
                p = FromCommandLine(pid);
                // Command-line results are checked for existence inside ExtractPath and
                // DecodeBase64, so no check is repeated here.
                if (p.Length > 0) return p;
            }
            // 2. 标题
            string bare;
            p = FromTitle(hwnd, out bare);
            if (p.Length > 0) return p;
            // The common folders are searched by bare name only when the title held a file name
            // but neither a full path nor a Recent shortcut resolved it.
            if (!string.IsNullOrEmpty(bare)) return FindInCommonDirs(bare);
            return "";
        }

        private static string FromCommandLine(int pid)
        {
            try
            {
                // The query asks only for the CommandLine of the single process with this id.
                using (System.Management.ManagementObjectSearcher s = new System.Management.ManagementObjectSearcher(
                    "SELECT CommandLine FROM Win32_Process WHERE ProcessId=" + pid))
                using (System.Management.ManagementObjectCollection all = s.Get())
                {
                    foreach (System.Management.ManagementObject o in all)
                    {
                        string cmd = Convert.ToString(o["CommandLine"]);
                        // Each result object is disposed as soon as its command line has been
                        // read.
                        o.Dispose();
                        if (string.IsNullOrEmpty(cmd)) continue;
                        string path = ExtractPath(cmd);
                        if (path.Length > 0) return path;
                        // Base64 tokens are tried only when no plain path token resolved.
                        string fromB64 = FromBase64Token(cmd);
                        if (fromB64.Length > 0) return fromB64;
                    }
                }
            }
            catch (Exception e) { Diag.Write("doc: cmdline fail " + e.GetType().Name + " " + e.Message); }
            return "";
        }

        private static string ExtractPath(string cmd)
        {
            // The first pass scans quoted segments pair by pair, so paths with spaces are found
            // whole; i moves past each closing quote before the next search.
            for (int i = 0; i < cmd.Length; )
            {
                int q = cmd.IndexOf('"', i);
                if (q < 0) break;
                int r = cmd.IndexOf('"', q + 1);
                if (r < 0) break;
                string inside = cmd.Substring(q + 1, r - q - 1).Trim();
                // Both passes require a known document extension and a file that exists.
                if (LooksLikeDoc(inside) && File.Exists(inside)) return inside;
                i = r + 1;
            }
            // The second pass splits on spaces and skips index 0, the program itself; a path
            // containing spaces can only be found by the first pass.
            string[] parts = cmd.Split(' ');
            for (int i = 1; i < parts.Length; i++)
            {
                string t = parts[i].Trim().Trim('"');
                if (LooksLikeDoc(t) && File.Exists(t)) return t;
            }
            return "";
        }

        private static string FromBase64Token(string cmd)
        {
            try
            {
                // Spaces, tabs and quotes all split tokens, and anything up to the last colon is
                // dropped, so a token like key:value keeps only value.
                string[] toks = cmd.Split(new char[] { ' ', '\t', '"' },
                    StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < toks.Length; i++)
                {
                    string t = toks[i];
                    int colon = t.LastIndexOf(':');
                    if (colon >= 0) t = t.Substring(colon + 1);
                    // Tokens shorter than 24 characters are skipped, and only Base64-alphabet
                    // characters pass; char.IsLetterOrDigit also admits non-ASCII letters, which
                    // Convert.FromBase64String then rejects inside DecodeBase64.
                    if (t.Length < 24) continue;
                    bool base64 = true;
                    for (int k = 0; k < t.Length; k++)
                    {
                        char c = t[k];
                        if (!(char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=')) { base64 = false; break; }
                    }
                    if (!base64) continue;
                    string dec = DecodeBase64(t);
                    if (dec.Length > 0) return dec;
                }
            }
            catch { }
            return "";
        }

        private static string DecodeBase64(string tok)
        {
            byte[] bytes;
            // Invalid Base64 makes the token yield nothing instead of throwing.
            try { bytes = Convert.FromBase64String(tok); }
            catch { return ""; }
            // The bytes are read both as UTF-16 and as UTF-8, since either could hold a path;
            // UTF-16 is scanned first.
            string[] encs = new string[] {
                System.Text.Encoding.Unicode.GetString(bytes),
                System.Text.Encoding.UTF8.GetString(bytes) };
            for (int e = 0; e < encs.Length; e++)
            {
                string s = encs[e];
                // Each drive-letter pattern such as C:\ is tried in turn, so text before the real
                // path does not block it.
                for (int i = 0; i + 2 < s.Length; i++)
                {
                    char c = s[i];
                    if (char.IsLetter(c) && s[i + 1] == ':' && s[i + 2] == '\\')
                    {
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        for (int k = i; k < s.Length; k++)
                        {
                            char ch = s[k];
                            // Copying stops at the first control character or once more than 400
                            // characters are collected, which ends the path at a terminator or at
                            // binary noise.
                            if (ch < 32) break;
                            sb.Append(ch);
                            if (sb.Length > 400) break;
                        }
                        string cand = sb.ToString().Trim();
                        if (LooksLikeDoc(cand) && File.Exists(cand)) return cand;
                    }
                }
            }
            return "";
        }

        private static bool LooksLikeDoc(string path)
        {
            // Path.GetExtension includes the dot, matching the Exts entries; it can throw on
            // illegal path characters, and every caller runs inside a try block.
            string ext = System.IO.Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return false;
            for (int k = 0; k < Exts.Length; k++)
                if (string.Equals(ext, Exts[k], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string FindInCommonDirs(string fileName)
        {
            try
            {
                // Desktop, Documents and the Downloads folder under the user profile are searched
                // in this order, and the first existing match wins.
                string[] dirs = new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    System.IO.Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.UserProfile), "Downloads") };
                for (int i = 0; i < dirs.Length; i++)
                {
                    string d = dirs[i];
                    if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) continue;
                    string cand = System.IO.Path.Combine(d, fileName);
                    if (File.Exists(cand)) return cand;
                    // Only direct subfolders are probed, not deeper ones; a failure listing them
                    // ends the whole search through the outer catch.
                    foreach (string sub in Directory.GetDirectories(d))
                    {
                        string probe = System.IO.Path.Combine(sub, fileName);
                        if (File.Exists(probe)) return probe;
                    }
                }
            }
            catch { }
            return "";
        }

        private static string FromOffice(string proc)
        {
            // The process name picks one document kind; any other name returns at once without
            // touching COM.
            string pl = (proc ?? "").ToLowerInvariant();
            bool word = pl == "winword" || pl == "wps";
            bool excel = pl == "excel" || pl == "et";
            bool ppt = pl == "powerpnt" || pl == "wpp";
            if (!word && !excel && !ppt) return "";
            // Each kind has two ProgIDs tried in order; GetActiveObject finds only an instance
            // already registered as running and throws otherwise, and the catch moves on to the
            // next id.
            string[] ids = word ? new string[] { "Word.Application", "KWPS.Application" }
                : (excel ? new string[] { "Excel.Application", "Ket.Application" }
                         : new string[] { "PowerPoint.Application", "Kwpp.Application" });
            for (int i = 0; i < ids.Length; i++)
            {
                object app = null;
                try
                {
                    app = Marshal.GetActiveObject(ids[i]);
                    if (app == null) continue;
                    object doc = null;
                    // Late binding by name reads the active document, workbook or presentation
                    // without interop assemblies.
                    if (word)
                        doc = app.GetType().InvokeMember("ActiveDocument", System.Reflection.BindingFlags.GetProperty, null, app, null);
                    else if (excel)
                        doc = app.GetType().InvokeMember("ActiveWorkbook", System.Reflection.BindingFlags.GetProperty, null, app, null);
                    else
                        doc = app.GetType().InvokeMember("ActivePresentation", System.Reflection.BindingFlags.GetProperty, null, app, null);
                    if (doc == null) continue;
                    object full = doc.GetType().InvokeMember("FullName", System.Reflection.BindingFlags.GetProperty, null, doc, null);
                    string p = Convert.ToString(full);
                    // Only a FullName that exists on disk is returned; anything else lets the loop
                    // try the next ProgID.
                    if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
                }
                catch { }
                finally
                {
                    // The application reference is released in finally for every id that was
                    // reached, including on early return.
                    if (app != null) { try { Marshal.ReleaseComObject(app); } catch { } }
                }
            }
            return "";
        }

        private static string FromTitle(IntPtr hwnd, out string bareName)
        {
            // bareName keeps the first file name cut from the title, even if a later extension
            // resolves; PathOf uses it for its last-resort folder search.
            bareName = "";
            try
            {
                string t = Native.TitleOf(hwnd);
                if (string.IsNullOrEmpty(t)) return "";
                for (int k = 0; k < Exts.Length; k++)
                {
                    int idx = t.LastIndexOf(Exts[k], StringComparison.OrdinalIgnoreCase);
                    if (idx < 0) continue;
                    string cand = t.Substring(0, idx + Exts[k].Length).Trim();
                    // A title that contains a full path resolves directly, before any shortcut
                    // lookup.
                    if (File.Exists(cand)) return cand;
                    int cut = cand.LastIndexOfAny(new char[] { '\\', '/' });
                    if (cut >= 0) cand = cand.Substring(cut + 1);
                    cand = cand.Trim().Trim('"');
                    if (cand.Length == 0) continue;
                    if (bareName.Length == 0) bareName = cand;
                    // Each candidate name is matched against Recent shortcuts before the next
                    // extension is tried.
                    string rec = FindRecent(cand);
                    if (rec.Length > 0) return rec;
                }
            }
            catch { }
            return "";
        }

        private static string FindRecent(string fileName)
        {
            try
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return "";
                // A shortcut qualifies when its own name contains the file name, ignoring case.
                string[] lnks = Directory.GetFiles(dir, "*.lnk");
                // WScript.Shell is created by ProgID and used through late binding to read each
                // matching shortcut's TargetPath.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return "";
                object shell = Activator.CreateInstance(t);
                if (shell == null) return "";
                try
                {
                    for (int i = 0; i < lnks.Length; i++)
                    {
                        string nm = System.IO.Path.GetFileNameWithoutExtension(lnks[i]);
                        if (nm == null) continue;
                        if (nm.IndexOf(fileName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        object sc = t.InvokeMember("CreateShortcut",
                            System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnks[i] });
                        if (sc == null) continue;
                        object target = sc.GetType().InvokeMember("TargetPath",
                            System.Reflection.BindingFlags.GetProperty, null, sc, null);
                        string p = Convert.ToString(target);
                        // The first target that exists on disk wins.
                        if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
                    }
                }
                finally
                {
                    // The shell object is released even when a shortcut lookup throws.
                    try { Marshal.ReleaseComObject(shell); } catch { }
                }
            }
            catch { }
            return "";
        }

        private static string[] ProgIdsFor(string ext)
        {
            string e = (ext ?? "").ToLowerInvariant();
            // Maps an extension to ProgIDs of running applications, with the K-prefixed id first
            // for each kind, the reverse of FromOffice's order; pdf has one id, and an unknown
            // extension gets an empty array so SetDocumentVisible stops early.
            switch (e)
            {
                case ".doc": case ".docm": case ".docx": case ".dot": case ".dotx":
                case ".wps": case ".rtf": case ".wpt":
                    return new string[] { "KWPS.Application", "Word.Application" };
                case ".xls": case ".xlsm": case ".xlsx": case ".xlt": case ".et":
                    return new string[] { "KET.Application", "Excel.Application" };
                case ".ppt": case ".pptm": case ".pptx": case ".pps": case ".dps":
                    return new string[] { "KWPP.Application", "PowerPoint.Application" };
                case ".pdf":
                    return new string[] { "KPDF.Application" };
            }
            return new string[0];
        }

        public static bool SetDocumentVisible(string path, bool visible, out bool found)
        {
            // found reports whether an open document with exactly this path was located,
            // separately from the return value, which says whether its visibility was actually
            // set.
            found = false;
            if (string.IsNullOrEmpty(path)) return false;
            string ext = System.IO.Path.GetExtension(path);
            string[] progIds = ProgIdsFor(ext);
            if (progIds.Length == 0) return false;
            for (int i = 0; i < progIds.Length; i++)
            {
                object app = null;
                try
                {
                    app = Marshal.GetActiveObject(progIds[i]);
                    if (app == null) continue;
                    // Whichever of Documents, Workbooks or Presentations the application has is
                    // used, so one loop serves all three kinds.
                    object coll = GetFirst(app, "Documents", "Workbooks", "Presentations");
                    if (coll == null) continue;
                    // A failed Count read leaves count at zero, so the loop is skipped.
                    int count = 0;
                    try
                    {
                        count = Convert.ToInt32(coll.GetType().InvokeMember(
                            "Count", System.Reflection.BindingFlags.GetProperty, null, coll, null));
                    }
                    catch { }
                    // COM collections here are 1-based, so k runs from 1 to Count inclusive.
                    for (int k = 1; k <= count; k++)
                    {
                        object item = null;
                        try
                        {
                            item = coll.GetType().InvokeMember("Item",
                                System.Reflection.BindingFlags.GetProperty, null, coll, new object[] { k });
                        }
                        catch { continue; }
                        if (item == null) continue;
                        string full = "";
                        try
                        {
                            full = Convert.ToString(item.GetType().InvokeMember("FullName",
                                System.Reflection.BindingFlags.GetProperty, null, item, null));
                        }
                        catch { }
                        if (string.IsNullOrEmpty(full)) continue;
                        // Paths are compared trimmed and ignoring case only, with no other
                        // normalisation, so the caller must pass the same form that FullName
                        // reports.
                        if (!string.Equals(full.Trim(), path.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                        found = true;
                        // Once a match is found the method returns either way, without searching
                        // any other application.
                        if (SetVisibleOn(item, visible)) return true;
                        return false;
                    }
                }
                catch { }
                finally
                {
                    // Each application reference is released on every path out of the loop body.
                    if (app != null) { try { Marshal.ReleaseComObject(app); } catch { } }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first named property that reads without throwing and is not null; null means
        /// none of the names worked.
        /// </summary>
        private static object GetFirst(object target, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    object v = target.GetType().InvokeMember(names[i],
                        System.Reflection.BindingFlags.GetProperty, null, target, null);
                    if (v != null) return v;
                }
                catch { }
            }
            return null;
        }

        private static bool SetVisibleOn(object doc, bool visible)
        {
            object win = null;
            try
            {
                // The document's first window is preferred, with ActiveWindow as fallback; only
                // that one window is changed even if the document has several.
                object wins = GetFirst(doc, "Windows");
                if (wins != null)
                {
                    try
                    {
                        win = wins.GetType().InvokeMember("Item",
                            System.Reflection.BindingFlags.GetProperty, null, wins, new object[] { 1 });
                    }
                    catch { }
                }
                if (win == null)
                    win = GetFirst(doc, "ActiveWindow");
                if (win == null) return false;
                // Setting Visible either succeeds or throws, and a throw becomes false.
                win.GetType().InvokeMember("Visible",
                    System.Reflection.BindingFlags.SetProperty, null, win, new object[] { visible });
                return true;
            }
            catch { return false; }
        }

        public static List<IntPtr> WindowsShowing(string path)
        {
            List<IntPtr> list = new List<IntPtr>();
            // Matching is by file name only, so any window whose title contains that name is
            // listed, whatever file it really shows.
            string name = System.IO.Path.GetFileName(path);
            if (string.IsNullOrEmpty(name)) return list;
            // Windows of this program's own process are skipped, so its own UI is never returned.
            uint mePid = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            Native.EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                try
                {
                    if (!Native.IsWindow(h)) return true;
                    uint pid;
                    Native.GetWindowThreadProcessId(h, out pid);
                    if (pid == mePid) return true;
                    string cls = Native.ClassOf(h);
                    // Tooltip windows of the two listed class names are skipped.
                    if (cls == "tooltips_class32" || cls == "WindowsForms10.tooltips_class32.app.0.34f5582_r7_ad1")
                        return true;
                    string title = Native.TitleOf(h);
                    if (string.IsNullOrEmpty(title)) return true;
                    if (title.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        list.Add(h);
                }
                catch { }
                // Returning true keeps EnumWindows going; an error on one window does not stop the
                // enumeration, and the list is complete when EnumWindows returns.
                return true;
            }, IntPtr.Zero);
            return list;
        }
    }
}
