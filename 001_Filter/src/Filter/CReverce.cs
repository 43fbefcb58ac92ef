/*
 * Inverts pixel values into a new image of the same size, reading the input array only. One method
 * inverts over the full 16-bit range, one over the 8-bit range, and one swaps 0 and 1. Each sets
 * its own Comment tag on the result.
 */
namespace Filter
{
    /// <summary>
    /// 画像のネガティブポジティブ反転を行うクラス
    /// </summary>
    public class CReverce
    {
        public CReverce()
        {
        }

        /// <summary>
        /// ネガティブポジティブ反転を行い，結果を画像に格納して返す
        /// 元画像の最大値から元画像の値を引いた値を取る
        /// </summary>
        /// <param name="InputCImage">元画像</param>
        /// <returns>ネガティブポジティブ反転処理結果格納済み画像</returns>
        public static NSDataSet.CImage Do(NSDataSet.CImage InputCImage)
        {
            ushort[] CombinedPixelValue = InputCImage.img;
            int sizeX = InputCImage.X;
            int sizeY = InputCImage.Y;
            NSDataSet.CImage tempCimg = new NSDataSet.CImage();
            ushort[] tmpCombinedPixelValue = new ushort[sizeX * sizeY];

            for (int index = 0; index < sizeX * sizeY; index++)
            {
                // Every ushort input stays in range: 0 becomes 65535, 1000 becomes 64535, and
                // 65535 becomes 0.
                tmpCombinedPixelValue[index] = (ushort)(ushort.MaxValue - CombinedPixelValue[index]);
            }
            tempCimg.img = tmpCombinedPixelValue;
            tempCimg.X = sizeX;
            tempCimg.Y = sizeY;
            tempCimg.Comment = "Reverse";
            return tempCimg;
        }
        public static NSDataSet.CImage Do8bit(NSDataSet.CImage InputCImage)
        {
            ushort[] CombinedPixelValue = InputCImage.img;
            int sizeX = InputCImage.X;
            int sizeY = InputCImage.Y;
            NSDataSet.CImage tempCimg = new NSDataSet.CImage();
            ushort[] tmpCombinedPixelValue = new ushort[sizeX * sizeY];

            for (int index = 0; index < sizeX * sizeY; index++)
            {
                // For inputs 0..255 the result stays in 0..255; for example 200 becomes 55 and 0
                // becomes 255.
                tmpCombinedPixelValue[index] = (ushort)(255 - CombinedPixelValue[index]);
            }
            tempCimg.img = tmpCombinedPixelValue;
            tempCimg.X = sizeX;
            tempCimg.Y = sizeY;
            tempCimg.Comment = "Reverse";
            return tempCimg;
        }
        public static NSDataSet.CImage DoBinerlizedImage(NSDataSet.CImage InputCImage)
        {
            ushort[] CombinedPixelValue = InputCImage.img;
            int sizeX = InputCImage.X;
            int sizeY = InputCImage.Y;
            NSDataSet.CImage tempCimg = new NSDataSet.CImage();
            ushort[] tmpCombinedPixelValue = new ushort[sizeX * sizeY];

            for (int index = 0; index < sizeX * sizeY; index++)
            {
                // For a 0/1 image this swaps foreground and background: 0 becomes 1 and 1 becomes
                // 0.
                tmpCombinedPixelValue[index] = (ushort)(1 - CombinedPixelValue[index]);
            }
            tempCimg.img = tmpCombinedPixelValue;
            tempCimg.X = sizeX;
            tempCimg.Y = sizeY;
            tempCimg.Comment = "01Reverse";
            return tempCimg;
        }

    }
}
