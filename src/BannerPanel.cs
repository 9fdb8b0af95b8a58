/*
 * Gives the wizard's left-side banner panel its fixed brand fill color.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MelneRa
{
    // 向导左侧的品牌色块（纯色，整条高度由 Dock 决定）
    class BannerPanel : Panel
    {
        public BannerPanel()
        {
            BackColor = Color.FromArgb(40, 80, 160);
        }
    }
}
