/*
 * Shared setup for the tests. A static field redirects the per-user application data folder to a
 * temp directory named after the process id as soon as TestEnv is first touched, and Ensure
 * asserts that the redirect took effect. Helpers hand out free loopback ports, seeded random
 * bodies and a polling wait. FileServer serves a byte array over HttpListener from a background
 * accept loop, with one thread per request, and exposes switches that tests change to drop ranges
 * or length, slow the transfer or cut one response.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace PlayTimeTwoo.Tests
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME under Mono) at a temp folder before any test
    /// touches it, and serves files over HttpListener on 127.0.0.1.
    /// </summary>
    internal static class TestEnv
    {
        /// <summary>
        /// Runs Init when TestEnv is first used, which sets XDG_DATA_HOME before the folder path is
        /// read.
        /// </summary>
        public static readonly string DataHome = Init();

        private static string Init()
        {
            string d = Path.Combine(Path.GetTempPath(), "ptt-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(d);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", d);
            return d;
        }

        /// <summary>
        /// Reading DataHome here forces Init to run first, so under Mono the folder path must then
        /// lie inside the temp directory.
        /// </summary>
        public static void Ensure() { Assert.StartsWith(DataHome, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)); }

        public static int FreePort()
        {
            // Binding to port 0 makes the system choose. The port is released before returning, so
            // the caller binds it again later.
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static byte[] RandomBytes(int n, int seed)
        {
            var b = new byte[n];
            // The same seed gives the same bytes on every run.
            new Random(seed).NextBytes(b);
            return b;
        }

        public static bool WaitUntil(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { if (cond()) return true; Thread.Sleep(50); }
            // One final check after the time runs out.
            return cond();
        }
    }

    /// <summary>
    /// Serves one body at http://127.0.0.1:PORT/NAME. Options: byte ranges (206 with
    /// Content-Range), a length header, a pause after each 64 KiB written, and one response cut
    /// off once DropAt bytes of the body are sent.
    /// </summary>
    internal sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public bool Ranges = true, SendLength = true;
        public int DelayMs;
        public long DropAt;
        public byte[] Body;
        /// <summary>
        /// Incremented with Interlocked from the request threads. Gets counts only GET requests,
        /// while RangeRequests counts any request that has a Range header.
        /// </summary>
        public int Gets, RangeRequests;

        public FileServer(byte[] body, string name = "video.mp4", int port = 0)
        {
            Body = body;
            if (port == 0) port = TestEnv.FreePort();
            Url = "http://127.0.0.1:" + port + "/" + name;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { return; }
                // Each request runs on its own thread, so parallel ranged connections are served
                // at the same time.
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        private void Serve(HttpListenerContext c)
        {
            try
            {
                if (c.Request.HttpMethod == "GET") Interlocked.Increment(ref Gets);
                // Without a usable Range header, the whole body from 0 to Length-1 is sent.
                long lo = 0, hi = Body.Length - 1;
                string range = c.Request.Headers["Range"];
                var resp = c.Response;
                if (Ranges) resp.AddHeader("Accept-Ranges", "bytes");
                if (range != null) Interlocked.Increment(ref RangeRequests);
                // Handles "bytes=lo-" and "bytes=lo-hi" with hi clamped to the last byte. For
                // example, bytes=1000-1999 gives lo 1000 and hi 1999, which is 1000 bytes.
                if (Ranges && range != null && range.StartsWith("bytes="))
                {
                    string[] p = range.Substring(6).Split('-');
                    lo = long.Parse(p[0]);
                    if (p[1].Length > 0) hi = Math.Min(hi, long.Parse(p[1]));
                    if (lo >= Body.Length) { resp.StatusCode = 416; resp.Close(); return; }
                    resp.StatusCode = 206;
                    resp.AddHeader("Content-Range", "bytes " + lo + "-" + hi + "/" + Body.Length);
                }
                resp.ContentType = "video/mp4";
                // Without a length the body is sent chunked, so the client cannot learn the size.
                if (SendLength) resp.ContentLength64 = hi - lo + 1; else resp.SendChunked = true;
                if (c.Request.HttpMethod == "HEAD") { resp.Close(); return; }
                for (long pos = lo; pos <= hi; pos += 65536)
                {
                    // DropAt is measured from lo in 64 KiB steps, so the cut falls at the first
                    // step at or past it. A DropAt of 1000000 cuts at 16 × 65536 = 1048576 bytes.
                    // Resetting DropAt limits the cut to the first response.
                    if (DropAt > 0 && pos - lo >= DropAt) { DropAt = 0; resp.Abort(); return; }
                    int n = (int)Math.Min(65536, hi - pos + 1);
                    resp.OutputStream.Write(Body, (int)pos, n);
                    if (DelayMs > 0) Thread.Sleep(DelayMs);
                }
                resp.Close();
            }
            catch { try { c.Response.Abort(); } catch { } }
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }
    }
}
