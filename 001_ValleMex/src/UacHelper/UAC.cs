using System.Diagnostics;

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
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                if (exceptCurrent && process.Id == currentId)
                    continue;
                process.Kill();
                process.WaitForExit(5000);
            }
        }
    }
}
