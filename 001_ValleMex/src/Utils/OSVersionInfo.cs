using System;
using System.Runtime.InteropServices;

namespace ValleMex.Utils
{
    /// <summary>
    /// The Windows version, architecture and memory, for when WMI gives nothing.
    /// </summary>
    public static class OSVersionInfo
    {
        public enum SoftwareArchitecture { Unknown, WinXP, WinServer2003, WinVista, Win7, Win8, Win81, Win10 }

        [StructLayout(LayoutKind.Sequential)]
        private class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Picked from the NT version number: 5.1 XP, 5.2 Server 2003, 6.0 Vista, 6.1 7, 6.2 8,
        /// 6.3 8.1, 10 and above 10.
        /// </summary>
        public static SoftwareArchitecture OperatingSystem
        {
            get
            {
                Version v = Environment.OSVersion.Version;
                if (v.Major >= 10) return SoftwareArchitecture.Win10;
                if (v.Major == 6)
                {
                    switch (v.Minor)
                    {
                        case 0: return SoftwareArchitecture.WinVista;
                        case 1: return SoftwareArchitecture.Win7;
                        case 2: return SoftwareArchitecture.Win8;
                        default: return SoftwareArchitecture.Win81;
                    }
                }
                if (v.Major == 5) return v.Minor >= 2 ? SoftwareArchitecture.WinServer2003 : SoftwareArchitecture.WinXP;
                return SoftwareArchitecture.Unknown;
            }
        }

        /// <summary>
        /// "64-bit" or "32-bit".
        /// </summary>
        public static string OSArchitecture
        {
            get { return Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"; }
        }

        /// <summary>
        /// Physical memory in bytes.
        /// </summary>
        public static ulong TotalRAM
        {
            get
            {
                var status = new MEMORYSTATUSEX();
                return GlobalMemoryStatusEx(status) ? status.ullTotalPhys : 0;
            }
        }

        /// <summary>
        /// A "key" : "value" fragment for SystemInfo.ChosenInfo, e.g.
        /// "Operating System" : "Microsoft Windows 10 64-bit 10.0.19045".
        /// </summary>
        public static string OperatingSystemInfo
        {
            get
            {
                return string.Format("\"Operating System\" : \"Microsoft Windows {0} {1} {2}\"",
                    OperatingSystem.ToString().Replace("Win", ""), OSArchitecture, Environment.OSVersion.Version);
            }
        }
    }
}
