/*
 * Loopback HTTP listener in front of StreamRelay: each connection gets its own background thread,
 * which reads the request head up to the blank line, takes the method, the path, the url query
 * value and a "Range: bytes=A-" or "bytes=A-B" header, hands /vod and /live to StreamRelay, answers
 * /stats itself and closes the connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ProIPTVPlayer
{
    internal static class RelayServer
    {
        private static TcpListener listener;

        /// <summary>
        /// Listens on 127.0.0.1; port 0 picks a free port. Returns the port in use.
        /// </summary>
        public static int Start(int port)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            listener = l;
            Thread t = new Thread(delegate() { AcceptLoop(l); });
            t.IsBackground = true;
            t.Name = "RelayAccept";
            t.Start();
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        public static void Stop()
        {
            TcpListener l = listener;
            listener = null;
            try { if (l != null) l.Stop(); } catch { }
        }

        /// <summary>
        /// Ends when Stop closes the listener and AcceptTcpClient throws.
        /// </summary>
        private static void AcceptLoop(TcpListener l)
        {
            try
            {
                while (true)
                {
                    TcpClient c = l.AcceptTcpClient();
                    Thread t = new Thread(delegate() { Serve(c); });
                    t.IsBackground = true;
                    t.Name = "RelayConn";
                    t.Start();
                }
            }
            catch { }
        }

        private static readonly Regex reRange = new Regex(@"^range:\s*bytes=(\d+)-(\d*)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        private static void Serve(TcpClient c)
        {
            try
            {
                using (c)
                using (NetworkStream ns = c.GetStream())
                {
                    string head = ReadHead(ns);
                    string[] first = head.Split('\r', '\n')[0].Split(' ');
                    if (first.Length < 2) return;
                    string method = first[0], target = first[1];
                    int q = target.IndexOf('?');
                    string path = q < 0 ? target : target.Substring(0, q);
                    string url = null;
                    if (q >= 0)
                        foreach (string kv in target.Substring(q + 1).Split('&'))
                            if (kv.StartsWith("url=")) url = WebUtility.UrlDecode(kv.Substring(4));
                    long a = -1, b = -1;
                    Match m = reRange.Match(head);
                    if (m.Success)
                    {
                        a = long.Parse(m.Groups[1].Value);
                        if (m.Groups[2].Value.Length > 0) b = long.Parse(m.Groups[2].Value);
                    }
                    if (path == "/vod" && (method == "GET" || method == "HEAD")) StreamRelay.HandleVod(ns, method, url, a, b);
                    else if (path == "/live") StreamRelay.HandleLive(ns, url);
                    else if (path == "/stats") Write(ns, "200 OK", "application/json", StreamRelay.Stats());
                    else Write(ns, "404 Not Found", "text/plain", "");
                }
            }
            catch (Exception e) { StreamRelay.Log("relay bağlantısı: " + e.Message); }
        }

        /// <summary>
        /// Reads byte by byte up to the blank line that ends the head, at most 16 KiB.
        /// </summary>
        private static string ReadHead(NetworkStream ns)
        {
            StringBuilder sb = new StringBuilder();
            int ch;
            while (sb.Length < 16384 && (ch = ns.ReadByte()) >= 0)
            {
                sb.Append((char)ch);
                if (sb.Length >= 4 && sb[sb.Length - 1] == '\n' && sb.ToString(sb.Length - 4, 4) == "\r\n\r\n") break;
            }
            return sb.ToString();
        }

        private static void Write(NetworkStream ns, string status, string type, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " +
                data.Length + "\r\nConnection: close\r\n\r\n");
            ns.Write(h, 0, h.Length);
            ns.Write(data, 0, data.Length);
        }
    }
}
