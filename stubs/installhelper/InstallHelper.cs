// Stand-in for the maker's install helper NorleZoInstallHelper.exe, which the program carries as the
// embedded resource <assembly>.Resources.NorleZoInstallHelper.exe, writes to the temp folder and
// starts (Updates/AppUpdate.cs). It takes the two command lines AppUpdate gives it:
//   updateValleMex;setupPath=<installer> <switches>
//       runs the downloaded installer with the switches that follow it (AppUpdate passes
//       "/S /runprogram /D=<program folder>", NSIS style: /D= last and unquoted), waits for it and
//       exits with its exit code. A .NET installer runs through the runtime that runs this helper
//       (mono here); any other file is started as a process, which works where this machine can
//       execute it. Failure: a line on stderr and exit code 1 (AppUpdate neither waits for the
//       helper nor reads its code; it only sees Process.Start fail).
//   /DumpConstants
//       writes <temp folder>DrHelper_dump.txt, which AppUpdate.DumpConstants prints under its
//       TRACKERS heading and then deletes. The maker's helper constants can't be had, so the dump
//       holds only what the stand-in knows of itself: its version, its path and the runtime.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

[assembly: AssemblyVersion("1.0.0.0")]

namespace InstallHelper
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                var line = string.Join(" ", args);
                if (line == "/DumpConstants")
                    return DumpConstants();
                // the installer's switches start at the first " /"; before it: command;key=value;...
                var switchesAt = line.IndexOf(" /", StringComparison.Ordinal);
                var head = (switchesAt < 0 ? line : line.Substring(0, switchesAt)).Split(';');
                var switches = switchesAt < 0 ? "" : line.Substring(switchesAt + 1);
                string setupPath = null;
                foreach (var part in head)
                    if (part.StartsWith("setupPath=", StringComparison.Ordinal))
                        setupPath = part.Substring("setupPath=".Length);
                if (!head[0].StartsWith("update", StringComparison.Ordinal) || string.IsNullOrEmpty(setupPath))
                    return Fail("usage: NorleZoInstallHelper.exe update<Product>;setupPath=<installer> [switches] | /DumpConstants");
                if (!File.Exists(setupPath))
                    return Fail("installer not found: " + setupPath);
                return RunInstaller(setupPath, switches);
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        private static int RunInstaller(string setupPath, string switches)
        {
            var start = new ProcessStartInfo { UseShellExecute = false, FileName = setupPath, Arguments = switches };
            if (IsManaged(setupPath) && Type.GetType("Mono.Runtime") != null)
            {
                start.FileName = Process.GetCurrentProcess().MainModule.FileName;
                start.Arguments = "\"" + setupPath + "\" " + switches;
            }
            using (var installer = Process.Start(start))
            {
                installer.WaitForExit();
                if (installer.ExitCode != 0)
                    Console.Error.WriteLine("NorleZoInstallHelper: installer exited with code " + installer.ExitCode + ": " + setupPath);
                return installer.ExitCode;
            }
        }

        private static bool IsManaged(string path)
        {
            try
            {
                AssemblyName.GetAssemblyName(path);
                return true;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }

        private static int DumpConstants()
        {
            var self = Assembly.GetExecutingAssembly();
            var mono = Type.GetType("Mono.Runtime");
            var runtime = mono != null
                ? "Mono " + mono.GetMethod("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null)
                : ".NET Framework " + Environment.Version;
            File.WriteAllText(Path.GetTempPath() + "DrHelper_dump.txt",
                "Install helper: stand-in (the maker's helper trackers can't be had)\n"
                + "Install helper version: " + self.GetName().Version + "\n"
                + "Install helper path: " + self.Location + "\n"
                + "Install helper runtime: " + runtime + "\n");
            return 0;
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine("NorleZoInstallHelper: " + message);
            return 1;
        }
    }
}
