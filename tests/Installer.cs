using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The wizard tests drive forms on the test thread, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZupuSetup.Tests
{
    static class Installer
    {
        // The packed installer that the build wrote to out/ and the tests load, and the build's
        // own unpacked one.
        public static readonly string Packed = typeof(SetupForm).Assembly.Location;
        public static readonly string Unpacked = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("src", "bin")),
            "ZupuSetup.exe");

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zupu-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Starts an installer under Mono with its own HOME, so its registry and desktop stay
        // apart from the user's. It exits within a minute or is killed.
        public static string Run(string exe, string home, string args, out int exitCode)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.StandardErrorEncoding = Encoding.UTF8;
            psi.EnvironmentVariables["HOME"] = home;
            using (Process p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("installer did not exit: " + args); }
                p.WaitForExit();
                exitCode = p.ExitCode;
                return err.Result;
            }
        }

        public static T Find<T>(Control root, string textStart) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T && c.Text.StartsWith(textStart)) return (T)c;
                T inner = Find<T>(c, textStart);
                if (inner != null) return inner;
            }
            return null;
        }

        public static void Pump(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }

        // Waits like a user until the licence countdown has run out.
        public static void WaitOutCountdown(SetupForm form)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (Find<Button>(form, "请阅读协议") != null && sw.ElapsedMilliseconds < 15000) Pump(100);
        }
    }
}
