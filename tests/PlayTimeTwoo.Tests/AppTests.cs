using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace PlayTimeTwoo.Tests
{
    public class AppTests
    {
        private static readonly string BuildDir = Path.GetDirectoryName(typeof(ProIPTVPlayer.MainForm).Assembly.Location);

        /// <summary>
        /// /apply-update, as Updater starts the extracted copy: waits for the old process (already
        /// gone here), copies its own folder over the install folder and starts the program there.
        /// </summary>
        [Fact]
        public void ApplyUpdateCopiesTheBuildAndStartsTheCopy()
        {
            string stage = Path.Combine(Path.GetTempPath(), "ptt-stage-" + Guid.NewGuid().ToString("N"));
            string target = Path.Combine(Path.GetTempPath(), "ptt-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            foreach (string f in new[] { "PlayTimeTwoo.exe", "PlayTimeTwoo.exe.config", "Microsoft.Web.WebView2.WinForms.dll", "libwin32stub.so", "ffmpeg/ffmpeg.exe" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(stage, f)));
                File.Copy(Path.Combine(BuildDir, f), Path.Combine(stage, f));
            }
            File.WriteAllText(Path.Combine(target, "PlayTimeTwoo.exe"), "old");
            Process done = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            done.WaitForExit();

            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(stage, "PlayTimeTwoo.exe") + "\" /apply-update \"" + target + "\" " + done.Id) { UseShellExecute = false };
            using (Process p = Process.Start(psi)) Assert.True(p.WaitForExit(60000));

            Assert.Equal(File.ReadAllBytes(Path.Combine(stage, "PlayTimeTwoo.exe")), File.ReadAllBytes(Path.Combine(target, "PlayTimeTwoo.exe")));
            Assert.True(File.Exists(Path.Combine(target, "ffmpeg", "ffmpeg.exe")));
            // The copy in the install folder is started; it is found by its command line and ended.
            string copy = Path.Combine(target, "PlayTimeTwoo.exe");
            int pid = 0;
            Assert.True(TestEnv.WaitUntil(() => (pid = FindProcess(copy)) != 0, 20000));
            try { Process.GetProcessById(pid).Kill(); } catch { }
        }

        /// <summary>
        /// The main window starts the relay on its fixed port when it loads and stops it on close.
        /// </summary>
        [Fact]
        public void MainWindowRunsTheRelayWhileOpen()
        {
            TestEnv.Ensure();
            var form = new ProIPTVPlayer.MainForm();
            form.Show();
            Application.DoEvents();
            Assert.Equal("Pro Play Star v.2027", form.Text);
            using (var wc = new WebClient())
                Assert.StartsWith("{\"vod\":", wc.DownloadString("http://127.0.0.1:" + ProIPTVPlayer.MainForm.RelayPort + "/stats"));
            form.Close();
            Application.DoEvents();
            Assert.ThrowsAny<WebException>(() => new WebClient().DownloadString("http://127.0.0.1:" + ProIPTVPlayer.MainForm.RelayPort + "/stats"));
        }

        private static int FindProcess(string arg)
        {
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                try { if (File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0').Contains(arg)) return pid; } catch { }
            }
            return 0;
        }
    }
}
