/*
 * Runs the packed and the unpacked installer in silent mode as separate processes, each under a
 * fresh temporary HOME, then checks the exit code and what landed on disk.
 */
using System.IO;
using Xunit;
using static ZupuSetup.Tests.Installer;

namespace ZupuSetup.Tests
{
    public class SilentModeTests
    {
        [Fact]
        public void UnpacksThePayloadAndWritesNoRegistryEntry()
        {
            string home = TempDir(), dir = Path.Combine(home, "app");
            int exit;
            string err = Run(Packed, home, "--silent \"" + dir + "\" --nolaunch", out exit);
            Assert.True(exit == 0, err);
            Assert.True(File.Exists(Path.Combine(dir, "zupu_office.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "uninstall.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "started.txt")));
            // Mono keeps its registry under HOME/.mono/registry, so a missing folder means nothing
            // was written there.
            Assert.False(Directory.Exists(Path.Combine(home, ".mono", "registry")));
        }

        [Fact]
        public void InstallerWithoutPayloadFails()
        {
            string home = TempDir();
            int exit;
            // The build's own exe has nothing appended, so it must fail with the corrupt-package
            // message on stderr.
            string err = Run(Unpacked, home, "--silent \"" + Path.Combine(home, "app") + "\" --nolaunch", out exit);
            Assert.NotEqual(0, exit);
            Assert.Contains("安装包已损坏（找不到数据区）", err);
        }
    }
}
