/*
 * Tests SVG rendering, image combining and outlining by running the SvgProcessingHelper classes
 * from the EzModLib and EzModLib35 namespaces against the same pixel expectations. Shared checks
 * take each variant as a lambda. AssertRendersSquare draws the square with and without outline,
 * gradient and gloss. AssertCombines runs every combine call through return modes 0, 1 and 2, then
 * hands the saved PNG to a check written for that test. Source images are drawn by Files into a
 * fresh temp folder, so their sizes and colours are known exactly.
 */
using System;
using System.Drawing;
using System.IO;
using EzModLib35;
using Xunit;

namespace EzModLib.Tests
{
    public class ImageTests
    {
        static readonly Color Light = Color.FromArgb(200, 200, 255);
        /// <summary>
        /// FromArgb(0) has alpha and every channel at zero, the exact ARGB of pixels nothing was
        /// drawn on.
        /// </summary>
        static readonly Color Transparent = Color.FromArgb(0);
        /// <summary>
        /// Expected colour of the gap the combine calls leave between images.
        /// </summary>
        static readonly Color Separator = Color.DarkGray;

        // A 40x40 SVG holding the square 8..32, drawn at 80x80: the square covers pixels 16..63
        static string SquareSvg(string folder)
        {
            string path = Path.Combine(folder, "square.svg");
            File.WriteAllText(path, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"40\" height=\"40\" viewBox=\"0 0 40 40\">"
                + "<path d=\"M8 8 H32 V32 H8 Z\" fill=\"black\"/></svg>");
            return path;
        }

        // render(applyGradient, strokeWidth, geffect) draws the square in blue (light: Light) with a red outline
        static void AssertRendersSquare(Func<bool, float, bool, Bitmap> render)
        {
            // Only this call passes a positive stroke width, so only here must column 16, the
            // square's left edge, be red; column 5 lies outside the square and must stay fully
            // transparent.
            using (Bitmap solid = render(false, 2, false))
            {
                Assert.Equal(new Size(80, 80), solid.Size);
                Files.AssertPixels(solid, Color.Blue, (40, 40), (40, 60));
                Color edge = solid.GetPixel(16, 40);
                Assert.True(edge.R > 200 && edge.G < 60 && edge.B < 60, "outline colour on the edge: " + edge);
                Assert.Equal(0, solid.GetPixel(5, 40).A);
            }
            // Columns 18, 40 and 61 sit near the left edge, the centre and the right edge of the
            // square, so the gradient must run left to right from the base blue (R 0) to Light (R
            // 200), with the middle in between.
            using (Bitmap gradient = render(true, -1, false))
            {
                Color left = gradient.GetPixel(18, 40), middle = gradient.GetPixel(40, 40), right = gradient.GetPixel(61, 40);
                Assert.True(left.R < 30 && left.B == 255, "base colour on the left: " + left);
                Assert.True(middle.R > 60 && middle.R < 140, "between the colours in the middle: " + middle);
                Assert.True(right.R > 170 && right.B == 255, "light colour on the right: " + right);
            }
            // Row 20 lies in the upper part of the square (rows 16 to 63) and must be lightened by
            // the gloss, while row 60 near the bottom keeps the pure base colour.
            using (Bitmap glossy = render(false, -1, true))
            {
                Assert.True(glossy.GetPixel(40, 20).R > 30, "glossy top half: " + glossy.GetPixel(40, 20));
                Files.AssertPixels(glossy, Color.Blue, (40, 60));
            }
        }

        [Fact]
        public void EzModLibProcessSvgRecoloursOutlinesAndShadows()
        {
            string folder = Files.TempFolder(), svg = SquareSvg(folder), output = Path.Combine(folder, "out.png");
            var helper = new EzModLib.SvgProcessingHelper();
            AssertRendersSquare((gradient, stroke, gloss) =>
            {
                // This variant takes Color values and three more arguments after the gradient
                // flag; the shadow flag is off here and is tested on its own below.
                helper.ProcessSvg(svg, output, Color.Blue, Light, stroke, Color.Red, 80, 80, 0, gloss, gradient, false, Color.Green);
                return Files.Load(output);
            });

            // Only the shadow flag is on, with green as the shadow colour.
            helper.ProcessSvg(svg, output, Color.Blue, Light, -1, Color.Red, 80, 80, 0, false, false, true, Color.Green);
            using (Bitmap shadowed = Files.Load(output))
            {
                // The shadow grows the canvas by two pixels in each direction, from 80x80 to
                // 82x82.
                Assert.Equal(new Size(82, 82), shadowed.Size);
                Files.AssertPixels(shadowed, Color.Blue, (40, 40));
                foreach (Color shadow in new[] { shadowed.GetPixel(65, 40), shadowed.GetPixel(40, 65) })
                {
                    // Column 65 and row 65 lie just past the square's right and bottom edges at
                    // 63, so the shadow falls to the right and below; G above 120 rather than
                    // exactly 128 leaves room for the semi-transparent colour shifting slightly.
                    Assert.True(shadow.A == 50 && shadow.R == 0 && shadow.G > 120 && shadow.B == 0, "semi-transparent green shadow: " + shadow);
                }
                // Column 14 lies left of the square, where no shadow falls, and column 67 lies
                // beyond the shadow's reach, so both stay untouched.
                Files.AssertPixels(shadowed, Transparent, (14, 40), (67, 40));
            }
        }

        [Fact]
        public void EzModLib35ProcessSvgDrawsTwiceAsLargeAndScalesDown()
        {
            string folder = Files.TempFolder(), svg = SquareSvg(folder), output = Path.Combine(folder, "out.png");
            var helper = new EzModLib35.SvgProcessingHelper();
            AssertRendersSquare((gradient, stroke, gloss) =>
            {
                // This variant takes colours as ARGB integers and has no shadow parameters; the
                // same pixel checks apply to its output.
                Assert.Equal("done!", helper.ProcessSvg(svg, output, Color.Blue.ToArgb(), Light.ToArgb(), stroke, Color.Red.ToArgb(), 80, 80, 0, gloss, gradient));
                return Files.Load(output);
            });
        }

        // A red 10x6 image and a blue 6x4 one
        static string Images(string folder)
        {
            // The paths are joined by a comma and a space, while the crop test joins them with a
            // bare comma, so both list forms are exercised.
            return Files.Png(Path.Combine(folder, "red.png"), 10, 6, (new Rectangle(0, 0, 10, 6), Color.Red)) + ", "
                + Files.Png(Path.Combine(folder, "blue.png"), 6, 4, (new Rectangle(0, 0, 6, 4), Color.Blue));
        }

        // Each combine(outputPath, returnMode): mode 0 saves the PNG, 1 returns the same PNG in Base64, others throw
        static void AssertCombines(string output, Action<Bitmap> check, params Func<string, int, string>[] combines)
        {
            foreach (var combine in combines)
            {
                // The bytes from mode 0 are read before mode 1 runs, so the Base64 result must
                // encode exactly the PNG that was saved.
                Assert.Equal("File saved to " + output, combine(output, 0));
                byte[] saved = File.ReadAllBytes(output);
                Assert.Equal(saved, Convert.FromBase64String(combine(output, 1)));
                // Mode 2 is rejected with ArgumentException rather than handled like either valid
                // mode.
                Assert.Throws<ArgumentException>(() => combine(output, 2));
                using (Bitmap image = Files.Load(output))
                {
                    check(image);
                }
            }
        }

        [Fact]
        public void CombineImagesHorizontallyStretchScalesAndCentres()
        {
            string folder = Files.TempFolder(), paths = Images(folder), output = Path.Combine(folder, "out.png");
            AssertCombines(output, image =>
            {
                // At scale 2 across and 1 down, the 10x6 red image becomes 20x6, then come 2
                // separator columns, then the 6x4 blue image becomes 12x4: 20 + 2 + 12 = 34 wide
                // and 6 high.
                Assert.Equal(new Size(34, 6), image.Size);
                Files.AssertPixels(image, Color.Red, (10, 3));
                Files.AssertPixels(image, Separator, (20, 0), (21, 5));
                // The 4 blue rows are centred in the 6-row strip at rows 1 to 4, so row 2 is blue
                // and row 0 above it stays transparent.
                Files.AssertPixels(image, Color.Blue, (28, 2));
                Files.AssertPixels(image, Transparent, (28, 0));
            },
                (o, m) => new EzModLib.SvgProcessingHelper().CombineImagesHorizontallyStretch(paths, o, 2, m, 2f, 1f),
                (o, m) => new EzModLib35.SvgProcessingHelper().CombineImagesHorizontallyStretch(paths, o, 2, m, 2f, 1f));
        }

        [Fact]
        public void CombineImagesVerticallyStacksAtOwnSize()
        {
            string folder = Files.TempFolder(), paths = Images(folder), output = Path.Combine(folder, "out.png");
            AssertCombines(output, image =>
            {
                // The images stack at their own size: red in rows 0 to 5, separator in rows 6 and
                // 7, blue in rows 8 to 11, with width 10 from the wider image.
                Assert.Equal(new Size(10, 12), image.Size);
                Files.AssertPixels(image, Color.Red, (5, 3));
                Files.AssertPixels(image, Separator, (0, 6), (9, 7));
                Files.AssertPixels(image, Color.Blue, (3, 10));
                // Column 8 lies past the blue image's 6 columns, so it stays transparent.
                Files.AssertPixels(image, Transparent, (8, 10));
            },
                (o, m) => new EzModLib.SvgProcessingHelper().CombineImagesVertically(paths, o, 2, m),
                (o, m) => new EzModLib35.SvgProcessingHelper().CombineImagesVertically(paths, o, 2, m));
        }

        [Fact]
        public void CombineImagesVerticallyStretchScalesEachImage()
        {
            string folder = Files.TempFolder(), paths = Images(folder), output = Path.Combine(folder, "out.png");
            // All four variants, the _bak ones included, must pass the same checks.
            AssertCombines(output, image =>
            {
                // A vertical scale of 2 doubles each height: red in rows 0 to 11, separator in
                // rows 12 and 13, blue in rows 14 to 21, 22 rows in all, while the width stays 10.
                Assert.Equal(new Size(10, 22), image.Size);
                Files.AssertPixels(image, Color.Red, (5, 6));
                Files.AssertPixels(image, Separator, (0, 12), (9, 13));
                Files.AssertPixels(image, Color.Blue, (3, 18));
                Files.AssertPixels(image, Transparent, (8, 18));
            },
                (o, m) => new EzModLib.SvgProcessingHelper().CombineImagesVerticallyStretch(paths, o, 2, m, 1f, 2f),
                (o, m) => new EzModLib35.SvgProcessingHelper().CombineImagesVerticallyStretch(paths, o, 2, m, 1f, 2f),
                (o, m) => new EzModLib.SvgProcessingHelper().CombineImagesVerticallyStretch_bak(paths, o, 2, m, 1f, 2f),
                (o, m) => new EzModLib35.SvgProcessingHelper().CombineImagesVerticallyStretch_bak(paths, o, 2, m, 1f, 2f));
        }

        [Fact]
        public void CombineImagesVerticallyStretchCropCutsTallWhiteBands()
        {
            string folder = Files.TempFolder(), output = Path.Combine(folder, "out.png");
            // 12 rows: black, a 4-row white band (cut), black, a 2-row white band (kept), black
            string banded = Files.Png(Path.Combine(folder, "banded.png"), 4, 12, (new Rectangle(0, 0, 4, 12), Color.Black),
                (new Rectangle(0, 2, 4, 4), Color.White), (new Rectangle(0, 8, 4, 2), Color.White));
            string paths = banded + "," + Files.Png(Path.Combine(folder, "blue.png"), 6, 4, (new Rectangle(0, 0, 6, 4), Color.Blue));
            AssertCombines(output, image =>
            {
                // Cutting white rows 2 to 5 leaves 8 rows: black rows 0, 1, 6 and 7 become rows 0
                // to 3, the kept white rows 8 and 9 become 4 and 5, and the last black rows become
                // 6 and 7; separator rows 8 and 9 and blue rows 10 to 13 bring the height to 14,
                // and the blue image sets the width at 6.
                Assert.Equal(new Size(6, 14), image.Size);
                Files.AssertPixels(image, Color.Black, (1, 1), (1, 2), (1, 6), (1, 7));
                Files.AssertPixels(image, Color.White, (1, 4), (1, 5));
                Files.AssertPixels(image, Separator, (0, 8), (5, 9));
                Files.AssertPixels(image, Color.Blue, (3, 12));
            },
                (o, m) => new EzModLib.SvgProcessingHelper().CombineImagesVerticallyStretchCrop(paths, o, 2, m, 1f, 1f, 3),
                (o, m) => new EzModLib35.SvgProcessingHelper().CombineImagesVerticallyStretchCrop(paths, o, 2, m, 1f, 1f, 3));

            // An all-white image is one tall band with nothing around it: it stays whole
            string white = Files.Png(Path.Combine(folder, "white.png"), 4, 4, (new Rectangle(0, 0, 4, 4), Color.White));
            // A single path gives no separator, so the image keeps its 4x4 size.
            AssertCombines(output, image => Assert.Equal(new Size(4, 4), image.Size),
                (o, m) => new EzModLib.SvgProcessingHelper().CombineImagesVerticallyStretchCrop(white, o, 2, m, 1f, 1f, 3),
                (o, m) => new EzModLib35.SvgProcessingHelper().CombineImagesVerticallyStretchCrop(white, o, 2, m, 1f, 1f, 3));
        }

        [Fact]
        public void AddOutlineToPngRingsTheShape()
        {
            string folder = Files.TempFolder(), output = Path.Combine(folder, "out.png");
            // A 2x2 red square covering columns and rows 3 and 4 of an 8x8 transparent image.
            string input = Files.Png(Path.Combine(folder, "in.png"), 8, 8, (new Rectangle(3, 3, 2, 2), Color.Red));
            var adder = new ImageOutlineAdder();

            Assert.Equal("Outline added to PNG image.", adder.AddOutlineToPng(input, output, Color.Green));
            using (Bitmap image = Files.Load(output))
            {
                Files.AssertPixels(image, Color.Red, (3, 3), (4, 4));
                // The ring is one pixel wide and includes the diagonals: (2,2) touches the square
                // only at a corner, while (1,1) and (6,6), two steps away, stay transparent.
                Files.AssertPixels(image, Color.Green, (2, 2), (3, 2), (5, 3), (5, 5), (2, 4));
                Files.AssertPixels(image, Transparent, (1, 1), (6, 4), (6, 6), (0, 7));
            }

            // A missing input yields an error text instead of an exception.
            Assert.StartsWith("Error:", adder.AddOutlineToPng(Path.Combine(folder, "missing.png"), output, Color.Green));
        }
    }
}
