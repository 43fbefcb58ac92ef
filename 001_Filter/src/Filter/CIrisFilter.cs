/*
 * Builds an iris-filter (gradient convergence) image from a 16-bit grey image. Do first fills
 * horizontal and vertical derivative arrays with Operator, using one of four kernels chosen by a
 * flag. IrisFilter then measures, for each pixel, how strongly the derivatives along eight
 * directions point back toward it over radii R_min..R_max, and Copycoin scales that result to
 * 0..65535. The direction tables Cos_Tbl and Sin_Tbl are static state shared by all calls, and
 * Init must fill them before IrisFilter reads them; Do does this on first use. gradient_h and
 * gradient_v reuse Operator with the 5x5 flag to return a contrast-stretched derivative image.
 */
using System;
using NSDataSet;


/***********************************************
*	虹彩画像生成フィルター
***********************************************/
namespace Filter
{
    /// <summary>
    /// 虹彩画像生成フィルター
    /// </summary>
    public class CIrisFilter
    {
        /// <summary>
        /// 各種係数テーブル
        /// </summary>
        static double[] Cos_Tbl = new double[8];
        /// <summary>
        /// Together with Cos_Tbl, holds the negated cosine and sine of the eight directions 0°,
        /// 45°, ..., 315°; both stay all zero until Init runs.
        /// </summary>
        static double[] Sin_Tbl = new double[8];
        /// <summary>
        /// 各種係数テーブル作成
        /// </summary>
        public static void Init()
        {
            GC.Collect();

            for (int i = 0; i < 8; i++)
            {
                // Negated, so that the sample point i - r*Cos_Tbl[m] moves outward along direction
                // m; entry 0 becomes -1, which lets Do treat a zero entry 0 as not yet filled.
                Cos_Tbl[i] = -Math.Cos(Math.PI * i * 2.0 / 8.0);
                Sin_Tbl[i] = -Math.Sin(Math.PI * i * 2.0 / 8.0);
            }
        }

        /// <summary>
        /// 虹彩画像の生成
        /// </summary>
        /// <param name="InputCImage">入力画像</param>
        /// <param name="OperatorFlag">オペレータ タイプ種別</param>
        /// <param name="R_min">オペレータ適用半径下端</param>
        /// <param name="R_max">オペレータ適用半径上限</param>
        /// <returns>出力画像</returns>
        public static CImage Do(ref CImage InputCImage, int OperatorFlag, int R_min, int R_max)
        {
            int N;
            ushort[] us_img;
            ushort[] us_img2;
            double[] dbl_hori;
            double[] dbl_vert;
            CImage Output_Cimage = new CImage();
            // After Init, Cos_Tbl[0] is -1, so this calls Init only while the tables still hold
            // their default zeros.
            if ((Cos_Tbl[0] == 0) && (Sin_Tbl[0] == 0))
                Init();

            //虹彩の粗密を規定する値
            N = 8;

            //画像情報取得
            us_img = InputCImage.img;
            int X = InputCImage.X;
            int Y = InputCImage.Y;

            // 出力画像
            us_img2 = new ushort[X * Y];
            
            // ソーベル演算子
            dbl_hori = new double[X * Y];
            dbl_vert = new double[X * Y];

            // Operator fills dbl_hori and dbl_vert with per-pixel horizontal and vertical
            // derivatives; IrisFilter then reads them with N = 8 directions, one per table entry,
            // so N must not exceed 8.
            Operator(ref us_img, X, Y, dbl_hori, dbl_vert, OperatorFlag);

            // 虹彩キャスト
            IrisFilter(ref us_img2, dbl_hori, dbl_vert, X, Y, R_min, R_max, N);

            // The input image is left unchanged; the output is a new image of the same size
            // holding the convergence values scaled to 0..65535.
            Output_Cimage.img = us_img2;
            Output_Cimage.X = X;
            Output_Cimage.Y = Y;
            Output_Cimage.Comment = "IrisFilter";
            return Output_Cimage;
        }

        /// <summary>
        /// オペレータ実装
        /// </summary>
        /// <param name="us_temp">元画像</param>
        /// <param name="X">画像の横幅</param>
        /// <param name="Y">画像の縦幅</param>
        /// <param name="hori">横微分</param>
        /// <param name="vert">縦微分</param>
        /// <param name="OperatorFlag">オペレータ 実装タイプ</param>
        public static void Operator(ref ushort[] us_temp, int X, int Y, double[] hori, double[] vert, int OperatorFlag)
        {

            // ソーベル演算子
            double[,] SobelH = 
				{
					{-1, 0, 1},
					{-1, 0, 1}, 
					{-1, 0, 1}
				};
            double[,] SobelV =
            	{
					{-1, -1, -1},
					{0, 0, 0}, 
					{1, 1, 1}
				};

            // プレヴィット演算子
            double[,] PrevittH =
				{
					{-1,  0,  1},
					{-2,  0,  2},
					{-1,  0,  1}
				};
            double[,] PrevittV = 
				{
					{-1, -2, -1},
					{ 0,  0,  0},
					{ 1,  2,  1}
				};

            // ロバーツ演算子
            double[,] RobertsH = {
                                     { 0,  1,  1},
                                     {-1,  0,  1},
                                     {-1, -1,  0}
                                 };
            double[,] RobertsV =	{   
                                     {-1, -1,  0},
                                     {-1,  0,  1}, 
                                     { 0,  1,  1}
                                 };

            double[,] opeH, opeV;
            double han;
            int x, y, i, j;
            y = x = 0;

            opeH = new double[3, 3];
            opeV = new double[3, 3];

            // Flags 0, 1 and 2 pick a 3x3 kernel pair and flag 3 uses the fixed 5x5 sums below;
            // for any other flag opeH and opeV stay all-zero 3x3 arrays, so the 3x3 loop writes 0
            // everywhere.
            switch (OperatorFlag)
            {
                case 0:
                    opeH = SobelH;
                    opeV = SobelV;
                    break;
                case 1:
                    opeH = PrevittH;
                    opeV = PrevittV;
                    break;
                case 2:
                    opeH = RobertsH;
                    opeV = RobertsV;
                    break;
            }


            // han is √2; flags 2 and 3 multiply by 1/√2 to rotate their diagonal responses by 45°
            // into horizontal and vertical components.
            han = Math.Sqrt(2.0);
            //0で初期化
            for (y = 0; y < X * Y; y++)
            {
                // x is still 0 here, so the index is just y and the loop clears all X*Y entries;
                // border pixels skipped by the loops below keep this 0.
                hori[x * X + y] = vert[x * X + y] = 0.0;
            }

            // オペレータ 実装分岐
            if (OperatorFlag != 3)
            {
                // x walks rows and y walks columns (index x*X + y), skipping a one-pixel border so
                // every 3x3 neighbour lies inside the image.
                for (x = 1; x < Y - 1; x++)
                {
                    for (y = 1; y < X - 1; y++)
                    {
                        double s_x = 0.0, s_y = 0.0;

                        for (i = -1; i < 2; i++)
                        {
                            for (j = -1; j < 2; j++)
                            {

                                // Kernel row i+1 is applied to image row x+i and kernel column j+1
                                // to image column y+j, which is a correlation rather than a
                                // flipped convolution.
                                s_x += (us_temp[(x + i) * X + (y + j)] * opeH[i + 1, j + 1]);
                                s_y += (us_temp[(x + i) * X + (y + j)] * opeV[i + 1, j + 1]);

                            }
                        }
                        // The flag 2 kernels respond along the two diagonals, so the pair is
                        // rotated: hori = (s_x + s_y)/√2 and vert = (-s_x + s_y)/√2. For example,
                        // s_x = 2 and s_y = 0 give hori ≈ 1.414 and vert ≈ -1.414.
                        if (OperatorFlag == 2)
                        {
                            hori[x * X + y] = 1.0 / han * s_x + 1.0 / han * s_y;
                            vert[x * X + y] = -1.0 / han * s_x + 1.0 / han * s_y;
                        }
                        else
                        {
                            hori[x * X + y] = s_x;
                            vert[x * X + y] = s_y;
                        }
                    }
                }
            }
            else
            {
                // 範囲をずらしている
                for (x = 2; x < Y - 2; x++)
                {
                    // Flag 3 reaches two pixels away, so a two-pixel border is skipped (rows and
                    // columns 2 to size-3) and left at 0.
                    for (y = 2; y < X - 2; y++)
                    {
                        // s_x adds six pixels on the upper-right side and subtracts the six
                        // mirrored pixels on the lower-left; s_y does the same for lower-right
                        // minus upper-left. The centre's right neighbour counts as positive and
                        // its left neighbour as negative in both sums.
                        double s_x = 0.0, s_y = 0.0;

                        //左辺値
                        s_x = us_temp[(x - 2) * X + (y + 2)] +
                            us_temp[(x - 2) * X + (y + 1)] +
                            us_temp[(x - 1) * X + (y + 2)] +
                            us_temp[(x - 1) * X + (y + 1)] +
                            us_temp[(x) * X + (y + 1)] +
                            us_temp[(x - 1) * X + (y)]
                            - us_temp[(x + 2) * X + (y - 2)]
                            - us_temp[(x + 1) * X + (y - 2)]
                            - us_temp[(x + 2) * X + (y - 1)]
                            - us_temp[(x + 1) * X + (y - 1)]
                            - us_temp[(x + 1) * X + (y)]
                            - us_temp[(x) * X + (y - 1)];

                        //右辺値
                        s_y = us_temp[(x + 2) * X + (y + 2)] +
                            us_temp[(x + 2) * X + (y + 1)] +
                            us_temp[(x + 1) * X + (y + 2)] +
                            us_temp[(x + 1) * X + (y + 1)] +
                            us_temp[(x) * X + (y + 1)] +
                            us_temp[(x + 1) * X + (y)]
                            - us_temp[(x - 2) * X + (y - 2)]
                            - us_temp[(x - 2) * X + (y - 1)]
                            - us_temp[(x - 1) * X + (y - 2)]
                            - us_temp[(x - 1) * X + (y - 1)]
                            - us_temp[(x - 1) * X + (y)]
                            - us_temp[(x) * X + (y - 1)];

                        // Applies the same 45° rotation as flag 2, turning the two diagonal sums
                        // into horizontal and vertical components.
                        hori[x * X + y] = 1.0 / han * s_x + 1.0 / han * s_y;
                        vert[x * X + y] = -1.0 / han * s_x + 1.0 / han * s_y;
                    }
                }
            }
        }


        /// <summary>
        /// 微分オペレータを用いて画像の勾配を算出し、画素値算出後画像化
        /// </summary>
        /// <param name="InputCImage"></param>
        /// <returns></returns>
        public static CImage gradient_h(ref CImage InputCImage)
        {
            double minX, maxX;
            double s_xhensa;

            ushort[] us_img;
            ushort[] output_img;
            double[] dbl_hori;
            double[] dbl_vert;

            //画像情報取得
            us_img = InputCImage.img;
            int X = InputCImage.X;
            int Y = InputCImage.Y;
            CImage Output_Cimage = new CImage();
            // 出力画像
            output_img = new ushort[X * Y];
            // ソーベル演算子
            dbl_hori = new double[X * Y];
            dbl_vert = new double[X * Y];

            // Always uses the flag 3 operator, whatever operator Do was given, and keeps only the
            // horizontal result.
            Operator(ref us_img, X, Y, dbl_hori, dbl_vert, 3);
            // Min and max are taken over every pixel, including the zeroed border, so 0 always
            // lies inside the range.
            minX = maxX = dbl_hori[0];

            for (int count = 0; count < X * Y; ++count)
            {
                if (maxX < dbl_hori[count])
                    maxX = dbl_hori[count];
                if (minX > dbl_hori[count])
                    minX = dbl_hori[count];
            }

            for (int count = 0; count < X * Y; ++count)
            {
                s_xhensa = dbl_hori[count];
                // Stretches [minX, maxX] linearly onto 0..65535 and floors the result. For
                // example, minX = -10, maxX = 30 and a value of 10 give 20 * 65535 / 40 = 32767.5,
                // which is stored as 32767.
                output_img[count] = (ushort)(Math.Floor((s_xhensa - minX) * 65535 / (maxX - minX)));
            }
            
            Output_Cimage.img = output_img;
            Output_Cimage.X = X;
            Output_Cimage.Y = Y;
            Output_Cimage.Comment = "Gradient_h";
            return Output_Cimage;
        }

        /// <summary>
        /// 微分オペレータを用いて画像の勾配を算出し、画素値算出後画像化
        /// </summary>
        /// <param name="InputCImage"></param>
        /// <returns></returns>
        public static CImage gradient_v(ref CImage InputCImage)
        {
            double minY, maxY;
            double s_xhensa;

            ushort[] us_img;
            ushort[] output_img;
            double[] dbl_hori;
            double[] dbl_vert;

            //画像情報取得
            us_img = InputCImage.img;
            int X = InputCImage.X;
            int Y = InputCImage.Y;

            CImage Output_Cimage = new CImage();
            // 出力画像
            output_img = new ushort[X * Y];
            // ソーベル演算子
            dbl_hori = new double[X * Y];
            dbl_vert = new double[X * Y];

            // Uses the same flag 3 operator as gradient_h, but keeps the vertical result and
            // stretches it the same way.
            Operator(ref us_img, X, Y, dbl_hori, dbl_vert, 3);
            minY = maxY = dbl_vert[0];

            for (int count = 0; count < X * Y; ++count)
            {
                if (maxY < dbl_vert[count])
                    maxY = dbl_vert[count];
                if (minY > dbl_vert[count])
                    minY = dbl_vert[count];
            }

            for (int count = 0; count < X * Y; ++count)
            {
                s_xhensa = dbl_vert[count];
                output_img[count] = (ushort)(Math.Floor((s_xhensa - minY) * 65535 / (maxY - minY)));
            }

            Output_Cimage.img = output_img;
            Output_Cimage.X = X;
            Output_Cimage.Y = Y;
            Output_Cimage.Comment = "Gradient_v";
            return Output_Cimage;
        }


        /// <summary>
        /// Band pass: lerning
        /// R_minとR_maxの差が円の半径
        /// </summary>
        /// <param name="us_img">画像</param>
        /// <param name="hori">横微分</param>
        /// <param name="vert">縦微分</param>
        /// <param name="X">画像の横幅</param>
        /// <param name="Y">画像の縦幅</param>
        /// <param name="R_min">円処理での半径下限</param>
        /// <param name="R_max">円処理での半径上限</param>
        /// <param name="N">探索方向の数</param>
        private static void IrisFilter(ref ushort[] us_img, double[] hori, double[] vert, int X, int Y, int R_min, int R_max, int N)
        {
            int i, j, l, m;
            // One sample for each radius from R_min to R_max.
            int NRAD = R_max - R_min + 1;
            int xx, xi, yi;
            double xd, yd, xf, yf, HA, SS, DD, DL, DX, DY, lTH;
            // Holds one running value per radius; its fixed length of 1000 bounds NRAD, so R_max -
            // R_min + 1 must stay at or below 1000.
            double[] s_arrayL = new double[1000];
            double Th;
            double[] coin = new double[X * Y];

            for (i = 0; i < X * Y; i++)
                coin[i] = 0;

            // coin collects one convergence value per pixel at index j*X + i, where j is the row
            // and i the column.
            for (j = 0; j < Y; j++)
            {
                for (i = 0; i < X; i++)
                {
                    //Thの平均算出ループ
                    for (m = 0; m < N; m++)
                    {

                        // Cleared for each direction because the radius loop can stop early at the
                        // image edge; radii that are not reached then stay 0.
                        for (l = 0; l < NRAD; l++)
                        {
                            s_arrayL[l] = 0.0;
                        }
                        l = 0;

                        Th = 0.0;
                        // (HA, SS) is the negated unit vector of direction m, so (-HA, -SS) points
                        // outward from the pixel and (HA, SS) points back toward it.
                        HA = Cos_Tbl[m];
                        SS = Sin_Tbl[m];

                        // Samples at distances R_min..R_max from pixel (i, j) along direction m,
                        // at (i - xx*HA, j - xx*SS).
                        for (xx = R_min; xx <= R_max; xx++)
                        {
                            //傾きを使って画素値を決定
                            xd = i - xx * HA;
                            yd = j - xx * SS;

                            // The sample must satisfy 0 ≤ xd < X-1 and 0 ≤ yd < Y-1 so that the
                            // four neighbours xi..xi+1, yi..yi+1 used below exist; the first
                            // sample outside ends this direction.
                            if (xd < 0 || xd >= X - 1 || yd < 0 || yd >= Y - 1) //画像の外に出ない処理starting point
                                break;

                            //補完していない画像情報の取得
                            xi = (int)xd;
                            yi = (int)yd;
                            //内挿補間の座標位置の重み
                            xf = xd - xi;
                            yf = yd - yi;

                            // Bilinear interpolation of the derivative at (xd, yd); for example,
                            // with xf = 0.25 and yf = 0, DX is 0.75 of the left pixel plus 0.25 of
                            // the right.
                            DX = (1 - xf) * (1 - yf) * hori[(yi) * X + (xi)] + xf * (1 - yf) * hori[(yi) * X + (xi + 1)] +
                                 xf * yf * hori[(yi + 1) * X + (xi + 1)] + (1 - xf) * yf * hori[(yi + 1) * X + (xi)];

                            DY = (1 - xf) * (1 - yf) * vert[(yi) * X + (xi)] + xf * (1 - yf) * vert[(yi) * X + (xi + 1)] +
                                xf * yf * vert[(yi + 1) * X + (xi + 1)] + (1 - xf) * yf * vert[(yi + 1) * X + (xi)];

                            //微分値の大きさ
                            DL = LEN(DX, DY);

                            // DD is the cosine between the gradient and the vector pointing back
                            // to the centre pixel, in [-1, 1]. It is 1 when the gradient points
                            // straight at the centre and -1 when it points straight away; a zero
                            // gradient counts as 0.
                            if (DL == 0)
                                DD = 0.0;
                            else
                                //微分係数(ベクトル内積から算出)
                                DD = (DX * HA + DY * SS) / (DL);

                            // Th is the running sum over the radii so far, stored at slot l, which
                            // stands for radius R_min + l.
                            Th += DD;
                            s_arrayL[l] = Th;
                            ++l;
                        }

                        // Turns the running sums into means over the first l+1 radii. For example,
                        // DD = 1, 1, 0.5, 0 gives sums 1, 2, 2.5, 2.5, which become means 1, 1,
                        // 0.833, 0.625.
                        for (l = 0; l < NRAD; l++)
                        {
                            s_arrayL[l] = s_arrayL[l] / (l + 1.0);
                        }

                        // Takes the largest mean over all end radii, which is 1 in the example
                        // above. Slots left at 0 because the edge was hit also take part, lifting
                        // the result to at least 0 in that case.
                        lTH = -1.0;
                        for (l = 0; l < NRAD; l++)
                        {
                            if (s_arrayL[l] > lTH)
                                lTH = s_arrayL[l];
                        }
                        coin[(j) * X + (i)] += lTH;
                    }

                    // Mean over the N directions, so the value stays in [-1, 1].
                    coin[(j) * X + (i)] /= N;

                    // Negative convergence is clipped to 0, leaving coin in [0, 1].
                    if (coin[(j) * X + (i)] < 0)
                        coin[(j) * X + (i)] = 0;
                }
            }
            // Writes the scaled values into the caller's output array.
            Copycoin(ref us_img, X, Y, ref coin);
        }

        /// <summary>
        /// coinをus_imgにコピー
        /// </summary>
        /// <param name="us_img">元画像</param>
        /// <param name="X">画像の横幅</param>
        /// <param name="Y">画像の縦幅</param>
        /// <param name="coin">coin元</param>
        private static void Copycoin(ref ushort[] us_img, int X, int Y, ref double[] coin)
        {
            int i, j;

            for (j = 0; j < Y; j++)
            {
                for (i = 0; i < X; i++)
                {
                    // A value of 1 maps to 65535; for example, 0.5 gives 32767.5, which the cast
                    // truncates to 32767.
                    if (coin[j * X + i] > 0.0)
                        us_img[j * X + i] = (ushort)(coin[j * X + i] * 65535.0);
                    else
                        us_img[j * X + i] = 0;
                }
            }
        }

        /// <summary>
        /// Euclidean length of the derivative vector, used to normalise DD into a cosine.
        /// </summary>
        private static double LEN(double x, double y)
        {
            return Math.Sqrt(x * x + y * y);
        }
    }
}
