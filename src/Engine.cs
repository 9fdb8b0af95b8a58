/*
 * Runs a fixed series of environment checks for two editions of a desktop program. Each outcome is
 * collected as a TestResult row with a group, a name, a status and Chinese detail text. Run sizes
 * the progress total, creates the two EditionInfo objects, then calls the system, runtime-DLL,
 * per-edition, keyboard-input, network and firewall checks in that order. Each check calls Step
 * before its work and Emit for each row, and wraps its work so an exception becomes a Fail row
 * instead of ending the run. The flags TestMain, TestEdu, DoLaunch and DoBlock must be set before
 * Run, because they decide both which checks run and the step total. BuildTextReport then turns
 * Results into plain text, and the internal static helpers can be called from elsewhere in the
 * assembly.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace MelneRa
{
    /// <summary>把一个版本（正式版/教育版）的全部项目检测在一起。</summary>
    class Engine
    {
        // ---- 进度与结果 ----
        public List<TestResult> Results = new List<TestResult>();
        /// <summary>
        /// Count of Step calls made so far in the current Run; Run resets it to 0 before any check
        /// starts.
        /// </summary>
        private int stepIndex = 0;
        /// <summary>
        /// Planned number of Step calls, set by Run. It starts at 1 so that Step never divides by
        /// zero if it is called before Run.
        /// </summary>
        private int totalSteps = 1;
        /// <summary>
        /// Step invokes the handler directly, so it runs on whichever thread called Run.
        /// </summary>
        public Action<string, int> OnProgress; // (当前步骤描述, 百分比0-99)

        /// <summary>
        /// Rows are appended in call order, and BuildTextReport relies on that order to print each
        /// group under its header.
        /// </summary>
        void Emit(TestResult r) { Results.Add(r); }
        /// <summary>
        /// Advances first, then reports. For example, the first step of a 25-step run shows 1 * 100
        /// / 25 = 4 percent. Integer division rounds down, and Math.Min keeps the value at 99 or
        /// less, even when more steps run than Run planned, so Step never reports 100.
        /// </summary>
        void Step(string n) {
            stepIndex++;
            int p = Math.Min(99, stepIndex * 100 / totalSteps);
            if (OnProgress != null) OnProgress(n, p);
        }

        /// <summary>
        /// Read by Run and by the checks. TestMain and TestEdu choose which editions are checked,
        /// DoLaunch starts each found program for a short trial, and DoBlock performs the real
        /// input-freeze test. Set them before Run, since Run uses them to size the step total.
        /// </summary>
        public bool TestMain = true, TestEdu = true, DoLaunch = false, DoBlock = false;

        /// <summary>
        /// True only when the current token is in the built-in Administrators role; with UAC on, an
        /// unelevated process of an admin-group account gets false. Any exception while reading the
        /// identity also yields false.
        /// </summary>
        static bool IsAdmin()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        // ============================================================
        // 主入口
        // ============================================================
        public EditionInfo Main, Edu;

        /// <summary>
        /// Clears earlier results, plans the step total from the flags, then runs every check group
        /// in a fixed order. With all four flags on, the plan is 4 + 3 + 8 + 9 + 4 + 2 = 30 steps.
        /// With both editions on but DoLaunch and DoBlock off, it is 4 + 3 + 7 + 8 + 3 + 2 = 27.
        /// </summary>
        public void Run()
        {
            // Results is reused across runs, so each Run starts again from an empty list.
            Results.Clear();
            int steps = 0;
            steps += 4;   // 系统：版本 + 64位 + 权限 + UAC
            steps += 3;   // 运行库
            if (TestMain) steps += DoLaunch ? 8 : 7;   // 正式版：定位/主程序/签名/清单/目录/哈希/试运行
            if (TestEdu) steps += DoLaunch ? 9 : 8;    // 教育版：另加免确认启动器
            steps += DoBlock ? 4 : 3;   // 屏幕广播：钩子 + BlockInput(+实测) + 注册表
            steps += 2;   // 广播：网络 + 防火墙
            // The totals assume every Step of a full pass is reached. An edition that is not
            // installed, a missing manifest, or DoBlock without admin rights each call Step fewer
            // times, so the last percentage reported then stays below its planned end.
            totalSteps = steps;
            stepIndex = 0;

            // New EditionInfo objects are created on each run, so nothing from an earlier run
            // carries over. TestEdition fills in InstallDir later.
            Main = new EditionInfo("TorraTo 正式版", "TorraTo.exe", isEdu:false);
            Edu  = new EditionInfo("TorraTo 教育版", "WYapp教育版.exe", isEdu:true);

            // Each group's rows stay together: TestNetwork and TestBroadcast both write 广播.
            TestSystem();
            TestDlls();
            if (TestMain) TestEdition(Main);
            if (TestEdu) TestEdition(Edu);
            TestHotkeys();
            TestNetwork();
            TestBroadcast();
        }

        // ============================================================
        // 系统 / 网络 / 运行库
        // ============================================================
        void TestSystem()
        {
            Step("检测操作系统版本…");
            try
            {
                string sys = "未知";
                int major, minor, build;
                // If this key cannot be opened, k is null and the first GetValue throws; the catch
                // below turns that into a Fail row for the version check.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // CurrentBuildNumber is preferred and CurrentBuild is the fallback. A build
                    // missing from both becomes the text "0", which parses to 0.
                    object buildValue = k.GetValue("CurrentBuildNumber") ?? k.GetValue("CurrentBuild");
                    string buildS = (buildValue ?? "0").ToString();
                    string editionId = (k.GetValue("EditionID", "") ?? "").ToString();
                    // TryParse leaves build at 0 for text it cannot parse, and a build of 0 never
                    // passes the compatibility test below.
                    int.TryParse(buildS, out build);
                    object majorValue = k.GetValue("CurrentMajorVersionNumber");
                    object minorValue = k.GetValue("CurrentMinorVersionNumber");
                    // CurrentMajorVersionNumber decides the major version where it is present.
                    // Otherwise a build of 10240 or more is taken as major 10, and older systems
                    // fall back to Environment.OSVersion.
                    if (majorValue != null)
                    {
                        major = Convert.ToInt32(majorValue);
                        minor = minorValue != null ? Convert.ToInt32(minorValue) : 0;
                    }
                    else if (build >= 10240)
                    {
                        major = 10; minor = 0;
                    }
                    else
                    {
                        major = Environment.OSVersion.Version.Major;
                        minor = Environment.OSVersion.Version.Minor;
                    }

                    string edCn = EditionCn(editionId);
                    // Major stays 10 on both Windows 10 and 11, so only the build separates them.
                    // A build of 22000 or more is labelled Windows 11; for example, build 22631
                    // with EditionID Professional gives "Windows 11 专业版".
                    if (major >= 10 && build >= 22000) sys = "Windows 11 " + edCn;
                    else if (major == 10) sys = "Windows 10 " + edCn;
                    else if (major == 6 && minor == 3) sys = "Windows 8.1 " + edCn;
                    else if (major == 6 && minor == 2) sys = "Windows 8 " + edCn;
                    else if (major == 6 && minor == 1) sys = "Windows 7 " + edCn;
                    else sys = "Windows NT " + major + "." + minor + "（内部版本 " + build + "）";
                }
                // Compatible means a major version above 10, or major 10 with build 17763 or
                // later. For example, major 10 with build 17134 fails, build 19045 passes, and a
                // 6.1 system fails on the major version alone.
                bool compatible = (major > 10) || (major == 10 && build >= 17763);
                if (compatible)
                    Emit(new TestResult("系统环境", "操作系统版本", TStatus.Pass,
                        "当前系统：" + sys + "（内部版本 " + build + "）\r\n满足 TorraTo / WYapp教育版 要求（Windows 10 1809，内部版本 17763 及以上）。"));
                else
                    Emit(new TestResult("系统环境", "操作系统版本", TStatus.Fail,
                        "当前系统：" + sys + "（内部版本 " + build + "）\r\n\r\n【原因】TorraTo 基于 Python 3.12 与 Qt 6 构建，这两个运行环境官方仅支持 Windows 10 1809（17763）及以上版本，在 Windows 7/8 上即使安装了 VC++ 运行库，python312.dll / Qt6Core.dll 仍会因缺少系统 API 而无法加载。\r\n\r\n【建议】将该电脑升级到 Windows 10/11；若必须使用 Win7，只能使用基于旧技术栈（Python 3.8 + Qt 5）的定制版本。"));
            }
            catch (Exception ex) { Emit(Fail("系统环境", "操作系统版本", ex)); }

            Step("检测系统架构…");
            try
            {
                // Is64BitOperatingSystem reports the bitness of the operating system, not of this
                // process, so a 32-bit build of this tool still sees a 64-bit Windows.
                bool x64 = Environment.Is64BitOperatingSystem;
                Emit(new TestResult("系统环境", "64 位操作系统", x64 ? TStatus.Pass : TStatus.Fail,
                    x64 ? "当前为 64 位 Windows，与 TorraTo 的 64 位安装包匹配。"
                        : "当前为 32 位 Windows。\r\nTorraTo 仅提供 64 位版本（PE32+ / x64），32 位系统无法运行。请在 64 位电脑上使用，或更换 64 位系统。"));
            }
            catch (Exception ex) { Emit(Fail("系统环境", "64 位操作系统", ex)); }

            Step("检测当前进程权限…");
            try
            {
                // Checks this tool's own token, not the token the checked program will get when it
                // starts.
                bool admin = IsAdmin();
                Emit(new TestResult("系统环境", "管理员权限", admin ? TStatus.Pass : TStatus.Warn,
                    admin ? "本检测程序正以管理员身份运行。\r\n屏幕广播的 BlockInput 桌面冻结、免确认任务注册等功能可正常工作。"
                        : "本检测程序正以【标准权限】运行（未提权）。\r\n\r\n【影响】\r\n· 不影响 TorraTo 常规功能，但屏幕广播无法调用 BlockInput 冻结整个桌面，Win 键、Ctrl+Alt+Del 等系统级快捷键无法完全屏蔽；\r\n· 若登录账户本身在管理员组，点击桌面 TorraTo 图标经免确认任务启动后即为管理员，本项会变绿。\r\n\r\n【建议】可点击本向导结果页的“以管理员身份重测”验证提权后的状态；若学生机登录账户是标准账户，请在【设置-账户】中将其加入管理员组。"));
            }
            catch (Exception ex) { Emit(Fail("系统环境", "管理员权限", ex)); }

            Step("读取 UAC 配置…");
            try
            {
                // -1 stands for a value the key lacks. It also stands for the whole key being
                // absent, since neither TryParse then runs.
                int enableLua = -1, behavior = -1;
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                {
                    if (k != null)
                    {
                        // string.Concat turns the registry object, either a DWORD or the "-1"
                        // default, into text for TryParse; text that will not parse sets the
                        // variable to 0.
                        int.TryParse(string.Concat(k.GetValue("EnableLUA", "-1")), out enableLua);
                        int.TryParse(string.Concat(k.GetValue("ConsentPromptBehaviorAdmin", "-1")), out behavior);
                    }
                }
                string msg;
                // The branches are tested in order: EnableLUA 0 wins over any prompt level, then
                // prompt level 0, then 5. Anything else is shown with its raw numbers, and the row
                // is always Info.
                if (enableLua == 0) msg = "UAC 已关闭（EnableLUA=0）。管理员程序将静默提权、从不弹窗；该配置安全性较低，但不影响 TorraTo 运行。";
                else if (behavior == 0) msg = "UAC 档位为“从不通知”。管理员组账户启动需要管理员的程序时静默提权、不弹窗。";
                else if (behavior == 5) msg = "UAC 档位为默认（5）。双击 TorraTo 教育版图标时需在弹窗点“是”（新版快捷方式直连主程序，每次启动确认一次，属正常设计）。";
                else msg = "EnableLUA=" + enableLua + "，ConsentPromptBehaviorAdmin=" + behavior + "。非标准 UAC 档位，首次运行可能出现与默认不同的确认行为。";
                Emit(new TestResult("系统环境", "UAC 配置", TStatus.Info, msg));
            }
            catch (Exception ex) { Emit(Fail("系统环境", "UAC 配置", ex)); }
        }

        /// <summary>
        /// Maps a Windows EditionID, compared case-insensitively, to a Chinese edition label. IDs
        /// not in the list are returned unchanged, and null stays null.
        /// </summary>
        static string EditionCn(string ed)
        {
            switch ((ed ?? "").ToLowerInvariant())
            {
                case "core": case "corecountryspecific": case "coresinglelanguage": return "家庭版";
                case "professional": case "professionaln": return "专业版";
                case "enterprisen": case "enterprise": return "企业版";
                case "education": return "教育版";
                default: return ed;
            }
        }

        /// <summary>
        /// Uses the same version and architecture detection as TestSystem but writes shorter rows
        /// under the 兼容性 group. For systems before Windows 10 it leaves out the edition label, and
        /// its last fallback label carries only major.minor.
        /// </summary>
        void TestSystemCompat()
        {
            Step("检测操作系统版本…");
            try
            {
                string sys = "未知";
                int major, minor, build;
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    object buildValue = k.GetValue("CurrentBuildNumber") ?? k.GetValue("CurrentBuild");
                    string buildS = (buildValue ?? "0").ToString();
                    string editionId = (k.GetValue("EditionID", "") ?? "").ToString();
                    int.TryParse(buildS, out build);
                    object majorValue = k.GetValue("CurrentMajorVersionNumber");
                    object minorValue = k.GetValue("CurrentMinorVersionNumber");
                    if (majorValue != null)
                    {
                        major = Convert.ToInt32(majorValue);
                        minor = minorValue != null ? Convert.ToInt32(minorValue) : 0;
                    }
                    else if (build >= 10240)
                    {
                        major = 10; minor = 0;
                    }
                    else
                    {
                        major = Environment.OSVersion.Version.Major;
                        minor = Environment.OSVersion.Version.Minor;
                    }

                    if (major >= 10 && build >= 22000) sys = "Windows 11 " + EditionCn(editionId);
                    else if (major == 10) sys = "Windows 10 " + EditionCn(editionId);
                    else if (major == 6 && minor == 3) sys = "Windows 8.1";
                    else if (major == 6 && minor == 2) sys = "Windows 8";
                    else if (major == 6 && minor == 1) sys = "Windows 7";
                    else sys = "Windows NT " + major + "." + minor;
                }
                bool compatible = (major > 10) || (major == 10 && build >= 17763);
                Emit(new TestResult("兼容性", "操作系统", compatible ? TStatus.Pass : TStatus.Fail,
                    compatible ? sys + "（内部版本 " + build + "），满足要求（Win10 1809+）。"
                               : sys + "（内部版本 " + build + "）不满足要求，TorraTo 需要 Win10 1809 及以上。"));
            }
            catch (Exception ex) { Emit(Fail("兼容性", "操作系统", ex)); }

            Step("检测系统架构…");
            try
            {
                bool x64 = Environment.Is64BitOperatingSystem;
                Emit(new TestResult("兼容性", "64位系统", x64 ? TStatus.Pass : TStatus.Fail,
                    x64 ? "64 位 Windows，与 TorraTo 匹配。" : "32 位系统，无法运行 TorraTo（仅 64 位）。"));
            }
            catch (Exception ex) { Emit(Fail("兼容性", "64位系统", ex)); }
        }

        void TestNetwork()
        {
            Step("检测网络连通性…");
            try
            {
                // 找本机局域网IP + 默认网关
                string localIp = null, gateway = null;
                // Picks the first adapter that is up, is not loopback, and whose description
                // contains none of the four virtual-adapter words, taking its first IPv4 address.
                // The loop stops at the first adapter that yields one.
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    string desc = ni.Description ?? "";
                    if (desc.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        desc.IndexOf("VMware", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        desc.IndexOf("Hyper-V", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        desc.IndexOf("VirtualBox", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork) { localIp = ua.Address.ToString(); break; }
                    foreach (GatewayIPAddressInformation ga in ni.GetIPProperties().GatewayAddresses)
                        if (ga.Address.AddressFamily == AddressFamily.InterNetwork && !ga.Address.ToString().StartsWith("0.")) { gateway = ga.Address.ToString(); break; }
                    if (localIp != null) break;
                }

                // Without a usable IPv4 address the check ends with a Fail row, and neither ping
                // below runs.
                if (string.IsNullOrEmpty(localIp))
                {
                    Emit(new TestResult("广播", "网络连接", TStatus.Fail, "未检测到可用的有线/无线网卡及局域网 IP，广播功能无法使用。请插上网线或连接机房 WiFi。"));
                    return;
                }

                // With no gateway there is nothing to ping, so lanOk stays true and lanMs stays 0.
                bool lanOk = true; long lanMs = 0;
                if (!string.IsNullOrEmpty(gateway))
                {
                    lanOk = false;
                    using (Ping p = new Ping())
                    {
                        // Up to three pings with a 2000 ms timeout each, so an unreachable gateway
                        // costs about 6 seconds. An exception thrown by Send counts as a failed
                        // try.
                        for (int i = 0; i < 3; i++)
                        {
                            try { PingReply r = p.Send(gateway, 2000); if (r != null && r.Status == IPStatus.Success) { lanOk = true; lanMs = r.RoundtripTime; break; } } catch { }
                        }
                    }
                }

                // A gateway that answers none of the tries gives a Warn row and skips the external
                // ping.
                if (!lanOk)
                {
                    Emit(new TestResult("广播", "网络连接", TStatus.Warn, string.IsNullOrEmpty(gateway)
                        ? "已获得局域网 IP（" + localIp + "）但未发现网关。若教师机与学生机直连同一交换机/热点仍可广播，否则请检查网络配置。"
                        : "已获得局域网 IP（" + localIp + "），但 ping 网关 " + gateway + " 失败。请检查本机与机房网络的连接。"));
                    return;
                }

                string extra = "";
                try
                {
                    using (Ping p = new Ping())
                    {
                        // The external ping only adds text, and its result never changes the LAN
                        // status. TORRATO_PING_HOST overrides the address.
                        string host = Environment.GetEnvironmentVariable("TORRATO_PING_HOST");
                        // The external ping has a 3000 ms timeout. An exception here goes to the
                        // catch below, which sets the "not checked" text.
                        PingReply r = p.Send(string.IsNullOrEmpty(host) ? "114.114.114.114" : host, 3000);
                        if (r != null && r.Status == IPStatus.Success) extra = "外网正常（延迟 " + r.RoundtripTime + "ms）。";
                        else extra = "外网不可达（不影响局域网广播）。";
                    }
                }
                catch { extra = "外网未检测（不影响局域网广播）。"; }

                // The Pass row quotes the round-trip time of the first successful gateway ping.
                Emit(new TestResult("广播", "网络连接", TStatus.Pass, "局域网正常（本机 IP " + localIp + "，网关 " + gateway + " 可达，延迟 " + lanMs + "ms）。" + extra));
            }
            catch (Exception ex) { Emit(new TestResult("广播", "网络连接", TStatus.Warn, "网络检测异常：" + ex.Message)); }
        }

        /// <summary>
        /// Checks only the education edition, using the Edu object that Run creates. It locates the
        /// install, checks the manifest and hashes through VerifyCritical, and calls TestLaunchEdu
        /// when DoLaunch is set. Its rows go to the 能否正常使用 group.
        /// </summary>
        void TestEduCore()
        {
            Step("检测 TorraTo 教育版安装…");
            Edu.InstallDir = LocateInstall(Edu.ExeName);
            if (Edu.InstallDir == null)
            {
                Emit(new TestResult("能否正常使用", "TorraTo 教育版", TStatus.Fail, "未检测到 TorraTo 教育版安装。请先运行安装包安装。"));
                return;
            }
            Emit(new TestResult("能否正常使用", "TorraTo 教育版", TStatus.Pass, "已安装：" + Edu.InstallDir));

            // 校验完整性清单（单独成表，避免与"主程序文件"混淆）
            Step("检测文件完整性…");
            try
            {
                string mf = Path.Combine(Edu.InstallDir, "_internal", "manifest_files.json");
                if (!File.Exists(mf))
                {
                    Emit(new TestResult("能否正常使用", "文件完整性", TStatus.Fail, "_internal 目录或 manifest_files.json 缺失，程序可能被安全软件破坏。请重新安装。"));
                }
                else
                {
                    VerifyCritical("能否正常使用", Edu.InstallDir, mf);
                }
            }
            catch (Exception ex) { Emit(Fail("能否正常使用", "文件完整性", ex)); }

            // DLL 缺失检测由 "运行库 DLL" 单独成表（机器级）。这里不再重复。

            if (DoLaunch)
            {
                Step("试运行 TorraTo 教育版…");
                TestLaunchEdu();
            }
            else
            {
                Emit(new TestResult("能否正常使用", "试运行", TStatus.Info, "未勾选试运行。可在向导首页勾选“包含试运行”以验证程序能正常启动。"));
            }
        }

        /// <summary>
        /// Reads only the StandardProfile firewall switch. A value of 1 or 0 gives enabled or
        /// disabled; a missing key, a missing value or any other number gives 未知. The row is always
        /// Info.
        /// </summary>
        void TestBroadcast()
        {
            Step("检测防火墙状态…");
            try
            {
                int fw = -1;
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile"))
                {
                    // The "-1" default keeps fw at -1 when the value is absent.
                    if (k != null) int.TryParse(string.Concat(k.GetValue("EnableFirewall", "-1")), out fw);
                }
                string fwDesc = fw == 1 ? "Windows 防火墙已启用" : fw == 0 ? "Windows 防火墙已关闭" : "未知";
                Emit(new TestResult("广播", "防火墙", TStatus.Info, fwDesc + "。广播使用局域网通信，若学生端无法接收画面，可在防火墙中放行 TorraTo 或临时关闭防火墙测试。"));
            }
            catch (Exception ex) { Emit(Fail("广播", "防火墙", ex)); }
        }

        /// <summary>
        /// Starts the education exe with the runas verb, so the shell requests elevation, and
        /// judges it by whether it is still running after 6 seconds. Exiting sooner is a Fail
        /// quoting its exit code; still running is a Pass, after which the process is killed. An
        /// instance already running gives a Warn, and the method returns without starting another.
        /// </summary>
        void TestLaunchEdu()
        {
            // The process name is the exe name without its extension; the Process objects from
            // this lookup are disposed before returning.
            Process[] running = Process.GetProcessesByName("WYapp教育版");
            if (running.Length > 0)
            {
                Emit(new TestResult("能否正常使用", "试运行", TStatus.Warn, "检测到已有 TorraTo 实例正在运行（PID " + running[0].Id + "）。TorraTo 采用单实例机制，请先关闭正在运行的 TorraTo 再重测。"));
                foreach (Process p in running)
                {
                    try { p.Dispose(); } catch { }
                }
                return;
            }

            string exePath = Path.Combine(Edu.InstallDir, Edu.ExeName);
            try
            {
                var psi = new ProcessStartInfo { FileName = exePath, WorkingDirectory = Edu.InstallDir, UseShellExecute = true, Verb = "runas" };
                Process proc = Process.Start(psi);
                // With shell execute, Process.Start can return null without throwing; that case
                // becomes a Fail row.
                if (proc == null)
                {
                    Emit(new TestResult("能否正常使用", "试运行", TStatus.Fail, "启动失败：无法创建进程。"));
                    return;
                }
                // WaitForExit(6000) returns true only if the process ended within 6 seconds.
                bool exited = proc.WaitForExit(6000);
                if (exited)
                {
                    int exitCode = proc.ExitCode;
                    Emit(new TestResult("能否正常使用", "试运行", TStatus.Fail, "程序启动后很快退出（退出码 " + exitCode + "）。\r\n常见原因：运行库缺失、被安全软件拦截、文件损坏。"));
                }
                else
                {
                    // Kill can throw if the process has just exited, so its errors are ignored,
                    // and the 2 s wait gives the process time to end.
                    try { proc.Kill(); } catch { }
                    try { proc.WaitForExit(2000); } catch { }
                    Emit(new TestResult("能否正常使用", "试运行", TStatus.Pass, "程序正常启动并持续运行（已自动关闭）。"));
                }
                try { proc.Dispose(); } catch { }
            }
            catch (Exception ex) { Emit(Fail("能否正常使用", "试运行", ex)); }
        }

        /// <summary>
        /// Checks the two Visual C++ runtime files in this process's System folder, then whether
        /// ucrtbase loads. All three rows go to the 兼容性 group.
        /// </summary>
        void TestDlls()
        {
            string sysDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            CheckRuntimeDll(sysDir, "vcruntime140.dll", "Visual C++ 2015-2022 运行库的核心文件。", "安装包已内置 vc_redist.x64.exe；也可到微软官网下载 https://aka.ms/vs/17/release/vc_redist.x64.exe");
            CheckRuntimeDll(sysDir, "msvcp140.dll", "Visual C++ 2015-2022 运行库的标准 C++ 库文件（PySide6/Qt6 依赖）。", "同上，安装最新的 Visual C++ 2015-2022 x64 运行库即可。");

            Step("检测通用 C 运行库（UCRT）…");
            try
            {
                // LoadLibrary appends .dll to a name with no extension, so this loads ucrtbase.dll
                // through the normal search order.
                IntPtr h = Native.LoadLibrary("ucrtbase");
                if (h != IntPtr.Zero)
                {
                    Emit(new TestResult("兼容性", "Windows 通用运行库 UCRT", TStatus.Pass, "ucrtbase.dll 可正常加载，Windows 10/11 自带，无需额外安装。"));
                }
                else
                {
                    // The error code is read right after the failed load, before another call can
                    // change it.
                    int err = Marshal.GetLastWin32Error();
                    Emit(new TestResult("兼容性", "Windows 通用运行库 UCRT", TStatus.Fail, "ucrtbase.dll 无法加载（错误码 " + err + "）。\r\n\r\n【原因】Windows 7 未安装 KB2999226（Universal C Runtime）更新，Python 3.12 与 Qt 6 均依赖它。\r\n\r\n【建议】先安装 Windows 7 SP1 与最新系统更新，再安装 KB2999226（或直接安装安装包内置的 vc_redist.x64.exe，新版运行库安装器会自动带入 UCRT）。\r\n另请注意：Windows 7 本身已不在 TorraTo 支持范围内（见系统版本项）。"));
                }
            }
            catch (Exception ex) { Emit(Fail("兼容性", "Windows 通用运行库 UCRT", ex)); }
        }

        /// <summary>
        /// Pass needs both a file in sysDir and a successful LoadLibrary of the bare name. The load
        /// follows the search path, so a copy found elsewhere can load while sysDir lacks the file;
        /// that still gives Fail. The detail reports both results separately, e.g.
        /// 物理文件：无，LoadLibrary：成功.
        /// </summary>
        void CheckRuntimeDll(string sysDir, string dll, string what, string advice)
        {
            Step("检测 " + dll + "…");
            string full = Path.Combine(sysDir, dll);
            try
            {
                bool exists = File.Exists(full);
                IntPtr h = Native.LoadLibrary(dll);
                if (exists && h != IntPtr.Zero)
                    Emit(new TestResult("兼容性", dll, TStatus.Pass, what + "\r\n位置：" + full + "\r\n文件存在且可正常加载。"));
                else
                    Emit(new TestResult("兼容性", dll, TStatus.Fail, "未找到或无法加载 " + dll + "（物理文件：" + (exists ? "有" : "无") + "，LoadLibrary：" + (h != IntPtr.Zero ? "成功" : "失败") + "）。\r\n\r\n【影响】Qt6/Python 运行时依赖该文件，缺失时启动 TorraTo 会弹出“由于找不到 xxx.dll，无法继续执行代码”。\r\n\r\n【建议】" + advice + "。"));
            }
            catch (Exception ex) { Emit(Fail("兼容性", dll, ex)); }
        }

        // ---------- 安装定位：注册表扫描（不依赖固定盘符/目录，适用于全盘符扫描） ----------
        internal static string LocateInstall(string exeName)
        {
            // Candidates are collected in priority order: uninstall entries from HKCU, then the
            // 64-bit and 32-bit HKLM views, then two folders under LocalApplicationData, then the
            // same two folder names at the root of every ready drive. The first candidate holding
            // exeName wins, and null means none did.
            var cand = new List<string>();
            string[] roots = new string[] {
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall"
            };
            foreach (string root in roots)
            {
                TryAddRegLocations(Registry.CurrentUser, root, exeName, cand);
                // Opening both registry views reads the 64-bit and 32-bit uninstall lists
                // separately, whatever the bitness of this process.
                TryAddRegLocations(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), root, exeName, cand);
                TryAddRegLocations(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), root, exeName, cand);
            }
            string loc = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            cand.Add(Path.Combine(loc, @"Programs\WYapp教育版"));
            cand.Add(Path.Combine(loc, @"Programs\TorraTo"));
            try
            {
                // GetDrives or a drive property can throw; the catch keeps the candidates gathered
                // so far.
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.IsReady == false) continue;
                    var root = d.RootDirectory.FullName;
                    cand.Add(Path.Combine(root, "WYapp教育版"));
                    cand.Add(Path.Combine(root, "TorraTo"));
                }
            }
            catch { }

            foreach (string c in cand)
            {
                if (string.IsNullOrEmpty(c)) continue;
                // Trimming spaces and one or more trailing backslashes normalises InstallLocation
                // values, so D:\App\ becomes D:\App before Path.Combine.
                string t = c.Trim().TrimEnd('\\');
                // When looking for TorraTo.exe, any path containing 教育版 is skipped, because the
                // education edition's folder can hold its own TorraTo.exe.
                if (exeName == "TorraTo.exe" && t.IndexOf("教育版", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                try
                {
                    // Path.Combine can throw on characters invalid in a path, such as a malformed
                    // InstallLocation; the catch then skips that candidate.
                    string full = Path.Combine(t, exeName);
                    if (File.Exists(full))
                    {
                        if (exeName == "TorraTo.exe")
                        {
                            long exeSize = new FileInfo(full).Length;
                            // A TorraTo.exe smaller than 500 * 1024 = 512,000 bytes is passed over,
                            // so a small file of the same name is not taken for the main program.
                            if (exeSize < 500 * 1024) continue;
                        }
                        // Returns the directory, not the exe path; callers combine it with the exe
                        // name again.
                        return t;
                    }
                }
                catch { }
            }
            return null;
        }

        // 从卸载注册表中提取安装目录（同时兼容 HKLM 32/64 与 HKCU）
        static void TryAddRegLocations(RegistryKey hive, string root, string exeName, List<string> candidates)
        {
            if (hive == null) return;
            try
            {
                // Scans every uninstall subkey. A subkey that cannot be opened or read is skipped
                // by its own catch, so one bad entry does not stop the scan.
                using (RegistryKey k = hive.OpenSubKey(root))
                {
                    if (k == null) return;
                    foreach (string name in k.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey s = k.OpenSubKey(name))
                            {
                                if (s == null) continue;
                                string dn = string.Concat(s.GetValue("DisplayName", ""));
                                // DisplayName must contain the exe name without .exe. For
                                // TorraTo.exe that is "TorraTo", which also matches the education
                                // edition, hence the filter on the next line.
                                if (dn.IndexOf(exeName.Replace(".exe", ""), StringComparison.OrdinalIgnoreCase) < 0) continue;
                                if (exeName == "TorraTo.exe" && dn.IndexOf("教育版", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                // Only entries with a non-empty InstallLocation add a candidate.
                                // Duplicate paths are kept and are simply checked again in
                                // LocateInstall.
                                string loc = string.Concat(s.GetValue("InstallLocation", "")).Trim();
                                if (!string.IsNullOrEmpty(loc)) candidates.Add(loc);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        void TestEdition(EditionInfo ed)
        {
            // The edition title is the group name for all of this edition's rows.
            string g = ed.Title;

            Step("定位 " + ed.Title + " 安装目录…");
            ed.InstallDir = LocateInstall(ed.ExeName);

            // Each early exit emits Info skip rows for the checks it bypasses, so the group lists
            // the same row names as a full run. The education edition also gets its launcher row.
            if (ed.InstallDir == null)
            {
                Emit(new TestResult(g, "安装状态", TStatus.Info,
                    "未在本机检测到 " + ed.Title + "（未安装，并非故障）。\r\n\r\n已查找：\r\n· 注册表“程序和功能”卸载信息（HKCU / HKLM）\r\n· %LOCALAPPDATA%\\Programs\\" + ed.ExeName.Replace(".exe", "") + "\r\n· 各盘符根目录（如 D:\\" + ed.ExeName.Replace(".exe", "") + "）\r\n\r\n【说明】只使用另一个版本时可忽略本条。若确认已安装在自定义目录而未被识别，可将安装路径补充进检测工具。"));
                foreach (string n in new[] { "主程序文件", "数字签名", "管理员清单", "运行目录与完整性清单", "关键文件完整性", "试运行" })
                    Emit(new TestResult(g, n, TStatus.Info, "已跳过：未定位到安装目录。"));
                if (ed.IsEdu) Emit(new TestResult(g, "免确认启动器与任务", TStatus.Info, "已跳过：未定位到安装目录。"));
                return;
            }

            Emit(new TestResult(g, "安装状态", TStatus.Pass, "已安装，目录：" + ed.InstallDir + "\r\n（通过注册表卸载信息/默认目录/盘符扫描定位）"));

            string exePath = Path.Combine(ed.InstallDir, ed.ExeName);

            // 主程序
            Step(g + "：检查主程序…");
            // LocateInstall found this file moments earlier, so this branch is reached only if the
            // file vanished in between. It still emits the full set of skip rows.
            if (!File.Exists(exePath))
            {
                Emit(new TestResult(g, "主程序文件", TStatus.Fail, "文件缺失：" + exePath + "\r\n目录存在但主程序 EXE 不在，可能被安全软件隔离。请检查 360/Defender 隔离区并恢复，或用安装包的“完整性检测”进行修复。"));
                foreach (string n in new[] { "数字签名", "管理员清单", "运行目录与完整性清单", "关键文件完整性", "试运行" })
                    Emit(new TestResult(g, n, TStatus.Info, "已跳过：主程序文件缺失。"));
                if (ed.IsEdu) Emit(new TestResult(g, "免确认启动器与任务", TStatus.Info, "已跳过：主程序文件缺失。"));
                return;
            }

            var fi = new FileInfo(exePath);
            Emit(new TestResult(g, "主程序文件", TStatus.Pass, ed.ExeName + " 存在。\r\n大小：" + fi.Length.ToString("N0") + " 字节\r\n修改时间：" + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm")));

            Step(g + "：验证数字签名…");
            string terr;
            // VerifySignature returns the raw WinVerifyTrust code, and EmitSignature maps it to
            // one of five outcomes.
            uint hr = VerifySignature(exePath, out terr);
            EmitSignature(g, ed.ExeName, hr, terr);

            Step(g + "：检查应用清单…");
            try
            {
                // ReadManifestLevel reads the whole exe into memory. Any exception lands in the
                // catch as a Fail row, and a null level is shown as 未识别 in the Warn row.
                string level = ReadManifestLevel(exePath);
                if (level == "requireAdministrator")
                    Emit(new TestResult(g, "管理员清单", TStatus.Pass, "应用清单要求 requireAdministrator：每次启动都会获得管理员令牌，保证屏幕广播 BlockInput、任务计划注册等需要管理员的功能可用（双击图标时在 UAC 弹窗点“是”即可，属正常设计）。"));
                else
                    Emit(new TestResult(g, "管理员清单", TStatus.Warn, "清单级别为 " + (level ?? "未识别") + "，与预期 requireAdministrator 不符，可能是旧版本。建议更新到最新安装包。"));
            }
            catch (Exception ex) { Emit(Fail(g, "管理员清单", ex)); }

            Step(g + "：检查运行目录…");
            string internalDir = Path.Combine(ed.InstallDir, "_internal");
            string manifest = Path.Combine(internalDir, "manifest_files.json");
            // The hash check needs the manifest, so a missing _internal folder or manifest emits
            // an Info skip row for 关键文件完整性 in its place.
            if (!Directory.Exists(internalDir) || !File.Exists(manifest))
            {
                Emit(new TestResult(g, "运行目录与完整性清单", TStatus.Fail, "_internal 目录或 manifest_files.json 缺失。\r\n程序无法运行，已安装环境下请重新安装 TorraTo；若恢复包也丢失，请用安装包覆盖安装。"));
                Emit(new TestResult(g, "关键文件完整性", TStatus.Info, "已跳过：清单缺失。"));
            }
            else
            {
                Emit(new TestResult(g, "运行目录与完整性清单", TStatus.Pass, "_internal 目录与 manifest_files.json 均存在。"));
                // This Step runs only when the manifest exists, which is why Run's planned total
                // counts it as part of a full pass.
                Step(g + "：核对关键文件哈希（SHA256）…");
                VerifyCritical(g, ed.InstallDir, manifest);
            }

            // Launcher checks run for the education edition only, before the trial launch.
            if (ed.IsEdu) TestEduExtras(g, ed);

            Step(g + "：准备试运行…");
            if (DoLaunch)
            {
                LaunchTest(g, exePath);
            }
            else
            {
                Emit(new TestResult(g, "试运行", TStatus.Info, "本次未勾选“包含试运行”。勾选后向导会启动一次程序（需在 UAC 弹窗点“是”），验证其能正常驻留 6 秒而不崩溃，测完自动关闭。"));
            }
        }

        // 关键文件 SHA256 完整性校验：读清单中 critical=1 的文件，算哈希并与记录比对。
        void VerifyCritical(string g, string installDir, string manifestPath)
        {
            try
            {
                var ser = new JavaScriptSerializer();
                // The manifest is UTF-8 JSON whose root has a files array. In each entry, c marks
                // a critical file with 1, p is a path relative to the install folder with forward
                // slashes, and h is the expected SHA-256 in hex. A missing key or a wrong shape
                // throws and becomes one Fail row for the whole check.
                var root = (Dictionary<string, object>)ser.DeserializeObject(File.ReadAllText(manifestPath, Encoding.UTF8));
                var files = (object[])root["files"];
                var bad = new List<string>();
                int total = 0, pass = 0;
                foreach (var f in files)
                {
                    var e = (Dictionary<string, object>)f;
                    // Entries whose c is not 1 are ignored and do not count toward total.
                    if (Convert.ToInt32(e["c"]) != 1) continue;
                    total++;
                    // For example, p "_internal/a.dll" becomes _internal\a.dll, combined under
                    // installDir.
                    string rel = string.Concat(e["p"]).Replace('/', '\\');
                    // Both hashes are lowercased, so the manifest may store hex digits in either
                    // case.
                    string expect = string.Concat(e["h"]).ToLowerInvariant();
                    string full = Path.Combine(installDir, rel);
                    try
                    {
                        // Missing, mismatched and unreadable files are all counted in total but
                        // not in pass. For example, 10 critical entries with one missing and one
                        // altered report 8/10.
                        if (!File.Exists(full)) { bad.Add(rel + "（文件丢失）"); continue; }
                        using (var s = File.OpenRead(full))
                        using (var sha = SHA256.Create())
                        {
                            var hash = sha.ComputeHash(s);
                            // BitConverter gives text such as "AB-CD-…"; removing the dashes and
                            // lowercasing yields the 64-character form stored in expect.
                            string actual = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                            if (actual == expect) pass++; else bad.Add(rel + "（哈希不一致，可能被篡改/损坏）");
                        }
                    }
                    catch (Exception ex) { bad.Add(rel + "（读取失败：" + ex.Message + "）"); }
                }
                if (bad.Count == 0)
                    Emit(new TestResult(g, "关键文件完整性", TStatus.Pass, "清单中 " + total + " 个关键文件全部通过 SHA256 校验。"));
                else
                    Emit(new TestResult(g, "关键文件完整性", TStatus.Fail, pass + "/" + total + " 个关键文件校验通过，异常项：\r\n  · " + string.Join("\r\n  · ", bad.ToArray()) +
                                          "\r\n\r\n【建议】运行程序内“完整性检测”进行自动修复；若恢复包也已丢失，用安装包覆盖安装。"));
            }
            catch (Exception ex) { Emit(Fail(g, "关键文件完整性", ex)); }
        }

        // ---------- 教育版附加项：免确认启动器 ----------
        void TestEduExtras(string g, EditionInfo ed)
        {
            string installDir = ed.InstallDir;
            Step(g + "：检查免确认启动器…");
            // A null from PickLauncher means neither launcher file exists. The main exe's manifest
            // level then decides between an Info row for installs whose shortcuts point at the
            // main exe and a Fail row for any other level.
            string useExe = PickLauncher(installDir);

            string mainBin = Path.Combine(installDir, ed.ExeName);
            string level = null;
            // A failed manifest read leaves level null, which counts as not requireAdministrator.
            try { level = ReadManifestLevel(mainBin); } catch { }

            if (useExe == null)
            {
                if (level == "requireAdministrator")
                {
                    // 这是"直连主程序"的正常设计，快捷方式直接指向主程序。
                    // 双击时 UAC 弹窗点"是"即可，属正常行为，不是故障。
                    bool t = QueryTask("TorraToEdu_Launch");
                    Emit(new TestResult(g, "免确认启动器与任务", TStatus.Info,
                        "本版本为“直连主程序”方案：安装包未附带启动器，桌面/开始菜单快捷方式直接指向主程序（清单 requireAdministrator）。\r\n" +
                        "双击图标时在 UAC 弹窗点“是”即可启动——这是该版本的设计行为，不是故障，无需修复。\r\n" +
                        (t ? "免确认启动任务 TorraToEdu_Launch 已注册（备用，不影响使用）。" : "免确认启动任务未注册——该方案不依赖任务，属正常现象。") +
                        "\r\n如需“双击图标不弹 UAC”，请更新到最新版安装包（带免确认启动器）。"));
                }
                else
                {
                    Emit(new TestResult(g, "免确认启动器与任务", TStatus.Fail, "免确认启动器缺失，且主程序清单为 " + (level ?? "未识别") + "，属于异常旧版安装。请用最新安装包重新安装。"));
                }
                return;
            }

            // 带启动器的新版：校验启动器签名、快捷方式目标、任务
            string lerr; uint lhr = VerifySignature(useExe, out lerr);
            // A valid signature is accepted, and so is one whose only problem is certificate trust
            // or expiry as listed in IsChainTrustIssue. A missing signature, a bad digest or any
            // other code ends the check with a Fail row.
            bool lChainOk = (lhr == 0u || IsChainTrustIssue(lhr));
            string lDesc = (lhr == 0u) ? "签名有效" : "带有签名（自签名证书本机未信任，文件未被篡改）";
            if (!lChainOk)
            {
                Emit(new TestResult(g, "免确认启动器与任务", TStatus.Fail, "免确认启动器 " + Path.GetFileName(useExe) + " " +
                    (lhr == HR_TRUST_E_NOSIGNATURE ? "没有数字签名" : (lhr == HR_TRUST_E_BAD_DIGEST ? "签名哈希损坏（疑似被篡改/安全软件破坏）" : "签名校验失败")) +
                    "（" + lerr + "）。建议重新安装。"));
                return;
            }

            bool hasTask = QueryTask("TorraToEdu_Launch");
            var shortcuts = GetEduShortcutPaths();
            var badTarget = new List<string>();
            foreach (string s in shortcuts)
            {
                string target = ResolveShortcutTarget(s);
                // A shortcut whose target cannot be read counts as pointing elsewhere.
                if (string.IsNullOrEmpty(target))
                {
                    badTarget.Add(s + "（无法读取目标，可能已损坏）");
                    continue;
                }
                // Full paths are compared case-insensitively, so C:\A\b.exe and c:\a\B.exe are
                // treated as the same file.
                if (!string.Equals(Path.GetFullPath(target), Path.GetFullPath(useExe), StringComparison.OrdinalIgnoreCase))
                    badTarget.Add(s + "  →  " + Path.GetFileName(target));
            }
            // With no shortcut files found, badTarget stays empty and shortcutOk is true.
            bool shortcutOk = badTarget.Count == 0;
            string launcherName = Path.GetFileName(useExe);

            // There are three outcomes. Task present and shortcuts correct gives Pass; a missing
            // task gives Warn whatever the shortcuts; a registered task with wrong shortcuts gives
            // Warn listing each bad one.
            if (hasTask && shortcutOk)
            {
                Emit(new TestResult(g, "免确认启动器与任务", TStatus.Pass, "免确认启动器 " + launcherName + " 存在且" + lDesc + "；免确认启动任务 TorraToEdu_Launch 已注册；" +
                    (shortcuts.Count > 0 ? "桌面/开始菜单快捷方式均指向启动器。\r\n" : "") + "双击桌面/开始菜单图标可静默启动、不弹 UAC。"));
            }
            else if (!hasTask)
            {
                Emit(new TestResult(g, "免确认启动器与任务", TStatus.Warn, "免确认启动器 " + launcherName + " 存在且" + lDesc + "，但免确认启动任务 TorraToEdu_Launch 尚未注册。\r\n\r\n【影响】双击图标无法静默提权，会弹 UAC 或启动失败。\r\n【建议】点击本向导结果页的“修复已知问题”一键注册任务" + (shortcutOk ? "" : "（修复同时会把快捷方式重新指向启动器）") + "；也可右键主程序以管理员身份运行一次（启动时会自动注册任务）。"));
            }
            else
            {
                Emit(new TestResult(g, "免确认启动器与任务", TStatus.Warn, "免确认启动任务 TorraToEdu_Launch 已注册，但以下快捷方式没有指向免确认启动器 " + launcherName + "：\r\n  · " + string.Join("\r\n  · ", badTarget.ToArray()) +
                    "\r\n\r\n【影响】从这些快捷方式启动仍会弹 UAC，免确认任务未被利用。\r\n【建议】点击本向导结果页的“修复已知问题”，自动把快捷方式重新指向启动器。"));
            }
        }

        // 教育版的免确认启动器（检测与修复共用）
        internal static string PickLauncher(string installDir)
        {
            string mainExe = Path.Combine(installDir, "TorraTo.exe");
            string launcher = Path.Combine(installDir, "TorraToLauncher.exe");
            // TorraTo.exe in the education folder is preferred as the launcher and TorraToLauncher.exe
            // is the fallback. null means the install has no launcher.
            if (File.Exists(mainExe)) return mainExe;
            if (File.Exists(launcher)) return launcher;
            return null;
        }

        // 检测教育版快捷方式是否存在（Desktop/StartMenu/公用/个人）
        internal static List<string> GetEduShortcutPaths()
        {
            // Looks for one fixed .lnk name on the all-users and current-user desktops, and in the
            // program-menu folder of that name for both. Only files that exist are returned, so
            // the list may be empty.
            var list = new List<string>();
            string n = "WYapp教育版.lnk";
            string pub = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            string pers = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string pubSM = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            string persSM = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string[] dirs = new string[] { pub, pers, Path.Combine(pubSM, "WYapp教育版"), Path.Combine(persSM, "WYapp教育版") };
            foreach (string d in dirs)
            {
                // GetFolderPath returns an empty string for a special folder that does not exist
                // on this system; such entries are skipped.
                if (string.IsNullOrEmpty(d)) continue;
                try
                {
                    string f = Path.Combine(d, n);
                    if (File.Exists(f)) list.Add(f);
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Reads a shortcut's target through the late-bound WScript.Shell COM object:
        /// CreateShortcut on an existing .lnk loads it, and TargetPath returns the stored target.
        /// Both COM objects are released in finally blocks even when a call throws. Any failure,
        /// including a missing ProgID, returns null.
        /// </summary>
        internal static string ResolveShortcutTarget(string lnkPath)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return null;
                object sh = Activator.CreateInstance(t);
                try
                {
                    object s = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnkPath });
                    if (s == null) return null;
                    try
                    {
                        object v = s.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, s, null);
                        return v == null ? null : v.ToString();
                    }
                    finally { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(s); } catch { } }
                }
                finally { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(sh); } catch { } }
            }
            catch { return null; }
        }

        /// <summary>
        /// Asks schtasks whether a task with this name exists. The result is true only if schtasks
        /// ends within 4 seconds with exit code 0, so a timeout, a failed start or a non-zero code
        /// all read as not registered.
        /// </summary>
        static bool QueryTask(string name)
        {
            try
            {
                var psi = new ProcessStartInfo("schtasks.exe", "/query /tn \"" + name + "\"") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit(4000);
                    return p.HasExited && p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Trial-starts the exe through the shell and finds the new process by name. It passes the
        /// process only if it is still alive after twelve 500 ms checks, about 6 seconds, and then
        /// tries to end it. Any instance of the same name already running makes it skip with a Warn
        /// row.
        /// </summary>
        void LaunchTest(string g, string exePath)
        {
            Step(g + "：试运行（请在 UAC 弹窗点“是”）…");
            Process proc = null, found = null;
            try
            {
                // 记录启动前已有的同名进程，区分"残留旧实例"与"本次新启动"。
                string procName = Path.GetFileNameWithoutExtension(exePath);
                var before = new HashSet<int>();
                // PIDs recorded before the start let the poll below tell a new process from an old
                // one. Each Process from this lookup is disposed once its Id is stored.
                try { foreach (var prev in Process.GetProcessesByName(procName)) { before.Add(prev.Id); prev.Dispose(); } } catch { }
                if (before.Count > 0)
                {
                    Emit(new TestResult(g, "试运行", TStatus.Warn, "检测到已有 TorraTo 实例正在运行（PID " + string.Join(", ", before) + "）。\r\nTorraTo 采用单实例机制，重复启动会被拒绝，故本次试运行跳过。\r\n请先关闭正在运行的 TorraTo，再重新检测并勾选试运行。"));
                    return;
                }

                // Shell execute lets the exe's own manifest trigger the elevation prompt.
                var psi = new ProcessStartInfo(exePath) { UseShellExecute = true };
                try
                {
                    proc = Process.Start(psi);
                }
                catch (System.ComponentModel.Win32Exception wex)
                {
                    // Native error 1223 is treated as the user cancelling the elevation prompt and
                    // gives a Warn row; any other start error gives a Fail row.
                    if (wex.NativeErrorCode == 1223) Emit(new TestResult(g, "试运行", TStatus.Warn, "启动时你取消了 UAC 授权，试运行未进行。重新检测并在弹窗点“是”即可。"));
                    else Emit(Fail(g, "试运行", wex));
                    return;
                }

                // 等一下，寻找"本次新启动"的进程（按 进程名 + 启动前 PID 集合 匹配）
                // The new process is found by polling its name every 300 ms for up to 10 s. The
                // object Process.Start returns with UseShellExecute may be null, so it is not
                // relied on. Every Process object of a lookup except the one kept is disposed.
                DateTime end = DateTime.Now.AddSeconds(10);
                while (DateTime.Now < end && found == null)
                {
                    Thread.Sleep(300);
                    try
                    {
                        foreach (var cand in Process.GetProcessesByName(procName))
                        {
                            if (found == null && !before.Contains(cand.Id)) found = cand; else cand.Dispose();
                        }
                    }
                    catch { }
                }

                if (found == null)
                {
                    Emit(new TestResult(g, "试运行", TStatus.Fail, "程序未能成功启动（未检测到新进程）。\r\n\r\n可能原因：\r\n· UAC 弹窗未点“是”\r\n· 被 360/Defender 等安全软件拦截（检查隔离区与提示）\r\n· 已有实例在运行（TorraTo 单实例检测会拒绝重复启动，请先关闭正在运行的 TorraTo）"));
                    return;
                }

                // ok starts true and turns false as soon as a refresh shows that the process has
                // exited. A refresh that throws is ignored and the loop goes on.
                bool ok = true;
                for (int i = 0; i < 12; i++)
                {
                    Thread.Sleep(500);
                    try
                    {
                        found.Refresh();
                        if (found.HasExited) { ok = false; break; }
                    }
                    catch { }
                }

                if (ok)
                {
                    // 主动结束测试进程，避免长期占用
                    bool killed = false;
                    // Kill comes first, with a wait of up to 3 s. If the process still runs,
                    // taskkill /F /T is tried, which also ends its child processes, and the code
                    // waits up to 5 s for taskkill.
                    try { found.Kill(); found.WaitForExit(3000); killed = found.HasExited; } catch { }
                    if (!killed)
                    {
                        try { using (Process tk = Process.Start(new ProcessStartInfo { FileName = "taskkill.exe", Arguments = "/PID " + found.Id + " /F /T", CreateNoWindow = true, UseShellExecute = false })) tk.WaitForExit(5000); } catch { }
                    }
                    // If the final refresh throws, the process is taken as gone.
                    try { found.Refresh(); killed = found.HasExited; } catch { killed = true; }
                    Emit(new TestResult(g, "试运行", TStatus.Pass, "程序成功启动并稳定驻留 6 秒，未出现 DLL 加载失败或崩溃。" + (killed ? "测试进程已自动关闭。" : "测试进程未能自动关闭，请手动退出正在运行的 TorraTo。")));
                }
                else
                {
                    int exitCode = -1;
                    // ExitCode can throw when it cannot be read; the row then shows -1.
                    try { exitCode = found.ExitCode; } catch { }
                    Emit(new TestResult(g, "试运行", TStatus.Fail, "程序启动后很快退出（退出码 " + exitCode + "）。\r\n\r\n常见原因：\r\n· 系统版本过低（Win7/8，见系统版本项）\r\n· 运行库 DLL 缺失（见运行库各项）\r\n· 被安全软件拦截（检查 360/Defender 隔离与提示）\r\n· _internal 文件损坏（见完整性项，用程序内“完整性检测”修复）"));
                }
            }
            catch (Exception ex) { Emit(Fail(g, "试运行", ex)); }
            finally
            {
                // Process.Start can return null with shell execute, so proc is checked. found is
                // disposed here on every path.
                if (proc != null) { try { proc.Dispose(); } catch { } }
                if (found != null) { try { found.Dispose(); } catch { } }
            }
        }

        // ============================================================
        // 广播专项：低级键盘钩子实测 + 注册表策略可写性 + BlockInput 实测
        // ============================================================
        void TestHotkeys()
        {
            // Groups the four input-control rows.
            string g = "屏幕广播";

            // 1) 低级键盘钩子实测：安装 → 注入一次按键确认回调真的进到本线程 → 卸载。
            //    安全软件可能吞掉 WH_KEYBOARD_LL 钩子的回调事件而仍返回安装句柄，
            //    这里区分"安装失败"与"装上了但收不到回调"。
            Step("检测低级键盘钩子…");
            // HookProbe blocks this thread for at most about 3 seconds.
            HookProbeResult hp = HookProbe();
            // Installed with a callback is Pass. Installed without any callback and not installed
            // at all are separate Fail rows, and both quote hp.ErrCode.
            if (hp.Installed && hp.Callback)
                Emit(new TestResult(g, "低级键盘钩子", TStatus.Pass, "WH_KEYBOARD_LL 全局键盘钩子安装、回调接收、卸载均成功。\r\n广播期间学生普通按键、Alt+Tab、Alt+F4、Win 键等可在此层拦截（程序中由专用线程承载，不会被画面渲染拖垮）。"));
            else if (hp.Installed)
                Emit(new TestResult(g, "低级键盘钩子", TStatus.Fail,
                    "钩子句柄安装成功，但收不到任何按键回调事件。\r\n这通常是安全软件的“键盘记录防护/输入保护”在吞掉钩子通知（360 安全卫士、电脑管家等），广播时快捷键拦截会失效。\r\n\r\n【处理】在安全软件中将 TorraTo（及本检测工具）加入信任列表/允许键盘记录后重测。Win32 错误码：" + hp.ErrCode + "。"));
            else
                Emit(new TestResult(g, "低级键盘钩子", TStatus.Fail, "SetWindowsHookEx(WH_KEYBOARD_LL) 安装失败，Win32 错误码：" + hp.ErrCode + "。\r\n常见原因：\r\n· 5 = 访问被拒绝：安全软件主动防御拦截（在 360/电脑管家中将 TorraTo 加入信任）\r\n· 1428 = 模块句柄无效或安装线程没有消息循环\r\n处理后点击“重新检测”。"));

            Step("检测 BlockInput 桌面冻结…");
            // Without DoBlock nothing is frozen; the Info row only states whether the current
            // token is admin.
            if (!DoBlock)
            {
                bool admin = IsAdmin();
                Emit(new TestResult(g, "BlockInput 桌面冻结", TStatus.Info,
                    "本次未勾选“实测锁定键鼠”。\r\n" + (admin
                        ? "当前为管理员令牌，正式广播时 BlockInput 可冻结整个桌面。"
                        : "当前为标准权限，BlockInput 不可用——正式广播只能依赖低级钩子（系统级快捷键无法完全屏蔽），请将学生机账户加入管理员组。")));
            }
            else
            {
                // Without admin rights the call is skipped entirely and a Warn row is written.
                if (!IsAdmin())
                {
                    Emit(new TestResult(g, "BlockInput 桌面冻结", TStatus.Warn, "当前为标准权限，BlockInput 被系统拒绝（仅管理员可冻结桌面）。\r\n点击结果页“以管理员身份重测”可验证提权后的表现。"));
                }
                else
                {
                    try
                    {
                        Step("BlockInput 实测中：键鼠将锁定 1.5 秒…");
                        bool ok = Native.BlockInput(true);
                        // The error is read straight after BlockInput(true), before the sleep and
                        // the unblock call; it is quoted only when ok is false.
                        int err = Marshal.GetLastWin32Error();
                        Thread.Sleep(1500);
                        // Input is unblocked after 1.5 s whatever the result; the return value of
                        // this call is not checked.
                        Native.BlockInput(false);
                        Emit(new TestResult(g, "BlockInput 桌面冻结", ok ? TStatus.Pass : TStatus.Fail,
                            ok ? "BlockInput(TRUE) 调用成功，刚刚的 1.5 秒内整个桌面的鼠标与键盘被冻结，随后自动恢复。\r\n正式广播中学生无法进行任何键鼠操作；如遇意外，按一次 Ctrl+Alt+Del 即可由系统强制解除冻结。"
                               : "BlockInput(TRUE) 失败，Win32 错误码 " + err + "。即使进程是管理员也可能被安全软件拦截，请检查360 等安全软件的主动防御设置。"));
                    }
                    catch (Exception ex)
                    {
                        // If anything threw after the block, input is released again before the
                        // Fail row is written.
                        try { Native.BlockInput(false); } catch { }
                        Emit(Fail(g, "BlockInput 桌面冻结", ex));
                    }
                }
            }

            // 注册表策略可写性（锁任务管理器/锁工作站/清空安全桌面菜单）
            Step("检测注册表策略可写性…");
            ProbeRegistryPolicy(g);

            // 安全序列（Ctrl+Alt+Del）：用户态不可拦截，最佳方案是清空安全桌面菜单中的选项
            {
                // Always Info: a fixed explanatory row with no check behind it.
                Emit(new TestResult(g, "Ctrl+Alt+Del 安全序列", TStatus.Info,
                    "Ctrl+Alt+Del 是 Windows 内核保留的安全注意序列（SAS），任何用户态程序都无法拦截其触发（自研键盘过滤驱动可拦截，但需要微软 WHQL 签名/EV 证书，且每次系统大版本更新都要重新认证）。\r\n\r\nTorraTo 的实际策略是：不拦触发，而是用注册表策略把安全桌面菜单中的任务管理器、锁定、注销、切换用户、更改密码、关机/重启全部隐藏——学生按出安全桌面后没有任何可用选项，只能返回广播画面，效果等同拦截。"));
            }
        }

        /// <summary>
        /// Tests whether the current user's Policies\System key can be written by setting and
        /// deleting a throwaway DWORD value. If the key had to be created for the probe, each path
        /// tries to delete it again. Access denied gives a Warn row naming the current privilege
        /// level; any other exception gives a generic Warn row.
        /// </summary>
        private void ProbeRegistryPolicy(string g)
        {
            bool created = false;
            try
            {
                // Opening for write may itself throw UnauthorizedAccessException or
                // SecurityException, which go to the matching catch below.
                RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", true);
                if (k == null)
                {
                    k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System");
                    created = true;
                }
                using (k)
                {
                    // The probe value is removed at once; passing false means no exception if it
                    // is already gone.
                    k.SetValue("__torrato_probe__", 1, RegistryValueKind.DWord);
                    k.DeleteValue("__torrato_probe__", false);
                }
                if (created)
                {
                    // DeleteSubKey with false does not throw when the key is missing; any other
                    // error is swallowed.
                    try { Registry.CurrentUser.DeleteSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", false); } catch { }
                }
                bool admin = IsAdmin();
                Emit(new TestResult(g, "注册表锁定策略", TStatus.Pass,
                    "HKCU 策略键可写。\r\n广播期间以下策略可正常生效：\r\n· DisableTaskMgr（隐藏任务管理器）\r\n· DisableLockWorkstation（屏蔽 Win+L）\r\n· NoLogoff / NoClose / HideFastUserSwitching / DisableChangePassword（清空 Ctrl+Alt+Del 安全桌面菜单）\r\n当前检测权限：" +
                    (admin ? "管理员（与正式广播一致）。" : "标准权限；正式广播时主程序以管理员身份写入，能力以管理员重测结果为准。")));
            }
            catch (UnauthorizedAccessException)
            {
                if (created) { try { Registry.CurrentUser.DeleteSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", false); } catch { } }
                bool admin = IsAdmin();
                Emit(new TestResult(g, "注册表锁定策略", TStatus.Warn,
                    "写入 HKCU 策略键被系统拒绝（访问被拒绝）。\r\n\r\n【含义】这不是程序故障，通常由以下原因造成：\r\n· 当前以" + (admin ? "管理员" : "标准") + "权限运行，但该策略键被组策略或安全软件锁定；\r\n· 360 等安全软件的“注册表防护/系统关键位置防护”拦截了写入。\r\n\r\n【建议】若当前是标准权限，请点结果页“以管理员身份重测”；若管理员身份下仍被拒，请在 360 等安全软件中将 TorraTo 加入信任后重测。\r\n说明：正式广播由以管理员身份运行的主程序写这些策略，结果以管理员重测为准。"));
            }
            catch (Exception ex)
            {
                if (created) { try { Registry.CurrentUser.DeleteSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", false); } catch { } }
                Emit(new TestResult(g, "注册表锁定策略", TStatus.Warn, "策略键探测未能完成：" + ex.GetType().Name + " " + ex.Message + "\r\n建议以管理员身份重测；若仍失败，检查安全软件的注册表防护。"));
            }
        }

        /// <summary>
        /// Filled by the probe thread and read after Join. Installed means a non-zero hook handle,
        /// Callback means Hits was above zero, and ErrCode holds the last Win32 error after
        /// SetWindowsHookEx or the low bits of an exception's HRESULT. Hits counts HC_ACTION
        /// callbacks.
        /// </summary>
        private class HookProbeResult { public bool Installed; public bool Callback; public int ErrCode; public int Hits; }

        // 在独立线程安装 WH_KEYBOARD_LL，短消息泵内注入一次按键，
        // 确认回调真实收到事件（"装上了但收不到"是个假成功）。
        private static HookProbeResult HookProbe()
        {
            var res = new HookProbeResult();
            // One dedicated thread both installs the hook and pumps messages, because a low-level
            // hook's callbacks are delivered through the installing thread's message loop.
            // Join(3000) bounds the wait, after which res is returned as it stands.
            Thread th = new Thread(delegate()
            {
                // An exception keeps only the low 16 bits of its HRESULT as ErrCode; for example,
                // 0x80070005 & 0xFFFF = 5.
                try
                {
                    // GetModuleHandle(null) returns this exe's module handle, which is passed as
                    // the hook module.
                    IntPtr hMod = Native.GetModuleHandle(null);
                    Native.KbProc proc = delegate(int nCode, IntPtr w, IntPtr l)
                    {
                        // Only nCode 0 (HC_ACTION) counts. Every event is passed on, so real key
                        // presses keep working during the probe.
                        if (nCode == 0) res.Hits++;
                        return Native.CallNextHookEx(IntPtr.Zero, nCode, w, l);
                    };
                    IntPtr h = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, proc, hMod, 0);
                    // The error is read right after the install call so that later calls cannot
                    // overwrite it; it matters only when h is zero.
                    res.ErrCode = Marshal.GetLastWin32Error();
                    if (h != IntPtr.Zero)
                    {
                        res.Installed = true;
                        // 注入一次 VK_PACKET（0xE7）按下/抬起
                        Native.keybd_event(0xE7, 0x01, 0x0000, IntPtr.Zero);
                        Native.keybd_event(0xE7, 0x01, 0x0002, IntPtr.Zero);
                        // 短消息泵：等异步 LL 钩子回调真正到达本线程（最多 0.8s）
                        DateTime until = DateTime.Now.AddMilliseconds(800);
                        while (DateTime.Now < until)
                        {
                            WinMsg m;
                            // PeekMessage with PM_REMOVE drains all waiting messages without
                            // blocking. The outer loop stops at the first hit, or otherwise after
                            // 800 ms, checking every 20 ms.
                            while (Native.PeekMessage(out m, IntPtr.Zero, 0, 0, Native.PM_REMOVE) != 0)
                            {
                                Native.TranslateMessage(ref m);
                                Native.DispatchMessage(ref m);
                            }
                            if (res.Hits > 0) break;
                            Thread.Sleep(20);
                        }
                        // Unhooked before Callback is set, on the only path where the hook was
                        // installed.
                        Native.UnhookWindowsHookEx(h);
                        // The delegate must outlive the hook, or the GC may collect it while
                        // callbacks can still arrive.
                        GC.KeepAlive(proc);
                        res.Callback = res.Hits > 0;
                    }
                }
                catch (Exception ex) { res.ErrCode = Marshal.GetHRForException(ex) & 0xFFFF; }
            });
            th.Start();
            th.Join(3000);
            return res;
        }

        // ============================================================
        // 通用工具
        // ============================================================
        static TestResult Fail(string g, string n, Exception ex)
        {
            // The detail carries the exception type, message and stack trace, so a report shows
            // where the check threw.
            return new TestResult(g, n, TStatus.Fail, "检测发生异常：" + ex.GetType().Name + "\r\n" + ex.Message + "\r\n" + ex.StackTrace);
        }

        // 读取 exe 内嵌的应用清单级别：requestedExecutionLevel 的 level 值
        static string ReadManifestLevel(string exePath)
        {
            // Reads the whole exe and searches it decoded both as UTF-16 and as UTF-8, so the
            // manifest text is found whichever of the two encodings it uses. The UTF-16 view is
            // tried first.
            byte[] data = File.ReadAllBytes(exePath);
            string[] hay = new string[] { Encoding.Unicode.GetString(data), Encoding.UTF8.GetString(data) };
            foreach (string s in hay)
            {
                int idx = s.IndexOf("requestedExecutionLevel", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) continue;
                // Takes the first level= after the first requestedExecutionLevel and returns the
                // text between the next two double quotes. For example,
                // level="requireAdministrator" uiAccess="false" yields requireAdministrator. null
                // means neither view had a match.
                int i2 = s.IndexOf("level=", idx, StringComparison.OrdinalIgnoreCase);
                if (i2 < 0) continue;
                int q1 = s.IndexOf('"', i2);
                int q2 = s.IndexOf('"', q1 + 1);
                if (q1 >= 0 && q2 > q1) return s.Substring(q1 + 1, q2 - q1 - 1);
            }
            return null;
        }
        /// <summary>
        /// WinVerifyTrust results that EmitSignature and TestEduExtras compare against.
        /// HR_VERIFY_ERROR does not come from WinVerifyTrust: VerifySignature returns it when it
        /// throws, and it matches none of the named cases.
        /// </summary>
        public const uint HR_TRUST_E_NOSIGNATURE      = 0x800B0100u;
        public const uint HR_CERT_E_UNTRUSTEDROOT     = 0x800B0109u;
        public const uint HR_CERT_E_CHAINING          = 0x800B010Au;
        public const uint HR_TRUST_E_EXPLICIT_DISTRUST= 0x800B010Bu;
        public const uint HR_CERT_E_UNTRUSTEDTESTROOT = 0x800B010Cu;
        public const uint HR_CERT_E_EXPIRED           = 0x800B0101u;
        public const uint HR_TRUST_E_BAD_DIGEST       = 0x80096010u;
        public const uint HR_VERIFY_ERROR             = 0xFFFFFFFFu;

        /// <summary>
        /// Groups the five codes where the certificate is untrusted, explicitly distrusted, rooted
        /// in a test root, broken in its chain, or expired. Callers treat these as less severe than
        /// a missing signature or a bad digest.
        /// </summary>
        static bool IsChainTrustIssue(uint hr)
        {
            return hr == HR_CERT_E_UNTRUSTEDROOT || hr == HR_CERT_E_CHAINING ||
                   hr == HR_TRUST_E_EXPLICIT_DISTRUST || hr == HR_CERT_E_UNTRUSTEDTESTROOT ||
                   hr == HR_CERT_E_EXPIRED;
        }

        /// <summary>
        /// Verifies a file's Authenticode signature with no UI and no revocation check. It marshals
        /// the path and the file-info struct to unmanaged memory, calls WinVerifyTrust to verify,
        /// then calls it again with the close action to release the state kept between the two
        /// calls. It returns 0 on success or the raw code, with err holding the code as eight hex
        /// digits.
        /// </summary>
        public static uint VerifySignature(string path, out string err)
        {
            err = "";
            try
            {
                Guid g = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                Native.WINTRUST_FILE_INFO fi = new Native.WINTRUST_FILE_INFO();
                fi.cbStruct = (uint)Marshal.SizeOf(typeof(Native.WINTRUST_FILE_INFO));
                IntPtr pPath = Marshal.StringToHGlobalUni(path);
                fi.pcwszFilePath = pPath;
                // fi is copied to unmanaged memory because WINTRUST_DATA refers to it by address;
                // it is freed only after the close call.
                IntPtr fiPtr = Marshal.AllocHGlobal(Marshal.SizeOf(fi));
                Marshal.StructureToPtr(fi, fiPtr, false);

                Native.WINTRUST_DATA wd = new Native.WINTRUST_DATA();
                wd.cbStruct = (uint)Marshal.SizeOf(typeof(Native.WINTRUST_DATA));
                wd.dwUIChoice = 2; // 无UI
                wd.fdwRevocationChecks = 0; // 不联网吊销
                wd.dwUnionChoice = 1; // WTD_CHOICE_FILE
                wd.pFileOrCat = fiPtr;
                wd.dwStateAction = 1; // verify
                wd.dwProvFlags = 0x1000u; // WTD_CACHE_ONLY_URL_RETRIEVAL

                uint hr = Native.WinVerifyTrust(IntPtr.Zero, ref g, ref wd);

                // 再置 close 释放状态
                wd.dwStateAction = 2; // close
                // The close call reuses the same wd, and its result is ignored; hr keeps the
                // verify result.
                Native.WinVerifyTrust(IntPtr.Zero, ref g, ref wd);

                Marshal.DestroyStructure(fiPtr, typeof(Native.WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(fiPtr);
                Marshal.FreeHGlobal(pPath);

                if (hr != 0) err = "WinVerifyTrust 返回 0x" + hr.ToString("X8");
                return hr;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return HR_VERIFY_ERROR;
            }
        }

        // 签名检测输出：按 WinVerifyTrust 真实返回值区分四种状态。
        void EmitSignature(string g, string display, uint hr, string err)
        {
            // Order matters: 0 is Pass and IsChainTrustIssue codes are Warn. A bad digest and a
            // missing signature each get a specific Fail, and everything else, including
            // HR_VERIFY_ERROR, gets the generic Fail quoting err.
            if (hr == 0)
            {
                Emit(new TestResult(g, "数字签名", TStatus.Pass, display + " 的 Authenticode 签名有效，且被本机信任（TorraTo CodeSign）。\r\n有效且受信任的签名可显著降低被 360 等安全软件误报/拦截的概率。"));
            }
            else if (IsChainTrustIssue(hr))
            {
                Emit(new TestResult(g, "数字签名", TStatus.Warn, display + " 带有 Authenticode 签名，但签名证书不被当前电脑信任（" + err + "）。\r\n\r\n【这不是被篡改】TorraTo 使用自签名证书（TorraTo CodeSign）。打包/开发机已导入该证书故显示“有效”，未导入根证书的学生机会出现本警告——文件内容哈希仍与签名一致，说明文件本身没有被改动。\r\n\r\n【与真正危险的区别（后两者才亮红灯）】\r\n· 无签名（0x800B0100）：未签名的旧构建或签名被剥离；\r\n· 哈希损坏（0x80096010）：文件被篡改或被安全软件破坏。\r\n如需彻底消除本警告，可在该电脑把 TorraTo 代码签名证书导入“受信任的根证书颁发机构/受信任的发布者”。"));
            }
            else if (hr == HR_TRUST_E_BAD_DIGEST)
            {
                Emit(new TestResult(g, "数字签名", TStatus.Fail, display + " 的签名哈希校验失败（0x80096010 TRUST_E_BAD_DIGEST）：\r\n文件当前内容与签名时不一致，可能被篡改、被安全软件破坏或复制损坏。\r\n【建议】用安装包重新安装或运行程序内“完整性检测”修复，切勿继续运行。"));
            }
            else if (hr == HR_TRUST_E_NOSIGNATURE)
            {
                Emit(new TestResult(g, "数字签名", TStatus.Fail, display + " 没有数字签名（0x800B0100 TRUST_E_NOSIGNATURE）。\r\n【可能原因】未签名的旧构建，或签名在处理过程中被剥离。\r\n【建议】更新到最新安装包；无签名程序更容易被 360 等安全软件拦截。"));
            }
            else
            {
                Emit(new TestResult(g, "数字签名", TStatus.Fail, display + " 签名校验失败（" + err + "）。\r\n【建议】用安装包重新安装，或运行程序内“完整性检测”修复。"));
            }
        }

        // ============================================================
        // 生成文本报告
        // ============================================================
        public string BuildTextReport()
        {
            // Builds the report from Results in emission order: a header with the time, a count
            // per status, then each row under a [group] heading. A heading is written whenever the
            // group differs from the previous row's, so a group whose rows are not adjacent is
            // printed under more than one heading.
            var sb = new StringBuilder();
            sb.AppendLine("TorraTo 环境检测报告");
            sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("==================================================");
            int pass = 0, fail = 0, warn = 0, info = 0;
            foreach (TestResult r in Results)
            {
                // Any status other than Pass, Fail and Warn is counted as info.
                if (r.Status == TStatus.Pass) pass++;
                else if (r.Status == TStatus.Fail) fail++;
                else if (r.Status == TStatus.Warn) warn++;
                else info++;
            }
            sb.AppendLine("通过 " + pass + " 项 / 异常 " + fail + " 项 / 警告 " + warn + " 项 / 信息 " + info + " 项");
            sb.AppendLine();
            string cur = null;
            foreach (TestResult r in Results)
            {
                if (r.Group != cur) { sb.AppendLine(); sb.AppendLine("[" + r.Group + "]"); cur = r.Group; }
                sb.AppendLine("  " + StatusCn(r.Status) + "  " + r.Name);
                // Multi-line details are indented by replacing each CRLF with CRLF plus four
                // spaces; a null detail prints an empty indented line.
                sb.AppendLine("    " + (r.Detail ?? "").Replace("\r\n", "\r\n    "));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Pass, Fail and Warn have their own labels; Info and any other value map to 【信息】.
        /// </summary>
        public static string StatusCn(TStatus s)
        {
            switch (s)
            {
                case TStatus.Pass: return "【正常】";
                case TStatus.Fail: return "【异常】";
                case TStatus.Warn: return "【警告】";
                default: return "【信息】";
            }
        }
    }
}
