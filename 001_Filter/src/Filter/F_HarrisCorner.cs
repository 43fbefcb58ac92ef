/*
 * Builds a corner map from one image. CIrisFilter.Operator gives the horizontal and vertical
 * gradients at each pixel, and their three products are each blurred by Conv.Mat into a local
 * structure tensor. The response from that tensor is then scaled into a new 16-bit CImage of the
 * same size.
 */
using System;
using NSDataSet;

namespace Filter
{
    /// <summary>
    /// Harrisのコーナー検出を行うクラス
    /// </summary>
    public class F_HarrisCorner
    {
        /// <summary>
        /// Harrisのコーナー応答 R = det(M) - k * trace(M)^2 を求め、画像化して返す。
        /// 負の応答（エッジ）は0、最大の応答が65535になるように規格化する。
        /// </summary>
        /// <param name="InputCImage">元画像</param>
        /// <returns>コーナー応答画像</returns>
        public static CImage HarrisCornerDetection(CImage InputCImage)
        {
            // Harrisの係数と、構造テンソルを平滑化するガウス窓の幅（Conv.Matの半値全幅）
            double k = 0.04;
            double window = 3.0;

            ushort[] us_img = InputCImage.img;
            int X = InputCImage.X;
            int Y = InputCImage.Y;

            // 横微分・縦微分
            double[] dbl_hori = new double[X * Y];
            double[] dbl_vert = new double[X * Y];
            CIrisFilter.Operator(ref us_img, X, Y, dbl_hori, dbl_vert, 0);

            // 構造テンソルの各成分
            double[] Ixx = new double[X * Y];
            double[] Iyy = new double[X * Y];
            double[] Ixy = new double[X * Y];
            for (int i = 0; i < X * Y; i++)
            {
                Ixx[i] = dbl_hori[i] * dbl_hori[i];
                Iyy[i] = dbl_vert[i] * dbl_vert[i];
                Ixy[i] = dbl_hori[i] * dbl_vert[i];
            }
            // Smoothing each product before combining them is what lets corners show. At a single
            // pixel hori²·vert² − (hori·vert)² is always 0, so without smoothing every response
            // would be −k·trace² and clip to 0.
            Ixx = Conv.Mat(ref Ixx, X, Y, window);
            Iyy = Conv.Mat(ref Iyy, X, Y, window);
            Ixy = Conv.Mat(ref Ixy, X, Y, window);

            // 応答の計算（負はエッジなので0）
            double[] response = new double[X * Y];
            double max = 0;
            for (int i = 0; i < X * Y; i++)
            {
                double trace = Ixx[i] + Iyy[i];
                // Example: on a straight vertical edge Ixx = a and Iyy = Ixy = 0, which gives
                // −k·a² < 0, clipped to 0. The response is positive only where both directions
                // vary enough for det to outweigh k·trace².
                response[i] = Math.Max(Ixx[i] * Iyy[i] - Ixy[i] * Ixy[i] - k * trace * trace, 0);
                if (max < response[i])
                    max = response[i];
            }

            CImage Output_Cimage = new CImage(X, Y);
            // A flat image leaves max at 0, so the scaling (which would be 0/0) is skipped and the
            // all-zero image is returned.
            if (max > 0)
            {
                for (int i = 0; i < X * Y; i++)
                {
                    // Example: half the maximum response gives 32767.5, which Math.Round's default
                    // round-to-even makes 32768.
                    Output_Cimage.img[i] = (ushort)Math.Round(response[i] / max * 65535);
                }
            }
            Output_Cimage.Comment = "HarrisCorner";
            return Output_Cimage;
        }
    }
}
