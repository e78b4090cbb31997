// Does the host's part, as a Visual FoxPro program would: creates the libraries' classes, calls them
// and prints each step's result. Arguments: [output folder] [7-Zip program, /usr/bin/7zz by default]
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using EzModLib35;

namespace Example
{
    // Visual FoxPro's side of the 7z reports
    class ConsoleCallback : IProgressCallback
    {
        /// <summary>
        /// Set once per ReportCompletion. Because the event resets itself when a wait is released,
        /// each WaitOne in Main consumes exactly one completion, so the wait after Decompress can't
        /// pass on the one left by Compress.
        /// </summary>
        public readonly AutoResetEvent Completed = new AutoResetEvent(false);

        public void ReportProgress(int percentage, string message)
        {
            Console.WriteLine($"  {percentage}% {message}");
        }

        public void ReportCompletion(string message)
        {
            Console.WriteLine("  " + message);
            Completed.Set();
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            // With no arguments the output goes to example-output under the current directory, and
            // GetFullPath makes it absolute before it is passed to the libraries.
            string output = Path.GetFullPath(args.Length > 0 ? args[0] : "example-output");
            string sevenZip = args.Length > 1 ? args[1] : "/usr/bin/7zz";
            // The icon is read from beside the program, not from the current directory.
            string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.svg");
            string images = Path.Combine(output, "images");
            Directory.CreateDirectory(images);
            string blue = Path.Combine(images, "icon-ezmodlib.png"), orange = Path.Combine(images, "icon-ezmodlib35.png");
            string outlined = Path.Combine(images, "icon-outlined.png"), combined = Path.Combine(images, "combined.png");

            // The blue and orange PNGs written here feed the later steps: the orange one is
            // outlined, and then all three are joined into combined.png, so these calls must come
            // first.
            new EzModLib.SvgProcessingHelper().ProcessSvg(icon, blue, Color.SteelBlue, Color.LightSkyBlue, 1, Color.Navy,
                64, 64, 0, true, true, true, Color.Gray);
            Console.WriteLine("EzModLib ProcessSvg: " + blue);
            var helper = new EzModLib35.SvgProcessingHelper();
            Console.WriteLine("EzModLib35 ProcessSvg: " + helper.ProcessSvg(icon, orange, Color.DarkOrange.ToArgb(), Color.Gold.ToArgb(),
                1, Color.SaddleBrown.ToArgb(), 64, 64, 0, false, true) + " " + orange);
            Console.WriteLine("AddOutlineToPng: " + new ImageOutlineAdder().AddOutlineToPng(orange, outlined, Color.Black) + " " + outlined);
            Console.WriteLine("CombineImagesHorizontallyStretch: " + helper.CombineImagesHorizontallyStretch(
                blue + "," + orange + "," + outlined, combined, 2, 0, 1f, 1f));
            Console.WriteLine("CalculateSHA256 of combined.png: " + helper.CalculateSHA256(combined));

            var utils = new Ezutils();
            var callback = new ConsoleCallback();
            utils.SetCallback(callback);
            // The archive is unpacked into its own folder beside images, so the extracted files
            // don't land on top of the originals.
            string archive = Path.Combine(output, "images.7z"), unpacked = Path.Combine(output, "unpacked");
            Console.WriteLine("Ezutils.Compress: " + images + " -> " + archive);
            utils.Compress(archive, images, "normal", "foxpro", sevenZip);
            // Blocks until the callback reports completion, so the archive is finished before
            // Decompress reads it; if ReportCompletion is never called, Main waits forever.
            callback.Completed.WaitOne();
            Console.WriteLine("Ezutils.Decompress: " + archive + " -> " + unpacked);
            utils.Decompress(archive, unpacked, "foxpro", sevenZip);
            callback.Completed.WaitOne();
        }
    }
}
