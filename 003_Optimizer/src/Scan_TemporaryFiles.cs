/*
 * Scan runs ScanFolder on the user temp folder and then on %windir%\Temp when windir is set.
 * ScanFolder looks only at each folder's top-level files and passes the older ones to
 * StoreInvalidFile. Scan returns the inherited Problems, calling InitializeProblemObj while it is
 * still null. Cancellation and the time limit are checked before each folder and each file.
 */
using System;
using System.IO;
using System.Threading;
using Optimizer.Utils;

namespace Optimizer
{
    /// <summary>
    /// Lists files in the user's and the Windows temp folders (top level) not written for a day;
    /// each is stored as a file, so the fixer deletes it once selected.
    /// </summary>
    internal sealed class Scan_TemporaryFiles : BaseScanner
    {
        public override ScanSections Section
        {
            get { return ScanSections.TemporaryFiles; }
        }

        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_TemporaryFiles -- ScanningStarted");
                WaitHandle.WaitAny(PauseHandles);
                SetSection(Section);

                ScanFolder(Path.GetTempPath());
                string windir = Environment.GetEnvironmentVariable("windir");
                if (!string.IsNullOrEmpty(windir))
                    ScanFolder(Path.Combine(windir, "Temp"));

                if (Problems == null)
                    InitializeProblemObj();

                Logger.Log("Scan_TemporaryFiles -- ScanningEnd");
                return Problems;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_TemporaryFiles\nScanRX");
                if (Problems == null)
                    InitializeProblemObj();
                return Problems;
            }
        }

        private void ScanFolder(string folder)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;
            // A missing folder is skipped without a log entry.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return;
            try
            {
                // Subfolders are not searched. An exception from any file ends this folder's loop,
                // and what was already stored is kept.
                foreach (string file in Directory.GetFiles(folder))
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;
                    LastScannedObject = file;
                    // Both sides are local time. Scanning at 10:00, the cutoff is 10:00 the day
                    // before, so a file written at 09:59 that day is stored and one written at
                    // 10:01 is not.
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-1))
                        StoreInvalidFile(Section, file, Path.GetFileName(file), file);
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_TemporaryFiles\nScanFolder");
            }
        }
    }
}
