/*
 * Locates per-user or bundled tool folders and runs the relay side of an HTTP exchange: HandleVod
 * and HandleLive receive an already parsed request plus its socket stream, and they write raw
 * HTTP/1.1 responses. For on-demand video, a VodSession background thread pulls the source with
 * ranged GETs into fixed 1 MiB slots of a pool file. HandleVod reports the playback position
 * through NotePlay, and that position throttles the thread, while Read serves cached or
 * in-progress chunks and can send the downloader to a new position. For live channels, a
 * LiveSession thread appends to a rolling memory buffer, and readers follow it by absolute offset.
 * The static gate lock keeps at most one session of each kind, and each session wakes its waiters
 * through its own sync lock and Monitor pulses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ProIPTVPlayer
{
    /// <summary>Taşınabilir ffmpeg sürümünü çözümler.</summary>
    public static class FfmpegManager
    {
        /// <summary>
        /// Per-user ffmpeg folder under the local application data directory; FindFfmpeg checks it
        /// before the copy that ships beside the executable.
        /// </summary>
        public static string UserDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PlayTimeTwoo", "ffmpeg");
            }
        }

        /// <summary>
        /// The per-user executable wins whenever it exists; otherwise the bundled one beside the
        /// executable is returned; null when neither file exists.
        /// </summary>
        public static string FindFfmpeg()
        {
            string p = Path.Combine(UserDir, "ffmpeg.exe");
            if (File.Exists(p)) return p;
            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "ffmpeg", "ffmpeg.exe");
            return File.Exists(bundled) ? bundled : null;
        }
    }

    /// <summary>yt klasörünün ve bütünleşik JRE'nin konumu.</summary>
    public static class YtManager
    {
        public static string UserDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PlayTimeTwoo", "yt");
            }
        }

        /// <summary>yt klasörünü verir; JRE dahil tam bir kurulum değilse null.</summary>
        public static string FindDir()
        {
            // A folder counts only if jre\bin\java.exe exists inside it, so a per-user folder
            // without that file is passed over in favour of the bundled one, even if it holds
            // other content.
            string user = UserDir;
            if (File.Exists(Path.Combine(user, "jre", "bin", "java.exe"))) return user;
            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yt");
            return File.Exists(Path.Combine(bundled, "jre", "bin", "java.exe")) ? bundled : null;
        }
    }

    /// <summary>
    /// Holds at most one VodSession and one LiveSession at a time, swapped under gate; the handlers
    /// run on the caller's thread, and each session owns one background download thread.
    /// </summary>
    internal static class StreamRelay
    {
        /// <summary>
        /// Unit of download, slot size and index arithmetic: byte position p lies in chunk p /
        /// Chunk at offset p % Chunk, e.g. 3,500,000 falls in chunk 3 at offset 354,272.
        /// </summary>
        public const int Chunk = 1024 * 1024;

        /// <summary>
        /// Sent on every upstream request (VOD, pass-through and live); static and writable, so a
        /// caller may replace it before sessions start.
        /// </summary>
        public static string UserAgent = "VLC/3.0.20 LibVLC/3.0.20";

        /// <summary>
        /// Written as Access-Control-Allow-Origin on every relay response that carries media, so
        /// the embedded page at that origin can read the bytes from script.
        /// </summary>
        public const string AllowOrigin = "https://app.local";
        /// <summary>
        /// Guards only the vod and live references; sessions keep their own locks, and Stats avoids
        /// taking a session lock while holding gate.
        /// </summary>
        private static readonly object gate = new object();
        private static VodSession vod;
        private static LiveSession live;

        /// <summary>
        /// Each Dispose may block up to 1.5 s joining its download thread, and it runs while gate
        /// is held, so concurrent handlers wait on gate meanwhile.
        /// </summary>
        public static void StopAll()
        {
            lock (gate)
            {
                if (vod != null) { vod.Dispose(); vod = null; }
                if (live != null) { live.Dispose(); live = null; }
            }
        }

        /// <summary>Kalmış geçici havuz dosyalarını siler.</summary>
        public static void CleanupOldFiles()
        {
            try
            {
                // Only *.buf files in the pool directory are touched; a failing delete is skipped
                // so the remaining files are still tried, and any directory error is swallowed.
                string dir = BufDir();
                if (!Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir, "*.buf"))
                {
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        internal static string BufDir()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PlayTimeTwoo", "vodbuf");
        }

        /// <summary>
        /// Appends one time-stamped line to relay.log in the application data folder; every failure
        /// is swallowed so logging never throws into the relay threads.
        /// </summary>
        internal static void Log(string msg)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(AppInfo.DataFolder, "relay.log"),
                    DateTime.Now.ToString("HH:mm:ss") + " " + msg + "\r\n");
            }
            catch { }
        }

        /// <summary>Yalnız geçerli HTTP(S) adreslerini kabul eder.</summary>
        public static bool IsAllowedUrl(string url)
        {
            // Rejects null, empty or over-4096-character input, relative URIs and every scheme
            // other than http and https (for example file: or ftp:).
            if (string.IsNullOrEmpty(url) || url.Length > 4096) return false;
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// References are copied under gate and StatsJson is called after releasing it, so gate is
        /// never held while waiting for a session's own lock; a closed live session reports null.
        /// </summary>
        public static string Stats()
        {
            VodSession v;
            LiveSession l;
            lock (gate) { v = vod; l = live; }
            string vj = v == null ? "null" : v.StatsJson();
            string lj = l == null || l.IsClosed ? "null" : l.StatsJson();
            return "{\"vod\":" + vj + ",\"live\":" + lj + "}";
        }

        // ==================== VOD: dosya havuzunda tampon ====================
        //
        // Uzak kaynak 1 MiB'lik dilimler halinde indirilir ve paylaşılan
        // havuz dosyasında dilim başına bir sabit yuvada tutulur. Aynı adres
        // için tek indirme akışı açılır. Havuz sınırlıdır; dolunca oynatma
        // konumundan en uzaktaki dilim silinir.

        private sealed class VodSession : IDisposable
        {
            /// <summary>
            /// Bounds for the read-ahead target computed in AheadBytes.
            /// </summary>
            private const long MinAhead = 96L * 1024 * 1024;
            private const long MaxAhead = 900L * 1024 * 1024;
            private const int BackChunks = 48;

            /// <summary>
            /// Url identifies the session for reuse in HandleVod. Direct becomes true when the
            /// source answers without usable ranges or length; DownloadLoop then stops, and
            /// HandleVod proxies through PassThrough instead.
            /// </summary>
            public readonly string Url;
            public bool Direct;
            public volatile bool IsClosed;

            /// <summary>
            /// -1 until StreamFrom reads the first response; ContentType keeps the default unless
            /// the source sends one.
            /// </summary>
            public long Total = -1;
            public string ContentType = "video/mp4";

            private readonly object sync = new object();
            private FileStream pool;
            private string poolPath;
            /// <summary>
            /// Three maps kept in step by CommitCurrentLocked and AllocSlotLocked: chunk index to
            /// slot, slot back to chunk index, and slot to its valid byte count, which is below
            /// Chunk only for the final short chunk.
            /// </summary>
            private readonly Dictionary<long, int> slotOf = new Dictionary<long, int>();
            private readonly Dictionary<int, long> keyOfSlot = new Dictionary<int, long>();
            private readonly Dictionary<int, int> slotLen = new Dictionary<int, int>();
            /// <summary>
            /// Slots are handed out in order up to maxSlots; freeSlots holds slots returned after a
            /// failed write and is popped before any new slot.
            /// </summary>
            private int nextSlot;
            private int maxSlots;
            private readonly Stack<int> freeSlots = new Stack<int>();
            // İndirme arabellek yönetimi
            private byte[] curBuf = new byte[Chunk];
            /// <summary>
            /// The chunk being filled by the downloader; Read may copy from curBuf before the chunk
            /// is committed, but only while downloaderActive is set.
            /// </summary>
            private int curLen;
            private long curIdx = -1;
            private bool downloaderActive;
            /// <summary>
            /// playPos is the last position reported by NotePlay; cursor is where DownloadLoop
            /// resumes; restartPos is a seek request from Read, or -1 when there is none.
            /// </summary>
            private long playPos;
            private long cursor;
            private long restartPos = -1;
            /// <summary>
            /// Chunk that Read last waited for, until it is committed, or -1; the read-ahead limit
            /// holds the downloader back only past it, so a small read far beyond playPos (a
            /// file's tail index) is still fetched.
            /// </summary>
            private long wantIdx = -1;
            /// <summary>
            /// metaDone is set once the first response is examined or the session gives up;
            /// metaFailed marks giving up, and WaitMeta reads both.
            /// </summary>
            private bool metaDone;
            private bool metaFailed;
            private Thread thread;
            /// <summary>
            /// Delivery counters for AheadBytes: bytes returned by Read since the first serve, or
            /// since the last NotePlay reset.
            /// </summary>
            private long servedBytes;
            private DateTime firstServe = DateTime.MinValue;
            private int reconnects;

            public VodSession(string url) { Url = url; }

            /// <summary>
            /// On any failure to create the folder or the pool file, metadata is marked done and
            /// failed and the session closed, so WaitMeta returns false at once and the next
            /// request starts a new session; a buffer size of 1 makes the Seek, Write and Read
            /// calls go straight to the file.
            /// </summary>
            public void Start()
            {
                try
                {
                    Directory.CreateDirectory(BufDir());
                    poolPath = Path.Combine(BufDir(), Guid.NewGuid().ToString("N") + ".buf");
                    pool = new FileStream(poolPath, FileMode.Create, FileAccess.ReadWrite,
                                          FileShare.ReadWrite, 1);
                }
                catch { metaFailed = true; metaDone = true; IsClosed = true; return; }
                // Caps the pool file at maxSlots * Chunk bytes; once every slot is used,
                // AllocSlotLocked starts evicting.
                maxSlots = 956;
                thread = new Thread(delegate() { try { DownloadLoop(); } catch (Exception e) { StreamRelay.Log("vod iş parçacığı: " + e); } });
                thread.IsBackground = true;
                thread.Name = "VodRelay";
                thread.Start();
            }

            /// <summary>
            /// Waits in slices of at most 200 ms, recomputing the time left, so a 20000 ms timeout
            /// means up to about 100 wakeups; returns true only when metadata succeeded and the
            /// session is still open.
            /// </summary>
            public bool WaitMeta(int timeoutMs)
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                lock (sync)
                {
                    while (!metaDone && !IsClosed)
                    {
                        int ms = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (ms <= 0) return false;
                        Monitor.Wait(sync, Math.Min(ms, 200));
                    }
                    return metaDone && !metaFailed && !IsClosed;
                }
            }

            /// <summary>
            /// IsClosed is set and waiters are pulsed first so the loops exit. The thread is then
            /// joined for up to 1.5 s, and the pool is closed and deleted under sync, so Read and
            /// CommitCurrentLocked never use it halfway through disposal.
            /// </summary>
            public void Dispose()
            {
                lock (sync) { IsClosed = true; Monitor.PulseAll(sync); }
                try { if (thread != null) thread.Join(1500); } catch { }
                lock (sync)
                {
                    try { if (pool != null) pool.Dispose(); } catch { }
                    pool = null;
                    try { if (poolPath != null) File.Delete(poolPath); } catch { }
                }
            }

            /// <summary>
            /// playPos drives both the read-ahead throttle and eviction distance; reset restarts
            /// rate measurement; the pulse wakes a downloader parked on the ahead limit.
            /// </summary>
            public void NotePlay(long pos, bool reset)
            {
                lock (sync)
                {
                    playPos = pos;
                    if (reset) { servedBytes = 0; firstServe = DateTime.MinValue; }
                    Monitor.PulseAll(sync);
                }
            }

            /// <summary>
            /// Target is 300 s of data at the delivery rate. Until 30 s of serving it assumes 2
            /// MiB/s, giving 600 MiB. A measured rate floors at 256000 B/s, which gives 76.8 MB and
            /// is raised to MinAhead. For example, 1,000,000 B/s gives 300,000,000 bytes, about 286
            /// MiB. MaxAhead is reached at 3 MiB/s.
            /// </summary>
            private long AheadBytes()
            {
                double rate = 2.0 * 1024 * 1024;
                if (firstServe != DateTime.MinValue)
                {
                    double sec = (DateTime.UtcNow - firstServe).TotalSeconds;
                    if (sec >= 30 && servedBytes > 0)
                        rate = Math.Max(256000.0, servedBytes / sec);
                }
                long ahead = (long)(rate * 300);
                if (ahead < MinAhead) ahead = MinAhead;
                if (ahead > MaxAhead) ahead = MaxAhead;
                return ahead;
            }

            // ---------- önbellek işlemleri (sync altından çağrılır) ----------

            private bool Has(long idx) { return slotOf.ContainsKey(idx); }

            /// <summary>
            /// Walks forward from the chunk holding fromPos to the first uncached chunk and returns
            /// its chunk-aligned start. With fromPos at 5.5 MiB and chunks 5 and 6 cached, it
            /// returns 7 MiB. When Total is known and everything up to the end is cached, the
            /// result is at or beyond Total.
            /// </summary>
            private long FirstMissingPos(long fromPos)
            {
                long idx = fromPos / Chunk;
                while (Has(idx))
                {
                    idx++;
                    if (Total > 0 && idx * Chunk >= Total) break;
                }
                return idx * Chunk;
            }

            // ---------- arka plan ----------

            private void DownloadLoop()
            {
                // Consecutive failure count, reset after any StreamFrom call that returns
                // normally; the loop ends only when the session closes or turns Direct.
                int fail = 0;
                while (!IsClosed && !Direct)
                {
                    long pos;
                    lock (sync)
                    {
                        // A seek requested by Read takes effect here, aligned down to its chunk
                        // start so StreamFrom always begins on a chunk boundary.
                        if (restartPos >= 0) { cursor = (restartPos / Chunk) * Chunk; restartPos = -1; }
                        pos = FirstMissingPos(cursor);
                        cursor = pos;
                        if (Total > 0 && pos >= Total)
                        {
                            Monitor.Wait(sync, 400);     // indirilecek kalmadı
                            continue;
                        }
                        // The throttle applies only once Total and metadata are known; before that
                        // the loop keeps fetching so metadata arrives.
                        if (Total > 0 && metaDone && pos - playPos >= AheadBytes() && pos / Chunk > wantIdx)
                        {
                            Monitor.Wait(sync, 300);     // oynatmanın yeterince ilerisinde
                            continue;
                        }
                    }
                    try
                    {
                        // Returns normally at end of stream, on a restart request, or when the
                        // chunk just reached is already cached; the loop then recomputes the next
                        // missing position.
                        StreamFrom(pos);
                        fail = 0;
                    }
                    catch (Exception)
                    {
                        fail++;
                        lock (sync)
                        {
                            reconnects++;
                            // Before metadata, four straight failures close the session so WaitMeta
                            // yields false, HandleVod answers 502 and the next request starts a
                            // new session; after metadata, failures retry for as long as the
                            // session is open.
                            if (!metaDone && fail >= 4) { metaFailed = true; metaDone = true; IsClosed = true; Monitor.PulseAll(sync); }
                        }
                        // Back-off grows 400, 800, 1200 ms and so on, capped at 4000 ms from the
                        // tenth consecutive failure.
                        Thread.Sleep(Math.Min(400 * fail, 4000));
                    }
                }
            }

            /// <summary>
            /// One open-ended ranged GET from pos; the first response of the session also supplies
            /// Total, ContentType and the Direct decision.
            /// </summary>
            private void StreamFrom(long pos)
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
                req.UserAgent = StreamRelay.UserAgent;
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                req.AllowAutoRedirect = true;
                req.KeepAlive = false;
                req.AddRange(pos);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    lock (sync)
                    {
                        // A 206 response takes the total after the last slash of Content-Range, so
                        // "bytes 0-1048575/73400320" gives 73400320. A 200 response means ranges
                        // were ignored, so it takes ContentLength and goes Direct. Any total of 0
                        // or less, including an unparsed value, also forces Direct.
                        if (!metaDone)
                        {
                            string cr = resp.Headers["Content-Range"];
                            long total = -1;
                            if (resp.StatusCode == HttpStatusCode.PartialContent && !string.IsNullOrEmpty(cr))
                            {
                                int slash = cr.LastIndexOf('/');
                                long parsed; if (slash >= 0 && long.TryParse(cr.Substring(slash + 1).Trim(), out parsed)) total = parsed;
                            }
                            else if (resp.StatusCode == HttpStatusCode.OK)
                            {
                                total = resp.ContentLength;
                                Direct = true;
                            }
                            if (!string.IsNullOrEmpty(resp.ContentType)) ContentType = resp.ContentType;
                            Total = total;
                            if (total <= 0) Direct = true;
                            metaDone = true;
                            Monitor.PulseAll(sync);
                            // A Direct session reads no body here; HandleVod makes its own request
                            // through PassThrough.
                            if (Direct) return;
                        }
                        else if (resp.StatusCode == HttpStatusCode.OK && pos > 0)
                        {
                            // After metadata, a 200 for a nonzero start means the range was
                            // ignored and the body would begin at byte 0, so the error is raised
                            // and DownloadLoop retries with back-off.
                            throw new IOException("range yok");
                        }
                    }
                    using (Stream rs = resp.GetResponseStream())
                    {
                        byte[] buf = new byte[65536];
                        // pos is chunk-aligned (DownloadLoop guarantees this), so filling starts
                        // at offset 0 of chunk pos / Chunk.
                        long idx = pos / Chunk;
                        lock (sync) { curIdx = idx; curLen = 0; downloaderActive = true; }
                        try
                        {
                            while (!IsClosed)
                            {
                                int n = rs.Read(buf, 0, buf.Length);
                                if (n <= 0) break;
                                int off = 0;
                                lock (sync)
                                {
                                    // A 64 KiB read may cross a chunk boundary, so the bytes are
                                    // copied in pieces. A commit happens when a chunk fills or the
                                    // file end is reached, and each commit advances curIdx. For
                                    // example, with Total 2.5 MiB, chunk 2 is committed holding
                                    // 0.5 MiB.
                                    while (off < n)
                                    {
                                        int room = Chunk - curLen;
                                        int take = Math.Min(room, n - off);
                                        Buffer.BlockCopy(buf, off, curBuf, curLen, take);
                                        curLen += take; off += take;
                                        long abs = curIdx * Chunk + curLen;
                                        if (curLen == Chunk || (Total > 0 && abs >= Total))
                                            CommitCurrentLocked();
                                    }
                                    // Wakes any Read waiting for this chunk or the next one.
                                    Monitor.PulseAll(sync);
                                    // sınır: oynatmanın yeterince ilerisindeyse bekle
                                    while (!IsClosed && restartPos < 0 && Total > 0 &&
                                           curIdx * Chunk - playPos >= AheadBytes() && curIdx > wantIdx)
                                        Monitor.Wait(sync, 300);
                                    // Read asked for a position elsewhere: this connection is
                                    // dropped, and the partly filled chunk is discarded in the
                                    // finally block.
                                    if (restartPos >= 0) break;
                                    // Reading on would only re-download cached data; DownloadLoop
                                    // skips ahead to the next missing chunk instead.
                                    if (curLen == 0 && Has(curIdx)) break; // yeniden bağlanma aynı sınıra denk geldi
                                    if (Total > 0 && curIdx * Chunk >= Total) break;
                                }
                            }
                        }
                        finally
                        {
                            // Resets the in-progress chunk and leaves cursor at its start, so
                            // DownloadLoop resumes there; bytes of an uncommitted partial chunk
                            // are lost and fetched again.
                            lock (sync) { downloaderActive = false; curLen = 0; cursor = curIdx * Chunk; }
                        }
                    }
                }
            }

            /// <summary>
            /// Writes the in-progress chunk to its slot at offset slot * Chunk. An already cached
            /// chunk is not rewritten, but the index still advances. On a write error the slot goes
            /// to freeSlots, and the exception travels up to DownloadLoop's retry.
            /// </summary>
            private void CommitCurrentLocked()
            {
                if (curLen <= 0) return;
                long idx = curIdx;
                if (!Has(idx))
                {
                    int slot = AllocSlotLocked();
                    try
                    {
                        pool.Seek((long)slot * Chunk, SeekOrigin.Begin);
                        pool.Write(curBuf, 0, curLen);
                    }
                    catch { FreeSlotLocked(slot); throw; }
                    slotOf[idx] = slot; keyOfSlot[slot] = idx; slotLen[slot] = curLen;
                }
                if (idx == wantIdx) wantIdx = -1;
                curIdx = idx + 1; curLen = 0;
            }

            /// <summary>
            /// Order: a previously freed slot, then a fresh one, then eviction of the cached chunk
            /// farthest from playback.
            /// </summary>
            private int AllocSlotLocked()
            {
                if (freeSlots.Count > 0) return freeSlots.Pop();
                if (nextSlot < maxSlots) return nextSlot++;
                // Havuz dolu: oynatma konumundan en uzaktaki dilim yeniden kullanılır
                // (geride kalan dilimler dört kat uzak sayılır).
                long playIdx = playPos / Chunk;
                long victim = -1, bestDist = -1;
                foreach (KeyValuePair<long, int> kv in slotOf)
                {
                    long idx = kv.Key;
                    // With playback in chunk 100, chunk 90 scores 40 and chunk 130 scores 30, so
                    // the older chunk behind playback is evicted first.
                    long dist = idx < playIdx ? (playIdx - idx) * 4 : (idx - playIdx);
                    if (dist > bestDist) { bestDist = dist; victim = idx; }
                }
                // The evicted chunk disappears from all three maps; the caller then overwrites the
                // slot's contents.
                int slot = slotOf[victim];
                slotOf.Remove(victim); keyOfSlot.Remove(slot); slotLen.Remove(slot);
                return slot;
            }

            private void FreeSlotLocked(int slot) { freeSlots.Push(slot); }

            /// <summary>Önbellekteki veriyi döndürür. Dilim yoksa indiriciyi o konuma yönlendirir ve bekler.</summary>
            public int Read(long pos, byte[] dst, int count, int timeoutMs)
            {
                // Never returns data past the end of one chunk, so callers loop; for example, pos
                // 3,500,000 reads from chunk 3 starting at byte 354,272.
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                long idx = pos / Chunk;
                int intra = (int)(pos % Chunk);
                lock (sync)
                {
                    while (!IsClosed)
                    {
                        int slot;
                        if (slotOf.TryGetValue(idx, out slot))
                        {
                            int len = slotLen[slot];
                            // A position past the valid length of a short final chunk yields 0.
                            if (intra >= len) return 0;
                            int take = Math.Min(count, len - intra);
                            pool.Seek((long)slot * Chunk + intra, SeekOrigin.Begin);
                            int rd = 0;
                            while (rd < take)
                            {
                                int r = pool.Read(dst, rd, take - rd);
                                if (r <= 0) break;
                                else rd += r;
                            }
                            // The first served byte starts the clock used by AheadBytes.
                            if (firstServe == DateTime.MinValue) firstServe = DateTime.UtcNow;
                            servedBytes += rd;
                            return rd;
                        }
                        // Serves from the chunk still being downloaded, as long as the requested
                        // offset has already arrived.
                        if (downloaderActive && curIdx == idx && intra < curLen)
                        {
                            int take = Math.Min(count, curLen - intra);
                            Buffer.BlockCopy(curBuf, intra, dst, 0, take);
                            if (firstServe == DateTime.MinValue) firstServe = DateTime.UtcNow;
                            servedBytes += take;
                            return take;
                        }
                        // If the downloader is active, at or behind the wanted chunk and at most
                        // 24 chunks short of it, the reader waits. With curIdx 10, idx 30 waits,
                        // while idx 40 or idx 5 asks for a restart there. An earlier restart
                        // request that has not been consumed yet is kept.
                        bool waiting = downloaderActive && curIdx <= idx && idx - curIdx <= 24;
                        if (!waiting && restartPos < 0) restartPos = idx * Chunk;
                        wantIdx = idx;
                        Monitor.PulseAll(sync);
                        int ms = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (ms <= 0) return 0;
                        // Waits in slices of at most 250 ms; returns 0 on timeout or when the
                        // session closes.
                        Monitor.Wait(sync, Math.Min(ms, 250));
                    }
                    return 0;
                }
            }

            /// <summary>
            /// aheadBytes counts the whole chunks cached without a gap from the playback chunk
            /// onward.
            /// </summary>
            public string StatsJson()
            {
                lock (sync)
                {
                    long aheadBytes = 0;
                    long b = playPos / Chunk;
                    while (slotOf.ContainsKey(b)) { b++; aheadBytes += Chunk; }
                    return "{\"total\":" + Total +
                        ",\"direct\":" + (Direct ? "true" : "false") +
                        ",\"chunks\":" + slotOf.Count +
                        ",\"aheadMiB\":" + (aheadBytes / (1024 * 1024)) +
                        ",\"aheadBytes\":" + aheadBytes +
                        ",\"playPos\":" + playPos +
                        ",\"aheadTargetMiB\":" + (AheadBytes() / (1024 * 1024)) +
                        ",\"reconnects\":" + reconnects + "}";
                }
            }
        }

        /// <summary>
        /// Reuses the current session only for the same URL while it is open; any other URL
        /// disposes it, so only one VOD source is relayed at a time.
        /// </summary>
        public static void HandleVod(NetworkStream ns, string method, string url, long rangeStart, long rangeEnd)
        {
            ns.WriteTimeout = -1;
            // Yalnız HTTP(S) adresleri.
            if (!IsAllowedUrl(url)) { Simple(ns, "400 Bad Request"); return; }
            VodSession s;
            lock (gate)
            {
                if (vod == null || vod.Url != url || vod.IsClosed)
                {
                    if (vod != null) vod.Dispose();
                    vod = new VodSession(url);
                    vod.Start();
                }
                s = vod;
            }
            // Waits up to 20 s for the first upstream response; failure or closure gives 502.
            if (!s.WaitMeta(20000)) { Simple(ns, "502 Bad Gateway"); return; }
            if (s.Direct)
            {
                PassThrough(ns, method, url);
                return;
            }
            long total = s.Total;
            // A negative rangeStart means no Range header, so the range begins at 0. A rangeEnd
            // that is missing, below lo or past the end becomes total - 1. With total 10,000,000
            // and "bytes=9000000-", hi is 9,999,999 and count is 1,000,000.
            long lo = rangeStart < 0 ? 0 : rangeStart;
            if (lo >= total) { Simple(ns, "416 Range Not Satisfiable"); return; }
            long hi = (rangeEnd >= lo && rangeEnd < total) ? rangeEnd : total - 1;
            long count = hi - lo + 1;
            // Always answers 206 with an exact Content-Range, even when the browser sent no Range
            // header.
            string h =
                "HTTP/1.1 206 Partial Content\r\n" +
                "Content-Type: " + s.ContentType + "\r\n" +
                "Accept-Ranges: bytes\r\n" +
                "Access-Control-Allow-Origin: " + AllowOrigin + "\r\n" +
                "Content-Range: bytes " + lo + "-" + hi + "/" + total + "\r\n" +
                "Content-Length: " + count + "\r\n" +
                "Cache-Control: no-store\r\n" +
                "Connection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(h);
            ns.Write(hb, 0, hb.Length);
            if (method == "HEAD") return;
            // Only responses of 8 MiB or more move playPos and reset the rate counters; smaller
            // requests leave the playback position as it was.
            bool scrub = count >= 8 * 1024 * 1024;
            if (scrub) s.NotePlay(lo, true);
            byte[] buf = new byte[256 * 1024];
            long pos = lo;
            while (pos <= hi)
            {
                int want = (int)Math.Min(buf.Length, hi - pos + 1);
                // Each Read returns at most want bytes and no more than the rest of one chunk,
                // waiting up to 60 s. A 0 ends the response short of its Content-Length.
                int got = s.Read(pos, buf, want, 60000);
                if (got <= 0) return;        // uzak hata: elimizdeki baytı gönderip kapat
                ns.Write(buf, 0, got);
                pos += got;
                if (scrub) s.NotePlay(pos, false);
            }
        }

        /// <summary>Kaynak aralık isteklerini desteklemiyorsa yanıtı olduğu gibi aktarır.</summary>
        private static void PassThrough(NetworkStream ns, string method, string url)
        {
            // Fresh request without Range: the status is always 200, no Content-Length is written,
            // and Connection: close lets the body end when the socket closes.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = StreamRelay.UserAgent;
            req.Timeout = 20000;
            req.ReadWriteTimeout = 30000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                string hdr = "HTTP/1.1 200 OK\r\n" +
                    "Content-Type: " + (string.IsNullOrEmpty(resp.ContentType) ? "video/mp4" : resp.ContentType) + "\r\n" +
                    "Access-Control-Allow-Origin: " + AllowOrigin + "\r\n" +
                    "Connection: close\r\n\r\n";
                byte[] hb = Encoding.ASCII.GetBytes(hdr);
                ns.Write(hb, 0, hb.Length);
                if (method == "HEAD") return;
                using (Stream rs = resp.GetResponseStream())
                {
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = rs.Read(buf, 0, buf.Length)) > 0) ns.Write(buf, 0, n);
                }
            }
        }

        /// <summary>
        /// Empty-bodied status response; used for 400, 416 and 502.
        /// </summary>
        private static void Simple(NetworkStream ns, string status)
        {
            byte[] b = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            ns.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Same reuse rule as HandleVod: a different URL or a closed session replaces the single
        /// live session. Headers go out before any upstream data is known to exist.
        /// </summary>
        public static void HandleLive(NetworkStream ns, string url)
        {
            ns.WriteTimeout = -1;
            if (!IsAllowedUrl(url)) { Simple(ns, "400 Bad Request"); return; }
            LiveSession s;
            lock (gate)
            {
                if (live == null || live.Url != url || live.IsClosed)
                {
                    if (live != null) live.Dispose();
                    live = new LiveSession(url);
                    live.Start();
                }
                s = live;
            }
            string h =
                "HTTP/1.1 200 OK\r\n" +
                "Content-Type: video/mp2t\r\n" +
                "Access-Control-Allow-Origin: " + AllowOrigin + "\r\n" +
                "Cache-Control: no-store\r\n" +
                "Connection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(h);
            ns.Write(hb, 0, hb.Length);
            try
            {
                // Starts at the current head, so a new client gets only bytes that arrive after it
                // joins, never the buffered backlog.
                long pos = s.StartOffset();
                byte[] buf = new byte[65536];
                while (!s.IsClosed)
                {
                    // Waits up to 1.5 s per call; 0 with the channel still alive just loops again.
                    int n = s.Read(ref pos, buf, 1500);
                    if (n > 0) ns.Write(buf, 0, n);
                    else if (s.IsDead) break;
                }
            }
            catch { }
            finally
            {
                // When this client leaves, through a disconnect, a write error or a dead channel,
                // the session is disposed if it is still this one or carries the same URL, which
                // stops the upstream download.
                lock (gate)
                {
                    if (live != null && (live == s || live.Url == url))
                    {
                        try { live.Dispose(); } catch { }
                        live = null;
                    }
                }
            }
        }

        // ==================== Canlı: kayan tampon ====================

        private sealed class LiveSession : IDisposable
        {
            /// <summary>
            /// Trim threshold for the rolling buffer; the oldest blocks are dropped once more than
            /// this is held.
            /// </summary>
            private const long MaxBytes = 64L * 1024 * 1024;
            public readonly string Url;
            public volatile bool IsClosed;
            public volatile bool IsDead;

            private readonly object sync = new object();
            /// <summary>
            /// Blocks keep the sizes the upstream reads produced. tailOffset is the absolute stream
            /// offset of the first byte held and headOffset the offset just past the last, so their
            /// difference always equals the summed block lengths.
            /// </summary>
            private readonly LinkedList<byte[]> blocks = new LinkedList<byte[]>();
            private long tailOffset;
            private long headOffset;
            private readonly DateTime started = DateTime.UtcNow;
            private DateTime lastData = DateTime.UtcNow;
            private Thread thread;

            /// <summary>
            /// Total bytes received and seconds since creation; invariant culture keeps '.' as the
            /// decimal separator in the JSON.
            /// </summary>
            public string StatsJson()
            {
                long head;
                lock (sync) { head = headOffset; }
                double sec = (DateTime.UtcNow - started).TotalSeconds;
                return "{\"bytes\":" + head + ",\"sec\":" + sec.ToString("0.0", CultureInfo.InvariantCulture) + "}";
            }
            public LiveSession(string url) { Url = url; }

            public void Start()
            {
                thread = new Thread(delegate() { try { Loop(); } catch (Exception e) { StreamRelay.Log("canlı iş parçacığı: " + e); } });
                thread.IsBackground = true;
                thread.Name = "LiveRelay";
                thread.Start();
            }

            /// <summary>
            /// The buffer is not released; the thread is joined for up to 1.5 s after closing, and
            /// readers wake on the pulse and see IsClosed.
            /// </summary>
            public void Dispose()
            {
                IsClosed = true;
                lock (sync) Monitor.PulseAll(sync);
                try { if (thread != null) thread.Join(1500); } catch { }
            }

            public long StartOffset() { lock (sync) return headOffset; }

            /// <summary>
            /// Reconnects whenever the upstream ends or fails; data from a new connection is
            /// appended after the old, so offsets keep growing without reset.
            /// </summary>
            private void Loop()
            {
                int fail = 0;
                while (!IsClosed)
                {
                    try
                    {
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
                        req.UserAgent = StreamRelay.UserAgent;
                        req.Timeout = 15000;
                        req.ReadWriteTimeout = 15000;
                        req.AllowAutoRedirect = true;
                        req.KeepAlive = false;
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        using (Stream stream = resp.GetResponseStream())
                        {
                            // A successful connection clears the failure count even if it delivers
                            // no data.
                            fail = 0;
                            byte[] buf = new byte[65536];
                            int n;
                            while (!IsClosed && (n = stream.Read(buf, 0, buf.Length)) > 0)
                            {
                                // buf is reused for every read, so each block gets its own copy.
                                byte[] chunk = new byte[n];
                                Buffer.BlockCopy(buf, 0, chunk, 0, n);
                                lock (sync)
                                {
                                    blocks.AddLast(chunk);
                                    headOffset += n;
                                    // Drops the oldest blocks while over 64 MiB but always keeps
                                    // at least one, so a single block may exceed the limit.
                                    while (headOffset - tailOffset > MaxBytes && blocks.Count > 1)
                                    {
                                        tailOffset += blocks.First.Value.Length;
                                        blocks.RemoveFirst();
                                    }
                                    lastData = DateTime.UtcNow;
                                    Monitor.PulseAll(sync);
                                }
                            }
                        }
                    }
                    catch (Exception) { fail++; }
                    if (IsClosed) break;
                    // 2 dakikadır hiç veri gelmediyse kanal ölmüş olabilir
                    if ((DateTime.UtcNow - lastData).TotalSeconds > 120 && fail > 3)
                    {
                        IsDead = true; break;
                    }
                    // Waits 250 ms after a clean end, then 500, 750 and so on for failures, capped
                    // at 3000 ms.
                    Thread.Sleep(Math.Min(250 * (fail + 1), 3000));
                }
                // Final pulse so blocked readers notice IsDead or IsClosed instead of waiting out
                // their timeout.
                lock (sync) Monitor.PulseAll(sync);
            }

            /// <summary>pos'tan başlayarak en fazla dst.Length bayt kopyalar; 0 = veri yok.</summary>
            public int Read(ref long pos, byte[] dst, int waitMs)
            {
                // A reader that fell behind the trimmed tail jumps forward to it and loses the
                // skipped bytes. The block holding pos is found by walking from the tail, and data
                // comes from that one block only. With tail 1000 and blocks of 500 and 700, pos
                // 1600 reads the second block from offset 100.
                lock (sync)
                {
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
                    while (!IsClosed)
                    {
                        if (pos < tailOffset) pos = tailOffset;
                        if (pos < headOffset)
                        {
                            long off = tailOffset;
                            foreach (byte[] b in blocks)
                            {
                                if (pos < off + b.Length)
                                {
                                    int rel = (int)(pos - off);
                                    int take = Math.Min(dst.Length, b.Length - rel);
                                    Buffer.BlockCopy(b, rel, dst, 0, take);
                                    pos += take;
                                    return take;
                                }
                                off += b.Length;
                            }
                        }
                        int ms = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (ms <= 0) return 0;
                        // Woken by Loop's pulse on new data, or by Dispose; a dead channel returns
                        // 0 so HandleLive can stop.
                        Monitor.Wait(sync, ms);
                        if (IsDead) return 0;
                    }
                    return 0;
                }
            }
        }
    }
}
