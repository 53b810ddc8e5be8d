using System;
using System.ComponentModel;
using Optimizer;

namespace ValleMex.Optimizer
{
    /// <summary>
    /// Contract for a scanner that reports the scan-and-fix workflow through timing properties and
    /// events; progress events carry percentage and state via ProgressChangedEventArgs.
    /// </summary>
    public interface IOptimizerScanner
    {
        void GetProblemSection(string CurrentSection);
        
        string LastScannedDriverName { get; }

        // Defines the scanning start time
        DateTime ScanStartedAt { get; }

        // Defines the scanning completion time
        DateTime ScanCompletedAt { get; }

        // Defines the scanning total time
        TimeSpan ScanTotalTime { get; }

        // Start the scanning
        void StartScan(ScanSections sections);

        // Stops the scanning
        void StopScan();

        // Pauses the scanning
        void PauseScan();

        // Resumes the scanning
        void ResumeScan();

        // Scanning has been completed
        event EventHandler<EventArgs> ScanCompleted;

        // Scanning has been stopped
        event EventHandler<EventArgs> ScanAborted;

        // Scanning has been started
        event EventHandler<EventArgs> ScanStarted;

        // Scanning goes further
        event EventHandler<ProgressChangedEventArgs> ScanProgressCallback;

        // Defines the fixing start time
        DateTime FixStartedAt { get; }

        // Defines the fixing completion time
        DateTime FixCompletedAt { get; }

        // Defines the fixing total time
        TimeSpan FixTotalTime { get; }

        // Stops the fixing
        void StopFix();

        // Starts the fixing
        void StartFix();

        // Fixing has been started
        event EventHandler<EventArgs> FixStarted;

        // Fixing has been completed
        event EventHandler<EventArgs> FixCompleted;

        // Fixing has been aborted
        event EventHandler<EventArgs> FixAborted;

        // Fixing goes further
        event EventHandler<ProgressChangedEventArgs> FixProgressCallback;
    }

    /// <summary>
    /// Lifecycle states of a scanner; the spelling of Scannning is part of the public name and must
    /// stay matching for existing callers.
    /// </summary>
    public enum OptimizerScannerStatus
    {
        Nothing,
        Scannning,
        ScanningPaused,
        ScanningStopped,
        ScanningCompleted,
        Fixing,
        FixingStopped,
        FixingCompleted
    }
}
