/*
 * Turns SVG files into PNG images, joins several image files into one strip with grey divider
 * lines, gzips text to Base64 and back, and hashes files with SHA-256. ProcessSvg runs a fixed
 * pipeline: recolour every visual element, optionally stroke the paths, render at double size,
 * optionally overlay a gloss band, then downscale and save. Each image-joining method reads its
 * files once to work out the canvas size and again to draw them. It then saves the PNG or returns
 * it as Base64, depending on returnMode. The class keeps no state, so calls are independent and
 * can come in any order.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO.Compression;
using System.Security.Cryptography;
using Svg;
using System.Text;
using System.Runtime.InteropServices;

namespace EzModLib35
{
    /// <summary>
    /// Marked COM-visible so the public methods, which take only strings and numbers and return
    /// strings, can be called from COM clients.
    /// </summary>
    [ComVisible(true)]
    public class SvgProcessingHelper
    {
        public string ProcessSvg(string inputFilePath, string outputFilePath, int baseColorValue, int lighterBaseColorValue,  float strokeWidth, int strokeColorValue, int width, int height, float padding, bool geffect, bool applyGradient)
        {
            // Color.FromArgb(int) reads alpha from the top byte, so a value such as 0x00FF0000
            // gives a fully transparent red; callers must set the alpha byte.
            Color baseColor = Color.FromArgb(baseColorValue);
            Color lighterBaseColor = Color.FromArgb(lighterBaseColorValue);
            Color strokeColor = Color.FromArgb(strokeColorValue);
            // The document is the root SvgElement, so the recursive helpers below reach every
            // element by starting from it.
            SvgDocument svgDoc = SvgDocument.Open(inputFilePath);

            // Recolouring runs before stroking and rendering because both later steps read the
            // element tree as it is at that moment.
            ChangeBaseColor(svgDoc, baseColor, lighterBaseColor, applyGradient);
            
            // A negative strokeWidth skips outlining, leaving any strokes the file already has;
            // zero still runs AddOutline and sets a zero width.
            if (strokeWidth >= 0)
            {
                AddOutline(svgDoc, strokeWidth, new SvgColourServer(strokeColor));
            }

            // Rendering at twice the requested size and shrinking later gives smoother edges. For
            // width 64 this renders 128 pixels wide.
            Bitmap tempBitmap = svgDoc.Draw(width * 2, height * 2); // Scale up by 2x for sharper downsizing

            // Apply glossy effect on higher resolution bitmap
            if (geffect) {
                // The using disposes the plain render once the glossy copy exists; tempBitmap then
                // points to the new bitmap, which the later using block disposes.
                using (Bitmap plainBitmap = tempBitmap)
                {
                    tempBitmap = AddGlossyEffectBox(plainBitmap);
                }
            }

            // Create final resized bitmap
            using (tempBitmap)
            using (Bitmap finalBitmap = new Bitmap(tempBitmap, new Size(width, height)))
            {
                // Save to output file
                finalBitmap.Save(outputFilePath, ImageFormat.Png);
            }
            // Returns this fixed string on success; any failure in opening, rendering or saving
            // propagates as an exception instead.
            return "done!";
        }

        /// <summary>
        /// Walks the tree depth-first and replaces the fill of every visual element, groups
        /// included, so the original colours are lost.
        /// </summary>
        private void ChangeBaseColor(SvgElement element, Color startColor, Color endColor, bool applyGradient)
        {
            SvgVisualElement visualElement = element as SvgVisualElement;
            if (visualElement != null)
            {
                // Each element gets its own gradient object, and because the units are
                // objectBoundingBox, each gradient spans that element's own box and not the whole
                // drawing.
                if (applyGradient)
                {
                    var gradient = new SvgLinearGradientServer();
                    gradient.Children.Add(new SvgGradientStop { Offset = new SvgUnit(0), StopColor = new SvgColourServer(startColor) });
                    gradient.Children.Add(new SvgGradientStop { Offset = new SvgUnit(1), StopColor = new SvgColourServer(endColor) });
                    // With X1=0, X2=1 and both Y at 0, the gradient runs horizontally, from
                    // startColor at the left edge to endColor at the right edge.
                    gradient.GradientUnits = SvgCoordinateUnits.ObjectBoundingBox;
                    gradient.X1 = new SvgUnit(0);
                    gradient.Y1 = new SvgUnit(0);
                    gradient.X2 = new SvgUnit(1);
                    gradient.Y2 = new SvgUnit(0);
                    visualElement.Fill = gradient;
                }
                else
                {
                    // Without a gradient only startColor is used; endColor is ignored.
                    visualElement.Fill = new SvgColourServer(startColor);
                }
            }

            foreach (var child in element.Children)
            {
                ChangeBaseColor(child, startColor, endColor, applyGradient);
            }
        }

        /// <summary>
        /// Same traversal as ChangeBaseColor, but it always applies a single flat fill.
        /// </summary>
        private void ChangeBaseColor2(SvgElement element, Color baseColor)
        {
            SvgVisualElement visualElement = element as SvgVisualElement;
            if (visualElement != null)
            {
                visualElement.Fill = new SvgColourServer(baseColor);
            }

            foreach (var child in element.Children)
            {
                ChangeBaseColor2(child, baseColor);
            }
        }

        /// <summary>
        /// Brightens the top half of the image with white, fading as y grows; pixels with zero
        /// alpha and the whole bottom half are copied unchanged.
        /// </summary>
        private static Bitmap AddGlossyEffect(Bitmap original)
        {
            // Create a new Bitmap with the same dimensions as the original
            Bitmap result = (Bitmap)original.Clone();

            // Loop through each pixel in the upper half of the image
            for (int y = 0; y < original.Height / 2; y++)
            {
                // GetPixel and SetPixel are called once per pixel, which is slow for large
                // bitmaps.
                for (int x = 0; x < original.Width; x++)
                {
                    // Get the Color of the pixel at (x, y)
                    Color pixelColor = original.GetPixel(x, y);

                    // If the pixel is not transparent
                    if (pixelColor.A > 0)
                    {
                        // Apply the glossy effect by blending the original Color with a lighter Color
                        // Adjust the factor or the gradient to fit your needs
                        float factor = 1.0f - (y / (float)(original.Height / 2));
                        // The white overlay's alpha starts at half strength at the top and falls
                        // to zero at mid-height. With Height 200: y=0 gives factor 0.5 and alpha
                        // 127, and y=50 gives factor 0.25 and alpha 63.
                        factor *= 0.5f; // Control the intensity of the glossy effect

                        // Define a lighter Color for the glossy effect
                        Color lighterColor = Color.FromArgb((int)(255 * factor), 255, 255, 255);

                        // Combine colors considering their alpha values
                        Color combinedColor = CombineColors(pixelColor, lighterColor);

                        // Set the new Color in the result bitmap
                        result.SetPixel(x, y, combinedColor);
                    }
                }
            }

            // The caller owns both the original and the returned clone.
            return result;
        }

        /// <summary>
        /// Works like AddGlossyEffect, but scales the white overlay's alpha by each pixel's own
        /// alpha, so half-transparent edges get a weaker highlight.
        /// </summary>
        private static Bitmap AddGlossyEffect2(Bitmap original)
        {
            // Create a new bitmap with the same dimensions as the original
            Bitmap result = new Bitmap(original.Width, original.Height);
            // The original is drawn into the result first, so pixels the loop skips keep their own
            // colour.
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.DrawImage(original, 0, 0, original.Width, original.Height);

                // Loop through each pixel in the upper half of the image
                for (int x = 0; x < original.Width; x++)
                {
                    // The loops go column by column here, but the result is the same as row-by-row
                    // order because each pixel is handled independently.
                    for (int y = 0; y < original.Height / 2; y++)
                    {
                        // Shade level increases with the y-coordinate
                        Color pixel = original.GetPixel(x, y);

                        // Ignore fully transparent pixels
                        if (pixel.A != 0)
                        {
                            // Compute a gradient from 0% to 50% from the bottom to the top
                            float shadePercentage = ((float)(original.Height / 2) - y) / (float)(original.Height / 2) * 0.5f; // 50% shade
                            // For example, a pixel with alpha 200 at y=0 gets shadePercentage 0.5
                            // and overlay alpha 100; at mid-height the overlay alpha reaches 0.
                            var shade = Color.FromArgb((int)(pixel.A * shadePercentage), 255, 255, 255);

                            // Combine original color with the semi-transparent shade
                            Color combinedColor = CombineColors(pixel, shade);

                            // CombineColors keeps the pixel's own alpha, so the shape's outline
                            // and transparency are unchanged.
                            result.SetPixel(x, y, combinedColor);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Blends overlay over baseColor by the overlay's alpha in RGB only and keeps the base
        /// alpha. For base R=100 and a white overlay with A=128: 100×0.498 + 255×0.502 ≈ 177.8,
        /// truncated to 177.
        /// </summary>
        static Color CombineColors(Color baseColor, Color overlay)
        {
            float alpha = overlay.A / 255.0f; // Normalize overlay's alpha

            // Blend colors based on normalized alpha
            int resultR = (int)(baseColor.R * (1 - alpha) + overlay.R * alpha);
            // The int casts truncate rather than round, so results can be one step darker than
            // exact rounding would give.
            int resultG = (int)(baseColor.G * (1 - alpha) + overlay.G * alpha);
            int resultB = (int)(baseColor.B * (1 - alpha) + overlay.B * alpha);

            // Because baseColor's alpha is reused, blending never makes a transparent pixel
            // visible or an opaque one see-through.
            return Color.FromArgb(baseColor.A, resultR, resultG, resultB);
        }

        /// <summary>
        /// Performs the same arithmetic as CombineColors under different parameter names, and gives
        /// identical results for the same inputs.
        /// </summary>
        static Color CombineColors2(Color color1, Color color2)
        {
            // Normalize the alpha of color2 to a [0, 1] range
            float alpha2Normalized = color2.A / 255.0f;

            // Blend colors based on the alpha of color2
            int resultR = (int)(color1.R * (1 - alpha2Normalized) + color2.R * alpha2Normalized);
            // Inputs are 0–255 and the weights add to 1, so each channel stays inside 0–255 and
            // FromArgb accepts it.
            int resultG = (int)(color1.G * (1 - alpha2Normalized) + color2.G * alpha2Normalized);
            int resultB = (int)(color1.B * (1 - alpha2Normalized) + color2.B * alpha2Normalized);

            return Color.FromArgb(color1.A, resultR, resultG, resultB);
        }

       

        /// <summary>
        /// Copies the original, then overwrites every non-transparent pixel in the top half with
        /// pure white at that pixel's alpha.
        /// </summary>
        private static Bitmap AddGlossyEffect1(Bitmap original)
        {
            // Create a new bitmap with the same dimensions as the original
            Bitmap result = new Bitmap(original.Width, original.Height);
            // The drawn copy supplies the bottom half and the transparent top pixels, which the
            // loop does not touch.
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.DrawImage(original, 0, 0, original.Width, original.Height);

                // Define the gradient for the lighting effect
                var rect = new Rectangle(0, 0, original.Width, original.Height / 2);
                // The gradient brush is created and disposed, but the per-pixel loop below sets
                // colours directly without using it.
                using (var brush = new LinearGradientBrush(rect, Color.FromArgb(128, 255, 255, 255), Color.Transparent, LinearGradientMode.Vertical))
                {
                    // Paint non-transparent pixels of the upper half white, keeping their alpha
                    for (int x = 0; x < original.Width; x++)
                    {
                        for (int y = 0; y < original.Height / 2; y++)
                        {
                            // Only the top half is read; with an odd height the middle row belongs
                            // to the bottom half, because Height/2 rounds down.
                            var pixel = original.GetPixel(x, y);
                            if (pixel.A != 0) // Assuming we want to keep transparent areas transparent
                            {
                                // The colour is replaced rather than blended, so the upper half
                                // loses its hue and only its shape and alpha remain.
                                var newColor = Color.FromArgb(pixel.A, 255, 255, 255); // White lighting with the original alpha
                                result.SetPixel(x, y, newColor);
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// ProcessSvg uses this gloss variant: a white band fading from alpha 128 at the top to
        /// transparent at mid-height.
        /// </summary>
        private static Bitmap AddGlossyEffectBox(Bitmap original)
        {
            // Create a new bitmap with the same dimensions as the original
            Bitmap result = new Bitmap(original.Width, original.Height);
            // The source is drawn first so the gradient fill lands on top of it.
            using (Graphics graphics = Graphics.FromImage(result))
            {
                // Drawing at the source's own size into a same-size bitmap copies it without
                // scaling.
                graphics.DrawImage(original, 0, 0, original.Width, original.Height);

                // Define the gradient rectangle
                var rect = new Rectangle(0, 0, original.Width, original.Height/2);
                // Unlike the per-pixel variants, FillRectangle paints the whole upper rectangle,
                // so transparent areas there also get a faint white veil.
                using (var brush = new LinearGradientBrush(rect, Color.FromArgb(128, 255, 255, 255), Color.Transparent, LinearGradientMode.Vertical))
                {
                    // Apply the gradient to the upper half of the image
                    graphics.FillRectangle(brush, rect);
                }
            }
            return result;
        }

        /// <summary>
        /// Only SvgPath elements receive the stroke; other shape types such as rectangles or
        /// circles are left as they are.
        /// </summary>
        private static void AddOutline(SvgElement element, float strokeWidth, SvgPaintServer strokeColor)
        {
            // Check if the element is a visual element (e.g., a path)
            var svgPath = element as SvgPath;
            if (svgPath != null)
            {
                // Change the stroke (outline) width and Color of the element
                svgPath.StrokeWidth = strokeWidth;
                // Every path is given the same paint-server instance, so all outlines share one
                // colour object.
                svgPath.Stroke = strokeColor;
            }

            // Recursively apply the outline to child elements
            foreach (var child in element.Children)
            {
                // Recursion lets paths nested inside groups at any depth be reached.
                AddOutline(child, strokeWidth, strokeColor);
            }
        }



        /// <summary>
        /// Places images side by side, each scaled by the two factors and centred vertically, with
        /// DarkGray bars of lineWidth between neighbours.
        /// </summary>
        public string CombineImagesHorizontallyStretch(
    string imagePathsCommaSeparated,
    string outputPath,
    int lineWidth,
    int returnMode,
    float horizontalScaleFactor,
    float verticalScaleFactor)
        {
            // Paths are split on commas, trimmed, and empty entries dropped, so "a.png, ,b.png"
            // yields two paths. A path that itself contains a comma cannot be passed.
            string[] paths = imagePathsCommaSeparated.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                      .Select(path => path.Trim())
                                                      .ToArray();

            // Scaled sizes are stored by index so the drawing loop can pair each file with the
            // size measured for it.
            List<(int width, int height)> imageSizes = new List<(int width, int height)>();

            // 获取每张图片的宽高并应用缩放因子
            foreach (string path in paths)
            {
                using (Image img = Image.FromFile(path))
                {
                    // Scaling truncates: 101 px at factor 0.5 gives 50.
                    int scaledWidth = (int)(img.Width * horizontalScaleFactor);
                    int scaledHeight = (int)(img.Height * verticalScaleFactor);
                    // Each file is opened here only to measure it and opened again to draw it.
                    imageSizes.Add((scaledWidth, scaledHeight));
                }
            }

            // For example, scaled widths 100 and 80 with lineWidth 4 give 100 + 80 + 4 = 184; one
            // image gives no divider width.
            int totalWidth = imageSizes.Sum(size => size.width) + lineWidth * (paths.Length - 1);
            // With no paths, Max throws InvalidOperationException before any bitmap is created.
            int maxHeight = imageSizes.Max(size => size.height);

            // The canvas starts transparent, so the space above and below shorter images stays
            // transparent in the PNG.
            using (Bitmap combinedBitmap = new Bitmap(totalWidth, maxHeight))
            {
                using (Graphics graphics = Graphics.FromImage(combinedBitmap))
                {
                    int offsetX = 0;
                    for (int i = 0; i < paths.Length; i++)
                    {
                        using (Image img = Image.FromFile(paths[i]))
                        {
                            int imageWidth = imageSizes[i].width;
                            int imageHeight = imageSizes[i].height;
                            // Centres each image vertically: with maxHeight 60 and an image height
                            // of 50, it starts 5 pixels down.
                            int offsetY = (maxHeight - imageHeight) / 2;
                            // Drawing into the destination rectangle stretches the source to the
                            // scaled size.
                            graphics.DrawImage(img, new Rectangle(offsetX, offsetY, imageWidth, imageHeight));
                            offsetX += imageWidth;

                            // Dividers go only between images, never after the last one.
                            if (i < paths.Length - 1)
                            {
                                using (Brush brush = new SolidBrush(Color.DarkGray))
                                {
                                    // Each divider spans the full canvas height, whatever the
                                    // heights of its neighbours.
                                    graphics.FillRectangle(brush, offsetX, 0, lineWidth, maxHeight);
                                }
                                offsetX += lineWidth;
                            }
                        }
                    }
                }

                // 返回处理
                if (returnMode == 0) // 保存文件
                {
                    // In file mode the PNG is written and a message containing the path is
                    // returned, not the image data.
                    combinedBitmap.Save(outputPath, ImageFormat.Png);
                    return "File saved to " + outputPath;
                }
                else if (returnMode == 1) // 返回 BASE64 字符串
                {
                    // In Base64 mode outputPath is ignored and the whole PNG is returned as one
                    // string.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        combinedBitmap.Save(ms, ImageFormat.Png);
                        byte[] imageBytes = ms.ToArray();
                        string base64String = Convert.ToBase64String(imageBytes);
                        return base64String;
                    }
                }
                else
                {
                    // The return mode is checked only after all drawing is done, so a bad mode
                    // still costs a full render before the exception.
                    throw new ArgumentException("Invalid return mode specified.");
                }
            }
        }


        /// <summary>
        /// Stacks images at their native size with no scaling, dividing them with lineheight-tall
        /// DarkGray bars.
        /// </summary>
        public string CombineImagesVertically(
    string imagePathsCommaSeparated,
    string outputPath,
    int lineheight,
    int returnMode)
        {
            // Parsed the same way as the other joiners; an empty list makes paths[0] throw
            // IndexOutOfRangeException.
            string[] paths = imagePathsCommaSeparated.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                      .Select(path => path.Trim())
                                                      .ToArray();

            // The first image is held open for the whole method only to supply the canvas width.
            using (Image first = Image.FromFile(paths[0]))
            {
                // Images wider than the first are clipped on the right; narrower ones leave a
                // transparent strip.
                int combinedWidth = first.Width; // Assuming all images have the same width
                // Each file is opened once here just to read its height. For example, heights 40
                // and 60 with lineheight 2 give 102.
                int combinedHeight = paths.Sum(path => { using (Image img = Image.FromFile(path)) { return img.Height; } }) + lineheight * (paths.Length - 1);

                // The canvas size comes only from the first image's width and the summed heights.
                using (Bitmap combinedBitmap = new Bitmap(combinedWidth, combinedHeight))
                {
                    using (Graphics graphics = Graphics.FromImage(combinedBitmap))
                    {
                        // offsetY advances by each image's height plus a divider, matching the sum
                        // used for the canvas height.
                        int offsetY = 0;
                        for (int i = 0; i < paths.Length; i++)
                        {
                            using (Image img = Image.FromFile(paths[i]))
                            {
                                // Each image is drawn left-aligned at its own pixel size.
                                graphics.DrawImage(img, new Rectangle(0, offsetY, img.Width, img.Height));
                                offsetY += img.Height;

                                if (i < paths.Length - 1)
                                {
                                    using (Brush brush = new SolidBrush(Color.DarkGray))
                                    {
                                        // Dividers span the canvas width, which is the first
                                        // image's width.
                                        graphics.FillRectangle(brush, 0, offsetY, combinedWidth, lineheight);
                                    }
                                    offsetY += lineheight;
                                }
                            }
                        }
                    }

                    // Same return-mode handling as the horizontal joiner: 0 writes a file, 1
                    // returns Base64, and anything else throws.
                    if (returnMode == 0) // Save to file
                    {
                        combinedBitmap.Save(outputPath, ImageFormat.Png);
                        return "File saved to " + outputPath;
                    }
                    else if (returnMode == 1) // Return Base64 string
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            combinedBitmap.Save(ms, ImageFormat.Png);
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



        /// <summary>
        /// The round trip is UTF-8 bytes, then gzip, then Base64 text; DecompressStringFromBase64
        /// reverses it.
        /// </summary>
        public string CompressStringToBase64(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            using (MemoryStream ms = new MemoryStream())
            {
                // The gzip stream must be disposed before ms.ToArray, because disposing writes the
                // final block and footer; reading earlier would give a truncated archive.
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }
                // MemoryStream.ToArray still works after the gzip stream has closed the memory
                // stream, so the bytes are still readable here.
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Expects the output of CompressStringToBase64. Input that is not Base64 throws
        /// FormatException, and data that is not gzip throws from the read.
        /// </summary>
        public string DecompressStringFromBase64(string base64CompressedString)
        {
            byte[] bytes = Convert.FromBase64String(base64CompressedString);
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    using (MemoryStream decompressedStream = new MemoryStream())
                    {
                        // Reads in 4096-byte chunks until Read returns 0, so output of any length
                        // is collected without knowing its size in advance.
                        byte[] buffer = new byte[4096];
                        int bytesRead;
                        while ((bytesRead = gzip.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            decompressedStream.Write(buffer, 0, bytesRead);
                        }
                        byte[] decompressedData = decompressedStream.ToArray();
                        // Decoding as UTF-8 matches the encoding used by CompressStringToBase64.
                        return Encoding.UTF8.GetString(decompressedData);
                    }
                }
            }
        }


        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters, or a message starting "ERR: "
        /// instead of throwing.
        /// </summary>
        public string CalculateSHA256(string filePath)
        {
            try
            {
                using (var sha256 = SHA256.Create())
                {
                    // The file is streamed into the hash, so it is never loaded whole into memory.
                    using (var stream = File.OpenRead(filePath))
                    {
                        byte[] hashBytes = sha256.ComputeHash(stream);
                        // BitConverter gives "AB-CD-..." form; removing the dashes and lowercasing
                        // yields plain hex such as "abcd...".
                        return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // This catch must come before IOException because FileNotFoundException derives
                // from it; a missing directory falls through to the I/O branch instead.
                return "ERR: The file was not found.";
            }
            catch (UnauthorizedAccessException)
            {
                // Raised, for example, when the path is a directory or permissions forbid reading.
                return "ERR: Access to the file was denied.";
            }
            catch (IOException ex)
            {
                // Covers other I/O failures, such as the file being locked, and appends the system
                // message.
                return "ERR: An I/O error occurred: " + ex.Message;
            }
            catch (Exception ex)
            {
                // Catch-all, so any other failure, such as an invalid path format, also comes back
                // as an "ERR: " string.
                return "ERR: An error occurred: " + ex.Message;
            }
        }

        /// <summary>
        /// Vertical counterpart of CombineImagesHorizontallyStretch: scaled images stacked top to
        /// bottom, left-aligned, with DarkGray dividers.
        /// </summary>
        public string CombineImagesVerticallyStretch(
    string imagePathsCommaSeparated,
    string outputPath,
    int lineheight,
    int returnMode,
    float horizontalScaleFactor,
    float verticalScaleFactor)
        {
            // Same comma parsing as the other joiners, so empty entries are dropped and whitespace
            // is trimmed.
            string[] paths = imagePathsCommaSeparated.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                      .Select(path => path.Trim())
                                                      .ToArray();

            // Sizes are measured once and reused when drawing, so canvas size and drawn size
            // always agree.
            List<(int width, int height)> imageSizes = new List<(int width, int height)>();

            // Get dimensions of each image, applying scale factors
            foreach (string path in paths)
            {
                // Each file is opened here to measure it and again in the drawing loop.
                using (Image img = Image.FromFile(path))
                {
                    // Truncation applies per image: 99 px at factor 1.5 gives 148.
                    int scaledWidth = (int)(img.Width * horizontalScaleFactor);
                    int scaledHeight = (int)(img.Height * verticalScaleFactor);
                    // The stored pair is the exact rectangle size used when drawing.
                    imageSizes.Add((scaledWidth, scaledHeight));
                }
            }

            // Calculate dimensions for the combined image
            int combinedHeight = imageSizes.Sum(size => size.height) + lineheight * (paths.Length - 1);
            // The canvas is as wide as the widest scaled image; narrower images leave transparent
            // space on their right.
            int combinedWidth = imageSizes.Max(size => size.width);

            // The canvas starts transparent, so any area not covered by an image or divider stays
            // transparent.
            using (Bitmap combinedBitmap = new Bitmap(combinedWidth, combinedHeight))
            {
                using (Graphics graphics = Graphics.FromImage(combinedBitmap))
                {
                    // offsetY follows the same sum used for combinedHeight, so the last image ends
                    // exactly at the bottom edge.
                    int offsetY = 0;
                    for (int i = 0; i < paths.Length; i++)
                    {
                        using (Image img = Image.FromFile(paths[i]))
                        {
                            int imageWidth = imageSizes[i].width;
                            int imageHeight = imageSizes[i].height;
                            // Images are placed at x=0, so there is no horizontal centring, unlike
                            // the vertical centring in the horizontal joiner.
                            graphics.DrawImage(img, new Rectangle(0, offsetY, imageWidth, imageHeight));
                            offsetY += imageHeight;

                            if (i < paths.Length - 1)
                            {
                                using (Brush brush = new SolidBrush(Color.DarkGray))
                                {
                                    // Each divider spans the full canvas width.
                                    graphics.FillRectangle(brush, 0, offsetY, combinedWidth, lineheight);
                                }
                                offsetY += lineheight;
                            }
                        }
                    }
                }

                // Return processing
                if (returnMode == 0) // Save to file
                {
                    // Returns a confirmation message, not the image.
                    combinedBitmap.Save(outputPath, ImageFormat.Png);
                    return "File saved to " + outputPath;
                }
                else if (returnMode == 1) // Return as BASE64 string
                {
                    // outputPath is unused in this mode.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        combinedBitmap.Save(ms, ImageFormat.Png);
                        byte[] imageBytes = ms.ToArray();
                        string base64String = Convert.ToBase64String(imageBytes);
                        return base64String;
                    }
                }
                else
                {
                    // Thrown only after the whole canvas has been drawn.
                    throw new ArgumentException("Invalid return mode specified.");
                }
            }
        }


        /// <summary>
        /// Like CombineImagesVerticallyStretch, but each image first has its tall pure-white row
        /// runs removed by CropWhiteSpace before scaling.
        /// </summary>
        public string CombineImagesVerticallyStretchCrop(
    string imagePathsCommaSeparated,
    string outputPath,
    int lineheight,
    int returnMode,
    float horizontalScaleFactor,
    float verticalScaleFactor,
    int whitePxHeight)
        {
            // Same comma parsing; each remaining path must point to a readable image.
            string[] paths = imagePathsCommaSeparated.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                      .Select(path => path.Trim())
                                                      .ToArray();

            // Sizes are kept alongside the images, but drawing uses each processed image's own
            // size, which is the same scaled size.
            List<(int width, int height)> imageSizes = new List<(int width, int height)>();
            // Scaled bitmaps are held in memory until drawn, so all images are resident at once;
            // each one is disposed inside the drawing loop.
            List<Image> processedImages = new List<Image>();

            // 获取每张图片的宽高并应用缩放因子
            foreach (string path in paths)
            {
                // The source file is closed as soon as its cropped copy exists.
                using (Image img = Image.FromFile(path))
                {
                    // whitePxHeight is the shortest run of white rows that gets removed; shorter
                    // runs are kept.
                    Bitmap croppedImg = CropWhiteSpace(img, whitePxHeight);
                    int scaledWidth = (int)(croppedImg.Width * horizontalScaleFactor);
                    int scaledHeight = (int)(croppedImg.Height * verticalScaleFactor);
                    // new Bitmap(image, w, h) resamples the cropped image to the scaled size, so
                    // drawing later needs no further stretching.
                    processedImages.Add(new Bitmap(croppedImg, scaledWidth, scaledHeight));
                    // The cropped intermediate is no longer needed once the scaled copy exists.
                    croppedImg.Dispose();
                    // The list stays in step with processedImages by index.
                    imageSizes.Add((scaledWidth, scaledHeight));
                }
            }

            // The height sum uses the cropped and scaled sizes, so removed white rows shrink the
            // canvas.
            int combinedHeight = imageSizes.Sum(size => size.height) + lineheight * (paths.Length - 1);
            // The canvas width is the widest scaled image.
            int combinedWidth = imageSizes.Max(size => size.width);

            // Uncovered areas of the canvas stay transparent.
            using (Bitmap combinedBitmap = new Bitmap(combinedWidth, combinedHeight))
            {
                using (Graphics graphics = Graphics.FromImage(combinedBitmap))
                {
                    // Starts at the top edge; each image and divider pushes the next one down.
                    int offsetY = 0;
                    // processedImages has one entry per path, so its count matches paths.Length.
                    for (int i = 0; i < processedImages.Count; i++)
                    {
                        // Each image is drawn at its stored pixel size.
                        Image img = processedImages[i];
                        // The rectangle matches the bitmap's size, so no extra scaling occurs.
                        graphics.DrawImage(img, new Rectangle(0, offsetY, img.Width, img.Height));
                        // offsetY moves past the image just drawn.
                        offsetY += img.Height;

                        // Dividers go only between images.
                        if (i < processedImages.Count - 1)
                        {
                            // A new brush is created for each divider and disposed right after
                            // use.
                            using (Brush brush = new SolidBrush(Color.DarkGray))
                            {
                                // Each divider spans the full canvas width.
                                graphics.FillRectangle(brush, 0, offsetY, combinedWidth, lineheight);
                            }
                            // The next image starts below the divider.
                            offsetY += lineheight;
                        }

                        // Disposing here releases each bitmap right after it is drawn; the list
                        // then holds disposed objects that must not be used again.
                        img.Dispose();  // Dispose of each processed image to free resources
                    }
                }

                // Return processing
                if (returnMode == 0) // Save to file
                {
                    // Writes the PNG and returns a message, not image data.
                    combinedBitmap.Save(outputPath, ImageFormat.Png);
                    return "File saved to " + outputPath;
                }
                else if (returnMode == 1) // Return as BASE64 string
                {
                    // Returns the PNG bytes as Base64; outputPath is ignored.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        combinedBitmap.Save(ms, ImageFormat.Png);
                        byte[] imageBytes = ms.ToArray();
                        string base64String = Convert.ToBase64String(imageBytes);
                        return base64String;
                    }
                }
                else
                {
                    // Any mode other than 0 or 1 throws here, after the canvas is built.
                    throw new ArgumentException("Invalid return mode specified.");
                }
            }
        }


        /// <summary>
        /// Removes runs of consecutive rows that are pure white (R, G and B all 255, alpha ignored)
        /// when a run is at least minWhiteHeight rows tall, at the top, bottom or in between.
        /// </summary>
        private Bitmap CropWhiteSpace(Image img, int minWhiteHeight)
        {
            // Works on a copy, so the caller's image is never changed; the returned bitmap is
            // always a new object the caller must dispose.
            Bitmap bmp = new Bitmap(img);
            int width = bmp.Width;
            int height = bmp.Height;
            List<int> linesToKeep = new List<int>();
            // whiteCount is the length of the current run of white rows not yet decided.
            int whiteCount = 0;

            for (int y = 0; y < height; y++)
            {
                bool isWhiteLine = true;
                // A row counts as white only if every pixel in it is white; the scan breaks at the
                // first non-white pixel.
                for (int x = 0; x < width; x++)
                {
                    Color c = bmp.GetPixel(x, y);
                    if (c.R != 255 || c.G != 255 || c.B != 255)
                    {
                        isWhiteLine = false;
                        break;
                    }
                }

                if (isWhiteLine)
                {
                    // The row's fate waits until the run ends, because keeping it depends on the
                    // run's total length.
                    whiteCount++;
                }
                else
                {
                    // For example, with minWhiteHeight 3 and rows W W N W W W W N, the 2-row run
                    // is kept (rows 0 and 1) and the 4-row run is dropped, so rows 0, 1, 2 and 7
                    // remain.
                    if (whiteCount > 0 && whiteCount < minWhiteHeight)
                    {
                        // Keep white segments that are shorter than minWhiteHeight
                        for (int i = whiteCount; i > 0; i--)
                        {
                            // Adding y−whiteCount up to y−1 re-inserts the short run in its
                            // original order, ahead of the current row.
                            linesToKeep.Add(y - i);
                        }
                    }
                    // The run is reset so the next white row starts a new count.
                    whiteCount = 0;
                    // Non-white rows are always kept.
                    linesToKeep.Add(y);
                }
            }

            // A white run that reaches the bottom edge is not followed by a non-white row, so it
            // is settled here by the same length rule.
            if (whiteCount > 0 && whiteCount < minWhiteHeight)
            {
                for (int i = whiteCount; i > 0; i--)
                {
                    // height−i gives the last whiteCount row indices, in order.
                    linesToKeep.Add(height - i);
                }
            }

            // Cropping happens only when some rows are dropped but not all; an all-white image
            // whose single run is long enough comes back uncropped.
            if (linesToKeep.Count > 0 && linesToKeep.Count < height)
            {
                // The new bitmap has the full width and one row for each kept row.
                Bitmap croppedBitmap = new Bitmap(width, linesToKeep.Count);
                using (Graphics g = Graphics.FromImage(croppedBitmap))
                {
                    int newY = 0;
                    foreach (int oldY in linesToKeep)
                    {
                        // Copy the line to the new image
                        for (int x = 0; x < width; x++)
                        {
                            // Copies pixel by pixel through GetPixel and SetPixel, which is slow
                            // on large images.
                            croppedBitmap.SetPixel(x, newY, bmp.GetPixel(x, oldY));
                        }
                        // newY packs the kept rows together with no gaps.
                        newY++;
                    }
                }
                // The full-size copy is disposed only after all kept rows have been copied from
                // it.
                bmp.Dispose();
                // The caller owns the cropped bitmap.
                return croppedBitmap;
            }
            // The untouched copy is returned when nothing or everything was kept; with
            // minWhiteHeight of 1 or less, every white row is dropped.
            return bmp; // Return the original if no cropping is done
        }




        /// <summary>
        /// Stacks scaled images like CombineImagesVerticallyStretch, but measures each file inside
        /// LINQ lambdas instead of a size list, so each file is opened three times.
        /// </summary>
        public string CombineImagesVerticallyStretch_bak(
    string imagePathsCommaSeparated,
    string outputPath,
    int lineheight,
    int returnMode,
    float horizontalScaleFactor,
    float verticalScaleFactor)
        {
            // 解析路径并应用缩放因子
            string[] paths = imagePathsCommaSeparated.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                      .Select(path => path.Trim())
                                                      .ToArray();

            // Scaled heights are summed as floats and truncated once, while drawing truncates each
            // image. For example, two 101-pixel images at 0.5 give a canvas height of 101 but draw
            // 50+50, leaving one transparent row at the bottom.
            int totalHeight = (int)(paths.Sum(path => { using (Image img = Image.FromFile(path)) { return img.Height * verticalScaleFactor; } }) + lineheight * (paths.Length - 1));
            // The width is the widest scaled image, truncated once.
            int maxWidth = (int)paths.Max(path => { using (Image img = Image.FromFile(path)) { return img.Width * horizontalScaleFactor; } });

            // Uncovered canvas areas stay transparent.
            using (Bitmap combinedBitmap = new Bitmap(maxWidth, totalHeight))
            {
                using (Graphics graphics = Graphics.FromImage(combinedBitmap))
                {
                    // offsetY accumulates the per-image truncated heights, not the float values
                    // used for the canvas.
                    int offsetY = 0;
                    for (int i = 0; i < paths.Length; i++)
                    {
                        // Each file is opened again here for drawing.
                        using (Image img = Image.FromFile(paths[i]))
                        {
                            // Truncating scaled sizes here can differ slightly from the float
                            // totals above.
                            int scaledWidth = (int)(img.Width * horizontalScaleFactor);
                            // The height is truncated per image.
                            int scaledHeight = (int)(img.Height * verticalScaleFactor);
                            // Each image is stretched to its scaled size at the left edge.
                            graphics.DrawImage(img, new Rectangle(0, offsetY, scaledWidth, scaledHeight));
                            // offsetY moves past the image just drawn.
                            offsetY += scaledHeight;

                            // Dividers go only between images.
                            if (i < paths.Length - 1)
                            {
                                // A brush is created for each divider.
                                using (Brush brush = new SolidBrush(Color.DarkGray))
                                {
                                    // Each divider spans maxWidth.
                                    graphics.FillRectangle(brush, 0, offsetY, maxWidth, lineheight);
                                }
                                // The next image starts below the divider.
                                offsetY += lineheight;
                            }
                        }
                    }
                }

                // 返回处理
                if (returnMode == 0) // 保存文件
                {
                    // Writes the PNG and returns a message.
                    combinedBitmap.Save(outputPath, ImageFormat.Png);
                    return "File saved to " + outputPath;
                }
                else if (returnMode == 1) // 返回 BASE64 字符串
                {
                    // Returns the PNG as a Base64 string; outputPath is unused.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        combinedBitmap.Save(ms, ImageFormat.Png);
                        byte[] imageBytes = ms.ToArray();
                        string base64String = Convert.ToBase64String(imageBytes);
                        return base64String;
                    }
                }
                else
                {
                    // An invalid mode throws after drawing is complete.
                    throw new ArgumentException("Invalid return mode specified.");
                }
            }
        }




    }
}
