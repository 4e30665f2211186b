/*
 * Checks installing over an earlier install. The first test fakes one inside a temporary HOME,
 * with old files, a desktop link and an Uninstall entry, then runs the packed installer with no
 * arguments. The second calls DetectExistingInstall directly in the test process.
 */
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;
using static ZupuSetup.Tests.Installer;

namespace ZupuSetup.Tests
{
    public class UpgradeTests
    {
        [Fact]
        public void UpgradesTheRegisteredInstallInPlace()
        {
            string home = TempDir(), dir = Path.Combine(home, "app");
            string link = Path.Combine(home, "Desktop", SetupForm.AppName + ".lnk");
            Directory.CreateDirectory(Path.Combine(dir, "data", "flutter_assets"));
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            foreach (string f in new[] { "zupu_office.exe", "uninstall.exe", "old.dll", "notes.txt", "data/flutter_assets/old.ttf" })
                File.WriteAllText(Path.Combine(dir, f), "old");
            File.WriteAllText(link, "old");
            string entry = SeedUninstallEntry(home, dir);

            int exit;
            string err = Run(Packed, home, "", out exit);
            Assert.True(exit == 0, err);
            // With no arguments the installer must find the registered folder itself, install
            // there and start the program.
            Assert.Contains(dir, WaitForStart(dir));
            Assert.NotEqual("old", File.ReadAllText(Path.Combine(dir, "zupu_office.exe")));
            // The assertions expect the old files old.dll and old.ttf to be removed while
            // notes.txt stays.
            Assert.False(File.Exists(Path.Combine(dir, "old.dll")));
            Assert.False(File.Exists(Path.Combine(dir, "data", "flutter_assets", "old.ttf")));
            Assert.True(File.Exists(Path.Combine(dir, "notes.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "uninstall.exe")));
            Assert.Contains("UninstallString", File.ReadAllText(entry));
            Assert.Equal(Path.Combine(dir, "zupu_office.exe"), File.ReadAllLines(link)[0]);
        }

        [Fact]
        public void EntryWhoseFolderLacksTheProgramIsNoInstall()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(UninstallKey))
                    rk.SetValue("InstallLocation", TempDir());
                MethodInfo detect = typeof(SetupForm).GetMethod("DetectExistingInstall", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Null(detect.Invoke(null, null));
            }
            finally
            {
                // Passing false means no exception is thrown if the key was never created.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
        }
    }
}
