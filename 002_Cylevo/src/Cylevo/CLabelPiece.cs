/*
 * Splits a binarized image into a given number of cell regions. A watershed first cuts the image
 * into too many pieces, and those pieces are then grouped so that each group fits an ellipse.
 * DivideBinalizedImage runs several random restarts. In each one, InitParameters seeds every group
 * on a distinct random piece and grows it across touching pieces. UpdateJoinGroups then refits one
 * ellipse per group and reassigns pieces by Mahalanobis distance until nothing changes, and
 * CheckLabelPiece renders the result. Each CLabelPiece carries the per-piece state these calls
 * share, and the restart whose group ellipses give the largest product of resemble scores is
 * returned.
 */
using System;
using System.Collections.Generic;
using NSDataSet;
using Melleno;

namespace Cylevo
{
    /// <summary>
    /// One watershed piece: its centroid, the group it currently belongs to, its distance to every
    /// group's fitted ellipse and which other pieces it touches.
    /// </summary>
    class CLabelPiece
    {
        /// <summary>
        /// Set to the group count by InitParameters; it sizes EachGroupMahalanobis, one entry per
        /// group.
        /// </summary>
        public int n;  //元画像のbin数
        /// <summary>
        /// Number of pieces in the label image; sizes AttachiedLabelPiece, indexed by piece label
        /// minus one.
        /// </summary>
        public int lblnum; //分離ラベルの個数
        /// <summary>
        /// Mean column and row of the piece's pixels; a piece with no pixels gets NaN here.
        /// </summary>
        public double cx,cy;


        ///Algorithm情報
        public int JoinGroup; //自分が属するグループ
        public List<int> AttachedGroup;
        /// <summary>
        /// Filled by UpdateJoinGroups with the Mahalanobis distance from this piece's centroid to
        /// each group's ellipse.
        /// </summary>
        public double[] EachGroupMahalanobis;
        /// <summary>
        /// Flags the pieces that touch this one in 8-connectivity; the piece's own flag is set as
        /// well, because its interior pixels have neighbours with its own label.
        /// </summary>
        public bool[] AttachiedLabelPiece; //属しているラベリング

        public CLabelPiece(int _n, double _cx, double _cy, int _lblnum)
        {
            n = _n;
            lblnum = _lblnum;

            cx = _cx;
            cy = _cy;

            // -1 marks a piece that is in no group yet; InitParameters and UpdateJoinGroups both
            // test for it.
            JoinGroup = -1;
            AttachedGroup = new List<int>();
            EachGroupMahalanobis = new double[n];
            AttachiedLabelPiece = new bool[lblnum];
            for (int i = 0; i < lblnum; i++)
            {
                AttachiedLabelPiece[i] = false;
            }

        }

        /// <summary>
        /// クラスをコピー
        /// </summary>
        /// <returns></returns>
        public CLabelPiece Copy()
        {
            // The constructor allocates fresh arrays, but the lines below replace them with the
            // original's list and arrays. The copy and the original therefore share them, and a
            // change made through either shows in both; only the scalar fields are independent.
            CLabelPiece cp = new CLabelPiece(n, cx, cy, lblnum);
            cp.JoinGroup = this.JoinGroup;
            cp.AttachedGroup = this.AttachedGroup ;
            cp.EachGroupMahalanobis = this.EachGroupMahalanobis;
            cp.AttachiedLabelPiece = this.AttachiedLabelPiece;
            return cp;
        }

        /// <summary>
        /// ランダムにパラメータを設定
        /// </summary>
        /// <param name="lbl"></param>
        /// <param name="lblnum"></param>
        /// <param name="GroupNum"></param>
        /// <param name="ep"></param>
        /// <param name="rnd"></param>
        /// <returns></returns>
        public static CLabelPiece[] InitParameters(CImage lbl, int lblnum, int GroupNum, CEllipse.CEllipseParam ep, Random rnd)
        {
            // Fewer pieces than groups cannot give each group a distinct seed piece, so null is
            // returned; DivideBinalizedImage only calls this when there are more pieces than
            // groups.
            if (lblnum < GroupNum) return null;

            CLabelPiece[] CD = new CLabelPiece[lblnum];
            double[] LabelCount = new double[lblnum];
            double[] Centroid_Y = new double[lblnum];
            double[] Centroid_X = new double[lblnum];

            //center
            int i, j, num;
            for (i = 0; i < lbl.Y; i++)
            {
                for (j = 0; j < lbl.X; j++)
                {
                    num = lbl.GetSignal(j, i);
                    if (num > 0)
                    {
                        // Labels are 1-based with 0 as background, so label v is kept at index v -
                        // 1. For example, a pixel labeled 3 at (j=10, i=4) adds 1 to
                        // LabelCount[2], 10 to Centroid_X[2] and 4 to Centroid_Y[2].
                        num--;
                        LabelCount[num]++;
                        Centroid_X[num] += j;
                        Centroid_Y[num] += i;
                    }

                }
            }

            int k;
            for (k = 0; k < lblnum; k++)
            {

                // The sums are divided here to give the mean x and y. A label with no pixels gives
                // 0/0 = NaN.
                Centroid_X[k] = Centroid_X[k] / LabelCount[k];
                Centroid_Y[k] = Centroid_Y[k] / LabelCount[k];

                // Each piece gets GroupNum distance slots, so its n is the group count, not the
                // piece count.
                CD[k] = new CLabelPiece(GroupNum, Centroid_X[k], Centroid_Y[k], lblnum);
            }

            //attatched
            int[] around = new int[8];
            int me = 0;
            int l;
            for (i = 0; i < lbl.Y; i++)
            {
                for (j = 0; j < lbl.X; j++)
                {
                    around[0] = lbl.GetSignal(j - 1, i - 1);
                    around[1] = lbl.GetSignal(j, i - 1);
                    around[2] = lbl.GetSignal(j + 1, i - 1);

                    around[3] = lbl.GetSignal(j - 1, i);
                    me = lbl.GetSignal(j, i);
                    around[4] = lbl.GetSignal(j + 1, i);

                    around[5] = lbl.GetSignal(j - 1, i + 1);
                    around[6] = lbl.GetSignal(j, i + 1);
                    around[7] = lbl.GetSignal(j + 1, i + 1);
                    for (l = 0; l < 8; l++)
                    {
                        // Only pairs where both pixels are labeled count, and the flag goes in the
                        // centre piece's row. Each neighbour pixel is visited in turn as a centre,
                        // so the relation comes out symmetric for pixels inside the image.
                        if (around[l] != 0 && me != 0)
                        {
                            CD[me - 1].AttachiedLabelPiece[around[l] - 1] = true;
                        }

                    }
                }
            }


            //Initailize JoinGroup
            int[] GroupChoose = new int[GroupNum];
            for (i = 0; i < GroupNum; i++)
            {
                GroupChoose[i] = -1;
            }

            int count = 0;
            int rndnum; //乱数クラスに生成された乱数
            bool check;
            int li;
            // Draws piece indices until GroupNum distinct ones are found, discarding duplicates;
            // because lblnum >= GroupNum here, enough distinct indices exist.
            while (count < GroupNum)
            {
                rndnum = (int)(rnd.NextDouble() * lblnum);
                // Keeps the drawn index below lblnum should the product ever round up to it.
                if (rndnum == lblnum) rndnum = lblnum - 1;
                check = false;
                for (li = 0; li < count; li++)
                {
                    if (rndnum == GroupChoose[li])
                    {
                        check = true;
                        break;
                    }
                }
                if (check == false)
                {
                    GroupChoose[count] = rndnum;
                    count++;
                }
            }
          
            //乱数のグループ番号をGroup番号に
            int ch;
            for (ch = 0; ch < GroupNum; ch++)
            {
                // The ch-th drawn piece becomes the only seed of group ch; all other pieces stay
                // at -1.
                CD[GroupChoose[ch]].JoinGroup = ch;
            }

            bool ended = false;
            // s holds the next assignment. Every piece in a pass therefore reads the groups as
            // they stood before the pass, and each group grows by one ring of touching pieces per
            // pass.
            int[] s = new int[CD.Length];
            for (i = 0; i < CD.Length; i++)
            {
                s[i] = CD[i].JoinGroup;
            }

            //Groupの更新
            while (!ended)
            {
                ended = true;
                for (i = 0; i < CD.Length; i++)
                {
                    // Only ungrouped pieces look at their neighbours. Such a piece takes the group
                    // of the first touching piece, in index order, that already has one, and ended
                    // is cleared so another pass runs.
                    if (CD[i].JoinGroup == -1)
                    {
                         for (j=0;j<CD.Length;j++)
                         {
                             int attachgroup=-1;
                             if (CD[i].AttachiedLabelPiece[j])
                             {
                                attachgroup=CD [j].JoinGroup;
                             }
                             if (attachgroup != -1 && attachgroup != CD[i].JoinGroup)
                            {
                                s[i] = attachgroup;
                                ended = false;
                                break;
                            }
                        }
                    }
                }
                for (i = 0; i < CD.Length; i++)
                {
                    CD[i].JoinGroup = s[i];
                }
            }
            return CD;
        }

        /// <summary>
        /// LabelPieceの確認のためのイメージ
        /// </summary>
        ///<param name="lbl"></param>
        /// <param name="n"></param>
        /// <param name="lp"></param>
        /// <returns></returns>
        public static CImage CheckLabelPiece(CImage lbl, int n, CLabelPiece[] lp, string comment)
        {
            // Works on a copy, so lbl itself is left unchanged.
            CImage groupimg = lbl.Copy();
            int i;
            for (i = 0; i < lp.Length; i++)
            {
                int a = i + 1;
                // Piece labels are first recoded to group number plus lp.Length + 2, a range above
                // every piece label, so they cannot merge with labels still to be recoded. For
                // example, with 5 pieces, piece 3 in group 1 becomes 8. A piece in group -1 goes
                // to lp.Length + 1, which the second loop never touches.
                int b = lp[i].JoinGroup + lp.Length + 2;
                groupimg.SwapSignal((ushort)a, (ushort)b);
            }
            for (i = 0; i < n; i++)
            {
                // Moves each shifted group value down to group number plus one, so groups read
                // 1..n; in the example above, 8 becomes 2.
                int a = lp.Length + 2 + i;
                int b = i + 1;
                groupimg.SwapSignal((ushort)a, (ushort)b);
            }
            groupimg.Comment = comment;
            return groupimg;
        }

        /// <summary>
        /// JoinGroupを更新します
        /// </summary>
        /// <param name="lbl"></param>
        /// <param name="GroupNum"></param>
        /// <param name="lp"></param>
        /// <param name="upper"></param>
        /// <param name="lower"></param>
        /// <returns></returns>
        private static bool UpdateJoinGroups(CImage lbl, int GroupNum, CLabelPiece[] lp, double upper, double lower)
        {
            //戻り値　：終了かどうか
            bool result = true;
            // The return value is true only when no piece's JoinGroup changed during this call;
            // DivideBinalizedImage keeps calling until it gets true.
            int i, j, ge, label, makecount;

            CImage tmp = lbl.Copy();
            CImage EllipseImg = new CImage(tmp.X, tmp.Y); //Ellipseを描画するイメージ
            CImage ero;

            for (ge = 0; ge < GroupNum; ge++)
            {
                // Builds a 0/1 mask of the pixels whose piece is currently in group ge.
                for (i = 0; i < (tmp.X * tmp.Y); i++)
                {
                    tmp.img[i] = 0;
                    label = lbl.img[i];
                    if (label != 0)
                    {
                        label--;
                        if (ge == lp[label].JoinGroup)
                        {
                            tmp.img[i] = 1;
                        }
                    }
                }

                bool flag = true;
                makecount = 0;
                // Erodes until one more erosion would leave no pixel, keeping the last non-empty
                // result and counting the steps in makecount. For example, a mask that survives
                // three erosions but not a fourth gives makecount 3.
                while (flag == true)
                {
                    flag = false;
                    ero = Filter.ErosionDilation.DoEro(ref tmp);
                    double tmpsum = 0;
                    for (j = 0; j < ero.X * ero.Y; j++)
                    {
                        if (ero.img[j] > 0) tmpsum++;
                    }
                    if (tmpsum > 0)
                    {
                        makecount++;

                        tmp = ero.Copy();
                        flag = true;
                    }
                }
                // Dilating the same number of times regrows the surviving core to roughly its
                // former extent, while regions that vanished during erosion do not come back.
                for (i = 0; i < makecount; i++)
                {
                    tmp = Filter.ErosionDilation.DoDil(ref tmp); //tmpは予想の領域地
                }

                tmp = Filter.CLabeling.Do(ref tmp);
                // The labeling step reports its component count as text in Comment.
                int lblnum = Convert.ToInt32(tmp.Comment);
                if (lblnum == 0)
                {
                    System.Windows.Forms.MessageBox.Show("lbl=0!!");
                }
                // With several components only the largest is kept, as value 1, and the rest
                // become background, so the ellipse fit sees a single region; on a size tie the
                // lowest label wins.
                if (lblnum > 1)
                {
                    int[] LabelCount = new int[lblnum];
                    for (i = 0; i < tmp.X * tmp.Y; i++)
                    {
                        label = tmp.img[i];
                        if (label > 0)
                        {
                            LabelCount[label - 1]++;
                        }
                    }
                    int numcount = 0;
                    int max = LabelCount[0];
                    for (i = 1; i < lblnum; i++)
                    {
                        if (max < LabelCount[i])
                        {
                            max = LabelCount[i];
                            numcount = i;
                        }
                    }
                    for (i = 0; i < lblnum; i++)
                    {
                        ushort a = (ushort)(i + 1);
                        if (numcount != i)
                        {
                            tmp.SwapSignal(a, 0);
                        }
                    }
                    tmp.SwapSignal((ushort)(numcount + 1), 1);
                }

                //こっから楕円パラメータを求める
                CEllipse.CEllipseParam ep = CEllipse.Calc_ellipse(tmp);
                // The fitted area is held within [lower, upper] by multiplying the three
                // coefficients by the bound divided by the area; DivideBinalizedImage passes the
                // same value for both bounds.
                if (ep.area > upper)
                {
                    double len = upper / ep.area;
                    ep.coeXX = ep.coeXX * len;
                    ep.coeXY = ep.coeXY * len;
                    ep.coeYY = ep.coeYY * len;
                }
                else if (ep.area < lower)
                {
                    double len = lower / ep.area;
                    ep.coeXX = ep.coeXX * len;
                    ep.coeXY = ep.coeXY * len;
                    ep.coeYY = ep.coeYY * len;
                }
                CImage tmp_Temp = CEllipse.MakeImage(ep, lbl.X, lbl.Y);
                EllipseImg.addition(tmp_Temp); //楕円を重ね描きしている

                int la;
                double mahaX, mahaY, maha;

                //JoinGroupを
                for (la = 0; la < lp.Length; la++)
                {
                    // The distance is dᵀC⁻¹d with C = [[coeXX, coeXY], [coeXY, coeYY]], written
                    // out through the 2x2 inverse. For example, coeXX = 4, coeYY = 1, coeXY = 0
                    // and an offset of (2, 0) give (1·4)/4 = 1. Multiplying the coefficients by a
                    // factor divides every distance by that factor.
                    mahaX = lp[la].cx - ep.cx;
                    mahaY = lp[la].cy - ep.cy;

                    //マハラノビス距離計算
                    maha = (ep.coeYY * mahaX * mahaX + ep.coeXX * mahaY * mahaY - 2 * ep.coeXY * mahaX * mahaY) / (ep.coeYY * ep.coeXX - ep.coeXY * ep.coeXY);

                    //Distanceの登録
                    lp[la].EachGroupMahalanobis[ge] = maha;
                }
            }

            //JoinGroupを求める

            bool[] EndCheckList = new bool[lp.Length];
            for (i = 1; i < lp.Length; i++)
            {
                EndCheckList[i] = false;
            }

            ////ルール2：それ以外はラベルごとの最小のものでとりあえずいく
            double[] TmpMaha = new double[GroupNum];
            // TmpMaha[g] ends up as the smallest distance any piece has to group g.
            for (i = 0; i < GroupNum; i++)
            {
                TmpMaha[i] = lp[0].EachGroupMahalanobis[i];

            }
            for (i = 1; i < lp.Length; i++)
            {
                for (j = 0; j < GroupNum; j++)
                {
                    if (TmpMaha[j] > lp[i].EachGroupMahalanobis[j])
                    {
                        TmpMaha[j] = lp[i].EachGroupMahalanobis[j];
                    }
                }
            }

            int[] k = new int[GroupNum];
            for (int li = 0; li < GroupNum; li++)
            {
                k[li] = li;
            }
            // Bubble sort into descending order, carrying the group indices along in k, so the
            // group whose nearest piece is farthest chooses first. For example, minima {0.5, 3, 1}
            // give k = {1, 2, 0}.
            for (int lj = 1; lj < k.Length; lj++)
            {
                for (int li = 0; li < (k.Length - lj); li++)
                {
                    if (TmpMaha[li] < TmpMaha[li + 1])
                    {
                        double tmpval = TmpMaha[li];
                        int tmpk = k[li];
                        TmpMaha[li] = TmpMaha[li + 1];
                        k[li] = k[li + 1];
                        TmpMaha[li + 1] = tmpval;
                        k[li + 1] = tmpk;
                    }
                }
            }

            // Each group, in that order, claims its nearest unclaimed piece, so the GroupNum
            // claimed pieces are all distinct.
            for (j = 0; j < GroupNum; j++)
            {
                double min = double.MaxValue;
                int min_ind = int.MaxValue;
                // Every piece may become a group's nearest seed. The first free piece is taken and
                // then any nearer one; a NaN distance counts as the farthest, so min_ind always
                // names a piece.
                for (i = 0; i < lp.Length; i++)
                {
                    if (EndCheckList[i] == false)
                    {
                        if (min_ind == int.MaxValue || double.IsNaN(min) || min > lp[i].EachGroupMahalanobis[k[j]])
                        {
                            min = lp[i].EachGroupMahalanobis[k[j]];
                            min_ind = i;
                        }
                    }
                }
                EndCheckList[min_ind] = true;
                // Any change of group clears result, which makes DivideBinalizedImage run another
                // update.
                if (lp[min_ind].JoinGroup != k[j]) result = false;
                lp[min_ind].JoinGroup = k[j];
            }
            // The pieces left over take their nearest group. The current group is tried first and
            // only a strictly smaller distance moves a piece, so ties keep it where it is.
            for (i = 0; i < lp.Length; i++)
            {
                if (EndCheckList[i] == false)
                {
                    int ind = lp[i].JoinGroup;
                    // A piece that no seed reached has no group yet and takes the nearest one.
                    double min = (ind != -1) ? lp[i].EachGroupMahalanobis[ind] : double.MaxValue;
                    for (j = 0; j < GroupNum; j++)
                    {
                        if (min > lp[i].EachGroupMahalanobis[j])
                        {
                            min = lp[i].EachGroupMahalanobis[j];
                            ind = j;
                        }
                    }
                    if (lp[i].JoinGroup != ind) result = false;
                    lp[i].JoinGroup = ind;
                    EndCheckList[i] = true;
                }
            }
            if (result) EllipseImg.Comment = "各楕円";
            return result;
        }

        /// <summary>
        /// Groups the watershed pieces of BinerizedImage into DestN regions over iter_max random
        /// restarts and returns the group image with the best ellipse score.
        /// </summary>
        public static CImage DivideBinalizedImage(CImage Input_img, CImage BinerizedImage, int DestN, int iter_max)
        {
            //引数：入力画像、２値画像、細胞数、Expand回数
            //戻り値：分割した画像

            ///１：分水界
            CImage result = Filter.WaterThread.Do(Input_img, BinerizedImage);
            result.Comment = "分水界";
            // The watershed reports its piece count in extra_data. With no more pieces than DestN
            // there is nothing to merge, so the watershed labels are returned as they are.
            int lblnum = (int)result.extra_data;
            if (lblnum <= DestN)
            {
                result.extra_data = lblnum;
                return result;
            }

            CImage bestgroupimg = new CImage(result.X, result.Y);

            ///２：GroupListの初期化 / LabelPieceの初期化
            double bestresemble = 0; //マックス
            CEllipse.CEllipseParam ep = CEllipse.Calc_ellipse(BinerizedImage);
            // Expected size of one cell: the area of the ellipse fitted to the whole binary image,
            // split evenly. For example, area 12000 with DestN 4 gives 3000, which serves as both
            // bounds in UpdateJoinGroups.
            double len = ep.area / DestN;
            double Elen = ep.area / DestN; //細胞一個の相場
            System.Random rnd = new Random();

            for (int Cnt = 0; Cnt < iter_max; Cnt++)
            {
                // Each restart draws new seeds from the shared rnd, so restarts can reach
                // different groupings.
                CLabelPiece[] LabelPiece = CLabelPiece.InitParameters(result, lblnum, DestN, ep, rnd);


                ///３：楕円フィッティングしてJoinGroup修正
                int GroupCnt = 0;
                bool ended = false;
                while (ended == false)
                {
                    ended = CLabelPiece.UpdateJoinGroups(result, DestN, LabelPiece, len, Elen);
                    GroupCnt++;
                    // At most 21 updates run per restart, which ends the loop even if assignments
                    // keep changing.
                    if (GroupCnt > 20)
                    {
                        break;
                    }
                }

                //ぐうーぷの確認
                CImage groupimg = CLabelPiece.CheckLabelPiece(result, DestN, LabelPiece, "ぐうーぷ確認");

                //楕円近さ
                double mx = 1;
                // The score is the product of every group's resemble value. A group's mask is the
                // pixels equal to its number in groupimg, so pieces left at lp.Length + 1 belong
                // to no mask.
                for (int mnt = 0; mnt < DestN; mnt++)
                {
                    CImage ellimg = new CImage(groupimg.X, groupimg.Y);
                    for (int mx_c = 0; mx_c < groupimg.X * groupimg.Y; mx_c++)
                    {
                        if (groupimg.img[mx_c] == (mnt + 1))
                        {
                            ellimg.img[mx_c] = 1;

                        }
                        else
                        {
                            ellimg.img[mx_c] = 0;
                        }
                    }
                    CEllipse.CEllipseParam elEP = CEllipse.Calc_ellipse(ellimg);
                    mx *= elEP.resemble;
                }

                // Only a strictly higher score replaces the best, so the earliest restart wins
                // ties. Since bestresemble starts at 0, if no restart scores above 0 the blank
                // image made earlier is returned.
                if (bestresemble < mx)
                {
                    bestresemble = mx;
                    bestgroupimg = groupimg.Copy();
                    bestgroupimg.extra_data = DestN;
                    bestgroupimg.Comment = "最適解かな" + mx;
                }
            }


            return bestgroupimg;
        }

    }

}
