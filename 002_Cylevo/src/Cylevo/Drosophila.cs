/*
 * Finds individual objects in an image and describes each one by its centroid, area, axis angle
 * and head and tail points. MakeBackGroundLabelImage labels the container regions and numbers them
 * from left to right. Detection takes each region's bounding box from that label image and labels
 * the objects inside it with MakeLabelImageWithoutVariousNoise. Blobs holding several objects are
 * split by MakeLabelImageDividedEachDrosophila, which uses template fitting or CLabelPiece seeds
 * refined by a Gaussian-mixture EM; the labels are then grown and head is told from tail with
 * CheckOrientation. Calc_ChainScore, VerdictChain and IsInTargetRegion judge from head and tail
 * points whether one object's body reaches a fan-shaped region ahead of another's head. The public
 * static fields are settings those judges and the divider read, so they must be set before those
 * calls.
 */
using System;
using System.Collections;
using System.Drawing;
using NSDataSet;
using Filter;
using CalcMat;
using Melleno;

namespace Cylevo
{
	class Drosophila
	{
		/// <summary>
		/// A value of 1 makes Calc_ChainScore mark both objects of a matching pair; any other value
		/// marks only the object whose head region is reached.
		/// </summary>
		static public int VerdictMode;
		/// <summary>
		/// Param1st to Param3rd are read only by IsInTargetRegion, which sets the fan's half-angle
		/// in degrees to Param1st/len·d·Param2nd+Param3rd for a point at distance d from the fan's
		/// apex.
		/// </summary>
		static public double Param1st;
		static public double Param2nd;
		static public double Param3rd;
		/// <summary>
		/// How far IsInTargetRegion moves the fan's apex from the head back toward the tail along
		/// the body line; zero puts the apex on the head.
		/// </summary>
		static public double VerdictShiftLength;
		/// <summary>
		/// Multiplied by a label's expected object count to give the last argument of
		/// CLabelPiece.DivideBinalizedImage in MakeLabelImageDividedEachDrosophila.
		/// </summary>
		static public int RepeatNumber;
		/// <summary>
		/// Expected counts below this value are split by template fitting; counts at or above it
		/// are split by CLabelPiece.DivideBinalizedImage.
		/// </summary>
		static public int AlgorithmSwitch;
		/// <summary>
		/// Filled on first need by MakeLabelImageDividedEachDrosophila from MakeTemplates, so after
		/// that it refers to the same array as templateset.
		/// </summary>
		static NSDataSet.CImage[] tms=null;
		/// <summary>
		/// MakeTemplates's own cache; once set, it is returned unchanged on every later call.
		/// </summary>
		static NSDataSet.CImage[] templateset=null;
		/// <summary>
		/// Small 2D vector class for the chain tests: * between two vectors is the dot product,
		/// while +, - and scalar * each return a new vector and leave the operands untouched.
		/// </summary>
		public class vector 
		{
			public double x;
			public double y;
			public vector(double input_x,double input_y)
			{
				x=input_x;
				y=input_y;
			}
			public vector()
			{
				x=0;
				y=0;
			}
			public static double operator*(vector v1, vector v2)
			{
				return(v1.x*v2.x+v1.y*v2.y);
			}
			public static vector operator+(vector v1, vector v2)
			{
				vector ret=new vector(v1.x+v2.x, v1.y+v2.y);
				return ret;
			}
			public static vector operator-(vector v1, vector v2)
			{
				vector ret=new vector(v1.x-v2.x, v1.y-v2.y);
				return ret;
			}
			public static vector operator*(double m, vector v2)
			{
				vector ret=new vector(m*v2.x, m*v2.y);
				return ret;
			}

		}

		/// <summary>
		/// Labels the regions of BGimg and returns a label image in which label k+1 is the k-th
		/// region from the left; Indicator_X_Axis receives their centroid x values in the same
		/// order. When labelling finds more than CaseNumMax regions, only the CaseNumMax largest
		/// are kept, and any of those smaller than AreaLimitRatio of the image area is dropped too.
		/// With CaseNumMax or fewer regions, every region stays whatever its size.
		/// </summary>
		static public CImage MakeBackGroundLabelImage(CImage BGimg,int CaseNumMax,double AreaLimitRatio, ref int[] Indicator_X_Axis)
		{
			// Example: a 640×480 image with AreaLimitRatio 0.01 gives 3072 pixels.
			int AreaLimit=(int)(BGimg.X*BGimg.Y*AreaLimitRatio);
			
			BGimg = CMedianFilter.Do(ref BGimg);
			int Threshold = CBinalize.OtsuThreshold(BGimg);
			BGimg = CBinalize.Do(BGimg, Threshold);
			BGimg = CLabeling.Do(ref BGimg);
			
			// The label count comes back in the image's Comment text.
			int labelnum = Convert.ToInt32(BGimg.Comment);
			
			if (labelnum > CaseNumMax)
			{
				//面積の大きいものを３つ残して他は捨てる。
				double[] area=new double[labelnum];
				// arealabel tracks which label each area belongs to while the areas are sorted, so
				// sorted positions map back to label values (index+1).
				int[] arealabel=new int[labelnum];
				int i;
				for (i = 0; i < labelnum; i++)
					arealabel[i] = i;
				for (i = 0; i < BGimg.X * BGimg.Y; i++)
				{
					int signal = BGimg.img[i];
					if (signal > 0)
						area[signal - 1]++;
				}

				// Bubble sort into descending area. Example: areas 500, 1200 and 80 for labels 1
				// to 3 end as 1200, 500, 80, with arealabel 1, 0, 2.
				for (i = 1; i < labelnum; i++)
				{
					for (int j = 0; j < labelnum - i; j++)
					{
						if (area[j] < area[j + 1])
						{
							double tmparea = area[j];
							int tmparealabel = arealabel[j];
							area[j] = area[j + 1];
							arealabel[j] = arealabel[j + 1];
							area[j + 1] = tmparea;
							arealabel[j + 1] = tmparealabel;
						}
					}
				}
				
				// Labels past the CaseNumMax largest are cleared to 0, and the kept ones below
				// AreaLimit are cleared as well, before the survivors are renumbered densely. The
				// count kept is CaseNumMax.
				for (i = CaseNumMax; i < labelnum; i++)
					BGimg.SwapSignal((ushort)(arealabel[i] + 1), 0);
				for (i = 0; i < CaseNumMax; i++)
				{
					if (area[i] < AreaLimit)
						BGimg.SwapSignal((ushort)(arealabel[i] + 1), 0);
				}
				BGimg = CLabeling.DoRelabel(ref BGimg);
				// After relabelling, the count is read from extra_data rather than from Comment.
				labelnum = (int)BGimg.extra_data;
			}

			int MaxLabelNumber=labelnum;

			// The swaps below treat pt[k] as the centroid of label k+1.
			CLabeling.Point[] pt=CLabeling.CalcCentroidEachLabel(BGimg,MaxLabelNumber);

			Point[] Indicator=new Point[pt.Length];
			for(int i=0;i<pt.Length;i++)
			{
				Indicator[i].X=pt[i].X;
				Indicator[i].Y=pt[i].Y;
			}
			// Bubble sort by centroid x. Each swap of positions i and i+1 also exchanges label
			// values i+1 and i+2 in the image, with 0xffff as a temporary value, so image labels
			// stay matched to Indicator order; 0xffff must not be a label in use.
			for(int j=1;j<MaxLabelNumber;j++)
			{
				for(int i=0;i<MaxLabelNumber-j;i++)
				{
					if(Indicator[i].X>Indicator[i+1].X)
					{
						Point tmp=new Point(Indicator[i+1].X,Indicator[i+1].Y);
						Indicator[i+1]=new Point(Indicator[i].X,Indicator[i].Y);
						Indicator[i]=new Point(tmp.X,tmp.Y);
						BGimg.SwapSignal((ushort)(i+2),0xffff);
						BGimg.SwapSignal((ushort)(i+1),(ushort)(i+2));
						BGimg.SwapSignal(0xffff,(ushort)(i+1));
					}
				}
			}

			// Example: centroids at x 410, 95 and 260 end as 95, 260, 410, and the region at 95
			// then carries label 1.
			Indicator_X_Axis=new int[Indicator.Length];
			for(int i=0;i<Indicator.Length;i++)
				Indicator_X_Axis[i]=Indicator[i].X;
			
			return BGimg;
		}

		/// <summary>
		/// Returns one CSpotInfo per object found, in full-image coordinates. BGimg must be a label
		/// image with labels 1 to NumInCase.Length, where label k+1 marks case k. NumInCase[k] is
		/// the number of objects expected in that case, and cases with a count of 0 are skipped.
		/// </summary>
		static public CSpotInfo[] Detection(CImage Original,CImage BGimg,int[] NumInCase,double AreaLimitRatio)
		{
			int CaseNumMax=NumInCase.Length;
			int[] left=new int[CaseNumMax];
			int[] top=new int[CaseNumMax];
			int[] right=new int[CaseNumMax];
			int[] bottom=new int[CaseNumMax];
			// Boxes start inverted (left at the width, right at 0), so the first pixel of a label
			// sets both ends; a case with no pixels keeps left greater than right.
			for(int i=0;i<CaseNumMax;i++)
			{
				left[i]=BGimg.X;
				top[i]=BGimg.Y;
				right[i]=0;
				bottom[i]=0;
			}
			for(int j=0;j<BGimg.Y;j++)
			{
				for(int i=0;i<BGimg.X;i++)
				{
					int tmpsig=BGimg.img[i+j*BGimg.X];
					if(tmpsig!=0)
					{
						// Label values must not exceed NumInCase.Length, since they index these
						// arrays.
						if(left[tmpsig-1]>i) left[tmpsig-1]=i;
						if(top[tmpsig-1]>j) top[tmpsig-1]=j;
						if(right[tmpsig-1]<i) right[tmpsig-1]=i;
						if(bottom[tmpsig-1]<j) bottom[tmpsig-1]=j;
					}
				}
			}

			ArrayList drolist=new ArrayList();
			for(int case_n=0;case_n<CaseNumMax;case_n++)
			{
				if(NumInCase[case_n]>0)
				{
					CImage represent=Original.CutRect(left[case_n],top[case_n],right[case_n],bottom[case_n]);
					represent.Comment=(case_n+1).ToString()+"枚目";

					// The noise filter keeps at most NumInCase[case_n] labels and reports its
					// count in extra_data; the divider takes that count as lbl_num, which keeps
					// lbl_num at or below the expected count.
					CImage hae=MakeLabelImageWithoutVariousNoise(represent,NumInCase[case_n]);
					int spotnum=(int)hae.extra_data;
					hae.Comment=(case_n+1).ToString()+"枚目ラベル画像"+hae.extra_data.ToString("0");
					
					// The divider is given CReverce.Do8bit of the cut-out as its intensity image,
					// and the extra_data it returns is the new label total.
					hae=MakeLabelImageDividedEachDrosophila(CReverce.Do8bit(represent),hae,spotnum,NumInCase[case_n]);
					hae.Comment=(case_n+1).ToString()+"枚目再ラベル画像"+hae.extra_data.ToString("0");

					spotnum=(int)hae.extra_data;
					CSpotInfo[] Spot=new CSpotInfo[spotnum];
					if(spotnum>0)
					{
						double[] Area=new double[spotnum];
						double[] GravityX=new double[spotnum];
						double[] GravityY=new double[spotnum];
						
						for(int j=0;j<hae.Y;j++)
						{
							for(int i=0;i<hae.X;i++)
							{
								int tmpsig=hae.img[i+j*hae.X];
								if(tmpsig!=0)
								{
									tmpsig--;
									Area[tmpsig]++;
									GravityX[tmpsig]+=i;
									GravityY[tmpsig]+=j;
								}
							}
						}

						// Each spot gets a fixed window of ±size pixels around its integer
						// centroid, and size is also CheckOrientation's half window. Example:
						// centroid (40.7, 22.3) gives x 24..56 and y 6..38, with the integer
						// centroid 16 pixels in from the left and top edges.
						int size=16;
						for(int i=0;i<spotnum;i++)
						{
							Spot[i]=new CSpotInfo();

							Spot[i].x=GravityX[i]/Area[i];
							Spot[i].y=GravityY[i]/Area[i];
							Spot[i].area=Area[i];
							Spot[i].x_min=((int)Spot[i].x)-size;
							Spot[i].x_max=((int)Spot[i].x)+size;
							Spot[i].y_min=((int)Spot[i].y)-size;
							Spot[i].y_max=((int)Spot[i].y)+size;
						}

						// Zero pixels are filled from neighbouring labels, so each cut below can
						// assign every window pixel to some spot.
						CImage haeext=expand_labelimage(hae);
						haeext.Comment="ラベル傍聴後";
						//全個体拡張済みラベル画像から切り出し
						for(int spotn=0;spotn<Spot.Length;spotn++)
						{
							CImage cut=haeext.CutRect(Spot[spotn].x_min,Spot[spotn].y_min,Spot[spotn].x_max,Spot[spotn].y_max);
							CImage orig=represent.CutRect(Spot[spotn].x_min,Spot[spotn].y_min,Spot[spotn].x_max,Spot[spotn].y_max);
							CImage min=hae.CutRect(Spot[spotn].x_min,Spot[spotn].y_min,Spot[spotn].x_max,Spot[spotn].y_max);

							//対応しないラベルを消す。
							for(int j=0;j<orig.Y;j++)
							{
								for(int i=0;i<orig.X;i++)
								{
									// Pixels that the grown label image gives to another spot, or
									// to none, turn 255 in the grey cut and 0 in the label cut, so
									// the ellipse fit and the orientation test see this spot
									// alone.
									ushort tmpsig=cut.GetSignal(i,j);
									if(tmpsig!=spotn+1 || tmpsig==0)
									{
										orig.SetSignal(255,i,j);
										min.SetSignal(0,i,j);
									}
								}
							}
							min.Comment="ラベル切り出し No."+(spotn+1).ToString()+" S="+Spot[spotn].area.ToString("0");
							
							// The ellipse fit runs on the label-only cut, whose pixels are 0 or
							// this spot's label.
							CEllipse.CEllipseParam eparam=CEllipse.Calc_ellipse(min);
							orig.Comment=Original.Comment+"_"+case_n.ToString()+"_No"+(spotn+1).ToString();
							
							// When the corner test prefers the other end, the axis is turned by π:
							// the direction vector flips and the head and tail extents trade
							// places.
							if(CheckOrientation(orig,eparam.angle,size)==false)
							{
								eparam.angle+=Math.PI;
								eparam.vecx*=-1;
								eparam.vecy*=-1;
								double tmp=eparam.maxtail;
								eparam.maxtail=eparam.maxhead;
								eparam.maxhead=tmp;
							}

							// Window coordinates become full-image ones by adding the case box's
							// top-left corner. Head and tail lie along (vecx, vecy), maxhead ahead
							// of the centroid and maxtail behind it.
							Spot[spotn].x+=left[case_n];
							Spot[spotn].y+=top[case_n];
							Spot[spotn].headx=Spot[spotn].x+eparam.vecx*eparam.maxhead;
							Spot[spotn].heady=Spot[spotn].y+eparam.vecy*eparam.maxhead;
							Spot[spotn].tailx=Spot[spotn].x-eparam.vecx*eparam.maxtail;
							Spot[spotn].taily=Spot[spotn].y-eparam.vecy*eparam.maxtail;
							Spot[spotn].x_min+=left[case_n];
							Spot[spotn].x_max+=left[case_n];
							Spot[spotn].y_min+=top[case_n];
							Spot[spotn].y_max+=top[case_n];
							Spot[spotn].theta=eparam.angle;
							Spot[spotn].resemble=eparam.resemble;
							// hae stores a copy of the masked grey cut. No counts spots within one
							// case, starting from 0.
							Spot[spotn].hae=orig.Copy();
							Spot[spotn].No=spotn;
							Spot[spotn].CaseNo=case_n;
							drolist.Add(Spot[spotn]);
						}
					}
				}
			}
			
			// Copies are returned, so the list's objects are not shared with the caller.
			CSpotInfo[] ret=new CSpotInfo[drolist.Count];
			for(int i=0;i<ret.Length;i++)
				ret[i]=((CSpotInfo)drolist[i]).Copy();
			return ret;
		}

		/// <summary>
		/// Decides which end of an object is the head. The grey cut hae is rotated by angle about
		/// (halfwindow, halfwindow) and Harris corner responses are computed; the strongest
		/// response left of the centre column is then compared with the strongest one right of it.
		/// Returns false only when the right half's maximum is larger; equal maxima return true,
		/// and the centre column itself is not counted.
		/// </summary>
		static public bool CheckOrientation(CImage hae,double angle,int halfwindow)
		{
			//アフィン変換マトリクスを作成
			Matrix trn=new Matrix(3,3);
			trn.Element[0,0]=1;
			trn.Element[1,1]=1;
			trn.Element[2,2]=1;
			// Translate to the centre, rotate, then translate back. With row vectors the product
			// trn*rot*trnback applies them in that order.
			trn.Element[2,0]=-1*halfwindow;
			trn.Element[2,1]=-1*halfwindow;

			Matrix rot=new Matrix(3,3);
			rot.Element[0,0]=Math.Cos(angle);
			rot.Element[1,0]=Math.Sin(angle);
			rot.Element[0,1]=-Math.Sin(angle);
			rot.Element[1,1]=Math.Cos(angle);
			rot.Element[2,2]=1;

			Matrix trnback=new Matrix(3,3);
			trnback.Element[0,0]=1;
			trnback.Element[1,1]=1;
			trnback.Element[2,2]=1;
			trnback.Element[2,0]=halfwindow;
			trnback.Element[2,1]=halfwindow;
			
			// AffineTransform samples through the inverse of mat, so the output shows the input
			// rotated by angle about the window centre.
			Matrix mat=trn*rot*trnback;
		
			CImage sample=AffineTransform(hae,mat);

			// Radians to degrees for the display label: π/2 gives 90.0.
			double tmp=angle/(2*Math.PI)*360;
			sample.Comment="回転補正"+tmp.ToString("0.0")+"度";
			// Shows the rotated cut before the corner pass.
			CGlobalCommon.DispImage(sample);
			sample=F_HarrisCorner.HarrisCornerDetection(sample);
			int max1=0;
			int max2=0;
			for(int j=0;j<sample.Y;j++)
			{
				for(int i=0;i<sample.X;i++)
				{
					ushort sig=sample.img[i+j*sample.X];
					if(i<halfwindow)
					{
						if(max1<sig)
							max1=sig;
					}
					if(i>halfwindow)
					{
						if(max2<sig)
							max2=sig;
					}
				}
			}

			sample.Comment=hae.Comment;
			bool ret=true;
			if(max1<max2)
				ret=false;

	
			return ret;
		}
		
		/// <summary>
		/// score[i] becomes true when VerdictChain finds some other object j whose body ellipse
		/// reaches the target region ahead of i's head; with VerdictMode 1, j is marked too. All
		/// four arrays are indexed together and must be at least hx.Length long. Every ordered pair
		/// is tested, so n objects cost n·(n−1) calls.
		/// </summary>
		static public bool[] Calc_ChainScore(double[] hx, double[] hy, double[] tx, double[] ty,  double len)
		{
			bool[] score=new bool[hx.Length];
			for(int i=0;i<score.Length;i++)
				score[i]=false;
			for(int i=0;i<hx.Length;i++ )
			{
				for(int j=0;j<hx.Length;j++)
				{
					if(j!=i)
					{
						if(VerdictChain(hx[i],hy[i],tx[i],ty[i],hx[j],hy[j],tx[j],ty[j],len)==true)
						{
							score[i]=true;
							if(VerdictMode==1)
								score[j]=true;
						}
					}
				}
			}
			return score;
		}
		
		/// <summary>
		/// Samples the outline of an ellipse around object 2 and returns true at the first sample
		/// inside object 1's target region. The ellipse is centred on the midpoint of head2 and
		/// tail2, with semi-axis vn (half the body length) along the body and vn/3 across it.
		/// </summary>
		static public bool VerdictChain(double hx1, double hy1, double tx1, double ty1, double hx2, double hy2, double tx2, double ty2, double len)
		{
			bool chain=false;

			vector head2=new vector(hx2,hy2);
			vector tail2=new vector(tx2,ty2);
			vector center=0.5*(head2+tail2);
			vector v=head2-center;
			double vn=Math.Sqrt(v*v);
			double rn=vn/3;
			double rot=0.5*Math.PI;
			// rot is the angle of fly 2's body from the x axis; when v.x is 0 the body is upright
			// and the angle stays π/2.
			if(v.x!=0)
				rot=Math.Atan(v.y/v.x);
			// Atan returns only −π/2..π/2, which is enough because the ellipse looks the same when
			// turned by π.
			double cos=Math.Cos(rot);
			double sin=Math.Sin(rot);
			// The step is 1/(2(vn+rn)) radians, so consecutive samples are less than half a pixel
			// apart even on the long axis. Example: vn 9 and rn 3 give 1/24 rad and about 151
			// samples.
			double angle_inc=2/((vn+rn)*4);
			double angle=0;
			for(;angle<(2*Math.PI);angle+=angle_inc)
			{
				// Parametric ellipse point (vn·cosθ, rn·sinθ), rotated by rot.
				vector shift=new vector(cos*vn*Math.Cos(angle)-sin*rn*Math.Sin(angle),
					sin*vn*Math.Cos(angle)+cos*rn*Math.Sin(angle));
				vector tmp=center+shift;

				//ここで楕円のターゲット領域の判定
				if(IsInTargetRegion(hx1,hy1,tx1,ty1,len,tmp.x,tmp.y))
				{
					chain=true;
					break;
				}
			}
			
			return chain;
		}
		
		/// <summary>
		/// Tests the point (tx, ty), not a tail, against a fan anchored near object 1's head. The
		/// apex is head1 moved VerdictShiftLength back toward tail1; the fan opens along the
		/// tail-to-head direction, reaches len, and its half-angle grows linearly with distance
		/// from the apex. A zero-length body leaves the apex on the head, and the final test then
		/// compares 0 with 0 and returns false.
		/// </summary>
		static public bool IsInTargetRegion(double hx1, double hy1, double tx1, double ty1, double len,double tx , double ty)
		{
			vector targetvector=new vector(hx1-tx1,hy1-ty1);
			double targetvectorlength=Math.Sqrt(targetvector*targetvector);
			vector target=new vector();
			if(targetvectorlength>0)
			{
				target.x=(-targetvector.x)/targetvectorlength*VerdictShiftLength;
				target.y=(-targetvector.y)/targetvectorlength*VerdictShiftLength;
			}
			//判定したいベクトル
			vector DecisionVector=new vector(tx-(hx1+target.x),ty-(hy1+target.y));
			double DecisionVectorLength=Math.Sqrt(DecisionVector*DecisionVector);

			// Points farther than len from the apex fail before any angle work.
			if(DecisionVectorLength>len)
				return false;

			//角度の計算
			double angle=((Param1st/len)*DecisionVectorLength)*Param2nd+Param3rd;
			double VerdictRate=Math.Cos((angle/360)*2*Math.PI);
			//角度の判定
			if(targetvector*DecisionVector>VerdictRate*Math.Sqrt(targetvector*targetvector*(DecisionVector*DecisionVector)))
				return true;
			return false;
		}

		/// <summary>
		/// Analytic form of the chain test, treating body 2 as the segment tail2 + t·(head2 −
		/// tail2) with t in 0..1. It returns true when some t keeps the point within len of head1
		/// and within 20° of object 1's tail-to-head direction. tMax and tMin hold the lower and
		/// upper ends of the feasible t range; each step narrows them, and an empty range returns
		/// false.
		/// </summary>
		static public bool VerdictChain3(double hx1, double hy1, double tx1, double ty1, double hx2, double hy2, double tx2, double ty2, double len)
		{
			double VerdictAngle=20;
			// cos 20° ≈ 0.94.
			double VerdictRate=Math.Cos((VerdictAngle/360)*2*Math.PI);
			vector v1=new vector(hx1-tx1,hy1-ty1);
			vector v2=new vector(tx2-hx1,ty2-hy1);
			vector v3=new vector(hx2-tx2,hy2-ty2);
			//パラメータｔ
			double tMax=0.0;
			double tMin=1.0;
			{
				// |v2 + t·v3|² ≤ len² is the quadratic A3·t² + 2(v2·v3)·t + |v2|² − len² ≤ 0; its
				// roots bound t, and D < 0 means the segment's line never comes within len of
				// head1.
				double A3=v3*v3;
				if(A3==0)
				{	tMin=Math.Min(tMin,((len*len)-(v2*v2))/(2*(v2*v3)));}
				else
				{
					double D=v2*v3*(v2*v3)-v3*v3*(v2*v2-len*len);
					if(D<0)
						return false;
					double max=(-(v2*v3)-Math.Sqrt(D))/A3;
					double min=(-(v2*v3)+Math.Sqrt(D))/A3;
					tMax=Math.Max(max,tMax);
					tMin=Math.Min(min,tMin);
				}
			}
			
	

			if(tMax>tMin)
				return false;
			//角度の判定作成

			if(v1*v3!=0)
			{
				// v1·(v2 + t·v3) ≥ 0 keeps the point ahead of head1. It is linear in t, so it
				// raises the lower end when v1·v3 > 0 and lowers the upper end otherwise; when
				// v1·v3 is 0 it holds for all t or for none.
				if(v1*v3>0)
					tMax=Math.Max(tMax,-(v1*v2)/(v1*v3));
				else
					tMin=Math.Min(tMin,-(v1*v2)/(v1*v3));
				if(tMax>tMin)
					return false;
			}
			else
				if(v1*v2<0)
				return false;

			// Squaring the 20° cone, (v1·w)² ≥ |v1|²|w|²·cos² with w = v2 + t·v3, gives A·t² +
			// 2B·t + C ≥ 0. Together with the sign test above, this bounds the angle.
			double A=v1*v3*(v1*v3)-v3*v3*(v1*v1)*(VerdictRate)*(VerdictRate);
			double B=v1*v2*(v1*v3)-v2*v3*(v1*v1)*(VerdictRate)*(VerdictRate);
			double C=v1*v2*(v1*v2)-v2*v2*(v1*v1)*(VerdictRate)*(VerdictRate);
			if(A==0)
			{
				// Linear case: the code accepts when the upper end of the range reaches −C/(2B).
				double root=(-C)/(2*B);
				if(tMin>=root)
					return true;
				return false;
			}
			else
			{
				// D < 0 means the quadratic never changes sign, so its leading coefficient
				// decides.
				double D=B*B-A*C;
				if(D<0)
				{
					if(A>=0)
						return true;
					return false;
				}
				else
				{
					// For A > 0 the inequality holds outside the roots, so any part of the range
					// past the larger root (named min here) or before the smaller one (max) is
					// enough.
					if(A>0)
					{
						double max=(-B-Math.Sqrt(D))/A;
						double min=(-B+Math.Sqrt(D))/A;
						if(tMin>=min)
							return true;
						if(tMax<=max)
							return true;
					}
					else
					{
						// For A < 0 it holds only between the roots, so the range is intersected
						// with them.
						double max=(-B+Math.Sqrt(D))/A;
						double min=(-B-Math.Sqrt(D))/A;


						tMax=Math.Max(max,tMax);
						tMin=Math.Min(min,tMin);
						if(tMax>tMin)
							return false;
						return true;
					}
				}
			}


			return false;
		}

		/// <summary>
		/// Line-intersection form of the test. It solves tail2 + λ1·(head2 − tail2) = head1 +
		/// λ2·(head1 − tail1) by Cramer's rule. It returns true when the crossing lies within the
		/// body-2 segment stretched by 20% at each end, no more than 20% of a body length behind
		/// head1, and at most len ahead of it. Parallel bodies (det 0) return false.
		/// </summary>
		static public bool VerdictChain2(double hx1, double hy1, double tx1, double ty1, double hx2, double hy2, double tx2, double ty2, double len)
		{
			double d1x=hx2-tx2;
			double d1y=hy2-ty2;
			double d2x=tx1-hx1;
			double d2y=ty1-hy1;
			double w1x=hx1-tx2;
			double w1y=hy1-ty2;
			
			double det=d1x*d2y-d2x*d1y;
			if(det==0.0)
			{
				return false;
			}

			double lambda1=(d2y*w1x-d2x*w1y)/det;
			double lambda2=(-d1y*w1x+d1x*w1y)/det;
			// Example: head1 (0,0), tail1 (−1,0), tail2 (2,−1) and head2 (2,1) give det 2, λ1 0.5
			// and λ2 2; the lines cross at (2,0), two body lengths ahead, so distance is 2.
			double distance=lambda2*Math.Sqrt(  d2x*d2x+d2y*d2y   );

			bool ret=false;

			//距離が何割以内ならよい(端から何割かは長さにプラスしてください）
			double f=0.2;
			//距離がlenの範囲ならよい
			//lambdaの範囲 ここから
			if  ( (lambda1>=-f&&lambda1<=(1+f))&&(lambda2>=-f&&distance<=len) ) 
			{
				ret=true;
			}
			//ここまで

			return ret;
		}

		/// <summary>
		/// Flooding segmentation from the brightest level down. At each level i from 255 to 1,
		/// pixels with Inpt ≥ i inside mask are open. Open pixels touching an existing label take
		/// it, repeatedly until nothing changes, and open pixels still unlabelled become new
		/// regions numbered after all earlier ones. water counts the labels issued so far, and the
		/// image after level 1 is returned.
		/// </summary>
		static public CImage WaterThread(CImage Inpt,CImage mask)
		{
			int X=Inpt.X,Y=Inpt.Y;
			CImage hae=new CImage(Inpt.X,Inpt.Y);
			CImage temp=new CImage(Inpt.X,Inpt.Y);
			CImage tempboul=new CImage(Inpt.X,Inpt.Y);
			ushort[] signal=new ushort[4];

			int water=0;
			for(int i=255;i>0;i--)
			{
				for(int j=0;j<X*Y;j++)
				{
					// Open pixels are 0 and closed ones 0xffff, so 0 means open and not yet
					// labelled.
					if(Inpt.img[j]>=i && mask.img[j]!=0)
						temp.img[j]=0;
					else
						temp.img[j]=0xffff;
				}

				// Adds the previous level's result into temp so its labels can grow into newly
				// opened pixels.
				temp.addition(hae);

				bool loopflag=false;
				// Each pass copies a label into open 4-neighbours in place, so a label can travel
				// far within one pass; the loop stops only after a pass changes nothing.
				while(loopflag==false)
				{
					loopflag=true;
					for(int j=0;j<Y;j++)
					{
						for(int k=0;k<X;k++)
						{
							if(temp.GetSignal(k,j)==0)
							{
								signal[0]=temp.GetSignal(k,j-1);
								signal[1]=temp.GetSignal(k+1,j);
								signal[2]=temp.GetSignal(k,j+1);
								signal[3]=temp.GetSignal(k-1,j);
								for(int l=0;l<4;l++)
								{
									// The first labelled neighbour in up, right, down, left order
									// wins.
									if(signal[l]!=0 && signal[l]!=0xffff)
									{
										loopflag=false;
										temp.SetSignal(signal[l],k,j);
										break;
									}
								}
							}
						}
					}
				}

				// Open pixels that no flood reached become the seeds of new regions.
				for(int j=0;j<X*Y;j++)
				{
					if(temp.img[j]==0)
						tempboul.img[j]=1;
					else
						tempboul.img[j]=0;
				}
				
				tempboul=CLabeling.Do(ref tempboul);
				int labelnum=Convert.ToInt32(tempboul.Comment);
				for(int k=labelnum-1;k>=0;k--)
				{
					int label=k+1;
					// Each label becomes water+label; from the highest label down, a new value is
					// never a label that is still to be renumbered.
					tempboul.SwapSignal((ushort)label,(ushort)(water+label));
				}
				water+=labelnum;

				// Closed pixels return to 0 before the new regions are added in.
				temp.SwapSignal(0xffff,0);
				temp.addition(tempboul);
				
				for(int j=0;j<X*Y;j++)
					hae.img[j]=temp.img[j];
			}

			hae.Comment="分水界";
			return hae;
		}
		
		
		
		/// <summary>
		/// Inverse mapping: for each output pixel (i, j), the row vector [i j 1] is multiplied by
		/// the inverse of mat to get the source point, which BiLinear samples, so every output
		/// pixel is filled. The index loops run 1-based over Row and Column.
		/// </summary>
		static public CImage AffineTransform(CImage img, Matrix mat)
		{
			Matrix iv_trans=Matrix.Inverse(mat);
			CImage res=new CImage(img.X,img.Y);
			double[] vec1=new double[3];
			double[] vec2=new double[3];
			
			for(int j = 0; j < img.Y; j++)
			{
				for(int i = 0; i< img.X; i++)
				{
					vec1[0] = i;
					vec1[1] = j;
					vec1[2] = 1;
					// Row-vector product vec2 = vec1·iv_trans, matching the row-vector matrices
					// built in CheckOrientation and MakeTemplates.
					for(int k = 1; k <= iv_trans.Column; k++)
					{
						vec2[k-1] = 0;
						for(int l = 1; l <= iv_trans.Row; l++)
						{
							vec2[k-1] += vec1[l-1] * iv_trans.Element[l-1,k-1];
						}
					}

					res.img[j*res.X + i] = BiLinear(img,vec2[0],vec2[1]);
				}
			}
		
			return res;
		}
		/// <summary>
		/// Weighted mean of the four pixels around (x, y), with out-of-range pixels wrapped by
		/// GetSignalWithRepeat. Example: x 2.25 and y 3.5 weight (2,3) and (2,4) by 0.375 each and
		/// (3,3) and (3,4) by 0.125 each. The result is clamped to 0..65535 and rounded.
		/// </summary>
		static private ushort BiLinear(CImage img,double x,double y)
		{
			int left = (int)Math.Floor(x);
			double d_left = x - left;
			
			int top = (int)Math.Floor(y);
			double d_top = y - top;

			double sig00 = GetSignalWithRepeat(img,left,top);
			double sig10 = GetSignalWithRepeat(img,left+1,top);
			double sig01 = GetSignalWithRepeat(img,left,top+1);
			double sig11 = GetSignalWithRepeat(img,left+1,top+1);
			double ret = (1-d_top)*(1-d_left)*sig00 + (1-d_top)*d_left*sig10
				+ d_top*(1-d_left)*sig01 + d_top*d_left*sig11;
			if(ret < 0)
				ret = 0;
			if(ret > 65535)
				ret = 65535;
			
			return (ushort)Math.Round(ret);
		}

		/// <summary>
		/// Wraps coordinates around the image, so it tiles: with width 32, x −3 reads column 29 and
		/// x 33 reads column 1.
		/// </summary>
		static private ushort GetSignalWithRepeat(CImage img,int x,int y)
		{
			ushort ret = 0;
			
			int tmpx=x;
			while(tmpx<0)
				tmpx+=img.X;
			tmpx%=img.X;
			
			int tmpy=y;
			while(tmpy<0)
				tmpy+=img.Y;
			tmpy%=img.Y;
			
			ret=img.img[tmpx+tmpy*img.X];
			
			return(ret);
		}

		/// <summary>
		/// Sums (x′−x)^p·(y′−y)^q·value over the half-open window [x−x_range, x+x_range) ×
		/// [y−y_range, y+y_range). Coordinates outside the image are clamped to the edge, so border
		/// pixels count again and the offsets use the clamped position.
		/// </summary>
		static private double GetMoment(CImage img,int x,int y,int p,int q,int x_range,int y_range)
		{
			double ret = 0;
			for(int i = y - y_range;i < y + y_range;i ++)
			{
				for(int j = x - x_range;j < x + x_range;j ++)
				{
					int tx = j;
					int ty = i;
					if(ty<0)
						ty = 0;
					if(tx<0)
						tx=0;
					if(tx>img.X-1)
						tx=img.X-1;
					if(ty>img.Y-1)
						ty=img.Y-1;
					ret += Math.Pow(tx-x,p)*Math.Pow(ty-y,q)*img.img[tx+ty*img.X];
				}
			}

			return ret;
		}

		/// <summary>
		/// Labels objects in Original and returns a label image with at most num labels, its count
		/// in Comment and extra_data. The steps are a reversed 8-bit copy, Otsu binarisation,
		/// erosion then dilation, and labelling. Labels with fewer than 10 qualifying pixels are
		/// then removed, and if more than num remain, only the num largest are kept.
		/// </summary>
		static private CImage MakeLabelImageWithoutVariousNoise(CImage Original,int num)
		{
			CImage work=CReverce.Do8bit(Original);
			int th=CBinalize.OtsuThreshold(work);
			work=CBinalize.Do(work,th);
			work=ErosionDilation.DoEro(ref work);
			work=ErosionDilation.DoDil(ref work);

			CImage wrk2=CLabeling.Do(ref work);
			int cout=Convert.ToInt32(wrk2.Comment);
			wrk2.extra_data=cout;

			if(cout!=0)
			{
				double[] label_area=new double[cout];

				double[] label_y=new double[cout];
				double[] label_x=new double[cout];
				for(int yyy=0;yyy<wrk2.Y;yyy++)
				{
					for(int xxx=0;xxx<wrk2.X;xxx++)
					{
						int sig=wrk2.img[xxx+yyy*wrk2.X];
						// Only pixels whose Original value exceeds 63.75 (255·0.25) count toward a
						// label's area, so a label lying mostly on values of 63 or less is removed
						// even when large.
						if(sig!=0 && Original.img[xxx+yyy*Original.X]>255*0.25)
						{
							sig--;
							label_area[sig]++;
							label_y[sig]+=yyy;
							label_x[sig]+=xxx;
						}
					}
				}

				double minarea=10;

				for(int yyy=0;yyy<wrk2.Y;yyy++)
				{
					for(int xxx=0;xxx<wrk2.X;xxx++)
					{
						int sig=wrk2.img[xxx+yyy*wrk2.X];
						if(sig!=0)
						{
							sig--;
							if(label_area[sig]<minarea)
								wrk2.img[xxx+yyy*wrk2.X]=0;
						}
					}
				}
				wrk2=CLabeling.DoRelabel(ref wrk2);
				cout=Convert.ToInt32(wrk2.Comment);
				wrk2.extra_data=cout;
			}


			// This trimming counts every pixel of a label, unlike the filter above, and keeps the
			// num largest by that count.
			if(cout>num)
			{
				double[] area=new double[cout];
				int[] arealabel=new int[cout];
				int i;
				for (i = 0; i < cout; i++)
					arealabel[i] = i;
				for(i=0;i<wrk2.X*wrk2.Y;i++)
				{
					int signal=wrk2.img[i];
					if(signal>0)
						area[signal-1]++;
				}

				for (i = 1; i < cout; i++)
				{
					for (int j = 0; j < cout - i; j++)
					{
						if (area[j] < area[j + 1])
						{
							double tmparea = area[j];
							int tmparealabel = arealabel[j];
							area[j] = area[j + 1];
							arealabel[j] = arealabel[j + 1];
							area[j + 1] = tmparea;
							arealabel[j + 1] = tmparealabel;
						}
					}
				}
				for (i = num; i < cout; i++)
					wrk2.SwapSignal((ushort)(arealabel[i] + 1), 0);
				wrk2=CLabeling.DoRelabel(ref wrk2);
				cout=Convert.ToInt32(wrk2.Comment);
				wrk2.extra_data=cout;

			}

			
			return wrk2;
		}

		/// <summary>
		/// ラベル画像かネガから、切り出されて分離していない個体のEMアルゴリズムを使用した領域の分離を行う。
		/// </summary>
		/// <param name="nega">元になるネガ画像</param>
		/// <param name="lblimg">入力ラベル画像</param>
		/// <param name="lbl_num">入力ラベル画像のラベルの数</param>
		/// <param name="exist_n">このラベル画像は最低でも含んでいる個体の数</param>
		/// <returns>分離後のラベル画像</returns>
		static public CImage MakeLabelImageDividedEachDrosophilaOld(CImage nega,CImage lblimg,int lbl_num,int exist_n)
		{
			// Splits labels like MakeLabelImageDividedEachDrosophila, but always seeds EM by
			// template fitting with the template set fetched on each call. It writes each
			// component's seed count, or 1, to the console, followed by a final "/".
			CSpotInfo[] haespotinfo=new CSpotInfo[lbl_num];
			double[] area=new double[lbl_num];
			double[] y=new double[lbl_num];
			double[] x=new double[lbl_num];
			int[] x_max=new int[lbl_num];
			int[] x_min=new int[lbl_num];
			int[] y_max=new int[lbl_num];
			int[] y_min=new int[lbl_num];
			for(int h=0;h<lblimg.Y;h++)
			{
				for(int w=0;w<lblimg.X;w++)
				{
					int tmpl=lblimg.img[w+h*lblimg.X];
					if(tmpl!=0)
					{
						tmpl--;
						area[tmpl]++;
						y[tmpl]+=h;
						x[tmpl]+=w;
						
						if(x_min[tmpl]==0 && x_max[tmpl]==0 && y_max[tmpl]==0 && y_min[tmpl]==0)
						{
							x_min[tmpl]=w;
							x_max[tmpl]=w;
							y_max[tmpl]=h;
							y_min[tmpl]=h;
						}
						else
						{
							if(x_min[tmpl]>w) x_min[tmpl]=w;
							if(x_max[tmpl]<w) x_max[tmpl]=w;
							if(y_min[tmpl]>h) y_min[tmpl]=h;
							if(y_max[tmpl]<h) y_max[tmpl]=h;
						}
					}
				}
			}
			int addsize=16;

			double Totalarea=0;
			for(int i=0;i<lbl_num;i++)
			{
				haespotinfo[i]=new CSpotInfo();
				haespotinfo[i].x=x[i]/area[i];
				haespotinfo[i].y=y[i]/area[i];
				haespotinfo[i].area=area[i];
				haespotinfo[i].x_min=System.Math.Min(x_min[i],(int)haespotinfo[i].x-addsize);
				haespotinfo[i].x_max=System.Math.Max(x_max[i],(int)haespotinfo[i].x+addsize);
				haespotinfo[i].y_min=System.Math.Min(y_min[i],(int)haespotinfo[i].y-addsize);
				haespotinfo[i].y_max=System.Math.Max(y_max[i],(int)haespotinfo[i].y+addsize);
				Totalarea+=area[i];
			}

			double needscale=0.15;


			double howmany=exist_n+(exist_n-lbl_num)*needscale;
			double eachmenscale=Totalarea/howmany;
			double scalegosa=eachmenscale*needscale;

			int[] minnumber=GosaMinNumber(area,eachmenscale,scalegosa,exist_n);

			int labelmaximum=lbl_num;

			//テンプレート切り出し作成
			CImage[] templates=Drosophila.MakeTemplates();

			for(int i=0;i<minnumber.Length;i++)
			{
				if(minnumber[i]>1)
				{
					int cutleft=haespotinfo[i].x_min;
					int cuttop=haespotinfo[i].y_min;
					int cutright=haespotinfo[i].x_max;
					int cutbottom=haespotinfo[i].y_max;

					CImage haelbl=lblimg.CutRect(cutleft,cuttop,cutright,cutbottom);
					CImage haenega=nega.CutRect(cutleft,cuttop,cutright,cutbottom);
					for(int yyy=0;yyy<haelbl.Y;yyy++)
					{
						for(int xxx=0;xxx<haelbl.X;xxx++)
						{
							ushort sigg=haelbl.GetSignal(xxx,yyy);
							if(sigg==i+1)
								haelbl.SetSignal(1,xxx,yyy);
							else
							{
								haelbl.SetSignal(0,xxx,yyy);
								haenega.SetSignal(0,xxx,yyy);
							}
						}
					}

					Point[] SearchOrder=Drosophila.GetSotrtedPoint(haelbl);
					int[] optimumexclusive=SerachOptimizedExclusion(templates,haelbl,minnumber[i],SearchOrder);
					CImage[] exclude=Drosophila.ExcludeTemp(templates,optimumexclusive,haelbl,SearchOrder);
					int label_num=exclude.Length;
					// When no template fits, the whole component is the one seed.
					if(label_num<1)
					{
						exclude=new CImage[]{haelbl};
						label_num=1;
					}
					double[] cx=new double[exclude.Length];
					double[] cy=new double[exclude.Length];
					for(int k=0;k<exclude.Length;k++)
					{
						double num=0,sum_cx=0,sum_cy=0;
						for(int yyy=0;yyy<exclude[k].Y;yyy++)
						{
							for(int xxx=0;xxx<exclude[k].X;xxx++)
							{
								if(exclude[k].img[xxx+yyy*exclude[k].X]>0)
								{
									num++;
									sum_cy+=yyy;
									sum_cx+=xxx;
								}
							}
						}
						cx[k]=sum_cx/num;
						cy[k]=sum_cy/num;
					}

					CImage newlabel=OptimizedWithEM(haenega,cx,cy,label_num);
					haenega.Comment="EM対象画像";
					CGlobalCommon.DispImage(haenega);
					
					ushort[] labelconvert=new ushort[label_num];
					for(int labelpointnext=0;labelpointnext<label_num;labelpointnext++)
					{
						int newlabelvalue=i+1;
						if(labelpointnext!=0)
						{
							labelmaximum++;
							newlabelvalue=labelmaximum;
						}
						labelconvert[labelpointnext]=(ushort)newlabelvalue;
					}
					for(int yyy=label_num-1;yyy>=0;yyy--)
					{
						newlabel.SwapSignal((ushort)(yyy+1),labelconvert[yyy]);
					}
					
					for(int yyy=0;yyy<haelbl.X*haelbl.Y;yyy++)
					{
						if(haelbl.img[yyy]>0)
						{
							haelbl.img[yyy]=newlabel.img[yyy];
						}
					}
					for(int yyy=cuttop;yyy<cutbottom;yyy++)
					{
						for(int xxx=cutleft;xxx<cutright;xxx++)
						{
							ushort sig=haelbl.GetSignal(xxx-cutleft,yyy-cuttop);
							if(sig!=0)
								lblimg.SetSignal(sig,xxx,yyy);
						}
					}
					System.Console.Write(label_num.ToString());
				}
				else
				{
					System.Console.Write("1");
				}
			}
			lblimg.extra_data=labelmaximum;
			System.Console.Write("/");
			return lblimg;
		}
		static public CImage MakeLabelImageDividedEachDrosophilaOld2(CImage nega,CImage lblimg,int lbl_num,int exist_n)
		{
			// Splits labels like MakeLabelImageDividedEachDrosophila, but always seeds EM from
			// CLabelPiece.DivideBinalizedImage with a last argument of 20 times the expected
			// count, and writes per-component counts to the console.
			CSpotInfo[] haespotinfo=new CSpotInfo[lbl_num];
			double[] area=new double[lbl_num];
			double[] y=new double[lbl_num];
			double[] x=new double[lbl_num];
			int[] x_max=new int[lbl_num];
			int[] x_min=new int[lbl_num];
			int[] y_max=new int[lbl_num];
			int[] y_min=new int[lbl_num];
			for(int h=0;h<lblimg.Y;h++)
			{
				for(int w=0;w<lblimg.X;w++)
				{
					int tmpl=lblimg.img[w+h*lblimg.X];
					if(tmpl!=0)
					{
						tmpl--;
						area[tmpl]++;
						y[tmpl]+=h;
						x[tmpl]+=w;
						
						if(x_min[tmpl]==0 && x_max[tmpl]==0 && y_max[tmpl]==0 && y_min[tmpl]==0)
						{
							x_min[tmpl]=w;
							x_max[tmpl]=w;
							y_max[tmpl]=h;
							y_min[tmpl]=h;
						}
						else
						{
							if(x_min[tmpl]>w) x_min[tmpl]=w;
							if(x_max[tmpl]<w) x_max[tmpl]=w;
							if(y_min[tmpl]>h) y_min[tmpl]=h;
							if(y_max[tmpl]<h) y_max[tmpl]=h;
						}
					}
				}
			}
			int addsize=16;

			double Totalarea=0;
			for(int i=0;i<lbl_num;i++)
			{
				haespotinfo[i]=new CSpotInfo();
				haespotinfo[i].x=x[i]/area[i];
				haespotinfo[i].y=y[i]/area[i];
				haespotinfo[i].area=area[i];
				haespotinfo[i].x_min=System.Math.Min(x_min[i],(int)haespotinfo[i].x-addsize);
				haespotinfo[i].x_max=System.Math.Max(x_max[i],(int)haespotinfo[i].x+addsize);
				haespotinfo[i].y_min=System.Math.Min(y_min[i],(int)haespotinfo[i].y-addsize);
				haespotinfo[i].y_max=System.Math.Max(y_max[i],(int)haespotinfo[i].y+addsize);
				Totalarea+=area[i];
			}

			double needscale=0.15;


			double howmany=exist_n+(exist_n-lbl_num)*needscale;
			double eachmenscale=Totalarea/howmany;
			double scalegosa=eachmenscale*needscale;

			int[] minnumber=GosaMinNumber(area,eachmenscale,scalegosa,exist_n);

			int labelmaximum=lbl_num;

			for(int i=0;i<minnumber.Length;i++)
			{
				if(minnumber[i]>1)
				{
					int cutleft=haespotinfo[i].x_min;
					int cuttop=haespotinfo[i].y_min;
					int cutright=haespotinfo[i].x_max;
					int cutbottom=haespotinfo[i].y_max;

					CImage haelbl=lblimg.CutRect(cutleft,cuttop,cutright,cutbottom);
					CImage haenega=nega.CutRect(cutleft,cuttop,cutright,cutbottom);
					for(int yyy=0;yyy<haelbl.Y;yyy++)
					{
						for(int xxx=0;xxx<haelbl.X;xxx++)
						{
							ushort sigg=haelbl.GetSignal(xxx,yyy);
							if(sigg==i+1)
								haelbl.SetSignal(1,xxx,yyy);
							else
							{
								haelbl.SetSignal(0,xxx,yyy);
								haenega.SetSignal(0,xxx,yyy);
							}
						}
					}


					CImage divided=CLabelPiece.DivideBinalizedImage(haenega,haelbl,minnumber[i],minnumber[i]*20);

					int label_num=(int)divided.extra_data;
					double[] labelpoint=new double[label_num];
					double[] cx=new double[label_num];
					double[] cy=new double[label_num];
					for(int yyy=0;yyy<divided.Y;yyy++)
					{
						for(int xxx=0;xxx<divided.X;xxx++)
						{
							int label=divided.img[xxx+yyy*divided.X];
							if(label>0)
							{
								label--;
								labelpoint[label]++;
								cx[label]+=xxx;
								cy[label]+=yyy;
							}
						}
					}
					for(int zzz=0;zzz<label_num;zzz++)
					{
						cx[zzz]/=labelpoint[zzz];
						cy[zzz]/=labelpoint[zzz];
					}
					CImage newlabel=OptimizedWithEM(haenega,cx,cy,label_num);
					haenega.Comment="EM対象画像";
					CGlobalCommon.DispImage(haenega);
					
					ushort[] labelconvert=new ushort[label_num];
					for(int labelpointnext=0;labelpointnext<label_num;labelpointnext++)
					{
						int newlabelvalue=i+1;
						if(labelpointnext!=0)
						{
							labelmaximum++;
							newlabelvalue=labelmaximum;
						}
						labelconvert[labelpointnext]=(ushort)newlabelvalue;
					}
					for(int yyy=label_num-1;yyy>=0;yyy--)
					{
						newlabel.SwapSignal((ushort)(yyy+1),labelconvert[yyy]);
					}
					
					for(int yyy=0;yyy<haelbl.X*haelbl.Y;yyy++)
					{
						if(haelbl.img[yyy]>0)
						{
							haelbl.img[yyy]=newlabel.img[yyy];
						}
					}
					for(int yyy=cuttop;yyy<cutbottom;yyy++)
					{
						for(int xxx=cutleft;xxx<cutright;xxx++)
						{
							ushort sig=haelbl.GetSignal(xxx-cutleft,yyy-cuttop);
							if(sig!=0)
								lblimg.SetSignal(sig,xxx,yyy);
						}
					}
					System.Console.Write(label_num.ToString());
				}
				else
				{
					System.Console.Write("1");
				}
			}
			lblimg.extra_data=labelmaximum;
			System.Console.Write("/");
			return lblimg;
		}

		static public CImage MakeLabelImageDividedEachDrosophila(CImage nega,CImage lblimg,int lbl_num,int exist_n)
		{
			// Splits labels of lblimg judged to hold several objects; each label's expected count
			// comes from GosaMinNumber fitting areas to a per-object area. A label expecting more
			// than one has its window cut from lblimg and nega, seeds found by template fitting or
			// by CLabelPiece, and the seeds refined by OptimizedWithEM on the nega pixels. The
			// first EM component keeps the original label and the rest get numbers after lbl_num.
			// lblimg is changed in place and returned with the new total in extra_data.
			CSpotInfo[] haespotinfo=new CSpotInfo[lbl_num];
			double[] area=new double[lbl_num];
			double[] y=new double[lbl_num];
			double[] x=new double[lbl_num];
			int[] x_max=new int[lbl_num];
			int[] x_min=new int[lbl_num];
			int[] y_max=new int[lbl_num];
			int[] y_min=new int[lbl_num];
			for(int h=0;h<lblimg.Y;h++)
			{
				for(int w=0;w<lblimg.X;w++)
				{
					int tmpl=lblimg.img[w+h*lblimg.X];
					if(tmpl!=0)
					{
						tmpl--;
						area[tmpl]++;
						y[tmpl]+=h;
						x[tmpl]+=w;
						
						// All four bounds still at 0 mark a label not yet seen, so its first pixel
						// seeds the box.
						if(x_min[tmpl]==0 && x_max[tmpl]==0 && y_max[tmpl]==0 && y_min[tmpl]==0)
						{
							x_min[tmpl]=w;
							x_max[tmpl]=w;
							y_max[tmpl]=h;
							y_min[tmpl]=h;
						}
						else
						{
							if(x_min[tmpl]>w) x_min[tmpl]=w;
							if(x_max[tmpl]<w) x_max[tmpl]=w;
							if(y_min[tmpl]>h) y_min[tmpl]=h;
							if(y_max[tmpl]<h) y_max[tmpl]=h;
						}
					}
				}
			}
			int addsize=16;

			double Totalarea=0;
			for(int i=0;i<lbl_num;i++)
			{
				haespotinfo[i]=new CSpotInfo();
				haespotinfo[i].x=x[i]/area[i];
				haespotinfo[i].y=y[i]/area[i];
				haespotinfo[i].area=area[i];
				// The window is the label's box, widened where needed to reach ±16 around its
				// centroid. Example: a box 30..50 with centroid x 38 becomes 22..54.
				haespotinfo[i].x_min=System.Math.Min(x_min[i],(int)haespotinfo[i].x-addsize);
				haespotinfo[i].x_max=System.Math.Max(x_max[i],(int)haespotinfo[i].x+addsize);
				haespotinfo[i].y_min=System.Math.Min(y_min[i],(int)haespotinfo[i].y-addsize);
				haespotinfo[i].y_max=System.Math.Max(y_max[i],(int)haespotinfo[i].y+addsize);
				Totalarea+=area[i];
			}

			double needscale=0.15;


			// howmany inflates exist_n by 15% of the objects not yet separated, eachmenscale is
			// the area of one object, and scalegosa is 15% of that. Example: exist_n 5, lbl_num 3
			// and total area 1200 give 5.3, about 226.4 and about 34.0.
			double howmany=exist_n+(exist_n-lbl_num)*needscale;
			double eachmenscale=Totalarea/howmany;
			double scalegosa=eachmenscale*needscale;

			// Each label gets a count of at least 1, with all counts summing to exist_n; see
			// GosaMinNumber.
			int[] minnumber=GosaMinNumber(area,eachmenscale,scalegosa,exist_n);

			int labelmaximum=lbl_num;

			//テンプレート切り出し作成

			for(int i=0;i<minnumber.Length;i++)
			{
				// A label expecting one object, or zero when exist_n is below lbl_num and no count
				// is assigned, is left unchanged.
				if(minnumber[i]>1)
				{
					// Templates are built only when a split is needed, and at most once while tms
					// stays set.
					if(Drosophila.tms==null)
					{
						Drosophila.tms= Drosophila.MakeTemplates();
					}

					int cutleft=haespotinfo[i].x_min;
					int cuttop=haespotinfo[i].y_min;
					int cutright=haespotinfo[i].x_max;
					int cutbottom=haespotinfo[i].y_max;

					CImage haelbl=lblimg.CutRect(cutleft,cuttop,cutright,cutbottom);
					CImage haenega=nega.CutRect(cutleft,cuttop,cutright,cutbottom);
					// Within the window, other labels' pixels are cleared in both cuts, so haelbl
					// becomes a 0/1 mask of this label and haenega keeps intensity only on it.
					for(int yyy=0;yyy<haelbl.Y;yyy++)
					{
						for(int xxx=0;xxx<haelbl.X;xxx++)
						{
							ushort sigg=haelbl.GetSignal(xxx,yyy);
							if(sigg==i+1)
								haelbl.SetSignal(1,xxx,yyy);
							else
							{
								haelbl.SetSignal(0,xxx,yyy);
								haenega.SetSignal(0,xxx,yyy);
							}
						}
					}
					double[] cx=null;
					double[] cy=null;
					int label_num=0;

					// Template path: pixels are tried as centres in SearchOrder, the template
					// sequence covering most of the mask is chosen, and each placed template's
					// pixel centroid becomes a seed.
					if(minnumber[i]<AlgorithmSwitch)
					{
						Point[] SearchOrder=Drosophila.GetSotrtedPoint(haelbl);
						int[] optimumexclusive=SerachOptimizedExclusion(Drosophila.tms,haelbl,minnumber[i],SearchOrder);
						CImage[] exclude=Drosophila.ExcludeTemp(Drosophila.tms,optimumexclusive,haelbl,SearchOrder);
						label_num=exclude.Length;
						// When no template fits, the whole component is the one seed, as when the
						// divider below finds nothing.
						if(label_num<1)
						{
							exclude=new CImage[]{haelbl};
							label_num=1;
						}
						cx=new double[exclude.Length];
						cy=new double[exclude.Length];
						for(int k=0;k<exclude.Length;k++)
						{
							double num=0,sum_cx=0,sum_cy=0;
							for(int yyy=0;yyy<exclude[k].Y;yyy++)
							{
								for(int xxx=0;xxx<exclude[k].X;xxx++)
								{
									if(exclude[k].img[xxx+yyy*exclude[0].X]>0)
									{
										num++;
										sum_cy+=yyy;
										sum_cx+=xxx;
									}
								}
							}
							cx[k]=sum_cx/num;
							cy[k]=sum_cy/num;
						}
					}
					else
					{
						// Divider path: the centroids of its labels become seeds, and the label
						// count is read from extra_data.
						CImage divided=CLabelPiece.DivideBinalizedImage(haenega,haelbl,minnumber[i],minnumber[i]*RepeatNumber);
						label_num=(int)divided.extra_data;
						if(label_num<1)
						{
							divided=haelbl.Copy();
							label_num=1;
						
						}
						double[] labelpoint=new double[label_num];
						cx=new double[label_num];
						cy=new double[label_num];
						for(int yyy=0;yyy<divided.Y;yyy++)
						{
							for(int xxx=0;xxx<divided.X;xxx++)
							{
								int label=divided.img[xxx+yyy*divided.X];
								if(label>0)
								{
									label--;
									labelpoint[label]++;
									cx[label]+=xxx;
									cy[label]+=yyy;
								}
							}
						}
						for(int zzz=0;zzz<label_num;zzz++)
						{
							cx[zzz]/=labelpoint[zzz];
							cy[zzz]/=labelpoint[zzz];
						}
					}
					// Seeds are in window coordinates, matching haenega.
					CImage newlabel=OptimizedWithEM(haenega,cx,cy,label_num);
					haenega.Comment="EM対象画像";
					CGlobalCommon.DispImage(haenega);
					
					// EM label 1 maps back to i+1, and labels 2..K map to labelmaximum+1 onward.
					// Example: label 2 split in three with labelmaximum 4 gives 1→2, 2→5, 3→6.
					ushort[] labelconvert=new ushort[label_num];
					for(int labelpointnext=0;labelpointnext<label_num;labelpointnext++)
					{
						int newlabelvalue=i+1;
						if(labelpointnext!=0)
						{
							labelmaximum++;
							newlabelvalue=labelmaximum;
						}
						labelconvert[labelpointnext]=(ushort)newlabelvalue;
					}
					// Renumbering runs from the top down. Each target is at least its source and
					// higher sources have already moved, so no pixel is renumbered twice.
					for(int yyy=label_num-1;yyy>=0;yyy--)
					{
						newlabel.SwapSignal((ushort)(yyy+1),labelconvert[yyy]);
					}
					
					// Only pixels inside the original mask take EM labels. A pixel EM leaves at 0
					// becomes 0 here, and the paste below then keeps its old label.
					for(int yyy=0;yyy<haelbl.X*haelbl.Y;yyy++)
					{
						if(haelbl.img[yyy]>0)
						{
							haelbl.img[yyy]=newlabel.img[yyy];
						}
					}
					// Pasting covers the window from its top-left corner up to, but not including,
					// cutright and cutbottom, and writes only nonzero labels.
					for(int yyy=cuttop;yyy<cutbottom;yyy++)
					{
						for(int xxx=cutleft;xxx<cutright;xxx++)
						{
							ushort sig=haelbl.GetSignal(xxx-cutleft,yyy-cuttop);
							if(sig!=0)
								lblimg.SetSignal(sig,xxx,yyy);
						}
					}
				}
			}
			// extra_data carries the new label total back to Detection.
			lblimg.extra_data=labelmaximum;
			return lblimg;
		}
		
		/// <summary>
		/// Fits K 2D Gaussians to the pixel positions of dat, each position weighted by its pixel
		/// value. Returns an image labelling each pixel with the component of highest
		/// responsibility (1..K), or 0 where all responsibilities are zero. Components start at the
		/// seeds (mx, my) with weight 1/K, and five EM rounds then update weights, means and
		/// covariances.
		/// </summary>
		static private CImage OptimizedWithEM(CImage dat,double[] mx,double[] my,int K)
		{
			long TotalIntensity= dat.TotalIntensity();

			//その座標にある確率密度
			double[] denomi=new double[dat.X*dat.Y];
			
			//混合率を1/Kであることにする。
			double[] a=new double[K];

			double[][] reprate=new double[K][];
			//平均値
			double[][] m=new double[K][];
			//分散共分散行列
			double[][] sk=new double[K][];

			
			// Fixed number of EM rounds, with no convergence test.
			int EMDECISION=5;
			
			//初期値の設定
			for(int i=0;i<K;i++)
			{
				a[i]=(double)1/K;
				m[i]=new double[2];
				sk[i]=new double[3];
				// sk holds σxx, σyy and σxy in that order, as gauss_density reads them; the start
				// is an isotropic variance of 20.
				sk[i][0]=20;
				sk[i][1]=20;
				sk[i][2]=0;
				reprate[i]=new double[dat.X*dat.Y];
			}
			for(int i=0;i<K;i++)
			{
				m[i][0]=mx[i];
				m[i][1]=my[i];
			}
			// The starting model is drawn only for display.
			CImage init=MakeGaussImage(TotalIntensity,K,a,sk,m,dat.X,dat.Y);
			init.Comment="EM初期値";
			CGlobalCommon.DispImage(init);

			double[] newmeans=new double[3];

			for(int iteration=0;iteration<EMDECISION;iteration++)
			{
				// E-step: per pixel, reprate[k] is the component density divided by the mixture
				// density, or 0 where the mixture is 0.
				CalcDenomi(ref denomi,m,sk,a,K,dat.X,dat.Y);
				for(int k=0;k<K;k++)
				{
					for(int i=0;i<dat.Y;i++)
					{
						for(int j=0;j<dat.X;j++)
						{
							double gdenc=gauss_density(a[k],sk[k],m[k],j,i);
							if(denomi[j+i*dat.X]>0)
							{
								reprate[k][j+i*dat.X]=gdenc/denomi[j+i*dat.X];
							}
							else
								reprate[k][j+i*dat.X]=0;
						}
					}
				}
				// px[k] is the intensity-weighted responsibility mass of component k; it divides
				// every M-step update below.
				double[] px=new double[K];
				for(int k=0;k<K;k++)
				{
					for(int i=0;i<dat.Y;i++)
					{
						for(int j=0;j<dat.X;j++)
						{
							px[k]+=dat.img[j+i*dat.X]*reprate[k][j+i*dat.X];
						}
					}

				}
				double sumpx=0;
				for(int k=0;k<K;k++)
					sumpx+=px[k];
				for(int k=0;k<K;k++)
				{
					//混合率更新
					a[k]=px[k]/sumpx;

					newmeans[0]=0;
					newmeans[1]=0;
					for(int i=0;i<dat.Y;i++)
					{
						for(int j=0;j<dat.X;j++)
						{
							newmeans[0]+=dat.img[j+i*dat.X]*reprate[k][j+i*dat.X]*j;
							newmeans[1]+=dat.img[j+i*dat.X]*reprate[k][j+i*dat.X]*i;
							
						}
					}
					
					m[k][0]=newmeans[0]/px[k];
					m[k][1]=newmeans[1]/px[k];

					newmeans[0]=0;
					newmeans[1]=0;
					newmeans[2]=0;
					
					for(int i=0;i<dat.Y;i++)
					{
						for(int j=0;j<dat.X;j++)
						{
							double x=j-m[k][0];
							double y=i-m[k][1];
							newmeans[0]+=dat.img[j+i*dat.X]*reprate[k][j+i*dat.X]*x*x;
							newmeans[1]+=dat.img[j+i*dat.X]*reprate[k][j+i*dat.X]*y*y;
							newmeans[2]+=dat.img[j+i*dat.X]*reprate[k][j+i*dat.X]*x*y;
							
						}
					}
					
					sk[k][0]=newmeans[0]/px[k];
					sk[k][1]=newmeans[1]/px[k];
					sk[k][2]=newmeans[2]/px[k];
					
					// Caps the covariance trace at 100, scaling all three terms by one factor so
					// the shape is kept. Example: trace 140 scales by about 0.714, taking σxx 80
					// to 57.1.
					double restriction=100;
					
					if(sk[k][0]+sk[k][1]>restriction)
					{
						double scale=restriction/(sk[k][0]+sk[k][1]);
						sk[k][0]*=scale;
						sk[k][1]*=scale;
						sk[k][2]*=scale;
					}
				}
			}

			// A final E-step with the last parameters feeds the hard assignment.
			CalcDenomi(ref denomi,m,sk,a,K,dat.X,dat.Y);
			for(int k=0;k<K;k++)
			{
				for(int i=0;i<dat.Y;i++)
				{
					for(int j=0;j<dat.X;j++)
					{
						double gdenc=gauss_density(a[k],sk[k],m[k],j,i);
						if(denomi[j+i*dat.X]>0)
						{
							reprate[k][j+i*dat.X]=gdenc/denomi[j+i*dat.X];
						}
						else
							reprate[k][j+i*dat.X]=0;
					}
				}
			}


			CImage ret=new CImage(dat.X,dat.Y);
			for(int i=0;i<dat.Y;i++)
			{
				for(int j=0;j<dat.X;j++)
				{
					// Argmax over components; the strict < keeps ties on the lower index.
					int maxlabel=0;
					double max=reprate[0][j+i*dat.X];
					if(max>0)
						maxlabel=1;
					for(int k=1;k<K;k++)
					{
						if(max<reprate[k][j+i*dat.X])
						{
							max=reprate[k][j+i*dat.X];
							maxlabel=k+1;
						}
					}
					ret.img[j+i*ret.X]=(ushort)maxlabel;
				}
			}
			return ret;
		}

		/// <summary>
		/// Fills denomi with the mixture density, Σk gauss_density, at every pixel. It is cleared
		/// first because the array is reused across EM rounds.
		/// </summary>
		private static void CalcDenomi(ref double[] denomi, double[][] m,double[][] sk, double[] a, int K, int X, int Y)
		{
			for(int i=0;i<X*Y;i++)
				denomi[i]=0;
			for(int i=0;i<Y;i++)
			{
				for(int j=0;j<X;j++)
				{
					for(int k=0;k<K;k++)
					{
						denomi[j+i*X]+=gauss_density(a[k],sk[k],m[k],j,i);
					}
				}
			}
		}

		/// <summary>
		/// Computes a/√detΣ · exp(−½·dᵀΣ⁻¹d) with the closed-form 2×2 inverse; the 1/(2π) factor is
		/// left out because it cancels in responsibilities. Example: Σ = (20, 20, 0) and d = (4, 0)
		/// give det 400, h = −0.4 and a/20·e^−0.4.
		/// </summary>
		static private double gauss_density(double a,double[] sk,double[] m,double x,double y)
		{
			//ガウス分布の計算

			double detSigma=sk[0]*sk[1]-sk[2]*sk[2];
			double xm1,ym2;
			xm1=x-m[0];
			ym2=y-m[1];
			double h=(xm1*(   xm1*sk[1]-ym2*sk[2]   )+ym2*(    (-1)*xm1*sk[2]+ym2*sk[0]    ))/detSigma/(-2);
			return a/System.Math.Sqrt(detSigma)*System.Math.Exp(h);
		}

		/// <summary>
		/// Draws the mixture as an image scaled so its pixel sum matches TotalIntensity, so the
		/// 1/(2π) factor here cancels in that scaling. Example: a data total of 50000 and a model
		/// sum of 2.5 give a scale of 20000.
		/// </summary>
		private static CImage MakeGaussImage(double TotalIntensity,int K,double[] a,double[][] sk,double[][] m,int X,int Y)
		{
			double gaussfactor=1.0/(2*Math.PI);
			double[] denomi=new double[X*Y];
			double TotalIntens=0;
			for(int i=0;i<K;i++)
			{
				for(int j=0;j<Y;j++)
				{
					for(int k=0;k<X;k++)
					{
						double denomitemp=gauss_density(a[i]*gaussfactor,sk[i],m[i],k,j);
						denomi[k+j*X]+=denomitemp;
						TotalIntens+=denomitemp;
					}
				}
			}
			double scale=TotalIntensity/TotalIntens;
			CImage ret=new CImage(X,Y);
			for(int i=0;i<Y;i++)
			{
				for(int j=0;j<X;j++)
				{
					double result=(ushort)(denomi[j+i*X]*scale);
					if(result>65535)
						result=65535;
					if(result<0)
						result=0;
					ret.img[j+i*ret.X]=(ushort)result;
				}
			}
			ret.Comment="EM結果";
			return ret;
		}

		
		/// <summary>
		/// Collects the coordinates of every pixel that is nonzero after DistanceTransformation of
		/// the mask. value[] is the key of a descending bubble sort that swaps only on strict &lt;,
		/// so equal keys keep raster order.
		/// </summary>
		private static Point[] GetSotrtedPoint(CImage BinerizedImage)
		{
			CImage img=DistanceTransformation.Do(BinerizedImage);
			img.Comment="距離変換";
			int N=0;
			int i;
			// The first pass counts the nonzero pixels to size the arrays.
			for(i=0;i<img.X*img.Y;i++)
			{
				if(img.img[i]>0)
				{
					img.img[i]=1;
					N++;
				}
			}

			ushort[] value=new ushort[N];
			Point[] pt=new Point[N];
			N=0;
			for(int j=0;j<img.Y;j++)
			{
				for(int k=0;k<img.X;k++)
				{
					if(img.img[k+j*img.X]>0)
					{
						value[N]=img.img[k+j*img.X];
						pt[N].X=k;
						pt[N].Y=j;

						N++;
					}
				}
			}

			//とりま順番並び変えて軌道修正じゃー
			for(i=1;i<N;i++)
			{
				for(int j=0;j<N-i;j++)
				{
					if(value[j]<value[j+1])
					{
						ushort tmp=value[j];
						int tmpX=pt[j].X;
						int tmpY=pt[j].Y;

						value[j]=value[j+1];
						pt[j].X=pt[j+1].X;
						pt[j].Y=pt[j+1].Y;

						value[j+1]=tmp;
						pt[j+1].X=tmpX;
						pt[j+1].Y=tmpY;
					}
				}
			}
			return pt;
		}

		/// <summary>
		/// Tries every sequence of n template indices, pruned by NextOptimized, placing each
		/// template in turn into what earlier ones left of target, and keeps the sequence covering
		/// the most pixels. The returned indices are the leading part of that sequence whose
		/// placements all succeeded, so its length is 0 to n. Example: 17 templates and n 3 give at
		/// most 4913 sequences.
		/// </summary>
		public static int[] SerachOptimizedExclusion(CImage[] tms,CImage target,int n,Point[] SearchOrder)
		{

			int score=0;
			int[] max_t_n=new int[n];
			// Template 0 stands until a sequence scores; when none does, it fits nowhere either,
			// and no placement is returned.
			for(int i=0;i<max_t_n.Length;i++)
				max_t_n[i]=0;
			
			int[] t_n=new int[n];
			int[] scoretmp=new int[n];
			for(int tmptn1=0;tmptn1<tms.Length;tmptn1++)
			{
				// Forces a collection between first-template branches, since each evaluation
				// allocates several image copies.
				System.GC.Collect();
				t_n[0]=tmptn1;
				NextOptimized(tms,target,ref t_n,ref scoretmp,ref score,ref max_t_n,n-1,SearchOrder);
			}
			System.GC.Collect();
			CImage[] result=ExcludeTemp(tms,max_t_n,target,SearchOrder);

			int cutnumber=0;
			// Placements stop at the first zero score, so counting up to it gives the number of
			// templates that fit.
			for(int i=0;i<result.Length;i++)
			{
				if(result[i].extra_data==0)
					break;
				cutnumber++;
			}

			int[] ret=new int[cutnumber];

			for(int i=0;i<cutnumber;i++)
			{
				ret[i]=max_t_n[i];
			}

			return ret;

		}
		
		/// <summary>
		/// Depth-first enumeration: the call with parameter n fills position v.Length−n with each
		/// template in turn and recurses. At n 0 the filled sequence is scored by ExcludeTemp and
		/// copied to max_v only when its total strictly beats maxscore. score keeps the
		/// per-position results of the latest scored sequence.
		/// </summary>
		private static bool NextOptimized(CImage[] tms,CImage target,ref int[] v, ref int[] score, ref int maxscore, ref int[] max_v, int n, Point[] SearchOrder)
		{
			bool next=true;
			if(n!=0)
			{
				for(int tmptn=0;tmptn<tms.Length;tmptn++)
				{
					v[v.Length-n]=tmptn;
					bool next_v=NextOptimized(tms,target,ref v,ref score,ref maxscore,ref max_v,n-1,SearchOrder);
					if(next_v==false)
						break;
				}
			}
			else
			{
				CImage[] exclude=ExcludeTemp(tms,v,target,SearchOrder);
				int tmpscore=0;
				for(int i=0;i<v.Length;i++)
				{
					score[i]=(int)exclude[i].extra_data;
					tmpscore+=score[i];
					exclude[i].img=null;
					exclude[i]=null;
				}

				if(maxscore<tmpscore)
				{
					maxscore=tmpscore;
					for(int i=0;i<v.Length;i++)
					{
						max_v[i]=v[i];
					}
				}
			}
			// Pruning: when the position before the one the caller varies placed nothing, every
			// later placement scores 0 whatever the caller picks, so false tells the caller to
			// stop its loop. Example: with n 0 and length 3, a zero at position 1 ends the loop
			// over position 2.
			if(score.Length>(n+1))
			{
				if(score[(v.Length)-n-2]==0)
					next=false;
			}
			return next;
		}
		
		/// <summary>
		/// Places the templates t_n in order, each fitted into a copy of what remains of target
		/// after subtracting earlier placements; the placed pixels become ret[i], with their count
		/// in extra_data. It stops at the first template that fits nowhere: that entry holds the
		/// unchanged remainder with score 0, and later entries stay empty 0×0 images scoring 0.
		/// </summary>
		private static CImage[] ExcludeTemp(CImage[] temp,int[] t_n,CImage target,Point[] SearchOrder)
		{
			//遅くても拡張性のあるアルゴリズムを作る。
			CImage target1=target.Copy();
			int[] score=new int[t_n.Length];
			CImage[] ret=new CImage[t_n.Length];
			for(int i=0;i<score.Length;i++)
				ret[i]=new CImage(0,0);
			for(int i=0;i<t_n.Length;i++)
			{
				ret[i]=target1.Copy();
				score[i]=ExcludeOneTemp2(temp[t_n[i]],ref ret[i],SearchOrder);
				if(score[i]==0)
					break;
				target1.subtraction(ret[i]);
			}
			for(int i=0;i<score.Length;i++)
				ret[i].extra_data=score[i];
			return ret;
		}
		
		/// <summary>
		/// Scans candidate centres in raster order and takes the first where every template pixel
		/// equal to 1 lands on a nonzero target pixel. target is then replaced by a new image
		/// holding only the template there, and the number of its pixels is returned. With no fit,
		/// target is unchanged and 0 is returned.
		/// </summary>
		private static int ExcludeOneTemp(CImage tmi,ref CImage target)
		{
			int score=0;
			bool loopfinish=false;
			for(int j=0;j<target.Y;j++)
			{
				for(int i=0;i<target.X;i++)
				{
					if(loopfinish==true)
						break;
					// The template is centred on the candidate, so a 28-wide template starts 14
					// pixels left of it and 14 above.
					int x=i-tmi.X/2;
					int y=j-tmi.Y/2;

					bool done=false;
					for(int k=y;k<y+tmi.Y;k++)
					{
						for(int l=x;l<x+tmi.X;l++)
						{
							int lx=l-x;
							int ky=k-y;
							if(tmi.GetSignal(lx,ky)==1 && target.GetSignal(l,k)==0)
								done=true;
							if(done==true)
								break;
						}
					}
					if(done==false)
					{
						target=new CImage(target.X,target.Y);
						for(int k=y;k<y+tmi.Y;k++)
						{
							for(int l=x;l<x+tmi.X;l++)
							{
								int lx=l-x;
								int ky=k-y;
								if(tmi.GetSignal(lx,ky)==1)
								{
									loopfinish=true;
									target.SetSignal(1,l,k);
									score++;
								}
							}
						}
					}
				}
			}
			return score;
		}

		/// <summary>
		/// Same fit as ExcludeOneTemp, but the candidate centres come from SearchOrder, so the
		/// first fitting point in that order wins.
		/// </summary>
		private static int ExcludeOneTemp2(CImage tmi,ref CImage target,Point[] SearchOrder)
		{
			int score=0;
			bool loopfinish=false;
			for(int j=0;j<SearchOrder.Length;j++)
			{
				int tx=SearchOrder[j].X;
				int ty=SearchOrder[j].Y;
					
				if(loopfinish==true)
					break;
				int x=tx-tmi.X/2;
				int y=ty-tmi.Y/2;

				bool done=false;
				for(int k=y;k<y+tmi.Y;k++)
				{
					for(int l=x;l<x+tmi.X;l++)
					{
						int lx=l-x;
						int ky=k-y;
						if(tmi.GetSignal(lx,ky)==1 && target.GetSignal(l,k)==0)
							done=true;
						if(done==true)
							break;
					}
				}
				if(done==false)
				{
					target=new CImage(target.X,target.Y);
					for(int k=y;k<y+tmi.Y;k++)
					{
						for(int l=x;l<x+tmi.X;l++)
						{
							int lx=l-x;
							int ky=k-y;
							if(tmi.GetSignal(lx,ky)==1)
							{
								loopfinish=true;
								target.SetSignal(1,l,k);
								score++;
							}
						}
					}
				}
			}
			return score;
		}
		
		/// <summary>
		/// Builds the template set once and caches it in the static templateset: ellipses of
		/// semi-axes 14×3 at 8 angles over half a turn, for each x-scale 1, 0.5 (scales down to 0.4;
		/// 0.25 is not used), and then one radius-3 disc. That gives 8·2+1 = 17 templates, each
		/// 28×28.
		/// </summary>
		static public CImage[] MakeTemplates()
		{
			// The counting loop mirrors the build loop below, so the array has exactly one slot
			// per template.
			if(templateset==null)
			{
				int tmplsize=14;
				CImage tmpl=new CImage(tmplsize*2,tmplsize*2);
				
				double longsize=14;
				double shortsize=3;
				double rotatebai=0.5;
				double sizelimit=0.4;

				int zentaikaitensuu=8;
				int tempnum=0;
				double bairitu=1;
				while(bairitu>sizelimit)
				{
					for(int i=0;i<zentaikaitensuu;i++)
						tempnum++;
					bairitu*=rotatebai;
				}
				tempnum++;


				templateset=new CImage[tempnum];
				//約３の楕円のテンプレートを作成
				for(int i=0;i<tmpl.Y;i++)
					for(int j=0;j<tmpl.X;j++)
					{
						ushort sig=0;
						

						int x=j-tmplsize;
						int y=i-tmplsize;

						// Integer offsets are divided by double semi-axes. Example: (13, 1) gives
						// 0.862 + 0.111 = 0.973 < 1, so it is inside.
						double rnorma=(x/longsize)*(x/longsize)+(y/shortsize)*(y/shortsize);
						if(rnorma<1)
							sig=1;
						tmpl.img[j+i*tmpl.X]=sig;
					}
				// Translate the centre to the origin, scale x, rotate, then translate back.
				// AffineTransformNearest maps through the inverse, so the output shows the mask
				// transformed forward.
				Matrix mat_before=new Matrix(3,3);
				mat_before.Element[0,0] = 1;
				mat_before.Element[1,1] = 1;
				mat_before.Element[2,2] = 1;
				mat_before.Element[2,0] = -1*tmplsize;
				mat_before.Element[2,1] = -1*tmplsize;
				
				Matrix mat_after=new Matrix(3,3);
				mat_after.Element[0,0] = 1;
				mat_after.Element[1,1] = 1;
				mat_after.Element[2,2] = 1;
				mat_after.Element[2,0] = tmplsize;
				mat_after.Element[2,1] = tmplsize;

				//角度
				//大きさ
				tempnum=0;
				double shukusyaku=1;
				while(shukusyaku>sizelimit)
				{
					Matrix zokusyuu=new Matrix(3,3);
					zokusyuu.Element[0,0]=shukusyaku;
					zokusyuu.Element[1,1]=1;
					zokusyuu.Element[2,2]=1;

					for(int i=0;i<zentaikaitensuu;i++)
					{
						// Angles step by π/8 over half a turn, which is enough because the ellipse
						// is unchanged by a turn of π; the label reads template45 for i 2.
						double radin=(Math.PI/zentaikaitensuu)*i;
			

						Matrix rot=new Matrix(3,3);
						rot.Element[0,0] = Math.Cos(radin);
						rot.Element[1,0] = Math.Sin(radin);
						rot.Element[0,1] = -Math.Sin(radin);
						rot.Element[1,1] = Math.Cos(radin);
						rot.Element[2,2] = 1;
						CImage rotated=Drosophila.AffineTransformNearest(tmpl,mat_before*zokusyuu*rot*mat_after);
						
						
						rotated.Comment="template"+((radin/(2*Math.PI))*360).ToString();
						templateset[tempnum]=rotated.Copy();
						tempnum++;
					}
					shukusyaku*=rotatebai;
				}
				//小さい楕円を最後に追加する。
				for(int i=0;i<tmpl.Y;i++)
					for(int j=0;j<tmpl.X;j++)
					{
						ushort sig=0;
						
						int x=j-tmplsize;
						int y=i-tmplsize;

						// A disc of radius 3 (x² + y² < 9), placed last.
						double rnorma=(x/shortsize)*(x/shortsize)+(y/shortsize)*(y/shortsize);
						if(rnorma<1)
							sig=1;
						tmpl.img[j+i*tmpl.X]=sig;
					}
				templateset[tempnum]=tmpl.Copy();
			}
			return templateset;
		}
		/// <summary>
		/// Like AffineTransform, but samples the nearest pixel by rounding and GetSignal, using the
		/// row-vector-times-Matrix product.
		/// </summary>
		static private CImage AffineTransformNearest(CImage img, Matrix mat)
		{
			Matrix iv_trans=Matrix.Inverse(mat);
			CImage res=new CImage(img.X,img.Y);
			
			for(int j = 0; j < img.Y; j++)
			{
				for(int i = 0; i< img.X; i++)
				{
					double[] vec1=new double[3];
					double[] vec2=new double[3];
					vec1[0] = i;
					vec1[1] = j;
					vec1[2] = 1;
					vec2=vec1*iv_trans;

					int x=(int)System.Math.Round(vec2[0]);
					int y=(int)System.Math.Round(vec2[1]);
					
					res.img[j*res.X + i] = img.GetSignal(x,y);
				}
			}
		
			return res;
		}
		
		/// <summary>
		/// Grows labels into zero pixels one ring per pass until a pass starts with no zero pixel,
		/// and returns the grown image. A zero pixel with a labelled 4-neighbour takes the label
		/// with the most votes among its eight neighbours, where 4-neighbours count 4 and diagonals
		/// 1; 65535 in a 4-neighbour counts as empty. Each pass reads lbl and writes work, so the
		/// scan order within a pass does not matter.
		/// </summary>
		private static CImage expand_labelimage(CImage input_lbl)
		{
			CImage lbl=input_lbl.Copy();

			CImage work=new CImage(lbl.X,lbl.Y);

			ushort[] neighborhood_sig=new ushort[8];
			ushort[] tmpsigni=new ushort[8];
			ushort[] max_overlap_2=new ushort[8];

			bool finish0=true;
			bool enc=false;

			while(finish0)
			{
				finish0=false;
				for(int ii=0;ii<lbl.Y;ii++)
				{
					for(int jj=0;jj<lbl.X;jj++)
					{
						ushort tmpsg=lbl.GetSignal(jj,ii);
						if(tmpsg==0)
						{
							finish0=true;

							neighborhood_sig[0]=lbl.GetSignal(jj,ii-1);
							neighborhood_sig[1]=lbl.GetSignal(jj+1,ii);
							neighborhood_sig[2]=lbl.GetSignal(jj,ii+1);
							neighborhood_sig[3]=lbl.GetSignal(jj-1,ii);
							//つながっている点だと取り出しが困る
							for(int o=0;o<4;o++)
							{
								if(neighborhood_sig[o]==65535)
									neighborhood_sig[o]=0;
							}

							if(neighborhood_sig[0]>0 || neighborhood_sig[1]>0
								|| neighborhood_sig[2]>0 || neighborhood_sig[3]>0)
							{
								enc=false;
								neighborhood_sig[4]=lbl.GetSignal(jj-1,ii-1);
								neighborhood_sig[5]=lbl.GetSignal(jj+1,ii-1);
								neighborhood_sig[6]=lbl.GetSignal(jj+1,ii+1);
								neighborhood_sig[7]=lbl.GetSignal(jj-1,ii+1);
								//つながっている点だと取り出しが困る
								for(int o=4;o<7;o++)
								{
									if(neighborhood_sig[o]==65535)
										neighborhood_sig[o]=0;
								}
								int tmpsigniindex=0;
								for(int k=0;k<8;k++)
								{
									if(neighborhood_sig[k]>0)
									{
										ushort connectbai=1;
										if(k<4)
											connectbai=4;
										bool already=false;
										
										for(int l=0;l<tmpsigniindex;l++)
										{
											if(tmpsigni[l]==neighborhood_sig[k])
											{
												max_overlap_2[l]+=connectbai;
												already=true;
											}
										}
										if(already==false)
										{
											tmpsigni[tmpsigniindex]=neighborhood_sig[k];
											max_overlap_2[tmpsigniindex]=connectbai;
											tmpsigniindex++;
										}
									}
								}
								// Ties keep the first label met in the order up, right, down,
								// left, then diagonals. Example: 3 above and to the right with
								// three diagonals of 5 gives 8 votes against 3, so the pixel takes
								// 3.
								int maxvote=max_overlap_2[0];
								ushort maxlabel=tmpsigni[0];
								for(int m=1;m<tmpsigniindex;m++)
								{
									if(maxvote<max_overlap_2[m])
									{
										maxvote=max_overlap_2[m];
										maxlabel=tmpsigni[m];
									}
								}
								work.SetSignal(maxlabel,jj,ii);
							}
						}
						else
						{
							work.SetSignal(tmpsg,jj,ii);
						}
					}
				}
				// work is not cleared between passes, so pixels set earlier keep their values;
				// copying it back lets the next pass grow from this ring.
				for(int jjj=0;jjj<lbl.X*lbl.Y;jjj++)
					lbl.img[jjj]=work.img[jjj];
				if(enc)
					break;
			}
			work.Comment="ボロノイ的領域";
			return work;
		}
		/// <summary>
		/// Chooses per-label counts, each from 1 to exist_n − n + 1 and summing to exist_n, that
		/// minimise Σ(area − ((A − B)·count + B))² over labels with area ≥ A; smaller labels add
		/// nothing. All (exist_n − n + 1)^n combinations are tried and the first with the least
		/// error is kept. When exist_n &lt; n no count is valid and all zeros are returned.
		/// Example: A 226.4 and B 34.0 predict 226.4 for one object and 418.8 for two.
		/// </summary>
		static private int[] GosaMinNumber(double[] area,double A,double B,int exist_n)
		{
			int n=area.Length;
			int[] t_n=new int[n];
			int[] max_t_n=new int[n];

			double GosaMin=double.MaxValue;

			int min_num=1;
			int max_num=exist_n-n+1;
			RecursiveCoreForNumber(area,min_num,max_num,ref t_n,ref max_t_n,ref GosaMin,n,exist_n,A,B);

			return max_t_n;
		}

		/// <summary>
		/// Enumerates count vectors position by position. ret is filled in place, and only complete
		/// vectors with the right total are scored into minret and GosaMin.
		/// </summary>
		static private void RecursiveCoreForNumber(double[] area,int min_num,int max_num,ref int[] ret,ref int[] minret,ref double GosaMin,int num,int exist_n,double A,double B)
		{
			int n=ret.Length;
			if(num!=0)
			{
				for(int i=min_num;i<=max_num;i++)
				{
					ret[n-num]=i;
					RecursiveCoreForNumber(area,min_num,max_num,ref ret,ref minret,ref GosaMin,num-1,exist_n,A,B);
				}
				return;
			}
		
			//人数が正しいかどうか
			int total=0;
			for(int i=0;i<ret.Length;i++)
				total+=ret[i];


			if(total==exist_n)
			{
				double d=0;
				for(int i=0;i<ret.Length;i++)
				{
					double theorynum=(A-B)*ret[i]+B;
					double tmp=(area[i]-theorynum)*(area[i]-theorynum);
					if(area[i]>=A)
					{
						d+=tmp;
					}
				}
				if(GosaMin>d)
				{
					GosaMin=d;
					for(int i=0;i<ret.Length;i++)
					{
						minret[i]=ret[i];
					}
				}
			}
		}
	}
}
