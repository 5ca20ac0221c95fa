using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Xunit;

namespace TrayDock.Tests
{
    // Starts stubs/server.py on a free 127.0.0.1 port and points Member and Store at it.
    public class StandInServer : IDisposable
    {
        public readonly string Root, Files, Data, Url;
        readonly Process _p;
        readonly string _oldDir = Store.OverrideDir;

        public StandInServer() : this("") { }

        protected StandInServer(string extra)
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "TrayDock.csproj"))) Root = Path.GetDirectoryName(Root);
            string tmp = Path.Combine(Path.GetTempPath(), "traydock-test-" + Guid.NewGuid().ToString("N"));
            Files = Path.Combine(tmp, "files"); Data = Path.Combine(tmp, "data");
            Directory.CreateDirectory(Data);
            // Binding to port 0 lets the OS pick a free port; the listener stops at once so the
            // server can take that number.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            _p = Process.Start(new ProcessStartInfo("python3", "stubs/server.py --port " + port + " --files \"" + Files + "\" " + extra)
                { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true });
            _p.StandardOutput.ReadLine();   // "listening ..." once the socket is open
            Url = "http://127.0.0.1:" + port;
            Member.BaseUrl = Url + "/api/traydock";
            Store.OverrideDir = Data;
        }

        public void Dispose()
        {
            Store.OverrideDir = _oldDir;
            // Kill can throw if the server has already exited; that is swallowed so disposal still
            // finishes.
            try { _p.Kill(); _p.WaitForExit(); } catch { }
        }
    }

    public class MemberTests : IClassFixture<StandInServer>
    {
        readonly StandInServer _srv;
        public MemberTests(StandInServer srv) { _srv = srv; }

        [Fact]
        public void SyncRegistersAnAccountWhoseTrialHasEnded()
        {
            string err;
            Assert.True(Member.Sync(out err), err);
            Assert.Matches("^[0-9]{8}$", Member.Info.Mid);
            Assert.Equal(6, Member.Info.Code.Length);
            // The trial expiry already lies in the past, between 1 and now, which is why DaysLeft
            // is 0.
            Assert.InRange(Member.Info.Exp, 1, Member.Now());
            Assert.Equal(0, Member.DaysLeft);
            Assert.True(Member.IsLimited);                      // 第一次同步后就进入试用结束的限制
            Assert.Contains(Member.Info.Mid, File.ReadAllText(Member.StatePath));
        }

        [Fact]
        public void PendingInviteIsRefusedAndItsFileRemoved()
        {
            string err, msg;
            Assert.True(Member.Sync(out err), err);
            // TryPendingInvite reads invite.txt from the data folder, and the file is deleted even
            // when the code is refused.
            string file = Path.Combine(Store.Dir, "invite.txt");
            File.WriteAllText(file, "code: ABC123\n");
            Assert.False(Member.TryPendingInvite(out msg));
            Assert.Contains("没有这个邀请码", msg);
            Assert.False(File.Exists(file));
            Assert.Null(Member.Bind(Member.Info.Code, out err));   // 自己的码也不行
            Assert.False(string.IsNullOrEmpty(err));
            Assert.Null(Member.Info.InviterCode);
        }

        [Fact]
        public void DetailListsGiftTiersAndClaimIsRefused()
        {
            string err;
            Assert.True(Member.Sync(out err), err);
            Member.DetailData d = Member.Detail(out err);
            Assert.NotNull(d);
            Assert.Equal(0, d.InviteCount);
            // A fresh account with no invites sees three tiers and none qualify, so claiming the
            // first is refused with a shortfall message.
            Assert.Equal(3, d.Gifts.Count);
            Assert.All(d.Gifts, g => Assert.False(g.Qualified));
            Assert.False(Member.ClaimGift(d.Gifts[0].Tier, "张三", "13800000000", "某地", out err));
            Assert.Contains("还差", err);
        }

        [Fact]
        public void MemberDialogOpensWhileTheServerIsSlow()
        {
            // The listener accepts connections but never answers, so any request from the form
            // would hang; the form must still show within 3 seconds.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();           // 收下连接，从不回答
            string url = Member.BaseUrl;
            Member.BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/api/traydock";
            try
            {
                var sw = Stopwatch.StartNew();
                using (var f = new MemberForm()) { f.Show(); Assert.InRange(sw.ElapsedMilliseconds, 0, 3000); }
            }
            finally { l.Stop(); Member.BaseUrl = url; }
        }

        [Fact]
        public void RecoveryCodeMovesTheAccountToAnotherMachineOnce()
        {
            string err;
            Assert.True(Member.Sync(out err), err);
            string mid = Member.Info.Mid;
            string code = Member.IssueRecovery(out err);
            Assert.StartsWith(mid + "-", code);

            // 另一台机器：同一个 exe，Mono 注册表里换一个 MachineGuid，机器码就不同
            string other = Exe.NewDir(true);
            // Mono reads its registry from MONO_REGISTRY_PATH, and the child inherits the
            // variable. It therefore sees a fresh MachineGuid and derives a different machine
            // code.
            string reg = Path.Combine(other, "reg", "LocalMachine", "software", "microsoft", "cryptography");
            Directory.CreateDirectory(reg);
            File.WriteAllText(Path.Combine(reg, "values.xml"),
                "<values><value name=\"MachineGuid\" type=\"string\">" + Guid.NewGuid() + "</value></values>");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(other, "reg"));
            try { Exe.Run(other, "--member-url=" + Member.BaseUrl + " --rec-apply=" + code); }
            finally { Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null); }

            Assert.Contains("rec-apply True", Exe.Diag(other));
            var moved = new JavaScriptSerializer().Deserialize<Member.Persist>(
                File.ReadAllText(Path.Combine(other, "data", "member.json")));
            Assert.Equal(mid, moved.Mid);
            Assert.NotEqual(Member.MachineCode, moved.Mc);

            // The move used up the code on the server, and a made-up code with the right mid
            // prefix is also refused.
            Assert.False(Member.ApplyRecovery(code, out err));                  // 只能用一次
            Assert.False(Member.ApplyRecovery(mid + "-AAAA-BBBB", out err));    // 编的码
        }
    }
}
