/*
 * Reports which browser the current user has chosen for http links by matching the ProgId under
 * the user's UrlAssociations key. For the IE ProgId it also reads the installed Internet Explorer
 * version from the machine hive.
 */
using ValleMex.Utils;
using Microsoft.Win32;
using System;

namespace ValleMex.UI.Popups
{
    public static class BrowserInformation
    {
        public enum BrowserApplication
        {
            InternetExplorer7Or8 = 0,
            InternetExplorer9Plus = 1,
            Firefox = 2,
            Chrome = 3,
            Unknown = 4
        }

        /// <summary>
        /// This method Returns the Type of Chosen default Browser by the user
        /// </summary>
        /// <returns>BrowserApplication</returns>
        public static BrowserApplication GetBrowserType()
        {
            // This starting value is also what the catch ends up returning if reading fails before
            // a match, for example when IsIEVersionLessThan9 throws.
            BrowserApplication browserapp = BrowserApplication.InternetExplorer7Or8;
            try
            {
                //registry entry that shows the default browser by the user
                string registrystring = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registrystring))
                {

                    // A missing key, or a missing Progid value below it, means no recorded choice
                    // and is reported as Unknown.
                    if (key == null)
                    {
                        return BrowserApplication.Unknown;
                    }

                    object progIdValue = key.GetValue("Progid");

                    if (progIdValue == null)
                        return BrowserApplication.Unknown;

                    string progId = progIdValue.ToString();
                    // Matching is exact and case-sensitive; any other ProgId gives Unknown.
                    switch (progId)
                    {
                        case "IE.HTTP":
                            return IsIEVersionLessThan9() ? BrowserApplication.InternetExplorer7Or8 : BrowserApplication.InternetExplorer9Plus;

                        case "FirefoxURL":
                            browserapp = BrowserApplication.Firefox;
                            break;

                        case "ChromeHTML":
                            browserapp = BrowserApplication.Chrome;
                            break;

                        default:
                            browserapp = BrowserApplication.Unknown;
                            break;
                    }
                }
            }
            catch(Exception ex) { Logger.Report_Error(ex, "UpdateDrivers.GetBrowserType"); }
            return browserapp;
        }
       
        private static bool IsIEVersionLessThan9()
        {
            string ieversion;
            using (RegistryKey ieKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer"))
                ieversion = (string)ieKey.GetValue("Version");
            // Version compares part by part: "8.0" is below 9.0 and gives true, while "9.0" is
            // equal and gives false.
            Version installedVersion = new Version(ieversion);
            return installedVersion < new Version("9.0");
        }


    }   
}
