using System;
using ValleMex.MVP;
using ValleMex.Scanner;

namespace ValleMex.UI.Pages
{
    /// <summary>
    /// Summary of the last driver scan; InitPage must run before GetScanSummary.
    /// </summary>
    public class Overview
    {
        public enum Buttons
        {
        }

        private static IMainView _view;
        private static DriversScanner _scanner;
        private static bool _scanEnded;

        public static void InitPage(IMainView view, DriversScanner scanner)
        {
            _view = view;
            _scanner = scanner;
            _scanner.ScanCompleted += (sender, e) => _scanEnded = true;
        }

        /// <summary>
        /// The counts are empty strings until a scan of this session has ended, numbers as text after.
        /// </summary>
        public static SystemScan.ScanSummaryData GetScanSummary()
        {
            if (_scanEnded)
            {
                return SystemScan.GetDriversPerState();
            }
            return new SystemScan.ScanSummaryData
            {
                Missing = "",
                OutOfDate = "",
                UpToDate = "",
                ScannerState = _scanner.ScannerStatus
            };
        }
    }
}
