/*
 * Looks under HKLM for registry entries that point at paths that no longer exist, in two areas:
 * the Installer\Folders value names, which are tested as directories, and the App Paths subkeys,
 * which are tested as files. Each area is scanned in the native view and, on a 64-bit OS, again
 * under Wow6432Node. Scan runs the folder pass and then the App Paths pass, and returns the
 * Problems object that both passes add to. Each loop checks the cancel and time-limit flags again
 * for every entry. An exception on one entry is logged and the loop moves on to the next.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading;
using Optimizer.Utils;
using Optimizer.Localization;

namespace Optimizer
{
    public sealed class Scan_ApplicationPaths : BaseScanner
    {
        public override ScanSections Section { get { return ScanSections.ApplicationPaths; } }

        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_ApplicationPaths -- ScanningStarted");
                // Blocks until one of the pause handles is signaled, so a paused scan does not
                // start; the cancel flag is read only after this wait returns.
                WaitHandle.WaitAny(PauseHandles);
                if (cancelRequested) return null;
                SetSection(Section);

                ScanInstallFolders();
                ScanAppPaths();

                // Problems can still be null when nothing invalid was stored, so it is created
                // here and callers get an object rather than null.
                if (Problems == null) InitializeProblemObj();

                Logger.Log("Scan_ApplicationPaths -- ScanningEnd");
                return Problems;
            }
            catch (Exception E)
            {
                Logger.Report_Error(E, "Scan_ApplicationPaths\nScanRX");
                // On an exception, whatever was recorded before the failure is still returned.
                if (Problems == null) InitializeProblemObj();
                return Problems;
            }
        }

        private void ScanInstallFolders()
        {
            if (CancelScanRequested || ScanDurationExceeded) return;
            // First scan os bit version
            scanInstallFolders(@"Software\Microsoft\Windows\CurrentVersion\Installer\Folders");
            // Now scan other os bit version
            if (Reg64Utils.Is64BitOS) scanInstallFolders(@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Installer\Folders");
        }

        private void scanInstallFolders(string sKey)
        {
            if (CancelScanRequested || ScanDurationExceeded) return;
            if (string.IsNullOrEmpty(sKey)) return;
            try
            {
                var mainKey = Reg64Utils.OpenRegKey(Registry.LocalMachine, sKey, false);
                if (mainKey == null) return;

                // Under Installer\Folders the folder paths are the value names, not the value
                // data, so each name itself is checked as a directory.
                foreach (var folderPath in mainKey.GetValueNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded) break;
                    try
                    {
                        LastScannedObject = folderPath;
                        // A name that is not an existing directory is recorded as an invalid value
                        // of mainKey.
                        if (!FileUtils.DirectoryExists(folderPath)) StoreInvalidValue(Section, SStrings.strInvalid_File, mainKey, folderPath, false);
                    }
                    catch (Exception E) { Logger.Report_Error(E, "Scan_ApplicationPaths\nscanInstallFolders"); }
                }
                mainKey.Close();
            }
            catch (Exception E) { Logger.Report_Error(E, "Scan_ApplicationPaths\nscanInstallFoldersOut"); }
        }

        private void ScanAppPaths()
        {
            if (CancelScanRequested || ScanDurationExceeded) return;
            // First scan os bit version
            scanAppPaths(@"Software\Microsoft\Windows\CurrentVersion\App Paths");
            // Now scan other os bit version
            if (Reg64Utils.Is64BitOS) scanAppPaths(@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths");
        }

        private void scanAppPaths(string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded) return;
            if (string.IsNullOrEmpty(subKey)) return;
            try
            {
                var regKey = Reg64Utils.OpenRegKey(Registry.LocalMachine, subKey, false);
                if (regKey == null) return;

                foreach (var keyString in regKey.GetSubKeyNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded) break;
                    try
                    {
                        // Excluded key names are skipped before the subkey is even opened.
                        if (Exclusions.IsExclusion_Registry(keyString)) continue;

                        var rKey = regKey.OpenSubKey(keyString, false);
                        if (rKey == null) continue;
                        LastScannedObject = rKey.Name;

                        // Pass App Paths entries that are set to install only for the current user, we are not interested in them.
                        if (Convert.ToInt32(rKey.GetValue("BlockOnTSNonInstallMode")) == 1) { rKey.Close(); continue; }

                        // The empty value name reads the key's default value, which is checked as
                        // a full file path first.
                        var filePath = rKey.GetValue("") as String;
                        if (!String.IsNullOrEmpty(filePath) && FileUtils.FileExists(filePath)) { rKey.Close(); continue; }

                        var folder = rKey.GetValue("Path") as String;
                        // Fallback check: the Path folder joined with the key name, for example
                        // Path "C:\Tools" and key "app.exe" are checked as "C:\Tools\app.exe".
                        if (!String.IsNullOrEmpty(folder) && FileUtils.FileExists(FileUtils.PathCombine(folder, keyString))) { rKey.Close(); continue; }

                        // Reached only when neither the default value nor Path plus key name gives
                        // an existing file, which includes the case where both are empty; the
                        // whole key is recorded.
                        StoreInvalidRegistryKey(Section, SStrings.strInvalid_File, rKey);
                        rKey.Close();
                    }
                    catch (Exception E) { Logger.Report_Error(E, "Scan_ApplicationPaths\nscanAppPaths"); }
                }
                regKey.Close();
            }
            catch (Exception E) { Logger.Report_Error(E, "Scan_ApplicationPaths\nscanAppPathsOut"); }
        }
    }
}
