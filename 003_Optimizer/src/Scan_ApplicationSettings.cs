/*
 * Finds application keys directly under Software that are empty, in both HKLM and HKCU, and on a
 * 64-bit OS also under Software\Wow6432Node in each hive. Scan runs these passes in order, and
 * every pass adds to the inherited Problems object. Each pass lists only the immediate subkeys and
 * opens them one at a time. A subkey is recorded when Reg64Utils.IsEmptyRegistryKey reports it
 * empty. Deeper levels are never visited.
 */
using Microsoft.Win32;
using System;
using System.Threading;
using Optimizer.Utils;
using Optimizer.Localization;

namespace Optimizer
{
    public sealed class Scan_ApplicationSettings : BaseScanner
    {
        private BrokenItems problems;

        public override ScanSections Section { get { return ScanSections.ApplicationSettings; } }

        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_ApplicationSettings -- ScanningStarted");
                WaitHandle.WaitAny(PauseHandles);
                SetSection(Section);

                ScanRegistryKeyForApplicationSettings(Registry.LocalMachine, @"Software");
                ScanRegistryKeyForApplicationSettings(Registry.CurrentUser, @"Software");

                // If 64 bit OS then scan applications for other bit version
                if (Reg64Utils.Is64BitOS)
                {
                    ScanRegistryKeyForApplicationSettings(Registry.LocalMachine, @"Software\Wow6432Node");
                    ScanRegistryKeyForApplicationSettings(Registry.CurrentUser, @"Software\Wow6432Node");
                }
                if (Problems == null) InitializeProblemObj();

                Logger.Log("Scan_ApplicationSettings -- ScanninEnd");
                return Problems;
            }
            catch (Exception E)
            {
                Logger.Report_Error(E, "Scan_ApplicationSettings\nScanRX");
                if (Problems == null) InitializeProblemObj();
                return Problems;
            }
        }

        private void ScanRegistryKeyForApplicationSettings(RegistryKey baseKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded) return;
            if (baseKey == null) return;
            // A null subKey becomes "", so the base key itself is opened.
            if (subKey == null) subKey = "";
            try
            {
                var regKey = Reg64Utils.OpenRegKey(baseKey, subKey, false);
                if (regKey == null) return;

                foreach (var keyString in regKey.GetSubKeyNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded) break;
                    try
                    {
                        // Set before the subkey is opened, so it still names the key if opening
                        // throws.
                        LastScannedObject = regKey.Name + "\\" + keyString;

                        var subKeyEx = regKey.OpenSubKey(keyString, false);
                        if (Reg64Utils.IsEmptyRegistryKey(subKeyEx))
                            StoreInvalidKey(Section, SStrings.strNoRegKey, regKey, keyString);
                        if (subKeyEx != null) subKeyEx.Close();
                    }
                    catch (Exception E)
                    {
                        // An error on one subkey is logged and the loop carries on with the next.
                        Logger.Report_Error(E, "Scan_ApplicationSettings\nScanRegistryKey");
                    }
                }
                regKey.Close();
            }
            catch (Exception E) { Logger.Report_Error(E, "Scan_ApplicationSettings\nScanRegistryKeyOut"); }
        }
    }
}
