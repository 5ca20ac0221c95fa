/*
 * Registers this machine with a remote membership service, keeps the returned state in memory and
 * caches it in member.json. A hardware fingerprint is hashed into a 16-hex-digit machine code,
 * which is sent with every request. The fingerprint uses the CPU id, the system product UUID, and
 * the board serial or else the boot disk serial, and falls back to the registry MachineGuid plus
 * the C: volume serial. Load reads the cache once and discards it if its stored machine code
 * differs from this machine's. Each server reply that passes through Apply replaces the in-memory
 * state and rewrites the file. Post turns HTTP and transport failures into ApiException, and the
 * request methods catch these and report messages through out parameters; Bind and Detail first
 * call Sync (/register) to get a token when none is cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using System.Net;

namespace TrayDock
{
    /// <summary>
    /// 会员系统：启动注册、绑定邀请码、状态缓存。
    ///
    /// 注册时服务器返回 uid、邀请码与到期时间，结果缓存在本地。
    /// 标识取硬件指纹：重装系统机器码不变，凭此找回原账号。
    /// </summary>
    public static class Member
    {
        // 服务器地址
        public const string DefaultBaseUrl = "https://203.0.113.10:8080/api/traydock";
        public const int InviteeDays = 3;   // 绑定邀请码时被邀请方获赠的天数
        /// <summary>
        /// NormalizeInviteCode cuts codes to this length, and ParseInviteFile rejects a file unless
        /// its code has exactly this many characters.
        /// </summary>
        private const int InviteCodeLen = 6;
        /// <summary>
        /// Cached formatted machine code, set once under _lock by either MachineCode or Load and
        /// never cleared for the life of the process.
        /// </summary>
        private static string _mcFmt;
        // 环境变量 TRAYDOCK_MEMBER_URL 非空时代替默认地址（--member-url 再覆盖它）
        public static string BaseUrl = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TRAYDOCK_MEMBER_URL")) ? DefaultBaseUrl : Environment.GetEnvironmentVariable("TRAYDOCK_MEMBER_URL");
        /// <summary>
        /// Guards the lazy machine-code computation and the one-time Load; Apply and Save do not
        /// take it.
        /// </summary>
        private static readonly object _lock = new object();

        // ---------------- 机器码 ----------------

        // 带横杠的机器码；RawMachineCode 为去掉横杠的版本
        public static string MachineCode
        {
            // The first read runs several WMI queries and a SHA-256 hash, so it can be slow; every
            // later read returns the cached string.
            get { lock (_lock) { if (_mcFmt == null) _mcFmt = ComputeMachineCode(); return _mcFmt; } }
        }

        private static string RawMachineCode { get { return MachineCode.Replace("-", ""); } }

        // ---------------- 硬件指纹 ----------------

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(
            string root, StringBuilder label, int labelLen, out uint serial,
            out uint maxLen, out uint flags, StringBuilder fs, int fsLen);

        /// <summary>
        /// Say passes -1 to attach to the console of the parent process, so output reaches the
        /// shell that started the program.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);
        /// <summary>
        /// Set after the first attempt whether or not the attach succeeded, so the attach is tried
        /// only once.
        /// </summary>
        private static bool _consoleAttached;

        /// <summary>
        /// Values that firmware often reports in place of a real serial. They are compared after
        /// Norm has uppercased and filtered the input, which is why every entry is already
        /// uppercase letters and digits only.
        /// </summary>
        private static readonly string[] Placeholders = new string[] {
            "", "TOBEFILLEDBYOEM", "TOBEFILLEDBYOEMTOBEFILLEDBYOEM", "DEFAULTSTRING",
            "SYSTEMSERIALNUMBER", "SERIALNUMBER", "NONE", "UNKNOWN", "NOTSPECIFIED",
            "0", "00", "00000000", "0000000000000000", "INVALID", "OEM", "CHASSISSERIALNUMBER" };

        /// <summary>
        /// Within each directory, FindPendingInvite tries these names in this order.
        /// </summary>
        private static string[] InviteFileNames = new string[] { "邀请码.txt", "invite.txt" };

        /// <summary>
        /// Runs a WQL query for one property and returns the first instance whose value converts to
        /// a non-empty string. If there is no such instance, or the query throws (for example when
        /// WMI is unavailable), the result is null.
        /// </summary>
        private static string Wmi(string cls, string prop)
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        object v = o[prop];
                        if (v == null) continue;
                        string str = Convert.ToString(v);
                        if (!string.IsNullOrEmpty(str)) return str;
                    }
                }
            }
            catch { }
            return null;
        }

        // 主板序列号取不到时，退而取系统启动盘所在硬盘的序列号。
        private static string SystemDiskSerial()
        {
            try
            {
                // -1 means no bootable partition reported a DiskIndex; in that case the method
                // returns null before the second query.
                int idx = -1;
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT DiskIndex FROM Win32_DiskPartition WHERE Bootable=TRUE"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        object d = o["DiskIndex"];
                        if (d == null) continue;
                        // Only the first bootable partition counts, so on a machine with several
                        // bootable disks the result depends on WMI enumeration order.
                        idx = Convert.ToInt32(d);
                        break;
                    }
                }
                if (idx < 0) return null;
                // Finds the physical drive whose Index matches the boot partition's DiskIndex.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=" + idx))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        object v = o["SerialNumber"];
                        if (v == null) continue;
                        // An empty serial is returned as is; Norm later turns it into "" like a
                        // missing one.
                        return Convert.ToString(v);
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Uppercases the input, keeps only ASCII letters and digits, then returns "" for
        /// placeholders and for long runs of zeros. For example, " to be filled by o.e.m. " becomes
        /// "TOBEFILLEDBYOEM" and then "", while "abc-123" becomes "ABC123"; null gives "".
        /// </summary>
        private static string Norm(string v)
        {
            if (v == null) return "";
            StringBuilder sb = new StringBuilder();
            string up = v.ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')) sb.Append(c);
            }
            string s = sb.ToString();
            for (int i = 0; i < Placeholders.Length; i++) if (s == Placeholders[i]) return "";
            // Only runs of eight or more zeros are blanked here; shorter runs are blanked only
            // when they are listed ("0", "00"), so "000" survives.
            bool allsame = s.Length >= 8;
            for (int i = 0; i < s.Length && allsame; i++) if (s[i] != '0') allsame = false;
            if (allsame) return "";
            return s;
        }

        /// <summary>
        /// Builds the fingerprint text from normalized hardware values and hashes it. The same
        /// hardware always yields the same code, which is what lets the server and the local cache
        /// recognise the machine after a reinstall.
        /// </summary>
        private static string ComputeMachineCode()
        {
            string cpu = Norm(Wmi("Win32_Processor", "ProcessorId"));
            string uuid = Norm(Wmi("Win32_ComputerSystemProduct", "UUID"));
            string board = Norm(Wmi("Win32_BaseBoard", "SerialNumber"));
            // The board serial is replaced by the boot disk serial only when it is empty after
            // normalization.
            if (board.Length == 0) board = Norm(SystemDiskSerial());

            string raw;
            // The registry fallback is used only when all three hardware values are empty; if any
            // one is present, the hardware path is taken even with the others blank.
            if (cpu.Length + uuid.Length + board.Length == 0)
            {
                string guid = "";
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        if (key != null) guid = Convert.ToString(key.GetValue("MachineGuid"));
                    }
                }
                catch { }
                // This fallback text depends on the Windows installation (MachineGuid and the C:
                // volume serial), so it can change after a reinstall, unlike the hardware path.
                raw = Norm(guid) + "|" + VolumeSerial("C");
            }
            else
            {
                // The separators keep the fields apart, so "AB|C|" and "A|BC|" hash differently.
                raw = cpu + "|" + uuid + "|" + board;
            }

            using (System.Security.Cryptography.SHA256 sha =
                System.Security.Cryptography.SHA256.Create())
            {
                // The fixed prefix is part of every hash. Changing it changes every machine code,
                // so Load would reject every existing member.json and the server would see every
                // machine as new.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("TrayDock-MC-V1|" + raw));
                StringBuilder sb = new StringBuilder();
                // Only the first 8 hash bytes are kept, giving 16 uppercase hex digits.
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("X2"));
                string s = sb.ToString();
                // Groups the digits four by four; for example, "3FA29C01D4E5B677" becomes
                // "3FA2-9C01-D4E5-B677".
                return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-"
                     + s.Substring(8, 4) + "-" + s.Substring(12, 4);
            }
        }

        /// <summary>
        /// Returns the volume serial of the given drive letter as 8 uppercase hex digits, or ""
        /// when the call fails or throws.
        /// </summary>
        private static string VolumeSerial(string drive)
        {
            try
            {
                uint serial, maxLen, flags;
                StringBuilder label = new StringBuilder(64);
                StringBuilder fs = new StringBuilder(64);
                // The label and file-system buffers are required by the API but not used; only the
                // serial is kept.
                if (GetVolumeInformation(drive + ":\\", label, 64, out serial, out maxLen, out flags, fs, 64))
                    return serial.ToString("X8");
            }
            catch { }
            return "";
        }

        // ---------------- 本地状态 ----------------

        public static string StatePath { get { return Path.Combine(Store.Dir, "member.json"); } }

        // 本地缓存的会员状态
        public class Persist
        {
            /// <summary>
            /// Load compares this case-insensitively with the current machine code and ignores the
            /// whole record on a mismatch.
            /// </summary>
            public string Mc { get; set; }     // _mcFmt
            public string Mid { get; set; }    // info.mid
            public string Token { get; set; }
            public int Uid { get; set; }           // 这台机器的唯一身份（服务器判定）
            public string Code { get; set; }       // 本机邀请码（6 位）
            /// <summary>
            /// Membership expiry in Unix seconds, compared against Now().
            /// </summary>
            public long Exp { get; set; }
            public int Invited { get; set; }
            public string Inviter { get; set; }
            /// <summary>
            /// Unix seconds of the last Save; Save runs only from Apply, so a nonzero value means a
            /// server reply was applied at some point.
            /// </summary>
            public long LastSync { get; set; }
            public int BonusDays { get; set; }
        }

        // 上次到账的记录，没有就是空的

        private static MemberInfo _info;
        /// <summary>
        /// Server-issued token, cached in memory and in member.json; Apply replaces it only when a
        /// reply carries a non-empty one.
        /// </summary>
        private static string _token;
        /// <summary>
        /// Set before the file is read, so a missing, unreadable or mismatched file is not read
        /// again during this process.
        /// </summary>
        private static bool _loaded;

        // 上次和服务器对过时间是什么时候。
        private static long _lastSync;

        /// <summary>
        /// Fills _token, _lastSync and _info from member.json at most once per process. Every
        /// public accessor calls it first, so callers never need to call it in any particular
        /// order.
        /// </summary>
        public static void Load()
        {
            lock (_lock)
            {
                // The flag is checked and set under _lock, so concurrent first calls read the file
                // only once.
                if (_loaded) return; _loaded = true;
                try
                {
                    // With no file, _info stays null, which makes ExpireAt 0 and IsLimited false.
                    if (!File.Exists(StatePath)) return;
                    string json = File.ReadAllText(StatePath, Encoding.UTF8);
                    Persist p = new JavaScriptSerializer().Deserialize<Persist>(json);
                    if (p == null) return;

                    // Fills the same cache that the MachineCode property uses, so both paths agree
                    // on one value.
                    if (_mcFmt == null) _mcFmt = ComputeMachineCode();
                    if (!string.Equals(p.Mc, _mcFmt, StringComparison.OrdinalIgnoreCase))
                        return; // 机器已换——旧会员直接作废

                    // Token and sync time are restored only after the machine code matches; on a
                    // mismatch, none of the cached state is used.
                    _token = p.Token;
                    _lastSync = p.LastSync;
                    _info = new MemberInfo();
                    _info.Uid = p.Uid;
                    _info.Mid = p.Mid;
                    _info.Code = p.Code;
                    _info.Exp = p.Exp;
                    _info.Invited = p.Invited;
                    _info.InviterCode = p.Inviter;
                    _info.BonusDays = p.BonusDays;
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes the current machine code, token and _info to member.json. Any error is swallowed,
        /// so after a failed write memory is up to date while the file keeps the older state.
        /// </summary>
        private static void Save()
        {
            try
            {
                Persist p = new Persist();
                p.Mc = MachineCode;
                p.Token = _token;
                // Stamps both the in-memory and the persisted sync time with the moment of saving.
                p.LastSync = _lastSync = Now();
                if (_info != null)
                {
                    p.Uid = _info.Uid;
                    p.Mid = _info.Mid;
                    p.Code = _info.Code;
                    p.Exp = _info.Exp;
                    p.Invited = _info.Invited;
                    p.Inviter = _info.InviterCode;
                    p.BonusDays = _info.BonusDays;
                }
                // Creates the store directory first, because WriteAllText does not create missing
                // directories.
                Directory.CreateDirectory(Store.Dir);
                // The file is written as UTF-8 without a byte-order mark.
                File.WriteAllText(StatePath,
                    new JavaScriptSerializer().Serialize(p), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC; the fractional part is truncated by the cast.
        /// </summary>
        public static long Now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Can be null when there is no valid cache and no successful Sync yet.
        /// </summary>
        public static MemberInfo Info { get { Load(); return _info; } }
        public static string Token { get { Load(); return _token; } }
        /// <summary>
        /// Reading Token triggers Load, so this also reflects the cached file.
        /// </summary>
        public static bool HasToken { get { return !string.IsNullOrEmpty(Token); } }

        // ---------------- 邀请文件 ----------------

        public static Member.PendingInvite FindPendingInvite()
        {
            // Directories are tried in order (the executable's folder, then Store.Dir), and the
            // first file that parses wins; a file that exists but does not parse is skipped.
            List<string> dirs = new List<string>();
            try { dirs.Add(Path.GetDirectoryName(Application.ExecutablePath)); } catch { }
            try { dirs.Add(Store.Dir); } catch { }
            for (int d = 0; d < dirs.Count; d++)
            {
                if (string.IsNullOrEmpty(dirs[d])) continue;
                for (int n = 0; n < InviteFileNames.Length; n++)
                {
                    string path = Path.Combine(dirs[d], InviteFileNames[n]);
                    try
                    {
                        if (!File.Exists(path)) continue;
                        string text = File.ReadAllText(path, Encoding.UTF8);
                        PendingInvite pend = ParseInviteFile(text);
                        // The path is kept so that TryPendingInvite can delete the file once it
                        // has been used.
                        if (pend != null) { pend.File = path; return pend; }
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads "key: value" lines, accepting either an ASCII or a full-width colon. A key
        /// containing 邀请码 or equal to "code" sets Code; a key containing 令牌 or equal to "click"
        /// sets Click. Other lines are ignored, and later lines override earlier ones.
        /// </summary>
        private static PendingInvite ParseInviteFile(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            PendingInvite p = new PendingInvite();
            string t = text.Replace("\r", "");
            foreach (string line in t.Split('\n'))
            {
                string s = line.Trim();
                if (s.Length == 0) continue;
                int colon = s.IndexOf(':');
                // The full-width colon is looked for only when the line has no ASCII colon.
                if (colon < 0) colon = s.IndexOf('：');
                // A colon in the first position means an empty key, so the line is skipped.
                if (colon <= 0) continue;
                string key = s.Substring(0, colon).Trim();
                // Everything after the first colon is the value, so values may themselves contain
                // colons.
                string val = s.Substring(colon + 1).Trim();
                if (key.IndexOf("邀请码", StringComparison.Ordinal) >= 0 ||
                    key.Equals("code", StringComparison.OrdinalIgnoreCase))
                    p.Code = NormalizeInviteCode(val);
                else if (key.IndexOf("令牌", StringComparison.Ordinal) >= 0 ||
                    key.Equals("click", StringComparison.OrdinalIgnoreCase))
                    p.Click = val;
            }
            // For example, "邀请码：ab-12 cd" yields "AB12CD" and is accepted, while a code that
            // normalizes to "AB12" is rejected and the method returns null.
            if (string.IsNullOrEmpty(p.Code) || p.Code.Length != InviteCodeLen) return null;
            return p;
        }

        /// <summary>
        /// Uppercases the input, keeps only ASCII letters and digits, and truncates to
        /// InviteCodeLen; for example, "ab12cd99" becomes "AB12CD". Null stays null, and a short
        /// result is returned unpadded.
        /// </summary>
        private static string NormalizeInviteCode(string s)
        {
            if (s == null) return null;
            StringBuilder sb = new StringBuilder();
            string up = s.ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                if ((up[i] >= '0' && up[i] <= '9') || (up[i] >= 'A' && up[i] <= 'Z'))
                    sb.Append(up[i]);
            }
            string r = sb.ToString();
            if (r.Length > InviteCodeLen) r = r.Substring(0, InviteCodeLen);
            return r;
        }

        /// <summary>
        /// Binds the first pending invite file found and deletes it on success. It returns false
        /// both when no file exists (msg stays null) and when binding fails (msg holds the error).
        /// </summary>
        public static bool TryPendingInvite(out string msg)
        {
            msg = null;
            PendingInvite pend = FindPendingInvite();
            if (pend == null) return false;
            string err;
            // Bind registers first if there is no token and retries once on a stale token, so this
            // call may make several requests.
            BindResult r = Bind(pend.Code, out err, pend.Click);
            if (r == null)
            {
                msg = err;
                // 已绑过或邀请码不存在：邀请文件留着也没用
                if (err != null && (err.IndexOf("已经绑过") >= 0 || err.IndexOf("没有这个邀请码") >= 0))
                {
                    try { File.Delete(pend.File); } catch { }
                }
                return false;
            }
            try { File.Delete(pend.File); } catch { }
            // The day count shown comes from the server reply, not from the InviteeDays constant.
            msg = "已通过邀请链接绑定，会员 +" + r.InviteeDays + " 天";
            return true;
        }

        // 有会员可用的时间：在线就是服务器给的到期，离线就靠本地缓存顶到下次联网。
        public static long ExpireAt { get { MemberInfo i = Info; return i == null ? 0 : i.Exp; } }
        /// <summary>
        /// False when there is no cached info, because ExpireAt is then 0.
        /// </summary>
        public static bool IsVip { get { return ExpireAt > Now(); } }
        /// <summary>
        /// Returns 0 when there is no member info.
        /// </summary>
        public static int InfoBonusDays()
        {
            MemberInfo i = Info;
            return i == null ? 0 : i.BonusDays;
        }

        // 连过一次才谈得上「限制」——账号没额度时离线也要能进来。
        public static bool HasSynced { get { Load(); return _lastSync > 0; } }

        // 只有和服务器同步过之后才按到期时间限制。
        public static bool IsLimited
        {
            // Unlike IsVip, a machine whose state has never been synced is not limited, so first
            // use works offline.
            get
            {
                Load();
                // Both conditions are needed: _info can be absent, and _lastSync stays 0 until a
                // server reply has been applied and saved.
                if (_info == null || _lastSync <= 0) return false;
                return _info.Exp <= Now();
            }
        }

        public static int DaysLeft
        {
            get
            {
                // Seconds left; 0 or less means expired or never opened.
                long left = ExpireAt - Now();
                if (left <= 0) return 0;
                // Partial days round up; for example, 90000 seconds is about 1.04 days, which
                // gives 2.
                return (int)Math.Ceiling(left / 86400.0);
            }
        }

        public static string ExpireText
        {
            get
            {
                long e = ExpireAt;
                // Any non-positive expiry, including missing info, shows the not-opened text.
                if (e <= 0) return "未开通";
                // Converts Unix seconds to the local time zone for display.
                DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(e).ToLocalTime();
                return d.ToString("yyyy-MM-dd HH:mm");
            }
        }

        // ---------------- 网络 ----------------

        private static string Post(string path, Dictionary<string, object> body, int timeoutMs)
        {
            // Trailing slashes are trimmed from BaseUrl so that the path, which starts with "/",
            // is not doubled.
            string url = BaseUrl.TrimEnd('/') + path;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            // Timeout limits obtaining the request stream and the response; ReadWriteTimeout
            // limits the stream writes and reads that follow.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "TrayDock/1.50";
            // A null proxy makes the request skip the system proxy settings and connect directly.
            req.Proxy = null;

            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            req.ContentLength = data.Length;

            try
            {
                // A 200 reply is returned as raw text even if its JSON carries an error field;
                // only non-success statuses and transport failures throw.
                using (Stream st = req.GetRequestStream()) st.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException ex)
            {
                // A non-null Response means the server answered with an error status, so its body
                // can be read.
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    string text;
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        text = sr.ReadToEnd();
                    resp.Close();
                    // 服务器返回了 {error,msg} 时优先取其中的错误码与说明，否则按 HTTP 错误处理
                    Dictionary<string, object> e = null;
                    try { e = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); } catch { }
                    // A body such as {"error":"BAD_TOKEN","msg":"..."} gives
                    // ApiException("BAD_TOKEN", msg). A body that is not JSON gives the code
                    // "HTTP" with the raw text as the message.
                    string code = (e != null && e.ContainsKey("error")) ? Convert.ToString(e["error"]) : "HTTP";
                    string msg = (e != null && e.ContainsKey("msg")) ? Convert.ToString(e["msg"]) : text;
                    throw new ApiException(code, msg);
                }
                // No response at all (DNS, connect, timeout, TLS) gives the code "NETWORK" with
                // the WebExceptionStatus in the message.
                throw new ApiException("NETWORK", "连不上服务器（" + ex.Status + "）");
            }
        }

        /// <summary>
        /// JSON objects come back as Dictionary&lt;string, object&gt; and arrays as enumerable
        /// collections. Invalid JSON makes the serializer throw, and the callers report that as a
        /// failure.
        /// </summary>
        private static Dictionary<string, object> Parse(string json)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        /// <summary>
        /// A missing key or a null value gives null; any other value is converted to its string
        /// form.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            return Convert.ToString(v);
        }

        /// <summary>
        /// A missing, null or non-numeric value gives 0 instead of throwing.
        /// </summary>
        private static long L(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            try { return Convert.ToInt64(v); } catch { return 0; }
        }

        /// <summary>
        /// Narrowing cast: under C#'s default unchecked context, a value beyond the int range wraps
        /// instead of throwing.
        /// </summary>
        private static int I(Dictionary<string, object> d, string k)
        {
            return (int)L(d, k);
        }

        // 服务器返回的会员状态写入内存并落盘
        private static void Apply(Dictionary<string, object> d)
        {
            // A null reply leaves the current state and the file untouched.
            if (d == null) return;
            // A fresh object is built, so any field missing from the reply becomes 0 or null
            // instead of keeping its old value.
            MemberInfo info = new MemberInfo();
            info.Uid = I(d, "uid");
            info.Mid = S(d, "mid");
            info.Code = S(d, "code");
            info.Exp = L(d, "exp");
            info.Invited = I(d, "invited");
            info.InviterCode = S(d, "inviter");
            info.BonusDays = I(d, "bonus_days");
            info.YearCap = I(d, "year_cap");
            info.ServerNow = L(d, "server_now");
            object nt;
            // Next-tier fields are filled only when next_tier is a JSON object; otherwise they
            // stay at their defaults.
            if (d.TryGetValue("next_tier", out nt) && nt is Dictionary<string, object>)
            {
                Dictionary<string, object> t = (Dictionary<string, object>)nt;
                info.NextTier = S(t, "tier");
                info.NextNeed = I(t, "need");
                info.NextRemain = I(t, "remain");
                info.NextDays = I(t, "days");
            }
            string token = S(d, "token");
            // A reply without a token keeps the old one, so Bind and Detail replies that omit it
            // do not log the machine out.
            if (!string.IsNullOrEmpty(token)) _token = token;
            _info = info;
            // Save runs only from here, so the file is rewritten after every applied reply.
            Save();
        }

        /// <summary>
        /// Registers or refreshes this machine by machine code and applies the reply. It returns
        /// false with the exception's message on any failure, with err as "" on success, and leaves
        /// the cached state unchanged on failure.
        /// </summary>
        public static bool Sync(out string err, int timeoutMs = 8000)
        {
            err = "";
            Load();
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["mc"] = MachineCode;
                body["ver"] = "1.50";
                Apply(Parse(Post("/register", body, timeoutMs)));
                return true;
            }
            catch (ApiException ex) { err = ex.Message; return false; }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        public static Member.BindResult Bind(string code, out string err)
        {
            return Bind(code, out err, null);
        }

        /// <summary>
        /// Binds an invite code to this machine's account and returns what was granted, or null
        /// with err set. Registration happens first only when no token is cached.
        /// </summary>
        public static Member.BindResult Bind(string code, out string err, string click)
        {
            err = null;
            Load();
            string syncErr;
            if (string.IsNullOrEmpty(_token) && !Sync(out syncErr))
            {
                err = syncErr;
                return null;
            }
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["mc"] = MachineCode;
                body["token"] = _token;
                body["code"] = code;
                // click is optional and is sent only when non-empty.
                if (!string.IsNullOrEmpty(click)) body["click"] = click;
                // The reply carries both the updated member state, which Apply stores, and the
                // grant details read below.
                Dictionary<string, object> d = Parse(Post("/bind", body, 8000));
                Apply(d);
                BindResult r = new BindResult();
                r.InviteeDays = I(d, "granted_invitee_days");
                r.InviterInvites = I(d, "inviter_invites");
                // Each inviter_granted object becomes text such as "A +30 天" (its tier and days).
                foreach (Dictionary<string, object> m in ObjList(d, "inviter_granted"))
                    r.Grants.Add(S(m, "tier") + " +" + L(m, "days") + " 天");
                return r;
            }
            catch (ApiException ex)
            {
                // Only these two codes trigger a re-registration and a single retry; every other
                // error is returned directly.
                if (ex.Code == "BAD_TOKEN" || ex.Code == "NO_USER")
                {
                    // 令牌失效或账号不存在：重新注册后再绑一次
                    if (!Sync(out syncErr))
                    {
                        err = syncErr;
                        return null;
                    }
                    // The retry repeats the same request with the token from the new Sync.
                    try
                    {
                        Dictionary<string, object> body = new Dictionary<string, object>();
                        body["mc"] = MachineCode;
                        body["token"] = _token;
                        body["code"] = code;
                        if (!string.IsNullOrEmpty(click)) body["click"] = click;
                        Dictionary<string, object> d2 = Parse(Post("/bind", body, 8000));
                        Apply(d2);
                        BindResult retry = new BindResult();
                        retry.InviteeDays = I(d2, "granted_invitee_days");
                        retry.InviterInvites = I(d2, "inviter_invites");
                        foreach (Dictionary<string, object> m in ObjList(d2, "inviter_granted"))
                            retry.Grants.Add(S(m, "tier") + " +" + L(m, "days") + " 天");
                        return retry;
                    }
                    catch (Exception ex2)
                    {
                        // Any failure of the retry, including a second BAD_TOKEN, ends here with
                        // no further attempts.
                        err = ex2.Message;
                        return null;
                    }
                }
                err = ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Code holds the server's error code, or "HTTP" or "NETWORK" from Post; the message
        /// becomes Exception.Message, which callers pass on as err.
        /// </summary>
        private sealed class ApiException : Exception
        {
            public string Code;
            public ApiException(string code, string msg) : base(msg) { Code = code; }
        }

        /// <summary>
        /// Returns the object elements of an array field, skipping elements that are not objects; a
        /// missing or non-array field gives an empty list, never null.
        /// </summary>
        private static List<Dictionary<string, object>> ObjList(Dictionary<string, object> d, string key)
        {
            List<Dictionary<string, object>> r = new List<Dictionary<string, object>>();
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return r;
            System.Collections.IEnumerable e = v as System.Collections.IEnumerable;
            if (e == null || v is string) return r;           // 字符串也可枚举：不能误当成数组展开
            foreach (object o in e)
            {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m != null) r.Add(m);
            }
            return r;
        }

        /// <summary>
        /// Missing or null gives false; strings must read as "true" or "false", numbers are true
        /// when non-zero, and anything else falls to false through the catch.
        /// </summary>
        private static bool B(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return false;
            try { return Convert.ToBoolean(v); } catch { return false; }
        }

        // 账号页：邀请记录、奖励记录与礼品档位
        public static Member.DetailData Detail(out string err)
        {
            // Like Bind, registers first only when no token is cached; unlike Bind, it does not
            // retry on a stale token.
            err = null;
            Load();
            string syncErr;
            if (string.IsNullOrEmpty(_token) && !Sync(out syncErr))
            {
                err = syncErr;
                return null;
            }
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["mc"] = MachineCode;
                body["token"] = _token;
                // Unlike Bind, this reply is not passed to Apply, so it does not change the cached
                // member state.
                Dictionary<string, object> d = Parse(Post("/detail", body, 8000));
                DetailData r = new DetailData();
                r.InviteCount = I(d, "invite_count");
                r.Missed = I(d, "missed");
                r.ServiceQq = S(d, "service_qq");
                foreach (Dictionary<string, object> m in ObjList(d, "invites"))
                {
                    InviteRow row = new InviteRow();
                    row.At = L(m, "at");
                    row.Mid = S(m, "mid");
                    row.Code = S(m, "code");
                    r.Invites.Add(row);
                }
                foreach (Dictionary<string, object> m in ObjList(d, "rewards"))
                {
                    RewardRow row = new RewardRow();
                    row.At = L(m, "at");
                    row.Tier = S(m, "tier");
                    row.Days = I(m, "days");
                    // The match is exact and case-sensitive, so "Milestone" would not count as a
                    // milestone.
                    row.IsMilestone = string.Equals(S(m, "kind"), "milestone", StringComparison.Ordinal);
                    r.Rewards.Add(row);
                }
                foreach (Dictionary<string, object> m in ObjList(d, "gifts"))
                {
                    GiftTier gift = new GiftTier();
                    gift.Tier = S(m, "tier");
                    gift.Name = S(m, "name");
                    gift.Need = I(m, "need");
                    gift.Qualified = B(m, "qualified");
                    gift.Claimed = B(m, "claimed");
                    r.Gifts.Add(gift);
                }
                return r;
            }
            catch (ApiException ex) { err = ex.Message; return null; }
            catch (Exception ex) { err = ex.Message; return null; }
        }

        /// <summary>
        /// Unlike Bind and Detail, this neither registers first nor retries; it sends whatever
        /// token is cached, which may be null.
        /// </summary>
        public static bool ClaimGift(string tier, string name, string phone, string address, out string err)
        {
            err = null;
            Load();
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["mc"] = MachineCode;
                body["token"] = _token;
                body["tier"] = tier;
                body["name"] = name;
                body["phone"] = phone;
                body["address"] = address;
                // The reply is parsed only to confirm it is valid JSON; a body the serializer
                // cannot read is reported as a failure.
                Parse(Post("/gift/claim", body, 8000));
                return true;
            }
            catch (ApiException ex) { err = ex.Message; return false; }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        // ---------------- 账号找回 ----------------

        public static string IssueRecovery(out string err)
        {
            // Returns the recovery code from the reply, or null when the request fails or the
            // reply has no code.
            err = null;
            Load();
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["mc"] = MachineCode;
                body["token"] = _token;
                Dictionary<string, object> d = Parse(Post("/recovery/issue", body, 8000));
                return S(d, "code");
            }
            catch (ApiException ex) { err = ex.Message; return null; }
            catch (Exception ex) { err = ex.Message; return null; }
        }

        /// <summary>
        /// Needs no token: it sends only the machine code and the recovery code.
        /// </summary>
        public static bool ApplyRecovery(string code, out string err)
        {
            err = null;
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["mc"] = MachineCode;
                body["code"] = code;
                // After the server accepts the code, Sync fetches the account state now tied to
                // this machine code, so the local cache and token are replaced with it.
                Parse(Post("/recovery/apply", body, 8000));
                string syncErr;
                if (!Sync(out syncErr))
                {
                    err = syncErr;
                    return false;
                }
                return true;
            }
            catch (ApiException ex) { err = ex.Message; return false; }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        // 输出到启动本程序的控制台（若有）
        public static void Say(string s)
        {
            try
            {
                // Any exception from attaching or writing is swallowed, so logging never breaks
                // the caller.
                if (!_consoleAttached)
                {
                    AttachConsole(-1);
                    _consoleAttached = true;
                }
                Console.WriteLine(s);
                Console.Out.Flush();
            }
            catch { }
        }

        // ---------------- 数据类型 ----------------

        public class BindResult
        {
            /// <summary>
            /// Taken from granted_invitee_days in the bind reply.
            /// </summary>
            public int InviteeDays;
            public int InviterInvites;
            /// <summary>
            /// Each entry is preformatted display text of a tier and its added days.
            /// </summary>
            public List<string> Grants = new List<string>();
        }

        public class PendingInvite
        {
            /// <summary>
            /// Already normalized, exactly InviteCodeLen characters when returned by
            /// FindPendingInvite.
            /// </summary>
            public string Code;
            public string Click;
            /// <summary>
            /// Full path of the invite file that was parsed; TryPendingInvite deletes it after use.
            /// </summary>
            public string File;
        }

        public class InviteRow
        {
            public long At;
            public string Mid;
            public string Code;
        }

        public class RewardRow
        {
            public long At;
            public string Tier;
            public int Days;
            /// <summary>
            /// True only when the reward's kind is exactly "milestone".
            /// </summary>
            public bool IsMilestone;
        }

        public class GiftTier
        {
            public string Tier;
            public string Name;
            public int Need;
            public bool Qualified;
            public bool Claimed;
        }

        public class DetailData
        {
            /// <summary>
            /// Taken from invite_count; the Invites list holds only the rows the server chose to
            /// return, so the two can differ.
            /// </summary>
            public int InviteCount;
            public int Missed;
            public string ServiceQq;
            public List<InviteRow> Invites = new List<InviteRow>();
            public List<RewardRow> Rewards = new List<RewardRow>();
            public List<GiftTier> Gifts = new List<GiftTier>();
        }
    }
}
