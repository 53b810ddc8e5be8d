/*
 * Drives the feedback popup. After InitPage, each fix the scanner completes shows the
 * install-feedback state for the driver last clicked on the scan page. Load can show any state
 * directly, and DriverFeedback looks a driver up by category and name before passing the user's
 * rating and comment to the scanner.
 */
#region Imports
using System;
using ValleMex.Licensing;
using ValleMex.MVP;
using ValleMex.Scanner;
using JetBrains.Annotations;
using Newtonsoft.Json;
using DriverScanner = ValleMex.Scanner.DriversScanner;

    #endregion

namespace ValleMex.UI.Popups
{
    class Feedback
    {
        #region Private Consts
        private const string Domain = "Popups";
        private const string FeedbackModel = "FeedbackModel";
        private const string SetMethod = "set";
        private const string HideMethod = "hide";
        #endregion

        #region Members and Data Structures
        private class ViewModel
        {
            [UsedImplicitly] public Driver Driver;
            /// <summary>
            /// Newtonsoft writes enums as numbers unless told otherwise, so the page gets State as
            /// 0 to 3 in declaration order, e.g. ReportProblemFeedback as 3.
            /// </summary>
            [UsedImplicitly] public States State;
        }

        public enum States
        {
            InstallFeedback,
            SuccessfulInstallThanks,
            FailedInstallThanks, 
            ReportProblemFeedback,
        }  

        #endregion

        private static IMainView _view;
        private static DriverScanner _scanner;

        public static void InitPage(IMainView view, DriverScanner scanner, Presenter presenter, ILicense license)
        {
            _view = view;
            _scanner = scanner;
            _scanner.FixCompleted += OnFixCompleted;
        }

        private static void OnFixCompleted(object sender, EventArgs e)
        {
            // Whatever LastClickedDriver holds when the fix completes is sent, including null.
            Load(States.InstallFeedback, Pages.SystemScan.LastClickedDriver);
        }

      


        public static void Load(States state, Driver driver = null)
        {

            ViewModel viewModel = new ViewModel()
                                      {
                                          Driver = driver,
                                          State = state
                                      };

            string jsonString = JsonConvert.SerializeObject(viewModel);
            _view.InvokeObjectMethodOnDomain(Domain, FeedbackModel, SetMethod, jsonString);
        }

        public static void DriverFeedback(string name, string category, DriverFeedbackType feedbackType, string comment)
        {
            // category arrives as the category's numeric value in text, e.g. "3". Find returns the
            // first driver whose name is exactly equal, or null when none matches, and that null
            // goes on to the scanner unchanged.
            Driver foundDriver = _scanner.DetectedDrivers[(DriverCategory) Convert.ToInt16(category)].Find(
                driver => driver.Name == name);
            _scanner.DriverFeedback(foundDriver, feedbackType, comment);
        }
    }
}
