using System;
using System.Threading;
using Microsoft.Win32;
using Optimizer.Localization;
using Optimizer.Utils;

namespace Optimizer
{
    /// <summary>
    /// Checks the SharedDLLs list of HKLM (and its Wow6432Node view on a 64-bit OS): each value
    /// name is a file path, and a missing file leaves a stale value.
    /// </summary>
    internal sealed class Scan_SharedDLLs : BaseScanner
    {
        public override ScanSections Section
        {
            get { return ScanSections.SharedDLLs; }
        }

        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_SharedDLLs -- ScanningStarted");
                WaitHandle.WaitAny(PauseHandles);
                SetSection(Section);

                ScanSharedDLLs(@"Software\Microsoft\Windows\CurrentVersion\SharedDLLs");
                if (Reg64Utils.Is64BitOS)
                    ScanSharedDLLs(@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\SharedDLLs");

                if (Problems == null)
                    InitializeProblemObj();

                Logger.Log("Scan_SharedDLLs -- ScanningEnd");
                return Problems;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_SharedDLLs\nScanRX");
                if (Problems == null)
                    InitializeProblemObj();
                return Problems;
            }
        }

        private void ScanSharedDLLs(string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;
            try
            {
                RegistryKeyEx regKey = Reg64Utils.OpenRegKey(Registry.LocalMachine, subKey, false);
                if (regKey == null)
                    return;

                foreach (string fileName in regKey.GetValueNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;
                    try
                    {
                        if (string.IsNullOrEmpty(fileName))
                            continue;
                        LastScannedObject = fileName + " in " + regKey.Name;
                        if (!FileUtils.FileExists(fileName))
                            StoreInvalidValue(Section, SStrings.strInvalid_FileExt, regKey, fileName, false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "Scan_SharedDLLs\nScanSharedDLLs");
                    }
                }
                regKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_SharedDLLs\nScanSharedDLLsOut");
            }
        }
    }
}
