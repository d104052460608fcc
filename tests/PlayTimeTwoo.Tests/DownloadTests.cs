/*
 * Drives the download engine end to end against a local HTTP server. Each test serializes an
 * anonymous request object to JSON, starts a download, and then blocks on the "KIND|json" messages
 * the engine hands to a shared queue until the wanted kind arrives. The constructor and Dispose
 * both wipe every download, so each test starts and ends with an empty downloads folder and index.
 * The tests then check the written file byte for byte against the served body, along with the
 * listing JSON, any leftover dl_*.part* files and the server's request counters.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using ProIPTVPlayer;
using Xunit;

namespace PlayTimeTwoo.Tests
{
    /// <summary>
    /// VODDownloader as MainForm calls it: a JSON request and a handler that receives "KIND|json".
    /// </summary>
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// Receives every message passed to the handler. WaitFor drains it with a timeout, so
        /// messages of kinds a test skips are consumed and gone for later waits.
        /// </summary>
        private readonly BlockingCollection<string> msgs = new BlockingCollection<string>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public DownloadTests()
        {
            // Asserts that the app data folder already points at the temp test home before
            // DeleteAll touches anything there.
            TestEnv.Ensure();
            VODDownloader.DeleteAll();
        }

        public void Dispose() { VODDownloader.DeleteAll(); }

        /// <summary>
        /// The anonymous object's property names (Url, Title and optionally Id) become the JSON
        /// keys of the request, and msgs.Add serves as the message handler.
        /// </summary>
        private void Start(object request) { VODDownloader.StartDownload(json.Serialize(request), msgs.Add); }

        /// <summary>Returns the first message of one of the kinds, skipping the others.</summary>
        private string WaitFor(params string[] kinds)
        {
            // Each TryTake waits up to 60 s for the next message, and a message of another kind
            // restarts the wait, so the total time can exceed 60 s while messages keep coming.
            // Only a wait that runs out empty throws, and the exception names the awaited kinds.
            string m;
            while (msgs.TryTake(out m, 60000))
                if (kinds.Any(k => m.StartsWith(k + "|"))) return m;
            throw new TimeoutException(string.Join(",", kinds));
        }

        /// <summary>
        /// Matches both the partial data and the dl_&lt;id&gt;.part.json state file that a paused
        /// download leaves behind.
        /// </summary>
        private static string[] PartFiles() { return Directory.GetFiles(VODDownloader.DownloadsDir, "dl_*.part*"); }

        [Fact]
        public void DownloadCompletesWithTheSameBytesAndIsListed()
        {
            // The length of 3 MiB plus 17 bytes is not a whole number of mebibytes, and seed 1
            // makes the content repeatable.
            using (var server = new FileServer(TestEnv.RandomBytes(3 * 1024 * 1024 + 17, 1)))
            {
                Start(new { Url = server.Url, Title = "video.mp4" });
                // Waiting for ERROR as well ends the wait at once on failure, with a clear
                // assertion message instead of a 60 s timeout.
                Assert.StartsWith("DOWNLOAD_COMPLETED|", WaitFor("DOWNLOAD_COMPLETED", "DOWNLOAD_ERROR"));
                DownloadItem item = VODDownloader.GetByUrl(server.Url);
                Assert.True(VODDownloader.IsDownloaded(server.Url));
                Assert.Equal(server.Body, File.ReadAllBytes(item.FilePath));
                Assert.EndsWith(".mp4", item.FilePath);
                // At least two requests carried a Range header, so the file was fetched in ranged
                // pieces.
                Assert.True(server.RangeRequests > 1);
                var listed = json.Deserialize<DownloadItem[]>(VODDownloader.GetDownloadsJson());
                Assert.Contains(listed, i => i.Id == item.Id && i.IsCompleted && i.Title == "video.mp4");
                Assert.Empty(PartFiles());
            }
        }

        [Fact]
        public void PausedDownloadResumesToIdenticalBytes()
        {
            // At 100 ms per 64 KiB written, 16 MiB takes about 256 × 0.1 = 25.6 s on one
            // connection, slow enough that Pause lands mid-download.
            using (var server = new FileServer(TestEnv.RandomBytes(16 * 1024 * 1024, 2)) { DelayMs = 100 })
            {
                // The id is computed from the URL up front, so the test can pause and query the
                // download before any message names it.
                string id = VODDownloader.IdForUrl(server.Url);
                Start(new { Url = server.Url, Title = "t" });
                WaitFor("DOWNLOAD_PROGRESS");
                VODDownloader.Pause(id);
                // COMPLETED and ERROR are awaited too, so a download that ends before the pause
                // fails the assertion instead of hanging.
                Assert.StartsWith("DOWNLOAD_PAUSED|", WaitFor("DOWNLOAD_PAUSED", "DOWNLOAD_COMPLETED", "DOWNLOAD_ERROR"));
                Assert.True(File.Exists(Path.Combine(VODDownloader.DownloadsDir, "dl_" + id + ".part.json")));
                Assert.True(VODDownloader.IsIncomplete(server.Url));

                // Removing the delay lets the resumed transfer finish quickly, and passing the Id
                // continues the same entry.
                server.DelayMs = 0;
                Start(new { Id = id, Url = server.Url, Title = "t" });
                Assert.StartsWith("DOWNLOAD_COMPLETED|", WaitFor("DOWNLOAD_COMPLETED", "DOWNLOAD_ERROR"));
                Assert.Equal(server.Body, File.ReadAllBytes(VODDownloader.GetById(id).FilePath));
                Assert.Empty(PartFiles());
            }
        }

        [Fact]
        public void CancelWithDeletePartialLeavesNoPartFiles()
        {
            using (var server = new FileServer(TestEnv.RandomBytes(16 * 1024 * 1024, 3)) { DelayMs = 100 })
            {
                string id = VODDownloader.IdForUrl(server.Url);
                Start(new { Url = server.Url, Title = "t" });
                WaitFor("DOWNLOAD_PROGRESS");
                // true asks for the partial data to be deleted. The stop is reported as
                // DOWNLOAD_PAUSED, which is awaited before the folder is checked.
                VODDownloader.Cancel(id, true);
                WaitFor("DOWNLOAD_PAUSED");
                Assert.Empty(PartFiles());
                Assert.Null(VODDownloader.GetById(id));

                // "Tümünü sil" on the running download leaves nothing behind either.
                Start(new { Url = server.Url, Title = "t" });
                WaitFor("DOWNLOAD_PROGRESS");
                // DeleteAll is called while a transfer is running, so it must stop that transfer
                // as well as clear the stored entries.
                VODDownloader.DeleteAll();
                WaitFor("DOWNLOAD_PAUSED");
                Assert.Empty(PartFiles());
                Assert.Equal("[]", VODDownloader.GetDownloadsJson());
            }
        }

        [Fact]
        public void DeleteAndDeleteAllRemoveFilesAndEntries()
        {
            // Two servers with distinct bodies and names give two separate entries, so the test
            // can check that deleting one leaves the other's file in place.
            using (var a = new FileServer(TestEnv.RandomBytes(300000, 4), "a.mkv"))
            using (var b = new FileServer(TestEnv.RandomBytes(300000, 5), "b.ts"))
            {
                Start(new { Url = a.Url, Title = "a" });
                WaitFor("DOWNLOAD_COMPLETED");
                Start(new { Url = b.Url, Title = "b" });
                WaitFor("DOWNLOAD_COMPLETED");
                DownloadItem ia = VODDownloader.GetByUrl(a.Url), ib = VODDownloader.GetByUrl(b.Url);
                VODDownloader.Delete(ia.Id);
                Assert.False(File.Exists(ia.FilePath));
                Assert.Null(VODDownloader.GetById(ia.Id));
                // The id must also be gone from the persisted index file, not only from the
                // in-memory list.
                Assert.DoesNotContain(ia.Id, File.ReadAllText(Path.Combine(VODDownloader.DownloadsDir, "downloads_index.json")));
                Assert.True(File.Exists(ib.FilePath));
                VODDownloader.DeleteAll();
                // After DeleteAll no dl_* file of any kind may remain, finished or partial.
                Assert.Empty(Directory.GetFiles(VODDownloader.DownloadsDir, "dl_*"));
                Assert.Equal("[]", VODDownloader.GetDownloadsJson());
            }
        }

        [Fact]
        public void ServerWithoutRangesIsFetchedWholeOnOneConnection()
        {
            // Without Accept-Ranges the downloader falls back to one plain GET, so Gets must be
            // exactly 1.
            using (var server = new FileServer(TestEnv.RandomBytes(2 * 1024 * 1024, 6)) { Ranges = false })
            {
                Start(new { Url = server.Url, Title = "t" });
                Assert.StartsWith("DOWNLOAD_COMPLETED|", WaitFor("DOWNLOAD_COMPLETED", "DOWNLOAD_ERROR"));
                Assert.Equal(server.Body, File.ReadAllBytes(VODDownloader.GetByUrl(server.Url).FilePath));
                Assert.Equal(1, server.Gets);
            }
            // A connection cut after 1 MB is continued by the next one, which again sends the body
            // from byte 0.
            using (var server = new FileServer(TestEnv.RandomBytes(2 * 1024 * 1024, 8)) { Ranges = false, DropAt = 1000000 })
            {
                Start(new { Url = server.Url, Title = "t" });
                Assert.StartsWith("DOWNLOAD_COMPLETED|", WaitFor("DOWNLOAD_COMPLETED", "DOWNLOAD_ERROR"));
                Assert.Equal(server.Body, File.ReadAllBytes(VODDownloader.GetByUrl(server.Url).FilePath));
                // Two GETs are expected: the first is cut at DropAt, and the second starts again
                // from byte 0. FileServer resets DropAt after the first cut, so only one response
                // is cut.
                Assert.Equal(2, server.Gets);
            }
        }

        [Fact]
        public void UnknownSizeAndBadRequestAreReportedAsErrors()
        {
            // With no length header and no ranges, the body arrives chunked and its size cannot be
            // learned, so the download must fail with a message that carries its id.
            using (var server = new FileServer(TestEnv.RandomBytes(1000, 7)) { Ranges = false, SendLength = false })
            {
                Start(new { Url = server.Url, Title = "t" });
                string m = WaitFor("DOWNLOAD_ERROR", "DOWNLOAD_COMPLETED");
                Assert.Contains("Dosya boyutu sunucudan alınamadı", m);
                Assert.Contains(VODDownloader.IdForUrl(server.Url), m);
            }
            // Input that is not JSON is rejected before any id exists, so the error message has no
            // id field.
            VODDownloader.StartDownload("not json", msgs.Add);
            string bad = WaitFor("DOWNLOAD_ERROR");
            Assert.Contains("Geçersiz istek", bad);
            Assert.DoesNotContain("\"id\"", bad);
        }
    }
}
