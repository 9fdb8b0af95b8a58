/*
 * Drives RepairDialog as a user would: show it, click start, pump until the close button reads 完成,
 * then check the machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static MelneRa.Tests.Machine;

namespace MelneRa.Tests
{
    public class RepairTests
    {
        static RepairDialog Repair(Engine e, bool needVc, bool needTask)
        {
            var dlg = new RepairDialog(e, needVc, needTask);
            // Showing the dialog creates its window handle, which the repair thread's BeginInvoke
            // calls need.
            dlg.Show();
            Assert.False(dlg.Repaired);
            dlg.Controls.OfType<Button>().Single(b => b.Text == "开始修复").PerformClick();
            // The worker renames the close button only at the end of DoRepair, so this wait covers
            // every step.
            Pump(() => dlg.Controls.OfType<Button>().Any(b => b.Text == "完成"));
            Assert.True(dlg.Repaired);
            return dlg;
        }

        [Fact]
        public void RepairInstallsRuntimeAndRegistersTheTask()
        {
            // With the runtime files removed the rows fail, so the repair must restore them for
            // the later run to pass.
            foreach (string f in new[] { "vcruntime140.dll", "msvcp140.dll", "ucrtbase.dll" })
                File.Delete(Path.Combine(System32, f));
            Engine e = Run();
            Assert.Equal(TStatus.Fail, Row(e, "兼容性", "msvcp140.dll").Status);

            using (Repair(e, true, true)) { }

            Engine again = Run();
            foreach (string dll in new[] { "vcruntime140.dll", "msvcp140.dll", "Windows 通用运行库 UCRT" })
                Assert.Equal(TStatus.Pass, Row(again, "兼容性", dll).Status);
            Assert.Equal(TStatus.Pass, Row(again, "TorraTo 教育版", "免确认启动器与任务").Status);
            using (Process p = Process.Start(new ProcessStartInfo("schtasks.exe", "/query /tn TorraToEdu_Launch") { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            // 还原示例电脑：任务未注册
            File.Delete(Path.Combine(Environment.GetEnvironmentVariable("STUB_TASKS"), "TorraToEdu_Launch"));
        }

        [Fact]
        public void MissingInstallerIsReported()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vc_redist.x64.exe");
            // Renaming the installer makes RepairRuntime take its not-found branch, and finally
            // renames it back even if the assertion fails.
            File.Move(exe, exe + ".bak");
            try
            {
                using (RepairDialog dlg = Repair(Run(), true, false))
                    Assert.Contains("✗ 未找到 " + exe, dlg.Controls.OfType<TextBox>().Single().Text);
            }
            finally { File.Move(exe + ".bak", exe); }
        }
    }
}
