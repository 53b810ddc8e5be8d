using System;
using System.IO;

namespace Optimizer.Utils
{
    /// <summary>
    /// Writes the scanner's log lines to log_ScannerMain_&lt;timestamp&gt;.txt in the current folder,
    /// the folder OptimizerScanner prunes old logs from.
    /// </summary>
    public static class Logger
    {
        private const string LOG_FILENAME = "log_ScannerMain_{0}.txt";
        private static readonly object _lock = new object();
        private static string _logFile;

        /// <summary>
        /// Starts a new log file; called at the start of each scan.
        /// </summary>
        public static void CreateLoggerFile()
        {
            lock (_lock)
            {
                _logFile = Path.Combine(Directory.GetCurrentDirectory(),
                                        string.Format(LOG_FILENAME, DateTime.Now.ToString("yyyyMMddHHmmssfff")));
            }
        }

        public static void Log(string message)
        {
            lock (_lock)
            {
                try
                {
                    if (_logFile == null)
                        CreateLoggerFile();
                    File.AppendAllText(_logFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + "\r\n");
                }
                catch { }
            }
        }

        public static void Log_Message(string message)
        {
            Log(message);
        }

        public static void Report_Error(Exception exception, string source)
        {
            Report_Error(exception, source, null);
        }

        public static void Report_Error(Exception exception, string source, object specific_data)
        {
            if (exception == null)
                return;
            Log("ERROR " + (source ?? "").Replace("\n", " ") +
                (specific_data != null ? " [" + specific_data + "]" : "") + ": " + exception);
        }
    }
}
