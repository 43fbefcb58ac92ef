/*
 * Fits an ellipse to the nonzero pixels of an image from their moments, and rebuilds an ellipse
 * image from the result. Calc_ellipse takes the centroid and the central second moments, then
 * scales the moments so that the region f ≤ 1 of their quadratic form has the same area as the
 * pixel count. It also finds the major-axis vector and its extent on each side, and scores how
 * well the pixels fill that ellipse. MakeImage takes the returned CEllipseParam and draws the same
 * f ≤ 1 test as a 0/1 image, so coeXX, coeYY and coeXY mean the same thing in both methods.
 */
using System;
using NSDataSet;

namespace Melleno
{
    public class CEllipse
    {
        public struct CEllipseParam
        {
            public double cx;
            public double cy;
            public double coeXX;
            public double coeYY;
            public double coeXY;
            public double vecx;
            public double vecy;
            public double maxhead;
            public double maxtail;
            public double area;
            public double resemble;
            public double angle;
        }
        /// <summary>
        /// 楕円を求める
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public static CEllipseParam Calc_ellipse(CImage dat)
        {
            double x1 = 0;
            double y1 = 0;
            double a = 0;
            double bufsum = 0;
            double bufsum2 = 0;
            int i;
            int j;
            int count;


            // 面積、重心（積）を求める
            for (i = 0; i < dat.Y; ++i)
            {
                for (j = 0; j < dat.X; ++j)
                {
                    count = dat.img[j + i * dat.X];
                    //面積 = 画素値が0でない画素数
                    if (count != 0)
                    {
                        a++;
                        bufsum += i;
                        bufsum2 += j;
                    }
                }
            }

            // 重心（画素が無い場合は原点、二次モーメントは0）
            x1 = bufsum2 / Math.Max(a, 1);
            // x1 is the mean column and y1 the mean row of the nonzero pixels; with no such pixels
            // both stay 0 because the divisor is held at 1.
            y1 = bufsum / Math.Max(a, 1);

            // 二次モーメント
            double integral_xx = 0;
            double integral_yy = 0;
            double integral_xy = 0;
            double area = 0;
            int c;

            for (i = 0; i < dat.Y; ++i)
            {
                for (j = 0; j < dat.X; ++j)
                {
                    c = dat.img[j + i * dat.X];

                    if (c != 0)
                    {
                        area++;
                        integral_xx += (j - x1) * (j - x1);
                        integral_yy += (i - y1) * (i - y1);
                        integral_xy += (j - x1) * (i - y1);
                    }
                }
            }

            // 積分を面積で割る
            integral_xx /= Math.Max(area, 1);
            integral_yy /= Math.Max(area, 1);
            integral_xy /= Math.Max(area, 1);

			// ゼロ例外を回避
			if (integral_xx == 0)
			{
				// A zero moment arises when all pixels share one column or one row; raising it to
				// 0.0001 keeps the determinant and the later divisions away from zero.
				integral_xx = 0.0001;
			}
			if (integral_yy == 0)
			{
				integral_yy = 0.0001;
			}
			
            double area_eye;

			// 楕円の面積を求める
			area_eye = Math.Sqrt(integral_xx * integral_yy - integral_xy * integral_xy) * Math.PI;

			// 面積がゼロになる場合
			if (area_eye == 0)
			{
                // When xx*yy equals xy², as for pixels on one slanted line, the cross moment is
                // dropped so the area becomes π√(xx*yy).
                integral_xy = 0;
                area_eye = Math.Sqrt(integral_xx * integral_yy - integral_xy * integral_xy) * Math.PI;
			}
			
			// 画素数÷楕円の面積
			double coeff = a / area_eye;


            // 固有値
            double B1 = (integral_xx + integral_yy) / 2 + Math.Sqrt((integral_xx - integral_yy) * (integral_xx - integral_yy) + 4 * integral_xy * integral_xy) / 2;
            // B1 ≥ B2 are the eigenvalues of the moment matrix [[xx, xy], [xy, yy]]; coeff = pixel
            // count / (π√det). For a filled ellipse with semi-axes p and q the moments are about
            // p²/4 and q²/4, so coeff is about 4 and B1*coeff is about p².
            double B2 = (integral_xx + integral_yy) / 2 - Math.Sqrt((integral_xx - integral_yy) * (integral_xx - integral_yy) + 4 * integral_xy * integral_xy) / 2;

            // 固有ベクトルの算出
            double[] vecs = new double[2];
            if (integral_xy != 0)
            {
                // Taken from the second row of (M - B1*I)v = 0, giving v = ((B1 - yy)/xy, 1),
                // which is then scaled to length √(B1*coeff), the semi-major axis p of the example
                // above.
                vecs[0] = (B1 - integral_yy) / integral_xy;
                vecs[1] = 1;
                double bufd = Math.Sqrt(vecs[0] * vecs[0] + vecs[1] * vecs[1]);

                vecs[0] = vecs[0] / bufd * Math.Sqrt(B1 * coeff);
                vecs[1] = vecs[1] / bufd * Math.Sqrt(B1 * coeff);
            }
            else
            {
                // 軸が座標軸に沿う場合は、二次モーメントの大きい方が長軸
                vecs[0] = (integral_xx >= integral_yy) ? Math.Sqrt(B1) : 0;
                // In this branch the vector has length √B1, without the coeff factor used in the
                // other branch.
                vecs[1] = (integral_xx >= integral_yy) ? 0 : Math.Sqrt(B1);
            }

            // 中心から長軸方向の前後それぞれの最大距離
            double maxhead = 0;
            double maxtail = 0;

            // 固有ベクトルの長さ
            double root_vecspos = Math.Sqrt(vecs[0] * vecs[0] + vecs[1] * vecs[1]);

            // 長軸方向の単位ベクトル
            double buf_vecsx = (vecs[0] / Math.Sqrt(vecs[0] * vecs[0] + vecs[1] * vecs[1]));
            // Unit vector along the major axis; root_vecspos is the length it was divided by.
            double buf_vecsy = (vecs[1] / Math.Sqrt(vecs[0] * vecs[0] + vecs[1] * vecs[1]));

            double X_mx;
            double Y_my;
            double cos_tmp;

            //外接長方形算出
            for (i = 0; i < dat.Y; ++i)
            {
                for (j = 0; j < dat.X; ++j)
                {
                    count = dat.img[j + i * dat.X];

                    if (count != 0)
                    {
                        X_mx = j - x1;
                        Y_my = i - y1;

                        // Projects the pixel's offset onto the major axis; the largest positive
                        // projection goes to maxhead and the most negative to maxtail.
                        cos_tmp = X_mx * buf_vecsx + Y_my * buf_vecsy;
                        if (cos_tmp > 0)
                        {
                            if (maxhead < cos_tmp)
                                maxhead = cos_tmp;
                        }
                        else
                        {
                            if (maxtail > cos_tmp)
                                maxtail = cos_tmp;
                        }
                    }
                }
            }

            // Both extents become positive multiples of the axis vector's length, and values below
            // 1 are raised to 1. For example, an axis length of 10 with farthest pixels at +12 and
            // -8 gives maxhead 1.2 and maxtail 1, since 0.8 is raised to 1.
            maxhead /= root_vecspos;
            maxtail /= -root_vecspos;

            if (maxhead < 1.0)
                maxhead = 1;
            if (maxtail < 1.0)
                maxtail = 1;
            //計算ここまで。		


            // 楕円の式を求め、返す
            integral_xx *= coeff;
            // Scaling by coeff turns the moments into the matrix of the fitted ellipse; the
            // recomputed area_eye then equals the pixel count a.
            integral_yy *= coeff;
            integral_xy *= coeff;
            area_eye = Math.Sqrt(integral_xx * integral_yy - integral_xy * integral_xy) * Math.PI;
            double det = integral_xx * integral_yy - integral_xy * integral_xy;

            //真球度計算		
            //投票したところを算出
            double vote = 0.0;

            double rrx, rry, f;
            int x, y;
            for (y = 0; y < dat.Y; y++)
            {
                for (x = 0; x < dat.X; x++)
                {
                    rrx = x - x1;
                    rry = y - y1;
                    // f is the quadratic form offsetᵀ·M⁻¹·offset with the scaled moments; f ≤ 1
                    // means inside the ellipse, as in MakeImage.
                    f = (integral_yy * rrx * rrx + integral_xx * rry * rry - 2.0 * integral_xy * rrx * rry) / det;
                    if (f <= 1.0)
                    {
                        // Empty pixels inside the ellipse add 1 to vote and filled pixels outside
                        // add 0.5.
                        if (dat.img[x + y * dat.X] == 0)
                        {
                            vote += 1.0;
                        }
                    }
                    else
                    {
                        if (dat.img[x + y * dat.X] > 0)
                        {
                            vote += 0.5;
                        }
                    }
                }
            }

            // 長軸・短軸の長さを計算
            B1 = Math.Sqrt(B1);
            B2 = Math.Sqrt(B2);

            // 楕円形を返すパラメータ
            CEllipseParam elp;
            elp.cx = x1;
            elp.cy = y1;
            elp.coeXX = integral_xx;
            elp.coeYY = integral_yy;
            elp.coeXY = integral_xy;
            elp.area = area_eye;
            elp.vecx = vecs[0];
            elp.vecy = vecs[1];
            elp.maxhead = maxhead;
            elp.maxtail = maxtail;
            // A perfect match gives 1. The score is floored at 0.0001, and so is that of an image
            // with no pixels, whose score is 0 / 0.
            elp.resemble = 1.0 - vote / 2.0 / a;

            // For example, a = 100 with 10 empty pixels inside and 20 filled pixels outside gives
            // vote 20 and resemble 1 - 20/200 = 0.9.
            if (elp.resemble <= 0 || double.IsNaN(elp.resemble))
                elp.resemble = 0.0001;

            // 回転角
            double x2 = 0.0;

            // Angle of (vecx, vecy) in radians: Atan for a positive x component, π added for a
            // negative one, and ±π/2 on the vertical axis, giving a range from -π/2 up to, but not
            // including, 3π/2.
            if (vecs[0] > 0)
                x2 = Math.Atan(vecs[1] / vecs[0]);
            if (vecs[0] == 0)
            {
                if (vecs[1] > 0)
                    x2 = Math.PI / 2.0;
                else
                    x2 = -Math.PI / 2.0;
            }
            if (vecs[0] < 0)
                x2 = Math.Atan(vecs[1] / vecs[0]) + Math.PI;

            elp.angle = x2;

            return elp;
        }

        /// <summary>
        /// 楕円形を作る
        /// </summary>
        /// <param name="ep"></param>
        /// <param name="X">生成する画像サイズ</param>
        /// <param name="Y">生成する画像サイズ</param>
        /// <returns></returns>
        public static CImage MakeImage(CEllipseParam ep, int X, int Y)
        {
            CImage circle = new CImage(X, Y);

            // an is the determinant of the scaled moment matrix, the same as det in Calc_ellipse.
            double an = ep.coeYY * ep.coeXX - ep.coeXY * ep.coeXY;
            for (int i = 0; i < circle.Y; i++)
            {
                for (int j = 0; j < circle.X; j++)
                {
                    //重心を原点とする
                    double x = j - ep.cx;
                    double y = i - ep.cy;
                    double fX = (ep.coeYY * x * x + ep.coeXX * y * y - 2.0 * ep.coeXY * x * y) / an;

                    // Uses the same inside test as the vote loop, so a parameter set from
                    // Calc_ellipse redraws the fitted ellipse centred on the centroid.
                    if (fX <= 1.0)    //楕円の内側は１、外側は０
                    {
                        circle.img[j + i * circle.X] = 1;
                    }
                    else
                    {
                        circle.img[j + i * circle.X] = 0;
                    }
                }
            }
            circle.Comment = "楕円再現";
            return circle;
        }
    }
}
