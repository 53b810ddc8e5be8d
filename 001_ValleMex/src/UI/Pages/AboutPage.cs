/*
 * Fills the About page shown in the main view's frame. InitPage must run first to store the view,
 * license and presenter. After that, Load sends the license state and version as JSON, and
 * PageClicked turns the page's button numbers into presenter calls or opened links. Each completed
 * license validation reloads the page, so it follows license changes.
 */
#region Import
using System;
using ValleMex.Licensing;
using ValleMex.MVP;
using ValleMex.Utils;
using ValleMex.Trackers;
using JetBrains.Annotations;
using Newtonsoft.Json;
#endregion

namespace ValleMex.UI.Pages
{
    public class AboutPage
    {
        #region Private Consts
        private const string Domain = "About";
        private const string AboutModel = "AboutModel";
        private const string SetMethod = "set";
        #endregion

        #region Members and Data Structures
        public class AboutData
        {
            /// <summary>
            /// True only for LicenseStatus.Valid; every other status reads as unregistered.
            /// </summary>
            public bool IsRegistered;
            public string ExpiryDate;
            public string SubscriptionType;
            public string ProductVersion;
        }

        public enum Buttons
        {
            GoToHomePage,
            GetLicenseKey,
            EulaLink,
            PrivacyLink,
            UninstallLink,
        }

        /// <summary>
        /// Single instance, created on the first GetInstance call. All the state it works on lives
        /// in the static fields below, so the instance only carries the methods.
        /// </summary>
        private static AboutPage _this;

        private AboutPage()
        {
        }

        #endregion

        #region Public Methods

        private static IMainView _view;
        private static License _license;
        private static Presenter _presenter;

        public static void InitPage([NotNull] IMainView view, [NotNull] License license, Presenter presenter)
        {
            _view = view;
            _license = license;
            _presenter = presenter;
            // After every validation the handler reloads the page through GetInstance, which
            // creates the instance if none exists yet.
            _license.ValidateComplete += check =>
                                             {
                                                 GetInstance().Load();
                                             };
        }

        public static bool IsInitialized
        {
            // Checks only the view; the license and presenter are not looked at.
            get { return _view != null; }
        }

        public static AboutPage GetInstance()
        {
            if (_this==null)
            {
                _this = new AboutPage();
            }
            return _this;
        }

        public void Load()
        {
            // Needs InitPage first, since _license and _view are dereferenced. The expiry keeps
            // only the date part, as month/day/year with two-digit month and day; the "/" in a
            // .NET custom format becomes the current culture's date separator.
            var aboutData = new AboutData()
                                {
                                    IsRegistered = _license.Status == LicenseStatus.Valid,
                                    ExpiryDate = _license.ExpirationDate.Date.ToString("MM/dd/yyyy"),
                                    SubscriptionType = _license.Type.ToString(),
                                    ProductVersion = Logger.ApplicationVersion
                                };

            string jsonString = JsonConvert.SerializeObject(aboutData);
            _view.InvokeObjectMethodOnIFrameDomain(Domain, AboutModel, SetMethod, jsonString);
        }

        public void PageClicked(Buttons Button)
        {
            // Numbers with no matching member do nothing. Only GetLicenseKey and GoToHomePage use
            // the stored presenter; the three links go through the static browser helper.
            switch (Button)
            {
                    case Buttons.GetLicenseKey:
                    _presenter.RegisterNowButtonClicked(ImageTypeOnCart.SystemImage);
                    break;

                case Buttons.GoToHomePage:
                    _presenter.OpenProductPage();
                    break;

                case Buttons.EulaLink:
                    Presenter.OpenUrlInBrowser(Links.EulaLink);
                    break;

                case Buttons.PrivacyLink:
                    Presenter.OpenUrlInBrowser(Links.PrivacyLink);
                    break;

                case Buttons.UninstallLink:
                    Presenter.OpenUrlInBrowser(Links.UninstallLink);
                    break;
                 }
        }
        #endregion
    }
}
