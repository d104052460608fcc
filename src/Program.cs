/*
 * Entry point. A normal start opens the main window. "/apply-update <install folder> <pid>" is how
 * Updater starts a freshly extracted copy: it waits for the old process to exit, copies its own
 * folder over the install folder and starts the program there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ProIPTVPlayer
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "/apply-update")
            {
                ApplyUpdate(args[1], args[2]);
                return;
            }
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }

        private static void ApplyUpdate(string target, string pidText)
        {
            int pid;
            // The old process may be gone already, which GetProcessById reports by throwing.
            if (int.TryParse(pidText, out pid))
            {
                try { using (Process old = Process.GetProcessById(pid)) old.WaitForExit(); } catch { }
            }
            string src = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(target, f.Substring(src.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(target, "PlayTimeTwoo.exe"));
            psi.WorkingDirectory = target;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
    }
}
