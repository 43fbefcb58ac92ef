/*
 * Labels regions by flooding from the brightest level down. For each threshold from 255 to 1, it
 * marks masked pixels at or above the threshold and lets existing labels grow into newly marked
 * pixels that touch them through 4-neighbours. Any marked pixels still unlabelled are passed to
 * CLabeling, and its labels are renumbered into fresh global numbers. dest carries the labels from
 * one threshold to the next, and k counts the numbers handed out. The code relies on
 * CImage.GetSignal returning 0 outside the image and on addition saturating at 65535.
 */
using System;
using NSDataSet;

namespace Filter
{
    /// <summary>
    /// 分水界によるラベリング処理
    /// </summary>
    public class WaterThread
    {
        public static CImage Do(CImage Inpt, CImage mask)
        {
            ushort[] sh = new ushort[4];
            int X = Inpt.X;
            int Y = Inpt.Y;
            CImage dest = new CImage(Inpt.X, Inpt.Y);
            CImage tmpdest = new CImage(Inpt.X, Inpt.Y);
            CImage imgbin = new CImage(Inpt.X, Inpt.Y);
            CImage imglabel = new CImage(Inpt.X, Inpt.Y);
            int k = 0;
            int i;
            int x, y;
            int j;
            for (i = 255; i > 0; i--)
            {
                int Num;
                for (j = 0; j < X * Y; j++)
                {
                    // Candidates, meaning pixels at or above threshold i inside the mask, become 0
                    // and all others 65535. Adding dest next then turns already-labelled
                    // candidates into their label, while the others saturate at 65535.
                    if (Inpt.img[j] >= i && mask.img[j] != 0)
                    {
                        tmpdest.img[j] = 0;
                    }
                    else
                    {
                        tmpdest.img[j] = 65535;
                    }
                }
                tmpdest.addition(dest);
                bool bdone = false;
                // Repeats full raster sweeps until one sweep changes nothing; each unlabelled
                // candidate takes the label of its first labelled neighbour in the order up,
                // right, down, left. Changes made earlier in a sweep are seen later in the same
                // sweep, so a label can travel many pixels per sweep.
                while (bdone == false)
                {
                    bdone = true;
                    for (y = 0; y < Y; y++)
                    {
                        for (x = 0; x < X; x++)
                        {
                            if (tmpdest.GetSignal(x, y) == 0)
                            {
                                sh[0] = tmpdest.GetSignal(x, y - 1);
                                sh[1] = tmpdest.GetSignal(x + 1, y);
                                sh[2] = tmpdest.GetSignal(x, y + 1);
                                sh[3] = tmpdest.GetSignal(x - 1, y);
                                for (j = 0; j < 4; j++)
                                {
                                    if (sh[j] != 0 && sh[j] != 65535)
                                    {
                                        bdone = false;
                                        tmpdest.SetSignal(sh[j], x, y);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // Candidates that no existing label could reach become the seeds of new regions.
                for (j = 0; j < X * Y; j++)
                {
                    if (tmpdest.img[j] == 0)
                    {
                        imgbin.img[j] = 1;
                    }
                    else
                    {
                        imgbin.img[j] = 0;
                    }
                }
                {
                    imgbin = CLabeling.Do(ref imgbin);
                    // Num is read from the Comment of the labeling result and used as the number
                    // of labels, 1..Num.
                    Num = Convert.ToInt32(imgbin.Comment);
                    for (j = 0; j < imgbin.X * imgbin.Y; j++)
                    {
                        imglabel.img[j] = 0;
                    }
                    // Labels are renumbered from Num down to 1 into k+1, k+2, ..., so numbers
                    // never repeat across thresholds. For example, with k = 5 and Num = 2, label 2
                    // becomes 6 and label 1 becomes 7.
                    for (int l = Num - 1; l >= 0; l--)
                    {
                        int label = l + 1;
                        k++;
                        for (j = 0; j < imgbin.X * imgbin.Y; j++)
                        {
                            if (imgbin.img[j] == label)
                            {
                                imglabel.img[j] = (ushort)k;
                            }
                        }
                    }
                }
                // Non-candidates go back to 0 before the new numbers are added, so dest holds only
                // labels and zeros for the next threshold.
                tmpdest.SwapSignal(0xffff, 0);
                tmpdest.addition(imglabel);
                for (j = 0; j < X * Y; j++)
                {
                    dest.img[j] = tmpdest.img[j];
                }
            }
            dest.Comment = "分水界";
            // Total number of labels handed out over all thresholds.
            dest.extra_data = k;
            return dest;
        }
    }
}
