/*
 * Wraps a hidden form that turns Windows notifications into three events. Power changes arrive as
 * WM_POWERBROADCAST messages in WndProc, session lock and unlock come from
 * Microsoft.Win32.SystemEvents.SessionSwitch, and user idleness is polled on a background thread
 * from GetLastInputInfo. Get creates the single instance and forces its window handle into
 * existence so messages can reach WndProc. Idle is raised on the worker thread, so handlers that
 * touch the UI need to marshal to it themselves.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;

namespace ValleMex.Utils
{
    /// <summary>
    /// Represents a set of functions that raise system event notifications.
    /// </summary>
    internal class SystemEvents : System.Windows.Forms.Form
    {
        /// <summary>
        /// Holds information that is passed to the <see cref="GetLastInputInfo(ref LASTINPUTINFO)">GetLastInputInfo</see>
        /// function.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            /// <summary>
            /// Both fields are marshaled as 32-bit unsigned values, the layout GetLastInputInfo
            /// expects. cbSize has to hold the structure size before the call.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public int cbSize;

            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwTime;

            /// <summary>
            /// The marshaled size of the two 4-byte fields, 8; GetIdleTime computes the same value
            /// itself.
            /// </summary>
            public static readonly int SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));
        }


        #region Declarations

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
        
        /// <summary>
        /// Milliseconds since boot as a 32-bit count that wraps after about 49.7 days. GetIdleTime
        /// relies on dwTime wrapping the same way.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetTickCount();
        
        public event SystemIdleEventHandler Idle;
        public event SystemPowerModeEventHandler PowerMode;
        public event LockScreenEventHandler LockState;
        
        const int WM_POWERBROADCAST = 0x0218;
        const int PBT_APMQUERYSUSPEND = 0x0000;
        const int PBT_APMQUERYSTANDBY = 0x0001;
        const int PBT_APMQUERYSUSPENDFAILED = 0x0002;
        const int PBT_APMQUERYSTANDBYFAILED = 0x0003;
        const int PBT_APMSUSPEND = 0x0004;
        const int PBT_APMSTANDBY = 0x0005;
        const int PBT_APMRESUMECRITICAL = 0x0006;
        const int PBT_APMRESUMESUSPEND = 0x0007;
        const int PBT_APMRESUMESTANDBY = 0x0008;
        const int PBT_APMBATTERYLOW = 0x0009;
        const int PBT_APMPOWERSTATUSCHANGE = 0x000A;
        const int PBT_APMOEMEVENT = 0x000B;
        const int PBT_APMRESUMEAUTOMATIC = 0x0012;

        /// <summary>
        /// Created only through Get, since the constructor is private.
        /// </summary>
        private static SystemEvents _this;
        /// <summary>
        /// Held while _isLocked changes and LockState is raised, so a lock and an unlock
        /// notification do not interleave.
        /// </summary>
        private object _lockMutex = new object();
        private bool _isLocked = false;

        public bool IsLocked
        {
			get { return _isLocked; }
        }

        #endregion


        #region Ctor / Initializing

        private SystemEvents()
        {
            // Subscribing to the static SessionSwitch event keeps this form referenced for the
            // life of the process.
            Microsoft.Win32.SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            // Starts the idle poller from the constructor, so polling runs from the first Get call
            // on.
            this.CheckSystemIsIdle_Worker();
        }

        public static SystemEvents Get()
        {
            if (_this == null)
            {
                _this = new SystemEvents();
                _this.ShowInTaskbar = false;
                _this.WindowState = FormWindowState.Minimized;
                // Showing and then hiding the minimized, taskbar-less form creates its window
                // handle without leaving it on screen. Without a handle, WndProc receives no
                // WM_POWERBROADCAST messages.
                _this.Visible = true;
                _this.Visible = false;
            }

            return _this;
        }

        #endregion


        #region Methods

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected override void WndProc(ref Message m)
        {
            try
            {
                // Default handling runs first, so the message is processed normally even if a
                // PowerMode handler throws; such exceptions land in the catch and are logged.
                base.WndProc(ref m);

                // Only suspend, standby and resume notifications raise PowerMode: suspend and
                // standby map to Suspend, and the four resume kinds map to Resumed. The other
                // codes only set a description that is then dropped.
                if (m.Msg == WM_POWERBROADCAST)
                {
                    string description = "";
                    switch ((int)m.WParam)
                    {
                        case PBT_APMQUERYSUSPEND:

                            description = "Request Permission to Suspend.";
                            break;

                        case PBT_APMQUERYSTANDBY:

                            description = "Request Permission to Sleep.";
                            break;

                        case PBT_APMQUERYSUSPENDFAILED:

                            description = "Suspension Request Denied. ";
                            break;

                        case PBT_APMQUERYSTANDBYFAILED:

                            description = "Sleep Request Denied.";
                            break;

                        case PBT_APMSUSPEND:

                            description = "Suspending Operation. ";
                            this.PowerMode(new SystemPowerModeEventArg(SystemPowerMode.Suspend, description));
                            break;

                        case PBT_APMSTANDBY:

                            // Standby reports Suspend with an empty description, since no text is
                            // set in this case.
                            this.PowerMode(new SystemPowerModeEventArg(SystemPowerMode.Suspend, description));
                            break;

                        case PBT_APMRESUMECRITICAL:

                            description = "Resuming After Critical Suspension.";
                            this.PowerMode(new SystemPowerModeEventArg(SystemPowerMode.Resumed, description));
                            break;

                        case PBT_APMRESUMESUSPEND:

                            description = "Resuming After Suspension.";
                            this.PowerMode(new SystemPowerModeEventArg(SystemPowerMode.Resumed, description));
                            break;

                        case PBT_APMRESUMESTANDBY:

                            description = "Resuming After Sleep.";
                            this.PowerMode(new SystemPowerModeEventArg(SystemPowerMode.Resumed, description));
                            break;

                        case PBT_APMBATTERYLOW:

                            description = "Battery Power Low.";
                            break;

                        case PBT_APMPOWERSTATUSCHANGE:

                            description = "Power Status Changed.";
                            break;

                        case PBT_APMOEMEVENT:

                            description = "OEM-Defined Event Occurred.";
                            break;

                        case PBT_APMRESUMEAUTOMATIC:

                            description = "Operation Resuming Automatically.";
                            this.PowerMode(new SystemPowerModeEventArg(SystemPowerMode.Resumed, description));
                            break;

                        default:

                            // nothing to do here.
                            break;
                    }
                }
            }
            catch (Exception ex)
            { Logger.Report_Error(ex, "SystemEvents\nWndProc"); }
        }

        private void CheckSystemIsIdle_Worker()
        {
            try
            {
                ThreadStart task = delegate()
                {
                    // This span is 60 minutes, because the constructor
                    // takes hours, minutes and seconds.
                    TimeSpan sixtyMinutes = new TimeSpan(0, 60, 0);
                    // Remembers whether Start has been raised, so each idle span gives one Start
                    // and one End rather than one per poll.
                    bool idleEventPrev = false;

                    while (true)
                    {
                        TimeSpan idleTime = GetIdleTime();

                        // An idle time exactly equal to sixty minutes matches neither branch, so
                        // the previous state is kept.
                        if (idleTime > sixtyMinutes)
                        {
                            if (!idleEventPrev)
                            {
                                if (this.Idle != null)
                                    this.Idle(new SystemIdleEventArg(SystemIdleMode.Start));
                                idleEventPrev = true;
                            }
                        }
                        else if (idleTime < sixtyMinutes)
                        {
                            if (idleEventPrev)
                            {
                                if (this.Idle != null)
                                    this.Idle(new SystemIdleEventArg(SystemIdleMode.End));
                                idleEventPrev = false;
                            }
                        }

                        // Polls once a minute, so Start fires between 60 and 61 minutes after the
                        // last input, and End up to a minute after input resumes.
                        Thread.Sleep(60000);
                    }
                };

                var thread = new Thread(task);
                // A background thread, so the endless loop does not keep the process alive at
                // exit.
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception ex)
            { Logger.Report_Error(ex, "SystemEvents\nCheckSystemIsIdle_Worker"); }
        }

        /// <summary>
        /// Returns the elapsed time since the last input event.
        /// </summary>
        /// <returns></returns>
        private static TimeSpan GetIdleTime()
        {
            var idleTime = TimeSpan.FromMilliseconds(0);

            LASTINPUTINFO lastInputInfo = new LASTINPUTINFO();
            lastInputInfo.cbSize = Marshal.SizeOf(lastInputInfo);
            lastInputInfo.dwTime = 0;

            // If the call fails, zero idle time is returned, which the poller treats as recent
            // activity.
            if (GetLastInputInfo(ref lastInputInfo))
            {
                // Both operands are unsigned 32-bit, and in the default unchecked context the
                // subtraction wraps, so the result stays right across the tick counter's rollover.
                // For example, a tick count of 100 with dwTime 4294967246 gives 150 ms. The mask
                // with 0xffffffff leaves the value unchanged.
                idleTime = TimeSpan.FromMilliseconds(GetTickCount() - (lastInputInfo.dwTime & 0xffffffff));
            }

            return idleTime;
        }
        
        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
			// Other switch reasons, such as logon, logoff or remote connects, leave IsLocked
			// unchanged.
			if (e.Reason == SessionSwitchReason.SessionLock)
            {
                lock (_lockMutex)
                {
					_isLocked = true;
                    if (this.LockState != null)
                        this.LockState(new SystemLockEventArg(SystemLockState.Locked));
                }
            }
			else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                lock (_lockMutex)
                {
					_isLocked = false;
                    if (this.LockState != null)
                        this.LockState(new SystemLockEventArg(SystemLockState.Unlocked));
                }
            }
        }

        #endregion
    }


    /// <summary>
    /// The event payloads have private setters, so a handler cannot change the values other
    /// subscribers see.
    /// </summary>
    public class SystemIdleEventArg
    {
        public SystemIdleMode Mode { get; private set; }


        public SystemIdleEventArg(SystemIdleMode _mode) 
        {
            this.Mode = _mode;
        }
    }

    public class SystemPowerModeEventArg
    {
        public SystemPowerMode Mode { get; private set; }
        public String Description { get; private set; }


        public SystemPowerModeEventArg(SystemPowerMode _mode, String _description)
        {
            this.Mode = _mode;
            this.Description = _description;
        }
    }

    public class SystemLockEventArg
    {
        public SystemLockState State { get; private set; }

        public SystemLockEventArg(SystemLockState _state)
        {
            this.State = _state;
		}
    }
}
