/*
 * Computes, for each nonzero pixel, its city-block distance to the nearest zero pixel in two
 * raster passes. Zero pixels stay 0. The forward pass takes the minimum of the pixel's value and
 * its left and upper neighbours plus one. The backward pass does the same with the right and lower
 * neighbours. Both passes cap results at 65535.
 */
using System;

namespace Filter
{
    /// <summary>
    /// 距離変換を行うクラス
    /// </summary>
    public class DistanceTransformation
    {
        /// <summary>
        /// 距離変換を行い，結果を出力用画像に格納して返す
        /// </summary>
        /// <param name="input">処理する画像</param>
        /// <returns>距離変換後の画像</returns>
        public static NSDataSet.CImage Do(NSDataSet.CImage input)	// 距離変換
        {
            // 背景の値をゼロ，物体の値をUInt16 の最大値とした画像 distance を生成する
            NSDataSet.CImage distance = new NSDataSet.CImage(input.X, input.Y);
            for (int index = 0; index < input.X * input.Y; ++index)
            {
                if (input.img[index] > 0)
                {
                    // Object pixels start at the largest ushort so that any path through a
                    // neighbour replaces them; background starts at 0 and stays 0.
                    distance.img[index] = ushort.MaxValue;
                }
                else
                {
                    distance.img[index] = 0;
                }
            }

            NSDataSet.CImage signal = new NSDataSet.CImage(input.X, input.Y);

            for (int y_index = 0; y_index < input.Y; ++y_index)
            {
                for (int x_index = 0; x_index < input.X; ++x_index)
                {
                    int dp = distance.GetSignal(x_index, y_index);

                    // signal には現在までの距離が格納されている．
                    int ds0 = signal.GetSignal(x_index - 1, y_index) + 1;	// 左画素への距離
                    int ds1 = signal.GetSignal(x_index, y_index - 1) + 1;	// 上画素への距離
                    int s = Math.Min(Math.Min(dp, ds0), ds1);				// 現在の距離と比較し小さい方を保持
                    if (s > ushort.MaxValue) s = ushort.MaxValue;			// オーバーフロー対策
                    signal.img[x_index + y_index * signal.X] = (ushort)(s);
                }
            }

            // 結果格納画像を生成
            distance = new NSDataSet.CImage(distance.X, distance.Y);
            // Scanning from bottom-right to top-left carries distances leftward and upward.
            // Example, counting only left and right neighbours: a run 0 1 1 1 0 gets 1 2 3 from
            // the forward pass and 1 2 1 after this one.
            for (int y_index = input.Y - 1; y_index >= 0; --y_index)
            {
                for (int x_index = input.X - 1; x_index >= 0; --x_index)
                {
                    int ds = signal.GetSignal(x_index, y_index);
                    // These neighbours were already written in this reverse scan, so they hold
                    // final values.
                    int d0 = distance.GetSignal(x_index + 1, y_index) + 1;
                    int d1 = distance.GetSignal(x_index, y_index + 1) + 1;
                    int d = Math.Min(Math.Min(ds, d0), d1);
                    if (d > ushort.MaxValue) d = ushort.MaxValue;			// オーバーフロー対策
                    distance.img[x_index + y_index * signal.X] = (ushort)(d);
                }
            }

            distance.Comment = "距離変換";
            return distance;
        }
    }
}
