using System;
using System.Threading;
using Microsoft.Win32;
using Optimizer.Localization;
using Optimizer.Utils;

namespace Optimizer
{
    /// <summary>
    /// Checks the Help and HTML Help lists of HKLM: each value names a help file and holds its
    /// folder; a file missing from that folder leaves a stale value.
    /// </summary>
    internal sealed class Scan_HelpFiles : BaseScanner
    {
        public override ScanSections Section
        {
            get { return ScanSections.HelpFiles; }
        }

        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_HelpFiles -- ScanningStarted");
                WaitHandle.WaitAny(PauseHandles);
                SetSection(Section);

                ScanHelpFiles(@"Software\Microsoft\Windows\Help");
                ScanHelpFiles(@"Software\Microsoft\Windows\HTML Help");
                if (Reg64Utils.Is64BitOS)
                {
                    ScanHelpFiles(@"Software\Wow6432Node\Microsoft\Windows\Help");
                    ScanHelpFiles(@"Software\Wow6432Node\Microsoft\Windows\HTML Help");
                }

                if (Problems == null)
                    InitializeProblemObj();

                Logger.Log("Scan_HelpFiles -- ScanningEnd");
                return Problems;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_HelpFiles\nScanRX");
                if (Problems == null)
                    InitializeProblemObj();
                return Problems;
            }
        }

        private void ScanHelpFiles(string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;
            try
            {
                RegistryKeyEx regKey = Reg64Utils.OpenRegKey(Registry.LocalMachine, subKey, false);
                if (regKey == null)
                    return;

                foreach (string helpFile in regKey.GetValueNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;
                    try
                    {
                        string folder = regKey.GetValue(helpFile) as string;
                        if (string.IsNullOrEmpty(helpFile) || string.IsNullOrEmpty(folder))
                            continue;
                        LastScannedObject = helpFile + " in " + regKey.Name;
                        if (!FileUtils.FileExists(FileUtils.PathCombine(folder, helpFile)))
                            StoreInvalidValue(Section, SStrings.strInvalid_FileExt, regKey, helpFile, false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "Scan_HelpFiles\nScanHelpFiles");
                    }
                }
                regKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_HelpFiles\nScanHelpFilesOut");
            }
        }
    }
}
