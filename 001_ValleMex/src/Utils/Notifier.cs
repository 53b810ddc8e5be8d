/*
 * Shows errors and warnings to the user, and all paths are serialized by one lock. The Exception
 * overloads go to Show(Exception, ...), which ignores the exception and shows a translated
 * connectivity message only when three attempts to reach a web page all fail. The string overloads
 * go to Show(string, ...), which shows a modal box with the given icon and then ends the process
 * with exit code 1. IsKnownScannerException classifies an exception by its exact type.
 */
using System;
using System.Management;
using System.Windows.Forms;
using ValleMex.Scanner;
using System.Net;
using ValleMex.Language;
using ValleMex.UserSettings;
namespace ValleMex.Utils
{
    public static class Notifier
    {
        #region Constants

        private const string KnownException = "Driver Whiz is currently unable to connect to the database. We are sorry for the inconvenience.\nPlease retry again later.";
        private const string UnknownException = "Driver Whiz has encountered a critical error and will need to close. We are sorry for the inconvenience.";
        private const string ApplicationName = "Driver Whiz";

        #endregion

        /// <summary>
        /// Serializes both Show paths, so a second caller waits while a dialog or network check is
        /// in progress.
        /// </summary>
        static readonly object ShowMutex = new object();
        public static void DebugError(Exception ex)
        {
            Show(ex, MessageBoxIcon.Error);
        }

        public static void DebugError(string message)
        {
            Show(message, MessageBoxIcon.Error);
        }

        public static void Warn(string message)
        {
            Show(message, MessageBoxIcon.Warning);
        }

        public static void Error(Exception ex)
        {
            Show(ex, MessageBoxIcon.Error);
        }

        public static void Error(string message)
        {
            Show(message, MessageBoxIcon.Error);
        }
        /// <summary>
        /// Show exception messages.
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="icon"></param>

        private static void Show(Exception ex, MessageBoxIcon icon)
        {
            // The language is read before the lock is taken and is used to translate the message.
            String Language = GeneralSettings.GetInstance().Language.Value.ToString();
            lock (ShowMutex)
            {
                // The network check runs while the lock is held, so other callers wait through up
                // to three attempts.
                if (!CheckInternetConnection())
                {
                    MessageBox.Show(translate.getLangString("Please make sure your internet connection is working and try scanning your computer again.", Language), ApplicationName);
                }
            }
        }
        //Check for Internet Connections.
        private static bool CheckInternetConnection()
        {
            // Returns true at the first stream that opens; each failure is swallowed and retried,
            // and after three failures it returns false.
            int tries = 0;

            while (tries < 3)
            {

                tries++;

                try
                {
                    using (var client = new WebClient())
                    {
                        using (var stream = client.OpenRead("http://www.google.com"))
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }

            return false;
        }
        /// <summary>
        /// Show message box on fatal unexpected exceptions.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="icon"></param>

        private static void Show(string message, MessageBoxIcon icon)
        {
            lock (ShowMutex)
            {
                MessageBox.Show(message, Application.ProductName, MessageBoxButtons.OK, icon);

                // Environment.Exit ends the process, so callers of Warn, Error(string) and
                // DebugError(string) never get control back.
                System.Environment.Exit(1);
            }
        }

        public static bool IsKnownScannerException(Exception ex)
        {
            // Requires a non-null ex. Types are compared exactly, so subclasses of the listed
            // types do not count as known.
            Type type = ex.GetType();
            return type == typeof(HTTPException) ||
                   type == typeof(APIException) ||
                   type == typeof(FileIOException) ||
                   type == typeof(DRException) ||
                   type == typeof(WebException);
        }
    }
}
