/*
 * Shared test helpers locate the sample machine through STUB_SYSTEM, run an Engine with chosen
 * options, fetch rows, and temporarily change files. Parallel runs are disabled because all tests
 * share these files and the working directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelneRa.Tests
{
    // stubs/run 准备的示例电脑：工作目录须是替身系统目录（Mono 报告的系统目录为 ""）
    static class Machine
    {
        public static readonly string System32 = Environment.GetEnvironmentVariable("STUB_SYSTEM");
        public static readonly string Programs = Path.Combine(Path.GetDirectoryName(System32), "programs");

        /// <summary>
        /// Runs before the first helper is used, so every Engine sees the sample system folder as
        /// its working directory.
        /// </summary>
        static Machine() { Directory.SetCurrentDirectory(System32); }

        public static Engine Run(bool main = true, bool edu = true, bool launch = false, bool block = false)
        {
            var e = new Engine { TestMain = main, TestEdu = edu, DoLaunch = launch, DoBlock = block };
            e.Run();
            return e;
        }

        public static TestResult Row(Engine e, string group, string name)
        {
            // Single also fails the test when a row is missing or duplicated.
            return e.Results.Single(r => r.Group == group && r.Name == name);
        }

        // 临时改动一个示例文件，结束后还原
        public static void WithFile(string path, Action<string> change, Action test)
        {
            byte[] keep = File.ReadAllBytes(path);
            // Restoring in finally puts the original bytes back even when the change or the
            // assertions throw.
            try { change(path); test(); }
            finally { File.WriteAllBytes(path, keep); }
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        /// <summary>
        /// DoEvents lets queued BeginInvoke callbacks run on the test thread; the assertion fails
        /// the test after the default 60 seconds.
        /// </summary>
        public static void Pump(Func<bool> done, int ms = 60000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "等待超时");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
