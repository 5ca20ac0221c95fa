using System.IO;
using Xunit;

namespace TrayDock.Tests
{
    // The stand-in publishes the built TrayDock.exe as version 1.51 (latest.json with its sha256).
    public class UpdateServer : StandInServer
    {
        public UpdateServer() : base("--release 1.51 --package \"" + Exe.Built + "\"") { }
    }

    public class UpdateTests : IClassFixture<UpdateServer>
    {
        readonly UpdateServer _srv;
        public UpdateTests(UpdateServer srv) { _srv = srv; }

        [Fact]
        public void IsNewerComparesNumberByNumber()
        {
            // Versions compare part by part as numbers, so a bare 2 still beats 1.50 on its first
            // part, and an empty version is never newer.
            Assert.True(UpdateSupport.IsNewer("1.51", "1.50"));
            Assert.False(UpdateSupport.IsNewer("1.50", "1.50"));
            Assert.False(UpdateSupport.IsNewer("1.9", "1.50"));     // 9 < 50，不按字符串比
            Assert.True(UpdateSupport.IsNewer("2", "1.50"));
            Assert.False(UpdateSupport.IsNewer("", "1.50"));
        }

        [Fact]
        public void ResolveJoinsARelativeUrlToTheManifestHost()
        {
            // A relative url is joined to the manifest's folder; an absolute one is kept whole,
            // scheme and port included.
            Assert.Equal("http://127.0.0.1:1/update/TrayDock.exe",
                UpdateSupport.Resolve("http://127.0.0.1:1/update/latest.json", "TrayDock.exe"));
            Assert.Equal("https://127.0.0.1:2/a.exe", UpdateSupport.Resolve("http://127.0.0.1:1/update/latest.json", "https://127.0.0.1:2/a.exe"));
        }

        [Fact]
        public void FetchReadsTheManifestAndRejectsOneWithoutUrl()
        {
            string err;
            UpdateSupport.UpdateInfo info = UpdateSupport.Fetch(_srv.Url + "/update/latest.json", out err);
            Assert.NotNull(info);
            Assert.Equal("1.51", info.version);
            Assert.Equal(_srv.Url + "/update/TrayDock.exe", info.url);
            Assert.Equal(UpdateSupport.Sha256(Exe.Built), info.sha256);

            // A manifest written into Files appears under /update/; without url, Fetch returns
            // null and names the missing field in err.
            File.WriteAllText(Path.Combine(_srv.Files, "nourl.json"), "{\"version\":\"1.52\"}");
            Assert.Null(UpdateSupport.Fetch(_srv.Url + "/update/nourl.json", out err));
            Assert.Contains("url", err);
        }

        [Theory]
        [InlineData("0000000000000000000000000000000000000000000000000000000000000000")]
        [InlineData("")]                                                            // 清单没写 sha256
        public void DownloadAndApplyRefusesAWrongOrMissingSha256(string sha256)
        {
            string err;
            UpdateSupport.UpdateInfo info = UpdateSupport.Fetch(_srv.Url + "/update/latest.json", out err);
            // Each case's value overwrites the fetched digest before download. Afterwards neither
            // a staged TrayDock.new.exe nor a .old beside the running exe may exist.
            info.sha256 = sha256;
            Assert.False(UpdateSupport.DownloadAndApply(info, out err));
            Assert.Contains("sha256", err);
            Assert.False(File.Exists(Path.Combine(Store.Dir, "update", "TrayDock.new.exe")));
            Assert.False(File.Exists(System.Windows.Forms.Application.ExecutablePath + ".old"));
        }
    }
}
