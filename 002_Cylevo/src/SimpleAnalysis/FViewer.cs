/*
 * A window that shows one CImage as an unscaled background bitmap.
 */
using System.Drawing;
using System.Windows.Forms;
using NSDataSet;

namespace SimpleAnalysis
{
    /// <summary>
    /// 画像を表示する窓
    /// </summary>
    public class FViewer : Form
    {
        /// <summary>
        /// 表示する画像。設定すると窓の大きさを画像に合わせて表示する。
        /// </summary>
        public CImage Img
        {
            set
            {
                BackgroundImage = CGlobalCommon.MakeBitMap(value);
                // Drawing at the top-left without scaling, with the client size set to X by Y,
                // keeps image pixels one to one with screen pixels.
                BackgroundImageLayout = ImageLayout.None;
                ClientSize = new Size(value.X, value.Y);
            }
        }
    }
}
