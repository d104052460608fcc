/*
 * Exercises the native player through the same calls the main form makes. Each test gets a fresh
 * shown form whose docked panel handle hosts the video, creates a player context on it, loads a
 * clip, and then polls state, time, tracks and end events while pumping the window message loop.
 * The shared clip is generated once with the ffmpeg command line and reused by the tests. The file
 * named by PTT_WAVEOUT_FILE is where the tests read back the audio output as bytes, and screen
 * captures of the host panel measure the shape of the drawn picture.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ProIPTVPlayer;
using Xunit;

namespace PlayTimeTwoo.Tests
{
    /// <summary>
    /// MpvNative as MainForm drives it: a video host panel's handle, LoadFile, PollEvents and the
    /// state getters, on the win32 and ffmpeg stand-ins.
    /// </summary>
    public class PlayerTests : IDisposable
    {
        /// <summary>
        /// Being static, the clip is built once when the class is first used, and MakeClip skips
        /// the work entirely if the file already exists.
        /// </summary>
        private static readonly string Clip = MakeClip();
        private readonly Form form = new Form { Width = 640, Height = 400 };
        private readonly Panel host = new Panel { Dock = DockStyle.Fill };
        private readonly IntPtr ctx;
        /// <summary>
        /// A new empty temp file per test, so size and content checks see only that test's sound.
        /// </summary>
        private readonly string wave = Path.GetTempFileName();

        public PlayerTests()
        {
            Environment.SetEnvironmentVariable("PTT_WAVEOUT_FILE", wave);
            form.Controls.Add(host);
            // Showing the form gives the panel an on-screen window, which PictureRatio needs
            // because it copies pixels from the screen.
            form.Show();
            ctx = MpvNative.Create(host.Handle, StreamRelay.UserAgent);
            Assert.NotEqual(IntPtr.Zero, ctx);
            MpvNative.SetProp(ctx, "live", "no");
        }

        public void Dispose()
        {
            MpvNative.Destroy(ctx);
            MpvNative.SetProp(ctx, "pause", "no");
            MpvNative.SetVolume(ctx, 100);
            MpvNative.SetProp(ctx, "sid", "no");
            form.Dispose();
        }

        /// <summary>4 s of test picture, audioSec s of a 440 Hz tone (eng) and one Turkish subtitle cue.</summary>
        private static string MakeClip(string name = "clip.mkv", int audioSec = 4)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ptt-clip");
            Directory.CreateDirectory(dir);
            string clip = Path.Combine(dir, name);
            // Files are cached by name, so clip.mkv and short-audio.mkv are each built only once.
            if (File.Exists(clip)) return clip;
            // A single cue running from 0 to 4 s, muxed below as a subrip track tagged tur.
            File.WriteAllText(Path.Combine(dir, "s.srt"), "1\n00:00:00,000 --> 00:00:04,000\nMerhaba dünya\n");
            // Maps three streams: the lavfi test picture, the lavfi sine tone and the srt file.
            // The picture always lasts 4 s, while the tone's length follows audioSec.
            var p = Process.Start(new ProcessStartInfo("ffmpeg", "-y -loglevel error -f lavfi -i testsrc=size=320x240:rate=25:duration=4 " +
                "-f lavfi -i sine=frequency=440:duration=" + audioSec + " -i \"" + Path.Combine(dir, "s.srt") + "\" -map 0 -map 1 -map 2 -c:v mpeg4 -c:a aac " +
                "-c:s srt -metadata:s:a:0 language=eng -metadata:s:s:0 language=tur \"" + clip + "\"") { UseShellExecute = false });
            p.WaitForExit();
            return clip;
        }

        /// <summary>
        /// Unlike TestEnv.WaitUntil, this pumps the form's messages each round, so the player's
        /// window keeps being served while the test waits. It checks every 50 ms and returns false
        /// after ms milliseconds.
        /// </summary>
        private bool Poll(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                if (cond()) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        [Fact]
        public void PlaysAFileToTheEndWithItsTracksAndSound()
        {
            MpvNative.LoadFile(ctx, Clip);
            bool loaded = false; int end = -1;
            // loaded is OR-ed in because a load flag seen on one poll would otherwise be lost on
            // the next. end is simply overwritten on each call.
            Assert.True(Poll(() => { bool l; MpvNative.PollEvents(ctx, out l, out end); loaded |= l; return MpvNative.GetState(ctx) == 3; }, 20000));
            Assert.True(loaded);
            // Tolerance accepts a length within 100 ms of the clip's 4 s.
            Assert.Equal(4000, MpvNative.GetLengthMs(ctx), new Tolerance(100));
            string tracks = MpvNative.GetTracksJson(ctx);
            Assert.Contains("\"type\":\"audio\",\"lang\":\"eng\"", tracks);
            Assert.Contains("\"type\":\"sub\",\"lang\":\"tur\",\"title\":\"\",\"codec\":\"subrip\"", tracks);
            Assert.True(Poll(() => { bool l; MpvNative.PollEvents(ctx, out l, out end); return end >= 0; }, 20000));
            Assert.Equal(0, end);
            // The wave check after this one accepts 672000 to 864000 bytes, that is, 192000 bytes
            // per second (48000 × 2 channels × 2 bytes) times 3.5 and 4.5 s.
            Assert.Equal(5, MpvNative.GetState(ctx));
            // 4 s of 48 kHz stereo 16-bit reached the waveOut device.
            Assert.InRange(new FileInfo(wave).Length, 192000 * 7 / 2, 192000 * 9 / 2);
        }

        [Fact]
        public void PauseHoldsTheClockAndVolumeZeroSilences()
        {
            // Volume is set to zero before loading, so every sample that reaches the wave file
            // must be zero.
            MpvNative.SetVolume(ctx, 0);
            MpvNative.LoadFile(ctx, Clip);
            Assert.True(Poll(() => MpvNative.GetTimeMs(ctx) > 500, 20000));
            MpvNative.SetProp(ctx, "pause", "yes");
            Assert.Equal(4, MpvNative.GetState(ctx));
            long t = MpvNative.GetTimeMs(ctx);
            Thread.Sleep(1000);
            // Over one second of pause the clock may move by at most 60 ms.
            Assert.Equal(t, MpvNative.GetTimeMs(ctx), new Tolerance(60));
            MpvNative.SetProp(ctx, "pause", "no");
            Assert.True(Poll(() => MpvNative.GetTimeMs(ctx) > t + 500, 5000));
            byte[] pcm = File.ReadAllBytes(wave);
            Assert.NotEmpty(pcm);
            // Every byte must be zero, whereas the 440 Hz tone at normal volume would produce
            // nonzero samples.
            Assert.All(pcm, b => Assert.Equal(0, b));
        }

        [Fact]
        public void SeekWhilePausedRestartsWithOneDisplayAndAudioThread()
        {
            MpvNative.LoadFile(ctx, Clip);
            Assert.True(Poll(() => MpvNative.GetTimeMs(ctx) > 500, 20000));
            MpvNative.SetProp(ctx, "pause", "yes");
            // Seeks while paused. The poll then requires both the exact 2000 ms position and the
            // paused state at the same time.
            MpvNative.SetTimeMs(ctx, 2000);
            Assert.True(Poll(() => MpvNative.GetTimeMs(ctx) == 2000 && MpvNative.GetState(ctx) == 4, 20000));
            MpvNative.SetProp(ctx, "pause", "no");
            Assert.True(Poll(() => MpvNative.GetTimeMs(ctx) > 2500, 5000));
            // Counting threads by name shows that the seek and resume did not leave an extra
            // display loop running.
            Assert.Equal(1, Threads("ff-display"));
            // The audio loop, and the thread the waveOut stand-in starts from it.
            Assert.Equal(2, Threads("ff-audio"));
        }

        /// <summary>Threads of this process with that name, as Mono names them for the system.</summary>
        private static int Threads(string name)
        {
            // Reads the comm file of each thread directory under the Linux /proc/self/task, where
            // comm holds the thread's name.
            return Directory.GetDirectories("/proc/self/task").Count(t => File.ReadAllText(Path.Combine(t, "comm")).Trim() == name);
        }

        [Fact]
        public void AudioEndingBeforeTheVideoLetsThePictureRunToTheEnd()
        {
            // Audio lasts 1 s while the picture lasts 4 s.
            MpvNative.LoadFile(ctx, MakeClip("short-audio.mkv", 1));
            int end = -1; long t = 0;
            // t keeps the highest time seen, so a clock that resets when playback ends does not
            // hide how far it got.
            Assert.True(Poll(() => { bool l; MpvNative.PollEvents(ctx, out l, out end); t = Math.Max(t, MpvNative.GetTimeMs(ctx)); return end >= 0; }, 20000));
            Assert.Equal(0, end);
            // 3500 to 4500 ms means the picture ran to about its full 4 s instead of stopping with
            // the audio at 1 s.
            Assert.InRange(t, 3500, 4500);
        }

        [Fact]
        public void ChosenTextSubtitleIsShownAtItsTime()
        {
            MpvNative.LoadFile(ctx, Clip);
            // Tracks are listed only once the file is open, so the subtitle is selected after they
            // appear.
            Assert.True(Poll(() => MpvNative.GetTracksJson(ctx).Contains("\"sub\""), 20000));
            // The clip has one subtitle track. This test turns it on with "0" and later turns
            // subtitles off with "no", after which the text must be empty.
            MpvNative.SetProp(ctx, "sid", "0");
            Assert.True(Poll(() => MpvNative.GetSubtitleText(ctx) == "Merhaba dünya", 20000));
            MpvNative.SetProp(ctx, "sid", "no");
            Assert.Equal("", MpvNative.GetSubtitleText(ctx));
        }

        [Fact]
        public void ChosenAspectReshapesThePictureAndAutoRestoresIt()
        {
            MpvNative.LoadFile(ctx, Clip);
            // The clip is 320x240, so the drawn area should measure 4/3 ≈ 1.33 when aspect follows
            // the file. The 0.1 margin absorbs rounding when the picture is scaled into the panel.
            Assert.True(Poll(() => Math.Abs(PictureRatio() - 4 / 3.0) < 0.1, 20000));
            MpvNative.SetAspect(ctx, "2.35:1");
            Assert.True(Poll(() => Math.Abs(PictureRatio() - 2.35) < 0.1, 20000));
            MpvNative.SetAspect(ctx, "auto");
            Assert.True(Poll(() => Math.Abs(PictureRatio() - 4 / 3.0) < 0.1, 20000));
        }

        /// <summary>Width over height of the part of the video host that is not black on screen.</summary>
        private double PictureRatio()
        {
            // The bitmap is the panel's client size, and the capture starts at the panel's
            // top-left corner in screen coordinates.
            using (var shot = new Bitmap(host.Width, host.Height))
            {
                using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(host.PointToScreen(Point.Empty), Point.Empty, host.Size);
                int l = shot.Width, r = -1, t = shot.Height, b = -1;
                for (int y = 0; y < shot.Height; y++)
                    for (int x = 0; x < shot.Width; x++)
                    {
                        Color c = shot.GetPixel(x, y);
                        // Pixels with R+G+B under 60 count as black bars. The loop grows a
                        // bounding box around everything brighter.
                        if (c.R + c.G + c.B < 60) continue;
                        l = Math.Min(l, x); r = Math.Max(r, x); t = Math.Min(t, y); b = Math.Max(b, y);
                    }
                // If no bright pixel was found, r stays -1 and the result is 0. Otherwise, for
                // example, a box 640 wide and 272 high gives 640/272 ≈ 2.35.
                return r < 0 ? 0 : (r - l + 1) / (double)(b - t + 1);
            }
        }

        [Fact]
        public void AMissingFileEndsAsUnplayable()
        {
            // A random name in the temp folder, so the file does not exist.
            MpvNative.LoadFile(ctx, Path.Combine(Path.GetTempPath(), "yok-" + Guid.NewGuid().ToString("N") + ".mkv"));
            int end = -1;
            Assert.True(Poll(() => { bool l; MpvNative.PollEvents(ctx, out l, out end); return end >= 0; }, 20000));
            Assert.Equal(4, end);
        }

        /// <summary>
        /// Lets Assert.Equal accept values within ±d. GetHashCode is constant because values that
        /// compare equal must hash alike, and nearby values could not share a hash any other way.
        /// </summary>
        private sealed class Tolerance : System.Collections.Generic.IEqualityComparer<long>
        {
            private readonly long d;
            public Tolerance(long d) { this.d = d; }
            public bool Equals(long a, long b) { return Math.Abs(a - b) <= d; }
            public int GetHashCode(long a) { return 0; }
        }
    }
}
