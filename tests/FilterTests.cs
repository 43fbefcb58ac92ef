/*
 * xUnit tests for the image container, matrix maths and the filters. Each test builds a small
 * synthetic image, through the Image helper or SetSignal, runs one routine on it and checks exact
 * pixel values, counts or geometric relations. Pixels are addressed row-major as x + y·X
 * throughout, which the worked indexes in the assertions rely on. Two tests depend on files in the
 * working directory whose names contain "Temporary2", and subtract any that already exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CalcMat;
using Filter;
using Melleno;
using NSDataSet;
using Xunit;

namespace Cylevo.Tests
{
    public class FilterTests
    {
        /// <summary>
        /// Values fill img from index 0 in row-major order and the remaining pixels stay 0. Giving
        /// more values than X·Y would run past the array.
        /// </summary>
        private static CImage Image(int x, int y, params int[] values)
        {
            CImage img = new CImage(x, y);
            for (int i = 0; i < values.Length; i++)
                img.img[i] = (ushort)values[i];
            return img;
        }

        private static int Count(CImage img, Func<ushort, bool> which)
        {
            return img.img.Count(which);
        }

        [Fact]
        public void CImage_RawExportImportAndPixelArithmetic()
        {
            CImage img = new CImage(64, 64);
            // Out-of-range values are expected to be clamped: 70000 reads back as 65535 and −5 as
            // 0.
            img.SetSignal(70000, 1, 2);
            img.SetSignal(-5, 3, 4);
            img.SetSignal(1234, 63, 63);
            // Round-trips through the raw file whose path Scene.Raw returns, so size and pixels
            // must survive writing and reading.
            CImage back = new CImage(Scene.Raw(img));
            Assert.Equal(new[] { 64, 64, 65535, 0, 1234 }, new[] { back.X, back.Y, back.GetSignal(1, 2), back.GetSignal(3, 4), back.GetSignal(63, 63) });
            // Reading outside the image, at x = 64 on a 64-wide image, is expected to give 0
            // rather than throw.
            Assert.Equal(0, back.GetSignal(64, 0));
            CImage wide = new CImage(1920, 768);
            // A wide, non-square size checks that width and height are not swapped or assumed
            // equal on the round trip.
            wide.SetSignal(9, 1919, 0);
            back = new CImage(Scene.Raw(wide));
            Assert.Equal(new[] { 1920, 768, 9 }, new[] { back.X, back.Y, back.GetSignal(1919, 0) });

            CImage a = Image(2, 2, 60000, 100, 5, 7);
            CImage b = Image(2, 2, 10000, 300, 1, 7);
            CImage copy = a.Copy();
            // Addition saturates: 60000 + 10000 is expected as 65535. The next line checks that a
            // is untouched, so Copy must give its own pixel array.
            copy.addition(b);
            Assert.Equal(new ushort[] { 65535, 400, 6, 14 }, copy.img);
            Assert.Equal(new ushort[] { 60000, 100, 5, 7 }, a.img);
            copy = a.Copy();
            copy.subtraction(b);
            // Subtraction floors at 0: 100 − 300 and 7 − 7 both give 0.
            Assert.Equal(new ushort[] { 50000, 0, 4, 0 }, copy.img);
            copy = a.Copy();
            // The extra arguments shift b by one pixel in x. Pixels at x = 1 gain b's pixel at x =
            // 0 (100 + 10000 and 7 + 1), while pixels at x = 0, with nothing to their left, keep
            // their value.
            copy.addition(b, 1, 0);
            Assert.Equal(new ushort[] { 60000, 10100, 5, 8 }, copy.img);
            // The pixel that held 5 is expected to read 9 afterwards, as the expected total shows.
            copy.SwapSignal(5, 9);
            Assert.Equal(60000 + 10100 + 9 + 8, copy.TotalIntensity());

            // The expected pixels are columns −1 to 1 of rows 1 and 2. The column left of the
            // image comes out as 0.
            CImage cut = Image(3, 3, 1, 2, 3, 4, 5, 6, 7, 8, 9).CutRect(-1, 1, 2, 3);
            Assert.Equal(new ushort[] { 0, 4, 5, 0, 7, 8 }, cut.img);
        }

        /// <summary>
        /// Keeping img local to this separate frame means nothing on the test's stack refers to it
        /// after return, so the later GC.Collect can finalize it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string[] SpillAndDrop(Func<string[]> spillFiles)
        {
            CImage img = Image(2, 2, 1, 2, 3, 4);
            Assert.True(img.Exist());
            // SaveClear writes the pixels out and drops img to null, after which Exist reports
            // false.
            img.SaveClear();
            Assert.False(img.Exist());
            Assert.Null(img.img);
            return spillFiles();
        }

        [Fact]
        public void CImage_SaveClearSpillsToAFileThatGoesWithTheImage()
        {
            // Spill files are recognised by a .raw extension and "Temporary2" in the name. Files
            // present beforehand are subtracted so only this test's file is counted.
            Func<string[]> spillFiles = () => Directory.GetFiles(".", "*.raw").Where(f => f.Contains("Temporary2")).ToArray();
            string[] before = spillFiles();

            string spilled = Assert.Single(SpillAndDrop(spillFiles).Except(before));
            // 8 bytes is exactly 4 pixels × 2 bytes, so the spill file holds only the bare pixels.
            Assert.Equal(8, new FileInfo(spilled).Length);
            // Waiting for finalizers lets the dropped image's finalizer run, and the test expects
            // that to delete its spill file.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(File.Exists(spilled));
        }

        [Fact]
        public void CImage_SpillFileNamesDifferAcrossThreads()
        {
            // Two threads each draw 100000 names. All 200000 must differ, so TickTimeCounter may
            // not repeat even when both threads call it at the same moment.
            string[][] names = { new string[100000], new string[100000] };
            System.Threading.Thread[] threads = names.Select(n => new System.Threading.Thread(() =>
            {
                for (int i = 0; i < n.Length; i++)
                    n[i] = CImage.TickTimeCounter();
            })).ToArray();
            foreach (System.Threading.Thread t in threads)
                t.Start();
            foreach (System.Threading.Thread t in threads)
                t.Join();
            Assert.Equal(200000, names.SelectMany(n => n).Distinct().Count());
        }

        [Fact]
        public void CSpotInfo_XmlExportImportSaveClearLoadAndCopy()
        {
            // The fields set here cover doubles, ints, a bool and strings, so the XML round trip
            // is checked for each kind.
            CSpotInfo spot = new CSpotInfo { x = 1.5, heady = 2, area = 170, theta = 0.3, x_max = 9, imagename = "p.raw", CaseNo = 2, No = 1, chain = true, Comment = "c" };
            spot.hae = Image(2, 1, 7, 8);
            string xml = Path.GetTempFileName();
            spot.Export(xml);

            CSpotInfo back = new CSpotInfo();
            back.Import(xml);
            Assert.Equal(new object[] { 1.5, 2.0, 170.0, 0.3, 9, "p.raw", 2, 1, true, "c" },
                new object[] { back.x, back.heady, back.area, back.theta, back.x_max, back.imagename, back.CaseNo, back.No, back.chain, back.Comment });
            Assert.Equal(new ushort[] { 7, 8 }, back.hae.img);

            // Copy must deep-copy hae: changing the copy's pixel leaves the original at 7, while
            // plain fields such as theta are carried over.
            CSpotInfo copy = spot.Copy();
            copy.hae.img[0] = 99;
            Assert.Equal(7, spot.hae.img[0]);
            Assert.Equal(spot.theta, copy.theta);

            Func<string[]> swapFiles = () => Directory.GetFiles(".", "*.csv").Where(f => f.Contains("Temporary2")).ToArray();
            string[] before = swapFiles();
            spot.SaveClear();
            Assert.Null(spot.hae);
            // A copy of a saved record can load its image after the original has loaded its own.
            CSpotInfo saved = spot.Copy();
            spot.Load();
            Assert.Equal(new ushort[] { 7, 8 }, spot.hae.img);
            saved.Load();
            Assert.Equal(new ushort[] { 7, 8 }, saved.hae.img);
            // Swap files are .csv files with "Temporary2" in the name. After both loads none is
            // left, even though two records were loaded from one save.
            Assert.Empty(swapFiles().Except(before));

            // A swap file that cannot be read back is reported and kept.
            spot.SaveClear();
            string swap = Assert.Single(swapFiles().Except(before));
            File.WriteAllText(swap, "not a record");
            Assert.ThrowsAny<Exception>(() => spot.Load());
            Assert.True(File.Exists(swap));
            // Removed by hand, because a failed Load keeps the swap file.
            File.Delete(swap);

            // A record without an image reads back without one; a missing file is reported.
            new CSpotInfo { x = 4, Comment = "d" }.Export(xml);
            back.Import(xml);
            Assert.Equal(new object[] { 4.0, "d" }, new object[] { back.x, back.Comment });
            Assert.Null(back.hae);
            Assert.Throws<FileNotFoundException>(() => back.Import(xml + ".missing"));
        }

        /// <summary>
        /// Values fill the matrix row by row (row i / column, column i % column); for example M(2,
        /// 2, 1, 2, 3, 4) is [[1, 2], [3, 4]].
        /// </summary>
        private static Matrix M(int row, int column, params double[] values)
        {
            Matrix m = new Matrix(row, column);
            for (int i = 0; i < values.Length; i++)
                m.Element[i / column, i % column] = values[i];
            return m;
        }

        /// <summary>
        /// The sizes must match exactly, and the elements must match to 9 decimal places.
        /// </summary>
        private static void Same(Matrix expected, Matrix actual)
        {
            Assert.Equal(new[] { expected.Row, expected.Column }, new[] { actual.Row, actual.Column });
            for (int i = 0; i < expected.Row; i++)
                for (int j = 0; j < expected.Column; j++)
                    Assert.Equal(expected.Element[i, j], actual.Element[i, j], 9);
        }

        [Fact]
        public void Matrix_ArithmeticTransposeInverseAndRank()
        {
            Matrix a = M(2, 2, 1, 2, 3, 4);
            // Worked: [[1, 2], [3, 4]]² = [[1·1 + 2·3, 1·2 + 2·4], [3·1 + 4·3, 3·2 + 4·4]] = [[7,
            // 10], [15, 22]].
            Same(M(2, 2, 7, 10, 15, 22), a * a);
            Same(M(2, 2, 2, 4, 6, 8), a + a);
            Same(M(2, 2, 2, 4, 6, 8), 2.0 * a);
            Same(M(2, 2, 0, 0, 0, 0), a - a);
            Same(M(2, 3, 1, 2, 3, 4, 5, 6), Matrix.Transpose(M(3, 2, 1, 4, 2, 5, 3, 6)));
            Assert.Equal(new double[] { 5, 11 }, a * new double[] { 1, 2 });
            // det = 1·4 − 2·3 = −2, so the inverse is [[4, −2], [−3, 1]] / −2 = [[−2, 1], [1.5,
            // −0.5]].
            Same(M(2, 2, -2, 1, 1.5, -0.5), Matrix.Inverse(a));
            // This permutation matrix is its own inverse and has 0 at the top-left, so its first
            // diagonal element is no use as a divisor.
            Same(M(3, 3, 0, 0, 1, 0, 1, 0, 1, 0, 0), Matrix.Inverse(M(3, 3, 0, 0, 1, 0, 1, 0, 1, 0, 0)));
            // The second row is twice the first, leaving rank 1.
            Assert.Equal(1, Matrix.Rank(M(2, 2, 1, 2, 2, 4)));
            Assert.Equal(2, Matrix.Rank(M(3, 2, 1, 0, 0, 1, 1, 1)));
            // The rows [0, 0, 1], [0, 0, 1] and [0, 0, 0] hold only one independent row, so the
            // rank is 1.
            Assert.Equal(1, Matrix.Rank(M(3, 3, 0, 0, 1, 0, 0, 1, 0, 0, 0)));
        }

        [Fact]
        public void Matrix_PseudoInverseOfSquareTallAndWide()
        {
            Matrix tall = M(3, 2, 1, 0, 0, 1, 1, 1);
            // For this tall matrix (AᵀA)⁻¹Aᵀ = [[2, −1], [−1, 2]] / 3 · [[1, 0, 1], [0, 1, 1]],
            // which gives the expected rows.
            Same(M(2, 3, 2 / 3.0, -1 / 3.0, 1 / 3.0, -1 / 3.0, 2 / 3.0, 1 / 3.0), Matrix.PseudoInverse(tall));
            Same(M(3, 2, 2 / 3.0, -1 / 3.0, -1 / 3.0, 2 / 3.0, 1 / 3.0, 1 / 3.0), Matrix.PseudoInverse(Matrix.Transpose(tall)));
            // A square invertible matrix must give the same result as Inverse above.
            Same(M(2, 2, -2, 1, 1.5, -0.5), Matrix.PseudoInverse(M(2, 2, 1, 2, 3, 4)));
        }

        [Fact]
        public void CBinalize_OtsuSplitsTwoTonesAndDoCutsAtTheThreshold()
        {
            CImage two = Image(4, 2, 20, 20, 20, 200, 200, 20, 20, 200);
            // With only the tones 20 and 200, any threshold in 21..200 separates them. Do is then
            // expected to mark the 200s as 1.
            int th = CBinalize.OtsuThreshold(two);
            Assert.InRange(th, 21, 200);
            Assert.Equal(new ushort[] { 0, 0, 0, 1, 1, 0, 0, 1 }, CBinalize.Do(two, th).img);

            // At threshold 0 only values above 0 become 1. With the fraction 0.5 the expected cut
            // falls between 32766 and 32767.
            Assert.Equal(new ushort[] { 0, 1, 1 }, CBinalize.Do(Image(3, 1, 0, 1, 2), 0).img);
            Assert.Equal(new ushort[] { 0, 1, 1 }, CBinalize.Do(Image(3, 1, 32766, 32767, 65535), 0.5).img);
        }

        [Fact]
        public void CReverce_InvertsSixteenBitEightBitAndBinary()
        {
            // Expected: 65535 − v for Do, 255 − v for Do8bit and 1 − v for the binary version.
            Assert.Equal(new ushort[] { 65535, 0, 65435 }, CReverce.Do(Image(3, 1, 0, 65535, 100)).img);
            Assert.Equal(new ushort[] { 255, 0, 155 }, CReverce.Do8bit(Image(3, 1, 0, 255, 100)).img);
            Assert.Equal(new ushort[] { 1, 0 }, CReverce.DoBinerlizedImage(Image(2, 1, 0, 1)).img);
        }

        [Fact]
        public void CMedianFilter_RemovesASpeckAndClearsTheBorder()
        {
            // A flat 5 × 5 image of 10 with a single 200 speck at the centre.
            CImage img = Image(5, 5, Enumerable.Repeat(10, 25).ToArray());
            img.SetSignal(200, 2, 2);
            CImage med = CMedianFilter.Do(ref img);
            // The speck is expected to be replaced by its neighbours' 10, and the border pixel (0,
            // 2) to come out as 0.
            Assert.Equal(new[] { 10, 10, 0 }, new int[] { med.GetSignal(2, 2), med.GetSignal(1, 3), med.GetSignal(0, 2) });
        }

        [Fact]
        public void DistanceTransformation_CountsStepsToTheBackground()
        {
            // A bar 5 px wide (x = 2..6) runs the full height.
            CImage bar = new CImage(9, 20);
            for (int y = 0; y < 20; y++)
                for (int x = 2; x <= 6; x++)
                    bar.SetSignal(1, x, y);
            CImage d = DistanceTransformation.Do(bar);
            // The centre column (x = 4) is 3 steps from the background and its neighbour 2, and
            // the edge column 1. The top row also gets 1, so outside the image counts as
            // background.
            Assert.Equal(new[] { 3, 2, 1, 0, 1 }, new int[] { d.GetSignal(4, 10), d.GetSignal(5, 10), d.GetSignal(2, 10), d.GetSignal(0, 10), d.GetSignal(4, 0) });
        }

        [Fact]
        public void ErosionDilation_OpeningRemovesSpecksAndKeepsSquares()
        {
            // A 6 × 6 square of value 5 plus a single speck at (10, 1).
            CImage img = new CImage(12, 12);
            for (int y = 3; y <= 8; y++)
                for (int x = 3; x <= 8; x++)
                    img.SetSignal(5, x, y);
            img.SetSignal(5, 10, 1);

            // Erosion is expected to leave the 4 × 4 core at its value 5 and to remove the speck.
            CImage ero = ErosionDilation.DoEro(ref img);
            Assert.Equal(16, Count(ero, v => v == 5));
            Assert.Equal(16, Count(ero, v => v != 0));
            // Dilation is expected to restore the 6 × 6 square, but with every pixel set to 1.
            CImage dil = ErosionDilation.DoDil(ref ero);
            Assert.Equal(36, Count(dil, v => v == 1));
            Assert.Equal(36, Count(dil, v => v != 0));
            Assert.Equal(1, dil.GetSignal(3, 3));
        }

        [Fact]
        public void CLabeling_LabelsEightConnectedBlobsAndRelabels()
        {
            // A U whose arms meet only at its two rows thick bottom, a diagonal pair, and a lone dot.
            CImage img = new CImage(12, 8);
            foreach (int[] p in new[] { new[] { 1, 1 }, new[] { 1, 2 }, new[] { 3, 2 }, new[] { 3, 1 },
                new[] { 6, 2 }, new[] { 7, 3 }, new[] { 10, 6 } })
                img.SetSignal(1, p[0], p[1]);
            for (int x = 1; x <= 3; x++)
            {
                img.SetSignal(1, x, 3);
                img.SetSignal(1, x, 4);
            }

            // Comment and extra_data both carry the number of labels found.
            CImage lbl = CLabeling.Do(ref img);
            Assert.Equal("3", lbl.Comment);
            Assert.Equal(3, lbl.extra_data);
            Assert.Equal(lbl.GetSignal(1, 1), lbl.GetSignal(3, 1));
            Assert.Equal(lbl.GetSignal(6, 2), lbl.GetSignal(7, 3));
            Assert.Equal(3, new[] { lbl.GetSignal(1, 1), lbl.GetSignal(6, 2), lbl.GetSignal(10, 6) }.Distinct().Count());
            // Labels start at 1, so label n's centroid is at index n − 1.
            CLabeling.Point[] centre = CLabeling.CalcCentroidEachLabel(lbl, 3);
            // The U's 10 pixels have x mean 20/10 = 2 and y mean 27/10 = 2.7. The expected 2, 2
            // shows centroids are truncated.
            CLabeling.Point u = centre[lbl.GetSignal(1, 1) - 1];
            Assert.Equal(new[] { 2, 2 }, new[] { u.X, u.Y });

            // Two dots of one row joined only through the row below make one blob.
            CImage thin = Image(5, 4, 0, 0, 0, 0, 0, 0, 1, 0, 1, 0, 0, 1, 1, 1, 0);
            Assert.Equal("1", CLabeling.Do(ref thin).Comment);

            // The values 3 and 7 become 1 and 2, equal values stay equal, and 0 stays background.
            CImage gaps = Image(4, 1, 0, 3, 7, 3);
            CImage re = CLabeling.DoRelabel(ref gaps);
            Assert.Equal(new ushort[] { 0, 1, 2, 1 }, re.img);
            Assert.Equal("2", re.Comment);
        }

        [Fact]
        public void Conv_GaussianKeepsFlatAreasAndSpreadsAPointEvenly()
        {
            // Every pixel, the border included, is expected to stay 100.
            CImage flat = Image(20, 20, Enumerable.Repeat(100, 400).ToArray());
            Assert.All(Conv.Mat(ref flat, 3).img, v => Assert.Equal(100, v));
            // A width of 0 leaves the image as it is.
            CImage dots = Image(5, 4, 0, 7, 0, 300, 9);
            Assert.Equal(dots.img, Conv.Mat(ref dots, 0).img);
            double[] line = { 1, 2, 3, 4, 5, 6 };
            // The double[] and ushort[] overloads take the width and height explicitly. A width of
            // 0 returns the values unchanged.
            Assert.Equal(line, Conv.Mat(ref line, 3, 2, 0));

            double[] point = new double[21 * 21];
            point[10 + 10 * 21] = 10000;
            double[] spread = Conv.Mat(ref point, 21, 21, 4);
            // The total is kept to 6 decimals, and the spread is symmetric in x, in y and between
            // the axes, with its peak still at the centre.
            Assert.Equal(10000, spread.Sum(), 6);
            Assert.Equal(spread[9 + 10 * 21], spread[11 + 10 * 21], 9);
            Assert.Equal(spread[10 + 9 * 21], spread[10 + 11 * 21], 9);
            Assert.Equal(spread[9 + 10 * 21], spread[10 + 9 * 21], 9);
            Assert.Equal(spread.Max(), spread[10 + 10 * 21]);

            ushort[] small = new ushort[21 * 21];
            small[10 + 10 * 21] = 10000;
            ushort[] spreadUshort = Conv.Mat(ref small, 21, 21, 4);
            // Rounding into ushort may lose or gain a little, so the total is allowed within ±50
            // of 10000.
            Assert.InRange(spreadUshort.Sum(v => v), 9950, 10050);
            Assert.Equal(spreadUshort[9 + 10 * 21], spreadUshort[11 + 10 * 21]);
            Assert.Equal(spreadUshort.Max(), spreadUshort[10 + 10 * 21]);
        }

        /// <summary>
        /// A 30 × 30 image with value 200 inside radius r, the circle's edge included, on a
        /// background of 0.
        /// </summary>
        private static CImage Disc(int cx, int cy, int r)
        {
            CImage img = new CImage(30, 30);
            for (int y = 0; y < 30; y++)
                for (int x = 0; x < 30; x++)
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                        img.SetSignal(200, x, y);
            return img;
        }

        [Fact]
        public void CIrisFilter_BrightDiscAnswersAtItsCentreForEveryOperator()
        {
            // Every operator 0..3 must peak at the disc's centre.
            for (int op = 0; op <= 3; op++)
            {
                CImage disc = Disc(15, 15, 5);
                CImage iris = CIrisFilter.Do(ref disc, op, 1, 7);
                Assert.True(iris.GetSignal(15, 15) > 20000, "operator " + op);
                Assert.Equal(iris.img.Max(), iris.GetSignal(15, 15));
                // The centre must be more than three times the response 12 px above it, at (15,
                // 3).
                Assert.True(iris.GetSignal(15, 15) > 3 * iris.GetSignal(15, 3), "operator " + op);
                // The disc is symmetric, and so is the answer at its four diagonal neighbours.
                Assert.Equal(new int[] { iris.GetSignal(12, 12), iris.GetSignal(12, 12), iris.GetSignal(12, 12) },
                    new int[] { iris.GetSignal(18, 12), iris.GetSignal(12, 18), iris.GetSignal(18, 18) });
            }

            // A disc centred at x = 2 is cut off by the left edge, yet a response is still
            // expected at (0, 15).
            CImage edge = Disc(2, 15, 6);
            CImage atEdge = CIrisFilter.Do(ref edge, 0, 1, 7);
            Assert.True(atEdge.GetSignal(0, 15) > 5000);
        }

        [Fact]
        public void CIrisFilter_GradientsStretchTheStepOverTheFullRange()
        {
            // A step from left to right for the horizontal gradient, from top to bottom for the vertical one.
            CImage across = new CImage(20, 20);
            CImage down = new CImage(20, 20);
            for (int y = 0; y < 20; y++)
                for (int x = 10; x < 20; x++)
                {
                    across.SetSignal(100, x, y);
                    // Swapping the arguments to SetSignal makes down the same step turned to run
                    // from top to bottom.
                    down.SetSignal(100, y, x);
                }

            CImage h = CIrisFilter.gradient_h(ref across);
            CImage v = CIrisFilter.gradient_v(ref down);
            foreach (CImage g in new[] { h, v })
            {
                // Both gradients are expected to be stretched to the full range 0..65535.
                Assert.Equal(65535, g.img.Max());
                Assert.Equal(0, g.img.Min());
            }
            // The flat areas on either side of the step share one value, which differs from the
            // value at the step column x = 10.
            Assert.Equal(h.GetSignal(4, 10), h.GetSignal(15, 10));
            Assert.NotEqual(h.GetSignal(4, 10), h.GetSignal(10, 10));
            Assert.Equal(v.GetSignal(10, 4), v.GetSignal(10, 15));
            Assert.NotEqual(v.GetSignal(10, 4), v.GetSignal(10, 10));
        }

        [Fact]
        public void CEllipse_FitsTiltedAndUprightEllipses()
        {
            CImage tilted = new CImage(40, 40);
            CImage upright = new CImage(40, 40);
            for (int y = 0; y < 40; y++)
                for (int x = 0; x < 40; x++)
                {
                    // u runs along the diagonal and w across it. The tilted ellipse has semi-axes
                    // 10 along u and 4 along w, and the upright one has 4 in x and 10 in y.
                    double u = (x - 20 + y - 20) / Math.Sqrt(2), w = (y - 20 - x + 20) / Math.Sqrt(2);
                    if (u * u / 100 + w * w / 16 < 1)
                        tilted.SetSignal(1, x, y);
                    if ((x - 20) * (x - 20) / 16.0 + (y - 20) * (y - 20) / 100.0 < 1)
                        upright.SetSignal(1, x, y);
                }

            CEllipse.CEllipseParam ep = CEllipse.Calc_ellipse(tilted);
            Assert.Equal(new[] { 20.0, 20.0 }, new[] { ep.cx, ep.cy });
            // Taken modulo π, because an axis pointing either way along the diagonal is the same
            // ellipse.
            Assert.Equal(Math.PI / 4, ep.angle % Math.PI, 2);
            Assert.InRange(ep.resemble, 0.9, 1);
            Assert.InRange(ep.area, 0.9 * Count(tilted, v => v > 0), 1.1 * Count(tilted, v => v > 0));
            CImage again = CEllipse.MakeImage(ep, 40, 40);
            Assert.InRange(Enumerable.Range(0, 1600).Count(i => again.img[i] != tilted.img[i]), 0, 10);

            CEllipse.CEllipseParam up = CEllipse.Calc_ellipse(upright);
            // The upright ellipse's long axis lies along y, so its direction is (0, positive) and
            // its angle is π/2.
            Assert.Equal(0, up.vecx);
            Assert.True(up.vecy > 0);
            Assert.Equal(Math.PI / 2, up.angle, 9);

            // An image with no pixels has its centre at the origin and the lowest score.
            CEllipse.CEllipseParam none = CEllipse.Calc_ellipse(new CImage(10, 10));
            Assert.Equal(new[] { 0, 0, 0.0001 }, new[] { none.cx, none.cy, none.resemble });
        }

        [Fact]
        public void F_HarrisCorner_AnswersAtTheCornersOfASquare()
        {
            // A 20 × 20 square of 200 on a background of 20. Its corners lie at x and y values of
            // 10 or 29.
            CImage square = new CImage(40, 40);
            for (int y = 0; y < 40; y++)
                for (int x = 0; x < 40; x++)
                    square.SetSignal(x >= 10 && x < 30 && y >= 10 && y < 30 ? 200 : 20, x, y);

            CImage r = F_HarrisCorner.HarrisCornerDetection(square);

            Assert.Equal(new[] { 40, 40 }, new[] { r.X, r.Y });
            int at = Array.IndexOf(r.img, r.img.Max());
            Assert.Equal(65535, r.img[at]);
            int cx = at % 40, cy = at / 40;
            // The strongest response must lie within 2 px of some corner in both x and y.
            Assert.True(Math.Min(Math.Abs(cx - 10), Math.Abs(cx - 29)) <= 2 && Math.Min(Math.Abs(cy - 10), Math.Abs(cy - 29)) <= 2, cx + "," + cy);
            // The middle of the top edge must stay below a tenth of the maximum. Flat background
            // and the square's interior must give 0.
            Assert.True(r.GetSignal(20, 10) < 65535 / 10);
            Assert.Equal(0, r.GetSignal(3, 3));
            Assert.Equal(0, r.GetSignal(20, 20));
        }
    }
}
