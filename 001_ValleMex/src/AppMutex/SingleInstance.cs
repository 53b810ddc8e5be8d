using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValleMex.AppMutex
{
    /// <summary>
    /// Keeps one running copy per installation: the first copy holds a lock on a file in the
    /// program's folder (a byte-range lock, which the system drops when the process ends, and which
    /// unlike a named Mutex holds across processes under Mono too). A second copy posts one of the
    /// registered window messages below to every top-level window; the first copy's
    /// WebForm.WndProc answers it.
    /// </summary>
    public static class SingleInstance
    {
        private const string AppId = "ValleMex-{6C1A2E55-3B7D-4F0E-9A61-2D8C5E4B7F10}";
        private static readonly IntPtr HWND_BROADCAST = (IntPtr)0xffff;
        private static FileStream _lockFile;

        public static readonly int WM_SHOWFIRSTINSTANCE = RegisterWindowMessage("WM_SHOWFIRSTINSTANCE|" + AppId);
        public static readonly int WM_SCHEDULEDSCAN = RegisterWindowMessage("WM_SCHEDULEDSCAN|" + AppId);
        public static readonly int WM_DAILYSECRETSCAN = RegisterWindowMessage("WM_DAILYSECRETSCAN|" + AppId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        /// <summary>
        /// False when another copy already holds the lock.
        /// </summary>
        public static bool Start()
        {
            try
            {
                _lockFile = new FileStream(Path.Combine(Application.StartupPath, AppId + ".lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                _lockFile.Lock(0, 1);
                return true;
            }
            catch (IOException)
            {
                Stop();
                return false;
            }
        }

        public static void Stop()
        {
            if (_lockFile == null)
                return;
            // Closing the file releases the lock.
            _lockFile.Close();
            _lockFile = null;
        }

        /// <summary>
        /// A daily scan wins over a scheduled scan, which wins over just showing the window.
        /// </summary>
        public static void ShowFirstInstance(bool isScheduled, bool isDailyScan)
        {
            int message = isDailyScan ? WM_DAILYSECRETSCAN : (isScheduled ? WM_SCHEDULEDSCAN : WM_SHOWFIRSTINSTANCE);
            PostMessage(HWND_BROADCAST, message, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
