/*
 * Builds, once, the absolute paths of the localized HTML pages and help file that the web-based UI
 * loads. It also holds the query strings that pick a settings tab and the element ids of the
 * navigation tabs. The paths are fixed when UIPages is first used, from the startup folder and the
 * language code read at that moment, so a later language change does not alter them.
 */
using System.Windows.Forms;

using ValleMex.Language;
namespace ValleMex.MVP
{
    public static class UIPages
    {
        public static string AppFolderPath,GuiFolderName;
        public static string SystemScan, Settings, About, SupportFile, TrayNotification,Overview,MainContainer,UpdateFromWeb,Home,Optimize;
        
        /// <summary>
        /// Runs once, on first access to any UIPages member, so Presenter.LanguageCode must already
        /// hold its final value by then.
        /// </summary>
        static UIPages()
        {
            AppFolderPath = Application.StartupPath;
            GuiFolderName = "WebUI";
            string language = Presenter.LanguageCode;
            // Each page lives under StartupPath\WebUI\<language>\, for example
            // ...\WebUI\<language>\settings.html, so every language folder must ship the same set of file
            // names.
            Settings = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\settings.html";
            About = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\about.html";
            SupportFile = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\support.chm";
            TrayNotification = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\notification1.html";
            Overview = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\overview.html";
            SystemScan = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\system_scan.html";
            MainContainer = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\main.html";
            Home = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\home.html";
            // Unlike the other pages, this one sits one folder deeper, in a toasters subfolder of
            // the language folder.
            UpdateFromWeb = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\toasters\\updatefromweb.html";
            Optimize = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\optimizer.html";
        }
        public static class SettingsTabs
        {
            /// <summary>
            /// Query strings meant to be appended to the Settings path; for example, Settings +
            /// General ends in settings.html?param1=dataTab3.
            /// </summary>
            public static string ScanAreas = "?param1=dataTab1";
            public static string Scheduler = "?param1=dataTab2";
            public static string General = "?param1=dataTab3";
        }
    }

    public static class Tabs
    {
        public static string SystemScan = "nav_sys_scan";
        public static string Overview = "nav_overview";
        public static string Settings = "nav_settings";
        public static string About = "abouttab";
        public static string Optimize = "nav_optimizer";
        public static string Home = "nav_home";

    }
}
