/*
 * Turns a 16-bit grayscale CImage into a 0/1 image, either at a given level or at a cutoff
 * fraction of MAX_GRAY, and OtsuThreshold picks that level from the image's histogram. The value
 * OtsuThreshold returns can be passed straight to the integer Do.
 */
using System;
namespace Filter
{
	public class CBinalize
	{
		public static int MAX_GRAY=65535;
		//最大閾値の計算:Otsu's method
		public static int OtsuThreshold(NSDataSet.CImage img)
		{
			int max_gray = MAX_GRAY;
			double[] buf = new double[max_gray + 1];
            //予め全要素は0
			//ヒストグラムの取得
			for (int i = 0; i < img.X * img.Y; i++)
			{
				// Each pixel value indexes its own bin, so buf counts how many pixels have each
				// gray level.
				buf[img.img[i]]++;
			}

			int min_i = 0;
			//最小値のとき0ではないとき
			for (int i = 0; i <= max_gray; i++)
			{
				if (buf[i] > 0.0)
				{
					min_i = i;
					break;
				}
			}

			int max_i = max_gray;
			//最大値のとき0ではないとき
			for (int i = max_gray; i >= 0; i--)
			{
				if (buf[i] > 0.0)
				{
					max_i = i;
					break;
				}
			}


			//準備
			double sum = 0.0;
			for (int i = min_i; i <= max_i; i++)
			{
				sum += buf[i];
			}
			for (int i = min_i; i <= max_i; i++)
			{
				buf[i] /= sum;        //buf[i]を全体の割合で更新
			}
			//真の平均値の計算
			double mt = 0.0;
			for (int i = min_i; i <= max_i; i++)
			{
				mt += i * buf[i];
			}

			//以下関数のl（最〜閾値まで）を決め打ちにしてその間で最大分離度を定める
			double[] v = new double[max_gray+1];
			double ww = 0.0;
			double mm =0.0;
			double temp;
			for (int l = min_i; l <= max_i; l++)
			{
				ww += buf[l];
				mm += l * buf[l];
				// ww is the share of pixels at or below l and mm their first moment, so v[l] is
				// the between-class variance. Example: half the pixels at 10 and half at 200 give
				// mt=105, and at l=10 ww=0.5, mm=5, v=47.5^2/0.25=9025; levels 11 to 199 repeat
				// that value, the strict comparison below keeps 10, and 11 is returned.
				temp = mt * ww - mm;
				v[l] = temp * temp / (ww * (1.0 - ww));        //分離度行列
			}
			//分離度最大を見つける
			double vmax = v[min_i];
			int vmax_i = min_i;

			for (int l = min_i + 1; l <= max_i; l++)
			{
				if (vmax < v[l])
				{
					vmax_i = l;
					vmax = v[l];
				}
			}
			//2値化閾値を返す
			// Levels up to vmax_i form the lower class, and Do keeps values equal to the
			// threshold as object, so the threshold is the first level of the upper class.
			return vmax_i + 1;
		}
		public static NSDataSet.CImage Do( 
              NSDataSet.CImage InputCImage ,
              Int32 co)
		{
			UInt16[] inbuf 
				= InputCImage.img;
			
			int W=InputCImage.X;
			int H=InputCImage.Y;

			NSDataSet.CImage outCImage 
				= new NSDataSet.CImage();
			UInt16[] outbuf 
				= new UInt16[W * H];
			
			// Thresholds below 2 become 1, so then only pixels equal to 0 map to 0; otherwise
			// pixels below co become 0 and the rest 1.
			if(co < 2)
			{
				co = 1;
			}
			
			for(int k=0; k<H;k++)
			{
				for(int j=0;j<W;j++)
				{
					if(inbuf[j+k*W] < co) //乱暴だけどこれでいいや
					{
						outbuf[j+k*(W)]=0;	
					}
					else
					{
						outbuf[j+k*(W)]=1;
					}
				}
			}		
			outCImage.img = outbuf;
			outCImage.X = W;
			outCImage.Y = H;
			outCImage.Comment = "Binalize";
			return outCImage;
		}
		public static NSDataSet.CImage Do( 
			NSDataSet.CImage InputCImage ,
			double cutoff)
		{
			UInt16[] inbuf = InputCImage.img;
			
			int W=InputCImage.X;
			int H=InputCImage.Y;

			NSDataSet.CImage outCImage 
				= new NSDataSet.CImage();
			UInt16[] outbuf 
				= new UInt16[W * H];
			
			UInt16 co;
			// The cutoff is scaled by MAX_GRAY-1, so 0.5 gives 32767; a product outside the UInt16
			// range makes Convert.ToUInt16 throw OverflowException.
			co = Convert.ToUInt16((MAX_GRAY -1 ) * cutoff);

			if(co < 2)
			{
				co = 1;
			}
			
			for(int k=0; k<H;k++)
			{
				for(int j=0;j<W;j++)
				{
					if(inbuf[j+k*W] < co) 
					{
						outbuf[j+k*(W)]=0;	
					}
					else
					{
						outbuf[j+k*(W)]=1;
					}
				}
			}		
			outCImage.img = outbuf;
			outCImage.X = W;
			outCImage.Y = H;
			outCImage.Comment = "Binalize";
			return outCImage;
		}
	}
}
