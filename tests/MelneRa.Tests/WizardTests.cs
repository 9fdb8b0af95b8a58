/*
 * Steps WizardForm through its pages by clicking buttons and reading private fields by name, so
 * renaming those fields breaks these tests.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static MelneRa.Tests.Machine;

namespace MelneRa.Tests
{
    public class WizardTests
    {
        [Fact]
        public void OpensOnWelcomeAndStepsToOptions()
        {
            using (var f = new WizardForm())
            {
                f.Show();
                Panel host = Field<Panel>(f, "host");
                Assert.Contains(host.Controls.OfType<Label>(), l => l.Text == "欢迎使用 TorraTo 环境检测向导");
                Assert.False(Field<Button>(f, "btnBack").Visible);

                Field<Button>(f, "btnNext").PerformClick();
                // Page index 1 is the options page, whose next button starts the check.
                Assert.Equal(1, Field<int>(f, "page"));
                Assert.Contains(host.Controls.OfType<CheckBox>(), c => c.Text == "全选（两个版本全部检测）");
                Assert.Equal("开始检测(S)", Field<Button>(f, "btnNext").Text);
            }
        }

        [Fact]
        public void SelectAllTicksAndClearsBothEditions()
        {
            using (var f = new WizardForm())
            {
                f.Show();
                Field<Button>(f, "btnNext").PerformClick();
                CheckBox all = Field<CheckBox>(f, "chkAll"), main = Field<CheckBox>(f, "chkMain"), edu = Field<CheckBox>(f, "chkEdu");

                all.Checked = false;
                Assert.False(main.Checked || edu.Checked);
                all.Checked = true;
                Assert.True(main.Checked && edu.Checked);
                // 取消任一版本，全选随之取消，另一个版本保持勾选
                edu.Checked = false;
                Assert.False(all.Checked);
                Assert.True(main.Checked);
            }
        }

        [Fact]
        public void ResultsPageListsResultsAndShowsTheSelectedDetail()
        {
            using (var f = new WizardForm())
            {
                f.Show();
                Field<Button>(f, "btnNext").PerformClick();
                // Turning off trial launch and input blocking keeps the run from starting programs
                // or freezing input.
                Field<CheckBox>(f, "chkLaunch").Checked = false;
                Field<CheckBox>(f, "chkBlock").Checked = false;
                Field<Button>(f, "btnNext").PerformClick();
                // The check finishes later than the click, so messages are pumped until the wizard
                // reaches page 3, the results page.
                Pump(() => Field<int>(f, "page") == 3);

                Engine engine = Field<Engine>(f, "engine");
                ListBox list = Field<ResultListBox>(f, "resultList");
                Assert.Equal(engine.Results.Count, list.Items.Count);
                TestResult first = engine.Results[0];
                // The first result is selected on arrival, so the detail box already shows it.
                Assert.Same(first, list.SelectedItem);
                // The detail text is the bracketed status word, then group / name, a blank line,
                // and the detail; the sample registry makes the first row Windows 10 Professional.
                Assert.StartsWith("【正常】 系统环境 / 操作系统版本\r\n\r\n当前系统：Windows 10 专业版", Field<TextBox>(f, "detailBox").Text);
                Assert.Equal("完成", Field<Button>(f, "btnCancel").Text);
                Assert.True(Field<Button>(f, "bFix").Visible);
            }
        }
    }
}
