/*
 * Runs the Engine against the sample machine that stubs/run prepares and asserts on single rows
 * picked by group and name. Tests that need a broken machine alter one sample file through
 * WithFile and run again, relying on WithFile to restore the file before the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static MelneRa.Tests.Machine;

namespace MelneRa.Tests
{
    public class EngineTests
    {
        const string MainG = "TorraTo 正式版", EduG = "TorraTo 教育版";

        [Fact]
        public void SystemAndRuntimeRowsPassAndAMissingRuntimeDllFails()
        {
            Engine e = Run();
            Assert.Equal(TStatus.Pass, Row(e, "系统环境", "操作系统版本").Status);
            foreach (string dll in new[] { "vcruntime140.dll", "msvcp140.dll", "Windows 通用运行库 UCRT" })
                Assert.Equal(TStatus.Pass, Row(e, "兼容性", dll).Status);

            // File.Delete serves as the change, and the assertions run inside the callback before
            // the file is written back.
            WithFile(Path.Combine(System32, "vcruntime140.dll"), File.Delete, () =>
            {
                TestResult r = Row(Run(), "兼容性", "vcruntime140.dll");
                Assert.Equal(TStatus.Fail, r.Status);
                Assert.Contains("物理文件：无，LoadLibrary：失败", r.Detail);
            });
        }

        [Fact]
        public void RunChecksOnlyTheSelectedEditionsWithGroupsTogether()
        {
            var pct = new List<int>();
            // The engine is built by hand so OnProgress can record each percentage reported during
            // the run.
            var e = new Engine { TestMain = true, TestEdu = false, OnProgress = (n, p) => pct.Add(p) };
            e.Run();
            Assert.Contains(e.Results, r => r.Group == MainG);
            Assert.DoesNotContain(e.Results, r => r.Group == EduG);
            // 步数按实际 Step 计：进度一路上升，只有最后一步到 99
            Assert.True(pct.Count(p => p >= 99) <= 1, string.Join(",", pct));

            Engine edu = Run(main: false);
            Assert.DoesNotContain(edu.Results, r => r.Group == MainG);
            Assert.Contains(edu.Results, r => r.Group == EduG && r.Name == "免确认启动器与任务");

            var groups = new List<string>();
            foreach (TestResult r in Run().Results)
                if (groups.Count == 0 || groups[groups.Count - 1] != r.Group) groups.Add(r.Group);
            Assert.Equal(new[] { "系统环境", "兼容性", MainG, EduG, "屏幕广播", "广播" }, groups);
        }

        [Fact]
        public void SampleInstallsHashesKeyboardHookAndNetworkPass()
        {
            Engine e = Run();
            foreach (string g in new[] { MainG, EduG })
            {
                Assert.Equal(TStatus.Pass, Row(e, g, "安装状态").Status);
                Assert.Equal(TStatus.Pass, Row(e, g, "管理员清单").Status);
                // The count is exactly three because the sample manifest marks three entries with
                // c=1 and one with c=0.
                Assert.Equal("清单中 3 个关键文件全部通过 SHA256 校验。", Row(e, g, "关键文件完整性").Detail);
            }
            Assert.Equal(TStatus.Pass, Row(e, "屏幕广播", "低级键盘钩子").Status);
            TestResult net = Row(e, "广播", "网络连接");
            Assert.Equal(TStatus.Pass, net.Status);
            Assert.Contains("网关 198.18.0.1 可达", net.Detail);
            Assert.Contains("外网正常", net.Detail);
        }

        [Fact]
        public void SignatureRowsFollowTheCertificateTable()
        {
            Engine e = Run();
            // 替身主程序不是带证书表的 PE：无签名
            Assert.Equal(TStatus.Fail, Row(e, MainG, "数字签名").Status);
            Assert.Contains("0x800B0100", Row(e, MainG, "数字签名").Detail);
            // 启动器带证书表但本机不信任：签名可接受，只差任务未注册
            TestResult t = Row(e, EduG, "免确认启动器与任务");
            Assert.Equal(TStatus.Warn, t.Status);
            Assert.Contains("带有签名（自签名证书本机未信任", t.Detail);
            Assert.Contains("TorraToEdu_Launch 尚未注册", t.Detail);
        }

        [Fact]
        public void ChangedCriticalFileFailsNamingIt()
        {
            // Appending one byte changes Qt6Core.dll's hash, so one of the three key files fails,
            // giving 2/3.
            WithFile(Path.Combine(Programs, "TorraTo", "_internal", "Qt6Core.dll"), p => File.AppendAllText(p, "x"), () =>
            {
                TestResult r = Row(Run(edu: false), MainG, "关键文件完整性");
                Assert.Equal(TStatus.Fail, r.Status);
                Assert.StartsWith("2/3 个关键文件校验通过", r.Detail);
                Assert.Contains("_internal\\Qt6Core.dll（哈希不一致", r.Detail);
            });
        }

        [Fact]
        public void MainExeUnder512000BytesIsNotTakenForTheInstall()
        {
            string exe = Path.Combine(Programs, "TorraTo", "TorraTo.exe");
            // The sample's 600,000-byte TorraTo.exe qualifies, and cutting it to 511,999 bytes,
            // just under the 512,000 limit, makes LocateInstall return null.
            Assert.Equal(Path.Combine(Programs, "TorraTo"), Engine.LocateInstall("TorraTo.exe"));
            WithFile(exe, p => { using (var f = File.OpenWrite(p)) f.SetLength(511999); },
                () => Assert.Null(Engine.LocateInstall("TorraTo.exe")));
        }

        [Fact]
        public void TrialRunPassesForARunningProgramAndFailsForOneThatExits()
        {
            // With launch on, the education executable is started and then closed, which the check
            // for a leftover process confirms.
            TestResult ok = Row(Run(main: false, launch: true), EduG, "试运行");
            Assert.Equal(TStatus.Pass, ok.Status);
            Assert.Contains("测试进程已自动关闭", ok.Detail);
            Assert.Empty(Process.GetProcessesByName("WYapp教育版"));

            // /bin/true exits at once, so a program that quits on its own makes the trial run
            // fail.
            WithFile(Path.Combine(Programs, "WYapp教育版", "WYapp教育版.exe"), p => File.Copy("/bin/true", p, true), () =>
                Assert.Equal(TStatus.Fail, Row(Run(main: false, launch: true), EduG, "试运行").Status));
        }

        [Fact]
        public void BlockInputRowFollowsDoBlock()
        {
            // Without DoBlock the BlockInput row is only informational; with it, the row passes on
            // this machine.
            Assert.Equal(TStatus.Info, Row(Run(main: false), "屏幕广播", "BlockInput 桌面冻结").Status);
            Assert.Equal(TStatus.Pass, Row(Run(main: false, block: true), "屏幕广播", "BlockInput 桌面冻结").Status);
        }

        [Fact]
        public void ReportHasCountsAndOneHeaderPerGroup()
        {
            var e = new Engine();
            e.Results.Add(new TestResult("系统环境", "64 位操作系统", TStatus.Pass, "甲\r\n乙"));
            e.Results.Add(new TestResult("系统环境", "UAC 配置", TStatus.Info, null));
            e.Results.Add(new TestResult("广播", "网络连接", TStatus.Fail, "丙"));
            string t = e.BuildTextReport();
            Assert.StartsWith("TorraTo 环境检测报告", t);
            Assert.Contains("通过 1 项 / 异常 1 项 / 警告 0 项 / 信息 1 项", t);
            // Splitting on the header yields one more piece than there are occurrences, so this
            // asserts one header for two rows of that group.
            Assert.Equal(1, t.Split(new[] { "[系统环境]" }, StringSplitOptions.None).Length - 1);
            // Each detail line, including those after an embedded \r\n, is indented by four
            // spaces, and a null detail must not break the report.
            Assert.Contains("  【正常】  64 位操作系统" + Environment.NewLine + "    甲\r\n    乙", t);
            Assert.Contains("[广播]" + Environment.NewLine + "  【异常】  网络连接", t);
        }
    }
}
