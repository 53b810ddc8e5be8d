/*
 * Scan passes the Uninstall path for HKLM, HKCU and, on a 64-bit OS, HKLM's Wow6432Node view to
 * ScanUninstall. ScanUninstall opens the key read-only through Reg64Utils and walks its subkeys,
 * one per installed program. Each subkey is read into a ProgramInfo, and the whole subkey goes to
 * StoreInvalidRegistryKey unless the checks keep it. Scan returns the inherited Problems, calling
 * InitializeProblemObj while it is still null. Cancellation and the time limit are checked before
 * each hive and each entry, and an error on one entry is logged without ending the loop.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Optimizer.Localization;
using Optimizer.Utils;

namespace Optimizer
{
    /// <summary>
    /// Checks the Uninstall keys of HKLM and HKCU (and HKLM's Wow6432Node view on a 64-bit OS):
    /// a visible entry without an uninstall command, or whose uninstaller file is missing, is
    /// stored as a broken key. Windows Installer entries are left alone.
    /// </summary>
    internal sealed class Scan_UninstallEntries : BaseScanner
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public override ScanSections Section
        {
            get { return ScanSections.UninstallEntries; }
        }

        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_UninstallEntries -- ScanningStarted");
                WaitHandle.WaitAny(PauseHandles);
                SetSection(Section);

                ScanUninstall(Registry.LocalMachine, UninstallKey);
                ScanUninstall(Registry.CurrentUser, UninstallKey);
                if (Reg64Utils.Is64BitOS)
                    ScanUninstall(Registry.LocalMachine, UninstallKey.Replace(@"Software\", @"Software\Wow6432Node\"));

                if (Problems == null)
                    InitializeProblemObj();

                Logger.Log("Scan_UninstallEntries -- ScanningEnd");
                return Problems;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_UninstallEntries\nScanRX");
                if (Problems == null)
                    InitializeProblemObj();
                return Problems;
            }
        }

        private void ScanUninstall(RegistryKey baseKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;
            try
            {
                RegistryKeyEx regKey = Reg64Utils.OpenRegKey(baseKey, subKey, false);
                if (regKey == null)
                    return;

                foreach (string entry in regKey.GetSubKeyNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;
                    try
                    {
                        RegistryKeyEx entryKey = regKey.OpenSubKey(entry, false);
                        if (entryKey == null)
                            continue;
                        // This is set after the null check, so it names only subkeys that opened.
                        LastScannedObject = entryKey.Name;

                        ProgramInfo info = new ProgramInfo(entryKey);
                        // Entries marked SystemComponent or WindowsInstaller, or without a
                        // DisplayName, are never stored, however broken they are.
                        if (info.SystemComponent || info.WindowsInstaller || string.IsNullOrEmpty(info.DisplayName))
                            continue;
                        // Traced: an Uninstallable entry whose UninstallString is null falls back
                        // to QuietUninstallString and is kept when that file exists. An entry that
                        // is not Uninstallable is stored whatever its strings say.
                        if (info.Uninstallable && FileUtils.FileExists(info.UninstallString ?? info.QuietUninstallString))
                            continue;
                        StoreInvalidRegistryKey(Section, SStrings.strInvalid_RegKey, entryKey);
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "Scan_UninstallEntries\nScanUninstall");
                    }
                }
                regKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_UninstallEntries\nScanUninstallOut");
            }
        }
    }
}
