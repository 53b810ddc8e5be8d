/*
 * Assembles the tracking URLs that the program reports events to. Every URL starts from
 * BaseLogUrl, which comes from a persisted setting read once when the type is first touched. Most
 * public properties rebuild their URL on each read by appending one of three Logger-supplied
 * parameter strings and the assembly's build version. The Eula, Privacy, Microsoft and Uninstall
 * links return their base string unchanged. Static initializers run in textual order, so the base
 * must stay declared above the strings that use it.
 */
using System;
using System.Reflection;

namespace ValleMex.Trackers
{
    /// <summary>
    /// Has only constants and static members; an instance carries no data.
    /// </summary>
    public struct Links
    {
        /// <summary>
        /// The tracker query strings below spell the affiliate text out literally, so editing this
        /// constant alone does not change them.
        /// </summary>
        public const string AffiliateId = "YOUR_AFFILIATE_ID";
        public const string JenkinsBuildNumber = "16";
        /// <summary>
        /// Base address of every URL below: the setting Trackers/BaseLogUrl in settings.xml, read
        /// once when Links is first used; empty or missing means the maker's server.
        /// </summary>
        private static readonly string BaseLogUrlSetting = new Settings.PersistentValue("BaseLogUrl", "Trackers", "https://track.example").Value;
        /// <summary>
        /// An empty or missing setting falls back to the default host. Otherwise trailing slashes
        /// are trimmed so the "/leads/..." paths appended below don't produce a double slash; a
        /// setting ending in "//" loses both. This field must stay below BaseLogUrlSetting, because
        /// static initializers run top to bottom and a field declared later would still be null
        /// here.
        /// </summary>
        public static readonly string BaseLogUrl = string.IsNullOrEmpty(BaseLogUrlSetting) ? "https://track.example" : BaseLogUrlSetting.TrimEnd('/');
        /// <summary>
        /// Read once at type initialization. Version.ToString gives all four dotted parts, and
        /// every suffixed tracker appends that as buildVersion.
        /// </summary>
        public static string BuildVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        #region Trackers Used By the Product
        /// <summary>
        /// These fields are built once from BaseLogUrl at type initialization. If they were
        /// declared above BaseLogUrl, it would still be null, and the concatenation would leave
        /// only the path and query.
        /// </summary>
        private static readonly string Register = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=8393&affCode=YOUR_AFFILIATE_ID"; // Track Register Click
        private static readonly string Download = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=8903&affCode=YOUR_AFFILIATE_ID"; // Track Download Click

        private static readonly string ProductPage = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9249&affCode=YOUR_AFFILIATE_ID"; // Track Product Page Click
        private static readonly string SupportPage = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=8893&affCode=YOUR_AFFILIATE_ID"; // Track Support Page Click

        /// <summary>
        /// Like the scan, toaster and optimizer trackers, this one carries unique=true, which the
        /// register, download, page and link trackers do not; the flag is passed to the server as
        /// is.
        /// </summary>
        private static readonly string LogUrl = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=8913&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track H357 Log
        private static readonly string ReportUrl = BaseLogUrl + "/leads/driversproduct/system_install.jsp?leadDefinitionId=1723&leadTrackerId=8883&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track H357 Report

        private static readonly string ScanStart = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=8843&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Scan Start Click
        private static readonly string ScanCompleted = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=8853&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Scan Completed 
        private static readonly string Repair = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9039&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Repair Button Click
        private static readonly string Quit = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9049&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Quit Button Click
        private static readonly string IncompleteScan = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9059&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Incomplete Scan
        private static readonly string Details = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9069&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Details Page Clcik

        private static readonly string FirstScanLaunch = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9079&unique=true&affCode=YOUR_AFFILIATE_ID"; // Teack First SCan Launch 

        /// <summary>
        /// Unlike the rest, this uses tracker-hit.jsp with a trackerId parameter and no affiliate
        /// code. RegCompletedTracker still appends the same suffix as the action trackers.
        /// </summary>
        private static readonly string RegComplete = BaseLogUrl + "/leads/tracker-hit.jsp?trackerId=8433"; // Track reg completed

        private static readonly string MicrosoftUrl = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9369&affCode=YOUR_AFFILIATE_ID"; // Track Microsoft in checkbox
        private static readonly string EulaUrl = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9083&affCode=YOUR_AFFILIATE_ID"; // Track EULA Clicked
        private static readonly string PrivacyUrl = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9089&affCode=YOUR_AFFILIATE_ID"; // Track privacy policy clicked
        private static readonly string UninstallUrl = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9263&affCode=YOUR_AFFILIATE_ID"; // Track unsinstall clicked

        private static readonly string BugReport = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9099&affCode=YOUR_AFFILIATE_ID"; // TRack Bug Report Clicked

        private static readonly string ToasterDisplay = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9609&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Update Toasters Displayed
        private static readonly string ToasterClick =   BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9619&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track update Toasters clicked
        private static readonly string ToasterDismiss = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=9629&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Update toasters dismissed

        // Optimizer Update Delete button click and SpeedUp button Click
        private static readonly string OptimizerDeleteBtnClick = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=10413&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Optimizer Update Delete button click 
        private static readonly string OptimizerOneClickSpeedUpBtnClick = BaseLogUrl + "/leads/tracker-action.jsp?leadTrackerId=10423&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Optimizer One click speed up button click



        /// <summary>
        /// Tracker properties are recomputed on every read, so they pick up whatever Utils.Logger
        /// returns at that moment rather than a value fixed at startup. This one and the log and
        /// report trackers use the UUID form of the suffix.
        /// </summary>
        public static string RegisterTracker
        {
            get { return Register + Utils.Logger.UUIDAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string DownloadTracker
        {
            // Download, together with the scan, repair, quit, details, first-launch,
            // registration-complete, toaster and optimizer trackers, appends the ActDesc suffix
            // instead.
            get { return Download + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string ProductPageTracker
        {
            // The product, support and bug report pages share the support-and-product variant of
            // the UUID suffix.
            get { return ProductPage + Utils.Logger.UUIDAndClickIdWithParamNameForSupportAndProduct + "&buildVersion=" + BuildVersion; }
        }
        public static string SupportPageTracker
        {
            get { return SupportPage + Utils.Logger.UUIDAndClickIdWithParamNameForSupportAndProduct + "&buildVersion=" + BuildVersion; }
        }

        public static string BugReportPageTracker
        {
            get { return BugReport + Utils.Logger.UUIDAndClickIdWithParamNameForSupportAndProduct + "&buildVersion=" + BuildVersion; }
        }


        public static string LogUrlTracker
        {
            get { return LogUrl + Utils.Logger.UUIDAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string ReportUrlTracker
        {
            get { return ReportUrl + Utils.Logger.UUIDAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string ScanStartTracker
        {
            get { return ScanStart + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string RepairTracker
        {
            get { return Repair + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string QuitTracker
        {
            get { return Quit + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string ScanCompletedTracker
        {
            get { return ScanCompleted + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string IncompleteScanTracker
        {
            get { return IncompleteScan + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string DetailsTracker
        {
            get { return Details + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string FirstScanLaunchTracker
        {
            get { return FirstScanLaunch + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string RegCompletedTracker
        {
            // The result is tracker-hit.jsp?trackerId=..., then the Logger suffix, then
            // "&buildVersion=" and the version.
            get { return RegComplete + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }

        /// <summary>
        /// These four links return the stored string as is, with no Logger suffix and no build
        /// version.
        /// </summary>
        public static string MicrosoftLink
        {
            get { return MicrosoftUrl; }
        }
        public static string EulaLink
        {
            get { return EulaUrl; }
        }
        public static string PrivacyLink
        {
            get { return PrivacyUrl; }
        }
        public static string UninstallLink
        {
            get { return UninstallUrl; }
        }
        public static string ToasterDisplayTracker
        {
            // Display, click and dismiss of the update toasters each report to a separate tracker,
            // all with the ActDesc suffix.
            get { return ToasterDisplay + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }

        }

        public static string ToasterClickTracker
        {
            get { return ToasterClick + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }

        }
        public static string ToasterDismissTracker
        {
            get { return ToasterDismiss + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }

        }

        //Optimizer Update Delete button click and SpeedUp button Click
        public static string OptimizerDeleteBtnClickTracker
        {
            get { return OptimizerDeleteBtnClick + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }

        public static string OptimizerOneClickSpeedUpBtnClickTracker
        {
            get { return OptimizerOneClickSpeedUpBtnClick + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }



        #endregion
    }
}
