/*
 * Installs or upgrades the application from an AES-encrypted zip carried at the end of this setup
 * executable. In the interactive path the form first shows the license page, which has a
 * ten-second countdown and an agree box. It then shows the install page, whose Go_Click stops
 * running copies, extracts and prunes files, registers the uninstaller under HKCU, creates
 * shortcuts, pins to the taskbar and launches the app. Main can skip the form: "--silent" only
 * extracts, and a registered install with its exe present is upgraded in place through UpgradeInto
 * with a progress window. ReadPayload, DerivePayloadKey and ExtractPayload are shared by all three
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.CSharp.RuntimeBinder;

namespace ZupuSetup
{
    /// <summary>
    /// The form holds two full-size panels stacked in the same place, and the wizard moves between
    /// them only by toggling Visible. It also provides the install steps that Main calls on a form
    /// instance that is never shown.
    /// </summary>
    public class SetupForm : Form
    {
        public const string UninstallKeyName = "枝繁叶茂族谱工具";
        public const string AppName = "枝繁叶茂族谱工具";
        private const string AppUserModelId = "velvirio.zupu_office";
        /// <summary>
        /// Shown read-only in licenseBox; nothing in the code checks its content, only that the box
        /// is agreed to after the countdown.
        /// </summary>
        private const string LicenseText =
            "《枝繁叶茂族谱工具》软件使用许可协议\r\n" +
            "\r\n" +
            "发布方：枝繁叶茂软件工作室（以下简称“本软件作者”）\r\n" +
            "软件名称：枝繁叶茂族谱工具（含 Windows 版与安卓版）\r\n" +
            "版本：随安装包标注\r\n" +
            "协议生效日：您点击“同意”并完成安装之日\r\n" +
            "\r\n" +
            "一、协议的接受\r\n" +
            "1. 本协议是您与本软件作者之间关于使用本软件的法律约定。您在安装界面勾选“我已阅读并同意本协议”并继续安装，即视为完全接受本协议全部条款。\r\n" +
            "2. 若您不同意本协议任何条款，请点击“取消”终止安装，且不得使用本软件。\r\n" +
            "\r\n" +
            "二、软件授权\r\n" +
            "1. 本软件按“每台设备授权”方式发售。您需使用购买的授权密钥在本机激活后方可完整使用；激活与设备硬件信息绑定，一台授权对应一台设备，换机需按授权规则转移。\r\n" +
            "2. 授权仅供购买者本人使用，不得转让、出租、出借、共用或用于商业性代打服务。\r\n" +
            "3. 您获得的是本软件的使用权，而非所有权。软件的著作权、源代码、模板文件、排版引擎及相关文档的所有权始终归本软件作者。\r\n" +
            "\r\n" +
            "三、允许与禁止的行为\r\n" +
            "允许：\r\n" +
            "1. 在已授权设备上安装、使用本软件制作、打印、导出您自己的族谱资料；\r\n" +
            "2. 为个人存档目的备份您的族谱数据（如 JSON 备份文件）；\r\n" +
            "3. 向您的家人展示、分发用本软件制作的族谱成品（纸质书、PDF、打印件）。\r\n" +
            "禁止：\r\n" +
            "1. 对本软件进行反向工程、反编译、反汇编、脱壳、内存 dump 或尝试提取密钥、算法、模板与授权逻辑；\r\n" +
            "2. 使用调试器、hook 框架、修改器等工具绕过授权校验或篡改程序完整性校验；\r\n" +
            "3. 复制、传播、出售授权密钥，或制作、分发本软件的破解版、注册机、修改版；\r\n" +
            "4. 将本软件或其模板、排版引擎用于开发同类型竞争产品；\r\n" +
            "5. 利用本软件制作、传播违反法律法规或公序良俗的内容。\r\n" +
            "若违反上述禁止条款，本软件作者有权立即终止您的授权，无需退款，并保留追究法律责任的权利。\r\n" +
            "\r\n" +
            "四、数据与隐私\r\n" +
            "1. 您录入的族谱数据（成员信息、照片、谱序等）全部保存在您自己的设备上，本软件作者不会收集、上传或查看您的族谱内容。\r\n" +
            "2. 软件联网仅用于：激活验证、版本更新检查、更新包下载。激活时会向授权服务器发送设备机器码与密钥用于校验，不包含您的族谱数据。\r\n" +
            "3. 请自行妥善备份族谱数据。设备丢失、损坏、重装系统导致的任何数据丢失，本软件作者不承担数据恢复义务（软件内提供备份功能，建议定期使用）。\r\n" +
            "\r\n" +
            "五、服务质量与免责声明\r\n" +
            "1. 本软件按“现状”提供。在保修期内出现非人为损坏的功能缺陷，本软件作者将提供免费修复或更新；因您违约（如第三条禁止行为）导致的软件失效不属于修复范围。\r\n" +
            "2. 本软件作者不保证软件在所有硬件环境、操作系统版本下均无错误运行；因操作系统兼容性、杀毒软件拦截、硬件故障等第三方原因导致的问题，尽力协助但不承诺结果。\r\n" +
            "3. 在任何情况下，本软件作者对您的责任上限不超过您实际支付的授权费用；不对因使用或无法使用本软件造成的间接损失（包括数据丢失导致的时间损失、补录成本等）承担责任。\r\n" +
            "4. 族谱内容的准确性、合法性由使用者自行负责；本软件仅是排版工具，不对其排出内容的真实性做任何担保。\r\n" +
            "\r\n" +
            "六、协议的终止与变更\r\n" +
            "1. 您可随时卸载本软件终止使用；卸载不影响本协议中免责条款的效力。\r\n" +
            "2. 软件更新可能附带新版协议；继续使用更新后的版本即视为接受新版协议。重大条款变更会在软件内提示。\r\n" +
            "3. 您违反本协议时，授权立即终止，您应停止使用并卸载本软件。\r\n" +
            "\r\n" +
            "七、其他\r\n" +
            "1. 本协议适用中华人民共和国法律。因本协议产生的争议，双方协商解决；协商不成的，提交本软件作者所在地有管辖权的人民法院。\r\n" +
            "2. 本协议的个别条款无效不影响其余条款的效力。\r\n" +
            "3. 联系方式以软件“帮助-关于”页面及授权证书上标注的渠道为准。";
        /// <summary>
        /// DerivePayloadKey joins these four parts in array order and requires exactly 64
        /// characters in total, so changing any part changes the decryption key for the appended
        /// payload.
        /// </summary>
        private static readonly string[] KeySeed = {
            "KEY_SEED_PART_01",
            "KEY_SEED_PART_02",
            "KEY_SEED_PART_03",
            "KEY_SEED_PART_04",
        };

        private TextBox dirBox;
        private Label tip;
        private Button go;
        private Button browse;
        private TextBox licenseBox;
        private CheckBox agreeBox;
        private Button next;
        private Timer licenseTimer;
        private Panel licensePanel;
        private Panel installPanel;
        /// <summary>
        /// Seconds left before the Next button can unlock; StartCountdown resets it and the timer
        /// only lowers it, clamping at 0.
        /// </summary>
        private int countdown = 10;

        public SetupForm()
        {
            Text = "枝繁叶茂族谱工具 安装程序";
            ClientSize = new Size(620, 430);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9);
            BackColor = Color.White;

            // Both pages must be built before StartCountdown, because UpdateNextButton reads next
            // and agreeBox and would fail on null fields.
            BuildLicensePage();
            BuildInstallPage();

            licensePanel.Visible = true;
            installPanel.Visible = false;

            StartCountdown();
        }

        private void BuildLicensePage()
        {
            licensePanel = new Panel();
            licensePanel.Dock = DockStyle.Fill;
            licensePanel.Visible = false;

            Label title = new Label();
            title.Text = "软件使用许可协议";
            title.Font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(16, 14);
            licensePanel.Controls.Add(title);

            Label sub = new Label();
            sub.Text = "安装前请仔细阅读下列协议。您需要完整阅读 10 秒并勾选同意后方可继续。";
            sub.AutoSize = false;
            sub.Size = new Size(580, 24);
            sub.Location = new Point(16, 44);
            sub.ForeColor = Color.DimGray;
            licensePanel.Controls.Add(sub);

            licenseBox = new TextBox();
            licenseBox.Multiline = true;
            licenseBox.ReadOnly = true;
            licenseBox.ScrollBars = ScrollBars.Vertical;
            licenseBox.WordWrap = true;
            licenseBox.BackColor = Color.White;
            licenseBox.ForeColor = Color.Black;
            licenseBox.Text = LicenseText;
            licenseBox.Location = new Point(16, 72);
            licenseBox.Size = new Size(580, 280);
            licenseBox.TabStop = false;
            licenseBox.Cursor = Cursors.IBeam;
            licensePanel.Controls.Add(licenseBox);

            agreeBox = new CheckBox();
            agreeBox.Text = "我已完整阅读并同意上述《软件使用许可协议》";
            agreeBox.AutoSize = true;
            agreeBox.Location = new Point(18, 358);
            // Re-evaluates the button on every toggle, so after the countdown the label and
            // enabled state follow the check box immediately.
            agreeBox.CheckedChanged += delegate { UpdateNextButton(); };
            licensePanel.Controls.Add(agreeBox);

            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.Size = new Size(100, 30);
            cancel.Location = new Point(390, 384);
            cancel.Click += delegate { Close(); };
            licensePanel.Controls.Add(cancel);

            next = new Button();
            next.Text = "请阅读协议（10）";
            next.Size = new Size(110, 30);
            next.Location = new Point(496, 384);
            next.Enabled = false;
            next.Click += delegate
            {
                // Guards again at click time; the button can only be enabled while checked, but
                // this keeps the page switch tied to consent.
                if (!agreeBox.Checked) return;
                licensePanel.Visible = false;
                installPanel.Visible = true;
            };
            licensePanel.Controls.Add(next);

            Controls.Add(licensePanel);
        }

        private void StartCountdown()
        {
            countdown = 10;
            UpdateNextButton();
            licenseTimer = new Timer();
            licenseTimer.Interval = 1000;
            // Fires once a second on the UI thread; for example, starting at 10, the tenth tick
            // makes countdown 0, stops the timer and hands control of the button to the check box.
            licenseTimer.Tick += delegate
            {
                countdown--;
                if (countdown <= 0)
                {
                    licenseTimer.Stop();
                    countdown = 0;
                }
                UpdateNextButton();
            };
            licenseTimer.Start();
        }

        /// <summary>
        /// While counting down the button shows the remaining seconds and stays disabled whatever
        /// the check box says; at 0 it is enabled exactly when agreeBox is checked.
        /// </summary>
        private void UpdateNextButton()
        {
            if (countdown > 0)
            {
                next.Text = "请阅读协议（" + countdown + "）";
                next.Enabled = false;
            }
            else
            {
                next.Text = agreeBox.Checked ? "下一步" : "请先勾选同意协议";
                next.Enabled = agreeBox.Checked;
            }
        }

        private void BuildInstallPage()
        {
            installPanel = new Panel();
            installPanel.Dock = DockStyle.Fill;
            installPanel.Visible = false;

            Label title = new Label();
            title.Text = "枝繁叶茂族谱工具";
            title.Font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(16, 14);
            installPanel.Controls.Add(title);

            Label sub = new Label();
            sub.Text = "安装到下面的目录后，桌面会创建快捷方式并固定到任务栏。授权与模板包需在程序内激活获取。";
            sub.AutoSize = false;
            sub.Size = new Size(580, 38);
            sub.Location = new Point(16, 44);
            sub.ForeColor = Color.DimGray;
            installPanel.Controls.Add(sub);

            Label dirLabel = new Label();
            dirLabel.Text = "安装目录";
            dirLabel.AutoSize = true;
            dirLabel.Location = new Point(16, 92);
            installPanel.Controls.Add(dirLabel);

            dirBox = new TextBox();
            // Default target; the path contains spaces, which is why the uninstall command is
            // quoted.
            dirBox.Text = @"D:\Program Files (x86)\zhifanyemao";
            dirBox.Location = new Point(80, 88);
            dirBox.Size = new Size(426, 25);
            installPanel.Controls.Add(dirBox);

            browse = new Button();
            browse.Text = "浏览…";
            browse.Size = new Size(88, 27);
            browse.Location = new Point(512, 86);
            browse.Click += Browse_Click;
            installPanel.Controls.Add(browse);

            tip = new Label();
            tip.Text = "";
            tip.AutoSize = false;
            tip.Size = new Size(580, 24);
            tip.Location = new Point(16, 120);
            tip.ForeColor = Color.DarkGreen;
            installPanel.Controls.Add(tip);

            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.Size = new Size(100, 30);
            cancel.Location = new Point(390, 160);
            cancel.Click += delegate { Close(); };
            installPanel.Controls.Add(cancel);

            go = new Button();
            go.Text = "安装";
            go.Size = new Size(110, 30);
            go.Location = new Point(496, 160);
            go.Click += Go_Click;
            installPanel.Controls.Add(go);

            Controls.Add(installPanel);
        }

        void Browse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "请选择" + AppName + "的安装目录";
                dlg.ShowNewFolderButton = true;
                string cur = dirBox.Text.Trim();
                // Only preselects the typed folder when it already exists; otherwise the dialog
                // opens at its own default.
                if (cur.Length > 0 && Directory.Exists(cur)) dlg.SelectedPath = cur;
                if (dlg.ShowDialog(this) == DialogResult.OK) dirBox.Text = dlg.SelectedPath;
            }
        }

        void Go_Click(object sender, EventArgs e)
        {
            string dir = dirBox.Text.Trim();
            if (dir.Length == 0) { MessageBox.Show("请填写安装目录。"); return; }
            // Disabling the button prevents a second install starting while this one runs on the
            // UI thread; the catch block re-enables it.
            go.Enabled = false;
            tip.Text = "正在安装…";
            // Lets the label repaint before the blocking work below, which would otherwise freeze
            // the window with stale text.
            Application.DoEvents();
            try
            {
                Directory.CreateDirectory(dir);
                // Must come before extraction so a running copy in the same folder does not keep
                // its exe or dlls locked against overwriting.
                StopRunningApp(dir);
                ExtractPayload(dir);
                // The uninstall registry entry and shortcut point at uninstall.exe, so a payload
                // without it aborts before anything is registered.
                if (!File.Exists(Path.Combine(dir, "uninstall.exe")))
                    throw new Exception("安装包缺少卸载程序。");
                // Sized after extraction and pruning so the registry figure reflects the final
                // folder contents.
                long sizeKb = ComputeSizeKb(dir);
                WriteUninstallRegistry(dir, sizeKb);
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                MakeShortcut(dir, desktop, "zupu_office.exe", AppName + ".lnk", AppName);
                MakeShortcut(dir, startMenu, "zupu_office.exe", AppName + ".lnk", AppName);
                MakeShortcut(dir, startMenu, "uninstall.exe", "卸载 " + AppName + ".lnk", "卸载" + AppName);
                // Runs after the Start Menu shortcut is made, since PinToTaskbar looks for that
                // .lnk and silently returns if it is absent.
                PinToTaskbar();
                tip.Text = "安装完成，正在启动…";
                Application.DoEvents();
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, "zupu_office.exe"));
                psi.WorkingDirectory = dir;
                Process.Start(psi);
                Close();
            }
            catch (Exception ex)
            {
                go.Enabled = true;
                tip.Text = "安装失败";
                MessageBox.Show("安装失败：" + ex.Message);
            }
        }

        private static string DisplayVersionText()
        {
            // 读取自身程序集版本，显示为 x.y。
            try
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                if (v != null) return v.Major + "." + v.Minor;
            }
            catch { }
            return "";
        }

        // 安装/更新前先结束正在运行的程序，否则 exe 占用 → 新文件写不进去。
        private void StopRunningApp(string dir)
        {
            try
            {
                // Both sides are made absolute, stripped of a trailing separator and lower-cased,
                // so "D:\App\" and "d:\app" compare equal.
                string full = Path.GetFullPath(dir);
                string norm = full.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
                foreach (Process proc in Process.GetProcessesByName("zupu_office"))
                {
                    try
                    {
                        // Reading MainModule can throw for processes this user cannot inspect; the
                        // inner catch skips that one process and keeps checking the rest.
                        string path = proc.MainModule.FileName;
                        string d = Path.GetDirectoryName(path);
                        // Only copies running from the target folder are killed; same-named
                        // processes elsewhere are left alone.
                        if (d != null && d.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant() == norm)
                        {
                            proc.Kill();
                            // Waits up to five seconds for the process to exit and release its
                            // file handles; extraction proceeds even if the wait times out.
                            proc.WaitForExit(5000);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private void WriteUninstallRegistry(string dir, long sizeKb)
        {
            // 写入「设置 → 应用」注册表，系统在此列出「枝繁叶茂族谱工具」，可右键→卸载。
            string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName;
            // Writes under HKCU, so no elevation is needed and the entry is per-user; CreateSubKey
            // opens the key if it already exists, so an upgrade overwrites the values.
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(key))
            {
                rk.SetValue("DisplayName", AppName);
                rk.SetValue("DisplayVersion", DisplayVersionText());
                rk.SetValue("Publisher", "枝繁叶茂软件工作室");
                rk.SetValue("InstallLocation", dir);
                rk.SetValue("DisplayIcon", Path.Combine(dir, "zupu_office.exe"));
                // Quoted because the install path may contain spaces, such as the default under
                // Program Files (x86).
                rk.SetValue("UninstallString", "\"" + Path.Combine(dir, "uninstall.exe") + "\"");
                // EstimatedSize is stored as a DWORD of kilobytes.
                rk.SetValue("EstimatedSize", sizeKb, RegistryValueKind.DWord);
                rk.SetValue("NoModify", 1, RegistryValueKind.DWord);
                rk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        private long ComputeSizeKb(string dir)
        {
            long bytes = 0;
            try
            {
                // Recursive sum of file lengths; if enumeration or a FileInfo lookup throws, the
                // bytes counted so far are kept.
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    bytes += new FileInfo(f).Length;
            }
            catch { }
            // Integer division rounds down, and the result is never below 1: 0 bytes gives 1, 1536
            // bytes gives 1, and 10,485,760 bytes gives 10240.
            return Math.Max(1, bytes / 1024);
        }

        private void PinToTaskbar()
        {
            try
            {
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string linkPath = Path.Combine(programs, AppName + ".lnk");
                if (!File.Exists(linkPath)) return;
                // Late-bound COM through Shell.Application; any failure here or below falls into
                // the empty catch, so pinning is best-effort and never fails the install.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                dynamic folder = shell.NameSpace(programs);
                if (folder == null) return;
                dynamic item = folder.ParseName(AppName + ".lnk");
                if (item == null) return;

                foreach (dynamic verb in item.Verbs())
                {
                    // Ampersands mark keyboard accelerators in verb names, so they are removed
                    // before matching, e.g. "Pin to Tas&kbar" becomes "Pin to Taskbar".
                    string clean = verb.Name != null ? verb.Name.ToString().Replace("&", "") : "";
                    // Matches the Chinese label or two English spellings, and only the first
                    // matching verb is invoked; on other display languages no verb matches and
                    // nothing is pinned.
                    if (clean.Contains("固定到任务栏") || clean.Contains("Pin to taskbar") || clean.Contains("Pin to Tas"))
                    {
                        verb.DoIt();
                        return;
                    }
                }
            }
            catch { }
        }

        private void MakeShortcut(string dir, string folder, string exeName, string linkName, string description)
        {
            // GetFolderPath returns an empty string when the special folder is unavailable, in
            // which case that shortcut is skipped.
            if (string.IsNullOrEmpty(folder)) return;
            // WScript.Shell is created by ProgID through late binding; the shortcut file is
            // written only when Save is called.
            dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            dynamic link = shell.CreateShortcut(Path.Combine(folder, linkName));
            link.TargetPath = Path.Combine(dir, exeName);
            link.WorkingDirectory = dir;
            link.Description = description;
            link.Save();
        }

        private static byte[] DerivePayloadKey()
        {
            string combined = KeySeed[0] + KeySeed[1] + KeySeed[2] + KeySeed[3];
            // Guards the exact length of the joined parts before hashing.
            if (combined.Length != 64) throw new Exception("安装包密钥材料不完整");
            // SHA-256 always yields 32 bytes, exactly the AES-256 key size used in ReadPayload;
            // the fixed prefix is part of the hashed input, so it too determines the key.
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("ZUPU-F475-SETUP|" + combined));
        }

        // 载荷附在 exe 末尾：[IV 16 B][AES-256 密文][载荷起始偏移 8 B]。
        private byte[] ReadPayload(out long start)
        {
            // Reads its own executable file. The last 8 bytes give the offset where the IV begins,
            // and everything between the IV and that trailer is ciphertext.
            string exe = Assembly.GetExecutingAssembly().Location;
            byte[] trailer = new byte[8];
            long total = new FileInfo(exe).Length;
            using (FileStream fs = new FileStream(exe, FileMode.Open, FileAccess.Read))
            {
                fs.Position = total - 8;
                fs.Read(trailer, 0, 8);
            }
            // The offset is decoded in the machine's byte order. It must be positive and leave at
            // least one ciphertext byte between the 16-byte IV and the trailer, otherwise the file
            // is treated as damaged.
            start = BitConverter.ToInt64(trailer, 0);
            if (start <= 0 || start + 16 >= total - 8) throw new Exception("安装包已损坏（找不到数据区）");

            byte[] iv = new byte[16];
            // Example: total 1,000,000 and start 900,000 give 1,000,000 − 8 − 900,000 − 16 =
            // 99,976 ciphertext bytes.
            long cipherLen = total - 8 - start - 16;
            byte[] cipher = new byte[cipherLen];
            using (FileStream fs = new FileStream(exe, FileMode.Open, FileAccess.Read))
            {
                fs.Position = start;
                fs.Read(iv, 0, 16);
                long got = 0;
                // FileStream.Read may return fewer bytes than asked, so the loop reads in chunks
                // of up to 4096. An early end of file leaves got short, and that throws below.
                while (got < cipherLen)
                {
                    int n = fs.Read(cipher, (int)got, (int)Math.Min(4096, cipherLen - got));
                    if (n <= 0) break;
                    got += n;
                }
                if (got != cipherLen) throw new Exception("安装包读取不完整");
            }

            // CBC with PKCS7 padding. A wrong key or a corrupted ciphertext usually surfaces as a
            // padding error from TransformFinalBlock, which reaches the callers' catch blocks as
            // an install failure.
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = DerivePayloadKey();
                aes.IV = iv;
                using (ICryptoTransform dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(cipher, 0, cipher.Length);
            }
        }

        /// <summary>
        /// Decrypts the whole payload into memory, writes every zip entry under dir, and reports
        /// progress as (bytes done, bytes total, files done, files total) when a callback is given.
        /// </summary>
        private void ExtractPayload(string dir, Action<long, long, int, int> progress)
        {
            long start;
            byte[] zipBytes = ReadPayload(out start);
            if (zipBytes.Length == 0) throw new Exception("安装包已损坏（数据区为空）");
            // Checked before any entry is written, so it records whether an earlier install was
            // present rather than the one this call creates.
            bool installed = File.Exists(Path.Combine(dir, "zupu_office.exe"));

            using (ZipArchive zip = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read))
            {
                // First pass totals the uncompressed sizes and counts file entries; names ending
                // in "/" are directory entries and are excluded from both totals.
                long total = 0;
                int total_files = 0;
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    if (e.FullName.EndsWith("/")) continue;
                    total += e.Length;
                    total_files++;
                }

                long done = 0;
                int done_files = 0;
                // Progress is throttled to at most one report per 60 ms by TickCount differences,
                // with one report before the first byte and one after the last.
                int lastTick = Environment.TickCount;
                byte[] buf = new byte[65536];
                if (progress != null) progress(0, total, 0, total_files);
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    // Zip names use forward slashes; they are converted to the local separator
                    // before being joined to dir.
                    string target = Path.Combine(dir, e.FullName.Replace('/', Path.DirectorySeparatorChar));
                    if (e.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    // Creates parent folders for files whose directory has no entry of its own in
                    // the archive.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream input = e.Open())
                    using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        int count;
                        while ((count = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            output.Write(buf, 0, count);
                            done += count;
                            int now = Environment.TickCount;
                            if (progress != null && now - lastTick >= 60)
                            {
                                lastTick = now;
                                progress(done, total, done_files, total_files);
                            }
                        }
                    }
                    // Counted only after the output stream closes, so done_files never includes a
                    // partly written file.
                    done_files++;
                }
                if (progress != null) progress(done, total, done_files, total_files);
                // Pruning runs only after every entry has been written, so files from the new
                // package are never removed, and only over an earlier install, so other programs'
                // files in a chosen folder stay. It uses the open archive for its list of names to
                // keep.
                if (installed) PruneStaleFiles(dir, zip);
            }
        }

        private static void PruneStaleFiles(string dir, ZipArchive zip)
        {
            // Names to keep are every file entry, normalized to forward slashes and compared
            // ignoring case, matching Windows file-name rules.
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                if (e.FullName.EndsWith("/")) continue;
                keep.Add(e.FullName.Replace('\\', '/'));
            }

            string[] prunableExt = { ".exe", ".dll" };

            // 删掉安装目录根下不在新发行包里的旧 exe/dll（卸载程序除外）
            try
            {
                // Scans only the top level of dir, and only .exe and .dll files there, leaving
                // data files and subfolders alone. uninstall.exe is always kept.
                foreach (string f in Directory.GetFiles(dir))
                {
                    string name = Path.GetFileName(f);
                    if (string.Equals(name, "uninstall.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    string ext = Path.GetExtension(name).ToLowerInvariant();
                    bool isProgramFile = false;
                    foreach (string p in prunableExt) if (ext == p) { isProgramFile = true; break; }
                    if (!isProgramFile) continue;
                    // Root entries have no folder part, so the bare file name is the same key
                    // their FullName produced.
                    if (keep.Contains(name)) continue;
                    TryDelete(f);
                }
            }
            catch { }

            // 字体/图标等资源目录同样删掉不在发行包里的文件
            try
            {
                string flutterAssets = Path.Combine(dir, "data", "flutter_assets");
                if (Directory.Exists(flutterAssets))
                {
                    // Example: dir "D:\App\" trims to "D:\App", so
                    // "D:\App\data\flutter_assets\fonts\a.ttf" becomes rel
                    // "data/flutter_assets/fonts/a.ttf", which is then looked up in keep.
                    string root = dir.TrimEnd('\\', '/');
                    foreach (string f in Directory.GetFiles(flutterAssets, "*", SearchOption.AllDirectories))
                    {
                        string rel = f.Substring(root.Length + 1).Replace('\\', '/');
                        if (!keep.Contains(rel)) TryDelete(f);
                    }
                }
            }
            catch { }
        }

        private static void TryDelete(string path)
        {
            // Resetting attributes first lets read-only files be deleted; any failure is ignored
            // so one locked file does not stop the rest of the pruning.
            try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
            catch { }
        }

        private void ExtractPayload(string dir)
        {
            // Used by the install page and by the silent path, neither of which shows progress.
            ExtractPayload(dir, null);
        }

        // 检测已装版本：看注册表的 InstallLocation，且目录里有 zupu_office.exe。
        private static string DetectExistingInstall()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName))
                {
                    // Returns the folder only when the key exists, the value is non-empty, the
                    // folder exists and it holds the main exe; any other case, including a
                    // registry error, yields null.
                    if (rk != null)
                    {
                        string loc = rk.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc)
                            && File.Exists(Path.Combine(loc, "zupu_office.exe")))
                            return loc;
                    }
                }
            }
            catch { }
            return null;
        }

        public void UpgradeInto(string dir)
        {
            // Upgrade path with a progress window instead of the wizard. Unlike Go_Click, it does
            // not check for uninstall.exe, does not recreate the uninstall shortcut and does not
            // pin to the taskbar.
            UpdateForm up = new UpdateForm();
            try
            {
                up.Show();
                up.SetStep("正在准备安装目录…", -1);
                Directory.CreateDirectory(dir);
                up.SetStep("正在关闭正在运行的程序…", -1);
                StopRunningApp(dir);
                up.SetStep("正在解密安装数据…", -1);
                up.SetStep("正在写入程序文件…", 0);
                // UpdateForm.SetProgress matches the four-value callback signature, so byte and
                // file counts reach the window while extracting.
                ExtractPayload(dir, up.SetProgress);
                up.SetStep("正在写入卸载信息…", 100);
                long sizeKb = ComputeSizeKb(dir);
                WriteUninstallRegistry(dir, sizeKb);
                up.SetStep("正在刷新快捷方式…", 100);
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                MakeShortcut(dir, desktop, "zupu_office.exe", AppName + ".lnk", AppName);
                MakeShortcut(dir, startMenu, "zupu_office.exe", AppName + ".lnk", AppName);
                up.SetStep("安装完成，正在启动新版本…", 100);
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, "zupu_office.exe"));
                psi.WorkingDirectory = dir;
                Process.Start(psi);
                // Keeps the progress window up briefly after the new process starts, before
                // closing it.
                System.Threading.Thread.Sleep(300);
                up.Close();
            }
            catch (Exception ex)
            {
                // Closing is wrapped so a failure while closing the window cannot hide the upgrade
                // error message that follows.
                try { up.Close(); } catch { }
                MessageBox.Show("升级失败：" + ex.Message, AppName);
            }
        }

        /// <summary>
        /// STA is needed for the WinForms dialogs and the COM shell objects used for shortcuts and
        /// pinning.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // "--silent <dir>" only creates the folder and extracts the payload: no registry
            // entry, no shortcuts, no pinning, no license page.
            if (args.Length >= 2 && args[0] == "--silent")
            {
                string target = args[1];
                Directory.CreateDirectory(target);
                new SetupForm().ExtractForTest(target);
                // Launches unless the third argument is exactly "--nolaunch"; with only two
                // arguments the app is started.
                bool launch = args.Length < 3 || args[2] != "--nolaunch";
                if (launch)
                {
                    ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(target, "zupu_office.exe"));
                    psi.WorkingDirectory = target;
                    Process.Start(psi);
                }
                return;
            }

            // 检测到已装 → 直接就地覆盖升级并重新启动（无确认框、无协议页）。
            string existing = DetectExistingInstall();
            // A registered install whose folder still holds the exe is upgraded in place and
            // relaunched without the license page or the install form.
            if (existing != null)
            {
                new SetupForm().UpgradeInto(existing);
                return;
            }

            // Reached only when neither silent mode nor an existing install applies; this runs the
            // license-then-install wizard.
            Application.EnableVisualStyles();
            Application.Run(new SetupForm());
        }

        // 便于测试
        public void ExtractForTest(string dir) { ExtractPayload(dir); }
    }
}
