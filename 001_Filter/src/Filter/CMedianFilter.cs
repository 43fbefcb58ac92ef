/*
 * Applies a 3×3 median filter. Each interior pixel of the output gets the middle value of itself
 * and its eight neighbours, all read from the unchanged input array. The one-pixel border of the
 * output stays 0 because the scan never reaches it. The result is a new image whose Comment names
 * the filter.
 */
namespace Filter
{
    /// <summary>
    /// 中央値フィルタを行うクラス
    /// </summary>
    public class CMedianFilter
    {
        /// <summary>
        /// 中値フィルタ処理を行い，結果を画像に格納して返す
        /// </summary>
        /// <param name="InputCImage">元画像</param>
        /// <returns>中値フィルタ処理結果格納済み画像</returns>
        public static NSDataSet.CImage Do(ref NSDataSet.CImage InputCImage)
        {
            ushort[] CombinedPixelValue = InputCImage.img;
            int sizeX = InputCImage.X;
            int sizeY = InputCImage.Y;
            NSDataSet.CImage tempCimg = new NSDataSet.CImage();
            ushort[] tmpCombinedPixelValue = new ushort[sizeX * sizeY];

            ushort[] arrInt = new ushort[9];	// 注目画素と周囲8画素格納用
            ushort tmp = 0;

            for (int camIndex_Y = 1; camIndex_Y < sizeY - 1; camIndex_Y++)
            {
                for (int camIndex_X = 1; camIndex_X < sizeX - 1; camIndex_X++)
                {
                    // 注目画素周辺のデータをarrIntに格納
                    arrInt[0] = CombinedPixelValue[((camIndex_X - 1) + (camIndex_Y - 1) * sizeX)];
                    arrInt[1] = CombinedPixelValue[((camIndex_X + 0) + (camIndex_Y - 1) * sizeX)];
                    arrInt[2] = CombinedPixelValue[((camIndex_X + 1) + (camIndex_Y - 1) * sizeX)];
                    arrInt[3] = CombinedPixelValue[((camIndex_X - 1) + (camIndex_Y + 0) * sizeX)];
                    arrInt[4] = CombinedPixelValue[((camIndex_X + 0) + (camIndex_Y + 0) * sizeX)];
                    arrInt[5] = CombinedPixelValue[((camIndex_X + 1) + (camIndex_Y + 0) * sizeX)];
                    arrInt[6] = CombinedPixelValue[((camIndex_X - 1) + (camIndex_Y + 1) * sizeX)];
                    arrInt[7] = CombinedPixelValue[((camIndex_X + 0) + (camIndex_Y + 1) * sizeX)];
                    arrInt[8] = CombinedPixelValue[((camIndex_X + 1) + (camIndex_Y + 1) * sizeX)];

                    // 値の小さい順に並び替え
                    for (int loopCount = 0; loopCount < 8; loopCount++)
                    {
                        for (int swapIndex = 0; swapIndex < 8; swapIndex++)
                        {
                            if (arrInt[swapIndex + 1] < arrInt[swapIndex])
                            {
                                tmp = arrInt[swapIndex + 1];
                                arrInt[swapIndex + 1] = arrInt[swapIndex];
                                arrInt[swapIndex] = tmp;
                            }
                        }
                    }

                    // 中央値を出力画像に格納
                    tmpCombinedPixelValue[(camIndex_X + (camIndex_Y * sizeX))] = arrInt[4];
                }
            }
            // Only the output array is written, so the input image keeps its values and size.
            tempCimg.img = tmpCombinedPixelValue;
            tempCimg.X = sizeX;
            tempCimg.Y = sizeY;
            tempCimg.Comment = "MedianFilter";
            return tempCimg;
        }
    }
}
