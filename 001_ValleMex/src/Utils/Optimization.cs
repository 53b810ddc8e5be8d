/*
 * Holds two helpers for the environment: one ensures a per-user browser emulation value exists for
 * ValleMex.exe in the registry, and the other returns the Program Files folder that holds 32-bit
 * programs on either kind of Windows.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace ValleMex.Utils
{
    class Optimization
    {
        /// <summary>
        /// Writes the emulation value for ValleMex.exe under HKCU only when it is missing. An
        /// existing value is never overwritten.
        /// </summary>
        public static void SetIE8EmulationMode()
        {
            string appName = "ValleMex.exe";

            string IE8Emulation = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
            var featureControlKey = Registry.CurrentUser.OpenSubKey(IE8Emulation, true);

            if (featureControlKey == null)
            {
                featureControlKey = Registry.CurrentUser.CreateSubKey(IE8Emulation);
                // With RegistryValueKind.DWord the string "8000" is stored as the integer 8000 in
                // decimal.
                featureControlKey.SetValue(appName, "8000", RegistryValueKind.DWord);
                featureControlKey.Close();
                return;
            }

            if (featureControlKey.GetValue(appName) == null)
            {
                //Force IE8 11001 IE11 Mode .NET 4+ else NET 4- 11000
                featureControlKey.SetValue(appName, "8000", RegistryValueKind.DWord);
            }
            featureControlKey.Close();
        }

        public static string ProgramFilesx86()
        {
            // An 8-byte pointer means a 64-bit process, and a set PROCESSOR_ARCHITEW6432 means a
            // 32-bit process on 64-bit Windows; either way the x86 folder exists.
            if (8 == IntPtr.Size || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            // On 32-bit Windows ProgramFiles is the only such folder.
            return Environment.GetEnvironmentVariable("ProgramFiles");
        }
    }
}
