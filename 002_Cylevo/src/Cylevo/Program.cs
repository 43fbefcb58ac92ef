/*
 * Runs the analysis from the command line, taking the ini path, then the background image, then
 * any number of photos. Settings from the ini are copied into Drosophila's static fields before
 * any detection, because the detection and chain calls read them there. The background is labelled
 * into containers once and reused for every photo. Each photo's spots are grouped by CaseNo,
 * chains are judged per container, and one row per fly is printed. A per-container summary table
 * follows after all photos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using NSDataSet;
using Melleno;

namespace Cylevo
{
	/// <summary>
	/// The start: reads the settings, finds the containers in the background image, then finds the
	/// flies of each photo, judges their chains and reports them on standard output.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The Windows Forms file dialogs opened by SelectFile need a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			string ininame=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Cylevo.ini");
			if(args.Length>0)
				ininame=args[0];
			// An unreadable ini ends the run with exit code 1 before any setting is read.
			if(CInitFilePram.SetInitFileName(ininame)==false)
			{
				Environment.ExitCode=1;
				return;
			}
			Drosophila.VerdictMode=CInitFilePram.GetParam("VerdictMode").ToInt();
			Drosophila.Param1st=CInitFilePram.GetParam("Param1st").ToDouble();
			Drosophila.Param2nd=CInitFilePram.GetParam("Param2nd").ToDouble();
			Drosophila.Param3rd=CInitFilePram.GetParam("Param3rd").ToDouble();
			Drosophila.VerdictShiftLength=CInitFilePram.GetParam("VerdictShiftLength").ToDouble();
			Drosophila.RepeatNumber=CInitFilePram.GetParam("RepeatNumber").ToInt();
			Drosophila.AlgorithmSwitch=CInitFilePram.GetParam("AlgorithmSwitch").ToInt();
			CGlobalCommon.DispImageOn=CInitFilePram.GetParam("DispImageOn").ToInt()==1;
			double AreaLimitRatio=CInitFilePram.GetParam("AreaLimitRatio").ToDouble();
			double ChainLength=CInitFilePram.GetParam("ChainLength").ToDouble();
			// One count per container, separated by commas. The number of entries sets how many
			// containers are searched for. An entry that is not an integer makes Convert.ToInt32
			// throw.
			string[] cases=CInitFilePram.GetParam("$NumInCase").ToString().Split(',');
			int[] NumInCase=new int[cases.Length];
			for(int i=0;i<cases.Length;i++)
				NumInCase[i]=Convert.ToInt32(cases[i]);

			// What the command line does not give is asked for, one background and one photo.
			string filter="All files|*.*|Images|*.raw;*.bmp;*.jpg";
			string bgname=(args.Length>1)?args[1]:CGlobalCommon.SelectFile(filter,"Background image");
			// A cancelled dialog gives null, and the run ends with nothing printed.
			if(bgname==null)
				return;
			List<string> photos=new List<string>();
			for(int i=2;i<args.Length;i++)
				photos.Add(args[i]);
			if(photos.Count==0)
			{
				string photo=CGlobalCommon.SelectFile(filter,"Photo");
				if(photo==null)
					return;
				photos.Add(photo);
			}

			int[] Indicator_X_Axis=null;
			CImage BGimg=Drosophila.MakeBackGroundLabelImage(CGlobalCommon.ReadIImageFile(bgname),NumInCase.Length,AreaLimitRatio,ref Indicator_X_Axis);

			List<string> caselines=new List<string>();
			Console.WriteLine("image\tcase\tno\tx\ty\theadx\theady\ttailx\ttaily\tarea\ttheta\tchain");
			foreach(string photo in photos)
			{
				CImage img=CGlobalCommon.ReadIImageFile(photo);
				img.Comment=Path.GetFileName(photo);
				CSpotInfo[] spots=Drosophila.Detection(img,BGimg,NumInCase,AreaLimitRatio);
				for(int case_n=0;case_n<NumInCase.Length;case_n++)
				{
					List<CSpotInfo> flies=new List<CSpotInfo>();
					foreach(CSpotInfo spot in spots)
					{
						if(spot.CaseNo==case_n)
							flies.Add(spot);
					}
					double[] hx=new double[flies.Count];
					double[] hy=new double[flies.Count];
					double[] tx=new double[flies.Count];
					double[] ty=new double[flies.Count];
					for(int i=0;i<flies.Count;i++)
					{
						hx[i]=flies[i].headx;
						hy[i]=flies[i].heady;
						tx[i]=flies[i].tailx;
						ty[i]=flies[i].taily;
					}
					bool[] chain=Drosophila.Calc_ChainScore(hx,hy,tx,ty,ChainLength);
					int chained=0;
					for(int i=0;i<flies.Count;i++)
					{
						CSpotInfo s=flies[i];
						s.chain=chain[i];
						s.imagename=img.Comment;
						if(s.chain)
							chained++;
						Console.WriteLine(string.Join("\t",s.imagename,s.CaseNo+1,s.No+1,s.x.ToString("0.00"),s.y.ToString("0.00"),
							s.headx.ToString("0.00"),s.heady.ToString("0.00"),s.tailx.ToString("0.00"),s.taily.ToString("0.00"),
							s.area,s.theta.ToString("0.000"),s.chain));
					}
					// Summary lines are gathered and printed only after every fly row, so the two
					// tables never interleave. Example: "3/5" means 3 of the 5 flies in that
					// container were judged chained.
					caselines.Add(img.Comment+"\t"+(case_n+1)+"\t"+chained+"/"+flies.Count);
				}
			}
			Console.WriteLine("image\tcase\tchain/flies");
			foreach(string line in caselines)
				Console.WriteLine(line);

			// The windows that DispImage opened stay until the user closes them.
			while(Application.OpenForms.Count>0)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}
	}
}
