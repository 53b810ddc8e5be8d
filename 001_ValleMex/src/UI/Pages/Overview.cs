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
        /// <summary>
        /// overview.html sends these as numbers.
        /// </summary>
        public enum Buttons
        {
            ScanNow = 0
        }

        private static IMainView _view;
        private static DriversScanner _scanner;
        private static bool _scanEnded;

        public static void InitPage(IMainView view, DriversScanner scanner)
        {
            _view = view;
            _scanner = scanner;
            _scanner.ScanCompleted += (sender, e) =>
            {
                _scanEnded = true;
                Load();
            };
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

        /// <summary>
        /// Writes the last scan's summary into overview.html (ids absent from the shown page are
        /// skipped by the page script): the drivers to update (missing and out of date) as the
        /// errors and the meter, the missing ones as threats, the drivers updated as corrected.
        /// The status texts are those WebForm's speed meter knows.
        /// </summary>
        public static void Load()
        {
            SystemScan.ScanSummaryData summary = GetScanSummary();
            if (_scanner.ScannerStatus == ScannerStatus.Scanning)
            {
                _view.UpdateSystemStatus("<b>Scanning Now</b>");
            }
            else if (_scanner.ScannerStatus == ScannerStatus.Paused)
            {
                _view.UpdateSystemStatus("<b>Scan Paused</b>");
            }
            else if (_scanEnded)
            {
                _view.UpdateSystemStatus("<b>Scan Completed </b>");
            }
            else
            {
                _view.UpdateSystemStatus("<b>Not Scanned</b>");
            }
            if (!_scanEnded)
            {
                _view.UpdateSystemLastScanTime("Never");
                return;
            }
            int missing = Convert.ToInt16(summary.Missing);
            int errors = missing + Convert.ToInt16(summary.OutOfDate);
            int corrected = 0;
            foreach (var drivers in _scanner.DetectedDrivers.Values)
            {
                corrected += drivers.FindAll(driver => driver.FixState == DriverFixState.FixCompletedSuccessfully).Count;
            }
            _view.UpdateSystemLastScanTime(_scanner.ScanCompletedAt.ToString("g"));
            _view.MeterStatusChange(errors);
            _view.UpdateSummaryTotalIssues(errors);
            _view.UpdateThreatsDetected(missing);
            _view.UpdateTotalIssuesCorrected(corrected);
        }
    }
}
