/*
 * Scans COM class registrations for references to things that no longer exist. Scan waits out a
 * pause, then hands ScanCLSIDKey, ScanAppIDs and ScanClasses to AuxInnerScanner, which calls each
 * once per class-root location. ScanCLSIDKey visits every CLSID entry and checks three things: a
 * named AppID that no root holds, a DefaultIcon whose file is missing, and server subkeys whose
 * file is missing. Each failed check is stored through BaseScanner as a broken registry key.
 * ScanAppIDs and ScanClasses walk their keys and report errors, but store nothing.
 */
using System;
using Optimizer.ActiveXCOM;
using Microsoft.Win32;
using Optimizer.Utils;
using Optimizer.Localization;
using System.Threading;

namespace Optimizer
{
    class Scan_ActiveX_COM : BaseScanner
    {
        public override ScanSections Section
        {
            get { return ScanSections.ActiveXComObjects; }
        }

        /// <summary>
        /// Returns this scanner's problem list. It returns null if cancelled before starting, and
        /// still returns a list after an exception.
        /// </summary>
        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_ActiveX_COM -- ScanningStarted");
                // Blocks while the scanners are paused, before any registry work begins.
                WaitHandle.WaitAny(PauseHandles);

                if (cancelRequested)
                    return null;

                // Sets the shared ActiveSection before the walks begin.
                SetSection(Section);

                AuxInnerScanner.ScanSubKeyInAllClassesInRegistry(ScanCLSIDKey, "CLSID");
                AuxInnerScanner.ScanSubKeyInAllClassesInRegistry(ScanAppIDs, "AppID");
                AuxInnerScanner.ScanSubKeyInAllClassesInRegistry(ScanClasses, "");

                if (Problems == null)
                    InitializeProblemObj();

                Logger.Log("Scan_ActiveX_COM -- ScanningEnd");
                return Problems;

            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "Scan_ActiveX_COM\nScanRX");
                if (Problems == null)
                    InitializeProblemObj();
                return Problems;
            }
        }

        /// <summary>
        /// This method goes through all the CLSID entries in the registry, trying to find entries where the
        /// DLL referenced by the "InProcServer" key does not exist.
        /// </summary>
        private void ScanCLSIDKey(RegistryKey baseKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            if (baseKey == null)
                return;

            if (subKey == null)
                subKey = "";

            try
            {
                // subKey is, for example, "CLSID" or "SOFTWARE\Classes\CLSID" under the hive that
                // AuxInnerScanner passes in.
                RegistryKeyEx clsidKey = Reg64Utils.OpenRegKey(baseKey, subKey, false);
                if (clsidKey == null)
                    return;

                foreach (string clsid in clsidKey.GetSubKeyNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;
                    try
                    {
                        RegistryKeyEx classKey = clsidKey.OpenSubKey(clsid, false);
                        if (classKey == null)
                            continue;

                        // This assignment can block while paused, and it counts one scanned item.
                        LastScannedObject = classKey.Name;

                        // The three checks run in this order on the same open key, which is closed
                        // only after all three have run.
                        ScanAppIDInRegKey(classKey);
                        ScanDefaultIconInRegKey(classKey);
                        ScanServersInRegKey(classKey);
                        classKey.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(ex + "Scan_ActiveX_COM\n ScanCLSIDKey");
                    }
                }
                clsidKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Log(ex + "Scan_ActiveX_COM\n ScanCLSIDKey");
            }
        }

        /// <summary>
        /// Only entries that name an AppID are checked. The CLSID entry itself is stored if no
        /// AppID root holds that id.
        /// </summary>
        private void ScanAppIDInRegKey(RegistryKeyEx regKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;
            try
            {
                string appID = regKey.GetValue("AppID") as string;
                if (string.IsNullOrEmpty(appID))
                    return;
				
                if (!AuxInnerScanner.AppIDExists(appID))
                    StoreInvalidRegistryKey(Section, SStrings.strMissing_AppID, regKey);

            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_ActiveX_COM\nScanAppIDInRegKey");
            }
        }

        private void ScanServersInRegKey(RegistryKeyEx regKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            // Tries each name in ServerKeyNames. A missing subkey moves on to the next name, but a
            // server subkey with an empty default value ends the loop for this entry.
            foreach (string key in AuxInnerScanner.ServerKeyNames)
            {
                if (CancelScanRequested) break;
                if (ScanDurationExceeded) return;
                try
                {
                    RegistryKeyEx serverKey = regKey.OpenSubKey(key, false);
                    if (serverKey == null)
                        continue;
                    LastScannedObject = serverKey.ToString();
                    string dllPath = serverKey.GetValue("") as string;
                    if (string.IsNullOrEmpty(dllPath))
                        break;
                    // The server subkey, not the CLSID entry, is what gets stored when its file is
                    // missing.
                    if (!FileUtils.FileExists(dllPath))
                        StoreInvalidRegistryKey(Section, SStrings.strInvalid_RegKey, serverKey);
                    serverKey.Close();
                }
                catch (Exception ex)
                {
                    Logger.Report_Error(ex, "Scan_ActiveX_COM\nScanSectorsInRegKey");
                }
            }
        }

        private void ScanDefaultIconInRegKey(RegistryKeyEx regKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;
            try
            {
                RegistryKeyEx iconKey = regKey.OpenSubKey("DefaultIcon", false);
                if (iconKey == null)
                    return;
                LastScannedObject = iconKey.ToString();
                string iconPath = iconKey.GetValue("") as string;
                if (string.IsNullOrEmpty(iconPath))
                    return;
                // The raw default value is passed to FileUtils.IconExists, and the DefaultIcon
                // subkey itself is stored when that check fails.
                if (!FileUtils.IconExists(iconPath))
                    StoreInvalidRegistryKey(Section, SStrings.strInvalid_File, iconKey);
                iconKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_ActiveX_COM\nScanDefaultIconInRegKey");
            }
        }

        /// <summary>
        /// Reads the AppID value of each child of an AppID root; a root with no children is
        /// skipped.
        /// </summary>
        private void ScanAppIDs(RegistryKey baseKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            if (baseKey == null)
                return;

            if (subKey == null)
                subKey = "";

            try
            {
                RegistryKeyEx regKey = Reg64Utils.OpenRegKey(baseKey, subKey, false);
                if (regKey == null)
                    return;
                if (regKey.SubKeyCount < 1)
                    return;
                foreach (string key in regKey.GetSubKeyNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;
                    try
                    {
                        RegistryKeyEx appKey = regKey.OpenSubKey(key, false);
                        if (appKey == null)
                            continue;
                        string appID = appKey.GetValue("AppID") as string;
                        if (string.IsNullOrEmpty(appID))
                            continue;
                        appKey.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "Scan_ActiveX_COM\nScanAppIDs");
                    }
                }
                regKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_ActiveX_COM\nScanAppIDs");
            }
        }

        /// <summary>
        /// Walks every top-level class name under the roots, passing over names that contain '*'
        /// but do not start with '.'. An empty name throws on className[0], and the inner catch
        /// reports it.
        /// </summary>
        private void ScanClasses(RegistryKey baseKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            if (baseKey == null)
                return;

            if (subKey == null)
                subKey = "";

            try
            {
                RegistryKeyEx classesKey = Reg64Utils.OpenRegKey(baseKey, subKey, false);
                if (classesKey == null)
                    return;

                foreach (string className in classesKey.GetSubKeyNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;
                    try
                    {
                        if (className[0] != '.' && className.Contains("*"))
                            continue;
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "Scan_ActiveX_COM\nScanClasses");
                    }
                }
                classesKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_ActiveX_COM\nScanClasses");
            }
        }
    }
}
