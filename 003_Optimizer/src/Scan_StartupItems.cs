/*
 * Scan pairs each path in RunKeys with HKCU and HKLM, plus HKLM's Wow6432Node copy on a 64-bit OS,
 * and hands each one to ScanRunKey. ScanRunKey reads every value and passes each one whose string
 * command names no existing file to StoreInvalidValue. The results build up in the inherited
 * Problems, which Scan returns. Cancellation and the time limit are checked before each key and
 * each value, so a stopped scan returns what it has stored so far. Errors are logged per value,
 * per key and per scan, so one bad entry does not end the scan.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Optimizer.Localization;
using Optimizer.Utils;

namespace Optimizer
{
    /// <summary>
    /// Checks the start-up entries in the Run and RunOnce keys of HKCU and HKLM (and HKLM's
    /// Wow6432Node view on a 64-bit OS); an entry whose target file is missing is stored as a
    /// registry value, so the fixer deletes that value.
    /// </summary>
    internal sealed class Scan_StartupItems : BaseScanner
    {
        private static readonly string[] RunKeys =
        {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce"
        };

        public override ScanSections Section
        {
            get { return ScanSections.StartUpItems; }
        }

        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_StartupItems -- ScanningStarted");
                // Blocks until any handle in PauseHandles is signalled, so no key is read before
                // then.
                WaitHandle.WaitAny(PauseHandles);
                SetSection(Section);

                foreach (string runKey in RunKeys)
                {
                    ScanRunKey(Registry.CurrentUser, runKey);
                    ScanRunKey(Registry.LocalMachine, runKey);
                    // Example: Software\Microsoft\Windows\CurrentVersion\Run becomes
                    // Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run, where 32-bit
                    // programs' entries sit in the 64-bit view that Reg64Utils opens.
                    if (Reg64Utils.Is64BitOS)
                        ScanRunKey(Registry.LocalMachine, runKey.Replace(@"Software\", @"Software\Wow6432Node\"));
                }

                if (Problems == null)
                    InitializeProblemObj();

                Logger.Log("Scan_StartupItems -- ScanningEnd");
                return Problems;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_StartupItems\nScanRX");
                if (Problems == null)
                    InitializeProblemObj();
                return Problems;
            }
        }

        private void ScanRunKey(RegistryKey baseKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;
            try
            {
                RegistryKeyEx regKey = Reg64Utils.OpenRegKey(baseKey, subKey, false);
                if (regKey == null)
                    return;

                foreach (string valueName in regKey.GetValueNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;
                    try
                    {
                        // The as-cast gives null for values that are not strings, so those values
                        // are skipped along with empty ones.
                        string command = regKey.GetValue(valueName) as string;
                        if (string.IsNullOrEmpty(command))
                            continue;
                        LastScannedObject = valueName + " in " + regKey.Name;

                        if (FileUtils.FileExists(command))
                            continue;

                        // The message names the command and the full value path, e.g.
                        // HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run\Updater.
                        StoreInvalidValue(Section, string.Format(SStrings.strInvalid_FileExt, command, regKey.Name + "\\" + valueName), regKey, valueName, false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "Scan_StartupItems\nScanRunKey");
                    }
                }
                regKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_StartupItems\nScanRunKeyOut");
            }
        }
    }
}
