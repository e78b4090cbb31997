/*
 * Covers the smaller utilities: the gzip and Base64 string packing shared by both helper variants,
 * SHA-256 file hashing, the message box shown by FormCaptionColorChanger, and running Java through
 * a java home under stubs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using EzModLib35;
using Xunit;

namespace EzModLib.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void CompressStringToBase64RoundTripsUtf8()
        {
            // The non-ASCII characters check that encoding and decoding agree.
            const string text = "Olá, FoxPro! Grüße 世界";
            var helper = new EzModLib.SvgProcessingHelper();
            var helper35 = new EzModLib35.SvgProcessingHelper();

            string packed = helper.CompressStringToBase64(text);
            byte[] gzip = Convert.FromBase64String(packed);
            // 0x1f 0x8b opens every gzip stream, so the packed form is plain gzip.
            Assert.Equal(new byte[] { 0x1f, 0x8b }, new[] { gzip[0], gzip[1] });
            Assert.Equal(text, helper.DecompressStringFromBase64(packed));
            // Decoding with the other variant shows both variants write and read the same format.
            Assert.Equal(text, helper35.DecompressStringFromBase64(packed));
            Assert.Equal(text, helper35.DecompressStringFromBase64(helper35.CompressStringToBase64(text)));
        }

        [Fact]
        public void CalculateSHA256HashesFilesAndReportsMissingOnes()
        {
            string folder = Files.TempFolder(), file = Path.Combine(folder, "abc.txt");
            File.WriteAllText(file, "abc");
            // The expected value is lowercase hex with no separators.
            const string abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";

            Assert.Equal(abc, new EzModLib.SvgProcessingHelper().CalculateSHA256(file));
            Assert.Equal(abc, new EzModLib35.SvgProcessingHelper().CalculateSHA256(file));
            // A missing file yields an error text rather than an exception.
            Assert.Equal("ERR: The file was not found.", new EzModLib.SvgProcessingHelper().CalculateSHA256(Path.Combine(folder, "missing")));
            Assert.Equal("ERR: The file was not found.", new EzModLib35.SvgProcessingHelper().CalculateSHA256(Path.Combine(folder, "missing")));
        }

        [Fact]
        public void ChangeCaptionColorShowsTheMessageBox()
        {
            string shown = null;
            // ChangeCaptionColor blocks until its modal box is closed; this Forms timer ticks on
            // the same thread through the box's message loop, reads the text and closes the box so
            // the call returns.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    // Mono's message box is a form that keeps its text in msgbox_text
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        shown = (string)text.GetValue(form);
                        timer.Stop();
                        form.Close();
                        return;
                    }
                }
            };
            timer.Start();

            new FormCaptionColorChanger().ChangeCaptionColor();

            Assert.Equal("It is FoxPro Power!", shown);
        }

        [Fact]
        public void ExecuteJavaApplicationReturnsOutputAndErrors()
        {
            string folder = Files.TempFolder(), program = Path.Combine(folder, "Hello.java");
            File.WriteAllText(program, "public class Hello { public static void main(String[] args) {"
                + " System.out.println(\"out: \" + args[0]); System.err.println(\"err: java\"); } }");
            string javaHome = Path.Combine(Files.ProjectRoot(), "stubs", "java");
            var utils = new Ezutils();

            // The program path is quoted so spaces in the temp path keep it one argument, and the
            // next word arrives in the program as args[0].
            string output = utils.ExecuteJavaApplication("\"" + program + "\" FoxPro", javaHome);

            Assert.Contains("out: FoxPro", output);
            // The result must hold both standard output and standard error.
            Assert.Contains("err: java", output);
            // An empty java home is rejected with InvalidOperationException, and a folder with no
            // java executable in it with FileNotFoundException.
            Assert.Throws<InvalidOperationException>(() => utils.ExecuteJavaApplication("-version", ""));
            Assert.Throws<FileNotFoundException>(() => utils.ExecuteJavaApplication("-version", folder));
        }
    }
}
