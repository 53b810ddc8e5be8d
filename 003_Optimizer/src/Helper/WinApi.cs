using System.Runtime.InteropServices;

namespace Optimizer.Helper
{
    static class WinApi
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFileW(string lpFileName);

        /// <summary>
        /// Deletes a file whose path is too long for System.IO, through the \\?\ prefix.
        /// </summary>
        public static bool DeleteLongPathFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            return DeleteFileW(path.StartsWith(@"\\?\") ? path : @"\\?\" + path);
        }
    }
}
