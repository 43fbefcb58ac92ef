using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;

using SimpleAnalysis;

namespace NSDataSet
{
    /// <summary>
    /// 色々便利なことをやるやつ
    /// </summary>
    public class CGlobalCommon
    {
        /// <summary>
        /// 表示よする場合trre デフォルトはfalse
        /// </summary>
        public static bool DispImageOn = false;

        /// <summary>
        /// 画像を表示する。DispImageOn=trueのときのみ
        /// </summary>
        /// <param name="img">表示する画像</param>
        public static void DispImage(NSDataSet.CImage img)
        {
            // When DispImageOn is false this method does nothing, and that is the default.
            if (!DispImageOn)
            {
                return;
            }
            FViewer Tmpform = new FViewer();
            // The viewer gets a copy, so later changes to img do not show in the open window.
            Tmpform.Img = img.Copy();
            Tmpform.Text = img.Comment;
            Tmpform.Show();

        }

        /// <summary>
        /// 画像を読み込む。
        /// </summary>
        /// <param name="fname">ファイルの名前</param>
        /// <returns>CImge型の画像</returns>
        public static CImage ReadIImageFile(string fname)
        {
            CImage retImg = new CImage();

            // Only .raw, .jpg and .bmp are read. Any other extension returns an empty CImage that
            // has no pixel data and unset X and Y.
            string ext = Path.GetExtension(fname).ToLower();
            if ((ext == ".raw"))
            {
                retImg.Import(fname);


            }
            else if ((ext == ".jpg") | (ext == ".bmp"))
            {
                // GetPixel is called three times per pixel. The Bitmap is disposed once read, so
                // the file is not held open.
                Bitmap BitMap = new Bitmap(fname);

                retImg.img = new ushort[BitMap.Width * BitMap.Height];
                for (int jj = 0; jj < BitMap.Height; jj++)
                {
                    for (int ii = 0; ii < BitMap.Width; ii++)
                    {
                        // Gray is the plain mean of R, G and B, so it always stays within 0..255
                        // even though the buffer is 16-bit.
                        retImg.img[jj * BitMap.Width + ii] = (ushort)((BitMap.GetPixel(ii, jj).R + BitMap.GetPixel(ii, jj).B + BitMap.GetPixel(ii, jj).G) / 3);
                    }
                }

                retImg.X = BitMap.Width;
                retImg.Y = BitMap.Height;
                BitMap.Dispose();

            }
            return retImg;
        }

        /// <summary>
        /// ビットマップを作る前回のMakeBitMapが異常に遅かったので書き直す。
        /// </summary>
        /// <param name="img">ビットマップにする画像</param>
        /// <returns>ビットマップの画像</returns>
        public static Bitmap MakeBitMap(CImage img)
        {

            Bitmap wkBitmap = new Bitmap(img.X, img.Y, PixelFormat.Format24bppRgb);

            // Each bitmap row is padded to a multiple of 4 bytes. For example, X=5 gives 15 bytes,
            // so the margin is 1 and the stride is 16.
            int margin = img.X * 3 % 4;
            if (margin != 0)
            {
                margin = 4 - margin;
            }

            byte[] rgbValues = new byte[(img.X * 3 + margin) * img.Y];

            int ii, jj;
            int centData;
            int ofst;

            for (ii = 0; ii < img.Y; ii++)
            {
                for (jj = 0; jj < img.X; jj++)
                {

                    //Bitmapデータ作成
                    centData = img.img[ii * img.X + jj];
                    // Values above 255 are clipped to 255, so any detail above 8 bits is lost in
                    // the display.
                    centData = Math.Min(centData, 255);
                    centData = Math.Max(centData, 0);

                    // The offset uses the padded stride rather than X*3, so the buffer matches the
                    // row layout the locked bitmap expects.
                    ofst = ii * (img.X * 3 + margin) + jj * 3;
                    rgbValues[ofst] = (byte)centData;
                    rgbValues[ofst + 1] = (byte)centData;
                    rgbValues[ofst + 2] = (byte)centData;
                }
            }

            //書き込み
            BitmapData bitmapData = wkBitmap.LockBits(new Rectangle(0, 0, img.X, img.Y), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            // The whole buffer is copied in one call. This assumes bitmapData.Stride equals
            // X*3+margin and that rows run top-down.
            System.Runtime.InteropServices.Marshal.Copy(rgbValues, 0, bitmapData.Scan0, rgbValues.Length);
            wkBitmap.UnlockBits(bitmapData);


            return wkBitmap;
        }


        /// <summary>
        /// 中央値をえる
        /// </summary>
        /// <param name="x">中央値を得る数列</param>
        /// <returns>中央値</returns>
        public ushort Median(ushort[] x)
        {
            ushort returnValue = 0;

            int Num = x.Length;
            // The input is sorted as a copy so the caller's array is left in its original order.
            ushort[] xx = new ushort[Num];
            for (int i = 0; i < Num; i++)
            {
                xx[i] = x[i];
            }
            System.Collections.IComparer myComparer = new UshortCompare();
            Array.Sort(xx, myComparer);

            // For an even count the two middle values are averaged and rounded. For example, 3 and
            // 4 give 3.5, which Convert.ToUInt16 rounds to 4 (banker's rounding). An empty array
            // ends up here with Num=0 and indexes xx[-1].
            if (Num % 2 == 0)
            {
                //偶数の場合
                int j = Num / 2;
                returnValue = System.Convert.ToUInt16((xx[j] + xx[j - 1]) / 2.0);
            }
            else
            {
                //奇数の場合
                int j = (Num - 1) / 2;
                returnValue = xx[j];
            }

            return returnValue;
        }

        /// <summary>
        /// 上から何番目のを中央値とするかを指定できる中央値を出す関数
        /// かならず全点からもとめる
        /// </summary>
        /// <param name="x">画像データ</param>
        /// <param name="M">上(小さい方)から何番めを返すか</param>
        /// <returns>中央値</returns>
        public ushort Median_shitakaraM(ushort[] x, int M)
        {

            int Num = x.Length;

            // A single value is returned without sorting.
            if (Num == 1)
            {
                return x[0];
            }
            ushort[] xx = new ushort[Num];
            for (int i = 0; i < Num; i++)
            {
                xx[i] = x[i];
            }
            System.Collections.IComparer myComparer = new UshortCompare();
            Array.Sort(xx, myComparer);

            // M is 1-based, counting from the smallest value, so it must be between 1 and Num. M=1
            // returns the minimum.
            return xx[M - 1];
        }
        /// <summary>
        ///オープンダイアログを開く
        /// </summary>
        /// <param name="filter">Filter</param>
        /// <returns>選択したファイル名</returns>
        public static string SelectFile(string filter)
        {
            return SelectFile(filter, "ファイルを選択してください");
        }
        /// <summary>
        ///オープンダイアログを開く
        /// </summary>
        /// <param name="filter">Filter</param>
        /// <param name="comment">コメント</param>
        public static string SelectFile(string filter, string comment)
        {
            return SelectFile(filter, comment, "");
        }
        /// <summary>
        ///オープンダイアログを開く
        /// </summary>
        /// <param name="filter">Filter</param>
        /// <param name="comment">コメント</param>
        /// <param name="Dir">Dir</param>
        public static string SelectFile(string filter, string comment, string Dir)
        {
            string wkFileName = null;
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = filter;
            // FilterIndex is 1-based, so this preselects the second filter entry. The filter needs
            // at least two entries for that.
            ofd.FilterIndex = 2;
            ofd.RestoreDirectory = true;
            // An empty Dir leaves the dialog's default initial folder in place.
            if (Dir != "")
            {
                ofd.InitialDirectory = Dir;
            }
            ofd.Title = comment;

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                wkFileName = ofd.FileName;
            }
            else
            {
                wkFileName = null;
            }
            return wkFileName;
        }

        /// <summary>
        /// 保存ダイアログからファイル名を得る
        /// </summary>
        /// <param name="filter">filter</param>
        /// <param name="fname">初期ファイル名</param>
        /// <returns>filename</returns>
        public static string SaveFileName(string filter, string fname)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = filter;
            sfd.Title = "保存";
            sfd.FileName = fname;


            //ダイアログを表示する
            if (sfd.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            return sfd.FileName;
        }

        /// <summary>
        /// 保存ダイアログからファイル名を得る
        /// </summary>
        /// <param name="filter">filter</param>
        /// <returns>filename</returns>
        public static string SaveFileName(string filter)
        {
            return SaveFileName(filter, "");
        }


        /// <summary>
        /// The ellipse is built as a quarter-outline in an X by Y local layer and then mirrored
        /// into all four quadrants around (centx, centy). Radii below 1 are raised to 1.
        /// </summary>
        public static void DrawCircle(ref CImage Img, int centx, int centy, double rx, double ry, ushort Sig)
        {

            //ローカルレイヤーを作成し、その上に図形を形成する。
            //ローカルレイヤー上で図形を対称に拡張してＧｒａｐｈ上に張り付ける

            CImage Wkimg = new CImage();

            if (rx < 1) { rx = 1; }
            if (ry < 1) { ry = 1; }

            int X = (int)Math.Ceiling(rx);
            int Y = (int)Math.Ceiling(ry);
            Wkimg.MemoryAlloc(X, Y, "");

            for (int ii = 0; ii < X; ii++)
            {
                int Cy = 0;

                // For each column, this scans down from the top for the outermost row that is
                // still inside the ellipse. If none is found, Cy ends at -1.
                for (Cy = Y - 1; Cy >= 0; Cy--)
                {
                    double a = (ii * ii) / (rx * rx);
                    double b = (Cy * Cy) / (ry * ry);
                    if (a + b < 1)
                    {
                        break;
                    }
                }
                // If the scan above found no row, Cy is -1 and this index falls before the start
                // of the row.
                Wkimg.img[ii + Cy * Wkimg.X] = 65535;

            }
            //上下をうめる
            for (int jj = 0; jj < Y; jj++)
            {
                bool find = false;
                for (int ii = 0; ii < X; ii++)
                {
                    if (Wkimg.img[ii + jj * Wkimg.X] == 65535)
                    {
                        find = true;
                        break;
                    }
                }
                if (find == false)
                {
                    int Cx = 0;
                    for (Cx = X - 1; Cx >= 0; Cx--)
                    {
                        double a = (Cx * Cx) / (rx * rx);
                        double b = (jj * jj) / (ry * ry);
                        if (a + b < 1)
                        {
                            break;
                        }
                    }
                    Wkimg.img[Cx + jj * Wkimg.X] = 65535;
                }
            }

            //四分円をはると半分四分円になりますよ
            for (int ii = 0; ii < X; ii++)
            {
                for (int jj = 0; jj < Y; jj++)
                {
                    // The local layer is read mirrored, so local (0,0), which is the ellipse
                    // centre, lands on (centx, centy).
                    int xxx = X - ii - 1; int yyy = Y - jj - 1;
                    if (Wkimg.img[xxx + yyy * Wkimg.X] == 65535)
                    {
                        int cenx = ii + 1 - X + centx; int ceny = jj + 1 - Y + centy;
                        DrawPoint(ref Img, cenx, ceny, Sig);
                    }
                }
            }

            //べつの四分円をはると
            for (int ii = X; ii < 2 * X - 1; ii++)
            {
                for (int jj = 0; jj < Y; jj++)
                {
                    int xxx = ii - X + 1; int yyy = Y - jj - 1;
                    if (Wkimg.img[xxx + yyy * Wkimg.X] == 65535)
                    {
                        int cenx = ii + 1 - X + centx; int ceny = jj + 1 - Y + centy;
                        DrawPoint(ref Img, cenx, ceny, Sig);
                    }
                }
            }

            //べつの四分円をはると
            for (int ii = 0; ii < X; ii++)
            {
                for (int jj = Y; jj < 2 * Y - 1; jj++)
                {
                    int xxx = X - ii - 1; int yyy = jj - Y + 1;
                    if (Wkimg.img[xxx + yyy * Wkimg.X] == 65535)
                    {
                        int cenx = ii + 1 - X + centx; int ceny = jj + 1 - Y + centy;
                        DrawPoint(ref Img, cenx, ceny, Sig);
                    }
                }
            }

            //べつの四分円をはると
            for (int ii = X; ii < 2 * X - 1; ii++)
            {
                for (int jj = Y; jj < 2 * Y - 1; jj++)
                {
                    int xxx = ii - X + 1; int yyy = jj - Y + 1;
                    if (Wkimg.img[xxx + yyy * Wkimg.X] == 65535)
                    {
                        int cenx = ii + 1 - X + centx; int ceny = jj + 1 - Y + centy;
                        DrawPoint(ref Img, cenx, ceny, Sig);
                    }
                }
            }

        }



        /// <summary>
        /// 指定した点（ x,y ）に点を描き込む。
        /// 点を描き込むと Sig分周辺の輝度から加算される。 
        /// </summary>
        /// <param name="img">書き込み先の画像</param>
        /// <param name="x">Ｘ</param>
        /// <param name="y">Ｙ</param>
        /// <param name="Sig">周囲との輝度の差</param>
        public static void DrawPoint(ref CImage img, int x, int y, ushort Sig)
        {
            bool For = true;
            if (x < 0) { For = false; }
            if (y < 0) { For = false; }
            if (x > img.X - 1) { For = false; }
            if (y > img.Y - 1) { For = false; }
            if (For)
            {
                // Sig is added to the existing brightness and the sum saturates at 65535. Points
                // outside the image are silently skipped.
                int point = img.img[x + y * img.X] + Sig;
                if (point > 65535) { point = 65535; }
                img.img[x + y * img.X] = (ushort)point;
            }

        }
        #region 長方形


        /// <summary>
        /// 指定した二点を対角とする長方形を描く
        /// </summary>
        /// <param name="x1">Ｘ１</param>
        /// <param name="y1">Ｙ１</param>
        /// <param name="x2">Ｘ２</param>
        /// <param name="y2">Ｙ２</param>
        /// <param name="Img">書き込む画像</param>
        /// <param name="Sig">信号強度</param>
        public static void DrawWriteRectangle(ref CImage Img, int x1, int y1, int x2, int y2, int SizeX, int SizeY, ushort Sig)
        {
            // The four sides share their corner pixels. WriteLine overwrites rather than adds, so
            // the corners are not brightened twice.
            WriteLine(x1, y1, x1, y2, ref Img.img, SizeX, SizeY, Sig);
            WriteLine(x1, y2, x2, y2, ref Img.img, SizeX, SizeY, Sig);
            WriteLine(x2, y2, x2, y1, ref Img.img, SizeX, SizeY, Sig);
            WriteLine(x2, y1, x1, y1, ref Img.img, SizeX, SizeY, Sig);


        }
        /// <summary>
        /// 指定した二点を対角とする長方形を描いた画像を作る
        /// </summary>
        /// <param name="x1">Ｘ１</param>
        /// <param name="y1">Ｙ１</param>
        /// <param name="x2">Ｘ２</param>
        /// <param name="y2">Ｙ２</param>
        /// <param name="Sig">信号強度</param>
        public static CImage DrawWriteRectangle(int x1, int y1, int x2, int y2, int SizeX, int SizeY, ushort Sig)
        {
            CImage Imgret = new CImage();
            Imgret.MemoryAlloc(SizeX, SizeY, "");

            WriteLine(x1, y1, x1, y2, ref Imgret.img, SizeX, SizeY, Sig);
            WriteLine(x1, y2, x2, y2, ref Imgret.img, SizeX, SizeY, Sig);
            WriteLine(x2, y2, x2, y1, ref Imgret.img, SizeX, SizeY, Sig);
            WriteLine(x2, y1, x1, y1, ref Imgret.img, SizeX, SizeY, Sig);

            return Imgret;

        }
        #endregion


        private static void WriteBox(int x1, int y1, ref ushort[] img, int X, int Y, ushort Sig)
        {
            //指定した位置に3ｘ3の□をかく
            for (int ii = -1; ii < 2; ii++)
            {
                for (int jj = -1; jj < 2; jj++)
                {
                    int h1 = x1 + ii;
                    int h2 = y1 + jj;
                    // Neighbours outside the image are clamped onto the edge pixel, so the edge
                    // pixel can be written more than once.
                    if (h1 <= 0) { h1 = 0; }
                    if (h1 > X - 1) { h1 = X - 1; }
                    if (h2 <= 0) { h2 = 0; }
                    if (h2 > Y - 1) { h2 = Y - 1; }
                    img[h2 * X + h1] = Sig;
                }
            }
        }


        /// <summary>
        /// 指定した二点を結ぶ直線を与えるx1,x2,y1,y2それぞれが画像から見て外に在ってはいけない。
        /// </summary>
        /// <param name="x1">Ｘ１</param>
        /// <param name="y1">Ｙ１</param>
        /// <param name="x2">Ｘ２</param>
        /// <param name="y2">Ｙ２</param>
        /// <param name="img">画像１次元配列</param>
        /// <param name="XX">画像の幅</param>
        /// <param name="YY">画像の高さ</param>
        /// <param name="Sig">信号強度</param>
        public static void WriteLine(int x1, int y1, int x2, int y2, ref ushort[] img, int XX, int YY, ushort Sig)
        {
            int x1_buf = x1;
            int y1_buf = y1;
            int x2_buf = x2;
            int y2_buf = y2;

            // Endpoints are clamped into the image, which changes the slope of a line that runs
            // off the image rather than clipping it.
            if (y2_buf >= YY) { y2_buf = YY - 1; }
            if (x2_buf >= XX) { x2_buf = XX - 1; }

            if (y1_buf >= YY) { y1_buf = YY - 1; }
            if (x1_buf >= XX) { x1_buf = XX - 1; }

            if (x1_buf < 0) { x1_buf = 0; }
            if (y1_buf < 0) { y1_buf = 0; }
            if (x2_buf < 0) { x2_buf = 0; }
            if (y2_buf < 0) { y2_buf = 0; }

            int ii, jj;
            int dX, dY;
            double e;

            //主軸がX方向だったら
            if (x1_buf != x2_buf)
            {
                e = System.Convert.ToDouble(y2_buf - y1_buf) / System.Convert.ToDouble(x2_buf - x1_buf);
                for (ii = Math.Min(x1_buf, x2_buf); ii <= Math.Max(x1_buf, x2_buf); ii++)
                {
                    dX = ii;
                    dY = (Int32)(Math.Round(System.Convert.ToDouble(y1_buf) + System.Convert.ToDouble(ii - x1_buf) * e));
                    img[dY * XX + dX] = Sig;
                }

            }
            //主軸がY方向
            if (y1_buf != y2_buf)
            {
                e = System.Convert.ToDouble(x2_buf - x1_buf) / System.Convert.ToDouble(y2_buf - y1_buf);
                for (jj = Math.Min(y1_buf, y2_buf); jj <= Math.Max(y1_buf, y2_buf); jj++)
                {
                    dY = jj;
                    dX = (Int32)(Math.Round(System.Convert.ToDouble(x1_buf) + System.Convert.ToDouble(jj - y1_buf) * e));
                    img[dY * XX + dX] = Sig;
                }
            }
        }

        /// <summary>
        /// ushortを比較する
        /// </summary>
        public struct UshortCompare : System.Collections.IComparer
        {
            int System.Collections.IComparer.Compare(object obj1, object obj2)
            {
                // Any value that is not a ushort compares as equal, so mixed arrays sort
                // unpredictably.
                if (obj1 is ushort && obj2 is ushort)
                {
                    if ((ushort)obj1 < (ushort)obj2) { return -1; }
                    if ((ushort)obj1 > (ushort)obj2) { return 1; }
                }
                return 0;
            }
        }
    }
}
