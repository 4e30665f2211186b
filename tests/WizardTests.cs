/*
 * Drives the setup wizard inside the test process. The first test checks how the licence countdown
 * and the agree box govern the next button. The second fills in the folder page and lets a real
 * install run. Because the form runs here rather than under a separate HOME, the install writes to
 * the runner's own registry and desktop, which the finally block cleans up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static ZupuSetup.Tests.Installer;

namespace ZupuSetup.Tests
{
    public class WizardTests
    {
        [Fact]
        public void NextWaitsOutTheCountdownThenFollowsTheAgreeBox()
        {
            using (SetupForm form = new SetupForm())
            {
                form.Show();
                Button next = Find<Button>(form, "请阅读协议");
                CheckBox agree = Find<CheckBox>(form, "我已完整阅读");
                agree.Checked = true;
                // Ticking early must not skip the countdown: after 1.5 seconds the button is still
                // disabled and shows the remaining time.
                Pump(1500);
                Assert.False(next.Enabled);
                Assert.StartsWith("请阅读协议（", next.Text);

                WaitOutCountdown(form);
                Assert.True(next.Enabled);
                Assert.Equal("下一步", next.Text);
                // Unticking takes effect at once, without pumping messages.
                agree.Checked = false;
                Assert.False(next.Enabled);
                Assert.Equal("请先勾选同意协议", next.Text);

                agree.Checked = true;
                next.PerformClick();
                Assert.False(agree.Visible);
                Assert.True(Find<Button>(form, "安装").Visible);
            }
        }

        [Fact]
        public void InstallsIntoTheTypedFolder()
        {
            string dir = Path.Combine(TempDir(), "app"), other = Path.Combine(dir, "other.dll");
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // This remembers whether the desktop folder is made here, so the cleanup removes only
            // a folder this test created.
            bool madeDesktop = !Directory.Exists(desktop);
            Directory.CreateDirectory(desktop);
            string link = Path.Combine(desktop, SetupForm.AppName + ".lnk");
            List<string> messages = new List<string>();
            try
            {
                // The chosen folder already holds another program's file, which the install keeps.
                Directory.CreateDirectory(dir);
                File.WriteAllText(other, "other");
                using (Timer guard = CloseMessageBoxes(messages))
                {
                    SetupForm form = new SetupForm();
                    form.Show();
                    WaitOutCountdown(form);
                    Find<CheckBox>(form, "我已完整阅读").Checked = true;
                    Find<Button>(form, "下一步").PerformClick();
                    // The folder box is found by its default text, which starts with D:\.
                    TextBox dirBox = Find<TextBox>(form, @"D:\");
                    Button go = Find<Button>(form, "安装");

                    // A blank folder must be refused with exactly one message.
                    dirBox.Text = " ";
                    go.PerformClick();
                    Pump(500);
                    Assert.Equal(new[] { "请填写安装目录。" }, messages);

                    dirBox.Text = dir;
                    go.PerformClick();
                    Pump(500);
                    // A valid folder adds no message, and the install closes and disposes the
                    // form.
                    Assert.Single(messages);
                    Assert.True(form.IsDisposed);
                }

                string exe = Path.Combine(dir, "zupu_office.exe"), uninstaller = Path.Combine(dir, "uninstall.exe");
                Assert.Contains(dir, WaitForStart(dir));
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    Assert.Equal(dir, rk.GetValue("InstallLocation"));
                    Assert.Equal("\"" + uninstaller + "\"", rk.GetValue("UninstallString"));
                    // EstimatedSize is expected in whole kilobytes of these three files, so for
                    // example 3000 + 2000 + 5 bytes gives 5005 / 1024 = 4.
                    Assert.Equal((new FileInfo(exe).Length + new FileInfo(uninstaller).Length + "other".Length) / 1024, (int)rk.GetValue("EstimatedSize"));
                }
                // The unrelated file placed before the install survives untouched.
                Assert.Equal("other", File.ReadAllText(other));
                Assert.Equal(exe, File.ReadAllLines(link)[0]);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                File.Delete(link);
                if (madeDesktop) Directory.Delete(desktop);
            }
        }
    }
}
