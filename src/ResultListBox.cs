/*
 * Owner-draws each TestResult as the status word from Engine.StatusCn plus its name, colored by
 * status, on rows of a fixed 22-pixel height.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MelneRa
{
    // 结果页列表：每项画成“状态词 + 项目名”，异常红色，警告/正常/信息各用自己的颜色
    class ResultListBox : ListBox
    {
        public ResultListBox()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 22;
            IntegralHeight = false;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            // An index of -1 arrives when the list is empty, and DrawBackground above has already
            // cleared the row.
            if (e.Index < 0 || e.Index >= Items.Count) return;
            TestResult r = Items[e.Index] as TestResult;
            // Items that are not TestResult keep only the background.
            if (r == null) return;
            Color c;
            switch (r.Status)
            {
                case TStatus.Fail: c = Color.FromArgb(217, 48, 37); break;
                case TStatus.Warn: c = Color.FromArgb(200, 120, 0); break;
                case TStatus.Pass: c = Color.FromArgb(30, 142, 62); break;
                default: c = Color.FromArgb(90, 90, 90); break;
            }
            // Selected rows use the highlight text color because DrawBackground filled them with
            // the highlight color.
            if ((e.State & DrawItemState.Selected) != 0) c = SystemColors.HighlightText;
            TextRenderer.DrawText(e.Graphics, Engine.StatusCn(r.Status) + "  " + r.Name, e.Font, e.Bounds, c,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        }
    }
}
