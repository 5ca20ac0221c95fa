/*
 * Supports the web-page panel: it recognises browser processes by name, reads a page address out
 * of a browser window through UI Automation, normalises it and reduces it to a host used for
 * naming and duplicate checks. It also draws a cached globe icon for each host. IsUrlOpen ties
 * these together by enumerating the visible windows of the matching browser process and comparing
 * the host read from each one with the stored host. When reading fails, AskUrl shows a modal box
 * and returns a normalised address, or an empty string on cancel. DomainOf is the shared key
 * behind naming, open checks and the icon cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Automation;
using System.Windows.Forms;

namespace TrayDock
{
    /// <summary>网页面板支撑：读地址栏、域名、图标。</summary>
    public static class SiteSupport
    {
        private static readonly string[] Browsers = new string[]{
            "chrome","msedge","firefox","brave","opera","vivaldi","iexplore",
            "360chrome","360se","360se6","qqbrowser","sogouexplorer","maxthon",
            "2345explorer","liebao","theword","uBrowser","quark","arc"
        };

        /// <summary>这个进程是不是浏览器。</summary>
        public static bool IsBrowser(string proc)
        {
            if (string.IsNullOrEmpty(proc)) return false;
            string p = proc.ToLowerInvariant();
            for (int i = 0; i < Browsers.Length; i++)
                if (p == Browsers[i].ToLowerInvariant()) return true;
            return false;
        }

        /// <summary>从浏览器里尽量把地址栏那段字读出来。</summary>
        public static string ReadUrl(IntPtr hwnd)
        {
            try
            {
                // Every Edit control in the whole subtree is collected, because the address box is
                // not identified in any other way.
                AutomationElement root = AutomationElement.FromHandle(hwnd);
                if (root == null) return "";
                AutomationElementCollection edits = root.FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
                // 优先找带 http 的
                string best = "";
                for (int i = 0; i < edits.Count; i++)
                {
                    string v = "";
                    try
                    {
                        object p;
                        // Only edits exposing ValuePattern are read; a failure on one edit just
                        // skips it.
                        if (edits[i].TryGetCurrentPattern(ValuePattern.Pattern, out p))
                            v = ((ValuePattern)p).Current.Value;
                    }
                    catch { }
                    if (string.IsNullOrEmpty(v)) continue;
                    v = v.Trim();
                    if (v.Length < 3) continue;
                    if (v.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                        || v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        return v;
                    // 有些浏览器地址栏只写域名，如 www.baidu.com
                    if (v.IndexOf(' ') < 0 && v.IndexOf('.') > 0 && v.IndexOf("://") < 0)
                        best = v;
                }
                // The result is empty when no edit qualified.
                return best;
            }
            catch { return ""; }
        }

        /// <summary>把读到的地址补全成带协议的网址。</summary>
        public static string NormalizeUrl(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Trim();
            if (s.Length == 0) return "";
            if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                return s;
            return "http://" + s;
        }

        /// <summary>从网址里取主机部分，用来判重"同一个网站"。</summary>
        public static string DomainOf(string url)
        {
            try
            {
                Uri u = new Uri(NormalizeUrl(url));
                string h = u.Host;
                if (h.StartsWith("www.")) h = h.Substring(4);
                return h;
            }
            catch { return url; }
        }

        /// <summary>标题能拿到就用标题，不然用域名当名字。</summary>
        public static string NameFrom(string windowTitle, string url)
        {
            string host = DomainOf(url);
            if (!string.IsNullOrEmpty(windowTitle))
            {
                string t = windowTitle.Trim();
                // Each cut keeps the text before the last occurrence of its separator, working on
                // what the previous cut left; "News - Site - Browser" becomes "News - Site" after
                // the first cut.
                int dash = t.LastIndexOf(" - ", StringComparison.Ordinal);
                if (dash > 0) t = t.Substring(0, dash).Trim();
                dash = t.LastIndexOf(" — ", StringComparison.Ordinal);
                if (dash > 0) t = t.Substring(0, dash).Trim();
                dash = t.LastIndexOf(" - 用户配置", StringComparison.Ordinal);
                if (dash > 0) t = t.Substring(0, dash).Trim();
                dash = t.LastIndexOf(" - Microsoft\u200B Edge", StringComparison.Ordinal);
                if (dash > 0) t = t.Substring(0, dash).Trim();
                // The title is used only if something remains, it differs from the host and it
                // contains no "http", so a title that is just an address falls back to the host.
                if (t.Length > 0 && !t.Equals(host, StringComparison.OrdinalIgnoreCase)
                    && t.IndexOf("http", StringComparison.OrdinalIgnoreCase) < 0)
                    return t;
            }
            return host;
        }

        /// <summary>浏览器进程名转中文名。</summary>
        public static string BrowserName(string exePath)
        {
            // A missing path gets a generic default label.
            if (string.IsNullOrEmpty(exePath)) return "默认浏览器";
            string n = System.IO.Path.GetFileNameWithoutExtension(exePath).ToLowerInvariant();
            if (n == "msedge") return "Edge";
            if (n == "chrome") return "Chrome";
            if (n == "firefox") return "Firefox";
            if (n == "360chrome" || n == "360se" || n == "360se6") return "360 浏览器";
            if (n == "qqbrowser") return "QQ 浏览器";
            if (n == "sogouexplorer") return "搜狗浏览器";
            // Unknown names keep the case they have in the path.
            return System.IO.Path.GetFileNameWithoutExtension(exePath);
        }

        /// <summary>这个网址现在是不是还开在这个浏览器里。</summary>
        public static bool IsUrlOpen(string browserProc, string url)
        {
            if (string.IsNullOrEmpty(browserProc) || string.IsNullOrEmpty(url)) return false;
            string host = DomainOf(url);
            if (host.Length == 0) return false;
            // want and the running process name are matched by substring in both directions, so a
            // longer stored name still matches a shorter running one.
            string want = browserProc.ToLowerInvariant();
            bool found = false;
            Native.EnumWindows(delegate (IntPtr h, IntPtr l)
            {
                try
                {
                    // Hidden windows are skipped before any process or automation work.
                    if (!Native.IsWindowVisible(h)) return true;
                    uint pid;
                    Native.GetWindowThreadProcessId(h, out pid);
                    string cur = "";
                    try
                    {
                        // A process that has exited or cannot be opened just skips its window.
                        cur = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName.ToLowerInvariant();
                    }
                    catch { return true; }
                    if (cur.IndexOf(want) < 0 && want.IndexOf(cur) < 0) return true;
                    // Reading the address through UI Automation is the costly step, and it runs
                    // only on windows that passed the process filter.
                    string u = ReadUrl(h);
                    if (string.IsNullOrEmpty(u)) return true;
                    string d = DomainOf(u);
                    // Hosts match whole or as a parent domain, so a stored "example.com" also matches
                    // "mail.example.com" but not "notexample.com".
                    if (d.Equals(host, StringComparison.OrdinalIgnoreCase) || d.EndsWith("." + host, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        // Returning false stops EnumWindows at the first match.
                        return false;
                    }
                }
                catch { }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        // ---------- 图标 ----------

        private static readonly Dictionary<string, Image> _iconCache = new Dictionary<string, Image>();

        /// <summary>给网页面板用的地球图标（按域名缓存）。</summary>
        public static Image Icon(string url)
        {
            // The cache key is the host, so all pages of one site share one bitmap; callers get
            // the cached instance itself and must not dispose it, and the plain Dictionary needs
            // calls to stay on one thread.
            string d = DomainOf(url);
            if (string.IsNullOrEmpty(d)) d = "?";
            Image cached;
            if (_iconCache.TryGetValue(d, out cached)) return cached;
            Image img = PaintGlobe(d);
            _iconCache[d] = img;
            return img;
        }

        private static Image PaintGlobe(string dom)
        {
            // Draws on a 64×64 transparent bitmap: a gradient disc inset by 4 pixels, its outline,
            // a narrow vertical ellipse for a meridian, an equator line and an arc for a latitude.
            Bitmap bmp = new Bitmap(64, 64);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                // 外圈渐变球
                using (System.Drawing.Drawing2D.LinearGradientBrush br =
                    new System.Drawing.Drawing2D.LinearGradientBrush(
                        new Rectangle(4, 4, 56, 56),
                        Color.FromArgb(72, 148, 235), Color.FromArgb(38, 96, 180), 45f))
                    g.FillEllipse(br, 4, 4, 56, 56);
                // 经线（竖纬）
                using (Pen pen = new Pen(Color.FromArgb(170, 235, 245, 255), 2f))
                {
                    g.DrawEllipse(pen, 4, 4, 56, 56);
                    g.DrawEllipse(pen, 22, 4, 20, 56);
                    g.DrawLine(pen, 4, 32, 60, 32);
                    g.DrawArc(pen, 4, 16, 56, 32, 200, 140);
                }
                // 中间画域名首字母
                string ch = "";
                // The first letter or digit of the host, uppercased, is drawn centred; the "?" key
                // has none, which leaves a plain globe.
                for (int i = 0; i < dom.Length; i++)
                {
                    if (char.IsLetterOrDigit(dom[i]))
                    {
                        ch = dom[i].ToString().ToUpperInvariant();
                        break;
                    }
                }
                if (ch.Length > 0)
                {
                    using (Font f = new Font("Segoe UI", 22f, FontStyle.Bold))
                    using (StringFormat sf = new StringFormat())
                    {
                        sf.Alignment = StringAlignment.Center;
                        sf.LineAlignment = StringAlignment.Center;
                        using (SolidBrush tb = new SolidBrush(Color.White))
                            g.DrawString(ch, f, tb, new RectangleF(4, 4, 56, 56), sf);
                    }
                }
            }
            return bmp;
        }

        /// <summary>自动抓不到时弹个框让人贴。</summary>
        public static string AskUrl(IWin32Window owner, string windowTitle)
        {
            // A modal, always-on-top dialog built in code; the text box starts with the window
            // title fully selected, so typing replaces it.
            using (Form f = new Form())
            {
                f.Text = "记录这个网页";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.TopMost = true;
                f.ClientSize = new Size(520, 168);
                f.Font = new Font("Microsoft YaHei UI", 9f);
                f.Disposed += delegate { f.Font.Dispose(); };
                Label lb = new Label();
                lb.Text = "没读到地址栏。请切到浏览器按 Ctrl+L 再 Ctrl+C，然后粘贴到这里：";
                lb.SetBounds(14, 12, 492, 22);
                f.Controls.Add(lb);
                TextBox tb = new TextBox();
                tb.SetBounds(14, 40, 492, 26);
                tb.Text = windowTitle ?? "";
                f.Controls.Add(tb);
                Label hint = new Label();
                hint.Text = "（也可以直接输入/修改网址，例如 www.baidu.com）";
                hint.ForeColor = Color.Gray;
                hint.SetBounds(14, 72, 492, 22);
                f.Controls.Add(hint);
                Button ok = new Button();
                ok.Text = "确定";
                ok.SetBounds(326, 116, 86, 30);
                ok.DialogResult = DialogResult.OK;
                f.Controls.Add(ok);
                Button cancel = new Button();
                cancel.Text = "取消";
                cancel.SetBounds(420, 116, 86, 30);
                cancel.DialogResult = DialogResult.Cancel;
                f.Controls.Add(cancel);
                // Enter and Escape map to the OK and Cancel buttons.
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                tb.SelectAll();
                tb.Focus();
                // Anything but OK, including closing the window, returns an empty string.
                if (f.ShowDialog(owner) != DialogResult.OK) return "";
                string s = (tb.Text ?? "").Trim();
                if (s.Length == 0) return "";
                return NormalizeUrl(s);
            }
        }
    }
}
