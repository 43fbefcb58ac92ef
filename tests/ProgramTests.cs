/*
 * xUnit tests for the settings reader, container labelling, fly detection and splitting, chain
 * judging, the entry point, and CGlobalCommon's display, dialog, file-reading, drawing and median
 * helpers. Scenes come from Scene. Scene.CloseWindows runs an action and returns the titles of the
 * windows that appeared during it, so message boxes and dialogs can be counted without a user.
 * Settings are static fields on Drosophila and CGlobalCommon, so tests set the ones they depend on
 * first and put DispImageOn back to false in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Melleno;
using NSDataSet;
using SimpleAnalysis;
using Xunit;

namespace Cylevo.Tests
{
    public class ProgramTests
    {
        /// <summary>The Cylevo.ini that the build puts beside the exe.</summary>
        private static readonly string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cylevo.ini");

        /// <summary>
        /// A fresh Guid in the name keeps each test's ini separate from any other.
        /// </summary>
        private static string WriteIni(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), "cylevo" + Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Fixes the verdict parameters to known numbers so that chain results depend only on the
        /// mode and the coordinates.
        /// </summary>
        private static void ChainSettings(int mode)
        {
            Drosophila.VerdictMode = mode;
            Drosophila.Param1st = 1;
            Drosophila.Param2nd = 20;
            Drosophila.Param3rd = 10;
            Drosophila.VerdictShiftLength = 3;
        }

        private static CImage Containers()
        {
            int[] axis = null;
            // Three containers, with each kept region needing at least 5% of the image area.
            return Drosophila.MakeBackGroundLabelImage(Scene.Background(), 3, 0.05, ref axis);
        }

        [Fact]
        public void Settings_ReadNumbersAndTextByKey()
        {
            // Covers the format: ";" starts a comment, keys are case-insensitive, and spaces
            // around "=" are allowed. Text keeps the space before its comment ("2,3 "). A missing
            // key reads as NaN, int.MinValue or an empty string.
            string ini = WriteIni("; comment line\nAlpha=0.5 ;a number\nbeta = 7\n$Names=2,3 ;text\n");
            List<string> boxes = Scene.CloseWindows(() => Assert.True(CInitFilePram.SetInitFileName(ini)));

            // A valid file must open no message box.
            Assert.Empty(boxes);
            Assert.Equal(0.5, CInitFilePram.GetParam("ALPHA").ToDouble());
            Assert.Equal(7, CInitFilePram.GetParam("Beta").ToInt());
            Assert.Equal("2,3 ", CInitFilePram.GetParam("$names").ToString());
            Assert.True(double.IsNaN(CInitFilePram.GetParam("Gamma").ToDouble()));
            Assert.Equal(int.MinValue, CInitFilePram.GetParam("Gamma").ToInt());
            Assert.Equal("", CInitFilePram.GetParam("Gamma").ToString());
        }

        [Fact]
        public void Settings_MissingFileOrNonNumberShowsMessageAndFails()
        {
            bool ok = true;
            // A missing file shows exactly one message and makes SetInitFileName return false.
            Assert.Single(Scene.CloseWindows(() => ok = CInitFilePram.SetInitFileName("/nonexistent/Cylevo.ini")));
            Assert.False(ok);

            string ini = WriteIni("Alpha=0.5\nBeta=seven ;not a number\n");
            List<string> boxes = Scene.CloseWindows(() => ok = CInitFilePram.SetInitFileName(ini));
            Assert.False(ok);
            // The message for a non-numeric value must name the file.
            Assert.Contains(Path.GetFileName(ini), Assert.Single(boxes));

            // A file that is there but cannot be opened.
            ok = true;
            // Holding the file open with FileShare.None makes it exist yet be unreadable while
            // SetInitFileName runs.
            using (new FileStream(ini, FileMode.Open, FileAccess.Read, FileShare.None))
                boxes = Scene.CloseWindows(() => ok = CInitFilePram.SetInitFileName(ini));
            Assert.False(ok);
            Assert.Single(boxes);
        }

        [Fact]
        public void Containers_AreLabelledLeftToRight()
        {
            int[] axis = null;
            CImage lbl = Drosophila.MakeBackGroundLabelImage(Scene.Background(), 3, 0.05, ref axis);

            // Scene.Boxes gives each container's left and right x, so the midpoint at y = 150 must
            // carry labels 1, 2 and 3 from left to right. The gap at x = 100 must be 0.
            Assert.Equal(new[] { 1, 2, 3 }, Scene.Boxes.Select(b => (int)lbl.GetSignal((b[0] + b[1]) / 2, 150)));
            Assert.Equal(0, lbl.GetSignal(100, 150));
            // Each axis entry must be the container's middle x, or one pixel less.
            for (int i = 0; i < 3; i++)
                Assert.InRange(axis[i], (Scene.Boxes[i][0] + Scene.Boxes[i][1]) / 2 - 1, (Scene.Boxes[i][0] + Scene.Boxes[i][1]) / 2);
        }

        [Fact]
        public void Containers_KeepOnlyTheLargestAndThoseAboveTheAreaLimit()
        {
            CImage bg = Scene.Background();
            // Adds a bright 10 × 10 speck at x and y 10..19.
            for (int y = 10; y < 20; y++)
                for (int x = 10; x < 20; x++)
                    bg.SetSignal(220, x, y);
            int[] axis = null;

            // Three containers and a speck, two kept: the two larger containers become 1 and 2.
            CImage lbl = Drosophila.MakeBackGroundLabelImage(bg, 2, 0.05, ref axis);
            // The leftmost container, at x = 50, is the smallest and is dropped. The others are
            // renumbered 1 and 2, and the speck stays 0.
            Assert.Equal(new[] { 0, 1, 2, 0 }, new int[] { lbl.GetSignal(50, 150), lbl.GetSignal(150, 150), lbl.GetSignal(245, 150), lbl.GetSignal(15, 15) });

            // The first container (70 x 220 px) is under 18% of the image.
            lbl = Drosophila.MakeBackGroundLabelImage(bg, 3, 0.18, ref axis);
            Assert.Equal(new[] { 0, 1, 2, 0 }, new int[] { lbl.GetSignal(50, 150), lbl.GetSignal(150, 150), lbl.GetSignal(245, 150), lbl.GetSignal(15, 15) });
            // axis has one entry per kept container.
            Assert.Equal(2, axis.Length);
        }

        [Fact]
        public void Detection_FindsEachFlyWithHeadAndTailAtTheEndsOfItsBody()
        {
            // Five flies given as x, y and angle in radians. The counts {3, 2, 0} say 3 flies are
            // expected in the first container, 2 in the second and none in the third.
            double[] flies = { 50, 80, 0.3, 40, 150, 1.2, 60, 220, -0.5, 150, 120, Math.PI / 2, 150, 200, 2.0 };
            CSpotInfo[] spots = Drosophila.Detection(Scene.Photo(flies), Containers(), new[] { 3, 2, 0 }, 0.05);

            Assert.Equal(5, spots.Length);
            for (int i = 0; i < 5; i++)
            {
                // Spots are matched by centre to within 1 px, because detection order is not
                // assumed.
                CSpotInfo s = spots.Single(p => Math.Abs(p.x - flies[i * 3]) < 1 && Math.Abs(p.y - flies[i * 3 + 1]) < 1);
                Assert.Equal(i < 3 ? 0 : 1, s.CaseNo);
                Assert.InRange(s.area, 150, 200);
                Assert.InRange(s.resemble, 0.8, 1);
                // The bounds are expected 16 px from the truncated centre.
                Assert.Equal((int)s.x - 16, s.x_min);
                Assert.Equal((int)s.y + 16, s.y_max);
                // Head and tail lie on the body's axis, 13 px either side of its centre, and theta points at the head.
                double ax = Math.Cos(flies[i * 3 + 2]), ay = Math.Sin(flies[i * 3 + 2]);
                foreach (double[] end in new[] { new[] { s.headx, s.heady }, new[] { s.tailx, s.taily } })
                {
                    // along and across project the end onto the fly's axis (cos, sin) and onto its
                    // normal.
                    double along = (end[0] - s.x) * ax + (end[1] - s.y) * ay;
                    double across = -(end[0] - s.x) * ay + (end[1] - s.y) * ax;
                    Assert.InRange(Math.Abs(along), 11, 15);
                    Assert.InRange(Math.Abs(across), 0, 1);
                }
                // theta must point toward the head end, so the head's projection on it is
                // positive, 11..15 px.
                Assert.InRange((s.headx - s.x) * Math.Cos(s.theta) + (s.heady - s.y) * Math.Sin(s.theta), 11, 15);
                Assert.NotNull(s.hae);
            }
        }

        [Fact]
        public void Split_TouchingFliesBecomeOneSpotEach()
        {
            // Two flies that touch form one blob in the middle container, whose count is 2, and
            // must come out as two spots.
            Drosophila.AlgorithmSwitch = 3;
            CImage photo = Scene.Photo(140, 120, 0, 158, 128, 0.6);

            CSpotInfo[] spots = Drosophila.Detection(photo, Containers(), new[] { 0, 2, 0 }, 0.05);

            Assert.Equal(2, spots.Length);
            Assert.Contains(spots, s => Math.Abs(s.x - 140) < 2 && Math.Abs(s.y - 120) < 2);
            Assert.Contains(spots, s => Math.Abs(s.x - 158) < 2 && Math.Abs(s.y - 128) < 2);

            // A streak of two flies' area that no template fits stays one spot.
            CImage streak = Scene.Background();
            // A 60 × 4 px bar.
            for (int y = 100; y < 104; y++)
                for (int x = 120; x < 180; x++)
                    streak.SetSignal(100, x, y);
            Assert.Single(Drosophila.Detection(streak, Containers(), new[] { 0, 2, 0 }, 0.05));
        }

        [Fact]
        public void Split_AtOrAboveAlgorithmSwitchGroupsWatershedBasins()
        {
            // Sets AlgorithmSwitch to 2, with RepeatNumber 5.
            Drosophila.AlgorithmSwitch = 2;
            Drosophila.RepeatNumber = 5;
            CImage photo = Scene.Background();
            Scene.Fly(photo, 140, 120, 0, true);
            Scene.Fly(photo, 158, 128, 0.6, true);

            CSpotInfo[] spots = Drosophila.Detection(photo, Containers(), new[] { 0, 2, 0 }, 0.05);

            Assert.Equal(2, spots.Length);
            Assert.Contains(spots, s => Math.Abs(s.x - 140) < 2 && Math.Abs(s.y - 120) < 2);
        }

        /// <summary>Divides 80 x 60 px of dark spots of the given radius, each a basin, into two groups.</summary>
        private static CImage DivideSpots(double[][] spots, double radius)
        {
            CImage nega = new CImage(80, 60);
            CImage bin = new CImage(80, 60);
            for (int y = 0; y < 60; y++)
                for (int x = 0; x < 80; x++)
                {
                    // d is the distance to the nearest spot centre. nega peaks at each centre (200
                    // − 10·d) and bin marks every pixel within the radius.
                    double d = spots.Min(p => Math.Sqrt((x - p[0]) * (x - p[0]) + (y - p[1]) * (y - p[1])));
                    if (d < radius)
                    {
                        nega.SetSignal((int)(200 - 10 * d), x, y);
                        bin.SetSignal(1, x, y);
                    }
                }

            CImage lbl = null;
            // No window may open while dividing.
            Assert.Empty(Scene.CloseWindows(() => lbl = CLabelPiece.DivideBinalizedImage(nega, bin, 2, 10)));
            return lbl;
        }

        [Fact]
        public void Split_DivideBinalizedImageGroupsMoreBasinsThanFlies()
        {
            // Two flies, each shaded with two dark spots: four basins make two groups.
            CImage lbl = DivideSpots(new[] { new double[] { 20, 30 }, new double[] { 31, 30 }, new double[] { 45, 30 }, new double[] { 56, 30 } }, 8);

            Assert.Equal(2, lbl.extra_data);
            Assert.Equal(lbl.GetSignal(20, 30), lbl.GetSignal(31, 30));
            Assert.Equal(lbl.GetSignal(45, 30), lbl.GetSignal(56, 30));
            Assert.NotEqual(lbl.GetSignal(20, 30), lbl.GetSignal(56, 30));

            // A lone basin apart from the blob, which no seed's group can spread to, still joins a group.
            double[][] spots = { new double[] { 6, 30 }, new double[] { 35, 30 }, new double[] { 46, 30 }, new double[] { 57, 30 }, new double[] { 68, 30 } };
            lbl = DivideSpots(spots, 6);
            Assert.Equal(2, lbl.extra_data);
            Assert.All(spots, p => Assert.InRange(lbl.GetSignal((int)p[0], (int)p[1]), 1, 2));
        }

        [Fact]
        public void Split_OldVariantsDivideOneBlobInTwo()
        {
            Drosophila.RepeatNumber = 5;
            CImage photo = Scene.Background();
            Scene.Fly(photo, 40, 60, 0, true);
            Scene.Fly(photo, 58, 68, 0.6, true);
            CImage crop = photo.CutRect(0, 0, 100, 100);
            CImage blob = new CImage(100, 100);
            // The blob mask keeps pixels strictly between 20 and 200.
            for (int i = 0; i < blob.img.Length; i++)
                blob.img[i] = (ushort)(crop.img[i] < 200 && crop.img[i] > 20 ? 1 : 0);

            foreach (Func<CImage, CImage, int, int, CImage> divide in new Func<CImage, CImage, int, int, CImage>[]
                { Drosophila.MakeLabelImageDividedEachDrosophilaOld, Drosophila.MakeLabelImageDividedEachDrosophilaOld2 })
            {
                CImage lbl = divide(Filter.CReverce.Do8bit(crop), blob.Copy(), 1, 2);
                Assert.Equal(2, lbl.extra_data);
                Assert.NotEqual(lbl.GetSignal(33, 60), lbl.GetSignal(63, 71));
                // A product that is not 0 means both points received a label.
                Assert.NotEqual(0, lbl.GetSignal(33, 60) * lbl.GetSignal(63, 71));
            }

            // A streak that no template fits stays one label.
            CImage streak = new CImage(100, 100);
            for (int y = 50; y < 54; y++)
                for (int x = 20; x < 80; x++)
                    streak.SetSignal(1, x, y);
            // The 60 × 4 bar must remain a single label.
            Assert.Equal(1, Drosophila.MakeLabelImageDividedEachDrosophilaOld(streak.Copy(), streak, 1, 2).extra_data);
        }

        [Fact]
        public void Chains_TheFlyWhoseHeadMeetsAnothersTailFollows()
        {
            // Fly 0 runs from (0,0) to (26,0); fly 1 starts 4 px ahead of its head; fly 2 is far off.
            double[] hx = { 26, 56, 200 }, hy = { 0, 0, 0 }, tx = { 0, 30, 174 }, ty = { 0, 0, 0 };

            ChainSettings(0);
            // In mode 0 only fly 0, whose head is 4 px from fly 1's tail, is marked. Mode 1 marks
            // fly 1 as well. Fly 2, over 100 px away, is never marked.
            Assert.Equal(new[] { true, false, false }, Drosophila.Calc_ChainScore(hx, hy, tx, ty, 30));
            ChainSettings(1);
            Assert.Equal(new[] { true, true, false }, Drosophila.Calc_ChainScore(hx, hy, tx, ty, 30));
        }

        [Fact]
        public void Chains_VerdictChainSamplesAlongTheSecondFlysBody()
        {
            ChainSettings(0);
            Drosophila.Param3rd = 30;
            Drosophila.VerdictShiftLength = 0;

            // The second call is the first turned through 90°, so the verdict must not depend on
            // direction. The third turns only the second fly's coordinates onto the y axis and
            // must be false.
            Assert.True(Drosophila.VerdictChain(0, 0, -30, 0, 43, 0, 13, 0, 20));
            Assert.True(Drosophila.VerdictChain(0, 0, 0, -30, 0, 43, 0, 13, 20));
            Assert.False(Drosophila.VerdictChain(0, 0, -30, 0, 0, 43, 0, 13, 20));
        }

        [Fact]
        public void Chains_TargetRegionIsAConeAheadOfTheHeadWithinLen()
        {
            ChainSettings(0);

            // Taking the first pair as the head, as in the chain test above: (40, 2) is 14 px
            // ahead near the axis and is inside. (60, 0) is 34 px ahead, beyond 30, and is
            // outside.
            Assert.True(Drosophila.IsInTargetRegion(26, 0, 0, 0, 30, 40, 2));
            Assert.False(Drosophila.IsInTargetRegion(26, 0, 0, 0, 30, 60, 0));
            // (30, 20) is far off the axis and (10, 0) is behind the head. In the last call head
            // and tail coincide, and that point must also be rejected.
            Assert.False(Drosophila.IsInTargetRegion(26, 0, 0, 0, 30, 30, 20));
            Assert.False(Drosophila.IsInTargetRegion(26, 0, 0, 0, 30, 10, 0));
            Assert.False(Drosophila.IsInTargetRegion(0, 0, 0, 0, 30, 5, 0));
        }

        [Fact]
        public void Chains_ClosedFormAndCrossingVariants()
        {
            // VerdictChain3 accepts a second fly 4 px ahead and rejects one 74 px ahead.
            Assert.True(Drosophila.VerdictChain3(26, 0, 0, 0, 56, 0, 30, 0, 30));
            Assert.False(Drosophila.VerdictChain3(26, 0, 0, 0, 126, 0, 100, 0, 30));
            Assert.True(Drosophila.VerdictChain2(26, 0, 0, 0, 40, 13, 40, -13, 30));
            Assert.False(Drosophila.VerdictChain2(26, 0, 0, 0, -20, 13, -20, -13, 30));
            Assert.False(Drosophila.VerdictChain2(26, 0, 0, 0, 56, 0, 30, 0, 30));
        }

        /// <summary>
        /// Calls the assembly's Main through reflection with stdout captured. The finally restores
        /// Console.Out even if Main throws.
        /// </summary>
        private static string RunMain(params string[] args)
        {
            TextWriter stdout = Console.Out;
            StringWriter report = new StringWriter();
            Console.SetOut(report);
            try
            {
                typeof(Drosophila).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(stdout);
            }
            return report.ToString();
        }

        [Fact]
        public void Report_PrintsEveryFlyAndTheChainsOfEachContainer()
        {
            // Nine flies, three per container. The pair at (130, 120) and (167, 120), both at
            // angle 0, should give the middle container one chain.
            double[] flies = { 50, 80, 0.3, 40, 150, 1.2, 60, 220, -0.5, 130, 120, 0, 167, 120, 0, 150, 200, 1.2, 240, 90, 0.8, 250, 160, 2.0, 235, 230, 0.1 };
            string photo = Scene.Raw(Scene.Photo(flies));

            string report = null;
            // The shipped ini must open no window.
            Assert.Empty(Scene.CloseWindows(() => report = RunMain(shipped, Scene.Raw(Scene.Background()), photo)));
            string[] lines = report.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            Assert.StartsWith("image\tcase\tno\tx\ty", lines[0]);
            string[][] rows = lines.Skip(1).Take(9).Select(l => l.Trim().Split('\t')).ToArray();
            for (int i = 0; i < 9; i++)
            {
                double[] v = rows[i].Skip(3).Take(6).Select(double.Parse).ToArray();
                Assert.Contains(rows, r => Math.Abs(double.Parse(r[3]) - flies[i * 3]) < 1 && Math.Abs(double.Parse(r[4]) - flies[i * 3 + 1]) < 1);
                // Columns 5..8 hold head and tail, which must be 24..30 px apart.
                Assert.InRange(Math.Sqrt((v[2] - v[4]) * (v[2] - v[4]) + (v[3] - v[5]) * (v[3] - v[5])), 24, 30);
                Assert.Equal(Path.GetFileName(photo), rows[i][0]);
            }
            foreach (IGrouping<string, string[]> box in rows.GroupBy(r => r[1]))
            {
                double[][] v = box.Select(r => r.Skip(5).Take(4).Select(double.Parse).ToArray()).ToArray();
                // Recomputes the chains from the printed coordinates and checks that they agree
                // with the printed chain column.
                bool[] chain = Drosophila.Calc_ChainScore(v.Select(a => a[0]).ToArray(), v.Select(a => a[1]).ToArray(), v.Select(a => a[2]).ToArray(), v.Select(a => a[3]).ToArray(), 30);
                Assert.Equal(chain, box.Select(r => bool.Parse(r[11])));
            }
            // Each summary line, after the image name, reads case, a tab, then chained/flies.
            Assert.Equal(new[] { "1\t0/3", "2\t1/3", "3\t0/3" }, lines.Skip(11).Select(l => l.Trim().Substring(l.IndexOf('\t') + 1)));
        }

        [Fact]
        public void Report_MissingIniEndsWithOneAndMissingFilesAreAskedFor()
        {
            try
            {
                // The process exit code is global, so it is reset in finally to avoid leaving 1
                // behind for the rest of the run.
                Assert.Single(Scene.CloseWindows(() => RunMain("/nonexistent/Cylevo.ini")));
                Assert.Equal(1, Environment.ExitCode);
            }
            finally
            {
                Environment.ExitCode = 0;
            }

            string report = null;
            // CloseWindows cancels the dialog, so Main returns before printing even the header.
            Assert.Equal(new[] { "Background image" }, Scene.CloseWindows(() => report = RunMain(shipped)));
            Assert.Equal("", report);
            Assert.Equal(new[] { "Photo" }, Scene.CloseWindows(() => report = RunMain(shipped, Scene.Raw(Scene.Background()))));
            Assert.Equal("", report);
        }

        [Fact]
        public void Report_WithDispImageOnWaitsUntilTheWindowsAreClosed()
        {
            // The shipped ini with DispImageOn switched to 1. Main then waits in its message loop
            // until CloseWindows closes the viewers.
            string ini = WriteIni(File.ReadAllText(shipped).Replace("DispImageOn=0", "DispImageOn=1"));
            string report = null;
            try
            {
                List<string> windows = Scene.CloseWindows(() => report = RunMain(ini, Scene.Raw(Scene.Background()), Scene.Raw(Scene.Photo(50, 80, 0.3, 150, 120, 0, 240, 90, 0.8))));
                Assert.Equal(3, windows.Count(t => t.StartsWith("回転補正")));
                // Each container holds a single fly, so none can chain.
                Assert.Contains("1\t0/1", report);
            }
            finally
            {
                // The static flag would otherwise make later tests open windows.
                CGlobalCommon.DispImageOn = false;
            }
        }

        [Fact]
        public void ShowImages_DispImageOpensAViewerOnlyWhenOn()
        {
            // A 151 × 40 image with 90 in the far corner and 1000 at the origin.
            CImage img = new CImage(151, 40);
            img.SetSignal(90, 150, 39);
            img.SetSignal(1000, 0, 0);
            img.Comment = "shown";
            try
            {
                CGlobalCommon.DispImageOn = false;
                CGlobalCommon.DispImage(img);
                Assert.Empty(Application.OpenForms.Cast<Form>());

                CGlobalCommon.DispImageOn = true;
                CGlobalCommon.DispImage(img);
                FViewer viewer = (FViewer)Assert.Single(Application.OpenForms.Cast<Form>());
                Assert.Equal("shown", viewer.Text);
                Assert.Equal(new Size(151, 40), viewer.ClientSize);
                Bitmap shown = (Bitmap)viewer.BackgroundImage;
                // 90 shows as grey 90 and 1000 as white. The display therefore clips values above
                // 255 instead of scaling by the maximum.
                Assert.Equal(Color.FromArgb(90, 90, 90), shown.GetPixel(150, 39));
                Assert.Equal(Color.FromArgb(255, 255, 255), shown.GetPixel(0, 0));
                Assert.Equal(Color.FromArgb(0, 0, 0), shown.GetPixel(3, 2));
            }
            finally
            {
                CGlobalCommon.DispImageOn = false;
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    f.Close();
            }
        }

        /// <summary>
        /// Walks every nested control depth-first, so controls inside the dialog's panels are found
        /// as well.
        /// </summary>
        private static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control child in Controls(c))
                    yield return child;
            }
        }

        [Fact]
        public void PickFiles_OpenAndSaveDialogsReturnTheChosenName()
        {
            string raw = Scene.Raw(new CImage(8, 8));
            string picked = null;
            List<string> titles = Scene.CloseWindows(() => picked = CGlobalCommon.SelectFile("All|*.*|Raw|*.raw", "Pick"), dialog =>
            {
                // Types the path into the dialog's editable file-name box, picked by its exact
                // type and style, then clicks its Open button.
                Controls(dialog).OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = raw;
                Controls(dialog).OfType<Button>().Single(b => b.Text == "Open").PerformClick();
            });
            Assert.Equal(new[] { "Pick" }, titles);
            Assert.Equal(raw, picked);

            string saved = "x";
            // A save dialog closed without a choice must give null.
            Assert.Equal(new[] { "保存" }, Scene.CloseWindows(() => saved = CGlobalCommon.SaveFileName("Raw|*.raw")));
            Assert.Null(saved);
        }

        [Fact]
        public void ReadImages_RawBmpAndJpg()
        {
            CImage raw = new CImage(64, 64);
            raw.SetSignal(4000, 3, 5);
            CImage back = CGlobalCommon.ReadIImageFile(Scene.Raw(raw));
            Assert.Equal(new[] { 64, 64, 4000 }, new[] { back.X, back.Y, back.GetSignal(3, 5) });
            // A 50 × 50 raw must read back with X = 50, while a 50 × 40 raw is expected to give X
            // = 0.
            Assert.Equal(50, CGlobalCommon.ReadIImageFile(Scene.Raw(new CImage(50, 50))).X);
            Assert.Equal(0, CGlobalCommon.ReadIImageFile(Scene.Raw(new CImage(50, 40))).X);

            string bmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bmp");
            string jpg = Path.ChangeExtension(bmp, ".jpg");
            using (Bitmap b = new Bitmap(6, 4))
            {
                using (Graphics g = Graphics.FromImage(b))
                    g.Clear(Color.FromArgb(120, 120, 120));
                b.SetPixel(5, 3, Color.FromArgb(30, 60, 90));
                b.Save(bmp, ImageFormat.Bmp);
                b.Save(jpg, ImageFormat.Jpeg);
            }
            CImage fromBmp = CGlobalCommon.ReadIImageFile(bmp);
            // The bmp pixel (30, 60, 90) must read as 60 and grey 120 as 120. The jpg is lossy, so
            // only a range is checked.
            Assert.Equal(new[] { 6, 4, 60, 120 }, new[] { fromBmp.X, fromBmp.Y, fromBmp.GetSignal(5, 3), fromBmp.GetSignal(0, 0) });
            CImage fromJpg = CGlobalCommon.ReadIImageFile(jpg);
            Assert.Equal(new[] { 6, 4 }, new[] { fromJpg.X, fromJpg.Y });
            Assert.InRange(fromJpg.GetSignal(0, 0), 110, 130);

            // An extension that is not handled gives an image with null pixels rather than an
            // exception.
            Assert.Null(CGlobalCommon.ReadIImageFile("picture.png").img);
        }

        [Fact]
        public void Draw_PointsLinesRectanglesAndCircles()
        {
            CImage img = new CImage(20, 20);
            // Drawing adds and saturates (60000 + 60000 gives 65535), and a point outside the
            // image, such as (25, 2), is ignored.
            CGlobalCommon.DrawPoint(ref img, 2, 2, 60000);
            CGlobalCommon.DrawPoint(ref img, 2, 2, 60000);
            CGlobalCommon.DrawPoint(ref img, 25, 2, 7);
            Assert.Equal(65535, img.GetSignal(2, 2));
            Assert.Equal(65535, img.TotalIntensity());

            ushort[] line = new ushort[100];
            // A line from (0, 0) to (9, 9) on a 10 × 10 array hits indexes i·11. Ten points of 5
            // sum to 50, so nothing else is drawn.
            CGlobalCommon.WriteLine(0, 0, 9, 9, ref line, 10, 10, 5);
            Assert.Equal(Enumerable.Range(0, 10).Select(i => 5), Enumerable.Range(0, 10).Select(i => (int)line[i * 11]));
            Assert.Equal(50, line.Sum(v => v));

            // The outline from (2, 3) to (7, 9) is 6 wide and 7 tall: 2·6 + 2·7 − 4 = 22 pixels,
            // with the inside left at 0.
            CImage rect = CGlobalCommon.DrawWriteRectangle(2, 3, 7, 9, 12, 12, 1);
            Assert.Equal(22, rect.TotalIntensity());
            Assert.Equal(new[] { 1, 1, 0 }, new int[] { rect.GetSignal(2, 6), rect.GetSignal(7, 9), rect.GetSignal(4, 6) });
            CImage onto = new CImage(12, 12);
            onto.SetSignal(9, 4, 6);
            // Drawing onto an image keeps its existing 9 inside the outline: 22 + 9 = 31.
            CGlobalCommon.DrawWriteRectangle(ref onto, 2, 3, 7, 9, 12, 12, 1);
            Assert.Equal(31, onto.TotalIntensity());

            CImage circle = new CImage(40, 40);
            // The outline passes 7 px left and right of (20, 20) and 4 px above and below it, with
            // the centre empty.
            CGlobalCommon.DrawCircle(ref circle, 20, 20, 8, 5, 1);
            Assert.Equal(new[] { 1, 1, 1, 1, 0 }, new int[] { circle.GetSignal(27, 20), circle.GetSignal(13, 20), circle.GetSignal(20, 24), circle.GetSignal(20, 16), circle.GetSignal(20, 20) });
            // Checks point symmetry about (20, 20). For x or y = 0 the mirror point is outside the
            // image and reads 0, so row 0 and column 0 must be empty.
            for (int y = 0; y < 40; y++)
                for (int x = 0; x < 40; x++)
                    Assert.Equal(circle.GetSignal(x, y), circle.GetSignal(40 - x, 40 - y));
        }

        [Fact]
        public void Count_MedianAndTheMthFromBelow()
        {
            CGlobalCommon common = new CGlobalCommon();
            ushort[] values = { 9, 1, 7, 3, 5 };

            // The odd count gives the middle value 5 and the even count gives (3 + 5) / 2 = 4. The
            // caller's array must keep its order.
            Assert.Equal(5, common.Median(values));
            Assert.Equal(4, common.Median(new ushort[] { 9, 1, 3, 5 }));
            Assert.Equal(new ushort[] { 9, 1, 7, 3, 5 }, values);
            // m counts from 1 among the sorted values 1, 3, 5, 7, 9, so m = 4 gives 7. An m past
            // the end of a one-element array gives that element.
            Assert.Equal(1, common.Median_shitakaraM(values, 1));
            Assert.Equal(7, common.Median_shitakaraM(values, 4));
            Assert.Equal(6, common.Median_shitakaraM(new ushort[] { 6 }, 3));
        }

        [Fact]
        public void Watershed_TwoPeaksBecomeTwoBasins()
        {
            CImage hills = new CImage(30, 12);
            CImage mask = new CImage(30, 12);
            for (int y = 0; y < 12; y++)
                for (int x = 0; x < 30; x++)
                {
                    // Two ridges peak at x = 8 and x = 21, falling 10 per column and 5 per row
                    // away from y = 6. The mask covers the whole image.
                    hills.SetSignal(200 - 10 * Math.Min(Math.Abs(x - 8), Math.Abs(x - 21)) - 5 * Math.Abs(y - 6), x, y);
                    mask.SetSignal(1, x, y);
                }

            // Both watershed versions must split the image into the same two basins.
            foreach (CImage basins in new[] { Drosophila.WaterThread(hills, mask), Filter.WaterThread.Do(hills, mask) })
            {
                Assert.NotEqual(basins.GetSignal(8, 6), basins.GetSignal(21, 6));
                Assert.Equal(basins.GetSignal(8, 6), basins.GetSignal(3, 2));
                Assert.Equal(basins.GetSignal(21, 6), basins.GetSignal(27, 10));
                // Exactly two values means every pixel belongs to one basin or the other, with no
                // separate border value.
                Assert.Equal(2, basins.img.Distinct().Count());
            }
            Assert.Equal(2, Filter.WaterThread.Do(hills, mask).extra_data);
        }
    }
}
