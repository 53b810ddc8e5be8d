/*
 * Holds scan, schedule and account settings as static properties, so every part of the program
 * reads and writes one shared copy without creating an instance. The groups cover scan areas,
 * error categories, weekday flags, schedule type, time and date, a license value and the last full
 * scan date.
 */
namespace Optimizer
{
    using System;

    public class ScanAreas
    {
        /// <summary>
        /// Until something assigns them, bools default to false, strings to null and DateTime
        /// values to DateTime.MinValue.
        /// </summary>
        public static bool Explorer { get; set; }
        public static bool FilePathReference { get; set; }
        public static bool HelpFiles { get; set; }
        public static bool Fonts { get; set; }
        public static bool ShellExtensions { get; set; }
        public static bool UninstallEntries { get; set; }
        public static bool ApplicationPaths { get; set; }
        public static bool ApplicationSettings { get; set; }
        /// <summary>
        /// OptimizerScanner.GetSelectedScanAreas reads this flag instead of a ScanSections bit, so
        /// it alone decides whether JunkFiles is scanned.
        /// </summary>
        public static bool JunkFiles { get; set; }
        public static bool RecentDocs { get; set; }
        public static bool Shortcuts { get; set; }
        public static bool ActiveXCOM { get; set; }
        public static bool SharedDLLs { get; set; }
        public static bool StartUpItems { get; set; }
        public static bool TemporaryFiles { get; set; }

        public static bool System_related_errors { get; set; }
        public static bool COM_and_ActiveX_errors { get; set; }
        public static bool Startup_errors { get; set; }
        public static bool Junk_files_errors { get; set; }
        public static bool Monday { get; set; }
        public static bool Tuesday { get; set; }
        public static bool Wednesday { get; set; }
        public static bool Thursday { get; set; }
        public static bool Friday { get; set; }
        public static bool Saturday { get; set; }
        public static bool Sunday { get; set; }
        public static string ScheduleType { get; set; }
        public static DateTime Time { get; set; }
        public static DateTime Date { get; set; }
        public static string LicenseKey { get; set; }
        public static string LastCompleteScanDate { get; set; }
    }
}
