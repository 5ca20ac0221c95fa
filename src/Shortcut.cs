/*
 * Makes .lnk shortcuts to the program. A shortcut is saved through the shell's IShellLink; when
 * that fails, a small .vbs script is written and Windows Script Host (wscript.exe) builds it.
 * Success is reported only when the .lnk file is there afterwards. RepairDesktopShortcut reads the
 * target of the desktop TrayDock.lnk (IShellLink, or the .lnk file itself) and points a shortcut
 * whose target is gone at the running exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;

namespace TrayDock
{
    /// <summary>桌面快捷方式：创建、指定位置创建、修复。</summary>
    public static class Shortcut
    {
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLinkObject { }

        // IShellLinkW：方法按 vtable 顺序全部列出（只调用其中几个）
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>在桌面建「name.lnk」指向本程序。</summary>
        public static bool Create(string name, string description)
        {
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return CreateAt(Path.Combine(desk, name + ".lnk"), description);
        }

        /// <summary>在指定位置建指向本程序的快捷方式。</summary>
        public static bool CreateAt(string lnkPath, string description)
        {
            return CreateFor(lnkPath, Application.ExecutablePath, description);
        }

        /// <summary>在指定位置建指向 targetExe 的快捷方式；文件确实存在才算成功。</summary>
        public static bool CreateFor(string lnkPath, string targetExe, string description)
        {
            try
            {
                if (string.IsNullOrEmpty(lnkPath) || string.IsNullOrEmpty(targetExe)) return false;
                string lnk = Path.GetFullPath(lnkPath);
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                string work = Path.GetDirectoryName(targetExe);
                // 旧文件（修复时的坏快捷方式）不算：要这次写出来的
                DateTime t0 = DateTime.UtcNow.AddSeconds(-2);
                if (SaveByShellLink(lnk, targetExe, work, description) && Written(lnk, t0)) return true;
                bool ok = SaveByScript(lnk, targetExe, work, description) && Written(lnk, t0);
                Diag.Write("shortcut: wscript " + lnk + " ok=" + ok);
                return ok;
            }
            catch (Exception ex) { Diag.Write("shortcut: failed " + ex.Message); return false; }
        }

        /// <summary>桌面的 TrayDock.lnk 指向的文件不在了 → 改指向当前程序。</summary>
        public static void RepairDesktopShortcut()
        {
            try
            {
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TrayDock.lnk");
                if (!File.Exists(lnk)) return;
                string target = TargetOf(lnk);
                if (string.IsNullOrEmpty(target) || File.Exists(target)) return;
                bool ok = CreateFor(lnk, Application.ExecutablePath, "TrayDock - 分类面板 + 隐藏任务栏图标");
                Diag.Write("shortcut: repaired " + target + " -> " + Application.ExecutablePath + " ok=" + ok);
            }
            catch { }
        }

        private static bool Written(string lnk, DateTime t0)
        {
            return File.Exists(lnk) && File.GetLastWriteTimeUtc(lnk) >= t0;
        }

        private static bool SaveByShellLink(string lnk, string target, string work, string desc)
        {
            try
            {
                IShellLinkW link = (IShellLinkW)new ShellLinkObject();
                try
                {
                    link.SetPath(target);
                    link.SetWorkingDirectory(work);
                    link.SetDescription(desc ?? "");
                    link.SetIconLocation(target, 0);
                    ((IPersistFile)link).Save(lnk, true);
                    return true;
                }
                finally { Marshal.ReleaseComObject(link); }
            }
            catch { return false; }
        }

        // 写一个 .vbs 让 wscript 去建快捷方式
        private static bool SaveByScript(string lnk, string target, string work, string desc)
        {
            string vbs = Path.Combine(Path.GetTempPath(), "traydock_lnk_" + Guid.NewGuid().ToString("N") + ".vbs");
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("Set ws = CreateObject(\"WScript.Shell\")");
                sb.AppendLine("Set sc = ws.CreateShortcut(" + Vbs(lnk) + ")");
                sb.AppendLine("sc.TargetPath = " + Vbs(target));
                sb.AppendLine("sc.WorkingDirectory = " + Vbs(work));
                sb.AppendLine("sc.Description = " + Vbs(desc ?? ""));
                sb.AppendLine("sc.IconLocation = " + Vbs(target + ",0"));
                sb.AppendLine("sc.Save");
                File.WriteAllText(vbs, sb.ToString(), Encoding.Unicode);     // UTF-16 带 BOM，中文不乱
                var psi = new ProcessStartInfo("wscript.exe", "//B //Nologo \"" + vbs + "\"") { UseShellExecute = false, CreateNoWindow = true };
                using (Process p = Process.Start(psi))
                {
                    if (p == null || !p.WaitForExit(15000)) return false;
                }
                return true;
            }
            catch (Exception ex) { Diag.Write("shortcut: wscript failed " + ex.Message); return false; }
            finally { try { File.Delete(vbs); } catch { } }
        }

        private static string Vbs(string s) { return "\"" + s.Replace("\"", "\"\"") + "\""; }

        // 快捷方式的目标：先问 IShellLink，不行就直接读 .lnk 文件
        private static string TargetOf(string lnk)
        {
            try
            {
                IShellLinkW link = (IShellLinkW)new ShellLinkObject();
                try
                {
                    ((IPersistFile)link).Load(lnk, 0);
                    var sb = new StringBuilder(1024);
                    link.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
                    return sb.ToString();
                }
                finally { Marshal.ReleaseComObject(link); }
            }
            catch { }
            try { return TargetFromFile(lnk); } catch { return ""; }
        }

        /// <summary>
        /// Shell Link format: after the 0x4C-byte header, an optional LinkTargetIDList, then
        /// LinkInfo (local base path + common path suffix, Unicode copies when its header is
        /// 0x24 bytes or more), then StringData (description, relative path, ...).
        /// </summary>
        private static string TargetFromFile(string lnk)
        {
            byte[] b = File.ReadAllBytes(lnk);
            if (b.Length < 0x4C || BitConverter.ToInt32(b, 0) != 0x4C) return "";
            int flags = BitConverter.ToInt32(b, 0x14);
            int pos = 0x4C;
            if ((flags & 0x1) != 0) pos += 2 + BitConverter.ToUInt16(b, pos);
            if ((flags & 0x2) != 0)
            {
                int size = BitConverter.ToInt32(b, pos), hdr = BitConverter.ToInt32(b, pos + 4);
                if ((BitConverter.ToInt32(b, pos + 8) & 1) != 0)
                {
                    string local = hdr >= 0x24
                        ? Str(b, pos + BitConverter.ToInt32(b, pos + 28), true) + Str(b, pos + BitConverter.ToInt32(b, pos + 32), true)
                        : Str(b, pos + BitConverter.ToInt32(b, pos + 16), false) + Str(b, pos + BitConverter.ToInt32(b, pos + 24), false);
                    if (local.Length > 0) return local;
                }
                pos += size;
            }
            // 没有 LinkInfo：用 StringData 里的相对路径（在说明之后）
            bool uni = (flags & 0x80) != 0;
            if ((flags & 0x4) != 0) pos += 2 + BitConverter.ToUInt16(b, pos) * (uni ? 2 : 1);
            if ((flags & 0x8) == 0) return "";
            int n = BitConverter.ToUInt16(b, pos);
            string rel = uni ? Encoding.Unicode.GetString(b, pos + 2, n * 2) : Encoding.Default.GetString(b, pos + 2, n);
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(lnk), rel));
        }

        // 以 0 结尾的字符串（Unicode 或系统代码页）
        private static string Str(byte[] b, int at, bool uni)
        {
            int end = at;
            if (uni) { while (end + 1 < b.Length && (b[end] != 0 || b[end + 1] != 0)) end += 2; return Encoding.Unicode.GetString(b, at, end - at); }
            while (end < b.Length && b[end] != 0) end++;
            return Encoding.Default.GetString(b, at, end - at);
        }
    }
}
