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
        private CImage img;

        /// <summary>
        /// 表示する画像。設定すると窓の大きさを画像に合わせて表示する。
        /// </summary>
        public CImage Img
        {
            get
            {
                return img;
            }
            set
            {
                img = value;
                BackgroundImage = CGlobalCommon.MakeBitMap(img);
                BackgroundImageLayout = ImageLayout.None;
                ClientSize = new Size(img.X, img.Y);
            }
        }
    }
}
