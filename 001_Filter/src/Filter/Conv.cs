/*
 * Smooths images with a separable Gaussian blur. The public Mat overloads take widths as full
 * width at half maximum and build two normalised 1-D kernels from them. They mirror-pad each
 * column and then each row, and convolve it through the private Do. The centred part of each
 * result is written back in place over a copy of the input. Do performs full linear convolution by
 * running the FIR overload of Filter_Do over a zero-padded copy of the longer array. The ushort
 * versions round back to ushort after each pass, and the CImage overload wraps the result in a new
 * image of the same size.
 */
using System;
using System.Collections.Generic;

namespace Filter
{
    /// <summary>
    /// 畳み込み積分を行うクラス
    /// </summary>
    public class Conv
    {
        public Conv()
        {
        }

        /// <summary>
        /// 2つの配列aとbの畳み込み
        /// </summary>
        /// <param name="a">配列1</param>
        /// <param name="b">配列2</param>
        /// <returns>畳み込み結果の配列</returns>
        static private double[] Do(double[] a, double[] b)
        {
            // Full convolution of lengths m and n gives m + n − 1 samples; for example, lengths 5
            // and 3 give 7.
            int apsize = a.Length;
            int bpsize = b.Length;

            double[] c = new double[apsize + bpsize - 1];
            double[] tmpFlat = new double[apsize + bpsize - 1];
            tmpFlat.Initialize();

            // Convolution gives the same result whichever array serves as taps. The longer one is
            // copied into the front of the zero-filled buffer and the shorter becomes the taps, so
            // the FIR loop reads zeros past the data. Equal lengths take the second branch.
            if (apsize > bpsize)
            {
                if (bpsize > 0)
                {
                    a.CopyTo(tmpFlat, 0);
                }
                c = Filter_Do(b, 1, tmpFlat);
            }
            else
            {
                if (apsize > 0)
                {
                    b.CopyTo(tmpFlat, 0);
                }
                c = Filter_Do(a, 1, tmpFlat);
            }

            return c;
        }

        /// <summary>
        /// 画像データに対しガウシアンフィルタを掛ける(画素データがusgは、変換が行われます)
        /// </summary>
        /// <param name="img">入力画像</param>
        /// <param name="sx">標準偏差</param>
        /// <returns>ガウシアンフィルタ処理後の画像</returns>
        static public NSDataSet.CImage Mat(ref NSDataSet.CImage img, double sx)
        {
            // The returned image gets the input's width and height through MemoryAlloc, and then
            // its pixel array is replaced by the blurred copy. img itself is only read.
            NSDataSet.CImage image = new NSDataSet.CImage();
            image.MemoryAlloc(img.X, img.Y,"");
            image.img = Mat(ref img.img, img.X, img.Y, sx);
            return image;
        }

        /// <summary>
        /// ガウシアンフィルタを配列に掛ける
        /// </summary>
        /// <param name="img">入力配列</param>
        /// <param name="X">入力配列のX方向長さ</param>
        /// <param name="Y">入力配列のY方向長さ</param>
        /// <param name="sx">標準偏差</param>
        /// <returns>ガウシアンフィルタ処理後の配列</returns>
        static public ushort[] Mat(ref ushort[] img, int X, int Y, double sx)
        {
            // The same width is used for both kernels.
            return Mat(img, X, Y, sx, sx);
        }
        /// <summary>
        /// ガウシアンフィルタを配列に掛ける
        /// </summary>
        /// <param name="img">入力配列</param>
        /// <param name="X">入力配列のX方向長さ</param>
        /// <param name="Y">入力配列のY方向長さ</param>
        /// <param name="sx">標準偏差</param>
        /// <returns>ガウシアンフィルタ処理後の配列</returns>
        static public double[] Mat(ref double[] img, int X, int Y, double sx)
        {
            // The same width is used for both kernels.
            return Mat(img, X, Y, sx, sx);
        }
        /// <summary>
        /// ガウシアンフィルタを配列に掛ける
        /// </summary>
        /// <param name="img">入力配列</param>
        /// <param name="X">入力配列のX方向長さ</param>
        /// <param name="Y">入力配列のY方向長さ</param>
        /// <param name="sx">X方向標準偏差</param>
        /// <param name="sy">Y方向標準偏差</param>
        /// <returns>ガウシアンフィルタ処理後の配列</returns>
        static public double[] Mat(double[] img, int X, int Y, double sx, double sy)
        {
            int sizeX, sizeY, sizeXover, sizeYover;
            // All work is done on a copy, so img is only read, and the copy is what gets returned.
            double[] matInput = new double[Y * X];
            for (int i = 0; i < X * Y; i++) matInput[i] = img[i];
            sx = Math.Abs(sx);  // 絶対値を取る
            sy = Math.Abs(sy);
            sizeY = Y;

            sizeX = X;

            // The widths are treated as full width at half maximum and turned into standard
            // deviations by dividing by sqrt(8 ln 2) ≈ 2.355. Example: 4.71 gives σ ≈ 2.0.
            sx = sx / Math.Sqrt(8 * Math.Log(2.0));
            sy = sy / Math.Sqrt(8 * Math.Log(2.0));

            // X軸(行方向)に対するガウシアンフィルタの生成
            sizeXover = System.Convert.ToInt32(Math.Min(Math.Ceiling(3 * sx), sizeY));
            // The kernel built from sx is run down the columns. Its radius is ceil(3σ), capped at
            // the image height so the mirror padding never reflects past the column. Example: σ =
            // 2.0 gives radius 6 and 13 taps.
            double[] gausF_tmpX1 = new double[sizeXover * 2 + 1];
            double[] gausF_x = new double[gausF_tmpX1.Length];

            double tmpTotalX = 0;
            for (int i = 0; i < gausF_tmpX1.Length; i++)
            {
                gausF_tmpX1[i] = -sizeXover + i;
                // The centre tap is 1 also for a width of 0, which then leaves the signal as is.
                gausF_x[i] = (gausF_tmpX1[i] == 0) ? 1 : Math.Exp(-gausF_tmpX1[i] * gausF_tmpX1[i] / (2 * sx * sx));
                tmpTotalX = tmpTotalX + gausF_x[i];
            }
            for (int i = 0; i < gausF_x.Length; i++)
            {
                gausF_x[i] = gausF_x[i] / tmpTotalX;	// 総和1に正規化
            }

            // Y軸(列方向)に対するガウシアンフィルタの生成
            sizeYover = System.Convert.ToInt32(Math.Min(Math.Ceiling(3 * sy), sizeX));
            // The kernel built from sy is run along the rows, so its radius is capped at the image
            // width instead.
            double[] gausF_tmpY1 = new double[sizeYover * 2 + 1];
            double[] gausF_y = new double[gausF_tmpY1.Length];

            double tmpTotalY = 0;
            for (int i = 0; i < gausF_tmpY1.Length; i++)
            {
                gausF_tmpY1[i] = -sizeYover + i;
                gausF_y[i] = (gausF_tmpY1[i] == 0) ? 1 : Math.Exp(-gausF_tmpY1[i] * gausF_tmpY1[i] / (2 * sy * sy));
                tmpTotalY = tmpTotalY + gausF_y[i];
            }
            for (int i = 0; i < gausF_y.Length; i++)
            {
                gausF_y[i] = gausF_y[i] / tmpTotalY;	// 総和1に正規化
            }

            if (Y > 1)
            {
                double[] ArrayCol = new double[Y];						// 注目ピクセル列
                // ArrayTmp holds one column padded by r samples at each end, N + 2r long.
                // Convolving it with 2r + 1 taps gives N + 4r values. The value centred on
                // original sample y sits at index y + 2r, and that is what gets written back.
                // Example: with r = 2, y = 0 reads index 4.
                double[] ArrayTmp = new double[ArrayCol.Length + sizeXover * 2];	// 処理待ちピクセル列

                for (int x = 0; x < X; x++)
                {
                    // matInputから列データを配列Colに抽出する
                    for (int y = 0; y < Y; y++)
                    {
                        ArrayCol[y] = matInput[x + y * X];
                        ArrayTmp[y + sizeXover] = ArrayCol[y];
                    }

                    // 配列colの端をコピーし配列tmpに格納する			
                    for (int i = 0; i < sizeXover; i++)
                    {
                        // The column is reflected with its edge sample repeated: for r = 2,
                        // c0..cN-1 becomes c1 c0 c0 … cN-1 cN-1 cN-2. Because r never exceeds N,
                        // every read stays inside the column.
                        ArrayTmp[i] = ArrayCol[sizeXover - 1 - i];
                        ArrayTmp[ArrayTmp.Length - 1 - sizeXover + 1 + i] = ArrayCol[sizeY - 1 - i];
                    }

                    // 畳み込みをガウシアンフィルタのデータ配列で行い、配列tmpへ格納する
                    double[] tmpFlat1 = Do(ArrayTmp, gausF_x);

                    // 配列tmpから元画像の大きさの値を取りだし、matInputへ格納する	
                    for (int y = 0; y < Y; y++)
                        matInput[x + y * X] = tmpFlat1[y + 2 * sizeXover];
                }

                // X軸方向に掛ける

                if (X > 1)
                {
                    // The row pass reads the column-filtered values from matInput, so the two 1-D
                    // passes together give the 2-D blur. ArrayTmp is reallocated because the row
                    // length and the sy radius differ from the column case.
                    double[] ArrayRow = new double[X];

                    ArrayTmp = new double[ArrayRow.Length + sizeYover * 2];

                    for (int y = 0; y < Y; y++)
                    {
                        //注目ピクセル行をimgoutから抽出し、配列rowに格納
                        for (int x = 0; x < X; x++)
                        {
                            ArrayRow[x] = matInput[x + y * X];
                            ArrayTmp[x + sizeYover] = ArrayRow[x];
                        }

                        //配列rowの端をコピーし配列tmpに格納する
                        for (int i = 0; i < sizeYover; i++)
                        {
                            // Rows get the same edge reflection as columns, which stays in bounds
                            // because the row radius is capped at the width.
                            ArrayTmp[i] = ArrayRow[sizeYover - 1 - i];
                            ArrayTmp[ArrayTmp.Length - 1 - sizeYover + 1 + i] = ArrayRow[sizeX - 1 - i];
                        }

                        //畳み込みをガウシアンフィルタのデータ配列で行い、配列tmpへ格納する
                        double[] tmpFlat2 = Do(ArrayTmp, gausF_y);

                        //配列tmpから元画像の大きさの値を取りだし、imngoutへ格納する	
                        for (int x = 0; x < X; x++)
                            matInput[x + y * X] = tmpFlat2[x + 2 * sizeYover];
                    }
                }
            }
            return matInput;
        }
        /// <summary>
        /// ガウシアンフィルタを配列に掛ける
        /// </summary>
        /// <param name="img">入力配列</param>
        /// <param name="X">入力配列のX方向長さ</param>
        /// <param name="Y">入力配列のY方向長さ</param>
        /// <param name="sx">X方向標準偏差</param>
        /// <param name="sy">Y方向標準偏差</param>
        /// <returns>ガウシアンフィルタ処理後の配列</returns>
        static public ushort[] Mat(ushort[] img, int X, int Y, double sx, double sy)
        {

            int sizeX, sizeY, sizeXover, sizeYover;
            // This follows the same steps as the double overload. The difference is that each pass
            // stores its result through Convert.ToUInt16, which rounds to the nearest integer with
            // halves going to even. The row pass therefore starts from rounded column values.
            ushort[] matInput = new ushort[Y * X];
            for (int i = 0; i < X * Y; i++) matInput[i] = img[i];
            sx = Math.Abs(sx);  // 絶対値を取る
            sy = Math.Abs(sy);
            sizeY = Y;

            sizeX = X;

            sx = sx / Math.Sqrt(8 * Math.Log(2.0));
            sy = sy / Math.Sqrt(8 * Math.Log(2.0));

            // X軸(行方向)に対するガウシアンフィルタの生成
            sizeXover = System.Convert.ToInt32(Math.Min(Math.Ceiling(3 * sx), sizeY));
            // As in the double overload, this kernel runs down the columns with its radius capped
            // at the height; its length is 2r + 1.
            double[] gausF_tmpX1 = new double[sizeXover * 2 + 1];
            double[] gausF_x = new double[gausF_tmpX1.Length];

            double tmpTotalX = 0;
            for (int i = 0; i < gausF_tmpX1.Length; i++)
            {
                gausF_tmpX1[i] = -sizeXover + i;
                // The centre tap is 1 also for a width of 0, which then leaves the signal as is.
                gausF_x[i] = (gausF_tmpX1[i] == 0) ? 1 : Math.Exp(-gausF_tmpX1[i] * gausF_tmpX1[i] / (2 * sx * sx));
                tmpTotalX = tmpTotalX + gausF_x[i];
            }
            for (int i = 0; i < gausF_x.Length; i++)
            {
                gausF_x[i] = gausF_x[i] / tmpTotalX;	// 総和1に正規化
            }

            // Y軸(列方向)に対するガウシアンフィルタの生成
            sizeYover = System.Convert.ToInt32(Math.Min(Math.Ceiling(3 * sy), sizeX));
            double[] gausF_tmpY1 = new double[sizeYover * 2 + 1];
            double[] gausF_y = new double[gausF_tmpY1.Length];

            double tmpTotalY = 0;
            for (int i = 0; i < gausF_tmpY1.Length; i++)
            {
                gausF_tmpY1[i] = -sizeYover + i;
                gausF_y[i] = (gausF_tmpY1[i] == 0) ? 1 : Math.Exp(-gausF_tmpY1[i] * gausF_tmpY1[i] / (2 * sy * sy));
                tmpTotalY = tmpTotalY + gausF_y[i];
            }
            for (int i = 0; i < gausF_y.Length; i++)
            {
                gausF_y[i] = gausF_y[i] / tmpTotalY;	// 総和1に正規化
            }

            if (Y > 1)
            {
                double[] ArrayCol = new double[Y];						// 注目ピクセル列
                // The layout is the same as in the double overload: the padded column is N + 2r
                // long, and output y is read from index y + 2r of the convolution.
                double[] ArrayTmp = new double[ArrayCol.Length + sizeXover * 2];	// 処理待ちピクセル列

                for (int x = 0; x < X; x++)
                {
                    // matInputから列データを配列Colに抽出する
                    for (int y = 0; y < Y; y++)
                    {
                        ArrayCol[y] = matInput[x + y * X];
                        ArrayTmp[y + sizeXover] = ArrayCol[y];
                    }

                    // 配列colの端をコピーし配列tmpに格納する			
                    for (int i = 0; i < sizeXover; i++)
                    {
                        ArrayTmp[i] = ArrayCol[sizeXover - 1 - i];
                        ArrayTmp[ArrayTmp.Length - 1 - sizeXover + 1 + i] = ArrayCol[sizeY - 1 - i];
                    }

                    // 畳み込みをガウシアンフィルタのデータ配列で行い、配列tmpへ格納する
                    double[] tmpFlat1 = Do(ArrayTmp, gausF_x);

                    // 配列tmpから元画像の大きさの値を取りだし、matInputへ格納する	
                    for (int y = 0; y < Y; y++)
                        matInput[x + y * X] = Convert.ToUInt16(tmpFlat1[y + 2 * sizeXover]);
                }

                // X軸方向に掛ける

                if (X > 1)
                {
                    // The rows are filtered from the already rounded column results, and each row
                    // value is rounded again when stored.
                    double[] ArrayRow = new double[X];

                    ArrayTmp = new double[ArrayRow.Length + sizeYover * 2];

                    for (int y = 0; y < Y; y++)
                    {
                        //注目ピクセル行をimgoutから抽出し、配列rowに格納
                        for (int x = 0; x < X; x++)
                        {
                            ArrayRow[x] = matInput[x + y * X];
                            ArrayTmp[x + sizeYover] = ArrayRow[x];
                        }

                        //配列rowの端をコピーし配列tmpに格納する
                        for (int i = 0; i < sizeYover; i++)
                        {
                            ArrayTmp[i] = ArrayRow[sizeYover - 1 - i];
                            ArrayTmp[ArrayTmp.Length - 1 - sizeYover + 1 + i] = ArrayRow[sizeX - 1 - i];
                        }

                        //畳み込みをガウシアンフィルタのデータ配列で行い、配列tmpへ格納する
                        double[] tmpFlat2 = Do(ArrayTmp, gausF_y);

                        //配列tmpから元画像の大きさの値を取りだし、imngoutへ格納する	
                        for (int x = 0; x < X; x++)
                            matInput[x + y * X] = Convert.ToUInt16(tmpFlat2[x + 2 * sizeYover]);
                    }
                }
            }

            return matInput;
        }
        /// <summary>
        /// IIRフィルタ
        /// </summary>
        static private double[] Filter_Do(double[] b, double[] a, double[] x)
        {
            double[] tmp = new double[x.Length];

            tmp[0] = b[0] * x[0];

            for (int i = 1; i < tmp.Length; i++)
            {
                tmp[i] = 0;
                for (int j = 0; j < i + 1; j++)
                {
                    if (a.Length > j)
                    {
                        tmp[i] = tmp[i] + b[j] * x[i - j] - a[j] * tmp[i - j];
                    }
                    else
                    {
                        tmp[i] = tmp[i] + b[j] * x[i - j];
                    }
                }
                tmp[i] = tmp[i] / a[0];
            }

            return tmp;
        }
        /// <summary>
        /// FIRフィルタ
        /// </summary>
        static private double[] Filter_Do(double[] b, Int32 a, double[] x)
        {
            double[] tmp = new double[x.Length];

            // Computes y[i] = Σ b[j]·x[i−j] for j from 0 to min(i, b.Length − 1), giving an output
            // as long as x. With x zero-padded by Do, this is full convolution. b must hold at
            // least one tap. Example: b = {1, 1} and x = {1, 2, 0} give {1, 3, 2}.
            tmp[0] = b[0] * x[0];

            for (int i = 1; i < tmp.Length; i++)
            {
                tmp[i] = 0;
                // The loop runs j up to i, but only the first b.Length taps add anything.
                for (int j = 0; j <= i; j++)
                {
                    if (b.Length > j)
                    {
                        tmp[i] = tmp[i] + b[j] * x[i - j];
                    }

                }
            }

            return tmp;
        }
    }
}
