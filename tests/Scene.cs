using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NSDataSet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cylevo.Tests
{
    /// <summary>
    /// Made test images: containers at 220 on a ground of 20, flies of 28 x 8 px at 100.
    /// </summary>
    internal static class Scene
    {
        public const int N = 300;
        /// <summary>The containers' columns, left to right; all run over the rows 40..259.</summary>
        public static readonly int[][] Boxes = { new[] { 15, 85 }, new[] { 110, 190 }, new[] { 205, 285 } };

        public static CImage Background()
        {
            CImage img = new CImage(N, N);
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    img.SetSignal(Boxes.Any(b => x >= b[0] && x < b[1]) && y >= 40 && y < 260 ? 220 : 20, x, y);
            return img;
        }

        /// <summary>Draws a fly, its long axis at angle (radians) from the x axis; with shade its centre is darker.</summary>
        public static void Fly(CImage img, double cx, double cy, double angle, bool shade = false)
        {
            for (int y = 0; y < img.Y; y++)
                for (int x = 0; x < img.X; x++)
                {
                    double u = (x - cx) * Math.Cos(angle) + (y - cy) * Math.Sin(angle);
                    double v = -(x - cx) * Math.Sin(angle) + (y - cy) * Math.Cos(angle);
                    double r = u * u / 196 + v * v / 16;
                    if (r < 1)
                        img.SetSignal(shade ? (int)(40 + 60 * r) : 100, x, y);
                }
        }

        /// <summary>A photo with flies given as (x, y, angle) triples.</summary>
        public static CImage Photo(params double[] flies)
        {
            CImage img = Background();
            for (int i = 0; i < flies.Length; i += 3)
                Fly(img, flies[i], flies[i + 1], flies[i + 2]);
            return img;
        }

        public static string Raw(CImage img)
        {
            string path = Path.Combine(Path.GetTempPath(), "cylevo" + Guid.NewGuid().ToString("N") + ".raw");
            img.Export(path);
            return path;
        }

        /// <summary>
        /// Runs action while a timer closes every window it opens; returns the windows' titles.
        /// onForm may act on each window before it is closed.
        /// </summary>
        public static List<string> CloseWindows(Action action, Action<Form> onForm = null)
        {
            List<string> titles = new List<string>();
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        titles.Add(f.Text);
                        if (onForm != null)
                            onForm(f);
                        f.Close();
                    }
                };
                timer.Start();
                action();
            }
            return titles;
        }
    }
}
