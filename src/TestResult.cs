/*
 * Carries data between the engine and the UI. Each TestResult is one list row with group, name,
 * status and detail text, and EditionInfo names an edition's title and executable, with its
 * install folder filled in later.
 */
namespace MelneRa
{
    // 单项检测的结论
    enum TStatus { Pass, Fail, Warn, Info }

    /// <summary>一条检测结果：分组、项目名、结论与详细说明。</summary>
    class TestResult
    {
        public string Group, Name, Detail;
        public TStatus Status;

        public TestResult(string group, string name, TStatus status, string detail)
        {
            Group = group; Name = name; Status = status; Detail = detail;
        }
    }

    /// <summary>一个待检测的版本（正式版/教育版）；InstallDir 由 Engine 定位后填入，null 表示未安装。</summary>
    class EditionInfo
    {
        public string Title, ExeName, InstallDir;
        public bool IsEdu;

        public EditionInfo(string title, string exeName, bool isEdu)
        {
            Title = title; ExeName = exeName; IsEdu = isEdu;
        }
    }
}
