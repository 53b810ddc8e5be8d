using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace UacHelper
{
    public static class UAC
    {
        /// <summary>
        /// Ends every running process of that name; exceptCurrent spares the calling process.
        /// </summary>
        public static void KillProcess(string processName, bool exceptCurrent)
        {
            int currentId = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcessesByName(processName).Concat(MonoCopies(processName)))
            {
                if (exceptCurrent && process.Id == currentId)
                    continue;
                process.Kill();
                process.WaitForExit(5000);
            }
        }

        /// <summary>
        /// Under Mono another copy is named "mono-sgen": its command line starts the program of that
        /// name, and it has this program's file (same folder) loaded.
        /// </summary>
        private static IEnumerable<Process> MonoCopies(string processName)
        {
            string file = typeof(UAC).Assembly.Location;
            foreach (Process process in Process.GetProcessesByName("mono-sgen"))
            {
                string[] args;
                string maps;
                try
                {
                    args = File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0');
                    maps = File.ReadAllText("/proc/" + process.Id + "/maps");
                }
                catch (System.SystemException)
                {
                    // Gone meanwhile, or another user's process.
                    continue;
                }
                string program = args.Skip(1).FirstOrDefault(a => !a.StartsWith("-"));
                if (program != null && Path.GetFileNameWithoutExtension(program) == processName && maps.Contains(file))
                    yield return process;
            }
        }
    }
}
