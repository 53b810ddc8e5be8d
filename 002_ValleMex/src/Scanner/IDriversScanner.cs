using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace ValleMex.Scanner
{
    /// <summary>
    /// Contract for the scan-then-fix workflow. Progress is reported through
    /// ProgressChangedEventArgs, not through the ProgressEventArgs type in this namespace.
    /// DetectedDrivers groups drivers by category.
    /// </summary>
    public interface IDriversScanner
    {
        #region Scann Section

        //Last driver scanned on detection phase

        String LastScannedDriverName { get; }

        //Total problem count - Missing and out of date drivers

        Int32 ProblemCount { get; }

        //Total scanned items count
        Int32 ScannedItemsCount { get; }

        //Time Scan Started

        DateTime ScanStartedAt { get; }

        //Time Scan Completed

        DateTime ScanCompletedAt { get; }

        //Tota Scan Time

        TimeSpan ScanTotalTime { get; }

        //List Drivers to Install/Update. Aggregated by Driver Category

        Dictionary<DriverCategory, List<Driver>> DetectedDrivers { get; }

        //Starts all process

        void StartScan();

        //Stops the scanning process

        void StopScan();

        // Pauses all opearions. Either scanning or fixing.

        void PauseScan();

        //Resumes after pausing. Either scanning or fixing.

        void ResumeScan();

        //Fires when the scanning process is complete

        event EventHandler<EventArgs> ScanCompleted;

        //Fires when the scanning process is aborted

        event EventHandler<EventArgs> ScanAborted;

        //Fires when the scanning process begins

        event EventHandler<EventArgs> ScanStarted;

        //Fires to notify precentage and driver scanned completed

        event EventHandler<ProgressChangedEventArgs> ScanProgressCallback;

        #endregion

        #region Fix Section

        //Last driver fixed

        String LastFixedDriver { get; }

        //Total number of drivers fixed

        Int32 FixedDriversCount { get; }

        //Time Fix Process Started

        DateTime FixStartedAt { get; }

        //Time Fix Process Completed

        DateTime FixCompletedAt { get; }

        //Total Time Fix Process
        
        TimeSpan FixTotalTime { get; }

        //Default Image in Case there isn't Landing Page Available. 
       
        String DefaultSystemImage { get; }

        // Stops the Fix Process.

        void StopFix();

        //Starts the fixing process for all stored drivers

        void StartFix();

        /// <summary>
        /// Counterparts of the scan events for the fix phase.
        /// </summary>
        event EventHandler<EventArgs> FixStarted;

        event EventHandler<EventArgs> FixCompleted;

        event EventHandler<EventArgs> FixAborted;

        /// <summary>
        /// The affected driver is passed in DriverEventArgs.EventDriver.
        /// </summary>
        event EventHandler<DriverEventArgs> RebootRequested;

        //Fires to notify precentage and driver fixed completed

        event EventHandler<ProgressChangedEventArgs> FixProgressCallback;

        #endregion Fix Section
    }
}
