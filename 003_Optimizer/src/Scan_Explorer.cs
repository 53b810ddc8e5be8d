/*
 * Finds broken Explorer and Internet Explorer registrations and records them as problems for the
 * Explorer section. Scan runs four passes in order: browser helper objects, toolbars, extensions
 * and the file extension keys under Explorer\FileExts. Each pass probes the same path under HKLM
 * and HKCU, in both the native view and Wow6432Node. Every helper checks CancelScanRequested and
 * ScanDurationExceeded first and stops early if either is set, and the item loops set
 * LastScannedObject before testing an item. Findings go through StoreInvalidRegistryKey or
 * StoreInvalidValue into the Problems result that Scan returns.
 */
using System;
using System.Threading;
using Optimizer.ActiveXCOM;
using Optimizer.Localization;
using Optimizer.Utils;
using Microsoft.Win32;

namespace Optimizer
{
    /// <summary>
    /// Each scan helper is guarded, so a cancel or timeout ends the work quietly and Scan still
    /// returns whatever was recorded up to that point.
    /// </summary>
    public sealed class Scan_Explorer: BaseScanner
    {
        /// <summary>
        /// Section is passed to SetSection and to every Store call, so every item found here is
        /// filed under the Explorer section.
        /// </summary>
        public override ScanSections Section
        {
            get { return ScanSections.Explorer; }
        }

        /// <summary>
        /// Does not throw. Any exception that escapes the passes is reported, and the partial
        /// Problems result is returned just as a normal one would be.
        /// </summary>
        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_Explorer -- ScanningStarted");

                // Blocks until any handle in PauseHandles is signalled, so this section does not
                // start until one of them is set.
                WaitHandle.WaitAny(PauseHandles);

                SetSection(Section);

                // The four passes are independent and each catches its own errors, so a failure in
                // one does not stop the later ones from running.
                ScanBrowserHelperObjects();

                ScanIEToolbars();

                ScanIEExtensions();

                ScanExplorerFileExt();

                // InitializeProblemObj is called so that the returned Problems is set up even when
                // no pass stored anything.
                if (Problems == null)
                    InitializeProblemObj();

                Logger.Log("Scan_Explorer -- ScanningEnd");

                return Problems;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_Explorer\nScanRX");

                // The same check runs on the error path, so a failed scan returns the same kind of
                // result as an empty one.
                if (Problems == null)
                    InitializeProblemObj();

                return Problems;
            }
        }

        /// <summary>
        /// Each subkey name under Browser Helper Objects is treated as a CLSID and checked in all
        /// four hive and view combinations.
        /// </summary>
        private void ScanBrowserHelperObjects()
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            scanBrowserHelperObjects(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\explorer\\Browser Helper Objects");

            scanBrowserHelperObjects(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\explorer\\Browser Helper Objects");

            scanBrowserHelperObjects(Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\explorer\\Browser Helper Objects");

            scanBrowserHelperObjects(Registry.CurrentUser, "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\explorer\\Browser Helper Objects");
        }

        private void scanBrowserHelperObjects(RegistryKey baseKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            if (baseKey == null)
                return;

            if (subKey == null)
                subKey = "";

            try
            {
                RegistryKeyEx regKey = Reg64Utils.OpenRegKey(baseKey, subKey);

                // A null key means the path does not exist in this hive or view, so the call
                // returns without recording anything.
                if (regKey == null)
                    return;

                RegistryKeyEx regSubKey;

                // When AuxInnerScanner.CLSIDExists rejects a subkey's name, the whole subkey is
                // recorded as a missing CLSID.
                foreach (string clsid in regKey.GetSubKeyNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;

                    // The inner try means one unreadable subkey is logged and skipped while the
                    // loop goes on to the rest.
                    try
                    {
                        regSubKey = regKey.OpenSubKey(clsid);

                        if (regSubKey == null)
                            continue;

                        // LastScannedObject is updated before the check, so it names the key being
                        // tested while the check runs.
                        LastScannedObject = regSubKey.Name;

                        if (!AuxInnerScanner.CLSIDExists(clsid))
                            this.StoreInvalidRegistryKey(Section, SStrings.strMissing_CLSID, regSubKey);

                        regSubKey.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "Scan_Explorer\nScanBHO");
                    }
                }

                regKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_Explorer\nScanBHOOut");
            }
        }

        /// <summary>
        /// Toolbars are read as values, not subkeys, under the Toolbar key, and each value name is
        /// taken as the toolbar's identifier.
        /// </summary>
        private void ScanIEToolbars()
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            scanIEToolbars(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Internet Explorer\\Toolbar");

            scanIEToolbars(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\Microsoft\\Internet Explorer\\Toolbar");

            scanIEToolbars(Registry.CurrentUser, "SOFTWARE\\Microsoft\\Internet Explorer\\Toolbar");

            scanIEToolbars(Registry.CurrentUser, "SOFTWARE\\Wow6432Node\\Microsoft\\Internet Explorer\\Toolbar");
        }

        private void scanIEToolbars(RegistryKey baseKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            if (baseKey == null)
                return;

            if (subKey == null)
                subKey = "";

            try
            {
                RegistryKeyEx regKey = Reg64Utils.OpenRegKey(baseKey, subKey);

                if (regKey == null)
                    return;

                // Each value name is judged by IEToolbarIsValid. An invalid one is recorded as a
                // single value on regKey rather than as the whole key, so only that entry is
                // listed.
                foreach (string guid in regKey.GetValueNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;

                    LastScannedObject = guid + " in " + regKey.Name;

                    if (!IEToolbarIsValid(guid))
                        this.StoreInvalidValue(Section, SStrings.strInvalid_IEToolbar, regKey, guid, false);
                }

                regKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_Explorer\nScanIEToolbarsOut");
            }
        }

        /// <summary>
        /// Each subkey of Extensions is one extension registration, and ValidateExplorerExt checks
        /// its values.
        /// </summary>
        private void ScanIEExtensions()
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            scanIEExtensions(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Internet Explorer\\Extensions");

            scanIEExtensions(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\Microsoft\\Internet Explorer\\Extensions");

            scanIEExtensions(Registry.CurrentUser, "SOFTWARE\\Microsoft\\Internet Explorer\\Extensions");

            scanIEExtensions(Registry.CurrentUser, "SOFTWARE\\Wow6432Node\\Microsoft\\Internet Explorer\\Extensions");
        }

        private void scanIEExtensions(RegistryKey baseKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            if (baseKey == null)
                return;

            if (subKey == null)
                subKey = "";

            try
            {
                RegistryKeyEx regKey = Reg64Utils.OpenRegKey(baseKey, subKey);

                if (regKey == null)
                    return;

                RegistryKeyEx regSubKey;

                foreach (string name in regKey.GetSubKeyNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;

                    try
                    {
                        regSubKey = regKey.OpenSubKey(name);

                        if (regSubKey == null)
                            continue;

                        LastScannedObject = regSubKey.ToString();

                        ValidateExplorerExt(regSubKey);

                        regSubKey.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "Scan_Explorer\nScanIEExtensions");
                    }
                }

                regKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_Explorer\nScanIEExtensionsOut");
            }
        }

        /// <summary>
        /// Examines the per-extension entries under Explorer\FileExts in all four hive and view
        /// combinations.
        /// </summary>
        private void ScanExplorerFileExt()
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            scanExplorerFileExt(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts");

            scanExplorerFileExt(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts");

            scanExplorerFileExt(Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts");

            scanExplorerFileExt(Registry.CurrentUser, "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts");
        }

        private void scanExplorerFileExt(RegistryKey baseKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            if (baseKey == null)
                return;

            if (subKey == null)
                subKey = "";

            try
            {
                RegistryKeyEx regKey = Reg64Utils.OpenRegKey(baseKey, subKey);

                if (regKey == null)
                    return;

                RegistryKeyEx regSubKey;

                foreach (string ext in regKey.GetSubKeyNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;

                    try
                    {
                        // Only subkeys whose name starts with a dot are extensions. Any other name
                        // is skipped before it is opened.
                        if (ext[0] != '.')
                            continue;

                        regSubKey = regKey.OpenSubKey(ext);

                        if (regSubKey == null)
                            continue;

                        LastScannedObject = regSubKey.Name;

                        // ValidateFileExt decides whether this extension is broken and may also
                        // record individual missing ProgID or application values beneath it.
                        ValidateFileExt(regSubKey);

                        regSubKey.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "Scan_Explorer\nScanIEFileExt");
                    }
                }

                regKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_Explorer\nScanIEFileExtOut");
            }
        }

        /// <summary>
        /// Checks the values of one extension key. HotIcon, Icon and Exec must name an existing
        /// file, and ClsidExtension must name a registered CLSID. Any failing value flags the whole
        /// extension key.
        /// </summary>
        private void ValidateExplorerExt(RegistryKeyEx regKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            if (regKey == null)
                return;

            try
            {
                ScanValue(regKey, "HotIcon", ValueKind.File);

                ScanValue(regKey, "Icon", ValueKind.File);

                ScanValue(regKey, "Exec", ValueKind.File);

                ScanValue(regKey, "ClsidExtension", ValueKind.CLSID);
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_Explorer\nValidateFileExtOut");
            }
        }

        /// <summary>
        /// Tells ScanValue how to interpret a value's data.
        /// </summary>
        private enum ValueKind
        {
            File,
            CLSID,
            AppID
        };

        /// <summary>
        /// A missing value and a non-string value both become null through the as cast, and either
        /// counts as nothing to check. When a check fails, regKey as a whole is recorded, not the
        /// single value.
        /// </summary>
        private void ScanValue(RegistryKeyEx regKey, string valueName, ValueKind type)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            if (regKey == null)
                return;

            if (valueName == null)
                valueName = "";

            try
            {
                string valueData = regKey.GetValue(valueName) as string;

                if (string.IsNullOrEmpty(valueData))
                    return;

                switch (type)
                {
                    case ValueKind.CLSID:
                    
                        if (!AuxInnerScanner.CLSIDExists(valueData))
                            StoreInvalidRegistryKey(Section, SStrings.strMissing_CLSID, regKey);
                    
                        break;
                    case ValueKind.File:

                        if (!FileUtils.IconExists(valueData))
                            StoreInvalidRegistryKey(Section, SStrings.strInvalid_File, regKey);

                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_ActiveX_COM\nScanX");
            }
        }

        private void ValidateFileExt(RegistryKeyEx regKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            try
            {
                // A UserChoice subkey counts as a valid association, so the key is closed and
                // nothing else is examined.
                RegistryKeyEx userChoice = regKey.OpenSubKey("UserChoice");
                if (userChoice != null) //Case-insensitive
                {
                    userChoice.Close();
                    return;
                }

                // Both helpers always run before the decision, so missing OpenWithList entries are
                // recorded even when a valid ProgID was already found.
                bool progIDExists = IEProgIDExists(regKey);
                
                bool appExists = IEAppExists(regKey); 

                /*********************************************************
                * Broken if ALL such criteria are true
                * */
                if (!progIDExists && !appExists)
                    StoreInvalidRegistryKey(Section, SStrings.strInvalid_FileExt, regKey);
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_Explorer\nValidateFileExtOut");
            }
        }

        /// <summary>
        /// Returns true as soon as one value name under OpenWithProgids is a known ProgID. Names
        /// examined before that match are each recorded as missing ProgIDs, and names after it are
        /// not examined. For example, with names A, B and C where only B exists, A is recorded and
        /// C is never checked. On cancel or timeout it returns true, so the caller does not flag an
        /// extension whose check was cut short.
        /// </summary>
        private bool IEProgIDExists(RegistryKeyEx regKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return true;

            try
            {
                RegistryKeyEx regSubKey = regKey.OpenSubKey("OpenWithProgids");

                // No OpenWithProgids key means there is no ProgID to rely on, which counts as not
                // existing.
                if (regSubKey == null)
                    return false;

                foreach (string progID in regSubKey.GetValueNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                    {
                        regSubKey.Close();
                        return true;
                    }

                    try
                    {
                        if (AuxInnerScanner.ProgIDExists(progID))
                        {
                            regSubKey.Close();
                            return true;
                        }

                        this.StoreInvalidValue(Section, SStrings.strMissing_ProgID, regSubKey, progID, false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "Scan_Explorer\nIEProgIDExists");
                    }
                }

                regSubKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_Explorer\nIEProgIDExistsOut");
            }

            // Reached when no ProgID matched or when an error occurred.
            return false;
        }

        /// <summary>
        /// Works like IEProgIDExists but on OpenWithList, testing each value's data with
        /// AuxInnerScanner.ApplicationExists. Entries tested before the first match are recorded as
        /// missing apps. A cancel inside the loop breaks out and the method returns false, whereas
        /// the early check returns true.
        /// </summary>
        private bool IEAppExists(RegistryKeyEx regKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return true;

            try
            {
                RegistryKeyEx regSubKey = regKey.OpenSubKey("OpenWithList");

                if (regSubKey == null)
                    return false;

                foreach (string valueName in regSubKey.GetValueNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;

                    // MRUList is skipped so that only the application entries are tested.
                    if (valueName == "MRUList")
                        continue;

                    string valueAppFile = regSubKey.GetValue(valueName) as string;

                    if (string.IsNullOrEmpty(valueAppFile))
                        continue;

                    if (AuxInnerScanner.ApplicationExists(valueAppFile))
                    {
                        regSubKey.Close();
                        return true;
                    }

                    this.StoreInvalidValue(Section, SStrings.strMissing_App, regSubKey, valueName, false);
                }

                regSubKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_Explorer\nValidateFileExt OpenWithList");
            }

            return false;
        }

        /// <summary>
        /// Returns true on cancel or timeout, so no toolbar is flagged by a check that did not run.
        /// An empty name is invalid. A name lacking either brace is not treated as a CLSID and is
        /// accepted as it is. A braced name must pass CLSIDExists and then have an in-process
        /// server under one of the CLSID locations below; otherwise, or on error, the result is
        /// false.
        /// </summary>
        private bool IEToolbarIsValid(string guid)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return true;

            if (string.IsNullOrEmpty(guid))
                return false;

            try
            {
                if (!guid.Contains("{") || !guid.Contains("}")) //CLSID Must have Braces
                    return true;

                if (!AuxInnerScanner.CLSIDExists(guid))
                    return false;


                //NormalComponentRegistration - BaseKey: HKCR
                if (AuxInnerScanner.InprocServerExists(Reg64Utils.OpenRegKey(Registry.ClassesRoot, "CLSID\\" + guid)) ||
                    AuxInnerScanner.InprocServerExists(Reg64Utils.OpenRegKey(Registry.LocalMachine, "Software\\Classes\\CLSID\\" + guid)) ||
                    AuxInnerScanner.InprocServerExists(Reg64Utils.OpenRegKey(Registry.CurrentUser, "Software\\Classes\\CLSID\\" + guid)))
                    return true;



                // On 64-bit Windows the Wow6432Node CLSID locations are also tried, so a toolbar
                // that is registered only in the 32-bit view still counts as valid.
                if (Reg64Utils.Is64BitOS)
                {
                    //Wow6432Node\\Classes - BaseKey: HKCR
                    if (AuxInnerScanner.InprocServerExists(Reg64Utils.OpenRegKey(Registry.ClassesRoot, "Wow6432Node\\CLSID\\" + guid)) ||
                        AuxInnerScanner.InprocServerExists(Reg64Utils.OpenRegKey(Registry.LocalMachine, "Software\\Wow6432Node\\Classes\\CLSID\\" + guid)) ||
                        AuxInnerScanner.InprocServerExists(Reg64Utils.OpenRegKey(Registry.CurrentUser, "Software\\Wow6432Node\\Classes\\CLSID\\" + guid)))
                        return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_Explorer\nIEToolbarIsValidOut");
            }

            return false;
        }

    }
}
