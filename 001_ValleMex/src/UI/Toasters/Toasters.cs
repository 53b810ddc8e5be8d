/*
 * Declares two driver notice contracts: one records and checks whether a driver was dismissed, the
 * other shows tray balloons and install or update notices, handing the clicked driver back through
 * a callback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ValleMex.Scanner;
using ValleMex.Utils;

namespace ValleMex.UI.Toasters
{
    interface IDismiss
    {
        bool IsDismissed(Driver driver);
        void Dismiss(Driver driver);
    }

    interface IToasters
    {
        void SetNotifyIcon(NotifyIcon notify);
        void ShowBalloon(string deviceUniqueId);
        void ShowInstallAvailable(Driver driver, Action<Driver> installClickedAction);
        void ShowUpdatesAvailable(List<Driver> drivers, Action<Driver> updateClicked);

    }
}
