/*
 * Runs a four-page WinForms wizard that checks whether the TorraTo editions can run on this
 * machine, with the actual checks done by Engine. The page field picks which Build method refills
 * the host panel, and GotoPage disposes the previous page first, so every visit rebuilds a page
 * from scratch. StartTests copies the checkbox choices into the engine, shows the progress page
 * and runs Engine.Run on a background thread. That thread's progress callbacks and its final
 * switch to the results page are passed back to the UI thread with BeginInvoke. The results page
 * lists engine.Results and offers a saved report, an elevated relaunch and a repair dialog that
 * can start a new run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;

namespace MelneRa
{
    // 检测向导主窗体：每页就地重建内容，按 page 字段切换页面，底部按钮条
    internal class WizardForm : Form
    {
        /// <summary>
        /// Holds only the current page's controls; GotoPage empties it and disposes its children on
        /// every switch, so nothing placed here outlives a page change.
        /// </summary>
        Panel host;
        Button btnBack, btnNext, btnCancel;
        /// <summary>
        /// These sit in the bottom strip rather than in host, so they survive page changes and
        /// UpdateButtons only shows or hides them.
        /// </summary>
        Button bSave, bElev;
        // 选项页控件
        CheckBox chkMain, chkEdu, chkAll, chkLaunch, chkBlock;
        Button bFix;
        Label labDetected;
        // 进度页
        ProgressBar bar;
        Label labCur;
        ListBox progressLog;
        // 结果页
        ResultListBox resultList;
        TextBox detailBox;
        Label labSummary;

        /// <summary>
        /// 0 welcome, 1 version and option selection, 2 progress, 3 results; GotoPage builds the
        /// results page for any value above 2.
        /// </summary>
        int page = 0;
        /// <summary>
        /// One engine serves the whole form lifetime: StartTests sets its options and progress
        /// callback before each run, and the results list, repair dialog and saved report all read
        /// its Results.
        /// </summary>
        Engine engine = new Engine();
        Thread runThread;

        public WizardForm()
        {
            Text = "TorraTo 环境检测向导";
            Width = 760;
            Height = 530;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Font = new Font("Microsoft YaHei", 9f);
            BackColor = Color.White;

            // 中间内容区
            host = new Panel();
            // Added first, so it is docked last and fills whatever area the banner and the bottom
            // strip leave over.
            host.Dock = DockStyle.Fill;
            host.BackColor = Color.White;
            Controls.Add(host);

            // 左侧品牌色块（顶层控件，整条高度）
            BannerPanel banner = new BannerPanel();
            banner.Dock = DockStyle.Left;
            banner.Width = 196;
            Controls.Add(banner);

            // 底部按钮条
            var bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 52;
            bottom.BackColor = Color.FromArgb(245, 247, 250);
            Controls.Add(bottom);
            // Draws a one-pixel separator along the strip's top edge; the pen is disposed after
            // each paint.
            bottom.Paint += (s, pe) =>
            {
                using (var p = new Pen(Color.FromArgb(210, 215, 222)))
                    pe.Graphics.DrawLine(p, 0, 0, bottom.Width, 0);
            };

            btnBack = MkBtn("上一步(B)", 70);
            btnNext = MkBtn("下一步(N) >", 96);
            btnCancel = MkBtn("取消", 72);
            // Buttons are laid out right to left from the form width: Cancel at 760 - 72 - 18 =
            // 670, Next at 670 - 10 - 96 = 564, Back at 564 - 10 - 70 = 484.
            btnCancel.Left = 760 - btnCancel.Width - 18;
            btnNext.Left = btnCancel.Left - 10 - btnNext.Width;
            btnBack.Left = btnNext.Left - 10 - btnBack.Width;
            btnBack.Top = btnNext.Top = btnCancel.Top = 11;
            bottom.Controls.Add(btnBack);
            bottom.Controls.Add(btnNext);
            bottom.Controls.Add(btnCancel);

            // The guard keeps Back from going below the welcome page, although UpdateButtons
            // already hides it everywhere except page 1.
            btnBack.Click += (s, e) => { if (page > 0) GotoPage(page - 1); };
            btnNext.Click += OnNext;
            btnCancel.Click += delegate { Close(); };

            // 底部左侧：报告按钮（只在结果页显示）
            bSave = MkBtn("保存报告", 90);
            bElev = MkBtn("以管理员身份重测", 130);
            bFix = MkBtn("修复已知问题", 110);
            bSave.Left = 18;
            bElev.Left = bSave.Left + bSave.Width + 10;
            bFix.Left = bElev.Left + bElev.Width + 10;
            bSave.Top = bElev.Top = bFix.Top = 11;
            bottom.Controls.Add(bSave);
            bottom.Controls.Add(bElev);
            bottom.Controls.Add(bFix);
            bSave.Click += SaveReport;
            bFix.Click += delegate { ShowRepairDialog(); };
            bElev.Click += delegate
            {
                try
                {
                    // The runas verb needs UseShellExecute and brings up the UAC prompt; Exit runs
                    // only if Start returned, so declining the prompt lands in the catch and keeps
                    // this instance open.
                    var info = new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath);
                    info.UseShellExecute = true;
                    info.Verb = "runas";
                    System.Diagnostics.Process.Start(info);
                    Application.Exit();
                }
                catch (Exception ex) { MessageBox.Show(this, "提权启动失败：" + ex.Message, "提示"); }
            };

            // 退出前确保解锁输入（防意外）
            FormClosing += delegate { try { Native.BlockInput(false); } catch { } };

            // 程序图标
            try { this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Called last, so the bottom buttons UpdateButtons touches already exist.
            GotoPage(0);
        }

        Button MkBtn(string text, int w)
        {
            // Shared factory for every bottom-strip button: fixed height 30, caller-chosen width,
            // position set afterwards by the constructor.
            return new Button { Text = text, Width = w, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        }

        // ===== 修复已知问题 =====
        // 探测当前哪些问题可自动修复，有则打开修复对话框，无则提示手动指引
        void ShowRepairDialog()
        {
            bool needVc = false;
            bool needTask = false;
            bool hasLaunchWarn = false;
            // For example, vcruntime140.dll at Fail sets needVc, while 免确认启动器与任务 sets needTask
            // only at Warn, because the else branch checks the status again.
            foreach (TestResult r in engine.Results)
            {
                // Checked before the status filter, but it also needs Fail or Warn, so it only
                // decides whether the launch advice paragraph is added below.
                if (r.Name == "试运行" && (r.Status == TStatus.Fail || r.Status == TStatus.Warn)) hasLaunchWarn = true;
                // Everything after this line only looks at failed or warned results; a passing
                // runtime check never sets needVc.
                if (r.Status != TStatus.Fail && r.Status != TStatus.Warn) continue;
                if (r.Name == "vcruntime140.dll" || r.Name == "msvcp140.dll" || r.Name == "Windows 通用运行库 UCRT") needVc = true;
                else if (r.Name == "免确认启动器与任务" && r.Status == TStatus.Warn) needTask = true;
            }
            // 教育版未安装时不提示「免确认任务未注册」
            if (needTask && (engine.Edu == null || engine.Edu.InstallDir == null)) needTask = false;

            // With nothing repairable, only text guidance is shown and no repair is attempted.
            if (!needVc && !needTask)
            {
                string tip =
                    "当前结果中没有可自动修复的问题。\r\n\r\n" +
                    "可自动修复：\r\n" +
                    "· VC++/UCRT 运行库缺失（内置官方 vc_redist 静默安装）\r\n" +
                    "· 免确认启动任务 TorraToEdu_Launch 未注册\r\n" +
                    "· 桌面/开始菜单快捷方式未指向免确认启动器（双击仍弹 UAC）\r\n\r\n" +
                    "无法自动修复（请用安装包重新安装）：\r\n" +
                    "· 主程序文件损坏/被篡改、签名哈希损坏、启动器签名异常、异常旧版缺启动器\r\n\r\n";
                if (hasLaunchWarn)
                    tip += "关于“试运行”：\r\n" +
                           "· 若提示“已有实例在运行”，请先关闭正在使用的 TorraTo 再重测\r\n" +
                           "· 若提示“启动后很快退出”，请检查运行库是否齐全、是否被 360 拦截\r\n" +
                           "· 试运行仅用于验证程序能正常启动，不影响正常使用\r\n\r\n";
                tip += "注意：直连主程序版本“双击图标弹一次 UAC”是该版本的设计行为，不是故障。";
                MessageBox.Show(this, tip, "修复已知问题", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                RepairDialog dlg = new RepairDialog(engine, needVc, needTask);
                bool done;
                // Repaired is read before Dispose, and the finally disposes the dialog even if
                // ShowDialog throws.
                try { dlg.ShowDialog(this); done = dlg.Repaired; } finally { dlg.Dispose(); }
                // A successful repair starts a new run from the results page, using the selection
                // controls built the last time page 1 was shown.
                if (done) StartTests();   // 修复后自动重测
            }
        }

        /// <summary>
        /// Next means: welcome goes to selection, selection starts tests, progress does nothing,
        /// results goes back to selection. The selection page is rebuilt with all boxes ticked
        /// again.
        /// </summary>
        void OnNext(object s, EventArgs e)
        {
            if (page == 0) GotoPage(1);
            else if (page == 1) StartTests();
            else if (page == 2) { /* 进度页按钮禁用 */ }
            else GotoPage(1); // 结果页 → 重新检测
        }

        /// <summary>
        /// The old page's controls are detached and disposed, together with the fonts set on them.
        /// The fields still point to the last-built controls, whose values stay readable, so
        /// StartTests and RenderResults can read or write them after their page is gone.
        /// </summary>
        void GotoPage(int p)
        {
            page = p;
            // The children are copied out first because Clear only detaches them; without the copy
            // they could not be disposed afterwards.
            var old = new Control[host.Controls.Count];
            host.Controls.CopyTo(old, 0);
            var fonts = new List<Font>();
            // Fonts are gathered while the controls still exist, then disposed after them, since
            // disposing a control does not dispose a Font assigned to it.
            CollectFonts(host, fonts);
            host.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            foreach (Font f in fonts) f.Dispose();
            // The Build methods size their controls from host.Width and host.Height as they are at
            // this moment.
            if (p == 0) BuildWelcome();
            else if (p == 1) BuildSelect();
            else if (p == 2) BuildProgress();
            else BuildResult();
            UpdateButtons();
        }

        // 收集各控件自己设置的字体（与父控件相同的是继承来的，不收）
        static void CollectFonts(Control parent, List<Font> fonts)
        {
            foreach (Control c in parent.Controls)
            {
                // A label left on the inherited font returns its parent's Font object and is
                // skipped, while chkAll's own 10.5pt bold font is collected; recursion covers
                // group boxes such as 检测选项.
                if (!ReferenceEquals(c.Font, parent.Font)) fonts.Add(c.Font);
                CollectFonts(c, fonts);
            }
        }

        void UpdateButtons()
        {
            // Back is visible only on the selection page, because progress cannot be undone and
            // results use Next to start over.
            btnBack.Visible = page != 0 && page != 2 && page != 3;
            if (page == 0) { btnNext.Text = "下一步(N) >"; btnNext.Enabled = true; }
            else if (page == 1) { btnNext.Text = "开始检测(S)"; btnNext.Enabled = true; }
            else if (page == 2) { btnNext.Text = "检测中…"; btnNext.Enabled = false; }
            else { btnNext.Text = "重新检测(R)"; btnNext.Enabled = true; }
            // On the results page Cancel reads 完成 but still just closes the form.
            btnCancel.Text = (page == 3) ? "完成" : "取消";
            bool all = (page == 3);
            bSave.Visible = bElev.Visible = bFix.Visible = all;
        }

        void BuildWelcome()
        {
            Label t = new Label();
            t.Text = "欢迎使用 TorraTo 环境检测向导";
            t.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
            t.AutoSize = true;
            t.Location = new Point(28, 26);
            host.Controls.Add(t);

            Label intro = new Label();
            intro.Text = "本向导将在当前电脑上检查 TorraTo 正式版 / WYapp教育版 的运行条件，帮助你在安装或上课前确认环境是否就绪。";
            intro.Location = new Point(30, 72);
            intro.AutoSize = false;
            // Width follows host at build time, leaving a 30 pixel margin on each side.
            intro.Width = host.Width - 60;
            intro.Height = 40;
            intro.ForeColor = Color.FromArgb(70, 70, 70);
            host.Controls.Add(intro);

            GroupBox box = new GroupBox();
            box.Text = "检测内容";
            box.SetBounds(28, 120, host.Width - 56, 240);
            host.Controls.Add(box);

            string[] items = {
                "① 系统环境：系统版本、64 位、管理员权限、UAC 档位",
                "② 运行库：vcruntime140.dll、msvcp140.dll、UCRT（ucrtbase）是否缺失",
                "③ 程序兼容：安装定位、数字签名、管理员清单、关键文件 SHA256 完整性",
                "④ 教育版专项：安装定位、启动方式（新版直连主程序/旧版启动器）、免 UAC 任务",
                "⑤ 试运行：实际启动程序并观察 6 秒，确认不崩溃（可选，需点一次 UAC）",
                "⑥ 屏幕广播：低级键盘钩子、BlockInput 冻结、注册表策略、CAD 边界说明",
            };
            for (int i = 0; i < items.Length; i++)
            {
                Label l = new Label();
                l.Text = items[i];
                l.AutoSize = false;
                // Rows are 32 pixels apart: the sixth item (i = 5) starts at 28 + 160 = 188 and
                // ends at 214, inside the 240 pixel group box.
                l.SetBounds(18, 28 + i * 32, box.Width - 36, 26);
                l.ForeColor = Color.FromArgb(40, 40, 40);
                box.Controls.Add(l);
            }

            Label note = new Label();
            note.Text = "说明：检测过程不会修改系统设置；仅在“试运行/实测锁定”时会短暂启动程序或锁定键鼠 1.5 秒。";
            note.AutoSize = false;
            note.SetBounds(28, 372, host.Width - 56, 36);
            note.ForeColor = Color.FromArgb(130, 90, 0);
            host.Controls.Add(note);

            Label tip = new Label();
            tip.Text = "点击“下一步”选择要检测的版本。";
            tip.AutoSize = true;
            tip.Location = new Point(30, 410);
            host.Controls.Add(tip);
        }

        void BuildSelect()
        {
            Label t = new Label();
            t.Text = "选择要检测的版本";
            t.Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold);
            t.AutoSize = true;
            t.Location = new Point(28, 22);
            host.Controls.Add(t);

            chkAll = new CheckBox();
            chkAll.Text = "全选（两个版本全部检测）";
            chkAll.Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold);
            chkAll.AutoSize = true;
            chkAll.Location = new Point(32, 64);
            // All boxes start ticked, which already agrees with the 全选 rule, so no handler has to
            // run while building.
            chkAll.Checked = true;
            host.Controls.Add(chkAll);

            chkMain = new CheckBox();
            chkMain.Text = "TorraTo 正式版";
            chkMain.Font = new Font("Microsoft YaHei", 10f);
            chkMain.AutoSize = true;
            chkMain.Location = new Point(56, 98);
            chkMain.Checked = true;
            host.Controls.Add(chkMain);

            chkEdu = new CheckBox();
            chkEdu.Text = "TorraTo 教育版";
            chkEdu.Font = new Font("Microsoft YaHei", 10f);
            chkEdu.AutoSize = true;
            chkEdu.Location = new Point(56, 128);
            chkEdu.Checked = true;
            host.Controls.Add(chkEdu);

            // Only a change that disagrees with the two editions is passed down; otherwise ticking
            // 全选 would be undone by the edition handlers while they are being set one by one.
            chkAll.CheckedChanged += delegate { if (chkAll.Checked != (chkMain.Checked && chkEdu.Checked)) chkMain.Checked = chkEdu.Checked = chkAll.Checked; };
            // Unticking the main edition sets chkAll to false; chkAll's handler then sees false ==
            // (false && true) and leaves the education box ticked.
            chkMain.CheckedChanged += delegate { chkAll.Checked = chkMain.Checked && chkEdu.Checked; };
            chkEdu.CheckedChanged += delegate { chkAll.Checked = chkMain.Checked && chkEdu.Checked; };

            GroupBox opt = new GroupBox();
            opt.Text = "检测选项";
            opt.SetBounds(28, 164, host.Width - 56, 152);
            host.Controls.Add(opt);

            chkLaunch = new CheckBox();
            chkLaunch.Text = "包含试运行（实际启动所选程序，观察 6 秒）";
            chkLaunch.AutoSize = false;
            // Sized from the group box, whose width was just set from host, so the long option
            // text wraps inside it.
            chkLaunch.SetBounds(18, 24, opt.Width - 36, 24);
            chkLaunch.Checked = true;
            opt.Controls.Add(chkLaunch);

            Label l2 = new Label();
            l2.Text = "会弹一次 UAC，请点“是”，程序不崩溃即通过，测完自动关闭。";
            l2.AutoSize = false;
            l2.SetBounds(38, 46, opt.Width - 56, 18);
            l2.Font = new Font("Microsoft YaHei", 8.5f);
            l2.ForeColor = Color.FromArgb(120, 120, 120);
            opt.Controls.Add(l2);

            chkBlock = new CheckBox();
            chkBlock.Text = "包含快捷键实测（BlockInput 冻结键鼠 1.5 秒）";
            chkBlock.AutoSize = false;
            chkBlock.SetBounds(18, 68, opt.Width - 36, 24);
            chkBlock.Checked = true;
            opt.Controls.Add(chkBlock);

            Label l3 = new Label();
            l3.Text = "测试时请勿操作键鼠，1.5 秒后自动恢复；仅检测教育版时可选。";
            l3.AutoSize = false;
            l3.SetBounds(38, 90, opt.Width - 56, 18);
            l3.Font = new Font("Microsoft YaHei", 8.5f);
            l3.ForeColor = Color.FromArgb(120, 120, 120);
            opt.Controls.Add(l3);

            Label l4 = new Label();
            l4.Text = "提示：标准权限下 BlockInput 会被系统拒绝——这是正常的系统安全边界，结果中会给出具体原因与建议。";
            l4.AutoSize = false;
            l4.SetBounds(18, 114, opt.Width - 36, 32);
            l4.Font = new Font("Microsoft YaHei", 8.5f);
            l4.ForeColor = Color.FromArgb(130, 90, 0);
            opt.Controls.Add(l4);

            // 安装探测提示
            labDetected = new Label();
            labDetected.AutoSize = false;
            labDetected.SetBounds(30, 330, host.Width - 60, 90);
            labDetected.ForeColor = Color.FromArgb(60, 60, 60);
            host.Controls.Add(labDetected);

            // Installation lookup runs off the UI thread so the page shows at once; the label
            // stays empty until both lookups finish.
            new Thread(() =>
            {
                string m = LocateInstallSafe("TorraTo.exe", "TorraTo 正式版");
                string e = LocateInstallSafe("WYapp教育版.exe", "TorraTo 教育版");
                try
                {
                    // If the page has been left and the label disposed, BeginInvoke throws and the
                    // catch drops the result.
                    labDetected.BeginInvoke((MethodInvoker)delegate
                    {
                        labDetected.Text = "本机已探测到：\r\n" + m + "\r\n" + e;
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        static string LocateInstallSafe(string exe, string title)
        {
            try
            {
                // 轻量探测，不实例化引擎
                string p = Engine.LocateInstall(exe);
                // A null path is shown as 未安装, and any exception from the lookup turns into 探测失败,
                // so the background thread never fails on it.
                return "  · " + title + "：" + (p ?? "未安装");
            }
            catch { return "  · " + title + "：探测失败"; }
        }

        void BuildProgress()
        {
            Label t = new Label();
            t.Text = "正在检测…";
            t.Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold);
            t.AutoSize = true;
            t.Location = new Point(28, 22);
            host.Controls.Add(t);

            bar = new ProgressBar();
            bar.SetBounds(30, 64, host.Width - 60, 22);
            bar.Style = ProgressBarStyle.Continuous;
            bar.Minimum = 0;
            // The bar is fixed at 0–100, the range StartTests' progress callback accepts.
            bar.Maximum = 100;
            bar.Value = 0;
            host.Controls.Add(bar);

            labCur = new Label();
            labCur.AutoSize = false;
            labCur.SetBounds(30, 92, host.Width - 60, 22);
            labCur.ForeColor = Color.FromArgb(40, 80, 160);
            labCur.Text = "准备开始…";
            host.Controls.Add(labCur);

            Label l2 = new Label();
            l2.Text = "检测明细：";
            l2.AutoSize = true;
            l2.Location = new Point(30, 122);
            l2.ForeColor = Color.FromArgb(90, 90, 90);
            host.Controls.Add(l2);

            progressLog = new ListBox();
            // Fills the rest of host below the heading, and the anchors let it follow any resize.
            progressLog.SetBounds(30, 146, host.Width - 60, host.Height - 172);
            progressLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            host.Controls.Add(progressLog);
        }

        void StartTests()
        {
            // Both editions unticked stops here, before any engine option or page changes.
            if (!chkMain.Checked && !chkEdu.Checked)
            {
                MessageBox.Show(this, "请至少选择一个版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (chkBlock.Checked && chkEdu.Checked)
            {
                var dr = MessageBox.Show(this,
                    "即将进行 BlockInput 实测：鼠标和键盘会被冻结约 1.5 秒，期间无法操作，之后自动恢复。\r\n\r\n" +
                    "请在倒计时阶段松开鼠标键盘，确定继续吗？",
                    "快捷键实测确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                // Declining only drops the input-freeze test; the run itself still goes ahead.
                if (dr != DialogResult.OK) chkBlock.Checked = false;
            }

            engine.TestMain = chkMain.Checked;
            engine.TestEdu = chkEdu.Checked;
            engine.DoLaunch = chkLaunch.Checked;
            // The freeze test needs the education edition as well, matching the hint on the
            // selection page.
            engine.DoBlock = chkBlock.Checked && chkEdu.Checked;

            // Runs on the test thread, so every control update is handed to the UI thread; if the
            // form is already closed, BeginInvoke throws and the update is dropped.
            engine.OnProgress = delegate(string n, int pct)
            {
                try
                {
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        labCur.Text = "正在检测：" + n;
                        // ProgressBar.Value throws outside Minimum..Maximum, so a value such as
                        // 120 or -1 is skipped and the bar keeps its last value.
                        if (pct >= bar.Minimum && pct <= bar.Maximum) bar.Value = pct;
                        progressLog.Items.Add(n);
                        // Scrolls so the newest step stays visible at the bottom of the log.
                        progressLog.TopIndex = progressLog.Items.Count - 1;
                    });
                }
                catch { }
            };

            // The progress page is built before the thread starts, so bar, labCur and progressLog
            // exist before the first callback.
            GotoPage(2);
            runThread = new Thread(RunTests);
            runThread.IsBackground = true;
            // A background thread does not keep the process alive if the window is closed during a
            // run.
            runThread.Start();
        }

        void RunTests()
        {
            try { engine.Run(); }
            catch (Exception ex)
            {
                // An exception from the engine is stored as a failed result, so the results page
                // still opens and shows the stack trace as detail.
                engine.Results.Add(new TestResult("检测引擎", "检测中断", TStatus.Fail, ex.ToString()));
            }
            try
            {
                // This switch happens on the UI thread; if the form is gone, BeginInvoke throws
                // and the catch ends the thread quietly.
                this.BeginInvoke((MethodInvoker)delegate
                {
                    GotoPage(3);
                    // RenderResults must follow GotoPage(3), because resultList and labSummary are
                    // only created by BuildResult.
                    RenderResults();
                });
            }
            catch { }
        }

        void BuildResult()
        {
            Label t = new Label();
            t.Text = "检测结果";
            t.Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold);
            t.AutoSize = true;
            t.Location = new Point(28, 18);
            host.Controls.Add(t);

            labSummary = new Label();
            labSummary.AutoSize = true;
            labSummary.Location = new Point(28, 52);
            labSummary.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold);
            host.Controls.Add(labSummary);

            resultList = new ResultListBox();
            resultList.SetBounds(28, 80, host.Width - 56, 200);
            resultList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            host.Controls.Add(resultList);

            Label l2 = new Label();
            l2.Text = "详细信息（点击上方任意项目查看；红色项目为异常，双击可复制完整报告片段）：";
            l2.AutoSize = true;
            l2.Location = new Point(30, 288);
            host.Controls.Add(l2);

            detailBox = new TextBox();
            detailBox.Multiline = true;
            detailBox.ReadOnly = true;
            detailBox.ScrollBars = ScrollBars.Vertical;
            detailBox.SetBounds(28, 310, host.Width - 56, host.Height - 324);
            detailBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            detailBox.BackColor = Color.FromArgb(250, 250, 252);
            host.Controls.Add(detailBox);

            // Shows the chosen result's status, group, name and detail text in the box below the
            // list.
            resultList.SelectedIndexChanged += delegate
            {
                TestResult r = resultList.SelectedItem as TestResult;
                if (r != null) detailBox.Text = Engine.StatusCn(r.Status) + " " + r.Group + " / " + r.Name + "\r\n\r\n" + r.Detail;
            };
            // A double-click opens the result in its own dialog, disposed as soon as it closes.
            resultList.DoubleClick += delegate
            {
                TestResult r = resultList.SelectedItem as TestResult;
                if (r != null)
                {
                    using (DetailDialog dlg = new DetailDialog(r)) dlg.ShowDialog(this);
                }
            };
        }

        void RenderResults()
        {
            // Cleared first because a repair can call StartTests again while results are already
            // listed.
            resultList.Items.Clear();
            int ok = 0, fail = 0, warn = 0, info = 0;
            foreach (TestResult r in engine.Results)
            {
                resultList.Items.Add(r);
                switch (r.Status)
                {
                    case TStatus.Pass: ok++; break;
                    case TStatus.Fail: fail++; break;
                    case TStatus.Warn: warn++; break;
                    // Any status other than Pass, Fail or Warn counts as information.
                    default: info++; break;
                }
            }
            // Writes to the bar and label of the progress page just left, marking it finished.
            bar.Value = 100;
            labCur.Text = "检测完成";
            labSummary.Text = string.Format("共 {0} 项：正常 {1}  ·  异常 {2}  ·  警告 {3}  ·  信息 {4}",
                engine.Results.Count, ok, fail, warn, info);
            // For example, 10 results with 7 pass, 1 fail and 2 warn give 共 10 项：正常 7 · 异常 1 · 警告
            // 2 · 信息 0 in red; with warnings only, the text stays green.
            labSummary.ForeColor = fail > 0 ? Color.FromArgb(217, 48, 37) : Color.FromArgb(30, 142, 62);
            // Selecting the first row raises SelectedIndexChanged, which fills detailBox at once.
            if (resultList.Items.Count > 0) resultList.SelectedIndex = 0;
        }

        // 保存报告
        void SaveReport(object s, EventArgs e)
        {
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = "文本文件 (*.txt)|*.txt";
                d.FileName = "TalviDor报告.txt";
                d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // UTF8Encoding(true) writes a byte-order mark, so Chinese text opens
                        // correctly in editors that look for one.
                        System.IO.File.WriteAllText(d.FileName, engine.BuildTextReport(),
                            new System.Text.UTF8Encoding(true));
                        MessageBox.Show(this, "报告已保存：\r\n" + d.FileName, "保存成功");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
    }

    // 单项明细弹窗（只读 + 复制）
    internal class DetailDialog : Form
    {
        /// <summary>
        /// Group, name and detail are copied into the box once, when the dialog is created.
        /// </summary>
        public DetailDialog(TestResult r)
        {
            Text = Engine.StatusCn(r.Status) + " " + r.Name;
            Width = 560;
            Height = 420;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 9f);

            TextBox tb = new TextBox();
            tb.Multiline = true;
            tb.ReadOnly = true;
            tb.ScrollBars = ScrollBars.Vertical;
            tb.SetBounds(14, 14, 516, 310);
            tb.Text = "[" + r.Group + "]  " + r.Name + "\r\n\r\n" + r.Detail;
            Controls.Add(tb);

            Button bCopy = new Button();
            bCopy.Text = "复制全部";
            bCopy.SetBounds(300, 338, 100, 32);
            Controls.Add(bCopy);

            Button bOk = new Button();
            bOk.Text = "关闭";
            bOk.SetBounds(416, 338, 100, 32);
            Controls.Add(bOk);

            bCopy.Click += delegate
            {
                // Clipboard access can fail while another program holds it; the caption changes to
                // 已复制 only if the copy worked.
                try { Clipboard.SetText(tb.Text); bCopy.Text = "已复制"; } catch { }
            };
            bOk.Click += delegate { Close(); };

            // Enter closes the dialog, and the close button has focus when it opens.
            this.AcceptButton = bOk;
            this.ActiveControl = bOk;
        }
    }
}
