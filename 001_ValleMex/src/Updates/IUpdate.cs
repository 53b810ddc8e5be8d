/*
 * Defines the update contract: termination codes starting at one, a progress callback that returns
 * a bool, and an interface whose Check, Download and Install default to asynchronous runs and
 * report through CheckEnded and DownloadEnded.
 */
using System;

namespace ValleMex.Updates {
    public enum UpdateTerminationStatus { Completed = 1, Canceled = 2, Failed = 3, None = 4, ChecksumError = 5 }
    public delegate bool DownloadProgressCallback( int progress );

    interface IUpdate {
        void Check( bool async = true );
        void Download( bool async = true );
        void Install( bool async = true );
        void Cancel();

        Version CurrentVersion { get; }
        UpdateResult Result { get; }

        event Action<bool> DownloadEnded;
        event Action<bool, Version> CheckEnded;
    }
}
