/*
 * Runs the updater's public calls against a small manifest server on a free loopback port that
 * PTT_UPDATE_URL points at. The server thread records each request in a queue and answers every
 * path with the manifest the current test put in the field, returning 200 only for /version.json
 * and 404 otherwise. Each manifest is built so that one check fails, so the tests assert on the
 * returned message and on whether any further request follows.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ProIPTVPlayer;
using Xunit;

namespace PlayTimeTwoo.Tests
{
    /// <summary>
    /// Updater's public calls against a manifest server on 127.0.0.1 that PTT_UPDATE_URL points at.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private const string Hash = "3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b8550";
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Filled by the server thread and taken with timeouts by the tests to see whether a
        /// request was made.
        /// </summary>
        private readonly BlockingCollection<HttpListenerRequest> requests = new BlockingCollection<HttpListenerRequest>();
        /// <summary>
        /// Set by the test before it calls the updater, and read by the server thread on each
        /// request.
        /// </summary>
        private string manifest;

        public UpdaterTests()
        {
            TestEnv.Ensure();
            int port = TestEnv.FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Environment.SetEnvironmentVariable("PTT_UPDATE_URL", "http://127.0.0.1:" + port + "/version.json");
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = listener.GetContext();
                        requests.Add(c.Request);
                        byte[] b = Encoding.UTF8.GetBytes(manifest);
                        c.Response.StatusCode = c.Request.Url.AbsolutePath == "/version.json" ? 200 : 404;
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
            // Cleared so later callers do not reach the closed listener.
            Environment.SetEnvironmentVariable("PTT_UPDATE_URL", null);
        }

        private static string Manifest(string version, string ffZip, string ffSha)
        {
            // ffZip and ffSha are the component fields the tests vary, and every other field is
            // the same in each manifest.
            return "{\"version\":\"" + version + "\",\"zip\":\"app.zip\",\"sha256\":\"" + Hash + "\",\"size\":100," +
                "\"ffVersion\":\"7.1\",\"ffZip\":\"" + ffZip + "\",\"ffSha256\":\"" + ffSha + "\",\"ffSize\":100," +
                "\"signature4\":\"" + Convert.ToBase64String(new byte[384]) + "\"}";
        }

        [Fact]
        public void SilentCheckAsksTheServerWithTheHardwareCode()
        {
            manifest = Manifest("1.9.0", "ff.zip", Hash);
            using (var f = new Form())
                new Updater(f).CheckAsync(false);
            HttpListenerRequest r;
            Assert.True(requests.TryTake(out r, 20000));
            string code = AppInfo.GetHardwareCode(0);
            Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", code);
            Assert.Equal(code, r.QueryString["hwcode"]);
            Assert.Equal("1.8.96", r.QueryString["v"]);
            Assert.Equal("Bearer " + code, r.Headers["Authorization"]);
            // The newer version's signature does not verify, so nothing is downloaded.
            Assert.False(requests.TryTake(out r, 1500));
        }

        [Fact]
        public async Task UnsignedManifestInstallsNothing()
        {
            manifest = Manifest("1.9.0", "ff.zip", Hash);
            string result = await Updater.InstallComponentAsync("ffmpeg", null);
            Assert.Equal("Video motoru bildirimi doğrulanamadı (imza geçersiz).", result);
            HttpListenerRequest r;
            Assert.True(requests.TryTake(out r, 1000));
            Assert.Equal("/version.json", r.Url.AbsolutePath);
            // No second request arrives, so the install stopped after fetching the manifest.
            Assert.False(requests.TryTake(out r, 500));
            Assert.False(File.Exists(Path.Combine(FfmpegManager.UserDir, "ffmpeg.exe")));
        }

        [Fact]
        public async Task MissingOrBadComponentFieldsAndAnUnreachableServer()
        {
            manifest = Manifest("1.9.0", "", Hash);
            // An empty ffZip counts as missing component information.
            Assert.Equal("Video motoru bilgisi sunucuda bulunamadı.", await Updater.InstallFfmpegAsync(null));
            manifest = Manifest("1.9.0", "ff.zip", "abc");
            // A hash that is not a full hex digest gets the same message.
            Assert.Equal("Video motoru bilgisi sunucuda bulunamadı.", await Updater.InstallComponentAsync("ffmpeg", null));
            // Points at a port with nothing listening, so fetching fails and the call returns the
            // failure prefix checked here.
            Environment.SetEnvironmentVariable("PTT_UPDATE_URL", "http://127.0.0.1:" + TestEnv.FreePort() + "/version.json");
            Assert.StartsWith("Video motoru indirilemedi: ", await Updater.InstallComponentAsync("yt", null));
        }
    }
}
