/*
 * Builds the absolute paths of three localized HTML pages under the application's WebUI folder,
 * once, in the static constructor on first use. The language is read from the settings only at
 * that moment, so a later language change leaves these paths as they were.
 */
using System.Windows.Forms;
using ValleMex.UserSettings;

namespace ValleMex.Toasters
{
    public static class Toasters
    {
        public static string UpdateDriverFromFolder;
        public static string InstallAvailable;
        public static string UpdatesAvailable;
        public static string LanguageCode;

        static Toasters()
        {

            LanguageCode = GeneralSettings.GetInstance().Language.Value.ToString();

            UpdateDriverFromFolder = Application.StartupPath + @"\WebUI\" + LanguageCode + @"\toasters\updatefromfolder.html";
            InstallAvailable = Application.StartupPath + @"\WebUI\" + LanguageCode + @"\toasters\installavailable.html";
            UpdatesAvailable = Application.StartupPath + @"\WebUI\" + LanguageCode + @"\toasters\UpdatesAvailable.html";
        }

    }
}
