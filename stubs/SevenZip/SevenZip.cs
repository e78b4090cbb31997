// Stand-in for SevenZipSharp (namespace SevenZip), which no registry here serves and whose 7z.dll
// can't load on Linux. It holds only the members that EzModLib35 calls and does the real work by
// running the 7-Zip program (Debian's 7zip, /usr/bin/7zz) at the path given to SetLibraryPath.
namespace SevenZip {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public enum OutArchiveFormat { SevenZip }

    // The values are 7-Zip's -mx levels
    public enum CompressionLevel { None = 0, Fast = 1, Low = 3, Normal = 5, High = 7, Ultra = 9 }

    public enum CompressionMethod { Lzma2 }

    public enum CompressionMode { Create }

    public enum ZipEncryptionMethod { Aes256 }

    public class ProgressEventArgs : EventArgs {
        public ProgressEventArgs(int percentDone) { PercentDone = percentDone; }
        public int PercentDone { get; }
    }

    public class FileNameEventArgs : EventArgs {
        public FileNameEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    public class ArchiveFileInfo {
        public string FileName { get; set; }
    }

    public class FileInfoEventArgs : EventArgs {
        public FileInfoEventArgs(string fileName) { FileInfo = new ArchiveFileInfo { FileName = fileName }; }
        public ArchiveFileInfo FileInfo { get; }
    }

    // Runs 7-Zip, turning the percentages (-bsp1) and the file names (-bb1) it prints into calls
    static class SevenZipProgram {
        internal static string Path;

        internal static string Quote(string argument) {
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }

        internal static string PasswordSwitch(string password) {
            return string.IsNullOrEmpty(password) ? "" : " " + Quote("-p" + password);
        }

        // Returns 7-Zip's standard output; throws with its own message when it fails. Each file that 7-Zip
        // names after fileMark is started, and finished when the next one starts or 7-Zip ends.
        internal static string Run(string arguments, char fileMark, Action<int> progress, Action<string> started, Action<string> finished) {
            var psi = new ProcessStartInfo {
                FileName = Path,
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(psi)) {
                process.StandardInput.Close(); // a password prompt reads end of input instead of waiting
                Task<string> error = process.StandardError.ReadToEndAsync();
                var output = new StringBuilder();
                var segment = new StringBuilder();
                int last = -1;
                string current = null;
                int c;
                while ((c = process.StandardOutput.Read()) >= 0) {
                    output.Append((char)c);
                    if (c != '\b' && c != '\r' && c != '\n') {
                        segment.Append((char)c);
                        continue;
                    }
                    string text = segment.ToString().Trim();
                    segment.Clear();
                    Match percent = Regex.Match(text, @"^(\d+)%");
                    if (percent.Success) {
                        int done = int.Parse(percent.Groups[1].Value);
                        if (progress != null && done != last) {
                            last = done;
                            progress(done);
                        }
                    }
                    else if (text.Length > 2 && text[0] == fileMark && text[1] == ' ') {
                        if (current != null) finished(current);
                        current = text.Substring(2);
                        started(current);
                    }
                }
                process.WaitForExit();
                // A failing run throws InvalidOperationException with 7-Zip's error text joined
                // onto one line, whereas SevenZipSharp throws its own exception types.
                if (process.ExitCode != 0) {
                    string[] lines = error.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    throw new InvalidOperationException(string.Join(" ", lines).Trim());
                }
                if (current != null) finished(current);
                if (progress != null && last != 100) progress(100);
                return output.ToString();
            }
        }
    }

    public class SevenZipCompressor {

        public static void SetLibraryPath(string libraryPath) {
            SevenZipProgram.Path = libraryPath;
        }

        /// <summary>
        /// ArchiveFormat, DirectoryStructure, CompressionMode and ZipEncryptionMethod are stored
        /// but never read in this stub, which always writes a 7z archive of the folder's contents,
        /// unlike SevenZipSharp, which acts on them.
        /// </summary>
        public OutArchiveFormat ArchiveFormat { get; set; }
        public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Normal;
        public CompressionMethod CompressionMethod { get; set; }
        public CompressionMode CompressionMode { get; set; }
        public bool DirectoryStructure { get; set; } = true;
        public bool EncryptHeaders { get; set; }
        public ZipEncryptionMethod ZipEncryptionMethod { get; set; }

        public event EventHandler<ProgressEventArgs> Compressing;
        public event EventHandler<EventArgs> FileCompressionFinished;

        public void CompressDirectory(string directory, string archiveName) {
            CompressDirectory(directory, archiveName, null);
        }

        public void CompressDirectory(string directory, string archiveName, string password) {
            if (File.Exists(archiveName)) {
                File.Delete(archiveName);
            }
            string arguments = "a -t7z " + SevenZipProgram.Quote(archiveName) + " " + SevenZipProgram.Quote(Path.Combine(directory, "*"))
                + " -mx=" + (int)CompressionLevel + " -m0=" + CompressionMethod + SevenZipProgram.PasswordSwitch(password)
                + (EncryptHeaders && !string.IsNullOrEmpty(password) ? " -mhe=on" : "") + " -bsp1 -bb1 -y";
            SevenZipProgram.Run(arguments, '+', p => Compressing?.Invoke(this, new ProgressEventArgs(p)),
                name => { },
                name => FileCompressionFinished?.Invoke(this, new FileNameEventArgs(name)));
        }
    }

    public class SevenZipExtractor : IDisposable {
        private readonly string archiveName;
        private readonly string password;

        public SevenZipExtractor(string archiveName, string password) {
            this.archiveName = archiveName;
            this.password = password;
        }

        public event EventHandler<ProgressEventArgs> Extracting;
        public event EventHandler<FileInfoEventArgs> FileExtractionStarted;
        public event EventHandler<FileInfoEventArgs> FileExtractionFinished;

        // The number of entries, folders included, that 7-Zip lists in the archive
        public uint FilesCount {
            // Each read of FilesCount runs 7-Zip to list the archive afresh, whereas SevenZipSharp
            // takes the count from the archive it holds open.
            get {
                string list = SevenZipProgram.Run("l -ba -slt" + SevenZipProgram.PasswordSwitch(password) + " " + SevenZipProgram.Quote(archiveName), '\0', null, null, null);
                return (uint)Regex.Matches(list, "^Path = ", RegexOptions.Multiline).Count;
            }
        }

        public void ExtractArchive(string directory) {
            string arguments = "x " + SevenZipProgram.Quote(archiveName) + " " + SevenZipProgram.Quote("-o" + directory)
                + SevenZipProgram.PasswordSwitch(password) + " -bsp1 -bb1 -y";
            SevenZipProgram.Run(arguments, '-', p => Extracting?.Invoke(this, new ProgressEventArgs(p)),
                name => FileExtractionStarted?.Invoke(this, new FileInfoEventArgs(name)),
                name => FileExtractionFinished?.Invoke(this, new FileInfoEventArgs(name)));
        }

        /// <summary>
        /// Dispose does nothing in this stub, since each call starts and ends its own 7-Zip
        /// process, unlike SevenZipSharp, which releases the archive it opened.
        /// </summary>
        public void Dispose() {
        }
    }
}
