/*
 * Carries event data: a progress percentage, or the Driver an event concerns.
 */
using System;

namespace ValleMex.Scanner
{
    public class ProgressEventArgs : EventArgs
    {
        public Int32 Percentage{ get; set; }
    }

    public class DriverEventArgs : EventArgs
    {
        public Driver EventDriver { get; set; }
    }
}
