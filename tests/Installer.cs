using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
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
        // The packed installer that the tests load, beside the shell stand-in in their folder (the
        // runner may load a shadow copy), and the build's own unpacked one.
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Packed = Path.Combine(Bin, "ZupuSetup.exe");
        public static readonly string Unpacked = Path.Combine(
            Bin.Replace(Path.Combine("tests", "bin"), Path.Combine("src", "bin")), "ZupuSetup.exe");

        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + SetupForm.AppName;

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

        // Writes an Uninstall entry into the registry that Mono keeps under a HOME, and returns
        // the entry's file.
        public static string SeedUninstallEntry(string home, string location)
        {
            string key = Path.Combine(home, ".mono", "registry", "CurrentUser", UninstallKey.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(key);
            string values = Path.Combine(key, "values.xml");
            File.WriteAllText(values, "<values><value name=\"InstallLocation\" type=\"string\">" + location + "</value></values>");
            return values;
        }

        // A message box waits for a click, so this closes each one that opens and keeps its text.
        // The text is read from Mono's own message box form.
        public static System.Windows.Forms.Timer CloseMessageBoxes(List<string> messages)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                foreach (Form f in new List<Form>(Application.OpenForms.Cast<Form>()))
                {
                    if (f.GetType().Name != "MessageBoxForm") continue;
                    messages.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                    f.Close();
                }
            };
            timer.Start();
            return timer;
        }

        // The stand-in zupu_office.exe records its start in started.txt.
        public static string WaitForStart(string dir)
        {
            string record = Path.Combine(dir, "started.txt");
            Stopwatch sw = Stopwatch.StartNew();
            while (!File.Exists(record) && sw.ElapsedMilliseconds < 20000) Thread.Sleep(100);
            return File.ReadAllText(record);
        }

        // Waits like a user until the licence countdown has run out.
        public static void WaitOutCountdown(SetupForm form)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (Find<Button>(form, "请阅读协议") != null && sw.ElapsedMilliseconds < 15000) Pump(100);
        }
    }
}
