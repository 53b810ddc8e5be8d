using System;
using System.Reflection;

namespace ValleMex.Trackers
{
    /// <summary>
    /// Has no instance members. Everything is a constant or static.
    /// </summary>
    public struct Links
    {
        public const string AffiliateId = "YOUR_AFFILIATE_ID";
        public const string JenkinsBuildNumber = "16";
        public const string BaseLogUrl = "https://track.example";
        /// <summary>
        /// Read once at type initialization from the executing assembly's version, e.g. 1.0.0.0.
        /// </summary>
        public static string BuildVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        #region Trackers Used By the Product
        /// <summary>
        /// Every base URL already carries a query string, so whatever is appended extends it. The
        /// affiliate code is fixed at compile time.
        /// </summary>
        private const string Register = "https://track.example/leads/tracker-action.jsp?leadTrackerId=8393&affCode=YOUR_AFFILIATE_ID"; // Track Register Click
        private const string Download = "https://track.example/leads/tracker-action.jsp?leadTrackerId=8903&affCode=YOUR_AFFILIATE_ID"; // Track Download Click

        private const string ProductPage = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9249&affCode=YOUR_AFFILIATE_ID"; // Track Product Page Click
        private const string SupportPage = "https://track.example/leads/tracker-action.jsp?leadTrackerId=8893&affCode=YOUR_AFFILIATE_ID"; // Track Support Page Click

        /// <summary>
        /// From here on, most trackers carry unique=true in the query, unlike Register, Download
        /// and the page trackers.
        /// </summary>
        private const string LogUrl = "https://track.example/leads/tracker-action.jsp?leadTrackerId=8913&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track H357 Log
        private const string ReportUrl = "https://track.example/leads/driversproduct/system_install.jsp?leadDefinitionId=1723&leadTrackerId=8883&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track H357 Report

        private const string ScanStart = "https://track.example/leads/tracker-action.jsp?leadTrackerId=8843&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Scan Start Click
        private const string ScanCompleted = "https://track.example/leads/tracker-action.jsp?leadTrackerId=8853&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Scan Completed 
        private const string Repair = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9039&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Repair Button Click
        private const string Quit = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9049&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Quit Button Click
        private const string IncompleteScan = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9059&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Incomplete Scan
        private const string Details = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9069&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Details Page Clcik

        private const string FirstScanLaunch = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9079&unique=true&affCode=YOUR_AFFILIATE_ID"; // Teack First SCan Launch 

        /// <summary>
        /// Uses tracker-hit.jsp with trackerId and no affCode, unlike the other trackers.
        /// </summary>
        private const string RegComplete = "https://track.example/leads/tracker-hit.jsp?trackerId=8433"; // Track reg completed

        private const string MicrosoftUrl = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9369&affCode=YOUR_AFFILIATE_ID"; // Track Microsoft in checkbox
        private const string EulaUrl = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9083&affCode=YOUR_AFFILIATE_ID"; // Track EULA Clicked
        private const string PrivacyUrl = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9089&affCode=YOUR_AFFILIATE_ID"; // Track privacy policy clicked
        private const string UninstallUrl = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9263&affCode=YOUR_AFFILIATE_ID"; // Track unsinstall clicked

        private const string BugReport = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9099&affCode=YOUR_AFFILIATE_ID"; // TRack Bug Report Clicked

        private const string ToasterDisplay = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9609&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Update Toasters Displayed
        private const string ToasterClick =   "https://track.example/leads/tracker-action.jsp?leadTrackerId=9619&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track update Toasters clicked
        private const string ToasterDismiss = "https://track.example/leads/tracker-action.jsp?leadTrackerId=9629&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Update toasters dismissed

        // Optimizer Update Delete button click and SpeedUp button Click
        private const string OptimizerDeleteBtnClick = "https://track.example/leads/tracker-action.jsp?leadTrackerId=10413&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Optimizer Update Delete button click 
        private const string OptimizerOneClickSpeedUpBtnClick = "https://track.example/leads/tracker-action.jsp?leadTrackerId=10423&unique=true&affCode=YOUR_AFFILIATE_ID"; // Track Optimizer One click speed up button click



        /// <summary>
        /// Register, Log and Report append the UUID and click id. Product, Support and Bug Report
        /// use the support-and-product variant. All the others append the action description and
        /// click id.
        /// </summary>
        public static string RegisterTracker
        {
            get { return Register + Utils.Logger.UUIDAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string DownloadTracker
        {
            get { return Download + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }
        public static string ProductPageTracker
        {
            get { return ProductPage + Utils.Logger.UUIDAndClickIdWithParamNameForSupportandProduct + "&buildVersion=" + BuildVersion; }
        }
        public static string SupportPageTracker
        {
            get { return SupportPage + Utils.Logger.UUIDAndClickIdWithParamNameForSupportandProduct + "&buildVersion=" + BuildVersion; }
        }

        public static string BugReportPageTracker
        {
            get { return BugReport + Utils.Logger.UUIDAndClickIdWithParamNameForSupportandProduct + "&buildVersion=" + BuildVersion; }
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
            get { return RegComplete + Utils.Logger.ActDescAndClickIdWithParamName + "&buildVersion=" + BuildVersion; }
        }

        /// <summary>
        /// These four links return the base URL alone, with no Logger fragment and no buildVersion.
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
