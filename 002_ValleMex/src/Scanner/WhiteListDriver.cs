/*
 * A value type that pairs a Windows id with two date strings; default(WhiteListDriver) leaves all
 * three fields null.
 */
using System;

namespace ValleMex.Scanner
{
    public struct WhiteListDriver
    {
        public String WinId;
        public String InstallDate;
        public String NewDriverDate;

        public WhiteListDriver(String winId, String installDate, String newDriverDate)
        {
            WinId = winId;
            InstallDate = installDate;
            NewDriverDate = newDriverDate;
        }
    }
}
