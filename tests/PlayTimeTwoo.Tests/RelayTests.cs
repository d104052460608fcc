/*
 * Checks the local relay's HTTP behaviour by sending hand-written requests over raw TCP and
 * splitting each reply at the first blank line into status, headers and body. The relay starts
 * once for the class on a port the system picks, and Dispose stops all relay sessions after every
 * test. Upstream content comes from FileServer instances or, for live streams, from a chunked
 * HttpListener that writes a counting byte pattern, so bodies can be compared exactly with what
 * was served.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ProIPTVPlayer;
using Xunit;

namespace PlayTimeTwoo.Tests
{
    /// <summary>
    /// RelayServer on a free loopback port in front of StreamRelay, against upstream servers on
    /// 127.0.0.1.
    /// </summary>
    public class RelayTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and the returned port is shared by every test
        /// of this class.
        /// </summary>
        private static readonly int Port = RelayServer.Start(0);
        /// <summary>
        /// 3 MiB plus 12345 bytes, so the requested ranges cross mebibyte boundaries and the file
        /// ends at an uneven offset.
        /// </summary>
        private static readonly byte[] File3 = TestEnv.RandomBytes(3 * 1024 * 1024 + 12345, 9);

        public RelayTests() { TestEnv.Ensure(); }
        public void Dispose() { StreamRelay.StopAll(); }

        private sealed class Reply
        {
            public string Status, Head;
            public byte[] Body;
        }

        /// <summary>Sends one raw request and reads the answer until the relay closes it.</summary>
        private static Reply Fetch(string path, string range = null, string method = "GET", int maxBody = int.MaxValue)
        {
            using (var c = new TcpClient("127.0.0.1", Port))
            using (NetworkStream ns = c.GetStream())
            {
                // No Connection header is sent. The read loop below ends when the relay closes the
                // connection or maxBody is reached.
                byte[] req = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" +
                    (range != null ? "Range: " + range + "\r\n" : "") + "\r\n");
                ns.Write(req, 0, req.Length);
                var all = new MemoryStream();
                var buf = new byte[65536];
                int n, split = -1;
                while ((n = ns.Read(buf, 0, buf.Length)) > 0)
                {
                    all.Write(buf, 0, n);
                    byte[] sofar = all.ToArray();
                    // The whole buffer is searched after each read until the header end turns up,
                    // and split stays -1 until then.
                    if (split < 0) split = IndexOf(sofar, Encoding.ASCII.GetBytes("\r\n\r\n"));
                    // For endless live bodies, reading stops once maxBody bytes past the blank
                    // line have arrived, so the body can exceed maxBody by up to one read.
                    if (split >= 0 && sofar.Length - split - 4 >= maxBody) break;
                }
                byte[] data = all.ToArray();
                // If the connection closes before a blank line arrives, split is -1 and GetString
                // throws, which fails the test.
                string head = Encoding.ASCII.GetString(data, 0, split);
                return new Reply { Head = head, Status = head.Split('\r')[0], Body = data.Skip(split + 4).ToArray() };
            }
        }

        private static int IndexOf(byte[] a, byte[] pat)
        {
            // Compares the pattern at each offset in turn and returns the first match, or -1 if
            // there is none.
            for (int i = 0; i + pat.Length <= a.Length; i++)
                if (a.Skip(i).Take(pat.Length).SequenceEqual(pat)) return i;
            return -1;
        }

        /// <summary>
        /// Escaping keeps the upstream URL's own ? and &amp; from being read as part of the relay's
        /// query.
        /// </summary>
        private static string Vod(string url) { return "/vod?url=" + Uri.EscapeDataString(url); }

        [Fact]
        public void RangedVodRequestsReturnTheExactBytes()
        {
            using (var up = new FileServer(File3))
            {
                long total = File3.Length;
                // Three cases: a 1000-byte range, a range crossing the 1 MiB mark, and an
                // open-ended range marked by -1.
                foreach (var r in new[] { new[] { 1000L, 1999L }, new[] { 1048000L, 2100000L }, new[] { 3000000L, -1L } })
                {
                    // For an open end the expected last byte is total-1, which is 3158073-1 =
                    // 3158072 here.
                    long hi = r[1] < 0 ? total - 1 : r[1];
                    Reply a = Fetch(Vod(up.Url), "bytes=" + r[0] + "-" + (r[1] < 0 ? "" : r[1].ToString()));
                    Assert.Equal("HTTP/1.1 206 Partial Content", a.Status);
                    Assert.Contains("Content-Range: bytes " + r[0] + "-" + hi + "/" + total, a.Head);
                    Assert.Contains("Access-Control-Allow-Origin: https://app.local", a.Head);
                    Assert.Equal(File3.Skip((int)r[0]).Take((int)(hi - r[0] + 1)).ToArray(), a.Body);
                }
                string stats = Encoding.UTF8.GetString(Fetch("/stats").Body);
                // The stats JSON must show the VOD session's full size, with direct set to false.
                Assert.Contains("\"vod\":{\"total\":" + total + ",\"direct\":false", stats);
            }
        }

        [Fact]
        public void ASmallReadFarPastThePlaybackPositionIsServed()
        {
            // 640 MiB, more than the 600 MiB read-ahead the relay keeps before it has measured a
            // rate; the read asks for the last 200000 bytes, as a player reads a file's tail index.
            var body = new byte[640 * 1024 * 1024];
            byte[] tail = TestEnv.RandomBytes(200000, 10);
            // Only the last 200000 bytes are random, and the rest of the body stays zero.
            Buffer.BlockCopy(tail, 0, body, body.Length - tail.Length, tail.Length);
            using (var up = new FileServer(body))
            {
                // The open-ended range starts at 671088640-200000 = 670888640 and runs to the end.
                Reply a = Fetch(Vod(up.Url), "bytes=" + (body.Length - tail.Length) + "-");
                Assert.Equal("HTTP/1.1 206 Partial Content", a.Status);
                Assert.Equal(tail, a.Body);
            }
        }

        [Fact]
        public void UpstreamWithoutRangesIsPassedThroughWhole()
        {
            using (var up = new FileServer(File3) { Ranges = false })
            {
                // The upstream ignores Range, so the relay answers 200 with the whole body despite
                // the requested range.
                Reply a = Fetch(Vod(up.Url), "bytes=1000-1999");
                Assert.Equal("HTTP/1.1 200 OK", a.Status);
                Assert.Equal(File3, a.Body);
            }
        }

        [Fact]
        public void BadUrlRangePastTheEndUnreachableUpstreamAndUnknownPaths()
        {
            // A file: URL is refused with 400.
            Assert.Equal("HTTP/1.1 400 Bad Request", Fetch(Vod("file:///etc/passwd")).Status);
            using (var up = new FileServer(File3))
                Assert.Equal("HTTP/1.1 416 Range Not Satisfiable", Fetch(Vod(up.Url), "bytes=" + File3.Length + "-").Status);
            // A port that was free a moment ago, so nothing listens there and the relay must
            // answer 502.
            int down = TestEnv.FreePort();
            string url = "http://127.0.0.1:" + down + "/x.mp4";
            Assert.Equal("HTTP/1.1 502 Bad Gateway", Fetch(Vod(url)).Status);
            // Once the source is up, the same URL gets a new session.
            using (new FileServer(File3, "x.mp4", down))
                Assert.Equal("HTTP/1.1 206 Partial Content", Fetch(Vod(url), "bytes=0-99").Status);
            Assert.Equal("HTTP/1.1 404 Not Found", Fetch("/nothing").Status);
            Reply stats = Fetch("/stats");
            Assert.Contains("Content-Type: application/json", stats.Head);
        }

        [Fact]
        public void LiveRelaysTheBytesSentAfterJoining()
        {
            var listener = new HttpListener();
            int port = TestEnv.FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Upstream: an endless stream of the bytes 0..250 repeating, 4 KiB every 20 ms.
            new Thread(() =>
            {
                try
                {
                    var c = listener.GetContext();
                    c.Response.SendChunked = true;
                    var block = new byte[4096];
                    for (long i = 0; ; )
                    {
                        // i counts bytes across blocks, so the pattern carries on from one block
                        // to the next, with each byte one more than the previous, modulo 251.
                        for (int k = 0; k < block.Length; k++, i++) block[k] = (byte)(i % 251);
                        c.Response.OutputStream.Write(block, 0, block.Length);
                        Thread.Sleep(20);
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            try
            {
                // Stops after 40000 bytes because the stream never ends.
                Reply a = Fetch("/live?url=" + Uri.EscapeDataString("http://127.0.0.1:" + port + "/ch.ts"), maxBody: 40000);
                Assert.Equal("HTTP/1.1 200 OK", a.Status);
                Assert.Contains("Content-Type: video/mp2t", a.Head);
                Assert.True(a.Body.Length >= 40000);
                // Each byte must follow the previous one in the cycle, so nothing was dropped or
                // duplicated within the relayed part, wherever in the stream it began.
                for (int k = 1; k < a.Body.Length; k++) Assert.Equal((a.Body[k - 1] + 1) % 251, a.Body[k]);
            }
            finally { listener.Close(); }
        }
    }
}
