/*
 * Holds a 16-bit greyscale image as a row-major ushort array, with pixel (x, y) at x + y*X, along
 * with its size, a free-text Comment and a numeric extra_data. Pixel access, cropping, copying and
 * saturating arithmetic all work on that array; GetSignal reads 0 outside the image and SetSignal
 * ignores writes there. To save memory, SaveClear writes the pixels to a numbered raw file and
 * drops the array, and the finaliser deletes that file. Raw files hold X*Y unsigned 16-bit values
 * with no header, and their size is either given or guessed from the file length. Locked supplies
 * the numbers for those file names under a lock.
 */
using System;
using System.Threading;

namespace NSDataSet
{
    class Locked
    {
        /// <summary>
        /// Shared by every caller in the process; only getCountnum changes it, and only under
        /// LockObject.
        /// </summary>
        public static int counter = 0;
        private static readonly object LockObject = new object();

        public static int getCountnum()
        {
            lock (LockObject)
            {
                counter++;
                // Wraps before int.MaxValue could be returned; the call that reaches it returns 0,
                // and counting then starts again from 1.
                if (counter == int.MaxValue)
                {
                    counter = 0;
                }
                // Read inside the lock, so two callers never get the same number.
                return counter;
            }
        }
    }
    /// <summary>
    /// 16bitモノクロ画像を取り扱うクラス。
    /// 
    /// </summary>
    public class CImage
    {
        /// <summary>
        /// 画像のファイル名（指定されていない場合はnull）
        /// </summary>
        private string FilePath;

        /// <summary>
        /// 画像の横サイズ
        /// </summary>
        public int X;
        /// <summary>
        /// 画像の縦サイズ
        /// </summary>
        public int Y;
        /// <summary>
        /// ファイルから読み込んだ場合のファイル名（単なるコメント）
        /// </summary>
        public string Comment;
        /// <summary>
        /// 処理に指示する為の汎用値の格納
        /// </summary>
        public double extra_data;
        /// <summary>
        /// 画像データの配列
        /// </summary>
        public ushort[] img;

        /// <summary>
        /// 一時退避用ファイル名を生成する。
        /// 
        /// </summary>
        /// <returns></returns>
        public static string TickTimeCounter()
        {
            // Joins a fixed temporary directory with "C" and the next counter value; SaveClear
            // appends the .raw extension.
            return "c:\\honnbann基準画像\\Temporary2\\C" + Locked.getCountnum();
        }
        /// <summary>
        /// 画像中の信号値をbeforeからafterに置き換える。
        /// </summary>
        /// <param name="before"></param>
        /// <param name="after"></param>
        public void SwapSignal(ushort before, ushort after)
        {
            // Replaces exact matches only; WaterThread uses this to turn 65535 back into 0.
            for (int x = 0; x < X; x++)
            {
                for (int y = 0; y < Y; y++)
                {
                    if (img[y * X + x] == before)
                    {
                        img[y * X + x] = after;
                    }
                }
            }
        }
        /// <summary>
        /// 指定の座標値における信号値を返す。
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public ushort GetSignal(int x, int y)
        {
            ushort ushData = 0;
            // Out-of-range coordinates read as 0 instead of throwing, which lets neighbour lookups
            // and CutRect run past the edges.
            if (x >= 0 && x < X && y >= 0 && y < Y)
            {
                ushData = img[x + y * X];
            }
            return ushData;
        }
        /// <summary>
        /// 指定の座標値における信号値を設定する。
        /// </summary>
        /// <param name="sig"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void SetSignal(int sig, int x, int y)
        {
            ushort ush = (ushort)sig;
            // Values are clamped to 0..65535 before the store, so 70000 is stored as 65535 and -5
            // as 0; writes outside the image are dropped.
            if (sig > 65535)
            {
                ush = 65535;
            }
            if (sig < 0)
            {
                ush = 0;
            }
            if (x >= 0 && x < X && y >= 0 && y < Y)
            {
                img[x + y * X] = ush;
            }
        }
        /// <summary>
        /// 指定の位置で切り出した画像を返す。
        /// </summary>
        /// <param name="stx"></param>
        /// <param name="sty"></param>
        /// <param name="edx"></param>
        /// <param name="edy"></param>
        /// <returns></returns>
        public CImage CutRect(int stx, int sty, int edx, int edy)
        {
            int x, y;
            int sx, sy;
            sx = edx - stx;
            sy = edy - sty;
            // The result is edx - stx wide and edy - sty high; source pixels outside this image
            // come through as 0.
            CImage img = new CImage(sx, sy);
            for (y = sty; y < edy; y++)
            {
                for (x = stx; x < edx; x++)
                {
                    img.img[(x - stx) + (y - sty) * img.X] = this.GetSignal(x, y);
                }
            }
            return img;
        }
        /// <summary>
        /// この画像の複製を返す。
        /// </summary>
        /// <returns></returns>
        public CImage Copy()
        {
            int x;
            CImage dest = new CImage();
            // The copy gets the same size and Comment, but FilePath and extra_data are not carried
            // over. If img is null, as after SaveClear, the copy keeps its freshly allocated zero
            // array.
            dest.MemoryAlloc(X, Y, Comment);
            if (img != null)
            {
                for (x = 0; x < X * Y; x++)
                {
                    dest.img[x] = img[x];
                }
            }
            return dest;
        }
        /// <summary>
        /// 空の画像を表すコンストラクタ
        /// </summary>
        public CImage()
        {
            FilePath = null;
        }
        /// <summary>
        /// 指定のパラメータで領域を確保する。
        /// </summary>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        public CImage(int X, int Y)
        {
            MemoryAlloc(X, Y, "");
            FilePath = null;
        }
        /// <summary>
        /// 構築と同時にファイルから読みだす
        /// </summary>
        /// <param name="image_filename"></param>
        public CImage(string image_filename)
        {
            // The size comes from the file length; FilePath stays null, so the finaliser never
            // deletes the file that was read.
            Import(image_filename);
        }
        /// <summary>
        /// ファイル名が指定されていた場合、退避ファイルを削除する。
        /// </summary>
        ~CImage()
        {
            // Deletes the spill file written by SaveClear when the object is collected.
            if (FilePath != null)
            {
                System.IO.File.Delete(FilePath);
                FilePath = null;
            }
        }
        /// <summary>
        /// 全画素値を加算する。
        /// </summary>
        /// <returns></returns>
        public long TotalIntensity()
        {
            int x, y;
            long total = 0;
            for (x = 0; x < X; x++)
            {
                for (y = 0; y < Y; y++)
                {
                    // Summed in a long, since X*Y values of up to 65535 can exceed the int range.
                    total += img[y * X + x];
                }
            }
            return total;
        }
        /// <summary>
        /// 不要になったデータを、省メモリのためにファイルにして出す。
        /// </summary>
        public void SaveClear()
        {
            if (img != null)
            {
                if (FilePath != null)
                {
                    System.IO.File.Delete(FilePath);
                }
                // Replaces any earlier spill file with a new one named from the shared counter;
                // img is cleared only after Export has written the data.
                FilePath = TickTimeCounter() + ".raw";
                Export(FilePath);
                img = null;
                GC.Collect();

            }
        }
        /// <summary>
        /// 画像がファイルに退避されていないかを返す。
        /// </summary>
        /// <returns></returns>
        public bool Exist()
        {
            // True while the pixels are held in memory, false once SaveClear has moved them to a
            // file.
            bool bval = true;
            if (FilePath != null)
            {
                bval = false;
            }
            else
            {
                bval = true;
            }
            return bval;
        }
        /// <summary>
        /// 本体の画像に対し、渡された画像を加算する。飽和する場合は上限値に丸める（単純加算）
        /// </summary>
        /// <param name="image"></param>
        public void addition(CImage image)
        {
            int x, y;
            for (y = 0; y < Y; y++)
            {
                for (x = 0; x < X; x++)
                {
                    // The other image must have at least this image's X*Y pixels in the same
                    // layout; sums above 65535 are held at 65535, so 60000 + 10000 gives 65535.
                    int v = img[x + y * X] + image.img[x + y * X];
                    if (v > 65535)
                    {
                        v = 65535;
                    }
                    img[x + y * X] = (ushort)v;
                }
            }

        }
        /// <summary>
        /// 本体の画像に対し指定の座標をオフセットとして、 渡された画像を加算する。飽和する場合は上限値に丸める（単純加算）
        /// </summary>
        /// <param name="image"></param>
        /// <param name="stx"></param>
        /// <param name="sty"></param>
        public void addition(CImage image, int stx, int sty)
        {
            int x, y;
            for (y = 0; y < Y; y++)
            {
                for (x = 0; x < X; x++)
                {
                    // The other image is placed with its origin at (stx, sty); parts of this image
                    // it does not cover add 0 through GetSignal.
                    int sv = image.GetSignal(x - stx, y - sty);
                    int v = img[x + y * X] + sv;
                    if (v > 65535)
                    {
                        v = 65535;
                    }
                    img[x + y * X] = (ushort)v;
                }
            }
        }
        /// <summary>
        /// 本体の画像に対し、渡された画像を減算する。アンダーフローの場合は0に丸める。
        /// </summary>
        /// <param name="image"></param>
        public void subtraction(CImage image)
        {
            int x, y;
            for (y = 0; y < Y; y++)
            {
                for (x = 0; x < X; x++)
                {
                    // Differences below 0 become 0; for example, 100 - 300 gives 0.
                    int v = img[x + y * X] - image.img[x + y * X];
                    if (v < 0)
                    {
                        v = 0;
                    }
                    img[x + y * X] = (ushort)v;
                }
            }
        }
        /// <summary>
        /// 指定のサイズで画像領域を確保する。確保に失敗した場合はGCを行って再試行する。
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="c"></param>
        public void MemoryAlloc(int x, int y, string c)
        {
            int i;
            X = x;
            Y = y;
            Comment = c;
            img = null;
            // Makes up to ten attempts, each failure followed by a collection and a 100 ms pause;
            // if all fail, img stays null while X and Y are already set.
            for (i = 0; i < 10; i++)
            {
                img = NewUshort(x, y);
                if (img != null)
                {
                    break;
                }
                GC.Collect();
                System.Threading.Thread.Sleep(100);
            }
        }
        /// <summary>
        /// 配列を確保する。失敗した場合はnullを返す。
        /// 
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        private ushort[] NewUshort(int x, int y)
        {
            ushort[] data = null;
            try
            {
                data = new ushort[x * y];
            }
            catch
            {
                // Any exception from the allocation, such as running out of memory, becomes null
                // so that MemoryAlloc can retry.
                data = null;
            }
            return data;
        }
        /// <summary>
        /// ファイルへ出力する。
        /// </summary>
        /// <param name="fname"></param>
        public void Export(string fname)
        {
            int x, y;
            // FileMode.Create overwrites an existing file of the same name.
            System.IO.FileStream wfs = new System.IO.FileStream(fname, System.IO.FileMode.Create);
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(wfs);

            try
            {
                for (y = 0; y < Y; y++)
                {
                    for (x = 0; x < X; x++)
                    {
                        // BinaryWriter writes each ushort as two little-endian bytes, row after
                        // row, with no header, matching what Import reads.
                        bw.Write(img[x + y * X]);
                    }
                }
            }
            finally
            {
                // Closed also when a write fails, so the file is not left open.
                bw.Close();
                wfs.Close();
            }
        }

		/// <summary>
		/// ファイルサイズから画像サイズを判定する（2011/01/14　追加：大きなファイルに対応できるように）
		/// </summary>
		/// <param name="fname"></param>
		/// <returns></returns>
        private int[] CheckImageSize(string fname)
        {
            int head1, head2;
            head1 = 0;

			// 返すもの
            int[] head = new int[2];

            System.IO.FileInfo file = new System.IO.FileInfo(fname);
            double hosei;

            // Known byte counts map to fixed sizes at two bytes per pixel; for example, 640*480*2
            // = 614400.
            switch (file.Length)
            {

                case 2949120:
					// 1920x768 
                    head1 = 1920;
                    head2 = 768;
                    break;
                case 3080000:
					// 1400x1100(1540x1210) 
                    head1 = 1400;
                    head2 = 1100;
                    break;
                case 12320000:
					// 2800x2200(3080x2420) 
                    head1 = 2800;
                    head2 = 2200;
                    break;
                case 11648000:
					// 2800x2080(3080x2248) 
                    head1 = 2800;
                    head2 = 2080;
                    break;
                case 320000:
					// 400x400 
                    head1 = 400;
                    head2 = 400;
                    break;
                case 720000:
					// 600x600 
                    head1 = 600;
                    head2 = 600;
                    break;
                case 614400:
					// 640x480 
                    head1 = 640;
                    head2 = 480;
                    break;
                case 8192:
					// 64x64 
                    head1 = 64;
                    head2 = 64;
                    break;
                case 32768:
					// 128x128 
                    head1 = 128;
                    head2 = 128;
                    break;

                // Any other length is taken as a square image if half the length is a perfect
                // square. For example, 524288 bytes give 262144 pixels and a 512x512 image;
                // otherwise the size is 0x0.
                default://	2011/01/14 追加
					// 画素数（1画素2バイト）
                    hosei = file.Length / 2.0;
                    // 開平
                    hosei = Math.Sqrt(hosei);

					// 正方形画像の場合のみ
                    if (hosei == (int)hosei)
                    {
						// 横軸のピクセル数と縦軸のピクセル数
                        head1 = head2 = (int)hosei;
                    }
                    else
                    {
                        head1 = head2 = 0;
                    }
                    break;
            }
            
			// 返す変数をセット
			head[0] = head1;
            head[1] = head2;
            
			// 返す
			return (head);
        }
        /// <summary>
        /// ファイルから読み込む
        /// </summary>
        /// <param name="fname">ファイル名</param>
        public void Import(string fname)
        {
            int[] head;
			// 拡張子
            string extention = System.IO.Path.GetExtension(fname).ToLower();
            // Only the .raw extension is read, in any letter case; for other names the object
            // keeps its defaults.
            if (extention == ".raw")
            {
                head = CheckImageSize(fname);
                Import(fname, head[0], head[1]);

            }
        }
        /// <summary>
        /// ファイルから読み込む（サイズ指定バージョン）
        /// </summary>
        /// <param name="fname"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void Import(string fname, int x, int y)
        {
            int index;

            X = x;
            Y = y;
            Comment = "";
            // Allocates before opening the file, so X and Y change even if the open then fails.
            img = new ushort[X * Y];

            System.IO.FileStream fs = new System.IO.FileStream(fname, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            System.IO.BinaryReader br = new System.IO.BinaryReader(fs);
            try
            {
                // Reads from the first byte, since the raw format has no header.
                fs.Seek(0, System.IO.SeekOrigin.Begin);
                for (index = 0; index < X * Y; index++)
                {
                    // Throws if the file holds fewer than X * Y 16-bit values; the file is closed
                    // all the same.
                    img[index] = br.ReadUInt16();
                }
            }
            finally
            {
                br.Close();
                fs.Close();
            }
        }
    }
}
