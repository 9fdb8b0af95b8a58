/*
 * Lists the repairs the wizard asked for and performs them on a background thread. It silently
 * runs the bundled VC++ installer, registers the TorraToEdu_Launch task, then points shortcuts at
 * the launcher from Engine.PickLauncher. Each step reports through Log, which marshals lines to
 * the UI thread. At the end DoRepair sets Repaired and re-enables the close button.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MelneRa
{
    // 修复已知问题：列出将要修复的项目，点“开始修复”后逐步执行并显示每一步的结果
    internal class RepairDialog : Form
    {
        /// <summary>
        /// The engine supplies the education edition's install folder and executable name for the
        /// task and shortcut steps.
        /// </summary>
        Engine engine;
        bool needVc, needTask;
        TextBox log;
        Button bStart, bClose;

        // 修复已执行完毕为 true（向导据此自动重测）；未修复就关闭则保持 false
        public bool Repaired;

        public RepairDialog(Engine engine, bool needVc, bool needTask)
        {
            this.engine = engine;
            this.needVc = needVc;
            this.needTask = needTask;

            Text = "修复已知问题";
            Width = 560;
            Height = 420;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 9f);

            log = new TextBox();
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.SetBounds(14, 14, 516, 310);
            log.Text = "将修复以下问题：\r\n" +
                (needVc ? "· VC++/UCRT 运行库缺失：静默安装 vc_redist.x64.exe\r\n" : "") +
                (needTask ? "· 注册免确认启动任务 TorraToEdu_Launch，并把快捷方式重新指向免确认启动器\r\n" : "") +
                "\r\n点击“开始修复”执行（需要管理员权限）。\r\n";
            Controls.Add(log);

            bStart = new Button();
            bStart.Text = "开始修复";
            bStart.SetBounds(300, 338, 100, 32);
            Controls.Add(bStart);

            bClose = new Button();
            bClose.Text = "关闭";
            bClose.SetBounds(416, 338, 100, 32);
            Controls.Add(bClose);

            bStart.Click += delegate
            {
                // Both buttons stay disabled until DoRepair finishes, so a second click cannot
                // start another worker; DoRepair re-enables only the close button.
                bStart.Enabled = bClose.Enabled = false;
                // The window stays responsive while the installer runs, and a background thread
                // does not keep the process alive.
                new Thread(DoRepair) { IsBackground = true }.Start();
            };
            bClose.Click += delegate { Close(); };
            this.AcceptButton = bStart;
            this.ActiveControl = bStart;
        }

        void DoRepair()
        {
            // Each step reports its own failure, and the next step still runs.
            if (needVc) RepairRuntime();
            if (needTask)
            {
                RegisterTask();
                RepointShortcuts();
            }
            Repaired = true;
            Log("\r\n修复结束。关闭本窗口后向导将自动重新检测。");
            // BeginInvoke throws once the window handle is gone, for example after the dialog was
            // closed; there is then nothing to update.
            try { BeginInvoke((MethodInvoker)delegate { bClose.Enabled = true; bClose.Text = "完成"; }); } catch { }
        }

        void Log(string line)
        {
            // BeginInvoke queues each line on the UI thread in call order, so the log reads in
            // step order.
            try { BeginInvoke((MethodInvoker)delegate { log.AppendText(line + "\r\n"); }); } catch { }
        }

        // 运行向导同目录内置的 vc_redist.x64.exe（静默、不重启）并等待结束
        void RepairRuntime()
        {
            Log("正在安装 VC++/UCRT 运行库…");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vc_redist.x64.exe");
            if (!File.Exists(exe))
            {
                Log("✗ 未找到 " + exe + "。请把安装包内的 vc_redist.x64.exe 放到本工具所在目录后重试。");
                return;
            }
            try
            {
                // WaitForExit blocks only the worker thread; any nonzero exit code is logged as a
                // failure.
                using (Process p = Process.Start(new ProcessStartInfo(exe, "/install /quiet /norestart") { UseShellExecute = false, CreateNoWindow = true }))
                {
                    p.WaitForExit();
                    if (p.ExitCode == 0) Log("✓ 运行库安装完成。");
                    else Log("✗ 运行库安装失败（退出码 " + p.ExitCode + "）。");
                }
            }
            catch (Exception ex) { Log("✗ 运行库安装失败：" + ex.Message); }
        }

        // 注册免确认启动任务：以最高权限运行教育版主程序
        void RegisterTask()
        {
            Log("正在注册免确认启动任务 TorraToEdu_Launch…");
            string exe = Path.Combine(engine.Edu.InstallDir, engine.Edu.ExeName);
            try
            {
                // /f overwrites an existing task of that name, /rl highest runs it elevated, and
                // /sc once /st 00:00 supplies the schedule /create requires. The escaped quotes
                // keep spaces, e.g. C:\P F\a.exe is passed as /tr "\"C:\P F\a.exe\"".
                var psi = new ProcessStartInfo("schtasks.exe", "/create /f /tn \"TorraToEdu_Launch\" /sc once /st 00:00 /rl highest /tr \"\\\"" + exe + "\\\"\"")
                    { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process p = Process.Start(psi))
                {
                    // Reading standard error to its end before WaitForExit keeps the child from
                    // stalling on a full pipe and gives the text for the failure line.
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode == 0) Log("✓ 任务已注册。");
                    else Log("✗ 任务注册失败（退出码 " + p.ExitCode + "）" + err.Trim());
                }
            }
            catch (Exception ex) { Log("✗ 任务注册失败：" + ex.Message); }
        }

        // 把未指向免确认启动器的教育版快捷方式重新指向启动器
        void RepointShortcuts()
        {
            string useExe = Engine.PickLauncher(engine.Edu.InstallDir);
            if (useExe == null)
            {
                Log("✗ 安装目录中没有免确认启动器，快捷方式保持不变。");
                return;
            }
            bool any = false;
            foreach (string s in Engine.GetEduShortcutPaths())
            {
                string target = Engine.ResolveShortcutTarget(s);
                // Full, case-insensitive paths let C:\x\..\T.exe and c:\T.exe compare equal; a
                // shortcut whose target cannot be read is rewritten too.
                if (!string.IsNullOrEmpty(target) && string.Equals(Path.GetFullPath(target), Path.GetFullPath(useExe), StringComparison.OrdinalIgnoreCase)) continue;
                // Set even when the rewrite fails, so the "nothing to change" line appears only
                // when no shortcut needed changing.
                any = true;
                if (SetShortcutTarget(s, useExe)) Log("✓ 快捷方式已指向启动器：" + s);
                else Log("✗ 无法修改快捷方式：" + s);
            }
            if (!any) Log("✓ 快捷方式均已指向启动器（或没有快捷方式），无需修改。");
        }

        /// <summary>
        /// Returns true only after Save succeeded; an unregistered WScript.Shell or any COM error
        /// gives false, and both COM objects are released in finally blocks.
        /// </summary>
        static bool SetShortcutTarget(string lnkPath, string target)
        {
            try
            {
                // WScript.Shell is bound late, as Engine.ResolveShortcutTarget binds it.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return false;
                object sh = Activator.CreateInstance(t);
                try
                {
                    object s = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnkPath });
                    try
                    {
                        // CreateShortcut on an existing path loads that shortcut, so only the
                        // target changes and its other settings survive the Save.
                        s.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { target });
                        s.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, s, null);
                        return true;
                    }
                    finally { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(s); } catch { } }
                }
                finally { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(sh); } catch { } }
            }
            catch { return false; }
        }
    }
}
