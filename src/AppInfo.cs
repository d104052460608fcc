/*
 * Where the app keeps its data, where it looks for updates and how it names this machine to the
 * update server. PcPerf tells whether the machine counts as low-end, which picks the smaller
 * video frame size.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ProIPTVPlayer
{
    internal static class AppInfo
    {
        /// <summary>
        /// LocalApplicationData\PlayTimeTwoo, created when read.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PlayTimeTwoo");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// The version.json address; the environment variable PTT_UPDATE_URL overrides the default.
        /// </summary>
        public static string UpdateManifestUrl
        {
            get { return Environment.GetEnvironmentVariable("PTT_UPDATE_URL") ?? "http://127.0.0.1:8765/version.json"; }
        }

        /// <summary>
        /// SHA-256 over machine name, user name, processor count and variant; the first 8 bytes as
        /// upper-case hex in groups of four, e.g. "1A2B-3C4D-5E6F-7081".
        /// </summary>
        public static string GetHardwareCode(int variant)
        {
            string src = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.ProcessorCount + "|" + variant;
            using (SHA256 sha = SHA256.Create())
            {
                string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(src)), 0, 8).Replace("-", "");
                return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            }
        }

        public static void AddAuthHeader(WebClient wc)
        {
            wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + GetHardwareCode(0);
        }
    }

    internal static class PcPerf
    {
        public static readonly bool LowEnd = Environment.ProcessorCount <= 2;
    }
}
