/*
 * Gives each test its own scratch folder, draws simple PNGs, reads images back without keeping the
 * file open, compares pixels by ARGB value and finds the folder that holds stubs.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace EzModLib.Tests
{
    // Temp folders, images drawn by the tests and pixel checks
    static class Files
    {
        public static string TempFolder()
        {
            // The random name keeps tests that run at the same time from sharing a folder.
            string folder = Path.Combine(Path.GetTempPath(), "ezmodlib-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Saves a PNG of the given size, transparent, with the rectangles filled in their colours
        public static string Png(string path, int width, int height, params (Rectangle Area, Color Color)[] fills)
        {
            // A new Bitmap is 32-bit ARGB with every pixel zero, so areas no fill touches stay
            // transparent; fills are drawn in order, so later rectangles cover earlier ones.
            using (var bitmap = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    foreach (var fill in fills)
                    {
                        using (var brush = new SolidBrush(fill.Color))
                        {
                            g.FillRectangle(brush, fill.Area);
                        }
                    }
                }
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        public static Bitmap Load(string path)
        {
            // Reading the bytes first leaves the file closed, so a test can write the same output
            // path again while this bitmap is still open.
            return new Bitmap(new MemoryStream(File.ReadAllBytes(path)));
        }

        public static void AssertPixels(Bitmap image, Color expected, params (int X, int Y)[] points)
        {
            foreach (var point in points)
            {
                // Comparing ToArgb values lets a named colour such as Color.Red match the unnamed
                // colour GetPixel returns, which Color equality would not.
                Assert.True(expected.ToArgb() == image.GetPixel(point.X, point.Y).ToArgb(),
                    $"pixel {point} is {image.GetPixel(point.X, point.Y)}, expected {expected}");
            }
        }

        // The folder above the test's output that holds stubs/
        public static string ProjectRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                // BaseDirectory ends in a separator, so trimming it makes GetDirectoryName go up
                // one level, as from /x/bin/ to /x; if no ancestor holds stubs, the walk reaches
                // null and Path.Combine throws.
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            return folder;
        }
    }
}
