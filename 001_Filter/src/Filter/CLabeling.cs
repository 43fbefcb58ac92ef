/*
 * Gives each 8-connected group of nonzero pixels its own label and measures those groups. Do
 * labels the image in one raster scan, then merges touching labels until none remain, and
 * renumbers the survivors to 1..n. It returns n both as text in Comment and in extra_data.
 * DoRelabel renumbers an already labelled image the same way. CalcCentroidEachLabel takes a
 * labelled image and its label count and returns the mean pixel position of each label, with label
 * k at index k-1.
 */
using NSDataSet;


namespace Filter
{
    /// <summary>
    /// ラベリング処理を行うクラス
    /// </summary>
    public class CLabeling
    {
        /// <summary>
        /// 座標
        /// </summary>
        public struct Point
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// 各ラベルの重心位置を求める
        /// </summary>
        /// <param name="lblimg">ラベリング済み画像</param>
        /// <param name="lbl_num">ラベル数</param>
        /// <returns>各ラベルの重心位置</returns>
        public static Point[] CalcCentroidEachLabel(NSDataSet.CImage lblimg, int lbl_num)
        {
            // The sums are indexed by label minus 1, so every nonzero value in lblimg must lie in
            // 1..lbl_num, or the arrays are indexed out of range.
            Point[] CentralPoint = new Point[lbl_num];

            double[] count = new double[lbl_num];
            double[] y_total = new double[lbl_num];
            double[] x_total = new double[lbl_num];

            for (int y = 0; y < lblimg.Y; ++y)
            {
                for (int x = 0; x < lblimg.X; ++x)
                {
                    int label = lblimg.img[x + y * lblimg.X];
                    if (label != 0)
                    {
                        label--;
                        ++count[label];
                        y_total[label] += y;
                        x_total[label] += x;
                    }
                }
            }
            for (int i = 0; i < lbl_num; i++)
            {
                CentralPoint[i] = new Point();
                // The means are truncated toward zero by the int cast: a label with pixels at x =
                // 2 and x = 3 gets X = 2.5, which is stored as 2.
                CentralPoint[i].X = (int)(x_total[i] / count[i]);
                CentralPoint[i].Y = (int)(y_total[i] / count[i]);
            }

            return CentralPoint;
        }

        /// <summary>
        /// ラベリングを行い，結果を画像に格納して返す
        /// </summary>
        /// <param name="InputCImage">元画像</param>
        /// <returns>ラベリング処理結果格納済み画像</returns>
        public static NSDataSet.CImage Do(ref NSDataSet.CImage InputCImage)
        {
            int i, x, y;
            ushort[] CombinedPixelValue = InputCImage.img;
            int sizeX = InputCImage.X;
            int sizeY = InputCImage.Y;
            NSDataSet.CImage tempCimg = new NSDataSet.CImage();
            ushort[] tmpCombinedPixelValue = new ushort[sizeX * sizeY];
            int[] a = new int[4];
            int tmp1 = 0, tmp2 = 0, max = 0, stop, label = 0, labelCount = 0, count = 0;
            // p holds the working label of each pixel, with 0 for background. Only pixels that
            // have a one-pixel margin are scanned, so the outermost rows and columns of the result
            // are 0 whatever the input holds.
            int[] p = new int[sizeX * sizeY];
            //====初期化====
            for (i = 0; i < sizeX * sizeY; i++)
                p[i] = 0;

            for (y = 1; y < sizeY - 1; y++)
            {
                for (x = 1; x < sizeX - 1; x++)
                {
                    if (CombinedPixelValue[x + y * sizeX] != 0)
                    {
                        // These four neighbours were already visited in this raster scan, and the
                        // first pass never changes a pixel behind it.
                        a[0] = p[(x - 1) + (y - 1) * sizeX]; // a[0] = a
                        a[1] = p[x + (y - 1) * sizeX]; // a[1] = b
                        a[2] = p[(x + 1) + (y - 1) * sizeX]; // a[2] = c
                        a[3] = p[(x - 1) + y * sizeX]; // a[3] = d
                        max = 0; // max = m
                        for (i = 0; i < 4; i++)
                        {
                            if (max < a[i]) max = a[i];
                        }
                        if (max == 0)
                        {	// マスクに0が含まれない場合、新規ラベル
                            // label counts up from 1, so labelCount equals the largest label
                            // handed out in this pass.
                            p[x + y * sizeX] = ++label;
                            labelCount++;
                        }
                        else p[x + y * sizeX] = max;	// 含まれる場合最大値ラベルを注目画素のラベルとし、値はそのまま
                    }
                }
            }
            // Offsets of the pixel to the right and the three pixels below. With the four
            // neighbours scanned above they cover every 8-connected pair of pixels.
            int[] next = { 1, sizeX - 1, sizeX, sizeX + 1 };
            // Each outer pass finds one pair of differing nonzero neighbours and rewrites every
            // pixel of the first label to the second, so that label value disappears. Passes
            // repeat until no such pair is left, so the cost grows with the number of merges times
            // the image size.
            while (true)
            {
                stop = 0;	// ループストップの指標
                for (y = 1; y < sizeY - 1; y++)
                {
                    for (x = 1; x < sizeX - 1; x++)
                    {
                        // Merges one pair of touching labels per outer pass by looking at the
                        // pixel to the right and those below; the loop repeats until no pixel
                        // differs from any of them.
                        foreach (int d in next)
                            if (p[x + y * sizeX] != 0 && p[x + y * sizeX + d] > 0 && p[x + y * sizeX] != p[x + y * sizeX + d])
                            {
                                tmp1 = p[x + y * sizeX];
                                tmp2 = p[x + y * sizeX + d];
                                stop = 1;
                                // Break leaves only the neighbour loop, so the scan goes on and the
                                // last pair found in the image is the one merged.
                                break;
                            }
                    }
                }
                if (stop == 0) break;	// ひとつもヒットしなかったら終了
                for (y = 1; y < sizeY - 1; y++)
                {
                    for (x = 1; x < sizeX - 1; x++)
                    {
                        // Only the interior is rewritten; that is enough because border pixels of
                        // p are always 0.
                        if (p[x + y * sizeX] == tmp1) p[x + y * sizeX] = tmp2;
                    }
                }
            }

            //=====画素値での桁上がりが無いように補正=====
            int roop = labelCount;
            // UFArray maps each old label to its new label. Labels go up to labelCount, so it
            // needs labelCount + 1 slots. Slot 0 is never set, so background keeps mapping to 0.
            int[] UFArray = new int[roop + 1];
            for (y = 0; y < sizeY; y++)
            {
                for (x = 0; x < sizeX; x++)
                {
                    if (p[x + y * sizeX] != 0)
                        UFArray[p[x + y * sizeX]] = p[x + y * sizeX];
                }
            }

            // Merging leaves gaps in the label values, and count tracks how many gaps lie below i,
            // so i moves down by that many. Example: with labels 1, 3 and 4 still used out of 4,
            // label 2 is a gap, so 1→1, 3→2, 4→3, and roop ends at 4 − 1 = 3.
            for (i = 1; i < roop + 1; i++)
            {
                if (UFArray[i] == 0)
                {
                    count++;
                }
                else
                {
                    UFArray[i] = i - count;
                }
            }

            roop = roop - count;

            // This runs over every pixel, border included; a 0 maps through UFArray[0] back to 0.
            for (i = 0; i < sizeX * sizeY; i++)
                p[i] = UFArray[p[i]];
            //=====桁上がり補正終了=====

            for (y = 0; y < sizeY; y++)
            {
                for (x = 0; x < sizeX; x++)
                {
                    tmpCombinedPixelValue[x + y * sizeX] = (ushort)p[x + y * sizeX];
                }
            }
            tempCimg.img = tmpCombinedPixelValue;
            tempCimg.X = sizeX;
            tempCimg.Y = sizeY;
            // The label count goes into both fields; it is the value CalcCentroidEachLabel expects
            // as lbl_num.
            tempCimg.Comment = roop.ToString();
            tempCimg.extra_data = roop;
            return tempCimg;

        }

        /// <summary>
        /// ラベリング後画像の再ラベリングを行い，結果を画像に格納して返す
        /// </summary>
        /// <param name="InputCImage">元画像</param>
        /// <returns>再ラベリング処理結果格納済み画像</returns>
        public static NSDataSet.CImage DoRelabel(ref NSDataSet.CImage InputCImage)
        {
            ushort[] CombinedPixelValue = InputCImage.img;
            int sizeX = InputCImage.X;
            int sizeY = InputCImage.Y;
            NSDataSet.CImage tempCimg = new NSDataSet.CImage();
            ushort[] tmpCombinedPixelValue = new ushort[sizeX * sizeY];

            int roop = 1;

            // ラベルの最大値を求める
            int max_count = 0;
            // The largest value bounds the labels that can be present. An all-zero image leaves
            // max_count at 0, so no pass runs and the count comes out 0.
            for (int x = 0; x < sizeX * sizeY; x++)
                if (max_count < CombinedPixelValue[x])
                    max_count = CombinedPixelValue[x];

            // 飛び飛びラベルを小さい順に詰めて行く
            for (int c = 0; c < max_count; c++)
            {
                int flag = 0;
                for (int x = 0; x < sizeX * sizeY; x++)
                {
                    if (CombinedPixelValue[x] == c + 1)
                    {
                        flag = 1;
                        tmpCombinedPixelValue[x] = (ushort)roop;
                    }
                }
                if (flag == 1) roop++;
            }
            // This removes the final increment, so roop is the number of labels present.
            roop--;

            tempCimg.img = tmpCombinedPixelValue;
            tempCimg.X = sizeX;
            tempCimg.Y = sizeY;
            tempCimg.Comment = roop.ToString();
            tempCimg.extra_data = roop;
            return tempCimg;
        }
    }
}
