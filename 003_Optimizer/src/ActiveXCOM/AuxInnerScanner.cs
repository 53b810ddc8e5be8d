/*
 * Lists the registry locations that can hold COM class registrations and answers whether a named
 * entry exists in any of them. For a given subkey it builds up to six locations: the merged
 * classes root, the machine and user Classes trees and, on a 64-bit OS, their Wow6432Node forms.
 * ScanSubKeyInAllClassesInRegistry and ScanAllClasses pass each location to a caller-supplied
 * delegate. AllClasses opens the same locations read-only, and the *Exists helpers search those
 * opened keys for a named child. ScanSubKeyInAllClassesInRegistry reads BaseScanner's shared
 * cancel flag once, before its first delegate call.
 */
using Microsoft.Win32;
using Optimizer.Fixer;
using Optimizer.Utils;
using System;
using System.Collections.Generic;

namespace Optimizer.ActiveXCOM
{
    class AuxInnerScanner
    {
        /// <summary>
        /// Callback signature for the per-location walks: it receives one hive and the path under
        /// it, and is called once for each location the enumerators build.
        /// </summary>
        public delegate void ScanDelegate(RegistryKey baseKey, string subKey);

        /// <summary>
        /// Subkey names under a CLSID entry whose default value can name a server file.
        /// InprocServerExists and Scan_ActiveX_COM.ScanServersInRegKey both walk them in this
        /// order.
        /// </summary>
        public static string[] ServerKeyNames = { "InprocServer32", "InprocServer",
                                                 "LocalServer32", "LocalServer",
                                                 "InprocHandler", "InprocHandler32"};

        /// <summary>
        /// Calls scanFunction three times, or six on a 64-bit OS. For example, subKey "CLSID"
        /// yields ClassesRoot CLSID, HKLM SOFTWARE\Classes\CLSID and HKCU SOFTWARE\Classes\CLSID,
        /// then the Wow6432Node forms. The cancel flag is read only before the first call, so each
        /// delegate must check for cancellation itself.
        /// </summary>
        public static void ScanSubKeyInAllClassesInRegistry(ScanDelegate scanFunction, string subKey)
        {
            try
            {
                if (BaseScanner.cancelRequested)
                    return;

                scanFunction(Registry.ClassesRoot, subKey);
                scanFunction(Registry.LocalMachine, @"SOFTWARE\Classes\" + subKey);
                scanFunction(Registry.CurrentUser, @"SOFTWARE\Classes\" + subKey);
                if (Reg64Utils.Is64BitOS)
                {
                    scanFunction(Registry.ClassesRoot, @"Wow6432Node\" + subKey);
                    scanFunction(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Classes\" + subKey);
                    scanFunction(Registry.CurrentUser, @"SOFTWARE\Wow6432Node\Classes\" + subKey);
                }
            }
            catch (Exception ex)
            {
                // An exception from any delegate call skips the remaining calls for this subKey;
                // it is logged and not rethrown.
                Logger.Log(ex + "AuxInnerScanner , ScanSubKeyInAllClassesInRegistry");
            }
        }

        /// <summary>
        /// Opens the same up-to-six locations read-only. After a normal pass the list holds only
        /// keys that opened. If an open throws, the error is reported and whatever was added so far
        /// is returned, nulls included.
        /// </summary>
        public static List<RegistryKeyEx> AllClasses(string subKey)
        {
            List<RegistryKeyEx> classes = new List<RegistryKeyEx>();
            try
            {
                classes.Add(Reg64Utils.OpenRegKey(Registry.ClassesRoot, subKey, false));
                classes.Add(Reg64Utils.OpenRegKey(Registry.LocalMachine, @"Software\Classes\" + subKey, false));
                classes.Add(Reg64Utils.OpenRegKey(Registry.CurrentUser, @"Software\Classes\" + subKey, false));
                if (Reg64Utils.Is64BitOS)
                {
                    classes.Add(Reg64Utils.OpenRegKey(Registry.ClassesRoot, @"Wow6432Node\" + subKey, false));
                    classes.Add(Reg64Utils.OpenRegKey(Registry.LocalMachine, @"Software\Wow6432Node\Classes\" + subKey, false));
                    classes.Add(Reg64Utils.OpenRegKey(Registry.CurrentUser, @"Software\Wow6432Node\Classes\" + subKey, false));
                }
                // Walking backwards keeps the indices of unvisited entries valid while RemoveAt
                // shifts later items down.
                for (int i = classes.Count - 1; i >= 0; i--)
                    if (classes[i] == null)
                        classes.RemoveAt(i);
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "AuxInnerScanner\nAllClasses");
            }
            return classes;
        }

        /// <summary>
        /// Looks for appID as a direct child of any opened AppID root, and the first hit returns
        /// true. Null or empty input returns false without touching the registry.
        /// </summary>
        public static bool AppIDExists(string appID)
        {
            if (string.IsNullOrEmpty(appID))
                return false;

            try
            {
                foreach (RegistryKeyEx appIDs in AllClasses(@"AppID"))
                {
                    if (appIDs == null)
                        continue;
                    try
                    {
                        // A root with no subkeys cannot hold the AppID; the next root is checked.
                        if (appIDs.SubKeyCount < 1)
                            continue;
                        RegistryKeyEx appKey = appIDs.OpenSubKey(appID, false);
                        if (appKey != null)
                            return true;
                    }
                    catch (Exception ex)
                    {
                        // A failure on one root is reported and the loop goes on to the next root
                        // instead of giving up.
                        Logger.Report_Error(ex, "AuxInnerScanner\nAppIDExists");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "AuxInnerScanner\nAppIDExistsOut");
            }
            return false;
        }

        /// <summary>
        /// Same search as AppIDExists, run over the CLSID roots without the subkey-count shortcut.
        /// A clsid found under any one of them counts as existing.
        /// </summary>
        public static bool CLSIDExists(string clsid)
        {
            if (string.IsNullOrEmpty(clsid))
                return false;

            try
            {
                foreach (RegistryKeyEx clsids in AllClasses(@"CLSID"))
                {
                    try
                    {
                        RegistryKeyEx clsidKey = clsids.OpenSubKey(clsid, false);
                        if (clsidKey != null)
                            return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "AuxInnerScanner\nCLSIDExists");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "AuxInnerScanner\nCLSIDExistsOut");
            }
            return false;
        }

        public static bool ProgIDExists(string progID)
        {
            if (string.IsNullOrEmpty(progID))
                return true; //if no ProgID we should say the ProgID exists.

            try
            {
                // An empty subKey makes AllClasses open the class roots themselves, so a ProgID is
                // matched only as a top-level child of those roots.
                foreach (RegistryKeyEx progIDs in AllClasses(""))
                {
                    try
                    {
                        RegistryKeyEx progIDKey = progIDs.OpenSubKey(progID, false);
                        if (progIDKey != null)
                            return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "AuxInnerScanner\nProgIDExists");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "AuxInnerScanner\nProgIDExistsOut");
            }
            return false;
        }

        /// <summary>
        /// Checks the Applications roots for a child named applicationName, with the same
        /// empty-root skip and per-root error handling as AppIDExists.
        /// </summary>
        public static bool ApplicationExists(string applicationName)
        {
            if (string.IsNullOrEmpty(applicationName))
                return false;

            try
            {
                foreach (RegistryKeyEx applications in AllClasses(@"Applications"))
                {
                    if (applications == null)
                        continue;
                    try
                    {
                        if (applications.SubKeyCount < 1)
                            continue;
                        RegistryKeyEx appKey = applications.OpenSubKey(applicationName, false);
                        if (appKey != null)
                            return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Report_Error(ex, "AuxInnerScanner\nAppExists");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "AuxInnerScanner\nAppExistsOut");
            }
            return false;
        }

        /// <summary>
        /// Returns true as soon as any one server subkey of regKey names a file that exists. A null
        /// regKey makes every check false, so the result is false.
        /// </summary>
        public static bool InprocServerExists(RegistryKeyEx regKey)
        {
            foreach (string server in ServerKeyNames)
                if (ServerFileExists(regKey, server))
                    return true;
            return false;
        }

        /// <summary>
        /// Reads the default value of regKey's server subkey as a file path. A missing subkey, a
        /// non-string or empty value, a missing file or an exception all give false.
        /// </summary>
        private static bool ServerFileExists(RegistryKeyEx regKey, string server)
        {
            if (regKey == null)
                return false;

            if (string.IsNullOrEmpty(server))
                return false;

            try
            {
                RegistryKeyEx serverKey = regKey.OpenSubKey(server, false);
                if (serverKey == null)
                    return false;
                string dllPath = serverKey.GetValue("") as string;
                if (string.IsNullOrEmpty(dllPath))
                    return false;
                if (FileUtils.FileExists(dllPath))
                    return true;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "AuxInnerScanner\nInprocServerExists InprocServer");
            }
            return false;
        }

        /// <summary>
        /// The same six-location fan-out as ScanSubKeyInAllClassesInRegistry, but with no cancel
        /// check and no exception handling, so an exception from a delegate propagates to the
        /// caller.
        /// </summary>
        public static void ScanAllClasses(ScanDelegate scanFunction, string subKey)
        {
            scanFunction(Registry.ClassesRoot, subKey);
            scanFunction(Registry.LocalMachine, @"SOFTWARE\Classes\" + subKey);
            scanFunction(Registry.CurrentUser, @"SOFTWARE\Classes\" + subKey);
            if (Reg64Utils.Is64BitOS)
            {
                scanFunction(Registry.ClassesRoot, @"Wow6432Node\" + subKey);
                scanFunction(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Classes\" + subKey);
                scanFunction(Registry.CurrentUser, @"SOFTWARE\Wow6432Node\Classes\" + subKey);
            }
        }
    }
}
