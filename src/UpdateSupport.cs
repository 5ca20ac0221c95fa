/*
 * Handles self-update over HTTP. FetchAny tries a caller-supplied manifest URL first and the
 * built-in fallback second. Fetch parses one JSON manifest into an UpdateInfo and makes its
 * package URL absolute; IsNewer is left to the caller for deciding whether that version is worth
 * taking. DownloadAndApply streams the package into an update folder under Store.Dir, requires a
 * matching SHA-256, swaps it in for the running executable by renaming, and launches it. Failures
 * come back as out error strings and Diag.Write lines rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace TrayDock
{
    // 检查/下载/应用自更新
    public static class UpdateSupport
    {
        public const string FallbackUrl = "https://updates.example:8080/traydock/update/latest.json";

        // 纯版本号比较：remote 是否比 local 新。无效版本一律返回 false（不更新），绝不抛异常
        public static bool IsNewer(string remote, string local)
        {
            if (string.IsNullOrEmpty(remote)) return false;
            string[] a = remote.Trim().Split('.');
            string[] b = (local ?? "0").Trim().Split('.');
            // Missing segments count as 0, and TryParse leaves 0 for non-numeric parts. For
            // example, 1.10 against 1.9 compares 1=1 and then 10>9, giving true, while 1.5 against
            // 1.5.0 finds every segment equal and returns false.
            int n = Math.Max(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                int x = 0, y = 0;
                if (i < a.Length) int.TryParse(a[i], out x);
                if (i < b.Length) int.TryParse(b[i], out y);
                // The first segment that differs decides the result; later segments are never
                // read.
                if (x != y) return x > y;
            }
            return false;
        }

        // 更新包的 url 可填绝对（http/https）或相对（写在 manifest 所在服务器相对路径），统一按 manifest 的 host 拼成绝对 URL
        public static string Resolve(string baseUrl, string url)
        {
            // An empty url returns an empty string, which Fetch then rejects as a missing url.
            if (string.IsNullOrEmpty(url)) return "";
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return url;
            // A manifest at /a/b/latest.json with url pkg.exe resolves to /a/b/pkg.exe on the same
            // host, while /pkg.exe resolves from the host root. An unparsable base leaves the url
            // unchanged.
            try { return new Uri(new Uri(baseUrl), url).ToString(); }
            catch { return url; }
        }

        // 依次试主 url → 备用 url，拿到的第一个合法 manifest 就用；都不行就返回 null
        public static UpdateInfo FetchAny(string primary, out string error)
        {
            error = "";
            List<string> urls = new List<string>();
            if (!string.IsNullOrEmpty(primary)) urls.Add(primary);
            // The Contains check keeps the fallback from being tried twice when the caller passes
            // it as primary; a null or empty primary leaves only the fallback.
            if (!urls.Contains(FallbackUrl)) urls.Add(FallbackUrl);
            for (int i = 0; i < urls.Count; i++)
            {
                string err; UpdateInfo inf = Fetch(urls[i], out err);
                if (inf != null) { Diag.Write("update: source ok " + urls[i]); error = ""; return inf; }
                // error is overwritten on each failed source, so only the last failure survives.
                error = err; Diag.Write("update: source fail " + urls[i] + " -> " + err);
            }
            return null;   // error 取最后一个源的错误
        }

        // 拉清单（不校验版本大小，只校验结构）
        public static UpdateInfo Fetch(string manifestUrl, out string error)
        {
            error = "";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(manifestUrl);
                req.Timeout = 8000; req.ReadWriteTimeout = 8000;
                req.UserAgent = "TrayDock-Updater";
                // Caching is turned off so that a stale copy of the manifest is not returned.
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                {
                    string json = sr.ReadToEnd();
                    Diag.Write("update: manifest " + json.Length + " bytes");
                    // 用 JavaScriptSerializer 解析清单
                    System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // A top-level array or malformed JSON throws into the catch below. A literal
                    // null gives a null map, and Str returns empty strings for it, so the missing
                    // version/url error is reported.
                    Dictionary<string, object> obj = ser.Deserialize<Dictionary<string, object>>(json);
                    UpdateInfo inf = new UpdateInfo();
                    inf.version = Str(obj, "version"); inf.url = Str(obj, "url");
                    inf.sha256 = Str(obj, "sha256"); inf.notes = Str(obj, "notes");
                    // size may arrive as a JSON number or a string, since Str converts either one.
                    // A missing or non-numeric size leaves 0, which Download treats as unknown.
                    string szs = Str(obj, "size"); long sz = 0; if (!string.IsNullOrEmpty(szs)) long.TryParse(szs, out sz); inf.size = sz;
                    // The url is resolved before the empty check; an empty url stays empty and is
                    // rejected.
                    inf.url = Resolve(manifestUrl, inf.url);
                    if (string.IsNullOrEmpty(inf.version) || string.IsNullOrEmpty(inf.url)) { error = "更新清单格式不对（缺 version/url）"; return null; }
                    return inf;
                }
            }
            catch (Exception ex) { error = ex.Message; Diag.Write("update: fetch fail " + ex.Message); return null; }
        }

        static string Str(Dictionary<string, object> map, string key)
        {
            object v;
            if (map == null || !map.TryGetValue(key, out v) || v == null) return "";
            // Absent keys and null values both come back as an empty string, so callers only need
            // IsNullOrEmpty.
            return Convert.ToString(v).Trim();
        }

        // 流式下载到 savePath（大小不对 / 读回异常 / 超大小一律失败并标记 error）
        public static bool Download(string url, string savePath, long expectSize, out string error)
        {
            error = "";
            try
            {
                string dir = System.IO.Path.GetDirectoryName(savePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 30000; req.ReadWriteTimeout = 30000;
                req.UserAgent = "TrayDock-Updater";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[64 * 1024]; long total = 0; int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n); total += n;
                        // The cap is checked after each write, so up to one 64 KB buffer past 64
                        // MB can land on disk before the abort.
                        if (total > 64L * 1024 * 1024) { error = "文件太大，已中止"; return false; } // 安全上限 64MB
                    }
                    fs.Flush();
                    // An expectSize of 0 or less skips the length check.
                    if (expectSize > 0 && total != expectSize) { error = "下载大小不对（" + total + " / " + expectSize + "）"; return false; }
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; Diag.Write("update: download fail " + ex.Message); return false; }
        }

        // 计算 sha256（lowercase hex）
        public static string Sha256(string path)
        {
            // Each of the 32 hash bytes becomes two lowercase hex digits, giving 64 characters. A
            // read failure returns an empty string, which cannot match a non-empty expected hash.
            try { using (FileStream fs = File.OpenRead(path)) using (SHA256 h = SHA256.Create()) { byte[] b = h.ComputeHash(fs); StringBuilder sb = new StringBuilder(); for (int i=0;i<b.Length;i++) sb.Append(b[i].ToString("x2")); return sb.ToString(); } }
            catch { return ""; }
        }

        // 下载 → sha256 校验 → 替换 exe → 起新版
        public static bool DownloadAndApply(UpdateInfo info, out string error)
        {
            error = "";
            string partPath = null;
            try
            {
                string dataDir = Store.Dir;
                string updDir = System.IO.Path.Combine(dataDir, "update");
                // The fixed file name means each attempt overwrites the previous download.
                partPath = System.IO.Path.Combine(updDir, "TrayDock.new.exe");
                string err;
                if (!Download(info.url, partPath, info.size, out err)) { error = err; return false; }
                // 清单必须写 sha256，没写或不匹配都不替换
                string actual = Sha256(partPath);
                if (string.IsNullOrEmpty(info.sha256))
                { error = "更新清单没写 sha256，无法校验"; try { File.Delete(partPath); } catch { } return false; }
                else if (!string.Equals(actual, info.sha256.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                { error = "文件校验失败（sha256 不匹配）"; try { File.Delete(partPath); } catch { } return false; }
                string cur = System.Windows.Forms.Application.ExecutablePath;
                string oldPath = cur + ".old";
                // The old backup is removed first because File.Move throws when the destination
                // already exists.
                if (File.Exists(oldPath)) { try { File.Delete(oldPath); } catch { } }
                // Windows allows a running executable to be renamed, which frees its path for the
                // new file.
                System.IO.File.Move(cur, oldPath);
                // If the new file cannot take the original path, the old one is moved back and the
                // exception is rethrown to the outer catch.
                try { System.IO.File.Move(partPath, cur); } catch { System.IO.File.Move(oldPath, cur); throw; }   // 换不上新版就把旧 exe 放回原处
                // The new executable starts from the original path with this process's id and the
                // quoted .old path as arguments. This method does not end the current process.
                Process.Start(cur, "--oldpid=" + Process.GetCurrentProcess().Id + " --old=\"" + oldPath + "\"");
                Diag.Write("update: applied " + info.version + " -> " + cur);
                return true;
            }
            catch (Exception ex) { error = ex.Message; Diag.Write("update: apply fail " + ex.Message); if (partPath != null) { try { if (File.Exists(partPath)) File.Delete(partPath); } catch { } } return false; }
        }

        /// <summary>
        /// The string fields default to empty rather than null, and a size of 0 means the size is
        /// unknown.
        /// </summary>
        public class UpdateInfo
        {
            public long size;
            public string version = "";
            public string url = "";
            public string sha256 = "";
            public string notes = "";
        }
    }
}
