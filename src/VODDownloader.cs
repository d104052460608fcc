/*
 * Keeps a catalogue of downloaded and partly downloaded videos and runs one download at a time in
 * the background, splitting it into byte ranges that several worker tasks fetch over HTTP and
 * write into a preallocated ".part" file. Finished items are kept in a JSON index file. Each
 * unfinished item has a "dl_<id>.part.json" sidecar holding its remaining ranges, so a later start
 * with the same id resumes where it stopped. An in-memory cache, loaded once from both sources,
 * answers every lookup. A shared lock and a single cancellation source keep just one download
 * active, and the UI learns of progress, pauses, errors and completion through "KIND|json" strings
 * passed to a callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Web.Script.Serialization;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Net;

namespace ProIPTVPlayer
{
    #region === İNDİRME YÖNETİCİSİ (VODDownloader) ===
    /// <summary>
    /// Static state shared by every caller. The lock guards the cache loading, the active-download
    /// fields and the file deletions, and the cache is the single source every lookup reads.
    /// </summary>
    public static class VODDownloader
    {
        /// <summary>
        /// Taken by EnsureLoaded, Pause, Cancel, the Delete methods and the start and end of each
        /// download. Monitor locks are reentrant, so methods holding it can call DeleteIncomplete
        /// or EnsureLoaded, which take it again.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// One serializer is used both for the index and sidecar files and for the payloads posted
        /// to the web interface.
        /// </summary>
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Keyed by download id. It holds completed items from the index and unfinished items from
        /// the sidecars, and a running download replaces its entry whenever it saves.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DownloadItem> _cachedItems = new ConcurrentDictionary<string, DownloadItem>();
        /// <summary>
        /// Set once by EnsureLoaded, even if loading failed, so a broken index is not read again
        /// during the same run.
        /// </summary>
        private static bool _loaded = false;

        /// <summary>
        /// Cancellation source of the download started most recently. Pause, Cancel, DeleteAll and
        /// a new StartDownload cancel it.
        /// </summary>
        private static CancellationTokenSource _activeCts = null;
        /// <summary>
        /// Only written, set when a download starts and cleared when it ends. No code here reads
        /// it.
        /// </summary>
        private static DownloadItem _currentItem = null;
        /// <summary>
        /// Id of the running download. Pause and Cancel act only when the id they are given matches
        /// this one.
        /// </summary>
        private static string _activeDownloadId = null;
        /// <summary>
        /// Ids of running downloads that Cancel or DeleteAll deleted; their cancellation path deletes
        /// their files again instead of saving them, since it may run after that deletion.
        /// </summary>
        private static readonly HashSet<string> _deletedActiveIds = new HashSet<string>();

        public static string DownloadsDir
        {
            get
            {
                // Reading the property creates the folder under local application data if it is
                // missing, so callers can write into it straight away.
                string appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PlayTimeTwoo", "downloads");
                if (!Directory.Exists(appDir)) Directory.CreateDirectory(appDir);
                return appDir;
            }
        }

        /// <summary>
        /// Holds completed items only. Unfinished ones live in their own sidecar files.
        /// </summary>
        private static string IndexFilePath
        {
            get { return Path.Combine(DownloadsDir, "downloads_index.json"); }
        }

        /// <summary>
        /// Builds "dl_&lt;id&gt;&lt;suffix&gt;" inside the downloads folder and throws
        /// ArgumentException if the resolved path lands in another directory. For example, an id
        /// containing a path separator or "..\" resolves elsewhere and is rejected.
        /// </summary>
        private static string DownloadFilePath(string id, string suffix)
        {
            // Trailing separators are trimmed so the base path compares equal to what
            // Path.GetDirectoryName returns for a file inside it.
            string baseDir = Path.GetFullPath(DownloadsDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(baseDir, "dl_" + id + suffix));
            if (!string.Equals(Path.GetDirectoryName(full), baseDir, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Geçersiz indirme kimliği.");
            return full;
        }

        /// <summary>
        /// Derives a stable id from the trimmed URL, so requesting the same URL again maps to the
        /// same cache entry and the same ".part" file, and a download can resume.
        /// </summary>
        public static string IdForUrl(string url)
        {
            // An empty URL gets a random id, so it can never match an earlier entry.
            if (string.IsNullOrEmpty(url)) return Guid.NewGuid().ToString("N");
            string u = url.Trim();
            // Each character is XORed into a 32-bit value, which is then multiplied. The uint
            // arithmetic wraps modulo 2^32 because the code is not in a checked context.
            uint hash = 2166136261;
            foreach (char c in u)
            {
                hash = (hash ^ c) * 16777619;
            }
            // Result is 8 hex digits, an underscore and the trimmed length, for example
            // "xxxxxxxx_25" for a 25-character URL. Adding the length makes a collision less
            // likely.
            return hash.ToString("x8") + "_" + u.Length;
        }

        /// <summary>
        /// Loads the cache on first use with double-checked locking. Every public query calls this
        /// first.
        /// </summary>
        public static void EnsureLoaded()
        {
            // Fast path that skips the lock once loading has finished.
            if (_loaded) return;
            lock (_lock)
            {
                if (_loaded) return;
                try
                {
                    // Clearing first means any entries added before loading finished are replaced
                    // by what is on disk.
                    _cachedItems.Clear();
                    string indexFile = IndexFilePath;
                    if (File.Exists(indexFile))
                    {
                        string content = File.ReadAllText(indexFile, Encoding.UTF8);
                        // An index that fails to parse is skipped, so the sidecars below still load.
                        List<DownloadItem> list = null;
                        try { list = _json.Deserialize<List<DownloadItem>>(content); } catch { }
                        if (list != null)
                        {
                            foreach (var item in list)
                            {
                                // Index entries are kept only if they have an id, are marked
                                // complete and their file still exists, so files deleted outside
                                // the program drop out of the list.
                                if (item != null && !string.IsNullOrEmpty(item.Id) && item.IsCompleted && File.Exists(item.FilePath))
                                {
                                    // Size and progress are taken from the file on disk rather
                                    // than trusted from the JSON.
                                    item.FileSize = new FileInfo(item.FilePath).Length;
                                    item.DownloadedBytes = item.FileSize;
                                    item.Percent = 100;
                                    _cachedItems[item.Id] = item;
                                }
                            }
                        }
                    }

                    // Eksik indirmeleri de yükle
                    var files = Directory.GetFiles(DownloadsDir, "dl_*.part.json");
                    // Each sidecar is parsed on its own inside a try, so one corrupt sidecar skips
                    // only that entry.
                    foreach (string file in files)
                    {
                        try
                        {
                            string c = File.ReadAllText(file, Encoding.UTF8);
                            var item = _json.Deserialize<DownloadItem>(c);
                            if (item != null && !string.IsNullOrEmpty(item.Id))
                            {
                                // A sidecar without its ".part" data file is ignored, because
                                // there would be nothing to resume into.
                                string part = DownloadFilePath(item.Id, ".part");
                                if (File.Exists(part))
                                {
                                    item.IsCompleted = false;
                                    item.FilePath = part;
                                    if (item.TotalBytes > 0)
                                    {
                                        // Capped at 99 so an unfinished item never shows as
                                        // complete. For example, 60 of 120 bytes gives 50, and a
                                        // sidecar claiming all bytes still shows 99.
                                        item.Percent = (int)Math.Max(0, Math.Min(99, (item.DownloadedBytes * 100) / item.TotalBytes));
                                    }
                                    _cachedItems[item.Id] = item;
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                // Reached even after an exception, so loading is attempted once per run.
                _loaded = true;
            }
        }

        /// <summary>
        /// Rewrites the index from the completed cache entries. Callers hold the lock, so two
        /// rewrites do not interleave.
        /// </summary>
        private static void SaveIndexLocked()
        {
            try
            {
                List<DownloadItem> list = new List<DownloadItem>();
                foreach (var kvp in _cachedItems)
                {
                    // Unfinished entries are left out because their state is kept in their
                    // sidecars.
                    if (kvp.Value != null && kvp.Value.IsCompleted)
                    {
                        list.Add(kvp.Value);
                    }
                }
                string json = _json.Serialize(list);
                string indexFile = IndexFilePath;
                // Writes to a temporary file first, then deletes the old index and moves the new
                // one into place, so a failed write leaves the old index untouched. All errors are
                // swallowed.
                string tmp = indexFile + ".tmp";
                File.WriteAllText(tmp, json, Encoding.UTF8);
                if (File.Exists(indexFile)) File.Delete(indexFile);
                File.Move(tmp, indexFile);
            }
            catch { }
        }

        /// <summary>
        /// Saves an unfinished item's progress and remaining ranges to its sidecar and puts the
        /// same object into the cache, so the list shows live progress. Items with no id and any
        /// write error are ignored.
        /// </summary>
        public static void SaveIncompleteToDisk(DownloadItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Id)) return;
            try
            {
                // Stamped as a round-trip UTC string, whose fixed format sorts in time order when
                // compared as text. GetDownloadsJson relies on this.
                item.UpdatedAt = DateTime.UtcNow.ToString("o");
                string file = DownloadFilePath(item.Id, ".part.json");
                string json = _json.Serialize(item);
                string tmp = file + ".tmp";
                File.WriteAllText(tmp, json, Encoding.UTF8);
                if (File.Exists(file)) File.Delete(file);
                // Same temporary-file-then-move order as the index, so a reader sees either the
                // old sidecar or the new one.
                File.Move(tmp, file);
                
                // bellek önbelleğini de güncelle
                _cachedItems[item.Id] = item;
            }
            catch { }
        }

        /// <summary>
        /// Deletes only the sidecar. The ".part" data and the cache entry are left alone. An
        /// invalid id throws inside the try and is ignored.
        /// </summary>
        public static void RemoveIncompleteFromDisk(string id)
        {
            try
            {
                string file = DownloadFilePath(id, ".part.json");
                if (File.Exists(file)) File.Delete(file);
            }
            catch { }
        }

        /// <summary>
        /// Serializes every cached item for the UI.
        /// </summary>
        public static string GetDownloadsJson()
        {
            EnsureLoaded();
            List<DownloadItem> list = new List<DownloadItem>(_cachedItems.Values);
            // Devam eden işleri en üste alalım, sonra en son güncellenenler
            list.Sort((a, b) => {
                // Unfinished items sort before completed ones, and within each group newer
                // UpdatedAt values come first. A null UpdatedAt is compared as "", so it sorts
                // last.
                if (a.IsCompleted != b.IsCompleted) return a.IsCompleted ? 1 : -1;
                return string.Compare(b.UpdatedAt ?? "", a.UpdatedAt ?? "", StringComparison.Ordinal);
            });
            return _json.Serialize(list);
        }

        /// <summary>
        /// Returns null for an empty URL or when nothing matches.
        /// </summary>
        public static DownloadItem GetByUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            EnsureLoaded();
            string id = IdForUrl(url);
            DownloadItem item;
            // Fast path for items whose id was derived from this URL.
            if (_cachedItems.TryGetValue(id, out item)) return item;
            // Fallback for items stored under an id the caller supplied: a linear scan comparing
            // the untrimmed URL without regard to case.
            foreach (var kvp in _cachedItems)
            {
                if (string.Equals(kvp.Value.Url, url, StringComparison.OrdinalIgnoreCase)) return kvp.Value;
            }
            return null;
        }

        /// <summary>
        /// Returns null for an empty id or an unknown id, without creating an entry.
        /// </summary>
        public static DownloadItem GetById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            EnsureLoaded();
            DownloadItem item;
            _cachedItems.TryGetValue(id, out item);
            return item;
        }

        /// <summary>
        /// Also checks that the file still exists on disk, so a file removed outside the program
        /// counts as not downloaded.
        /// </summary>
        public static bool IsDownloaded(string url)
        {
            DownloadItem item = GetByUrl(url);
            return item != null && item.IsCompleted && File.Exists(item.FilePath);
        }

        /// <summary>
        /// True for any unfinished cached entry. It does not check whether the ".part" file still
        /// exists.
        /// </summary>
        public static bool IsIncomplete(string url)
        {
            DownloadItem item = GetByUrl(url);
            return item != null && !item.IsCompleted;
        }

        /// <summary>
        /// Cancels the running download only if it is this id. ExecuteDownloadAsync then saves the
        /// remaining ranges and StartDownload posts DOWNLOAD_PAUSED, so the partial data stays on
        /// disk and can be resumed.
        /// </summary>
        public static void Pause(string id)
        {
            lock (_lock)
            {
                if (_activeDownloadId == id && _activeCts != null)
                {
                    try { _activeCts.Cancel(); } catch { }
                }
            }
        }

        /// <summary>
        /// Same as Pause, plus an optional removal of the sidecar, the ".part" file and the cache
        /// entry.
        /// </summary>
        public static void Cancel(string id, bool deletePartial)
        {
            lock (_lock)
            {
                if (_activeDownloadId == id && _activeCts != null)
                {
                    try { _activeCts.Cancel(); } catch { }
                }
                // DeleteIncomplete takes the same lock again, which works because Monitor locks
                // are reentrant.
                if (deletePartial)
                {
                    DeleteIncomplete(id);
                    if (_activeDownloadId == id) _deletedActiveIds.Add(id);
                }
            }
        }

        /// <summary>
        /// Removes every trace of an unfinished item: the sidecar, the ".part" data and the cache
        /// entry. The index is not touched.
        /// </summary>
        public static void DeleteIncomplete(string id)
        {
            lock (_lock)
            {
                try
                {
                    RemoveIncompleteFromDisk(id);
                    string temp = DownloadFilePath(id, ".part");
                    if (File.Exists(temp)) File.Delete(temp);
                    DownloadItem ignore;
                    // The entry is dropped from the cache even if it was missing from disk, so it
                    // disappears from the list.
                    _cachedItems.TryRemove(id, out ignore);
                }
                catch { }
            }
        }

        /// <summary>
        /// Removes one item, whether it is finished or not. Nothing happens if the id is not in the
        /// cache.
        /// </summary>
        public static void Delete(string id)
        {
            lock (_lock)
            {
                try
                {
                    DownloadItem item;
                    if (_cachedItems.TryRemove(id, out item))
                    {
                        // A completed item means deleting its final file and rewriting the index
                        // without it.
                        if (item.IsCompleted)
                        {
                            if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                            {
                                File.Delete(item.FilePath);
                            }
                            SaveIndexLocked();
                        }
                        else
                        {
                            // The entry is already out of the cache, so DeleteIncomplete only has
                            // files left to remove.
                            DeleteIncomplete(id);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Cancels whatever is running, deletes every known file and the index, clears the cache,
        /// then sweeps every "dl_*" file in the folder. The sweep catches parts, sidecars and
        /// finished files that were not in the cache.
        /// </summary>
        public static void DeleteAll()
        {
            lock (_lock)
            {
                try
                {
                    // Cancels regardless of id, because everything is being removed.
                    if (_activeCts != null)
                    {
                        try { _activeCts.Cancel(); } catch { }
                    }
                    if (_activeDownloadId != null) _deletedActiveIds.Add(_activeDownloadId);

                    EnsureLoaded();
                    // Each file deletion has its own try, so a locked file does not stop the rest.
                    foreach (var kvp in _cachedItems)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(kvp.Value.FilePath) && File.Exists(kvp.Value.FilePath))
                            {
                                File.Delete(kvp.Value.FilePath);
                            }
                        }
                        catch { }
                    }
                    _cachedItems.Clear();

                    try
                    {
                        if (File.Exists(IndexFilePath)) File.Delete(IndexFilePath);
                    }
                    catch { }

                    // Tüm parçaları ve json'ları temizle
                    var files = Directory.GetFiles(DownloadsDir, "dl_*");
                    // This pattern also matches temporary sidecar files and leftover final files,
                    // so the folder has no download files afterwards.
                    foreach (var f in files)
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Launches Explorer on the folder. Reading DownloadsDir creates the folder first if
        /// needed.
        /// </summary>
        public static void OpenDownloadsFolder()
        {
            try
            {
                Process.Start("explorer.exe", DownloadsDir);
            }
            catch { }
        }

        #region --- Parçalı İndirme Mantığı ---

        /// <summary>
        /// Returns at once. The download runs on a thread pool task, and every outcome is reported
        /// only through postToWeb.
        /// </summary>
        public static void StartDownload(string jsonReq, Action<string> postToWeb)
        {
            // The request JSON is deserialized into a DownloadItem, so title, kind, connection
            // count and an optional id come from the caller.
            Task.Run(async () =>
            {
                DownloadItem item;
                try
                {
                    item = _json.Deserialize<DownloadItem>(jsonReq);
                    // A null item or a missing URL is dropped without any message.
                    if (item == null || string.IsNullOrEmpty(item.Url)) return;
                }
                catch (Exception ex)
                {
                    postToWeb("DOWNLOAD_ERROR|" + _json.Serialize(new { error = "Geçersiz istek: " + ex.Message }));
                    return;
                }

                // Without an explicit id the URL hash is used, so a repeated request for the same
                // URL finds the earlier sidecar and resumes.
                string itemId = string.IsNullOrEmpty(item.Id) ? IdForUrl(item.Url) : item.Id;
                item.Id = itemId;

                CancellationTokenSource cts;
                // Only one download runs at a time. Starting another cancels the previous one,
                // which then reports DOWNLOAD_PAUSED with its progress saved.
                lock (_lock)
                {
                    // Mevcut set varsa iptal et
                    if (_activeCts != null)
                    {
                        try { _activeCts.Cancel(); } catch { }
                    }
                    // A fresh source is created for every download, so cancelling the old one does
                    // not affect the new one.
                    _activeCts = new CancellationTokenSource();
                    cts = _activeCts;
                    _activeDownloadId = itemId;
                    _currentItem = item;
                }

                // Cancellation becomes DOWNLOAD_PAUSED. Any other exception, including "size
                // unknown" or a fatal connection failure, becomes DOWNLOAD_ERROR with the message.
                try
                {
                    await ExecuteDownloadAsync(item, cts.Token, postToWeb);
                }
                catch (OperationCanceledException)
                {
                    // Raised when ExecuteDownloadAsync sees its token cancelled after it has saved
                    // the remaining ranges.
                    postToWeb("DOWNLOAD_PAUSED|" + _json.Serialize(new { id = itemId, message = "İndirme duraklatıldı." }));
                }
                catch (Exception ex)
                {
                    postToWeb("DOWNLOAD_ERROR|" + _json.Serialize(new { id = itemId, error = ex.Message }));
                }
                finally
                {
                    // The active id is cleared only if it is still this download's id. If a newer
                    // download has already replaced it, its state is left alone.
                    lock (_lock)
                    {
                        if (_activeDownloadId == itemId)
                        {
                            _activeDownloadId = null;
                            _currentItem = null;
                        }
                        _deletedActiveIds.Remove(itemId);
                    }
                }
            });
        }

        /// <summary>
        /// Works out the target extension and total size, builds or resumes the list of remaining
        /// ranges, and runs up to ten worker tasks with an adaptive connection limit. A monitor
        /// loop posts progress and saves state, and at the end the ".part" file is renamed to the
        /// final file. It throws OperationCanceledException on pause and Exception on failure.
        /// </summary>
        private static async Task ExecuteDownloadAsync(DownloadItem item, CancellationToken ct, Action<string> postToWeb)
        {
            EnsureLoaded();

            // 1. Dosya bilgilerini al
            string ext = ".mp4";
            // Only .mp4, .mkv, .avi and .ts are taken from the URL path, and anything else,
            // including a URL that cannot be parsed, keeps ".mp4".
            try
            {
                Uri uri = new Uri(item.Url);
                string path = uri.AbsolutePath;
                string extension = Path.GetExtension(path);
                if (!string.IsNullOrEmpty(extension))
                {
                    if (extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
                        extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase) ||
                        extension.Equals(".avi", StringComparison.OrdinalIgnoreCase) ||
                        extension.Equals(".ts", StringComparison.OrdinalIgnoreCase))
                    {
                        ext = extension;
                    }
                }
            }
            catch { }

            // The data is always written to the ".part" file and renamed only once every byte has
            // arrived.
            string tempFile = DownloadFilePath(item.Id, ".part");
            string finalFile = DownloadFilePath(item.Id, ext);

            long totalBytes = 0;
            bool supportsRange = false;

            // HEAD isteği yap
            HttpWebRequest headReq = (HttpWebRequest)WebRequest.Create(item.Url);
            // A HEAD request tries to learn the size and whether byte ranges are allowed. Any
            // failure is swallowed and the GET probe below handles it.
            headReq.Method = "HEAD";
            headReq.UserAgent = StreamRelay.UserAgent;
            headReq.Timeout = 12000;

            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)(await headReq.GetResponseAsync()))
                {
                    // ContentLength is -1 when the server sends no length, which falls through to
                    // the probe.
                    totalBytes = resp.ContentLength;
                    string acceptRanges = resp.Headers["Accept-Ranges"];
                    // Ranges are used only if Accept-Ranges mentions "bytes".
                    supportsRange = !string.IsNullOrEmpty(acceptRanges) && acceptRanges.IndexOf("bytes", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { }

            // Probe that asks for the first byte only. The total size is then read from the number
            // after "/" in Content-Range.
            if (totalBytes <= 0)
            {
                // Bazı sunucular HEAD'e cevap vermez. Çok basit bir GET range 0-0 deneyebiliriz.
                HttpWebRequest getReq = (HttpWebRequest)WebRequest.Create(item.Url);
                getReq.Method = "GET";
                getReq.AddRange(0, 0);
                getReq.UserAgent = StreamRelay.UserAgent;
                getReq.Timeout = 12000;

                try
                {
                    using (HttpWebResponse resp2 = (HttpWebResponse)(await getReq.GetResponseAsync()))
                    {
                        string contentRange = resp2.Headers["Content-Range"]; // "bytes 0-0/12345"
                        if (!string.IsNullOrEmpty(contentRange))
                        {
                            // Any Content-Range header is taken as proof that ranges work.
                            supportsRange = true;
                            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(contentRange, @"/(\d+)");
                            if (m.Success)
                            {
                                long.TryParse(m.Groups[1].Value, out totalBytes);
                            }
                        }
                        // If there was no Content-Range, the response's own length is used, which
                        // is the full size when the server ignored the Range header.
                        if (totalBytes <= 0) totalBytes = resp2.ContentLength;
                    }
                }
                catch { }
            }

            // Without a known size nothing can be sliced or preallocated, so the download stops
            // here and StartDownload reports the message.
            if (totalBytes <= 0)
            {
                throw new Exception("Dosya boyutu sunucudan alınamadı veya sunucu erişime kapalı.");
            }

            // Also used below as the divisor for every percentage, which is safe because it is now
            // greater than zero.
            item.TotalBytes = totalBytes;

            // Devam edilen önceki parçaları (Remaining Ranges) yükle veya oluştur
            var prev = GetById(item.Id);
            List<DownloadRange> baseRanges;
            
            // Resumes only if the cached entry is unfinished, reports the same total size, has
            // ranges left and its ".part" file still exists. A changed size restarts from scratch.
            if (prev != null && !prev.IsCompleted && prev.TotalBytes == totalBytes && prev.RemainingRanges != null && prev.RemainingRanges.Count > 0 && File.Exists(tempFile))
            {
                baseRanges = prev.RemainingRanges;
                item.DownloadedBytes = prev.DownloadedBytes;
            }
            else
            {
                // Fresh start: one range covering bytes 0 to totalBytes-1. For example, a
                // 1000-byte file gives range 0..999.
                baseRanges = new List<DownloadRange>();
                baseRanges.Add(new DownloadRange(0, totalBytes - 1));
                item.DownloadedBytes = 0;
                
                // Dosyayı şişir
                using (var fs = new FileStream(tempFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                {
                    // Preallocating the full length lets each worker open the file and write at
                    // its own offset, in any order, with others writing at the same time.
                    fs.SetLength(totalBytes);
                }
            }

            // The Conns value from the request is capped at 10, with 10 used when it is zero or
            // less. Without range support there is one worker, which requests the whole body with
            // no Range header.
            int numConnections = supportsRange 
                ? (item.Conns > 0 ? Math.Min(item.Conns, 10) : 10)
                : 1; // Range desteklenmiyorsa tek parça

            // The remaining ranges are split into many small slices, more slices than workers, so
            // a failed slice can be re-queued and taken by whichever worker is free. Without range
            // support every request returns the body from byte 0, so the ranges are not split.
            List<DownloadRange> slices = supportsRange ? PartitionRanges(baseRanges, numConnections) : baseRanges;

            // Paylaşılan indirme durum değişkenleri
            var activeSlices = new ConcurrentDictionary<int, DownloadRange>(); // workerId -> active DownloadRange
            // Starts from the bytes already downloaded, so resumed progress continues instead of
            // starting from zero.
            long totalDownloadedBytes = item.DownloadedBytes;
            // Workers add to this and the monitor swaps it back to zero each second to compute the
            // speed.
            long bytesInLastSec = 0;
            long lastSpeedCheck = Environment.TickCount;
            long speedBps = 0;
            long lastPostTime = Environment.TickCount;

            // Workers count this down. The workers stop when it reaches zero, and a positive value
            // at the end means the download failed.
            long remainingTotal = 0;
            foreach (var r in slices) remainingTotal += r.Remaining;

            List<Task> workers = new List<Task>();

            // Workers use a linked token, so cancelling the caller's token also stops them.
            var ctsLinked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Shared work queue. Workers take slices from it and put unfinished ones back.
            var sliceQueue = new ConcurrentQueue<DownloadRange>(slices);

            // --- Uyarlanabilir Bağlantı Yönetimi ---
            // Hata veren bağlantılarda eş zamanlı bağlantı sayısı otomatik olarak azaltılır;
            // kalan parçalar mevcut işçilerle tamamlanır.
            object adaptLock = new object();
            // Current connection limit. Workers whose index is at or above it sit idle. It only
            // goes down: 10, 5, 3, 2, 1.
            int allowedConns = numConnections;
            // Failures counted since the last change of limit. Reaching max(2, allowedConns/2)
            // lowers the limit.
            int failsSinceChange = 0;
            // Failures in a row while at one connection. A worker's first received bytes reset it,
            // and eight failures set fatalError.
            int failsAtSingle = 0;
            // Time of the last limit change, used to enforce a 1.5-second gap between reductions.
            long lastLevelChange = Environment.TickCount;
            // Time the last bytes arrived. The monitor uses it to find stalls of 12 seconds or
            // more.
            long lastDataAt = Environment.TickCount;
            // Once set, every worker loop exits and the message is thrown at the end after
            // progress is saved.
            string fatalError = null;
            // Each worker's in-flight request, stored at its own index, so other code can Abort it
            // and make a blocked GetResponseAsync or ReadAsync fail.
            HttpWebRequest[] liveRequests = new HttpWebRequest[numConnections];

            // Steps the limit down and returns true, or returns false when already at 1 or when
            // less than 1500 ms has passed since the last change. Examples: 10 goes to 5, 4 goes
            // to 3, 3 goes to 2, 2 goes to 1.
            Func<bool> reduceLevel = delegate()
            {
                lock (adaptLock)
                {
                    long now = Environment.TickCount;
                    // The gap stops one burst of failures from dropping several levels at once.
                    if (allowedConns <= 1 || (now - lastLevelChange) < 1500)
                        return false;
                    // For example, with 10 allowed the next level is 5, and with 5 allowed it is
                    // 3.
                    int next = allowedConns > 5 ? 5 : (allowedConns > 3 ? 3 : (allowedConns > 2 ? 2 : 1));
                    allowedConns = next;
                    failsSinceChange = 0;
                    failsAtSingle = 0;
                    lastLevelChange = now;
                    Interlocked.Exchange(ref lastDataAt, now);
                    // Azaltma kararından sonra, fazladan açık kalmış olan fazlalık işçileri sokete bile basılıyken öldür
                    for (int i = next; i < liveRequests.Length; i++)
                    {
                        // Requests from workers at or above the new limit are aborted. Their
                        // slices go back to the queue, and those workers then wait because their
                        // index is over the limit.
                        try { HttpWebRequest r = liveRequests[i]; if (r != null) r.Abort(); } catch { }
                    }
                    return true;
                }
            };

            // Records a failed attempt. Above one connection, enough failures lower the limit. At
            // one connection, the eighth failure in a row is fatal.
            Action noteFailure = delegate()
            {
                bool reduced = false;
                lock (adaptLock)
                {
                    if (allowedConns > 1)
                    {
                        failsSinceChange++;
                        // For example, at 10 connections five failures trigger a reduction, and at
                        // 5 or 3 connections two failures do.
                        if (failsSinceChange >= Math.Max(2, allowedConns / 2))
                            reduced = true;
                    }
                    else
                    {
                        failsAtSingle++;
                        // Only the first fatal message is kept.
                        if (failsAtSingle >= 8 && fatalError == null)
                            fatalError = "Sunucu indirme bağlantısını kabul etmiyor. İndirme kaydedildi; daha sonra kaldığı yerden devam ettirebilirsiniz.";
                    }
                }
                if (reduced) reduceLevel();
            };

            // Worker w handles slices while w is below the current limit. Workers are started 50
            // ms apart so connections are not all opened at once.
            for (int w = 0; w < numConnections; w++)
            {
                int wId = w;

                // The pause is skipped before worker 0. A cancelled delay is swallowed, and the
                // workers see the token themselves.
                if (w > 0)
                {
                    try { await Task.Delay(50, ct); } catch { }
                }

                // Each worker loops: take a slice, stream it into the file at its offset, put back
                // whatever is left, and back off after a failure.
                workers.Add(Task.Run(async () =>
                {
                    // A worker stops on cancellation, when no bytes remain, or after a fatal
                    // error. If no slice is available it polls instead of exiting, because other
                    // workers may put slices back.
                    while (!ctsLinked.Token.IsCancellationRequested && Interlocked.Read(ref remainingTotal) > 0 && fatalError == null)
                    {
                        // Workers over the limit check again every 300 ms, so they stay idle
                        // without taking slices.
                        if (wId >= allowedConns) 
                        {
                            try { await Task.Delay(300, ctsLinked.Token); } catch { }
                            continue;
                        }

                        DownloadRange range;
                        // The queue may be empty while other workers still hold slices that could
                        // be put back.
                        if (!sliceQueue.TryDequeue(out range))
                        {
                            // Bekleyen parça yok; kuyruğa geri eklenecek parçaları bekle
                            try { await Task.Delay(100, ctsLinked.Token); } catch { }
                            continue;
                        }

                        // Slices that are already finished are dropped without further work.
                        if (range == null || range.Remaining <= 0) continue;

                        // Registered so the monitor can show this slice's percentage and save its
                        // current position.
                        activeSlices[wId] = range;
                        long currentPos = range.Current;
                        long currentEnd = range.End;

                        HttpWebRequest req = null;
                        HttpWebResponse resp = null;
                        Stream stream = null;
                        FileStream fs = null;
                        bool needsRetry = false;
                        bool madeProgress = false;

                        try
                        {
                            req = (HttpWebRequest)WebRequest.Create(item.Url);
                            req.UserAgent = StreamRelay.UserAgent;
                            req.Timeout = 10000;
                            req.ReadWriteTimeout = 20000;

                            // The request asks for the slice's current position up to its end, so
                            // a re-queued slice continues where it stopped.
                            if (supportsRange)
                            {
                                req.AddRange(currentPos, currentEnd);
                            }
                            
                            // Published so reduceLevel or the stall handler can abort this
                            // request.
                            liveRequests[wId] = req;

                            resp = (HttpWebResponse)(await req.GetResponseAsync());
                            // A non-206 answer to a request starting past byte 0 would send data
                            // from the start of the file, which would be written at the wrong
                            // offset. At position 0 a full 200 body is accepted, because reads
                            // stop at the slice end.
                            if (supportsRange && currentPos > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                                throw new IOException("Sunucu aralık isteğini yok saydı (HTTP " + (int)resp.StatusCode + ")");
                            stream = resp.GetResponseStream();
                            // Without range support the body starts at byte 0, so the bytes before
                            // the slice's position are read and dropped.
                            if (!supportsRange && currentPos > 0)
                            {
                                byte[] skipBuf = new byte[65536];
                                for (long skip = currentPos; skip > 0; )
                                {
                                    int k = await stream.ReadAsync(skipBuf, 0, (int)Math.Min(skipBuf.Length, skip), ctsLinked.Token);
                                    if (k <= 0) throw new IOException("Bağlantı kesildi");
                                    skip -= k;
                                    Interlocked.Exchange(ref lastDataAt, Environment.TickCount);
                                }
                            }

                            // Each worker has its own handle on the preallocated file, and the
                            // file share mode lets the handles exist together.
                            fs = new FileStream(tempFile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                            fs.Seek(currentPos, SeekOrigin.Begin);

                            // 128 KB buffer.
                            byte[] buffer = new byte[131072]; // 128 KB buffer
                            int readCounts;

                            while (range.Current <= currentEnd && !ctsLinked.Token.IsCancellationRequested)
                            {
                                // Each read is capped at the bytes left in the slice, so a
                                // full-body response cannot spill into the next slice. For
                                // example, with 1000 bytes left only 1000 bytes are read.
                                int needed = (int)Math.Min(buffer.Length, currentEnd - range.Current + 1);
                                readCounts = await stream.ReadAsync(buffer, 0, needed, ctsLinked.Token);
                                // The stream ended before the slice was finished. The remainder is
                                // put back in the queue below.
                                if (readCounts <= 0) break;

                                // Bytes are written before the position moves forward, so a saved
                                // position never points past data that was written.
                                fs.Write(buffer, 0, readCounts);
                                
                                // Range.Current'ı ilerlet
                                range.Current += readCounts;

                                Interlocked.Add(ref bytesInLastSec, readCounts);
                                Interlocked.Add(ref remainingTotal, -readCounts);
                                Interlocked.Exchange(ref lastDataAt, Environment.TickCount);

                                // The first bytes on a connection reset the single-connection
                                // failure count, so only failures in a row, with no data in
                                // between, can become fatal.
                                if (!madeProgress)
                                {
                                    madeProgress = true;
                                    lock (adaptLock) { failsAtSingle = 0; }
                                }

                                // The shared total is added atomically across workers. For
                                // example, 300 MB of a 1200 MB file sets Percent to 25.
                                long newVal = Interlocked.Add(ref totalDownloadedBytes, readCounts);
                                item.DownloadedBytes = newVal;
                                item.Percent = (int)Math.Max(0, Math.Min(100, newVal * 100 / totalBytes));
                            }

                            // A connection that ends without sending a byte counts as a failure.
                            // One that sent some bytes does not, and its remainder is simply put
                            // back.
                            if (range.Remaining > 0 && !madeProgress)
                            {
                                if (!ctsLinked.Token.IsCancellationRequested) needsRetry = true;
                            }
                        }
                        catch (Exception)
                        {
                            if (!ctsLinked.Token.IsCancellationRequested) needsRetry = true;
                        }
                        finally
                        {
                            // Cleared first, so aborts aimed at this worker do not hit a request
                            // that has already finished.
                            liveRequests[wId] = null;
                            try { if (fs != null) fs.Dispose(); } catch { }
                            try { if (stream != null) stream.Dispose(); } catch { }
                            try { if (resp != null) resp.Dispose(); } catch { }
                        }

                        DownloadRange removed;
                        // The worker no longer holds the slice, so the monitor shows it at 100 and
                        // the saved state takes the slice from the queue.
                        activeSlices.TryRemove(wId, out removed);

                        // Tamamlanmayan kısmı kuyruğa geri al
                        if (range.Remaining > 0) sliceQueue.Enqueue(range);

                        // After a success, or a partial success, the worker takes the next slice
                        // at once.
                        if (!needsRetry) continue; // Parça bitti, yeni bölüm çek

                        // Failures of workers over the limit come from deliberate aborts and are
                        // not counted.
                        if (wId < allowedConns) noteFailure();

                        // Backoff after a failure. At one connection it grows 500 ms per failure
                        // in a row up to 3 s (for example, 3 failures give 1.5 s); otherwise it is
                        // 400 ms.
                        try { await Task.Delay(allowedConns <= 1 ? Math.Min(3000, 500 * Math.Max(1, failsAtSingle)) : 400, ctsLinked.Token); } catch { }
                    }
                }, ctsLinked.Token));
            }

            // Tüm işçileri takip et
            while (workers.Exists(w => !w.IsCompleted) && !ct.IsCancellationRequested)
            {
                // The monitor runs about every 500 ms until every worker has finished or the
                // caller cancels.
                try { await Task.Delay(500, ct); } catch (OperationCanceledException) { break; }

                long now = Environment.TickCount;
                // Speed is recomputed at most once a second. For example, 3,000,000 bytes over 1.5
                // s gives 2,000,000 B/s.
                if ((now - lastSpeedCheck) >= 1000)
                {
                    long current = Interlocked.Exchange(ref bytesInLastSec, 0);
                    // The interval is never taken as less than half a second when dividing.
                    double elapsedSec = Math.Max(0.5, (now - lastSpeedCheck) / 1000.0);
                    speedBps = (long)(current / elapsedSec);
                    lastSpeedCheck = now;
                }

                // Veri akışı durduysa bağlantıları yenile
                if ((now - Interlocked.Read(ref lastDataAt)) >= 12000 && fatalError == null)
                {
                    // After 12 s with no data, the first step is to lower the limit. If that is
                    // not possible (already at 1, or within 1.5 s of the last change), every live
                    // request is aborted so workers reconnect.
                    if (!reduceLevel())
                    {
                        // The stall timer restarts so the abort is not repeated on every tick.
                        Interlocked.Exchange(ref lastDataAt, now);
                        for (int i = 0; i < liveRequests.Length; i++)
                        {
                            try { HttpWebRequest r = liveRequests[i]; if (r != null) r.Abort(); } catch { }
                        }
                    }
                }

                // One entry per worker. A worker with no slice counts as 100, so idle or waiting
                // workers show as full.
                List<int> workerPercents = new List<int>();
                for (int i = 0; i < numConnections; i++)
                {
                    DownloadRange activeRange;
                    if (activeSlices.TryGetValue(i, out activeRange) && activeRange != null && activeRange.Total > 0)
                    {
                        workerPercents.Add((int)Math.Max(0, Math.Min(100, (activeRange.Completed * 100) / activeRange.Total)));
                    }
                    else
                    {
                        // This includes workers over the limit and workers waiting for the queue.
                        workerPercents.Add(100);
                    }
                }

                // İlerleme raporlama
                var progressData = new { id = item.Id, title = item.Title, kind = item.Kind, percent = item.Percent, downloadedBytes = item.DownloadedBytes, totalBytes = totalBytes, speed = speedBps, slices = workerPercents, conns = allowedConns, limited = allowedConns < numConnections };
                // Posted on every tick. "limited" tells the UI that connections were reduced below
                // the starting count.
                postToWeb("DOWNLOAD_PROGRESS|" + _json.Serialize(progressData));

                // The sidecar is rewritten at most every 2 s, so a crash loses about two seconds
                // of recorded progress.
                if ((now - lastPostTime) >= 2000)
                {
                    lastPostTime = now;
                    item.RemainingRanges = ExtractRemainingRanges(activeSlices, sliceQueue);
                    SaveIncompleteToDisk(item);
                }
            }

            // On pause, or a cancel that keeps the partial data, the current positions are saved
            // before the exception, so a later start resumes from here.
            if (ct.IsCancellationRequested)
            {
                // The workers are awaited first, so every slice is back in the queue and the part
                // file is closed.
                try { await Task.WhenAll(workers); } catch { }
                lock (_lock)
                {
                    if (_deletedActiveIds.Remove(item.Id)) DeleteIncomplete(item.Id);
                    else
                    {
                        item.RemainingRanges = ExtractRemainingRanges(activeSlices, sliceQueue);
                        SaveIncompleteToDisk(item);
                    }
                }
                throw new OperationCanceledException();
            }

            // Reached once every worker has finished. Workers only finish when no bytes remain, a
            // fatal error is set or the token is cancelled.
            await Task.WhenAll(workers);
            // A fatal error or bytes still missing keep the sidecar so the user can resume later,
            // and the message becomes DOWNLOAD_ERROR.
            if (fatalError != null || Interlocked.Read(ref remainingTotal) > 0)
            {
                item.RemainingRanges = ExtractRemainingRanges(activeSlices, sliceQueue);
                SaveIncompleteToDisk(item);
                throw new Exception(fatalError ?? "İndirme tamamlanamadı. Kaldığı yerden devam ettirebilirsiniz.");
            }

            // İndirme tamamlandı!
            RemoveIncompleteFromDisk(item.Id);

            // An existing final file with the same name is replaced.
            if (File.Exists(finalFile)) File.Delete(finalFile);
            // The rename happens only after every byte has been written, so a final file is never
            // partial.
            File.Move(tempFile, finalFile);

            // The item is switched to its completed state before it goes into the index, because
            // SaveIndexLocked writes only completed items.
            item.IsCompleted = true;
            item.FilePath = finalFile;
            item.DownloadedBytes = totalBytes;
            item.Percent = 100;
            item.UpdatedAt = DateTime.UtcNow.ToString("o");
            item.RemainingRanges.Clear();

            // The cache entry and the index are updated under the lock, so this does not
            // interleave with the Delete methods.
            lock (_lock)
            {
                _cachedItems[item.Id] = item;
                SaveIndexLocked();
            }

            // The final path and size go to the UI, which marks the end of a successful download.
            postToWeb("DOWNLOAD_COMPLETED|" + _json.Serialize(new { id = item.Id, title = item.Title, filePath = finalFile, fileSize = totalBytes }));
        }
        
        /// <summary>
        /// Cuts each remaining range into consecutive slices, aiming for at least four slices per
        /// connection on small downloads. The slices cover the same bytes in the same order.
        /// </summary>
        private static List<DownloadRange> PartitionRanges(List<DownloadRange> baseRanges, int numSlices)
        {
            List<DownloadRange> result = new List<DownloadRange>();
            // Null or empty input, or nothing left to download, gives an empty list.
            // remainingTotal is then 0 and the workers exit at once.
            if (baseRanges == null || baseRanges.Count == 0) return result;

            long totalRemaining = 0;
            foreach (var r in baseRanges) totalRemaining += r.Remaining;
            if (totalRemaining <= 0) return result;

            // 4 MB slices are the default for large downloads.
            const long minSliceSize = 4 * 1024 * 1024; // minimum 4 MB
            // For example, 1 GB with 10 connections gives 256 slices of 4 MB.
            long sliceSize = minSliceSize;
            
            // Eğer toplam mesafe numSlices * minSliceSize'dan küçükse, küçük parçalara böl ki her zaman en az (numSlices * 4) parça olsun
            if (totalRemaining / sliceSize < numSlices * 4)
            {
                // Small downloads get smaller slices, but never under 256 KB. For example, 100 MB
                // with 10 connections gives 2.5 MB slices (40 slices), and 2 MB gives 256 KB
                // slices (8 slices).
                sliceSize = Math.Max(256 * 1024, totalRemaining / (numSlices * 4));
            }
            else
            {
                if (sliceSize > 8 * 1024 * 1024) sliceSize = 8 * 1024 * 1024; // max 8 MB per worker chunk
            }

            // Slicing starts at each range's current position, so bytes already written are not
            // fetched again.
            foreach (var range in baseRanges)
            {
                long pos = range.Current;
                while (pos <= range.End)
                {
                    // The last slice of a range is cut short at the range end. For example, 0..999
                    // with 400-byte slices gives 0..399, 400..799 and 800..999.
                    long end = Math.Min(range.End, pos + sliceSize - 1);
                    result.Add(new DownloadRange(pos, end));
                    pos = end + 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Snapshots what is still to fetch, active slices first and then queued ones, as new range
        /// objects built from each slice's current position and end. Workers then keep changing
        /// their own objects, not the saved list.
        /// </summary>
        private static List<DownloadRange> ExtractRemainingRanges(ConcurrentDictionary<int, DownloadRange> active, ConcurrentQueue<DownloadRange> queue)
        {
            List<DownloadRange> list = new List<DownloadRange>();
            // Aktif dilim mevcut konumlarından yürüyor
            foreach (var kvp in active)
            {
                // A slice in progress is saved from its current position, so bytes already written
                // are not fetched again on resume.
                DownloadRange r = kvp.Value;
                if (r != null && r.Remaining > 0)
                {
                    list.Add(new DownloadRange(r.Current, r.End));
                }
            }
            // Kuyrukta bekleyenler olduğu gibi kalmış
            foreach (var r in queue)
            {
                if (r != null && r.Remaining > 0)
                {
                    list.Add(new DownloadRange(r.Current, r.End));
                }
            }
            // Finished slices are left out, so a complete download gives an empty list.
            return list;
        }

        #endregion
    }
    #endregion
}
