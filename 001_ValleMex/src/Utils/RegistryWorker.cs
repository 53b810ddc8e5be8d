/*
 * Looks up three identifiers (UID, click ID and sub-source) through a fallback chain. It reads the
 * named value under Software\AppName in LocalMachine, then in CurrentUser if LocalMachine has no
 * key, then the copy kept in GeneralSettings, and finally a fixed test constant or empty string. A
 * value found in the registry is written into settings, so later lookups still find it there if
 * the key disappears. Each getter catches any exception, reports it through Notifier.DebugError
 * and returns a fixed value.
 */
using Microsoft.Win32;

namespace ValleMex.Utils
{
    public class RegistryWorker
    {

        /// <summary>
        /// Forms the key path, e.g. Software\NorleZoDW.
        /// </summary>
        static string AppName = "NorleZoDW";
        /// <summary>
        /// Returned when no UID is found anywhere or when the lookup throws.
        /// </summary>
        static string test_UUID = "Test-vfj9tb-tevjg-jkh87dh";
        static string test_ClickID = "752108711";
        static string test_subSource = "-1";

        public static string GetUID()
        {
            try
            {
                string uid = "";

                ValleMex.UserSettings.GeneralSettings settings =
                    ValleMex.UserSettings.GeneralSettings.GetInstance();

                // Opened read-only. CurrentUser is tried only when the LocalMachine key cannot be
                // opened, not when it opens but lacks the value.
                RegistryKeyEx key = Reg64Utils.OpenRegKey(RegistryHive.LocalMachine, string.Format("Software\\{0}", AppName), false);
                if (key == null)
                {
                    key = Reg64Utils.OpenRegKey(RegistryHive.CurrentUser, string.Format("Software\\{0}", AppName), false);
                }
                if (key != null)
                {
                    // The as cast gives null for non-string values such as a DWORD, so those fall
                    // through to the settings copy.
                    uid = key.GetValue("UID") as string;
                    if (!string.IsNullOrEmpty(uid))
                    {
                        // Braces are stripped, e.g. "{AB-12}" becomes "AB-12", matching how
                        // Program treats the -UID= switch.
                        uid = uid.Replace("{", "").Replace("}", "");
                        settings.UUID.Value = uid;
                    }
                }

                if (string.IsNullOrEmpty(uid))
                {
                    uid = settings.UUID.Value;
                }

                // Reached when neither the registry nor settings holds a UID.
                if (string.IsNullOrEmpty(uid))
                {
                    return test_UUID;
                }

                return uid;
            }
            catch (System.Exception ex)
            {
                Notifier.DebugError(ex);
            }
            return test_UUID;
        }

        public static string GetClickID()
        {
            try
            {

                string clickID = "";

                ValleMex.UserSettings.GeneralSettings settings =
                    ValleMex.UserSettings.GeneralSettings.GetInstance();

                RegistryKeyEx key = Reg64Utils.OpenRegKey(RegistryHive.LocalMachine, string.Format("Software\\{0}", AppName), false);
                if (key == null)
                {
                    key = Reg64Utils.OpenRegKey(RegistryHive.CurrentUser, string.Format("Software\\{0}", AppName), false);
                }
                if (key != null)
                {
                    // Unlike the UID, the click ID is stored in settings as read, without
                    // stripping braces.
                    clickID = key.GetValue("ClickID") as string;
                    if (!string.IsNullOrEmpty(clickID))
                    {
                        settings.ClickID.Value = clickID;
                    }
                }

                if (string.IsNullOrEmpty(clickID))
                {
                    clickID = settings.ClickID.Value;
                }

                if (string.IsNullOrEmpty(clickID))
                {
                    // The fixed click ID is returned both here and when the lookup throws.
                    return test_ClickID;
                }

                return clickID;
            }
            catch (System.Exception ex)
            {
                Notifier.DebugError(ex);
            }
            return test_ClickID;
        }

        public static string GetSubSource()
        {
            try
            {

                string subSource = "";

                ValleMex.UserSettings.GeneralSettings settings =
                    ValleMex.UserSettings.GeneralSettings.GetInstance();

                RegistryKeyEx key = Reg64Utils.OpenRegKey(RegistryHive.LocalMachine, string.Format("Software\\{0}", AppName), false);
                if (key == null)
                {
                    key = Reg64Utils.OpenRegKey(RegistryHive.CurrentUser, string.Format("Software\\{0}", AppName), false);
                }

                if (key != null)
                {
                    subSource = key.GetValue("SubSource") as string;
                    if (subSource != null && subSource != "")
                    {
                        settings.SubSource.Value = subSource;
                    }
                }

                if (subSource == null || subSource == "")
                {
                    subSource = settings.SubSource.Value;

                }

                if (subSource == null || subSource == "")
                {
                    // Unlike the other getters, an empty result here comes back as an empty string
                    // rather than a test constant.
                    return "";
                }

                return subSource;
            }
            catch (System.Exception ex)
            {
                Notifier.DebugError(ex);

            }
            return test_UUID;
        }
    }

}
