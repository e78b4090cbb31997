/*
 * Round-trips a small folder through a password-protected archive made with the 7zz executable at
 * a fixed path. Ezutils reports through the callback given to SetCallback, while SevenZipHelper
 * takes a progress delegate and the callback with each call. Callback records every progress
 * report and lets the test block until the next completion message, so each operation is awaited
 * before the next one starts. The last test drives a wrong password, an empty password, a missing
 * archive and a missing source folder through to their error texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EzModLib35;
using Xunit;

namespace EzModLib.Tests
{
    public class SevenZipTests
    {
        const string SevenZip = "/usr/bin/7zz";

        // What Visual FoxPro does with the reports: here they are kept, and the completion awaited
        class Callback : IProgressCallback
        {
            public readonly List<string> Progress = new List<string>();
            /// <summary>
            /// AutoResetEvent resets itself after releasing one wait, so each WaitForCompletion
            /// consumes exactly one completion and the next call waits for the following operation.
            /// </summary>
            readonly AutoResetEvent completed = new AutoResetEvent(false);
            string completion;

            public void ReportProgress(int percentage, string message)
            {
                // Locked because reports may arrive from another thread while the test reads the
                // list.
                lock (Progress) Progress.Add(percentage + " " + message);
            }

            public void ReportCompletion(string message)
            {
                // The message is stored before Set, so the waiting test finds it once WaitOne
                // returns.
                completion = message;
                completed.Set();
            }

            public string WaitForCompletion()
            {
                // Sixty seconds bounds a hung or silent operation, so the test fails instead of
                // blocking forever.
                Assert.True(completed.WaitOne(TimeSpan.FromSeconds(60)), "no completion reported");
                return completion;
            }
        }

        // A folder holding a.txt and sub/b.txt
        static string SourceFolder(string folder)
        {
            string source = Path.Combine(folder, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            // The non-ASCII character checks that file contents survive the round trip unchanged.
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "beta ç");
            return source;
        }

        static void AssertUnpacked(string folder)
        {
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("beta ç", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));
        }

        [Fact]
        public void EzutilsPacksAndUnpacksInTheBackground()
        {
            string folder = Files.TempFolder(), archive = Path.Combine(folder, "out.7z"), target = Path.Combine(folder, "target");
            var utils = new Ezutils();
            var callback = new Callback();
            utils.SetCallback(callback);

            utils.Compress(archive, SourceFolder(folder), "Ultra", "secret", SevenZip);
            // Decompress must not start until this completion shows the archive is fully written.
            Assert.Equal("Compression completed successfully.", callback.WaitForCompletion());
            Assert.Contains(callback.Progress, p => p.StartsWith("100 "));

            utils.Decompress(archive, target, "secret", SevenZip);
            Assert.Equal("Decompression completed successfully.", callback.WaitForCompletion());
            // Progress is never cleared, so the list holds the reports of both operations;
            // extraction counts up to the third entry at 100 percent.
            Assert.Contains("100 Extracted file 3 of 3", callback.Progress);
            AssertUnpacked(target);
        }

        [Fact]
        public void SevenZipHelperPacksAndUnpacksInTheCallersThread()
        {
            string folder = Files.TempFolder(), archive = Path.Combine(folder, "out.7z"), target = Path.Combine(folder, "target");
            var helper = new SevenZipHelper();
            var callback = new Callback();
            var progress = new List<int>();

            helper.Compress(archive, SourceFolder(folder), "fast", "secret", SevenZip, (p, remaining) => progress.Add(p), callback);
            Assert.Equal("Compression completed successfully.", callback.WaitForCompletion());
            Assert.Equal(100, progress[progress.Count - 1]);

            progress.Clear();
            helper.Decompress(archive, target, "secret", SevenZip, (p, remaining) => progress.Add(p), callback);
            Assert.Equal("Decompression completed successfully.", callback.WaitForCompletion());
            // Extraction reports one step per entry as a whole percentage: 1 of 3 gives 33, 2 of 3
            // gives 66 and 3 of 3 gives 100.
            Assert.Equal(new[] { 33, 66, 100 }, progress);
            AssertUnpacked(target);
        }

        [Fact]
        public void FailuresEndInTheErrorTexts()
        {
            string folder = Files.TempFolder(), archive = Path.Combine(folder, "out.7z"), missing = Path.Combine(folder, "missing");
            var utils = new Ezutils();
            var callback = new Callback();
            utils.SetCallback(callback);
            utils.Compress(archive, SourceFolder(folder), "normal", "secret", SevenZip);
            Assert.Equal("Compression completed successfully.", callback.WaitForCompletion());

            // Each failing call is paired with one WaitForCompletion, so every error message is
            // matched to the call that caused it.
            utils.Decompress(archive, Path.Combine(folder, "wrong"), "not secret", SevenZip);
            Assert.StartsWith("Error during decompression: ", callback.WaitForCompletion());
            utils.Decompress(archive, Path.Combine(folder, "none"), "", SevenZip);
            Assert.StartsWith("Error during decompression: ", callback.WaitForCompletion());
            // A failed extraction with an empty password must leave no extracted file behind.
            Assert.False(File.Exists(Path.Combine(folder, "none", "a.txt")));
            utils.Decompress(missing + ".7z", missing, "secret", SevenZip);
            Assert.StartsWith("Error during decompression: ", callback.WaitForCompletion());
            utils.Compress(archive, missing, "normal", "secret", SevenZip);
            Assert.StartsWith("Error during compression: ", callback.WaitForCompletion());

            new SevenZipHelper().Compress(Path.Combine(folder, "other.7z"), missing, "normal", "", SevenZip, (p, remaining) => { }, callback);
            // SevenZipHelper reports its failure with the shorter "Error: " prefix rather than the
            // Ezutils texts.
            Assert.StartsWith("Error: ", callback.WaitForCompletion());
        }
    }
}
