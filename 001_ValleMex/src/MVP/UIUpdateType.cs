/*
 * Names scan and fix state changes with fixed numbers zero through six.
 */
namespace ValleMex.MVP
{
    enum UIUpdateType
    {
        ScanStopped = 0,
        ScanCompleted = 1,
        FixStopped = 2,
        FixCompleted = 3,
        ScanStarted = 4,
        ScanResumed = 5,
        ScanPaused = 6
    }
}
