using System;
using System.Threading;
using Microsoft.Win32;
using Optimizer.ActiveXCOM;
using Optimizer.Localization;
using Optimizer.Utils;

namespace Optimizer
{
    /// <summary>
    /// Checks the approved shell extensions of HKLM and HKCU: each value name is a CLSID, and one
    /// that no class root registers leaves a stale value.
    /// </summary>
    internal sealed class Scan_ShellExtensions : BaseScanner
    {
        private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";

        public override ScanSections Section
        {
            get { return ScanSections.ShellExtensions; }
        }

        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_ShellExtensions -- ScanningStarted");
                WaitHandle.WaitAny(PauseHandles);
                SetSection(Section);

                ScanApproved(Registry.LocalMachine, ApprovedKey);
                ScanApproved(Registry.CurrentUser, ApprovedKey);
                if (Reg64Utils.Is64BitOS)
                    ScanApproved(Registry.LocalMachine, ApprovedKey.Replace(@"Software\", @"Software\Wow6432Node\"));

                if (Problems == null)
                    InitializeProblemObj();

                Logger.Log("Scan_ShellExtensions -- ScanningEnd");
                return Problems;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_ShellExtensions\nScanRX");
                if (Problems == null)
                    InitializeProblemObj();
                return Problems;
            }
        }

        private void ScanApproved(RegistryKey baseKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;
            try
            {
                RegistryKeyEx regKey = Reg64Utils.OpenRegKey(baseKey, subKey, false);
                if (regKey == null)
                    return;

                foreach (string clsid in regKey.GetValueNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;
                    try
                    {
                        if (string.IsNullOrEmpty(clsid) || !clsid.StartsWith("{"))
                            continue;
                        LastScannedObject = clsid + " in " + regKey.Name;
                        if (!AuxInnerScanner.CLSIDExists(clsid))
                            StoreInvalidValue(Section, SStrings.strMissing_CLSID, regKey, clsid, false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "Scan_ShellExtensions\nScanApproved");
                    }
                }
                regKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_ShellExtensions\nScanApprovedOut");
            }
        }
    }
}
