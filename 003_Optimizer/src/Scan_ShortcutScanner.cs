using System;
using System.IO;
using System.Threading;
using Optimizer.Fixer;
using Optimizer.Localization;
using Optimizer.Utils;

namespace Optimizer
{
    /// <summary>
    /// Checks the shortcuts on the user's and the common desktop and start menu: a shortcut whose
    /// target cannot be resolved is stored as a broken shortcut file. Without a shell link object
    /// (no COM, e.g. under Mono) the section finds nothing.
    /// </summary>
    internal sealed class Scan_ShortcutScanner : BaseScanner
    {
        public override ScanSections Section
        {
            get { return ScanSections.Shortcuts; }
        }

        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_ShortcutScanner -- ScanningStarted");
                WaitHandle.WaitAny(PauseHandles);
                SetSection(Section);

                if (ShellLinkAvailable())
                {
                    ScanFolder(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                    ScanFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
                    ScanFolder(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu));
                    ScanFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu));
                }

                if (Problems == null)
                    InitializeProblemObj();

                Logger.Log("Scan_ShortcutScanner -- ScanningEnd");
                return Problems;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_ShortcutScanner\nScanRX");
                if (Problems == null)
                    InitializeProblemObj();
                return Problems;
            }
        }

        internal static bool ShellLinkAvailable()
        {
            try
            {
                new FixerShortcut();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_ShortcutScanner\nShellLinkAvailable");
                return false;
            }
        }

        private void ScanFolder(string folder)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return;
            try
            {
                foreach (string shortcut in Directory.GetFiles(folder, "*.lnk", SearchOption.AllDirectories))
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;
                    LastScannedObject = shortcut;
                    if (!FixerShortcut.TryResolve(shortcut))
                        StoreInvalidShortcut(Section, SStrings.strInvalid_FileExt, Path.GetFileName(shortcut), shortcut);
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_ShortcutScanner\nScanFolder");
            }
        }
    }
}
