/*
 * Keeps the set of drivers the user dismissed, persisted in settings as one '|'-joined string. The
 * single instance loads the set on first use, IsDismissed checks it, and Dismiss adds a key and
 * writes the whole set back straight away.
 */
using System;
using System.Collections.Generic;
using ValleMex.UserSettings;
using ValleMex.Utils;

namespace ValleMex.UI.Toasters
{
    public class Dismissed : IDismiss, IDisposable
    {
        private static Dismissed _this;
        private readonly List<string> _dismissed = new List<string>();

        private Dismissed()
        {
            string dismissed = GeneralSettings.GetInstance().DismissedDrivers.Value;
            if (!string.IsNullOrEmpty(dismissed))
            {
                string[] dismissedParts = dismissed.Split('|');
                foreach (string dismissedPart in dismissedParts)
                {
                    _dismissed.Add(dismissedPart);
                }
            }
        }

        public static Dismissed Instance
        {
            get
            {
                if (_this == null)
                {
                    _this = new Dismissed();
                }
                return _this;
            }
        }

        public bool IsDismissed(Scanner.Driver driver)
        {
            try
            {
                // The key is the category's text followed directly by the name with no separator,
                // so a category printing as "A" with name "BC" gives "ABC". Errors, such as a null
                // driver, are logged and answered with false.
                return _dismissed.Contains(string.Concat(driver.Category, driver.Name));
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Dismissed.IsDismissed");
            }
            return false;
        }

        public void Dismiss(Scanner.Driver driver)
        {
            try
            {
                if (!_dismissed.Contains(string.Concat(driver.Category, driver.Name)))
                {
                    _dismissed.Add(string.Concat(driver.Category, driver.Name));
                    // Dispose here only saves, so each new dismissal is persisted at once; a
                    // repeated dismissal writes nothing.
                    Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Dismissed.Dismiss");
            }
        }

        public void Dispose()
        {
            GeneralSettings.GetInstance().DismissedDrivers.Value = String.Join("|", _dismissed.ToArray());
        }
    }
}
