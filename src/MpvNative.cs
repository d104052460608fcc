/*
 * Plays a stream through an external ffmpeg process that writes fixed-size BGR24 frames to stdout,
 * 48 kHz stereo PCM to a named pipe and, for a chosen text subtitle, WebVTT to a second pipe. Live
 * HTTP feeds that are not playlists are downloaded into a memory queue and fed to ffmpeg's stdin
 * after a short pre-buffer. Worker threads fill a ring of pinned frame buffers, pace them against
 * the waveOut play position or a stopwatch, and draw them with GDI into a child window. Create
 * comes first; LoadFile replaces the single session, and seeks or track changes kill ffmpeg so the
 * session loop restarts it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace ProIPTVPlayer
{
    // Player motoru: ffmpeg pipeline (rawvideo BGR24 goruntu + s16le 48k stereo ses, winmm waveOut).
    // Goruntu ses saatine (ses yoksa duvar saatine) gore 25 fps gosterilir. ffmpeg bulunamazsa Create 0 doner.
    internal static class MpvNative
    {
        /// <summary>
        /// Output frame size that ffmpeg scales and pads every picture to; the smaller size is used
        /// when PcPerf.LowEnd is set. Present and the bitmap header rely on exactly this size.
        /// </summary>
        private static readonly int FW = PcPerf.LowEnd ? 848 : 1280;
        private static readonly int FH = PcPerf.LowEnd ? 480 : 720;
        /// <summary>
        /// Bytes in one BGR24 frame, three per pixel: 1280 × 720 × 3 = 2,764,800, or 848 × 480 × 3
        /// = 1,221,120 in low-end mode. VideoRead passes a frame on only once this many bytes have
        /// arrived.
        /// </summary>
        private static readonly int FrameBytes = FW * FH * 3;
        /// <summary>
        /// Display turns a frame count into time as index / Fps, and BuildArgs passes it to the
        /// fps filter.
        /// </summary>
        private const double Fps = 25;
        /// <summary>
        /// One waveOut block: 48000 samples × 2 channels × 2 bytes = 192,000 bytes per second, so
        /// 9600 bytes is 50 ms of sound, and eight blocks let up to 400 ms sit queued on the
        /// device.
        /// </summary>
        private const int AudioBufBytes = 9600;
        private const int AudioBufCount = 8;
        /// <summary>
        /// Properties set through SetProp, SetVolume and SetAspect; LoadFile reads them when a
        /// session starts, so most of them take effect on the next stream.
        /// </summary>
        private static readonly Dictionary<string, string> props = new Dictionary<string, string>();

        /// <summary>
        /// Returns the stored value for k, or d when it was never set.
        /// </summary>
        private static string P(string k, string d)
        {
            string v;
            lock (props) return props.TryGetValue(k, out v) ? v : d;
        }

        #region native pencere

        /// <summary>
        /// Win32 window style, raster operation and stretch mode constants used by CreateWindowEx,
        /// PatBlt, StretchDIBits and SetStretchBltMode.
        /// </summary>
        private const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, SS_BLACKRECT = 0x4;
        private const uint BLACKNESS = 0x42, SRCCOPY = 0xCC0020, BI_RGB = 0, DIB_RGB_COLORS = 0;
        private const int COLORONCOLOR = 3, HALFTONE = 4;

        private static IntPtr parentWnd = IntPtr.Zero;       // yeni native penceresinin ebeveyni (video hostu)
        private static IntPtr childWnd = IntPtr.Zero;        // ebeveyne tam dolan native video penceresi
        /// <summary>
        /// Last parent client size seen by Present; -1 makes the first Present size the child
        /// window and clear it.
        /// </summary>
        private static int lastPw = -1, lastPh = -1;
        private static volatile bool forceClear = true;      // ilk / yeniden boyutlanmada tum hostu bastan sil
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(int ex, string cls, string name, int style,
            int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
        [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool MoveWindow(IntPtr h, int x, int y, int w, int ht, bool repaint);
        [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(IntPtr dc, int mode);
        [DllImport("gdi32.dll")] private static extern int StretchDIBits(IntPtr dc, int xd, int yd, int wd, int hd,
            int xs, int ys, int ws, int hs, IntPtr bits, ref BITMAPINFOHEADER bmi, uint usage, uint rop);
        [DllImport("gdi32.dll")] private static extern bool PatBlt(IntPtr dc, int x, int y, int w, int h, uint rop);
        [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int L, T, R, B; }

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public uint biSize; public int biWidth, biHeight;
            public short biPlanes, biBitCount; public uint biCompression, biSizeImage;
            public int biXPels, biYPels; public uint biClrUsed, biClrImportant;
        }

        #endregion

        #region ses: winmm waveOut

        /// <summary>
        /// WinMM playback calls used by AudioLoop, Pause, Play and ClockSec.
        /// </summary>
        [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr h, uint dev, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, uint flags);
        [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveOutPause(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveOutRestart(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveOutGetPosition(IntPtr h, ref MMTIME t, int size);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Mirrors the native wave format structure; AudioLoop fills it for 16-bit stereo PCM at 48
        /// kHz.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEFORMATEX { public ushort wFormatTag, nChannels; public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize; }
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR { public IntPtr lpData; public uint dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser; public uint dwFlags, dwLoops; public IntPtr lpNext, reserved; }
        /// <summary>
        /// Only the type tag and the byte count are used; the size is fixed at 12 bytes to match
        /// the length ClockSec passes to waveOutGetPosition.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 12)]
        private struct MMTIME { [FieldOffset(0)] public uint wType; [FieldOffset(4)] public uint cb; }   // TIME_BYTES

        #endregion

        #region pencere

        /// <summary>
        /// Returns a non-zero token (always 1) when the child window was made, and zero when ffmpeg
        /// is missing or window creation fails. The other members take the token, but only LoadFile
        /// checks it for zero. The frame ring is allocated here once and kept afterwards.
        /// </summary>
        public static IntPtr Create(IntPtr windowHandle, string userAgent)
        {
            // ffmpeg yoksa 0 doner
            if (FfmpegManager.FindFfmpeg() == null) return IntPtr.Zero;
            lock (props) props["user-agent"] = userAgent ?? "";
            try { timeBeginPeriod(1); } catch { }    // kare pacing'i 16 ms timer baskisindan kurtar
            parentWnd = windowHandle;
            RECT rc;
            int w = 640, h = 360;
            // The child starts at the parent's client size, at least 1×1, or at 640×360 if that
            // size cannot be read; Present resizes it later whenever the parent changes.
            if (GetClientRect(windowHandle, out rc)) { w = Math.Max(1, rc.R - rc.L); h = Math.Max(1, rc.B - rc.T); }
            // ebeveyni tam dolduran native pencere: kareler buraya GDI ile blit edilir
            childWnd = CreateWindowEx(0, "Static", "", WS_CHILD | WS_VISIBLE | SS_BLACKRECT, 0, 0, w, h, windowHandle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            // Resetting the remembered size makes the next Present resize the new child and paint
            // it black.
            lastPw = -1; lastPh = -1; forceClear = true;
            EnsureRing();
            return childWnd != IntPtr.Zero ? new IntPtr(1) : IntPtr.Zero;
        }

        /// <summary>
        /// Stops the current session (ffmpeg, download, pipes) and destroys the child window; the
        /// pinned frame ring stays allocated for a later Create.
        /// </summary>
        public static void Destroy(IntPtr ctx)
        {
            StopCur();
            // The field is cleared before DestroyWindow because Present reads childWnd at the
            // start of each draw and returns early when it is zero.
            IntPtr c = childWnd; childWnd = IntPtr.Zero;
            if (c != IntPtr.Zero) { try { DestroyWindow(c); } catch { } }
        }

        #endregion

        #region oturum ve doku

        /// <summary>
        /// FIFO of downloaded chunks between Download, which adds, and Feed, which takes. Bytes is
        /// the running total of queued bytes; it changes only under the lock but is read without it
        /// for buffer estimates and back-pressure.
        /// </summary>
        private sealed class ByteQ
        {
            private readonly Queue<byte[]> q = new Queue<byte[]>();
            private readonly object lk = new object();
            public long Bytes;
            public void Add(byte[] b) { lock (lk) { q.Enqueue(b); Bytes += b.Length; Monitor.PulseAll(lk); } }
            /// <summary>
            /// Waits at most once, for up to waitMs, when the queue is empty, then returns the
            /// oldest chunk or null if it is still empty; a waitMs of zero never blocks.
            /// </summary>
            public byte[] Take(int waitMs)
            {
                lock (lk)
                {
                    if (q.Count == 0 && waitMs > 0) Monitor.Wait(lk, waitMs);
                    if (q.Count == 0) return null;
                    byte[] b = q.Dequeue(); Bytes -= b.Length; return b;
                }
            }
        }
        /// <summary>
        /// One audio or subtitle stream as listed in ffmpeg's stderr header; Lang is the code in
        /// parentheses after the stream number and may be empty.
        /// </summary>
        private sealed class Trk
        {
            public string Lang = "", Codec = "", Title = "";
            public int Channels;
            public bool Forced;
            public bool IsText { get { return Codec == "subrip" || Codec == "ass" || Codec == "ssa" ||
                    Codec == "mov_text" || Codec == "webvtt" || Codec == "text"; } }   // goruntu (pgs/dvd/dvb) metin sayilmaz
        }
        /// <summary>
        /// Subtitle cue whose Start and End are on the session timeline in milliseconds, already
        /// shifted by the seek base of its run.
        /// </summary>
        private sealed class Cue { public long Start, End; public string Text = ""; }
        /// <summary>
        /// State of one LoadFile call, shared by the session thread and the worker threads of each
        /// ffmpeg run; the flags are volatile because each is written on one thread and polled on
        /// others. Stop ends everything, and RestartReq makes Run start ffmpeg again within the
        /// same session.
        /// </summary>
        private sealed class Sess
        {
            public string Url, Ua, Aspect;
            public bool Live;
            public double TargetSec;
            public volatile bool Stop, Connected, Started, Ended, Failed, Gating, GateDone, AttDone, RestartReq, NoAudio, NoAudioHint, StreamsDone, LangChecked,
                AudioStarted, UseWall, LoadedReported;
            public long BaseMs;              // ffmpeg ciktisindaki yerel t=0'in sure zaman cizgisindeki konumu
            /// <summary>
            /// Length from the Duration line; 0 for live streams or until it is known.
            /// </summary>
            public long LengthMs;
            public Process Proc;
            public HttpWebRequest Req;
            public ByteQ Q;
            /// <summary>
            /// Bytes received since DlStart; together with Q.Bytes it drives the BufferedSec
            /// estimate.
            /// </summary>
            public long DlBytes;
            public DateTime DlStart = DateTime.UtcNow;
            public NamedPipeServerStream SubPipe, AudioPipe;
            public volatile List<Trk> Audios = new List<Trk>(), Subs = new List<Trk>();   // ffmpeg stderr'dan
            public volatile int Sid = -2;    // -2 otomatik sec, -1 kapali, >=0 sec
            public volatile int PipeSid = -1;        // boruya giden metin altyazi
            /// <summary>
            /// Aid of -1 means automatic, which BuildArgs maps to the first audio stream. ExitCode
            /// stays -1 until ffmpeg has exited once.
            /// </summary>
            public int Aid = -1, ExitCode = -1;
            public readonly List<Cue> Cues = new List<Cue>();
            public DateTime LastPresent = DateTime.UtcNow;
            public Stopwatch Wall = new Stopwatch();
            /// <summary>
            /// Last position read from the waveOut device, in seconds; the stopwatch counts on from
            /// it once it becomes the clock.
            /// </summary>
            public double AudioSec;
            /// <summary>
            /// waveOut handle while AudioLoop is playing, otherwise zero; read and written only
            /// under WaveLock so ClockSec, Pause and Play never call into a closed device.
            /// </summary>
            public IntPtr Wave;
            public readonly object WaveLock = new object();
            /// <summary>
            /// Set when the session thread finishes; the next LoadFile waits on it before starting
            /// its own ffmpeg.
            /// </summary>
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
        }

        /// <summary>
        /// The one session the public methods act on; replaced under curLock by LoadFile and
        /// cleared by StopCur.
        /// </summary>
        private static Sess cur;
        private static readonly object curLock = new object();
        /// <summary>
        /// Ring bookkeeping: freeIdx holds buffer indexes VideoRead may fill and readyIdx holds
        /// filled frames waiting for Display, each paired with a semaphore counting its entries.
        /// Every index is in one place at a time: free, ready, being filled, or the frame now on
        /// screen.
        /// </summary>
        private static Queue<int> freeIdx = new Queue<int>(), readyIdx = new Queue<int>();
        private static SemaphoreSlim freeSem = new SemaphoreSlim(RingN, RingN), readySem = new SemaphoreSlim(0, RingN + 2);
        /// <summary>
        /// Ten frames at 25 fps is 0.4 s of decoded video that can sit between the reader and the
        /// display.
        /// </summary>
        private const int RingN = 10;
        private static readonly object ringLock = new object();
        private static byte[][] ring;
        private static GCHandle[] pins;
        private static IntPtr[] ringPtr;

        /// <summary>
        /// Allocates the ring only once. The buffers are pinned so their fixed addresses can go
        /// straight to StretchDIBits without copying.
        /// </summary>
        private static void EnsureRing()
        {
            lock (ringLock)
            {
                if (ring != null) return;
                ring = new byte[RingN][];
                pins = new GCHandle[RingN];
                ringPtr = new IntPtr[RingN];
                for (int i = 0; i < RingN; i++)
                {
                    ring[i] = new byte[FrameBytes];
                    pins[i] = GCHandle.Alloc(ring[i], GCHandleType.Pinned);
                    ringPtr[i] = pins[i].AddrOfPinnedObject();
                }
            }
        }

        /// <summary>
        /// Called at the start of every ffmpeg run: puts all ten indexes back in the free queue and
        /// swaps in fresh semaphores, dropping frames and counts left by the previous run. The
        /// worker threads read the static semaphore fields on each wait, so they pick up the new
        /// ones.
        /// </summary>
        private static void ResetRing()
        {
            lock (ringLock)
            {
                freeIdx.Clear(); readyIdx.Clear();
                for (int i = 0; i < RingN; i++) freeIdx.Enqueue(i);
                freeSem = new SemaphoreSlim(RingN, RingN);
                readySem = new SemaphoreSlim(0, RingN + 2);
            }
        }

        /// <summary>
        /// Detaches the current session under the lock, then stops it outside the lock.
        /// </summary>
        private static void StopCur()
        {
            Sess s; lock (curLock) { s = cur; cur = null; }
            if (s != null) StopSess(s);
        }

        /// <summary>
        /// Marks the session stopped and tears down its inputs. Aborting the request ends
        /// Download's read, and killing ffmpeg ends RunFfmpeg's wait loop and the stdout and stderr
        /// readers. The session thread then finishes on its own and sets Done.
        /// </summary>
        private static void StopSess(Sess s)
        {
            s.Stop = true;
            try { if (s.Req != null) s.Req.Abort(); } catch { }
            try { if (s.Proc != null && !s.Proc.HasExited) s.Proc.Kill(); } catch { }
            // boru tutamaclarini bloke okuma calisirken kapat - okuma kopar ve tutamac bosalir
            try { if (s.AudioPipe != null) s.AudioPipe.Dispose(); } catch { }
            try { if (s.SubPipe != null) s.SubPipe.Dispose(); } catch { }
        }

        /// <summary>
        /// Starts a new session for url, replacing any current one. Settings are read from the
        /// stored properties now: live defaults to yes, start seeks only for non-live input, aid
        /// "auto" or any non-number becomes -1, and sid "no" turns subtitles off while any other
        /// value means automatic choice.
        /// </summary>
        public static void LoadFile(IntPtr ctx, string url)
        {
            if (ctx == IntPtr.Zero || string.IsNullOrEmpty(url)) return;
            Sess old; lock (curLock) { old = cur; cur = null; }
            if (old != null) StopSess(old);

            Sess s = new Sess();
            s.Url = url;
            s.Live = P("live", "yes") == "yes";
            double tgt;
            double.TryParse(P("cache-secs-target", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out tgt);
            s.TargetSec = tgt;
            s.Ua = P("user-agent", "");
            // An empty or missing user-agent falls back to a fixed default string.
            if (string.IsNullOrWhiteSpace(s.Ua)) s.Ua = "VLC/3.0.20 LibVLC/3.0.20";
            string start = P("start", "none");
            double st; int aidi;
            if (!s.Live && start != "none" && double.TryParse(start, NumberStyles.Float, CultureInfo.InvariantCulture, out st) && st > 0)
                s.BaseMs = (long)(st * 1000);
            string aid = P("aid", "auto");
            s.Aid = int.TryParse(aid, out aidi) ? aidi : -1;
            s.Sid = P("sid", "no") == "no" ? -1 : -2;
            s.Aspect = NormAspect(P("aspect", ""));

            // Published before the thread starts so state queries see the new session at once,
            // even while it waits for the old one.
            lock (curLock) cur = s;
            new Thread(() =>
            {
                try
                {
                    // Waits up to 6 s for the previous session to end so two ffmpeg processes and
                    // audio devices do not run side by side.
                    if (old != null) old.Done.WaitOne(6000);
                    Run(s);
                }
                catch { s.Failed = true; }
                finally { s.Ended = true; s.Done.Set(); }
            }) { IsBackground = true, Name = "ff-session" }.Start();
        }

        #endregion

        #region medya oynatici

        /// <summary>
        /// Turns a user aspect ratio into the form that ffmpeg's setdar filter takes, or null to
        /// keep the source ratio. Examples: "16:9" gives "16/9" and "2.35:1" gives "2.35/1";
        /// "auto", "-1", "0", empty, or anything other than two numbers gives null.
        /// </summary>
        private static string NormAspect(string r)
        {
            if (string.IsNullOrEmpty(r) || r == "-1" || r == "auto" || r == "0") return null;
            r = r.Replace(':', '/');
            return Regex.IsMatch(r, @"^\d+(\.\d+)?/\d+(\.\d+)?$") ? r : null;
        }

        private static bool IsHttp(string u) { return u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Builds a GET request with the session user-agent and 15 s connect and read timeouts,
        /// following redirects.
        /// </summary>
        private static HttpWebRequest OpenReq(string url, string ua)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = ua;
            r.Timeout = 15000; r.ReadWriteTimeout = 15000;
            r.KeepAlive = true; r.AllowAutoRedirect = true;
            r.Proxy = null;    // sistem proxy aramasini atla
            return r;
        }

        /// <summary>
        /// Session body. Live HTTP URLs without .m3u8 are downloaded here and piped into ffmpeg;
        /// everything else ffmpeg opens itself. ffmpeg is then run again after each restart
        /// request, and once more without audio if it ended before the first frame while reporting
        /// a missing stream.
        /// </summary>
        private static void Run(Sess s)
        {
            string ff = FfmpegManager.FindFfmpeg();
            if (ff == null) { s.Failed = true; return; }
            bool useBuf = s.Live && IsHttp(s.Url) && s.Url.IndexOf(".m3u8", StringComparison.OrdinalIgnoreCase) < 0;
            if (useBuf)
            {
                // Canli HTTP akisini kendimiz indirip ffmpeg'e stdin'den veriyoruz. Ilk parca #EXTM3U ise
                // gercek bir m3u8 listesidir: ffmpeg URL'yi dogrudan acar.
                Stream net = null; byte[] first = null;
                // Up to four connection attempts, 700 ms apart; an attempt fails if the response
                // or the first read throws.
                for (int att = 0; att < 4 && !s.Stop; att++)
                {
                    try
                    {
                        s.Req = OpenReq(s.Url, s.Ua);
                        net = s.Req.GetResponse().GetResponseStream();
                        first = ReadChunk(net);
                    }
                    catch { try { if (net != null) net.Close(); } catch { } net = null; Thread.Sleep(700); continue; }
                    break;
                }
                if (s.Stop) return;
                if (net == null || first == null || first.Length == 0) { try { if (net != null) net.Close(); } catch { } s.Failed = true; return; }
                // A body starting with "#EXTM3U" is a playlist, so this connection is closed and
                // ffmpeg fetches the URL with its own reconnect options.
                if (first.Length >= 7 && Encoding.ASCII.GetString(first, 0, 7) == "#EXTM3U")
                {
                    useBuf = false;   // gercek m3u8 listesi: ffmpeg dogrudan acsin
                    try { net.Close(); } catch { }
                }
                else
                {
                    s.Q = new ByteQ();
                    // BufferedSec measures the download rate from this moment.
                    s.DlStart = DateTime.UtcNow;
                    s.Connected = true;
                    new Thread(() => Download(s, net, first)) { IsBackground = true, Name = "ff-download" }.Start();
                }
            }
            // The download thread and its queue outlive each ffmpeg run, so a restart keeps
            // feeding from the data already buffered.
            for (; !s.Stop; )
            {
                RunFfmpeg(s, ff, useBuf);
                if (s.Stop) break;
                if (s.RestartReq) { s.RestartReq = false; continue; }
                // Only one retry without audio per session: NoAudio stays set, so a second failure
                // ends the loop.
                if (!s.Started && s.NoAudioHint && !s.NoAudio) { s.NoAudio = true; continue; }
                break;
            }
        }

        /// <summary>
        /// Does one Read of at most 64 KiB and returns exactly the bytes received, or null at end
        /// of stream.
        /// </summary>
        private static byte[] ReadChunk(Stream net)
        {
            byte[] buf = new byte[65536];
            int n = net.Read(buf, 0, buf.Length);
            if (n <= 0) return null;
            if (n < buf.Length) Array.Resize(ref buf, n);
            return buf;
        }

        /// <summary>
        /// Producer loop: appends chunks to the queue until stopped, reconnecting after any error
        /// or end of stream. Each good chunk resets the retry counter. Delays are 300, 600, … ms
        /// capped at 3 s, and the 12th failure in a row marks the session failed after about 19.5 s
        /// of waiting.
        /// </summary>
        private static void Download(Sess s, Stream net, byte[] first)
        {
            int rt = 0;
            s.Q.Add(first);
            s.DlBytes += first.Length;
            while (!s.Stop)
            {
                try
                {
                    if (net == null) { s.Req = OpenReq(s.Url, s.Ua); net = s.Req.GetResponse().GetResponseStream(); }
                    byte[] buf = ReadChunk(net);
                    if (buf == null) throw new IOException("eof");
                    s.Q.Add(buf);
                    s.DlBytes += buf.Length;
                    // Back-pressure follows: while more than 512 MiB is queued the loop stops
                    // reading, so memory stays bounded when ffmpeg falls behind.
                    rt = 0;
                    while (s.Q.Bytes > 512L * 1024 * 1024 && !s.Stop) Thread.Sleep(100);
                }
                catch
                {
                    try { if (net != null) net.Close(); } catch { }
                    net = null;
                    if (s.Stop) break;
                    rt++;
                    if (rt >= 12) { s.Failed = true; break; }
                    Thread.Sleep(Math.Min(3000, 300 * rt));
                }
            }
        }

        /// <summary>
        /// Estimates the seconds of media queued as queued bytes divided by the average download
        /// rate since DlStart. Example: 10 MB in 5 s is 2 MB/s, so 3 MB queued counts as 1.5 s.
        /// During the first second the elapsed time itself is returned, and a rate below 1 byte/s
        /// gives 0.
        /// </summary>
        private static double BufferedSec(Sess s)
        {
            if (s.Q == null) return 0;
            double el = (DateTime.UtcNow - s.DlStart).TotalSeconds;
            if (el < 1.0) return el;
            double rate = s.DlBytes / el;
            return rate >= 1.0 ? s.Q.Bytes / rate : 0.0;
        }

        /// <summary>
        /// Builds one ffmpeg command line with up to three outputs: raw video on stdout, PCM audio
        /// to pipeName, and WebVTT to subPipeName when it is not null. The trailing ? on each -map
        /// lets ffmpeg skip a stream the input lacks instead of failing.
        /// </summary>
        private static string BuildArgs(Sess s, bool useBuf, string pipeName, string subPipeName)
        {
            StringBuilder b = new StringBuilder();
            b.Append("-y -hide_banner -nostats -loglevel info -fflags +genpts+discardcorrupt ");
            // Live inputs get a bounded probe so playback starts sooner; files get a larger probe
            // size to find all their tracks.
            if (s.Live) b.Append("-analyzeduration 3000000 -probesize 8000000 ");
            else b.Append("-probesize 10000000 ");
            b.Append("-hwaccel auto ");   // surucu varsa gpu decode, yoksa sessizce yazilim
            if (!useBuf && IsHttp(s.Url))
                b.Append("-user_agent \"" + s.Ua.Replace("\"", "") + "\" -reconnect 1 -reconnect_streamed 1 -reconnect_delay_max 5 -rw_timeout 15000000 ");
            // Input seek to the session base: BaseMs 90500 becomes "-ss 90.5".
            if (!s.Live && s.BaseMs > 0) b.Append("-ss " + (s.BaseMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + " ");
            b.Append("-i \"" + (useBuf ? "pipe:0" : s.Url.Replace("\"", "%22")) + "\" ");

            // Video chain: deinterlace interlaced frames only, resize to an optional display aspect,
            // force 25 fps, scale down to fit FW×FH keeping the aspect, pad the rest black and
            // make pixels square. Every frame then has exactly FrameBytes bytes.
            StringBuilder vf = new StringBuilder("yadif=mode=0:deint=interlaced,");
            if (s.Aspect != null) vf.Append("setdar=" + s.Aspect + ",scale=iw*sar:ih,");
            vf.Append("fps=" + Fps + ",scale=" + FW + ":" + FH + ":force_original_aspect_ratio=decrease:flags=fast_bilinear,pad=" +
                      FW + ":" + FH + ":(ow-iw)/2:(oh-ih)/2:black,setsar=1");
            b.Append("-map 0:v:0? -an -sn -dn -vf \"" + vf + "\" -pix_fmt bgr24 -f rawvideo pipe:1 ");

            // Automatic audio (-1) maps stream 0. Audio is resampled with timestamp correction to
            // 48 kHz stereo 16-bit, the format AudioLoop opens waveOut with.
            if (!s.NoAudio) b.Append("-map 0:a:" + Math.Max(0, s.Aid) + "? -vn -sn -dn " +
                      "-af aresample=async=1:first_pts=0 -ac 2 -ar 48000 -f s16le \"\\\\.\\pipe\\" + pipeName + "\"");
            // PipeSid counts subtitle streams only, matching the order of s.Subs.
            if (subPipeName != null)
                b.Append(" -map 0:s:" + s.PipeSid + "? -vn -an -dn -c:s webvtt -flush_packets 1 -f webvtt \"\\\\.\\pipe\\" + subPipeName + "\"");
            return b.ToString();
        }

        private static Thread Th(string name, ThreadStart ts)
        {
            Thread t = new Thread(ts) { IsBackground = true, Name = name };
            t.Start();
            return t;
        }

        /// <summary>
        /// Runs one ffmpeg process with its worker threads, waits for it to exit, then shuts the
        /// workers down in order. Per-run flags, cues and the frame ring are reset first so nothing
        /// from the previous run carries over.
        /// </summary>
        private static void RunFfmpeg(Sess s, string ff, bool useBuf)
        {
            s.AttDone = false; s.NoAudioHint = false; s.StreamsDone = false;
            s.AudioStarted = false; s.UseWall = false; s.Wall.Reset(); s.AudioSec = 0;
            s.Started = false;
            lock (s.Cues) s.Cues.Clear();
            ResetRing();
            // Cue times are relative to where this run's input seek starts, so the base is
            // captured before a later Restart changes BaseMs.
            long baseAtStart = s.BaseMs;
            List<Trk> subs = s.Subs;
            // Only a selected text subtitle is piped; an image subtitle or an index outside the
            // last track list gives -1 and no subtitle output.
            int sid0 = s.Sid; s.PipeSid = sid0 >= 0 && sid0 < subs.Count && subs[sid0].IsText ? sid0 : -1;
            string subPipe = s.PipeSid >= 0 ? "ptt_s_" + Guid.NewGuid().ToString("N") : null;
            NamedPipeServerStream sp = null;
            // The pipes are created before ffmpeg starts so the paths in its arguments exist when
            // it opens them; unique names keep runs apart.
            if (subPipe != null) { sp = new NamedPipeServerStream(subPipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1 << 16, 1 << 16); s.SubPipe = sp; }
            string audioPipe = "ptt_a_" + Guid.NewGuid().ToString("N");
            NamedPipeServerStream ap = null;
            if (!s.NoAudio) { ap = new NamedPipeServerStream(audioPipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1 << 20, 1 << 20); s.AudioPipe = ap; }

            ProcessStartInfo psi = new ProcessStartInfo(ff, BuildArgs(s, useBuf, audioPipe, subPipe));
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.StandardErrorEncoding = new UTF8Encoding(false);
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true; psi.RedirectStandardInput = useBuf;
            Process p = Process.Start(psi);
            s.Proc = p;
            // Catches a Stop that arrived while the process was starting, before StopSess could
            // see Proc.
            if (s.Stop) { try { p.Kill(); } catch { } }

            Thread tErr = Th("ff-err", () => ErrLoop(s, p));
            Thread tVid = Th("ff-vread", () => VideoRead(s, p));
            Thread tDisp = Th("ff-display", () => Display(s));
            Thread tAud = ap != null ? Th("ff-audio", () => AudioLoop(s, ap)) : null;
            Thread tFeed = useBuf ? Th("ff-feed", () => Feed(s, p)) : null;
            Thread tSub = sp != null ? Th("ff-sub", () => SubLoop(s, sp, baseAtStart)) : null;
            // Polls every 200 ms so a Stop is noticed even when nothing else kills the process.
            while (!p.WaitForExit(200)) if (s.Stop) { try { p.Kill(); } catch { } break; }
            try { s.ExitCode = p.ExitCode; } catch { }
            tVid.Join(4000);       // video EOF'da biter (kare okumada) veya surec oldu
            // AttDone tells Display, VideoRead and Feed that this run is over, set after the
            // reader has queued its last full frame.
            s.AttDone = true;
            tDisp.Join(6000);      // kuyrukta bekleyen kareleri bosalt, surenin sonu gercek EOF olsun
            // The audio thread gets time to play out its last blocks before its pipe is disposed.
            if (tAud != null) { tAud.Join(3000); try { ap.Dispose(); } catch { } }
            // tFeed bloke yazmada olabilir; s.Stop'ta Dispose okumayi koparir
            if (tFeed != null) tFeed.Join(1500);
            // Disposing the subtitle pipe first ends a read that may still be blocked, then the
            // thread is joined.
            if (sp != null) { try { sp.Dispose(); } catch { } tSub.Join(1000); }
            tErr.Join(1000);
            try { p.Dispose(); } catch { }
        }

        /// <summary>
        /// Parses ffmpeg stream lines. Example: "  Stream #0:1(eng): Audio: aac (LC), 48000 Hz,
        /// stereo, fltp" gives language eng in group 1, kind Audio in 2, codec aac in 3, and "
        /// (LC), 48000 Hz, stereo, fltp" in 4.
        /// </summary>
        private static readonly Regex reStrm = new Regex(@"^\s*Stream #0:\d+(?:\[[^\]]*\])?(?:\(([^)]*)\))?[^:]*: (\w+): (\w+)(.*)$", RegexOptions.Compiled);
        private static readonly Regex reTitle = new Regex(@"^\s+title\s*:\s?(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Example: "Duration: 01:02:03.50" gives (3600 + 120 + 3.5) × 1000 = 3,723,500 ms.
        /// </summary>
        private static readonly Regex reDur = new Regex(@"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)", RegexOptions.Compiled);

        /// <summary>
        /// Reads ffmpeg's stderr for the whole run: copies each line to a log in the temp folder
        /// with the URL masked, marks the session connected at the input header, and collects
        /// tracks until the "Stream mapping" line. There the new lists replace the session's lists
        /// whole, so readers never see a half-built list, and AutoSelect runs.
        /// </summary>
        private static void ErrLoop(Sess s, Process p)
        {
            StreamWriter log = null;
            try { log = new StreamWriter(Path.Combine(Path.GetTempPath(), "ptt-ff.log"), false, new UTF8Encoding(false)) { AutoFlush = true }; } catch { }
            List<Trk> audios = new List<Trk>(), subs = new List<Trk>();
            Trk cur = null;
            try
            {
                string line;
                while ((line = p.StandardError.ReadLine()) != null)
                {
                    if (log != null) { try { log.WriteLine(string.IsNullOrEmpty(s.Url) ? line : line.Replace(s.Url, "<url>")); } catch { } }
                    if (line.StartsWith("Input #0")) s.Connected = true;
                    if (!s.StreamsDone)
                    {
                        if (line.StartsWith("Stream mapping")) { s.Audios = audios; s.Subs = subs; s.StreamsDone = true; AutoSelect(s); }
                        else
                        {
                            Match m = reStrm.Match(line);
                            if (m.Success)
                            {
                                string kind = m.Groups[2].Value;
                                cur = null;
                                if (kind == "Audio" || kind == "Subtitle")
                                {
                                    // Forced comes from a "(forced)" flag in the rest of the line;
                                    // the codec is lower-cased so IsText can match it.
                                    cur = new Trk { Lang = m.Groups[1].Value, Codec = m.Groups[3].Value.ToLowerInvariant(), Forced = m.Groups[4].Value.Contains("(forced)") };
                                    if (kind == "Audio") { cur.Channels = ChannelCount(m.Groups[4].Value); audios.Add(cur); }
                                    else subs.Add(cur);
                                }
                            }
                            else if (line.TrimStart().StartsWith("Chapter")) cur = null;   // baslik etiketi bolum basliklarinda tekrarlanmasin
                            else if (cur != null && cur.Title.Length == 0)
                            {
                                // Only the first title metadata line after a stream line becomes
                                // its title.
                                Match mt = reTitle.Match(line);
                                if (mt.Success) cur.Title = mt.Groups[1].Value.Trim();
                            }
                            // The length is taken from the first Duration line for non-live input
                            // and then kept across restarts.
                            if (!s.Live && s.LengthMs == 0)
                            {
                                Match md = reDur.Match(line);
                                if (md.Success) s.LengthMs = (long)((int.Parse(md.Groups[1].Value) * 3600 + int.Parse(md.Groups[2].Value) * 60 +
                                    double.Parse(md.Groups[3].Value, CultureInfo.InvariantCulture)) * 1000);
                            }
                        }
                    }
                    // ffmpeg prints this when a mapped stream is missing; Run uses it to retry
                    // without audio when nothing was shown.
                    if (line.IndexOf("does not contain any stream", StringComparison.OrdinalIgnoreCase) >= 0) s.NoAudioHint = true;
                }
            }
            catch { }
            finally { try { if (log != null) log.Dispose(); } catch { } }
        }

        /// <summary>
        /// Example with alang "tr,tur,en,eng" and audio tracks [eng, tur] in a file: PickLang
        /// returns 1, which differs from the automatic -1, so ffmpeg restarts on track 1; no
        /// subtitle is chosen because tur matches the first preference "tr".
        /// </summary>
        private static void AutoSelect(Sess s)
        {
            // Dil kurallarini uygula; yeniden baslatmayi ancak secim degisirse yap.
            if (s.LangChecked) return;
            s.LangChecked = true;
            List<Trk> aud = s.Audios, sub = s.Subs;
            string alang = P("alang", "tr,tur,en,eng");
            int aid = s.Aid;
            if (!s.Live && aid < 0 && aud.Count > 1) aid = PickLang(aud, alang, false);   // auto -> parca sec
            int sid = s.Sid;
            if (sid == -2)
            {
                // Altyazi otomatik: secilen ses tercih edilen dilde degilse metin altyazisi sec
                sid = -1;
                if (!s.Live && sub.Count > 0)
                {
                    int ai = Math.Max(0, aid);
                    string use = alang.Split(',')[0].Trim();
                    // The audio language must be known, not empty or "und", before it can rule out
                    // subtitles; an empty alang always looks for a subtitle.
                    bool distinctAud = ai < aud.Count && aud[ai].Lang.Length > 0 && aud[ai].Lang != "und";
                    if (alang.Length == 0 || (distinctAud && !SameLang(aud[ai].Lang, use)))
                        sid = PickLang(sub, P("slang", "tr,tur"), true);   // metin stream'i (goruntu pipeline'da dekode edilemez)
                }
                s.Sid = sid;
            }
            // Track 0 needs no restart because automatic audio already maps stream 0; a chosen
            // subtitle needs one when this run does not already pipe it.
            bool needRestart = (aid > 0 && aid != s.Aid) || (sid >= 0 && sid != s.PipeSid);
            if (needRestart) Restart(s, aid > 0 ? aid : s.Aid, s.Aspect);
        }

        /// <summary>
        /// Tries each preferred code in order and returns the first matching track that is not
        /// forced, else the first forced match for that code, before moving to the next code; -1
        /// when nothing matches. With textOnly set, image subtitles are skipped.
        /// </summary>
        private static int PickLang(List<Trk> list, string pref, bool textOnly)
        {
            foreach (string q in pref.Split(','))
            {
                string code = q.Trim();
                if (code.Length == 0) continue;
                int fb = -1;
                for (int i = 0; i < list.Count; i++)
                {
                    if (textOnly && !list[i].IsText) continue;
                    if (!SameLang(list[i].Lang, code)) continue;
                    if (!list[i].Forced) return i;   // forced olmayani tercih et
                    if (fb < 0) fb = i;
                }
                if (fb >= 0) return fb;
            }
            return -1;
        }

        private static bool SameLang(string a, string b) { return Lang3(a) == Lang3(b); }
        /// <summary>
        /// Normalizes a language code so two- and three-letter forms compare equal: "tr" and "tur"
        /// both give "tur", "de" and "deu" give "ger". Other codes are only trimmed and
        /// lower-cased.
        /// </summary>
        private static string Lang3(string c)
        {
            c = (c ?? "").Trim().ToLowerInvariant();
            if (c == "tr") return "tur";
            if (c == "en") return "eng";
            if (c == "de" || c == "deu") return "ger";
            if (c == "fr" || c == "fra") return "fre";
            if (c == "ar") return "ara";
            return c;
        }

        /// <summary>
        /// Reads the layout after the sample rate: "mono" 1, "stereo" 2, "quad" 4, "6 channels" 6,
        /// and "5.1(side)" adds its two parts to 6. Anything else gives 0.
        /// </summary>
        private static int ChannelCount(string rest)
        {
            Match m = Regex.Match(rest, @"Hz,\s*([^,]+)");
            if (!m.Success) return 0;
            string d = m.Groups[1].Value.Trim().ToLowerInvariant();
            if (d.StartsWith("mono")) return 1;
            if (d.StartsWith("stereo") || d.StartsWith("downmix")) return 2;
            if (d.StartsWith("quad")) return 4;
            Match m2 = Regex.Match(d, @"^(\d+) channels");
            if (m2.Success) return int.Parse(m2.Groups[1].Value);
            Match m3 = Regex.Match(d, @"^(\d+)\.(\d+)");
            return m3.Success ? int.Parse(m3.Groups[1].Value) + int.Parse(m3.Groups[2].Value) : 0;
        }

        /// <summary>
        /// Matches a WebVTT timing line such as "00:01:02.500 --&gt; 00:01:04.000"; the hours part
        /// is optional.
        /// </summary>
        private static readonly Regex reCue = new Regex(@"^((?:\d+:)?\d+:\d+\.\d+)\s*-->\s*((?:\d+:)?\d+:\d+\.\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Reads ffmpeg's WebVTT output: a timing line opens a cue, following text lines are
        /// cleaned and joined with newlines, and a blank line closes the cue. The list keeps at
        /// most 4000 cues by dropping the oldest 1000 at once.
        /// </summary>
        private static void SubLoop(Sess s, NamedPipeServerStream sp, long baseMs)
        {
            // ffmpeg'in webvtt ciktisini okuyup cue listesine ekle
            try
            {
                // Blocks until ffmpeg opens the pipe; disposing the pipe in RunFfmpeg or StopSess
                // ends this wait with an exception.
                sp.WaitForConnection();
                using (StreamReader r = new StreamReader(sp, new UTF8Encoding(false)))
                {
                    string line; Cue cue = null;
                    while (!s.Stop && (line = r.ReadLine()) != null)
                    {
                        Match m = reCue.Match(line);
                        if (m.Success)
                        {
                            cue = new Cue { Start = baseMs + VttMs(m.Groups[1].Value), End = baseMs + VttMs(m.Groups[2].Value) };
                            lock (s.Cues) { s.Cues.Add(cue); if (s.Cues.Count > 4000) s.Cues.RemoveRange(0, 1000); }
                        }
                        else if (line.Length == 0) cue = null;
                        else if (cue != null) { string t = CleanCue(line); if (t.Length > 0) lock (s.Cues) cue.Text = cue.Text.Length == 0 ? t : cue.Text + "\n" + t; }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Folds the colon-separated parts as base 60: "01:02.500" gives 62.5 s = 62500 ms, and
        /// "1:00:01.000" gives 3601000.
        /// </summary>
        private static long VttMs(string v)
        {
            double sec = 0;
            foreach (string part in v.Split(':')) sec = sec * 60 + double.Parse(part, CultureInfo.InvariantCulture);
            return (long)(sec * 1000);
        }

        /// <summary>
        /// Removes markup tags such as &lt;i&gt; and override blocks such as {\an8}, then decodes a
        /// few entities; &amp;amp; is decoded last so "&amp;amp;lt;" ends as "&amp;lt;" rather than
        /// "&lt;".
        /// </summary>
        private static string CleanCue(string t)
        {
            t = Regex.Replace(t, @"<[^>]*>|\{\\[^}]*\}", "");
            return t.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&nbsp;", " ").Replace("&amp;", "&").Trim();
        }

        /// <summary>
        /// Returns the text of every cue active at the current time, newline-joined; empty when
        /// subtitles are off, the chosen track is not the piped one, or no frame has been shown
        /// yet.
        /// </summary>
        public static string GetSubtitleText(IntPtr ctx)
        {
            Sess s = S;
            if (s == null || s.Sid < 0 || s.Sid != s.PipeSid || !s.Started) return "";
            long t = TimeMs(s);
            StringBuilder sb = new StringBuilder();
            lock (s.Cues) foreach (Cue c in s.Cues)
                if (t >= c.Start && t < c.End && c.Text.Length > 0) { if (sb.Length > 0) sb.Append('\n'); sb.Append(c.Text); }
            return sb.ToString();
        }

        /// <summary>
        /// Asks for a new ffmpeg run with other audio or aspect settings. Killing the process ends
        /// RunFfmpeg, Run then sees RestartReq and starts again; non-live input resumes from the
        /// saved position, live input just reconnects.
        /// </summary>
        private static void Restart(Sess s, int aid, string aspect)
        {
            if (s.Stop) return;
            if (!s.Live) s.BaseMs = TimeMs(s);   // bir sonraki oturum mevcut zaman cizgisinden devam eder
            s.Aid = aid; s.Aspect = aspect; s.RestartReq = true;
            try { if (s.Proc != null && !s.Proc.HasExited) s.Proc.Kill(); } catch { }
        }

        /// <summary>
        /// Consumer loop: copies queued chunks to ffmpeg's stdin. Before the first write of a
        /// session it waits for the clamped cache target of buffer or 300 MiB queued; after any
        /// underrun it waits for 3 s before writing again. Gating is what IsBuffering reports.
        /// </summary>
        private static void Feed(Sess s, Process p)
        {
            Stream to = null;
            try { to = p.StandardInput.BaseStream; } catch { return; }
            // Example: a target of 0 gives 0.5 s, a target of 5 gives 1.5 s.
            double g = Math.Min(1.5, Math.Max(0.5, s.TargetSec));
            if (!s.GateDone)
            {
                s.Gating = true;
                while (!s.Stop && !s.AttDone && !s.Failed && BufferedSec(s) < g && s.Q.Bytes <= 300L * 1024 * 1024) Thread.Sleep(100);
                s.Gating = false;
                // GateDone stays set across restarts, so a later run starts feeding at once from
                // data already queued.
                s.GateDone = true;
            }
            // Closing stdin in the finally gives ffmpeg end of input when feeding stops.
            try
            {
                while (!s.Stop && !s.AttDone)
                {
                    byte[] b = s.Q.Take(300);
                    if (b == null)
                    {
                        if (s.Failed) break;
                        s.Gating = true;
                        while (!s.Stop && !s.AttDone && !s.Failed && BufferedSec(s) < 3.0) Thread.Sleep(100);
                        s.Gating = false;
                        continue;
                    }
                    to.Write(b, 0, b.Length);
                    // Each chunk is flushed so ffmpeg gets it without waiting for stream
                    // buffering.
                    to.Flush();
                }
            }
            catch { }
            finally { s.Gating = false; try { to.Close(); } catch { } }
        }

        /// <summary>
        /// Takes a free ring buffer, fills it with exactly one frame from ffmpeg's stdout and
        /// queues it for Display. A short read means end of output or a killed process: the buffer
        /// goes back to the free queue and the loop ends. Waiting in 100 ms steps lets it leave
        /// once AttDone is set.
        /// </summary>
        private static void VideoRead(Sess s, Process p)
        {
            Stream si = p.StandardOutput.BaseStream;
            while (!s.Stop)
            {
                // Read on each pass because ResetRing replaces the semaphores on every run.
                SemaphoreSlim fs = freeSem;
                if (!fs.Wait(100)) { if (s.AttDone) return; continue; }
                int fi; lock (ringLock) { if (freeIdx.Count == 0) continue; fi = freeIdx.Dequeue(); }
                byte[] buf = ring[fi];
                int off = 0;
                try { while (off < FrameBytes) { int k = si.Read(buf, off, FrameBytes - off); if (k <= 0) break; off += k; } }
                catch { off = 0; }
                if (off < FrameBytes) { lock (ringLock) freeIdx.Enqueue(fi); break; }
                lock (ringLock) readyIdx.Enqueue(fi);
                try { readySem.Release(); } catch { }
            }
        }

        // 25 fps kareleri ses (yoksa duvar) saatine gore goster; gec kalan kare atlanir
        private static void Display(Sess s)
        {
            // idx counts frames taken from the ring, shown or dropped, so frame idx is due at idx
            // / 25 s on the clock. shown is the ring index on screen, kept out of the free queue
            // so it can be drawn again.
            long idx = 0;
            int shown = -1;
            DateTime lastShow = DateTime.UtcNow, audioStart = DateTime.MinValue;
            while (!s.Stop)
            {
                if (!readySem.Wait(60))
                {
                    if (s.AttDone) break;
                    // With no new frame for over 200 ms, the current frame is drawn again so the
                    // window is repainted during stalls.
                    if (shown >= 0 && (DateTime.UtcNow - lastShow).TotalMilliseconds > 200) { Present(ringPtr[shown]); lastShow = DateTime.UtcNow; }
                    continue;
                }
                int idxR; lock (ringLock) { if (readyIdx.Count == 0) continue; idxR = readyIdx.Dequeue(); }
                double target = idx / Fps;
                bool late = false;
                // The first frame is drawn at once; its time also starts the 1.5 s wait for audio.
                if (idx > 0)
                {
                    double lastClock = -1; DateTime clockMoved = DateTime.UtcNow;
                    while (!s.Stop)
                    {
                        // While paused the frame is held and redrawn every 200 ms; Pause freezes
                        // the clock, so timing resumes where it stopped. Once the run is over
                        // (a seek or track change while paused) the held frames are dropped.
                        if (paused) { if (s.AttDone) { late = true; break; } clockMoved = DateTime.UtcNow; if (shown >= 0 && (DateTime.UtcNow - lastShow).TotalMilliseconds > 200) { Present(ringPtr[shown]); lastShow = DateTime.UtcNow; } Thread.Sleep(20); continue; }
                        if (!s.AudioStarted && !s.UseWall)
                        {
                            // The clock source is settled once: if audio has not started 1.5 s
                            // after the first frame, or there is no audio output, the stopwatch
                            // starts from zero and is used from then on.
                            if ((audioStart != DateTime.MinValue && (DateTime.UtcNow - audioStart).TotalSeconds > 1.5) || s.NoAudio)
                                { s.UseWall = true; s.Wall.Restart(); }
                            else { Thread.Sleep(5); continue; }
                        }
                        // Example: frame 50 is due at 2.0 s; with the clock at 1.95 it sleeps in
                        // steps of at most 15 ms until d ≤ 4 ms, while with the clock at 2.2, d is
                        // -0.2, below -0.15, so the frame is dropped.
                        double c = ClockSec(s), d = target - c;
                        // An audio clock that stands still for over a second while a file plays
                        // means its audio track ended before the video: the stopwatch carries on
                        // from the last audio position.
                        if (c != lastClock) { lastClock = c; clockMoved = DateTime.UtcNow; }
                        else if (!s.UseWall && !s.Live && (DateTime.UtcNow - clockMoved).TotalSeconds > 1) { s.UseWall = true; s.Wall.Restart(); }
                        if (d <= 0.004) { if (d < -0.15) late = true; break; }
                        Thread.Sleep((int)Math.Min(d * 1000.0, 15.0));
                    }
                }
                idx++;
                if (s.Stop) { lock (ringLock) freeIdx.Enqueue(idxR); break; }
                if (!late)
                {
                    Present(ringPtr[idxR]);
                    lastShow = DateTime.UtcNow;
                    s.LastPresent = lastShow;
                    if (audioStart == DateTime.MinValue) audioStart = lastShow;
                    s.Started = true;
                    // The previous frame is freed only after the new one is drawn, and the free
                    // semaphore is released so VideoRead can refill it.
                    if (shown >= 0) { lock (ringLock) freeIdx.Enqueue(shown); try { freeSem.Release(); } catch { } }
                    shown = idxR;
                }
                else { lock (ringLock) freeIdx.Enqueue(idxR); try { freeSem.Release(); } catch { } }
            }
            // The last shown buffer goes back to the free queue; the next ResetRing rebuilds the
            // semaphore counts.
            if (shown >= 0) lock (ringLock) freeIdx.Enqueue(shown);
        }

        /// <summary>
        /// Draws one frame into the child window. The child is first resized to the parent's client
        /// area when that changed, then the frame is fitted into the largest centred 16:9 box and
        /// the rest is left black.
        /// </summary>
        private static void Present(IntPtr bits)
        {
            IntPtr child = childWnd, parent = parentWnd;
            if (child == IntPtr.Zero || bits == IntPtr.Zero) return;
            try
            {
                RECT prc;
                if (parent != IntPtr.Zero && GetClientRect(parent, out prc))
                {
                    int pw = prc.R - prc.L, ph = prc.B - prc.T;
                    if (pw > 0 && ph > 0 && (pw != lastPw || ph != lastPh))
                    {
                        MoveWindow(child, 0, 0, pw, ph, false);   // ebeveyni tam doldur: gercek video hostu alani
                        lastPw = pw; lastPh = ph; forceClear = true;   // boyut degisti: tum alani yeniden temizle
                    }
                }
                RECT rc;
                if (!GetClientRect(child, out rc)) return;
                int cw = rc.R - rc.L, ch = rc.B - rc.T;
                if (cw <= 0 || ch <= 0) return;
                int dw, dh;
                // Example: a 2560×1080 area is wider than 16:9, so dh = 1080, dw = 1920, x0 = 320;
                // a 1920×1200 area is taller, so dw = 1920, dh = 1080, y0 = 60.
                if ((long)cw * 9 > (long)ch * 16) { dh = ch; dw = ch * 16 / 9; } else { dw = cw; dh = cw * 9 / 16; }
                int x0 = (cw - dw) / 2, y0 = (ch - dh) / 2;
                IntPtr dc = GetDC(child);
                if (dc == IntPtr.Zero) return;
                try
                {
                    // The whole area is painted black only after creation or a resize; otherwise
                    // each frame overwrites just the video box.
                    if (forceClear) { PatBlt(dc, 0, 0, cw, ch, BLACKNESS); forceClear = false; }
                    // Above 1.6 million destination pixels the cheaper stretch mode is used;
                    // smaller boxes get the smoother one.
                    SetStretchBltMode(dc, (long)dw * dh > 1600000 ? COLORONCOLOR : HALFTONE);
                    BITMAPINFOHEADER h = new BITMAPINFOHEADER();
                    h.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
                    h.biWidth = FW; h.biHeight = -FH;            // ust-basta dizili
                    h.biPlanes = 1; h.biBitCount = 24; h.biCompression = BI_RGB;
                    StretchDIBits(dc, x0, y0, dw, dh, 0, 0, FW, FH, bits, ref h, DIB_RGB_COLORS, SRCCOPY);
                }
                finally { ReleaseDC(child, dc); }
            }
            catch { }
        }

        /// <summary>
        /// Plays PCM from the audio pipe through waveOut with eight blocks in rotation: wait until
        /// block n is done, read a full 50 ms block, scale it for volume, copy it to unmanaged
        /// memory and queue it. If no device opens, the stopwatch becomes the clock and the pipe is
        /// drained so ffmpeg is not blocked writing it.
        /// </summary>
        private static void AudioLoop(Sess s, NamedPipeServerStream ap)
        {
            try { ap.WaitForConnection(); } catch { return; }
            int hsz = Marshal.SizeOf(typeof(WAVEHDR));
            int offFlags = Marshal.OffsetOf(typeof(WAVEHDR), "dwFlags").ToInt32();
            int offLen = Marshal.OffsetOf(typeof(WAVEHDR), "dwBufferLength").ToInt32();
            IntPtr hw = IntPtr.Zero;
            IntPtr[] pb = new IntPtr[AudioBufCount], ph = new IntPtr[AudioBufCount];
            bool[] arm = new bool[AudioBufCount];
            try
            {
                WAVEFORMATEX wf = new WAVEFORMATEX();
                wf.wFormatTag = 1; wf.nChannels = 2; wf.nSamplesPerSec = 48000; wf.wBitsPerSample = 16;
                wf.nBlockAlign = 4; wf.nAvgBytesPerSec = 48000 * 4; wf.cbSize = 0;
                if (waveOutOpen(out hw, 0xFFFFFFFF, ref wf, IntPtr.Zero, IntPtr.Zero, 0) != 0)
                { s.UseWall = true; s.Wall.Restart(); hw = IntPtr.Zero; DrainPipe(ap); return; }
                for (int i = 0; i < AudioBufCount; i++)
                {
                    pb[i] = Marshal.AllocHGlobal(AudioBufBytes); ph[i] = Marshal.AllocHGlobal(hsz);
                    Marshal.StructureToPtr(new WAVEHDR { lpData = pb[i], dwBufferLength = (uint)AudioBufBytes }, ph[i], false);
                    waveOutPrepareHeader(hw, ph[i], hsz);
                }
                // Publishing the handle lets ClockSec read the play position and Pause and Play
                // act on the device; it goes out with the pause state under the lock, so a Pause
                // or Play during the first pipe read acts on this device too.
                lock (s.WaveLock) { if (paused) waveOutPause(hw); s.Wave = hw; }
                byte[] tmp = new byte[AudioBufBytes];
                short[] sh = new short[AudioBufBytes / 2];
                int n = 0;
                // A block can be reused when it was never queued or the device has set the lowest
                // bit of its dwFlags to mark it done.
                while (!s.Stop)
                {
                    while (arm[n] && (Marshal.ReadInt32(ph[n], offFlags) & 1) == 0 && !s.Stop && !s.RestartReq) Thread.Sleep(4);
                    if (s.Stop || s.RestartReq) break;
                    int rd = 0;
                    try { while (rd < AudioBufBytes) { int k = ap.Read(tmp, rd, AudioBufBytes - rd); if (k <= 0) break; rd += k; } }
                    catch { rd = 0; }
                    // Rounds down to whole 4-byte stereo sample pairs: 9598 bytes become 9596.
                    rd &= ~3;
                    if (rd <= 0) break;
                    int g = volume;
                    // Volume scales each 16-bit sample linearly: at 50, a sample of 20000 becomes
                    // 10000; at 100 the data is left as read.
                    if (g < 100)
                    { Buffer.BlockCopy(tmp, 0, sh, 0, rd); for (int k = 0; k < rd / 2; k++) sh[k] = (short)(sh[k] * g / 100); Buffer.BlockCopy(sh, 0, tmp, 0, rd); }
                    Marshal.Copy(tmp, 0, pb[n], rd);
                    Marshal.WriteInt32(ph[n], offLen, rd);
                    waveOutWrite(hw, ph[n], hsz);
                    arm[n] = true; n = (n + 1) % AudioBufCount;
                    // AudioStarted lets Display stop waiting for the audio clock.
                    s.AudioStarted = true;
                }
                // son bloklarin calmasini bekle
                DateTime until = DateTime.UtcNow.AddSeconds(2);
                // After the pipe ends, waits up to 2 s for queued blocks to finish so the end of
                // the sound is heard.
                bool busy = true;
                while (!s.Stop && busy && DateTime.UtcNow < until)
                {
                    busy = false;
                    for (int i = 0; i < AudioBufCount; i++) if (arm[i] && (Marshal.ReadInt32(ph[i], offFlags) & 1) == 0) busy = true;
                    if (busy) Thread.Sleep(20);
                }
            }
            catch { }
            finally
            {
                // The handle is withdrawn under the lock before reset and close, so no other
                // thread calls into a closed device.
                lock (s.WaveLock) s.Wave = IntPtr.Zero;
                if (hw != IntPtr.Zero)
                {
                    // Reset returns all queued blocks so their headers can be unprepared and
                    // freed.
                    try { waveOutReset(hw); } catch { }
                    for (int i = 0; i < AudioBufCount; i++)
                    {
                        if (ph[i] != IntPtr.Zero) { try { waveOutUnprepareHeader(hw, ph[i], hsz); } catch { } Marshal.FreeHGlobal(ph[i]); }
                        if (pb[i] != IntPtr.Zero) Marshal.FreeHGlobal(pb[i]);
                    }
                    try { waveOutClose(hw); } catch { }
                }
            }
        }

        /// <summary>
        /// Reads and discards everything until the writer closes the pipe.
        /// </summary>
        private static void DrainPipe(Stream ap)
        {
            byte[] b = new byte[1 << 16];
            try { while (ap.Read(b, 0, b.Length) > 0) { } } catch { }
        }

        /// <summary>
        /// Playback clock in seconds: while audio is the clock, the bytes the device has played
        /// divided by 192,000 bytes per second, so 960,000 bytes is 5 s; otherwise the stopwatch,
        /// counted on from the last audio position. The device position stops while waveOut is
        /// paused.
        /// </summary>
        private static double ClockSec(Sess s)
        {
            lock (s.WaveLock)
                if (!s.UseWall && s.Wave != IntPtr.Zero)
                { MMTIME t; t.wType = 4; t.cb = 0; if (waveOutGetPosition(s.Wave, ref t, 12) == 0) return s.AudioSec = t.cb / 192000.0; }
            return s.AudioSec + s.Wall.Elapsed.TotalSeconds;
        }

        /// <summary>
        /// Timeline position: BaseMs plus the clock, or just BaseMs until a clock is running.
        /// Example: BaseMs 90500 with 2.5 s played gives 93000.
        /// </summary>
        private static long TimeMs(Sess s) { double sec = (s.AudioStarted || s.UseWall) ? ClockSec(s) : 0; return s.BaseMs + (long)(sec * 1000); }

        #endregion

        #region oynatici istekleri ve olaylari

        /// <summary>
        /// Reads the current session under the lock; the value can be replaced right after.
        /// </summary>
        private static Sess S { get { lock (curLock) return cur; } }

        // Dusen/yavaslayan kanalda 'yukleniyor' gostermek icin: on arabellek doluyorsa
        // veya 0.9 sn'dir gosterim ilerlemiyorsa.
        private static bool IsBuffering(Sess s)
        {
            // Never buffering while paused, ended or between runs; Gating covers the pre-buffer
            // and underrun waits in Feed.
            if (s == null || paused || s.Ended || s.AttDone) return false;
            if (s.Gating) return true;
            return s.Started && (DateTime.UtcNow - s.LastPresent).TotalMilliseconds > 900;
        }

        /// <summary>
        /// Stores the value for later sessions and applies volume, pause, aid and sid at once. aid
        /// and sid restart ffmpeg only when the choice changes; sid "no" hides subtitle text
        /// without a restart.
        /// </summary>
        public static void SetProp(IntPtr ctx, string name, string value)
        {
            lock (props) props[name] = value;
            Sess s = S;
            switch (name)
            {
                case "volume": int v; if (int.TryParse(value, out v)) volume = Math.Max(0, Math.Min(100, v)); break;
                // Any value other than "yes" resumes.
                case "pause": if (value == "yes") Pause(ctx); else Play(ctx); break;
                case "aid":
                    int ai;
                    if (s != null && int.TryParse(value, out ai) && ai >= 0 && ai != s.Aid) Restart(s, ai, s.Aspect);
                    break;
                case "sid":
                    if (s == null) break;
                    int si;
                    if (value == "no") s.Sid = -1;
                    else if (int.TryParse(value, out si) && si >= 0) { s.Sid = si; if (si != s.PipeSid) Restart(s, s.Aid, s.Aspect); }
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Takes commands but carries none out; always returns -1.
        /// </summary>
        public static int Command(IntPtr ctx, params string[] args) { return -1; }
        public static void Stop(IntPtr ctx) { StopCur(); }

        public static bool GetPropBool(IntPtr ctx, string name)
        {
            switch (name)
            {
                case "paused-for-cache": return IsBuffering(S);
                default: return false;
            }
        }

        // "saniye|bayt": on bellekteki sure (en fazla 60 sn) ve bayt
        public static string GetCacheInfo(IntPtr ctx)
        {
            Sess s = S;
            double sec = 0; long bytes = 0;
            // Example output: "1.5|3145728"; "0|0" when nothing is queued here, including streams
            // ffmpeg opens itself.
            if (s != null && s.Q != null) { sec = Math.Min(60, BufferedSec(s)); bytes = s.Q.Bytes; }
            return sec.ToString("0.#", CultureInfo.InvariantCulture) + "|" + bytes;
        }

        /// <summary>
        /// Returns a JSON array of every audio track and then every subtitle track, each with its
        /// list index as id. Automatic audio marks track 0 as selected; a subtitle Sid of -1 or -2
        /// marks none.
        /// </summary>
        public static string GetTracksJson(IntPtr ctx)
        {
            Sess s = S;
            StringBuilder sb = new StringBuilder("[");
            if (s != null)
            {
                AppendTracks(sb, s.Audios, "audio", s.Aid < 0 ? 0 : s.Aid);
                AppendTracks(sb, s.Subs, "sub", s.Sid);
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Example item:
        /// {"id":1,"type":"audio","lang":"eng","title":"","codec":"aac","ch":2,"image":false,"sel":true}.
        /// The comma check counts the opening bracket, so items from both lists are separated
        /// correctly.
        /// </summary>
        private static void AppendTracks(StringBuilder sb, List<Trk> list, string type, int sel)
        {
            for (int i = 0; i < list.Count; i++)
            {
                Trk t = list[i];
                if (sb.Length > 1) sb.Append(',');
                sb.Append("{\"id\":").Append(i).Append(",\"type\":\"").Append(type).Append("\",\"lang\":\"").Append(JEsc(t.Lang))
                  .Append("\",\"title\":\"").Append(JEsc(t.Title)).Append("\",\"codec\":\"").Append(JEsc(t.Codec))
                  .Append("\",\"ch\":").Append(t.Channels).Append(",\"image\":").Append(type == "sub" && !t.IsText ? "true" : "false")
                  .Append(",\"sel\":").Append(i == sel ? "true" : "false").Append('}');
            }
        }

        /// <summary>
        /// Escapes backslash and double quote and turns control characters into spaces.
        /// </summary>
        private static string JEsc(string s)
        {
            StringBuilder b = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c == '\\' || c == '"') b.Append('\\').Append(c);
                else if (c < 0x20) b.Append(' ');
                else b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// Playing means a session exists, is not paused and has not ended; it counts as playing
        /// while still opening.
        /// </summary>
        public static int IsPlayingInt(IntPtr ctx) { Sess s = S; return s != null && !paused && !s.Ended ? 1 : 0; }
        public static bool IsPlaying(IntPtr ctx) { return IsPlayingInt(ctx) == 1; }
        /// <summary>
        /// The paused flag is global, so it also holds for the next session. Stopping the stopwatch
        /// and the device freezes ClockSec, which holds Display and the subtitle time.
        /// </summary>
        public static void Pause(IntPtr ctx)
        {
            paused = true;
            Sess s = S; if (s == null) return;
            s.Wall.Stop();
            lock (s.WaveLock) if (s.Wave != IntPtr.Zero) waveOutPause(s.Wave);
        }
        /// <summary>
        /// The stopwatch resumes only when it is the clock; otherwise the device restarts and its
        /// position continues.
        /// </summary>
        public static void Play(IntPtr ctx)
        {
            paused = false;
            Sess s = S; if (s == null) return;
            if (s.UseWall) s.Wall.Start();
            lock (s.WaveLock) if (s.Wave != IntPtr.Zero) waveOutRestart(s.Wave);
        }

        public static long GetTimeMs(IntPtr ctx) { Sess s = S; return s != null ? TimeMs(s) : 0; }
        /// <summary>
        /// Zero for live streams or until ffmpeg has reported a duration.
        /// </summary>
        public static long GetLengthMs(IntPtr ctx) { Sess s = S; return s != null && !s.Live ? s.LengthMs : 0; }
        /// <summary>
        /// Seeks non-live input by setting the timeline base and restarting ffmpeg, which then
        /// seeks with -ss; negative values become 0.
        /// </summary>
        public static void SetTimeMs(IntPtr ctx, long ms)
        {
            Sess s = S;
            if (s == null || s.Live) return;
            if (ms < 0) ms = 0;
            s.BaseMs = ms;
            s.RestartReq = true;
            try { if (s.Proc != null && !s.Proc.HasExited) s.Proc.Kill(); } catch { }
        }
        /// <summary>
        /// Example: 0.25 of a 3,600,000 ms file seeks to 900,000 ms; fractions outside 0–1 are
        /// clamped.
        /// </summary>
        public static void SetPosition(IntPtr ctx, float fraction)
        {
            Sess s = S;
            if (s == null || s.Live || s.LengthMs <= 0) return;
            SetTimeMs(ctx, (long)(s.LengthMs * Math.Max(0f, Math.Min(1f, fraction))));
        }

        /// <summary>
        /// Takes effect from the next block AudioLoop writes, since it reads the volume once per
        /// block.
        /// </summary>
        public static void SetVolume(IntPtr ctx, int v) { lock (props) props["volume"] = v.ToString(); volume = Math.Max(0, Math.Min(100, v)); }
        /// <summary>
        /// Restarts only when the normalized ratio differs; an unrecognised ratio becomes null and
        /// restores the source aspect.
        /// </summary>
        public static void SetAspect(IntPtr ctx, string ratio)
        {
            string ar = NormAspect(ratio);
            lock (props) props["aspect"] = ar ?? "";
            Sess s = S;
            if (s == null || s.Aspect == ar) return;
            Restart(s, s.Aid, ar);
        }

        /// <summary>
        /// State code taken from the session flags: 5 when there is no session or it has ended, 4
        /// when paused after the first frame.
        /// </summary>
        public static int GetState(IntPtr ctx)
        {
            Sess s = S;
            if (s == null || s.Ended) return 5;
            if (paused && s.Started) return 4;
            if (!s.Connected && !s.Started) return 1;     // opening
            if (!s.Started || IsBuffering(s)) return 2;   // buffering
            return 3;                                     // playing
        }

        /// <summary>
        /// Shared by all sessions and threads; volume is a percentage from 0 to 100.
        /// </summary>
        private static volatile bool paused = false;
        private static volatile int volume = 100;

        /// <summary>
        /// fileLoaded is true once per session, on the first poll after ffmpeg reported its input
        /// or a frame was shown. endReason is 0 when the run ended with exit code 0 after showing
        /// frames, 4 for any other end, and -1 while running or after a Stop.
        /// </summary>
        public static void PollEvents(IntPtr ctx, out bool fileLoaded, out int endReason)
        {
            fileLoaded = false; endReason = -1;
            Sess s = S;
            if (s == null) return;
            if ((s.Connected || s.Started) && !s.LoadedReported) { s.LoadedReported = true; fileLoaded = true; }
            if (s.Ended && !s.Stop) endReason = (!s.Failed && s.Started && s.ExitCode == 0) ? 0 : 4;
        }

        #endregion
    }
}
