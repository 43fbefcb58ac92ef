/*
 * Performs 3×3 erosion and dilation on images where 0 is background. Both read only the input,
 * write a new image of the same size, and scan interior pixels only, so the one-pixel border of
 * each result is 0. Erosion keeps a pixel's own value only when all nine pixels of its window are
 * nonzero. Dilation sets a pixel to 1 when any of the nine is nonzero, so its output is 0/1 even
 * for labelled or grey input.
 */
namespace Filter
{
    /// <summary>
    /// モルフォロジー演算(膨張・収縮)を行うクラス
    /// </summary>
    public class ErosionDilation
    {
        /// <summary>
        /// 収縮処理を行い，結果を画像に格納して返す
        /// 背景の値は 0, 物体の値は少なくとも 1
        /// </summary>
        /// <param name="InputCImage">元画像</param>
        /// <returns>収縮処理結果格納済み画像</returns>
        public static NSDataSet.CImage DoEro(ref NSDataSet.CImage InputCImage)
        {
            ushort[] CombinedPixelValue = InputCImage.img;
            int sizeX = InputCImage.X;
            int sizeY = InputCImage.Y;
            NSDataSet.CImage tempCimg = new NSDataSet.CImage();
            ushort[] tmpCombinedPixelValue = new ushort[sizeX * sizeY];

            // Reads come only from CombinedPixelValue, so a pixel cleared earlier in the scan does
            // not spread the erosion further within the same call. Each repeated call erodes by
            // one more pixel.
            for (long camIndex_Y = 1; camIndex_Y < sizeY - 1; camIndex_Y++)
            {
                for (long camIndex_X = 1; camIndex_X < sizeX - 1; camIndex_X++)
                {
                    // The output starts from the pixel's own value and is cleared if any of the
                    // nine window pixels, the centre included, is 0. A kept pixel therefore keeps
                    // its original value rather than becoming 1. Example: an isolated pixel of
                    // value 7 becomes 0, as does any object pixel that touches background even
                    // diagonally.
                    tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = CombinedPixelValue[camIndex_X + camIndex_Y * sizeX];
                    if (CombinedPixelValue[camIndex_X - 1 + (camIndex_Y - 1) * sizeX] == 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 0;
                    if (CombinedPixelValue[camIndex_X + (camIndex_Y - 1) * sizeX] == 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 0;
                    if (CombinedPixelValue[camIndex_X + 1 + (camIndex_Y - 1) * sizeX] == 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 0;
                    if (CombinedPixelValue[camIndex_X - 1 + camIndex_Y * sizeX] == 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 0;
                    if (CombinedPixelValue[camIndex_X + camIndex_Y * sizeX] == 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 0;
                    if (CombinedPixelValue[camIndex_X + 1 + camIndex_Y * sizeX] == 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 0;
                    if (CombinedPixelValue[camIndex_X - 1 + (camIndex_Y + 1) * sizeX] == 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 0;
                    if (CombinedPixelValue[camIndex_X + (camIndex_Y + 1) * sizeX] == 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 0;
                    if (CombinedPixelValue[camIndex_X + 1 + (camIndex_Y + 1) * sizeX] == 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 0;
                }
            }
            tempCimg.img = tmpCombinedPixelValue;
            tempCimg.X = sizeX;
            tempCimg.Y = sizeY;
            tempCimg.Comment = "Ero";
            return tempCimg;
        }
        /// <summary>
        /// 膨張処理を行い，結果を画像に格納して返す
        /// </summary>
        /// <param name="InputCImage">元画像</param>
        /// <returns>膨張処理結果格納済み画像</returns>
        public static NSDataSet.CImage DoDil(ref NSDataSet.CImage InputCImage)
        {
            ushort[] CombinedPixelValue = InputCImage.img;
            int sizeX = InputCImage.X;
            int sizeY = InputCImage.Y;
            NSDataSet.CImage tempCimg = new NSDataSet.CImage();
            ushort[] tmpCombinedPixelValue = new ushort[sizeX * sizeY];

            // As with erosion, only the input is read, so one call grows objects by exactly one
            // pixel in each of the eight directions.
            for (long camIndex_Y = 1; camIndex_Y < sizeY - 1; camIndex_Y++)
            {
                for (long camIndex_X = 1; camIndex_X < sizeX - 1; camIndex_X++)
                {
                    // Any nonzero pixel in the window, the centre included, gives 1; otherwise the
                    // copied 0 stays. Example: a single interior pixel of value 7 at (5, 5)
                    // becomes a 3×3 block of 1s centred there.
                    tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = CombinedPixelValue[camIndex_X + camIndex_Y * sizeX];
                    if (CombinedPixelValue[camIndex_X - 1 + (camIndex_Y - 1) * sizeX] > 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 1;
                    if (CombinedPixelValue[camIndex_X + (camIndex_Y - 1) * sizeX] > 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 1;
                    if (CombinedPixelValue[camIndex_X + 1 + (camIndex_Y - 1) * sizeX] > 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 1;
                    if (CombinedPixelValue[camIndex_X - 1 + camIndex_Y * sizeX] > 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 1;
                    if (CombinedPixelValue[camIndex_X + camIndex_Y * sizeX] > 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 1;
                    if (CombinedPixelValue[camIndex_X + 1 + camIndex_Y * sizeX] > 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 1;
                    if (CombinedPixelValue[camIndex_X - 1 + (camIndex_Y + 1) * sizeX] > 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 1;
                    if (CombinedPixelValue[camIndex_X + (camIndex_Y + 1) * sizeX] > 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 1;
                    if (CombinedPixelValue[camIndex_X + 1 + (camIndex_Y + 1) * sizeX] > 0) tmpCombinedPixelValue[camIndex_X + camIndex_Y * sizeX] = 1;
                }
            }
            tempCimg.img = tmpCombinedPixelValue;
            tempCimg.X = sizeX;
            tempCimg.Y = sizeY;
            tempCimg.Comment = "Dil";
            return tempCimg;
        }
    }
}
