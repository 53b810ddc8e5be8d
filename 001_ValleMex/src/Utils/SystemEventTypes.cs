/*
 * Declares handler delegates for screen lock, idle and power-mode events, each taking its own
 * argument type, and the two-state enums those events report.
 */
namespace ValleMex.Utils
{
    delegate void LockScreenEventHandler(SystemLockEventArg e);

    delegate void SystemIdleEventHandler(SystemIdleEventArg e);

    delegate void SystemPowerModeEventHandler(SystemPowerModeEventArg e);

    public enum SystemIdleMode
    {
        Start = 0,
        End = 1
    }

    public enum SystemLockState
    {
        Locked = 0,
        Unlocked = 1
    }

    public enum SystemPowerMode
    {
        Suspend = 0,
        Resumed = 1
    }
}
