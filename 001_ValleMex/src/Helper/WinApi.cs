using System.Runtime.InteropServices;

namespace ValleMex.Helper
{
    public static class WinApi
    {
        /// <summary>
        /// Gives the (windowed) process a console, so Console.WriteLine output is seen.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AllocConsole();
    }
}
