using System;
using System.IO;
using System.Threading;
using Optimizer.Fixer;
using Optimizer.Localization;
using Optimizer.Utils;

namespace Optimizer
{
    /// <summary>
    /// Checks the shortcuts in the user's Recent documents folder: one whose document is gone is
    /// stored as a broken shortcut file. Without a shell link object the section finds nothing.
    /// </summary>
    internal sealed class Scan_RecentDocs : BaseScanner
    {
        public override ScanSections Section
        {
            get { return ScanSections.RecentDocs; }
        }

        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_RecentDocs -- ScanningStarted");
                WaitHandle.WaitAny(PauseHandles);
                SetSection(Section);

                string recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
                if (!string.IsNullOrEmpty(recent) && Directory.Exists(recent) && Scan_ShortcutScanner.ShellLinkAvailable())
                {
                    foreach (string shortcut in Directory.GetFiles(recent, "*.lnk"))
                    {
                        if (CancelScanRequested || ScanDurationExceeded)
                            break;
                        LastScannedObject = shortcut;
                        if (!FixerShortcut.TryResolve(shortcut))
                            StoreInvalidShortcut(Section, SStrings.strInvalid_FileExt, Path.GetFileName(shortcut), shortcut);
                    }
                }

                if (Problems == null)
                    InitializeProblemObj();

                Logger.Log("Scan_RecentDocs -- ScanningEnd");
                return Problems;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_RecentDocs\nScanRX");
                if (Problems == null)
                    InitializeProblemObj();
                return Problems;
            }
        }
    }
}
