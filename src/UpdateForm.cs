/*
 * A fixed-size progress dialog for an update, with no close button. Callers drive it through
 * SetStep, for named phases with an optional percentage, and SetProgress, for byte and file counts
 * during writing. Each call repaints and pumps the message queue through Pump, so the window stays
 * live between calls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZupuSetup {
    internal sealed class UpdateForm : Form {
        private readonly Label _step;
        private readonly Label _detail;
        private readonly Label _pct;
        private readonly ProgressBar _bar;
        /// <summary>
        /// Tick count of the last SetProgress repaint, used to throttle updates.
        /// </summary>
        private int _lastPump;

        public UpdateForm() {
            Text = "枝繁叶茂族谱工具 更新";
            ClientSize = new Size(470, 186);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ControlBox = false;
            ShowInTaskbar = true;
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.White;
            Label title = new Label { Text = "正在更新枝繁叶茂族谱工具", Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(37, 58, 46), AutoSize = true, Location = new Point(24, 20) };
            _step = new Label { AutoSize = false, Location = new Point(26, 60), Size = new Size(418, 20), Text = "正在准备…", ForeColor = Color.FromArgb(51, 58, 54) };
            _bar = new ProgressBar { Location = new Point(26, 88), Size = new Size(418, 18), Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Marquee };
            _pct = new Label { AutoSize = false, Location = new Point(26, 112), Size = new Size(418, 18), Text = "", ForeColor = Color.FromArgb(47, 111, 78) };
            _detail = new Label { AutoSize = false, Location = new Point(26, 136), Size = new Size(418, 18), Text = "请勿关闭此窗口", ForeColor = Color.FromArgb(107, 116, 107) };
            Controls.Add(title); Controls.Add(_step); Controls.Add(_bar); Controls.Add(_pct); Controls.Add(_detail);
        }

        /// <summary>
        /// Refresh paints the labels now, and DoEvents runs the queued window messages.
        /// </summary>
        private void Pump() { Refresh(); Application.DoEvents(); }

        public void SetStep(string text, int percent) {
            _step.Text = text;
            // A negative percent switches to marquee and clears the text. Otherwise the bar value
            // is clamped to 0–100, but the text shows the raw number.
            if (percent < 0) { _bar.Style = ProgressBarStyle.Marquee; _pct.Text = ""; }
            else { _bar.Style = ProgressBarStyle.Continuous; _bar.Value = Math.Min(100, Math.Max(0, percent)); _pct.Text = percent + "%"; }
            Pump();
        }

        public void SetProgress(long done, long total, int entryDone, int entryTotal) {
            // For example, done 512 and total 1024 gives 50, and a zero total gives 0.
            int p = total > 0 ? (int)(done * 100 / total) : 0;
            // Capped at 99, so only SetStep can show 100.
            if (p > 99) p = 99;
            // Calls within 60 ms of the last repaint are skipped unless done has reached total.
            if (Environment.TickCount - _lastPump < 60 && done < total) return;
            _lastPump = Environment.TickCount;
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = p;
            _pct.Text = p + "%";
            // Shifting by 20 divides by 1,048,576 and truncates, so 3,500,000 shows as 3.
            _detail.Text = "已写入 " + entryDone + "/" + entryTotal + " 个文件（" + (done >> 20) + " / " + (total >> 20) + " MB）";
            Pump();
        }
    }
}
