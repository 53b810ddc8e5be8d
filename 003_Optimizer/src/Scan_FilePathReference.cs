/*
 * Checks file-type and class registrations for references to missing files or ProgIDs, and also
 * repairs the open command of a fixed list of entries. Scan first runs
 * ScanShellOpenCommandForDefaultExt, which writes to HKCR. It then walks the classes roots of
 * HKCR, HKLM and HKCU, including their Applications keys and, on 64-bit Windows, their Wow6432Node
 * views. ScanClassesInRegistry sends subkeys that start with a dot to ScanFileExt and sends all
 * others to ScanDefaultIcon and ScanShellOpenCommand. Findings are filed under this scanner's
 * Section in the shared Problems result.
 */
using System;
using System.Threading;
using Optimizer.ActiveXCOM;
using Optimizer.Localization;
using Optimizer.Utils;
using Microsoft.Win32;

namespace Optimizer
{
    internal sealed class Scan_FilePathReference: BaseScanner
    {
        public override ScanSections Section
        {
            get { return ScanSections.FilePathReference; }
        }

        /// <summary>
        /// Does not throw. Errors are reported, and the Problems gathered so far are returned.
        /// </summary>
        public BrokenItems Scan()
        {
            try
            {
                Logger.Log("Scan_FilePathReference -- ScanningStarted");

                WaitHandle.WaitAny(PauseHandles);

                SetSection(Section);

                // The repair runs first because the value it writes, "%1" %*, is exactly one that
                // ScanShellOpenCommand skips, so repaired keys are not flagged afterwards.
                ScanShellOpenCommandForDefaultExt();

                // HKCR is scanned here and its 32-bit view in the 64-bit block below.
                ScanClassesInRegistry(Registry.ClassesRoot, "");

                ScanClassesInRegistry(Registry.LocalMachine, "Software\\Classes");

                ScanClassesInRegistry(Registry.LocalMachine, "Software\\Classes\\Applications");

                ScanClassesInRegistry(Registry.CurrentUser, "Software\\Classes");

                ScanClassesInRegistry(Registry.CurrentUser, "Software\\Classes\\Applications");

                if (Reg64Utils.Is64BitOS)
                {
                    ScanClassesInRegistry(Registry.ClassesRoot, "Wow6432Node");

                    ScanClassesInRegistry(Registry.LocalMachine, "Software\\Wow6432Node\\Classes");

                    ScanClassesInRegistry(Registry.LocalMachine, "Software\\Wow6432Node\\Classes\\Applications");

                    ScanClassesInRegistry(Registry.CurrentUser, "Software\\Wow6432Node\\Classes");

                    ScanClassesInRegistry(Registry.CurrentUser, "Software\\Wow6432Node\\Classes\\Applications");
                }

                if (Problems == null)
                    InitializeProblemObj();

                Logger.Log("Scan_FilePathReference -- ScanningEnd");

                return Problems;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_FilePathReference\nScanRX");

                if (Problems == null)
                    InitializeProblemObj();

                return Problems;
            }
        }

        /// <summary>
        /// Ensures that each entry of Exclusions.DefaultExe_Shell_Open_Command has
        /// HKCR\&lt;entry&gt;\shell\open\command with a default value containing "%1" %*. A missing
        /// key is created, and an empty or different value is overwritten. For example, a value of
        /// "%1" on its own lacks "%1" %* and is replaced, while "%1" %* is left alone. Unlike the
        /// other steps, this changes the registry itself rather than recording a problem.
        /// </summary>
        private void ScanShellOpenCommandForDefaultExt()
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            bool ifNoneExistsCreate = false;

            try
            {
                RegistryKeyEx regKey, regSubKey;
                string strCommand;

                foreach (string ext in Exclusions.DefaultExe_Shell_Open_Command)
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;

                    try
                    {
                        // Reset for each entry so that the decision made for one extension does
                        // not carry over to the next.
                        ifNoneExistsCreate = false;

                        regKey = Reg64Utils.OpenRegKey(RegistryHive.ClassesRoot, string.Format("{0}\\shell\\open\\command", ext));

                        // A null key means the command key is absent, so the whole path is created
                        // from the HKCR root further down.
                        if (regKey == null)
                        {
                            ifNoneExistsCreate = true;
                        }
                        else
                        {
                            strCommand = regKey.GetValue("") as string;

                            if (string.IsNullOrEmpty(strCommand))
                            {
                                ifNoneExistsCreate = true;
                            }
                            else if (!strCommand.Contains("\"%1\" %*") &&
                                strCommand != "\"%1\" %*") //%* is the same as %L
                            {
                                ifNoneExistsCreate = true;
                            }

                            regKey.Close();
                        }

                        if (ifNoneExistsCreate)
                        {
                            if (regKey == null)
                            {
                                regKey = Reg64Utils.OpenRegKey(Registry.ClassesRoot);

                                if (regKey == null)
                                    continue;

                                // The full ext\shell\open\command path is passed to CreateSubKey
                                // on the HKCR root, because none of it may exist yet.
                                regSubKey = regKey.CreateSubKey(string.Format("{0}\\shell\\open\\command", ext), RegistryKeyPermissionCheck.ReadWriteSubTree);

                                if (regSubKey == null)
                                    continue;

                                regSubKey.SetValue("", "\"%1\" %*");

                                regSubKey.Close();
                            }
                            else
                            {
                                // regKey was opened read-only and closed above, so the key is
                                // opened again for writing.
                                regKey = Reg64Utils.OpenRegKey(RegistryHive.ClassesRoot, string.Format("{0}\\shell\\open\\command", ext), true);

                                if (regKey == null)
                                    continue;

                                regKey.SetValue("", "\"%1\" %*");

                                regKey.Close();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, ToString() + "\nScanDefaultShellCommands");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_FilePathReference\nScanDefaultShellCommandsOut");
            }
        }

        /// <summary>
        /// Iterates the direct subkeys of one classes root, skipping '*'. A name starting with a
        /// dot is an extension whose default value should be a ProgID. Any other name is treated as
        /// a class whose DefaultIcon and shell\open\command are checked.
        /// </summary>
        private void ScanClassesInRegistry(RegistryKey baseKey, string subKey)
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

                foreach (string singleSubKey in regKey.GetSubKeyNames())
                {
                    if (CancelScanRequested || ScanDurationExceeded)
                        break;

                    if (singleSubKey == "*") //All Files
                        continue;

                    LastScannedObject = regKey.Name + "\\" + singleSubKey;

                    if (singleSubKey[0] == '.')
                        ScanFileExt(regKey, singleSubKey);
                    else
                    {
                        ScanDefaultIcon(regKey, singleSubKey);

                        ScanShellOpenCommand(regKey, singleSubKey);
                    }
                }

                regKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_FilePathReference\nScanClassesOut");
            }
        }

        /// <summary>
        /// Reads the extension's default value as a ProgID, and an empty default means there is no
        /// association to check. When ProgIDExists returns false, the extension key itself is
        /// recorded; for example, .abc with a default of abcfile is recorded if abcfile is not a
        /// known ProgID.
        /// </summary>
        private void ScanFileExt(RegistryKeyEx baseKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            try
            {
                RegistryKeyEx regKey = baseKey.OpenSubKey(subKey);

                if (regKey == null)
                    return;

                string progID = regKey.GetValue("") as string;

                if (string.IsNullOrEmpty(progID))
                    return;

                if (!AuxInnerScanner.ProgIDExists(progID))
                    StoreInvalidRegistryKey(Section, SStrings.strMissing_ProgID, regKey);

                regKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_FilePathReference\nScanFileExt");
            }
        }

        /// <summary>
        /// Checks the default value of &lt;class&gt;\DefaultIcon with FileUtils.IconExists. On
        /// failure only the DefaultIcon subkey is recorded, not the class.
        /// </summary>
        private void ScanDefaultIcon(RegistryKeyEx regKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            try
            {
                RegistryKeyEx regSubKey = regKey.OpenSubKey(string.Format("{0}\\DefaultIcon", subKey));

                if (regSubKey == null)
                    return;

                string defaultIcon = regSubKey.GetValue("") as string;

                if (string.IsNullOrEmpty(defaultIcon))
                    return;

                if (!FileUtils.IconExists(defaultIcon))
                    StoreInvalidRegistryKey(Section, SStrings.strInvalid_File, regSubKey);

                regSubKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_FilePathReference\nScanDefaultIcon");
            }
        }

        /// <summary>
        /// Extracts a file name from the default value of &lt;class&gt;\shell\open\command with
        /// FileUtils.ParseFileNameExclude, and records nothing when that yields no name. When the
        /// file does not exist, the class key, reopened from regKey, is recorded rather than the
        /// command subkey.
        /// </summary>
        private void ScanShellOpenCommand(RegistryKeyEx regKey, string subKey)
        {
            if (CancelScanRequested || ScanDurationExceeded)
                return;

            try
            {
                RegistryKeyEx regSubKey = regKey.OpenSubKey(string.Format("{0}\\shell\\open\\command", subKey));

                if (regSubKey == null)
                    return;

                string command = regSubKey.GetValue("") as string;

                if (string.IsNullOrEmpty(command))
                    return;

                if (command == "\"%1\" %*" || command == "\"%1\" /S") //"%1" %*: I saw while scanning a value like this for Windows.ScreenSaver.
                    return;                                          //"%1" /S: Seems that Windows ChangeLog adds some sort of legacy compatibility where whenever "%1" /S exists it is automatically launched as a ScreenSaver.

                string filename = FileUtils.ParseFileNameExclude(command);


                if (string.IsNullOrEmpty(filename))
                    return;

                if (!FileUtils.FileExists(filename))
                    StoreInvalidRegistryKey(Section, SStrings.strInvalid_File, regKey.OpenSubKey(subKey));

                regSubKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scan_FilePathReference\nDefaultIcon");
            }
        }
    }

}
