/*
 * Starts the tray application: it checks the OS version, turns the command-line switches into a
 * flags struct (some switches also write settings), then runs the single-instance or uninstall
 * check, and finally runs the message loop on a custom application context. The order matters.
 * Arguments are parsed before the duplicate check, so switches that write settings, sleep or
 * validate a key take effect even in a process that then exits as a duplicate. SingleInstance.Stop
 * runs once Application.Run returns or once an exception has been logged.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using ValleMex.AppMutex;
using ValleMex.Updates;
using ValleMex.UI.Pages;
using ValleMex.UserSettings;
using ValleMex.Utils;

namespace ValleMex
{
    static class Program
    {
        /// <summary>
        /// Flags gathered from the exact-match switches; as a struct, every field starts false, so
        /// a switch that is absent means false.
        /// </summary>
        public struct CommandLineArgs
        {
            public bool SilentMode;
            public bool IsUninstall;
            public bool IsLaunchOnBoot;
            public bool IsScheduled;
            public bool IsDailyScan;
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Stops right away on older systems, before any switch is processed or the
                // single-instance check is made.
                if (!IsWinXPOrHigher())
                {
                    MessageBox.Show("This application runs on WindowsXP or higher.");
                    return;
                }

                // Parsing may block here, because a -delay= switch sleeps on this thread.
                var commandLineArgs = ProcessCommandLineArgs(args);
                ExitIfDuplicateOrUninstalling(commandLineArgs);

                Logger.Report("Main", "Application Launched", true);
                // Application.Run blocks until the context ends the message loop; only then does
                // control reach SingleInstance.Stop.
                Application.Run(new SystemTray.CustomApplicationContext(commandLineArgs.SilentMode,
                    commandLineArgs.IsLaunchOnBoot,
                    commandLineArgs.IsScheduled,
                    commandLineArgs.IsDailyScan));
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so SingleInstance.Stop below still runs.
                Logger.Report_Error(ex, "Main");
            }
			SingleInstance.Stop();
        }

        private static void ExitIfDuplicateOrUninstalling(CommandLineArgs commandLineArgs)
        {
            // Start() is evaluated even for uninstall. When it fails and this is not an uninstall,
            // the scheduled and daily-scan flags are handed to the running instance and this
            // process exits. The uninstall branch runs whatever Start returned, so uninstall takes
            // priority over the duplicate check.
            if (!SingleInstance.Start() && !commandLineArgs.IsUninstall)
            {
                SingleInstance.ShowFirstInstance(commandLineArgs.IsScheduled, commandLineArgs.IsDailyScan);
                Environment.Exit(0);
            }
            else if (commandLineArgs.IsUninstall)
            {
                //Remove the scheduled scan tasks
                Scheduling.ScanScheduler.GetInstance().RemoveAll();
                //close the application before it is uninstalled.
                UacHelper.UAC.KillProcess("ValleMex", true);
                // Environment.Exit ends the process here, so the SingleInstance.Stop call at the
                // end of Main is not reached on either exit path.
                Environment.Exit(0);
            }
        }

        private static CommandLineArgs ProcessCommandLineArgs(string[] args)
        {
            var commandLineArgs = new CommandLineArgs();

            if (!(args == null) & (args.Length > 0))
            {
                foreach (var str in args)
                {
                    // Flag switches match exactly and are case-sensitive. Key=value switches use
                    // Contains, and their value is taken by removing the prefix with Replace, e.g.
                    // "-UID={AB12}" becomes "AB12" once the braces are stripped.
                    if (str == "-silent")
                    {
                        commandLineArgs.SilentMode = true;
                    }
                    else if (str == "-uninstall")
                    {
                        commandLineArgs.IsUninstall = true;
                    }
                    else if (str == "-boot")
                    {
                        commandLineArgs.IsLaunchOnBoot = true;
                    }
                    else if (str == "-scheduled")
                    {
                        commandLineArgs.IsScheduled = true;
                    }
                    else if (str == "-dailyScan")
                    {
                        commandLineArgs.IsDailyScan = true;
                    }
                    else if (str == "/DumpConstants")
                    {
                        // Handled at the point where it appears, so switches listed after it are
                        // never processed.
                        new AppUpdate().DumpConstants();
                        Environment.Exit(0);
                    }
                    else if (str.Contains("-UID="))
                    {
                        GeneralSettings.GetInstance().UUID.Value = str.Replace("-UID=", "").Replace("{", "").Replace("}", "");
                    }
                    else if (str.Contains("-ClickID="))
                    {
                        GeneralSettings.GetInstance().ClickID.Value = str.Replace("-ClickID=", "");
                    }
                    else if (str.Contains("-SubSource="))
                    {
                        GeneralSettings.GetInstance().SubSource.Value = str.Replace("-SubSource=", "");
                    }
                    else if (str.Contains("-delay="))
                    {
                        try
                        {
                            // For example, "-delay=30" sleeps 30 000 ms before startup continues.
                            // A non-numeric value makes Convert throw, and the catch ignores it;
                            // values of zero or less, or above 7200, skip the sleep.
                            var secs = Convert.ToInt32(str.Replace("-delay=", ""));
                            if (secs > 0 && secs <= 7200) //upto 2 hours
                            {
                                Thread.Sleep(secs * 1000);
                            }
                        }
                        catch
                        {
                            //we ignore then.
                        }
                    }
                    else if (str.Contains("-registrationKey=") && str.Replace("-registrationKey=", "").Length > 0)
                    {
                        var regKey            = str.Replace("-registrationKey=", "");
                       // Settings are initialised and registered-user settings applied only when
                       // the callback reports the key as valid.
                       Licensing.License.GetInstance()
                             .Validate(regKey,
                                 false,
                                 isValid =>
                                 {
                                     if (isValid)
                                     {
                                         SettingsPage.InitializeSettings();
                                         GeneralSettings.ApplyRegisteredUserSettings();
                                     }
                                 });
                    }

                    // This is a separate if, outside the else-if chain, so it is checked for every
                    // argument. Only the exact value "1" gives true; any other value stores false.
                    if (str.Contains("-showActvLighbox="))
                    {
                        GeneralSettings.GetInstance().ShowActivateLightbox.Value =
                            (str.Replace("-showActvLighbox=", "") == "1");
                    }
                }
            }

            return commandLineArgs;
        }

        private static bool IsWinXPOrHigher()
        {
            var osVersion = Environment.OSVersion;
            // && binds tighter than ||, so a Mono runtime passes on its own. Otherwise NT 5.1 and
            // above passes (e.g. 6.1 through Major > 5), and 5.0 fails because its minor is below
            // 1.
            return Type.GetType("Mono.Runtime") != null || (osVersion.Platform == PlatformID.Win32NT) &&
       ((osVersion.Version.Major > 5) || ((osVersion.Version.Major == 5) && (osVersion.Version.Minor >= 1)));

        }
    }
}
