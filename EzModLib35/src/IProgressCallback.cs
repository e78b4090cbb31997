namespace EzModLib35 {
    using System.Runtime.InteropServices;

    // Implemented by the caller (Visual FoxPro) and handed in through Ezutils.SetCallback
    [ComVisible(true)]
    public interface IProgressCallback {

        /// <summary>
        /// percentage runs 0 to 100; message holds remaining time or a file count.
        /// </summary>
        void ReportProgress(int percentage, string message);

        void ReportCompletion(string message);
    }
}
