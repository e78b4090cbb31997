/*
 * Wraps the SevenZipSharp library and a few system tasks for use from COM. Ezutils queues 7z
 * compression and extraction onto thread-pool threads, turns archive events into progress reports
 * to an IProgressCallback, and appends progress and errors to a log file in My Documents. It also
 * runs java.exe from a given home folder and returns the captured output. SevenZipHelper does the
 * same archive work synchronously on the caller's thread, reporting progress through a delegate
 * and the outcome through the callback. ImageOutlineAdder draws a one-pixel outline around the
 * opaque shape in a PNG.
 */
namespace EzModLib35 {
    using System;

    using System.IO;

    using System.Threading;

    using System.Runtime.InteropServices;

    using System.Windows.Forms;

    using System.Diagnostics;

    using SevenZip;

    
    /// <summary>
    /// ComVisible exposes the public members to COM clients, which create the object through the
    /// implicit parameterless constructor.
    /// </summary>
    [ComVisible(true)] // Make the class visible to COM
    public class FormCaptionColorChanger

    {

        /// <summary>
        /// Shows a fixed message box and returns; no caption or colour is changed here.
        /// </summary>
        public void ChangeCaptionColor() {
            MessageBox.Show("It is FoxPro Power!");
        }    

    }




    [ComVisible(true)] // Make the class visible to COM
    public class Ezutils


    {

        /// <summary>
        /// Read again at each report, so a callback set or replaced by SetCallback during an
        /// operation applies from the next report. While null, reports are skipped and only the log
        /// records progress.
        /// </summary>
        private IProgressCallback progressCallback;
        private readonly string logFilePath;


        public Ezutils() {
            // Points to 7z.log in the user's Documents folder; every operation of every instance
            // appends to this same file.
            logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "7z.log");
        }

        public void SetCallback(IProgressCallback callback) {
            progressCallback = callback;
        }

        public void Decompress(string zipName, string outputFolder, string password, string libraryPath) {
            // Queues the work and returns at once. Exceptions are caught inside the work item and
            // never reach the caller, so the outcome is known only through ReportCompletion or the
            // log.
            ThreadPool.QueueUserWorkItem(_ => {
                // Taken when the work item starts, not when it is queued, so time spent waiting in
                // the pool is left out of the estimate.
                DateTime startTime = DateTime.Now;

                try {
                    // Log para verificar o caminho e inicialização
                    LogMessage("Setting library path...");
                    // Set before the extractor is created, because SevenZipSharp loads the native
                    // 7z library from this path when it is first needed.
                    SevenZipCompressor.SetLibraryPath(libraryPath);

                    // Verifica se o arquivo existe
                    if (!File.Exists(zipName)) {
                        LogMessage("File not found: " + zipName);
                        // Thrown inside the try, so the catch below turns it into an error
                        // completion instead of letting it propagate.
                        throw new FileNotFoundException($"The file {zipName} does not exist.");
                    }

                    LogMessage("File " + zipName + " found, starting extraction...");

                    using (SevenZipExtractor extractor = new SevenZipExtractor(zipName, password)) {
                        int totalFiles = (int)extractor.FilesCount;
                        int extractedFiles = 0;

                        LogMessage($"Total files to extract: {totalFiles}");

                        // Log de progresso percentual da extração
                        extractor.Extracting += (s, ev) => {
                            try {
                                int percentage = ev.PercentDone;
                                TimeSpan elapsed = DateTime.Now - startTime;
                                // Scales elapsed time by the share still to do: after 30 s at 25
                                // %, 30 × 75 / 25 gives 90 s remaining. At 0 % no estimate is
                                // possible, so zero is reported and no division takes place.
                                TimeSpan estimatedRemaining = percentage > 0 ? TimeSpan.FromTicks(elapsed.Ticks * (100 - percentage) / percentage) : TimeSpan.Zero;

                                // Log de progresso
                                LogMessage($"Extracting: {percentage}% completed. Remaining time: {estimatedRemaining}");

                                // Reporta o progresso para o callback
                                progressCallback?.ReportProgress(percentage, $"{estimatedRemaining}");
                            }
                            catch (Exception ex) {
                                // Handler errors are logged and swallowed, so one failed report
                                // does not stop the extraction.
                                LogError("Extracting Event Handler", ex);
                            }
                        };

                        // Log de arquivos extraídos
                        extractor.FileExtractionFinished += (s, ev) => {
                            try {
                                extractedFiles++;
                                // Counts finished entries, not bytes: 3 of 8 files gives 37.5,
                                // which truncates to 37. These reports interleave with the
                                // byte-based percentages from the Extracting handler, so the
                                // callback receives both kinds.
                                int percentage = (int)((double)extractedFiles / totalFiles * 100);

                                // Log
                                LogMessage($"Extracted file {extractedFiles} of {totalFiles} ({percentage}%).");

                                // Reporta o progresso para o callback
                                progressCallback?.ReportProgress(percentage, $"Extracted file {extractedFiles} of {totalFiles}");
                            }
                            catch (Exception ex) {
                                LogError("FileExtractionFinished Event Handler", ex);
                            }
                        };

                        // Chama o método para extrair o arquivo
                        LogMessage("Starting archive extraction...");
                        // Blocks this pool thread until every entry is written; both handlers
                        // above run during this call.
                        extractor.ExtractArchive(outputFolder);
                        LogMessage("Archive extraction completed.");
                    }

                    // Reporta a conclusão da descompressão
                    progressCallback?.ReportCompletion("Decompression completed successfully.");
                    LogMessage("Decompression completed successfully.");
                }
                catch (Exception ex) {
                    // Registra qualquer erro que ocorra
                    LogError("Decompress", ex);
                    // The callback gets only the exception message; the stack trace goes to the
                    // log.
                    progressCallback?.ReportCompletion("Error during decompression: " + ex.Message);
                }
            });
        }


        public void Compress(string zipName, string folderPath, string compressionLevel, string password, string libraryPath) {
            // Follows the same pattern as Decompress: the work is queued on the thread pool and
            // every failure is reported through the callback.
            ThreadPool.QueueUserWorkItem(_ => {
                DateTime startTime = DateTime.Now;

                try {
                    // Log para verificar o caminho e inicialização
                    LogMessage("Setting library path...");
                    SevenZipCompressor.SetLibraryPath(libraryPath);
                    if (!Directory.Exists(folderPath)) {
                        LogMessage("Folder not found: " + folderPath);
                        throw new DirectoryNotFoundException($"The folder {folderPath} does not exist.");
                    }

                    LogMessage("Folder " + folderPath + " found, starting compression...");
                    // Enum.Parse ignores case but throws on names that are not CompressionLevel
                    // members, and the catch turns that into an error completion; SevenZipHelper
                    // falls back to Normal instead. The output is always 7z with encrypted
                    // headers.
                    var compressor = new SevenZipCompressor {
                        CompressionLevel = (CompressionLevel)Enum.Parse(typeof(CompressionLevel), compressionLevel, true),
                        ArchiveFormat = OutArchiveFormat.SevenZip,
                        EncryptHeaders = true
                    };

                    compressor.Compressing += (s, ev) => {
                        try {
                            int percentage = ev.PercentDone;
                            TimeSpan elapsed = DateTime.Now - startTime;
                            // Uses the same remaining-time formula as extraction, so 25 % after 30
                            // s also reports 90 s.
                            TimeSpan estimatedRemaining = percentage > 0 ? TimeSpan.FromTicks(elapsed.Ticks * (100 - percentage) / percentage) : TimeSpan.Zero;
                            LogMessage($"Compressing: {percentage}% completed. Remaining time: {estimatedRemaining}");
                            progressCallback?.ReportProgress(percentage, $"{estimatedRemaining}");
                        }
                        catch (Exception ex) {
                            LogError("Compressing Event Handler", ex);
                        }
                    };

                    compressor.FileCompressionFinished += (s, ev) => {
                        try {
                            // Only the file name is logged; this event sends nothing to the
                            // callback.
                            if (ev is FileNameEventArgs fileEventArgs) {
                                LogMessage("Compressed file: " + fileEventArgs.FileName);
                            }
                        }
                        catch (Exception ex) {
                            LogError("FileCompressionFinished Event Handler", ex);
                        }
                    };

                    LogMessage("Starting folder compression...");
                    // Blocks until the archive is written; the Compressing handler fires during
                    // this call.
                    compressor.CompressDirectory(folderPath, zipName, password);
                    LogMessage("Folder compression completed.");
                    // Reportar a conclusão
                    progressCallback?.ReportCompletion("Compression completed successfully.");
                    LogMessage("Compression completed successfully.");
                }
                catch (Exception ex) {
                    // Registra qualquer erro que ocorra
                    LogError("Compress", ex);
                    progressCallback?.ReportCompletion("Error during compression: " + ex.Message);
                }
            });
        }

        private void LogMessage(string message) {
            try {
                // Opens the file in append mode and closes it after each message, so the log can
                // be read while an operation runs. If opening or writing fails, the text goes to
                // the console and the operation carries on.
                using (StreamWriter writer = new StreamWriter(logFilePath, true)) {
                    writer.WriteLine($"[Log] {DateTime.Now}: {message}");
                }
            }
            catch (Exception ex) {
                Console.WriteLine($"[LogError] Unable to log message: {ex.Message}");
            }
        }

        private void LogError(string methodName, Exception ex) {
            try {
                using (StreamWriter writer = new StreamWriter(logFilePath, true)) {
                    // Records the message and stack trace of the outer exception only.
                    writer.WriteLine($"[Error] {DateTime.Now}: {methodName}: {ex.Message}\nStack Trace: {ex.StackTrace}");
                }
            }
            catch (Exception logEx) {
                Console.WriteLine($"[LogError] Unable to log error: {logEx.Message}");
            }
        }



        /// <summary>
        /// Runs java.exe synchronously and returns its standard output, then a newline, then its
        /// standard error. The exit code is not returned.
        /// </summary>
        public string ExecuteJavaApplication(string javaArgs, string javaHome) {

            if (string.IsNullOrEmpty(javaHome))
                throw new InvalidOperationException("AWS_PATH environment variable is not set.");

            // Caminho para o executável java.exe
            // Define o caminho completo para java.exe
            string javaExePath = Path.Combine(javaHome, "bin");
            // A home folder X gives X\bin\java.exe.
            javaExePath = Path.Combine(javaExePath, "java.exe");
            if (!File.Exists(javaExePath))
                throw new FileNotFoundException("java.exe not found in AWS_PATH.", javaExePath);

            // Configuração do processo
            ProcessStartInfo psi = new ProcessStartInfo {
                FileName = javaExePath,
                Arguments = javaArgs,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };


            // Inicia o processo
            using (Process process = new Process()) {
                process.StartInfo = psi;
                // The handlers can be attached after Start because reading begins only with the
                // Begin calls below.
                process.Start();
                System.Text.StringBuilder outputBuilder = new System.Text.StringBuilder();
                System.Text.StringBuilder errorBuilder = new System.Text.StringBuilder();

                // Captura saída padrão e de erro
                process.OutputDataReceived += (sender, args) => outputBuilder.AppendLine(args.Data);
                // When each stream ends, the handler receives null Data, which AppendLine adds as
                // an empty line.
                process.ErrorDataReceived += (sender, args) => errorBuilder.AppendLine(args.Data);

                // Reading both streams asynchronously stops either pipe from filling up and
                // stalling the child while the other one is being read.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // The parameterless WaitForExit also waits for the redirected streams to reach
                // their end, so both builders are complete when they are read below.
                process.WaitForExit();


                return outputBuilder.ToString() + "\n" + errorBuilder.ToString();
            }



        }
    }






    //Esta e outra classe para uso do zip
    public class SevenZipHelper

    {

        /// <summary>
        /// Runs on the calling thread and returns when compression ends. reportProgress is invoked
        /// without a null check, so a delegate must be passed; callback may be null.
        /// </summary>
        public void Compress(string zipName, string folderName, string compressionLevel, string password, string libraryPath, Action<int, TimeSpan> reportProgress, IProgressCallback callback) {
            SevenZipCompressor.SetLibraryPath(libraryPath);
            var compressor = new SevenZipCompressor {
                ArchiveFormat = OutArchiveFormat.SevenZip,
                CompressionLevel = ParseCompressionLevel(compressionLevel),
                CompressionMethod = CompressionMethod.Lzma2,
                CompressionMode = CompressionMode.Create,
                DirectoryStructure = true,
            };

            DateTime startTime = DateTime.Now;

            compressor.Compressing += (sender, e) => {
                TimeSpan elapsedTime = DateTime.Now - startTime;
                double fractionCompleted = e.PercentDone / 100.0;
                // Projects the total time from the fraction done: after 20 s at 40 %, 20 / 0.4
                // gives 50 s in total and 30 s remaining. At 0 % the total equals the elapsed
                // time, so zero remaining is reported.
                TimeSpan estimatedTotalTime = fractionCompleted > 0 ? TimeSpan.FromTicks((long)(elapsedTime.Ticks / fractionCompleted)) : elapsedTime;
                TimeSpan remainingTime = estimatedTotalTime - elapsedTime;
                reportProgress(e.PercentDone, remainingTime);
            };

            try {
                // A null or empty password writes an unencrypted archive through the two-argument
                // overload.
                if (!string.IsNullOrEmpty(password)) {
                    compressor.EncryptHeaders = true;
                    compressor.ZipEncryptionMethod = ZipEncryptionMethod.Aes256;
                    compressor.CompressDirectory(folderName, zipName, password);
                }
                else {
                    compressor.CompressDirectory(folderName, zipName);
                }

                callback?.ReportCompletion("Compression completed successfully.");
            }
            catch (IOException ex) {
                // A sharing violation is recognised only by the message text and reported as a
                // warning.
                if (ex.Message.Contains("being used by another process")) {
                    callback?.ReportCompletion("Warning: The process cannot access the file because it is being used by another process.");
                }
                else {
                    callback?.ReportCompletion("IO Error: " + ex.Message);
                }
            }
            catch (UnauthorizedAccessException ex) {
                callback?.ReportCompletion("Error: Access denied. " + ex.Message);
            }
            catch (Exception ex) {
                callback?.ReportCompletion("Error: " + ex.Message);
            }
        }

        public void Decompress(string zipName, string outputFolder, string password, string libraryPath, Action<int, TimeSpan> reportProgress, IProgressCallback callback) {
            SevenZipCompressor.SetLibraryPath(libraryPath);
            // Created before the try, so failures in loading the library or opening the archive
            // propagate to the caller instead of reaching the callback.
            var extractor = new SevenZipExtractor(zipName, password);

            int totalFiles = (int)extractor.FilesCount;
            int extractedFiles = 0;
            DateTime startTime = DateTime.Now;

            // Writes to the console only; no progress is reported at the start of a file.
            extractor.FileExtractionStarted += (sender, e) => {
                Console.WriteLine($"Extracting: {e.FileInfo.FileName}");
            };

            extractor.FileExtractionFinished += (sender, e) => {
                extractedFiles++;
                Console.WriteLine($"Extracted: {e.FileInfo.FileName}");

                TimeSpan elapsedTime = DateTime.Now - startTime;
                // Measures progress by file count: after 10 s with 2 of 5 files, the fraction 0.4
                // projects 25 s in total, so 40 % with 15 s remaining is reported.
                double fractionCompleted = (double)extractedFiles / totalFiles;
                TimeSpan estimatedTotalTime = TimeSpan.FromTicks((long)(elapsedTime.Ticks / fractionCompleted));
                TimeSpan remainingTime = estimatedTotalTime - elapsedTime;
                reportProgress((int)(fractionCompleted * 100), remainingTime);
            };

            try {
                extractor.ExtractArchive(outputFolder);
                callback?.ReportCompletion("Decompression completed successfully.");
            }
            catch (IOException ex) {
                if (ex.Message.Contains("being used by another process")) {
                    callback?.ReportCompletion("Warning: The process cannot access the file because it is being used by another process.");
                }
                else {
                    callback?.ReportCompletion("IO Error: " + ex.Message);
                }
            }
            catch (UnauthorizedAccessException ex) {
                callback?.ReportCompletion("Error: Access denied. " + ex.Message);
            }
            catch (Exception ex) {
                callback?.ReportCompletion("Error: " + ex.Message);
            }
        }

        private CompressionLevel ParseCompressionLevel(string level) {
            // Matching ignores case, and any unrecognised text yields Normal rather than an error.
            switch (level.ToLower()) {
                case "none": return CompressionLevel.None;
                case "fast": return CompressionLevel.Fast;
                case "low": return CompressionLevel.Low;
                case "normal": return CompressionLevel.Normal;
                case "high": return CompressionLevel.High;
                case "ultra": return CompressionLevel.Ultra;
                default: return CompressionLevel.Normal;
            }
        }
    }



    public class ImageOutlineAdder

    {

        /// <summary>
        /// Returns a status string instead of throwing: a success text, or "Error: " followed by
        /// the exception message.
        /// </summary>
        public string AddOutlineToPng(string inputImagePath, string outputImagePath, System.Drawing.Color outlineColor) {
            try {
                // Pixels are read from the unchanged source and painted into the copy. Reading
                // newly painted pixels would let the outline spread beyond one pixel.
                using (System.Drawing.Bitmap source = new System.Drawing.Bitmap(inputImagePath))
                using (System.Drawing.Bitmap result = new System.Drawing.Bitmap(source)) {
                    // Paint each transparent pixel that touches the shape (8 neighbours)
                    for (int y = 0; y < source.Height; y++) {
                        for (int x = 0; x < source.Width; x++) {
                            bool touchesShape = false;
                            // Scans the 3×3 block around the pixel, clamped at the edges, so a
                            // corner pixel checks only four pixels. The pixel itself is included,
                            // but it must be transparent to be painted.
                            for (int ny = Math.Max(y - 1, 0); ny <= Math.Min(y + 1, source.Height - 1); ny++) {
                                for (int nx = Math.Max(x - 1, 0); nx <= Math.Min(x + 1, source.Width - 1); nx++) {
                                    // Any alpha above zero, however faint, counts as part of the
                                    // shape.
                                    touchesShape |= source.GetPixel(nx, ny).A != 0;
                                }
                            }
                            if (touchesShape && source.GetPixel(x, y).A == 0) {
                                result.SetPixel(x, y, outlineColor);
                            }
                        }
                    }
                    // Saved as PNG so that the transparency outside the outline is kept.
                    result.Save(outputImagePath, System.Drawing.Imaging.ImageFormat.Png);
                }

                // Retornar
                return "Outline added to PNG image.";
            }
            catch (Exception ex) {
                return "Error: " + ex.Message;
            }
        }
    }







}
