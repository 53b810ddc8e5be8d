/*
 * Toaster offering a single driver. The driver is serialized as the page's model, and the owner is
 * told through onShow as soon as construction ends. The page's buttons map to install, close, or
 * dismiss-and-close, and the two public events let the owner react.
 */
#region Import

using System;
using ValleMex.Scanner;
using ValleMex.Trackers;
using ValleMex.Utils;
using DriverScanner = ValleMex.Scanner.DriversScanner;
using JetBrains.Annotations;
using Newtonsoft.Json;

    #endregion

namespace ValleMex.Toasters
{
    internal class InstallAvailable : BaseToaster
    {
        #region Buttons Enum
        /// <summary>
        /// Members take the values 0, 1 and 2 in order, which must match the button numbers the
        /// page sends. Any other number matches no case and is ignored.
        /// </summary>
        private enum Buttons
        {
            InstallNow,
            NotNow,
            Dismiss
        }
        #endregion

        #region Members and CTOR
        public event Action<Driver> InstallNowClicked;

        public event Action<Driver> DismissClicked;

        private readonly Driver _currDriver;
        private readonly Action<BaseToaster> _onShow;
        private readonly Action _onHide;

        public InstallAvailable([NotNull] Driver driver, Action<BaseToaster> onShow, Action onHide)
            : base(ValleMex.Toasters.Toasters.InstallAvailable, 300,250)
        {
            JsonData = JsonConvert.SerializeObject(driver);
            ObjectName = "InstallAvailableModel";
            _currDriver = driver;
            _onShow = onShow;
            _onHide = onHide;
            // Called last, after every field is set. The manager attaches its handlers only after
            // the constructor returns, which is why both events are null-checked.
            _onShow(this);
        }
        #endregion

        #region Event Handlers

        protected override void ButtonClicked(int button, string jsonData)
        {
            try
            {
                switch ((Buttons) button)
                {
                    case Buttons.InstallNow:
                        if (InstallNowClicked != null)
                        {
                            // Install leaves the toaster open; the manager closes it later, when a
                            // fix completes.
                            InstallNowClicked(_currDriver);
                        }
                        break;

                    case Buttons.NotNow:
                        Hide();
                        // _onHide lets the owner forget this toaster, so its next check finds none
                        // visible.
                        _onHide();
                        break;

                    case Buttons.Dismiss:
                        if (DismissClicked != null)
                        {
                            DismissClicked(_currDriver);
                        }
                        Hide();
                        _onHide();
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception from any handler is logged here and not passed on to the form.
                Logger.Report_Error(ex, "Toasters.InstallAvailable.ButtonClicked");
            }
        }

        #endregion
    }
}
