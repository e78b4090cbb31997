/*
 * Rasterizes and recolors SVG icons, stitches image files into PNG strips, and offers gzip/base64
 * string helpers and a file SHA-256 helper. ProcessSvg is the SVG pipeline. It recolors every
 * visual element, optionally strokes paths and grows the document size by the padding. It then
 * rasterizes, optionally passes the bitmap through the box gloss and then the drop shadow,
 * disposing each intermediate bitmap, and saves a PNG. The combine methods read a comma-separated
 * path list and size a canvas from the images, which are either scaled or first cropped of tall
 * white bands. They draw the images with dark gray separators and either save the PNG or return it
 * as base64, depending on returnMode. The class keeps no state between calls.
 */
using Svg;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace EzModLib
{

    /// <summary>
    /// Marked visible to COM. The public methods hand their results back as strings (status
    /// messages, base64 PNG data, hex hashes), so the caller needs no image types.
    /// </summary>
    [ComVisible(true)]
    public class SvgProcessingHelper
    {
        /// <summary>
        /// Runs in a fixed order. Colors and outlines change the SVG tree before Draw, because
        /// after rasterizing only bitmap effects are possible. Gloss runs before the shadow, so the
        /// shadow copies the glossed pixels. width and height are the raster size passed to Draw.
        /// lightbaseColor matters only when applyGradient is true, and shadowColor only when
        /// applyShadow is true. With the shadow on, the saved PNG is 2 pixels wider and taller than
        /// width by height.
        /// </summary>
        public void ProcessSvg(string inputFilePath, string outputFilePath, System.Drawing.Color baseColor, System.Drawing.Color lightbaseColor,
            float strokeWidth, System.Drawing.Color strokeColor, int width, int height, float padding, bool geffect, bool applyGradient, bool applyShadow, System.Drawing.Color shadowColor)
        {
            // Load the SVG file
            var svgDocument = SvgDocument.Open(inputFilePath);

            // Recurses from the document root, so every visual element in the tree gets a new fill
            // that replaces whatever fill the file had.
            ChangeBaseColor(svgDocument, baseColor, lightbaseColor, applyGradient);

            // Add outline if strokeWidth is not negative
            if (strokeWidth >= 0)
            {
                // A strokeWidth of 0 still runs AddOutline and sets zero-width strokes; only
                // negative values skip it. The one paint server built here is shared by every
                // path.
                AddOutline(svgDocument, strokeWidth, new SvgColourServer(strokeColor));
            }

            // Adjust SVG dimensions to include padding
            svgDocument.Width = new SvgUnit(svgDocument.Width.Type, svgDocument.Width + 2 * padding);
            // Width and Height each keep their unit type and grow by padding on both sides. For
            // example, a 100px by 80px document with padding 5 becomes 110px by 90px.
            svgDocument.Height = new SvgUnit(svgDocument.Height.Type, svgDocument.Height + 2 * padding);


            // Draw the SVG to a bitmap
            var bitmap = svgDocument.Draw(width, height);

            if (geffect) { 
                // Add glossy effect
                using (var plainBitmap = bitmap)
                {
                    // The using disposes the plain bitmap once the glossed copy has been built, so
                    // only the new bitmap remains in the variable.
                    bitmap = AddGlossyEffectBox(plainBitmap);
                }
            }

            if (applyShadow) {
                using (var unshadowedBitmap = bitmap)
                {
                    // Same hand-off: the unshadowed bitmap is disposed after AddShadowEffect
                    // returns its larger copy.
                    bitmap = AddShadowEffect(unshadowedBitmap, shadowColor);
                }

            }

            // Save the modified bitmap
            using (bitmap)
            {
                // PNG is written whatever the output file's extension. The using then disposes
                // whichever bitmap the optional steps left in the variable.
                bitmap.Save(outputFilePath, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Returns a new bitmap, 2 pixels larger in each dimension, holding the original plus a
        /// copy of its shape offset 2 pixels down and right in the shadow color at reduced opacity.
        /// The caller keeps ownership of original. It works pixel by pixel with GetPixel and
        /// one-pixel fills, so cost grows with width times height.
        /// </summary>
        private Bitmap AddShadowEffect(Bitmap original, Color cshadowColor)
        {
            // Also sets how much the canvas grows, so every shadow pixel, up to (Width+1,
            // Height+1), lands inside it.
            int shadowOffset = 2; // Shadow offset size

            // Create a new bitmap with extra space for the shadow
            Bitmap shadowedImage = new Bitmap(original.Width + shadowOffset, original.Height + shadowOffset);

            Graphics g = Graphics.FromImage(shadowedImage);

            // Draw the shadow
            Color shadowColor = Color.FromArgb(50, cshadowColor.R, cshadowColor.G, cshadowColor.B); // Semi-transparent shadow color
            // Columns go left to right, so the shadow for pixel (x, y) is painted at (x+2, y+2)
            // before that spot's own pixel is visited. The own pixel is then painted over it,
            // which keeps the shadow under the shape rather than on top.
            for (int x = 0; x < original.Width; x++)
            {
                for (int y = 0; y < original.Height; y++)
                {
                    Color pixel = original.GetPixel(x, y);
                    // Fully transparent pixels are skipped, leaving the new canvas transparent
                    // there.
                    if (pixel.A > 0)
                    {
                        // The shadow alpha is the base of 50 scaled by the source pixel's alpha.
                        // An opaque pixel gives 255*50/255 = 50, and alpha 128 gives 6400/255 = 25
                        // by integer division, so soft edges cast fainter shadows. Only the RGB of
                        // cshadowColor is used; its own alpha is replaced by 50.
                        using (var shadowBrush = new SolidBrush(Color.FromArgb(pixel.A * shadowColor.A / 255, shadowColor.R, shadowColor.G, shadowColor.B)))
                        using (var pixelBrush = new SolidBrush(pixel))
                        {
                            g.FillRectangle(shadowBrush, x + shadowOffset, y + shadowOffset, 1, 1);
                            // Filled with the default compositing, so a semi-transparent source
                            // pixel blends over any shadow already painted at that spot rather
                            // than replacing it.
                            g.FillRectangle(pixelBrush, x, y, 1, 1);
                        }
                    }
                }
            }
            g.Dispose();
            return shadowedImage;
        }
        /// <summary>
        /// Walks the element and all its descendants depth-first and gives each SvgVisualElement a
        /// new fill. The fill is solid startColor, or, with applyGradient, a new linear gradient of
        /// the element's own. Elements that are not visual keep their fill, but their children are
        /// still visited.
        /// </summary>
        private void ChangeBaseColor(SvgElement element, Color startColor, Color endColor, bool applyGradient)
        {
            if (element is SvgVisualElement svgVisualElement)
            {
                if (applyGradient)
                {
                    var linearGradient = new SvgLinearGradientServer();

                    // Offsets 0 and 1 pin the two colors to the two ends of the gradient line.
                    var stop1 = new SvgGradientStop { Offset = new SvgUnit(0), StopColor = new SvgColourServer(startColor) };
                    var stop2 = new SvgGradientStop { Offset = new SvgUnit(1), StopColor = new SvgColourServer(endColor) };

                    linearGradient.Children.Add(stop1);
                    linearGradient.Children.Add(stop2);

                    // Bounding-box units make 0 and 1 mean the element's own left and right edges.
                    // With X1=0, X2=1 and both Y at 0, each shape runs horizontally from
                    // startColor at its left edge to endColor at its right, whatever its size or
                    // position.
                    linearGradient.GradientUnits = SvgCoordinateUnits.ObjectBoundingBox;
                    linearGradient.X1 = new SvgUnit(0);
                    linearGradient.Y1 = new SvgUnit(0);
                    linearGradient.X2 = new SvgUnit(1);
                    linearGradient.Y2 = new SvgUnit(0);

                    svgVisualElement.Fill = linearGradient;

                }
                else
                {
                    svgVisualElement.Fill = new SvgColourServer(startColor);
                }
            }

            foreach (var child in element.Children)
            {
                ChangeBaseColor(child, startColor, endColor, applyGradient);
            }
        }
        /// <summary>
        /// Solid-only form of the recoloring walk: every visual element in the subtree gets a fill
        /// of baseColor, with no gradient option.
        /// </summary>
        private void ChangeBaseColor2(SvgElement element, Color baseColor)
        {
            if (element is SvgVisualElement svgVisualElement)
            {
                svgVisualElement.Fill = new SvgColourServer(baseColor);
            }

            foreach (var child in element.Children)
            {
                ChangeBaseColor2(child, baseColor);
            }
        }
        /// <summary>
        /// Returns a clone of original in which every non-transparent pixel of the top half is
        /// blended toward white, strongest at row 0 and fading out toward the middle. The bottom
        /// half and transparent pixels stay as cloned.
        /// </summary>
        private static Bitmap AddGlossyEffect(Bitmap original)
        {
            var glossyImage = (Bitmap)original.Clone();

            // Height/2 is integer division, so a 1-pixel-tall image gives 0, the loop never runs
            // and the clone comes back unchanged.
            for (int y = 0; y < original.Height / 2; y++) // Apply glossy effect to the top half
            {
                for (int x = 0; x < original.Width; x++)
                {
                    Color pixel = original.GetPixel(x, y);
                    if (pixel.A > 0) // Only for non-transparent pixels
                    {
                        // Linear fade: with Height 100 the divisor is 50, so row 0 gets 0.5, row
                        // 25 gets (1 - 25/50) * 0.5 = 0.25 and row 49 gets 0.01. After truncation
                        // the white overlay has alpha 127, 63 and 2.
                        var alpha = (1 - (float)y / (original.Height / 2)) * 0.5f; // Fade effect
                        var glossyPixel = Color.FromArgb((int)(255 * alpha), 255, 255, 255); // White with transparency
                        var combinedPixel = CombineColors(pixel, glossyPixel);
                        // Reads from original and writes to the clone, so earlier writes never
                        // feed back into later reads.
                        glossyImage.SetPixel(x, y, combinedPixel);
                    }
                }
            }

            return glossyImage;
        }

        /// <summary>
        /// Top-half gloss variant that first draws original into a new bitmap. It then blends
        /// top-half pixels toward white with an overlay whose alpha also scales with each pixel's
        /// own alpha, so semi-transparent edges are lightened less.
        /// </summary>
        private static Bitmap AddGlossyEffect2(Bitmap original)
        {
            Bitmap glossyImage = new Bitmap(original.Width, original.Height);

            using (Graphics g = Graphics.FromImage(glossyImage))
            {
                g.DrawImage(original, 0, 0, original.Width, original.Height);

                for (int x = 0; x < original.Width; x++)
                {
                    for (int y = 0; y < original.Height / 2; y++)
                    {
                        Color pixel = original.GetPixel(x, y);
                        if (pixel.A != 0) // Only process non-transparent pixels
                        {
                            float alpha = (original.Height / 2 - y) / (float)(original.Height / 2) * 0.5f; // More pronounced at the top
                            // Example: at row 0 the factor is 0.5, so a pixel with alpha 200 gets
                            // a white overlay of alpha 100, while an opaque pixel gets 127.
                            Color glossyPixel = Color.FromArgb((int)(pixel.A * alpha), 255, 255, 255); // White with dynamic transparency
                            Color combinedPixel = CombineColors(pixel, glossyPixel);
                            glossyImage.SetPixel(x, y, combinedPixel);
                        }
                    }
                }
            }

            return glossyImage;
        }

        /// <summary>
        /// Blends RGB linearly by the overlay's alpha and keeps the base pixel's alpha, so the
        /// shape's transparency is unchanged. Example: base red 100 under white at alpha 127 gives
        /// a weight of 127/255 ≈ 0.498, and 100*0.502 + 255*0.498 ≈ 177.2, truncated to 177.
        /// Results stay within 0..255 because they are weighted averages of values in that range.
        /// </summary>
        private static Color CombineColors(Color baseColor, Color overlay)
        {
            float alpha = overlay.A / 255f;
            int r = (int)((baseColor.R * (1 - alpha)) + (overlay.R * alpha));
            int g = (int)((baseColor.G * (1 - alpha)) + (overlay.G * alpha));
            int b = (int)((baseColor.B * (1 - alpha)) + (overlay.B * alpha));
            return Color.FromArgb(baseColor.A, r, g, b);
        }

        /// <summary>
        /// Same weighted blend as CombineColors: color2's alpha weights its RGB against color1's,
        /// and color1's alpha is kept.
        /// </summary>
        private static Color CombineColors2(Color color1, Color color2)
        {
            float alpha = color2.A / 255f;
            int r = (int)((color1.R * (1 - alpha)) + (color2.R * alpha));
            int g = (int)((color1.G * (1 - alpha)) + (color2.G * alpha));
            int b = (int)((color1.B * (1 - alpha)) + (color2.B * alpha));
            return Color.FromArgb(color1.A, r, g, b);
        }

        /// <summary>
        /// Draws original into a new bitmap, then overwrites each non-transparent top-half pixel
        /// with plain white at that pixel's alpha. The top half of the shape turns white outright
        /// instead of being blended.
        /// </summary>
        private static Bitmap AddGlossyEffect1(Bitmap original)
        {
            Bitmap glossyImage = new Bitmap(original.Width, original.Height);

            using (Graphics g = Graphics.FromImage(glossyImage))
            {
                g.DrawImage(original, 0, 0, original.Width, original.Height);

                // Define the glossy area (top half of the image)
                Rectangle glossyRect = new Rectangle(0, 0, original.Width, original.Height / 2);

                using (System.Drawing.Drawing2D.LinearGradientBrush gradientBrush = new System.Drawing.Drawing2D.LinearGradientBrush(glossyRect, Color.FromArgb(128, 255, 255, 255), Color.Transparent, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                {
                    for (int x = 0; x < original.Width; x++)
                    {
                        for (int y = 0; y < original.Height / 2; y++)
                        {
                            Color pixel = original.GetPixel(x, y);
                            if (pixel.A != 0) // Only process non-transparent pixels
                            {
                                Color glossyPixel = Color.FromArgb(pixel.A, 255, 255, 255); // White with transparency
                                glossyImage.SetPixel(x, y, glossyPixel);
                            }
                        }
                    }
                }
            }

            return glossyImage;
        }

        /// <summary>
        /// The gloss ProcessSvg uses. It draws original into a new bitmap of the same size and
        /// fills the top half, across the full width, with a vertical gradient from white at alpha
        /// 128 down to transparent. Unlike the pixel-based variants it paints a rectangle
        /// regardless of the shape, so transparent areas in the top half also get the white wash.
        /// Original stays owned by the caller.
        /// </summary>
        private static Bitmap AddGlossyEffectBox(Bitmap original)
        {
            Bitmap glossyImage = new Bitmap(original.Width, original.Height);

            using (Graphics g = Graphics.FromImage(glossyImage))
            {
                g.DrawImage(original, 0, 0, original.Width, original.Height);

                // Define the glossy area (top half of the image)
                Rectangle glossyRect = new Rectangle(0, 0, original.Width, original.Height / 2);

                using (System.Drawing.Drawing2D.LinearGradientBrush gradientBrush = new System.Drawing.Drawing2D.LinearGradientBrush(glossyRect, Color.FromArgb(128, 255, 255, 255), Color.Transparent, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                {
                    // The fill composites over the drawn image, so pixels at the top are mixed
                    // about halfway with white and the wash fades to nothing at row Height/2.
                    g.FillRectangle(gradientBrush, glossyRect);
                }
            }

            return glossyImage;
        }
        /// <summary>
        /// Sets the stroke width and paint on every SvgPath in the subtree. Elements of other types
        /// are only walked through for their children and get no outline.
        /// </summary>
        private static void AddOutline(SvgElement element, float strokeWidth, SvgPaintServer strokeColor)
        {
            if (element is SvgPath svgPath)
            {
                svgPath.StrokeWidth = strokeWidth;
                // The same paint server object is assigned to every path.
                svgPath.Stroke = strokeColor;
            }

            foreach (var child in element.Children)
            {
                AddOutline(child, strokeWidth, strokeColor);
            }
        }

        /// <summary>
        /// Lays the images side by side, each resized by the two scale factors and centered
        /// vertically in a canvas as tall as the tallest scaled image. A dark gray vertical bar
        /// lineWidth pixels wide sits between neighbors. Each file is opened twice, once to measure
        /// and once to draw. returnMode 0 writes the PNG to outputPath and returns a message.
        /// returnMode 1 returns the PNG as base64 and ignores outputPath. Any other value throws
        /// ArgumentException after the drawing is done.
        /// </summary>
        public string CombineImagesHorizontallyStretch(string imagePathsCommaSeparated, string outputPath, int lineWidth, int returnMode, float horizontalScaleFactor, float verticalScaleFactor)
        {
            // Empty entries from doubled commas are dropped before trimming. Paths keep their
            // order, which becomes the left-to-right order of the result.
            var imagePaths = imagePathsCommaSeparated.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(path => path.Trim()).ToArray();

            var sizes = new List<(int Width, int Height)>();

            foreach (var path in imagePaths)
            {
                using (var image = Image.FromFile(path))
                {
                    // Scaled sizes are truncated to whole pixels: a 101-pixel width at factor 0.5
                    // becomes 50.
                    int newWidth = (int)(image.Width * horizontalScaleFactor);
                    int newHeight = (int)(image.Height * verticalScaleFactor);
                    sizes.Add((newWidth, newHeight));
                }
            }


            // Example: scaled widths 100 and 50 with lineWidth 4 give 100 + 50 + 4 = 154, one bar
            // per gap and none after the last image.
            int totalWidth = sizes.Sum(size => size.Width) + (lineWidth * (imagePaths.Length - 1));
            // With no paths at all, Max throws InvalidOperationException before any canvas is
            // made.
            int maxHeight = sizes.Max(size => size.Height);

            using (var finalImage = new Bitmap(totalWidth, maxHeight))
            {
                using (Graphics g = Graphics.FromImage(finalImage))
                {
                    int offsetX = 0;
                    for (int i = 0; i < imagePaths.Length; i++)
                    {
                        using (var img = Image.FromFile(imagePaths[i]))
                        {
                            int newWidth = sizes[i].Width;
                            int newHeight = sizes[i].Height;

                            // Calculate the Y offset to center the image vertically
                            int offsetY = (maxHeight - newHeight) / 2;

                            // Drawing into the precomputed rectangle stretches the image to its
                            // scaled size. offsetY centers it: heights 80 and 40 put the shorter
                            // image at (80 - 40) / 2 = 20.
                            g.DrawImage(img, new Rectangle(offsetX, offsetY, newWidth, newHeight));

                            offsetX += newWidth;

                            // Add separating line if it's not the last image
                            if (i < imagePaths.Length - 1)
                            {
                                using (var brush = new SolidBrush(Color.DarkGray))
                                {
                                    // The bar spans the full canvas height, so it also covers the
                                    // space above and below shorter images.
                                    g.FillRectangle(brush, offsetX, 0, lineWidth, maxHeight); // Vertical separator line
                                }
                                offsetX += lineWidth; // Add space for the line
                            }
                        }
                    }
                }

                if (returnMode == 0)
                {
                    finalImage.Save(outputPath, ImageFormat.Png);
                    return "File saved to " + outputPath;
                }
                else if (returnMode == 1)
                {
                    using (var ms = new MemoryStream())
                    {
                        finalImage.Save(ms, ImageFormat.Png);
                        byte[] imageBytes = ms.ToArray();
                        string base64String = Convert.ToBase64String(imageBytes);
                        return base64String;
                    }
                }
                else
                {
                    throw new ArgumentException("Invalid return mode specified.");
                }
            }

        }

        /// <summary>
        /// Stacks the images top to bottom at their native sizes, with dark gray bars lineheight
        /// pixels tall between them. Canvas width comes from the first image only, so wider later
        /// images are cut off at the right edge and narrower ones leave transparent space. Height
        /// is the sum of all heights plus one bar per gap. Each file is opened once to sum heights
        /// and again to draw, and the first image stays open for the whole call. returnMode works
        /// as in the horizontal method.
        /// </summary>
        public string CombineImagesVertically(string imagePathsCommaSeparated, string outputPath, int lineheight, int returnMode)
        {
            var imagePaths = imagePathsCommaSeparated.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(path => path.Trim()).ToArray();

            // An empty path list makes imagePaths[0] throw IndexOutOfRangeException.
            using (var firstImage = Image.FromFile(imagePaths[0]))
            {
                int totalWidth = firstImage.Width;
                // Example: heights 100, 60 and 40 with lineheight 2 give 200 + 2*2 = 204.
                int totalHeight = imagePaths.Sum(path => { using (var image = Image.FromFile(path)) { return image.Height; } }) + (lineheight * (imagePaths.Length - 1));

                using (var finalImage = new Bitmap(totalWidth, totalHeight))
                {
                    using (Graphics g = Graphics.FromImage(finalImage))
                    {
                        int offsetY = 0;
                        for (int i = 0; i < imagePaths.Length; i++)
                        {
                            using (var img = Image.FromFile(imagePaths[i]))
                            {
                                g.DrawImage(img, new Rectangle(0, offsetY, img.Width, img.Height));
                                offsetY += img.Height;

                                // Add separating line if it's not the last image
                                if (i < imagePaths.Length - 1)
                                {
                                    using (var brush = new SolidBrush(Color.DarkGray))
                                    {
                                        g.FillRectangle(brush, 0, offsetY, totalWidth, lineheight); // Horizontal separator line
                                    }
                                    offsetY += lineheight; // Add space for the line
                                }
                            }
                        }

                        if (returnMode == 0)
                        {
                            finalImage.Save(outputPath, ImageFormat.Png);
                            return "File saved to " + outputPath;
                        }
                        else if (returnMode == 1)
                        {
                            using (var ms = new MemoryStream())
                            {
                                finalImage.Save(ms, ImageFormat.Png);
                                byte[] imageBytes = ms.ToArray();
                                string base64String = Convert.ToBase64String(imageBytes);
                                return base64String;
                            }
                        }
                        else
                        {
                            throw new ArgumentException("Invalid return mode specified.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// UTF-8 encodes str, gzips it and returns base64 text. DecompressStringFromBase64 reverses
        /// the three steps in the opposite order.
        /// </summary>
        public string CompressStringToBase64(string str)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(str);

            using (MemoryStream outputStream = new MemoryStream())
            {
                using (GZipStream gzipStream = new GZipStream(outputStream, CompressionMode.Compress))
                {
                    gzipStream.Write(inputBytes, 0, inputBytes.Length);
                }

                // ToArray is read only after the inner using has closed the GZipStream, which
                // writes its final block and gzip trailer; reading earlier would give truncated
                // data. MemoryStream.ToArray still works after the gzip stream has closed it.
                return Convert.ToBase64String(outputStream.ToArray());
            }
        }

        /// <summary>
        /// Expects base64 of a gzip stream of UTF-8 text, as CompressStringToBase64 produces. Bad
        /// base64 throws FormatException, and data that is not gzip makes the decompressor throw;
        /// neither is caught here.
        /// </summary>
        public string DecompressStringFromBase64(string base64CompressedString)
        {
            byte[] compressedBytes = Convert.FromBase64String(base64CompressedString);

            using (MemoryStream inputStream = new MemoryStream(compressedBytes))
            using (GZipStream gzipStream = new GZipStream(inputStream, CompressionMode.Decompress))
            using (MemoryStream outputStream = new MemoryStream())
            {
                gzipStream.CopyTo(outputStream);
                byte[] decompressedBytes = outputStream.ToArray();
                return Encoding.UTF8.GetString(decompressedBytes);
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns the 32-byte digest as 64 lowercase hex
        /// digits, turning the BitConverter form "AB-CD-..." into "abcd...". Failures come back as
        /// text starting with "ERR: " instead of being thrown. Since a hex digest can never start
        /// that way, callers check that prefix before treating the result as a hash.
        /// </summary>
        public string CalculateSHA256(string filePath)
        {
            try
            {
                using (SHA256 sha256Hash = SHA256.Create())
                {
                    using (FileStream fileStream = File.OpenRead(filePath))
                    {
                        byte[] bytes = sha256Hash.ComputeHash(fileStream);
                        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            catch (FileNotFoundException)
            {
                return "ERR: The file was not found.";
            }
            catch (UnauthorizedAccessException)
            {
                return "ERR: Access to the file was denied.";
            }
            catch (IOException ex)
            {
                // FileNotFoundException is an IOException, so its catch has to stay above this
                // one. Other IOExceptions, such as a missing directory, land here with their
                // message.
                return "ERR: An I/O error occurred: " + ex.Message;
            }
            catch (Exception ex)
            {
                // Any other failure, such as an invalid or null path, is also reported as an "ERR:
                // " string.
                return "ERR: An error occurred: " + ex.Message;
            }
        }

        /// <summary>
        /// Vertical counterpart of the horizontal stretch method. Images are scaled by the two
        /// factors and stacked top to bottom, left-aligned at x = 0 in a canvas as wide as the
        /// widest scaled image, with full-width bars between them. Each file is opened twice, and
        /// returnMode behaves as in the other combine methods.
        /// </summary>
        public string CombineImagesVerticallyStretch(string imagePathsCommaSeparated, string outputPath, int lineheight, int returnMode, float horizontalScaleFactor, float verticalScaleFactor)
        {
            var imagePaths = imagePathsCommaSeparated.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(path => path.Trim()).ToArray();

            var sizes = new List<(int Width, int Height)>();

            foreach (var path in imagePaths)
            {
                using (var image = Image.FromFile(path))
                {
                    int newWidth = (int)(image.Width * horizontalScaleFactor);
                    int newHeight = (int)(image.Height * verticalScaleFactor);
                    sizes.Add((newWidth, newHeight));
                }
            }

            // Example: scaled heights 50 and 30 with lineheight 3 give 83. Widths 120 and 90 give
            // a 120-wide canvas, leaving a 30-pixel transparent strip to the right of the second
            // image.
            int totalHeight = sizes.Sum(size => size.Height) + (lineheight * (imagePaths.Length - 1));
            int maxWidth = sizes.Max(size => size.Width);

            using (var finalImage = new Bitmap(maxWidth, totalHeight))
            {
                using (Graphics g = Graphics.FromImage(finalImage))
                {
                    int offsetY = 0;
                    for (int i = 0; i < imagePaths.Length; i++)
                    {
                        using (var img = Image.FromFile(imagePaths[i]))
                        {
                            int newWidth = sizes[i].Width;
                            int newHeight = sizes[i].Height;

                            g.DrawImage(img, new Rectangle(0, offsetY, newWidth, newHeight));
                            offsetY += newHeight;

                            // Add separating line if it's not the last image
                            if (i < imagePaths.Length - 1)
                            {
                                using (var brush = new SolidBrush(Color.DarkGray))
                                {
                                    g.FillRectangle(brush, 0, offsetY, maxWidth, lineheight); // Horizontal separator line
                                }
                                offsetY += lineheight; // Add space for the line
                            }
                        }
                    }
                }

                if (returnMode == 0)
                {
                    finalImage.Save(outputPath, ImageFormat.Png);
                    return "File saved to " + outputPath;
                }
                else if (returnMode == 1)
                {
                    using (var ms = new MemoryStream())
                    {
                        finalImage.Save(ms, ImageFormat.Png);
                        byte[] imageBytes = ms.ToArray();
                        string base64String = Convert.ToBase64String(imageBytes);
                        return base64String;
                    }
                }
                else
                {
                    throw new ArgumentException("Invalid return mode specified.");
                }
            }
        }

        /// <summary>
        /// Like CombineImagesVerticallyStretch, but each image first loses its tall pure-white row
        /// bands through CropWhiteSpace and is resampled once into a new Bitmap, so each file is
        /// read only once. All resized images stay in memory until the drawing loop disposes each
        /// one after drawing it.
        /// </summary>
        public string CombineImagesVerticallyStretchCrop(string imagePathsCommaSeparated, string outputPath, int lineheight, int returnMode, float horizontalScaleFactor, float verticalScaleFactor, int whitePxHeight)
        {
            var imagePaths = imagePathsCommaSeparated.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(path => path.Trim()).ToArray();

            var sizes = new List<(int Width, int Height)>();
            var croppedImages = new List<Image>();

            foreach (var path in imagePaths)
            {
                using (var image = Image.FromFile(path))
                {
                    // whitePxHeight is the shortest run of white rows that gets removed. The scale
                    // factors then apply to the cropped size, not the file's size.
                    Bitmap croppedImage = CropWhiteSpace(image, whitePxHeight);
                    int newWidth = (int)(croppedImage.Width * horizontalScaleFactor);
                    int newHeight = (int)(croppedImage.Height * verticalScaleFactor);
                    // new Bitmap(image, w, h) resamples to the scaled size, so the drawing loop
                    // can place each image at its own size without stretching. The intermediate
                    // cropped bitmap is freed right after.
                    croppedImages.Add(new Bitmap(croppedImage, newWidth, newHeight));
                    croppedImage.Dispose();
                    sizes.Add((newWidth, newHeight));
                }
            }

            int totalHeight = sizes.Sum(size => size.Height) + (lineheight * (imagePaths.Length - 1));
            int maxWidth = sizes.Max(size => size.Width);

            using (var finalImage = new Bitmap(maxWidth, totalHeight))
            {
                using (Graphics g = Graphics.FromImage(finalImage))
                {
                    int offsetY = 0;
                    for (int i = 0; i < croppedImages.Count; i++)
                    {
                        var img = croppedImages[i];
                        g.DrawImage(img, new Rectangle(0, offsetY, img.Width, img.Height));
                        offsetY += img.Height;

                        // Add separating line if it's not the last image
                        if (i < croppedImages.Count - 1)
                        {
                            using (var brush = new SolidBrush(Color.DarkGray))
                            {
                                g.FillRectangle(brush, 0, offsetY, maxWidth, lineheight); // Horizontal separator line
                            }
                            offsetY += lineheight; // Add space for the line
                        }

                        img.Dispose(); // Dispose each image after drawing it
                    }
                }

                if (returnMode == 0)
                {
                    finalImage.Save(outputPath, ImageFormat.Png);
                    return "File saved to " + outputPath;
                }
                else if (returnMode == 1)
                {
                    using (var ms = new MemoryStream())
                    {
                        finalImage.Save(ms, ImageFormat.Png);
                        byte[] imageBytes = ms.ToArray();
                        string base64String = Convert.ToBase64String(imageBytes);
                        return base64String;
                    }
                }
                else
                {
                    throw new ArgumentException("Invalid return mode specified.");
                }
            }
        }

        /// <summary>
        /// Returns a new bitmap in which every run of fully white rows at least minWhiteHeight rows
        /// tall is removed and shorter runs are kept, with the remaining rows in their original
        /// order. The caller owns the result and keeps ownership of img. A row counts as white only
        /// when every pixel has R, G and B of 255; alpha is not checked.
        /// </summary>
        private Bitmap CropWhiteSpace(Image img, int minWhiteHeight)
        {
            Bitmap bmp = new Bitmap(img);

            int width = bmp.Width;
            int height = bmp.Height;

            List<int> rowsToInclude = new List<int>();

            int consecutiveWhiteRows = 0;

            // Loop through each row
            for (int y = 0; y < height; y++)
            {
                bool isWhiteRow = true;

                // Check if the entire row is white
                for (int x = 0; x < width; x++)
                {
                    Color pixelColor = bmp.GetPixel(x, y);
                    if (pixelColor.R != 255 || pixelColor.G != 255 || pixelColor.B != 255)
                    {
                        isWhiteRow = false;
                        break;
                    }
                }

                if (isWhiteRow)
                {
                    consecutiveWhiteRows++;
                }
                else
                {
                    // A run is judged only when a non-white row ends it. With minWhiteHeight 3,
                    // two white rows before content at row y are added back as y-2 and y-1, while
                    // a run of 3 or more is dropped. A minWhiteHeight of 1 or less drops every
                    // white row.
                    if (consecutiveWhiteRows > 0 && consecutiveWhiteRows < minWhiteHeight)
                    {
                        // Add back the consecutive white rows since they are less than the minimum
                        for (int i = consecutiveWhiteRows; i > 0; i--)
                        {
                            // Counting i down from the run length adds y - i in ascending order,
                            // so rowsToInclude stays sorted and the copy keeps the image's row
                            // order.
                            rowsToInclude.Add(y - i);
                        }
                    }

                    consecutiveWhiteRows = 0;
                    rowsToInclude.Add(y); // Add the non-white row
                }
            }

            // Handle the last row if it is white and less than minWhiteHeight
            if (consecutiveWhiteRows > 0 && consecutiveWhiteRows < minWhiteHeight)
            {
                for (int i = consecutiveWhiteRows; i > 0; i--)
                {
                    // A run reaching the bottom edge never meets a non-white row, so it is judged
                    // here; its rows are height - run through height - 1.
                    rowsToInclude.Add(height - i);
                }
            }

            // If nothing was removed, or everything was (an all-white image whose single run is at
            // least minWhiteHeight), the full-size copy is returned instead, so the result never
            // has zero rows.
            if (rowsToInclude.Count > 0 && rowsToInclude.Count < height)
            {
                // Create a new bitmap for the cropped image
                Bitmap croppedBmp = new Bitmap(width, rowsToInclude.Count);
                using (Graphics g = Graphics.FromImage(croppedBmp))
                {
                    int destinationY = 0;
                    foreach (int sourceY in rowsToInclude)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            Color pixelColor = bmp.GetPixel(x, sourceY);
                            // Rows are copied pixel by pixel with GetPixel and SetPixel, packing
                            // the kept rows together so destinationY runs from 0 to Count - 1.
                            croppedBmp.SetPixel(x, destinationY, pixelColor);
                        }
                        destinationY++;
                    }
                }

                // The working copy is freed only on this path; on the else path it is itself the
                // result.
                bmp.Dispose();
                return croppedBmp;
            }
            else return bmp;

        }

        /// <summary>
        /// Scaled vertical stack like CombineImagesVerticallyStretch, but with sizes computed
        /// inline, so each file is opened three times: to sum scaled heights, to find the widest
        /// scaled width and to draw. Scaled heights are summed as floats and truncated once for the
        /// canvas, while each drawn height is truncated separately.
        /// </summary>
        public string CombineImagesVerticallyStretch_bak(string imagePathsCommaSeparated, string outputPath, int lineheight, int returnMode, float horizontalScaleFactor, float verticalScaleFactor)
        {
            var imagePaths = imagePathsCommaSeparated.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(path => path.Trim()).ToArray();
            int totalHeight = (int)(imagePaths.Sum(path => { using (var image = Image.FromFile(path)) { return image.Height * verticalScaleFactor; } }) + lineheight * (imagePaths.Length - 1));
            int maxWidth = (int)imagePaths.Max(path => { using (var image = Image.FromFile(path)) { return image.Width * horizontalScaleFactor; } });

            using (var finalImage = new Bitmap(maxWidth, totalHeight))
            {
                using (Graphics g = Graphics.FromImage(finalImage))
                {
                    int offsetY = 0;
                    for (int i = 0; i < imagePaths.Length; i++)
                    {
                        using (var img = Image.FromFile(imagePaths[i]))
                        {
                            int newWidth = (int)(img.Width * horizontalScaleFactor);
                            int newHeight = (int)(img.Height * verticalScaleFactor);

                            g.DrawImage(img, new Rectangle(0, offsetY, newWidth, newHeight));
                            offsetY += newHeight;

                            // Add separating line if it's not the last image
                            if (i < imagePaths.Length - 1)
                            {
                                using (var brush = new SolidBrush(Color.DarkGray))
                                {
                                    g.FillRectangle(brush, 0, offsetY, maxWidth, lineheight); // Horizontal separator line
                                }
                                offsetY += lineheight; // Add space for the line
                            }
                        }
                    }
                    // The result is saved or encoded while the Graphics is still open. returnMode
                    // behaves as in the other combine methods.
                    if (returnMode == 0)
                    {
                        finalImage.Save(outputPath, ImageFormat.Png);
                        return "File saved to " + outputPath;
                    }
                    else if (returnMode == 1)
                    {
                        using (var ms = new MemoryStream())
                        {
                            finalImage.Save(ms, ImageFormat.Png);
                            byte[] imageBytes = ms.ToArray();
                            string base64String = Convert.ToBase64String(imageBytes);
                            return base64String;
                        }
                    }
                    else
                    {
                        throw new ArgumentException("Invalid return mode specified.");
                    }
                }
            }
        }

    }
}
