using System.Windows.Forms;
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
                Pump(1500);
                Assert.False(next.Enabled);
                Assert.StartsWith("请阅读协议（", next.Text);

                WaitOutCountdown(form);
                Assert.True(next.Enabled);
                Assert.Equal("下一步", next.Text);
                agree.Checked = false;
                Assert.False(next.Enabled);
                Assert.Equal("请先勾选同意协议", next.Text);

                agree.Checked = true;
                next.PerformClick();
                Assert.False(agree.Visible);
                Assert.True(Find<Button>(form, "安装").Visible);
            }
        }
    }
}
