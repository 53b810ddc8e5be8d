/*
 * Toaster listing several drivers. The whole list is serialized as the page's model, and each
 * button click carries an index into the kept list. Dismissing or hiding entries shrinks that
 * list, and once it is empty the toaster closes and tells the owner through onHide.
 */
#region Import

using System;
using System.Collections.Generic;
using ValleMex.Scanner;
using ValleMex.Trackers;
using ValleMex.Utils;
using JetBrains.Annotations;
using Newtonsoft.Json;

    #endregion

namespace ValleMex.Toasters
{
    internal class UpdatesAvailable : BaseToaster
    {
        #region Buttons Enum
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

        /// <summary>
        /// Holds the very list passed in, not a copy. The manager passes a list it built with
        /// FindAll, so removals here affect only this toaster.
        /// </summary>
        private readonly List<Driver> _currList;
        private readonly Action<BaseToaster> _onShow;
        private readonly Action _onHide;
        
        public class ModelData
        {
            public string DeviceName;
            public string DeviceImage;
        }

        public UpdatesAvailable([NotNull] List<Driver> drivers, Action<BaseToaster> onShow, Action onHide)
            :base(ValleMex.Toasters.Toasters.UpdatesAvailable,528,385)
        {
            JsonData = JsonConvert.SerializeObject(drivers);
            ObjectName = "UpdatesAvailableModel";
            _currList = drivers;
            _onShow = onShow;
            _onHide = onHide;
            _onShow(this);
        }
        #endregion

        #region Event Handlers

        protected override void ButtonClicked(int button, string jsonData)
        {
            try
            {
                // jsonData holds the clicked row as text, e.g. "2" picks the third driver. Text
                // that is not a number, or an index out of range, throws and ends in the catch
                // below with nothing done.
                int driverIndex = Convert.ToInt16(jsonData);
                Driver driver = _currList[driverIndex];
                switch ((Buttons) button)
                {
                    case Buttons.InstallNow:
                        if (InstallNowClicked != null)
                        {
                            Logger.Report_Custom("Toaster- click Update button", Links.ToasterClickTracker);
                            InstallNowClicked(driver);
                        }
                        break;

                    case Buttons.NotNow:
                        Hide();
                        _onHide();
                        break;

                    case Buttons.Dismiss:
                        if (DismissClicked != null)
                        {
                            Logger.Report_Custom("Toaster- click Dismiss button", Links.ToasterDismissTracker);
                            DismissClicked(driver);
                        }
                        // Removal shifts later entries down by one, so after a dismiss the page's
                        // indexes must refer to the shortened list. Unlike NotNow, dismiss closes
                        // the toaster only when this was the last driver.
                        _currList.RemoveAt(driverIndex);
                        HideToasterIfNoMoreUpdatesAvailable();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Toasters.UpdatesAvailable.ButtonClicked");
            }
        }

        #endregion

        /// <summary>
        /// Hide the Toaster if no more "updates available" exist (because of install or hiding).
        /// </summary>
        private void HideToasterIfNoMoreUpdatesAvailable()
        {
            if (_currList.Count == 0)
            {
                Hide();
                _onHide();
            }
        }

        public void HideDriver(Driver driver)
        {
            // The page is told to drop the driver first, and then List.Remove takes it out of the
            // list by Equals. A driver not in the list leaves the count unchanged, but the
            // emptiness check still runs.
            InvokeJsMethod("hideDriver",JsonConvert.SerializeObject(driver));
            _currList.Remove(driver);
            HideToasterIfNoMoreUpdatesAvailable();

        }
    }
}
