namespace Utilities
{
    using System;
    using System.Diagnostics;
    using System.IO;

    public delegate void ExtErrorLogDelegate(TextFileLogger sender, string error);

    /// <summary>
    /// Appends each error to "process name.log" in the program's data folder, then hands it to
    /// ExtErrorLog when one is set.
    /// </summary>
    public class TextFileLogger
    {
        private static readonly object fileLock = new object();

        public ExtErrorLogDelegate ExtErrorLog;

        internal void Log(string error)
        {
            // A log file that cannot be written loses the entry; logging never throws.
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(CallaTec.Filter.Utilities.FileOperations.DataFolder);
                    File.AppendAllText(Path.Combine(CallaTec.Filter.Utilities.FileOperations.DataFolder, Process.GetCurrentProcess().ProcessName + ".log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + error + Environment.NewLine);
                }
            }
            catch
            {
            }
            if (ExtErrorLog != null)
                ExtErrorLog(this, error);
        }
    }
}
