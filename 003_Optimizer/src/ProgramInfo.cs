using System;
using Optimizer.Utils;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Optimizer
{
    /// <summary>
    /// Built from one uninstall key. A null key returns at once, so every property keeps its
    /// default and the ARP cache is never read.
    /// </summary>
    public class ProgramInfo
    {
        #region Constructor

        public ProgramInfo(RegistryKeyEx regKey)
        {
            if (regKey == null) return;
            try
            {
                // Key is set first because GetARPCache uses it to build the cache path, even when
                // a later read throws.
                Key = regKey.Name;
                DisplayName = regKey.GetValue("DisplayName") as string;
                QuietDisplayName = regKey.GetValue("QuietDisplayName") as string;
                UninstallString = regKey.GetValue("UninstallString") as string;
                QuietUninstallString = regKey.GetValue("QuietUninstallString") as string;
                Publisher = regKey.GetValue("Publisher") as string;
                DisplayVersion = regKey.GetValue("DisplayVersion") as string;
                HelpLink = regKey.GetValue("HelpLink") as string;
                URLInfoAbout = regKey.GetValue("URLInfoAbout") as string;
                HelpTelephone = regKey.GetValue("HelpTelephone") as string;
                Contact = regKey.GetValue("Contact") as string;
                Readme = regKey.GetValue("Readme") as string;
                Comments = regKey.GetValue("Comments") as string;
                ParentKeyName = regKey.GetValue("ParentKeyName") as string;
                InstallLocation = regKey.GetValue("InstallLocation") as string;
                InstallSource = regKey.GetValue("InstallSource") as string;

                // Convert.ToString turns a missing value into "", so the empty check covers absent
                // values. A missing or non-numeric value leaves parsed at 0.
                var value = Convert.ToString(regKey.GetValue("NoModify"));

                var parsed = 0;
                if (!String.IsNullOrEmpty(value)) { Int32.TryParse(value, out parsed); }
                NoModify = parsed;

                // parsed is reset because a failed TryParse above may not leave it at 0 for the next
                // read.
                parsed = 0; value = Convert.ToString(regKey.GetValue("NoRepair"));
                if (!String.IsNullOrEmpty(value)) { Int32.TryParse(value, out parsed); }
                NoRepair = parsed;

                // Only a value that parses to exactly 1 marks a system component. "0", "2" or text
                // all give false.
                var sysComponent = Convert.ToString(regKey.GetValue("SystemComponent"));
                if (String.IsNullOrEmpty(sysComponent)) SystemComponent = false;
                else
                {
                    var systemComponent = 0; Int32.TryParse(sysComponent, out systemComponent);
                    SystemComponent = systemComponent == 1 ? true : false;
                }

                // These casts unbox, so a value stored as anything other than a 32-bit integer
                // throws. The catch then resets SystemComponent and EstimatedSize, but strings
                // already read are kept.
                windowsInstaller = (int)regKey.GetValue("WindowsInstaller", 0);
                EstimatedSize = (int)regKey.GetValue("EstimatedSize", 0);
            }
            catch (Exception ex)
            {
                SystemComponent = false; EstimatedSize = 0;
                Logger.Report_Error(ex, ToString() + "\nConstructor");
            }

            // This runs even after the catch above, so cache data is looked up whenever a key was
            // given.
            GetARPCache();
        }
        #endregion

        #region Public Properties

        public bool SlowCache { get; private set; }
        public long InstallSize { get; private set; }
        public uint Frequency { get; private set; }
        public DateTime LastUsed { get; private set; }
        public string FileName { get; private set; }
        public string SlowInfoCacheRegKey { get; private set; }

        /// <summary>NOT REQUIRED - Uninstall key name</summary>
        public string Key { get; private set; }
        /// <summary>REQUIRED - Program Display Name</summary>
        public string DisplayName { get; private set; }
        /// <summary>REQUIRED - Relative path from InstallLocation or Absolute, use QUOTES as required, command must support silent operation</summary>
        public string UninstallString { get; private set; }
        /// <summary>Localized string</summary>
        public string QuietDisplayName { get; private set; }
        /// <summary>Localized string, command must support silent operation</summary>
        public string QuietUninstallString { get; private set; }
        /// <summary>Version string</summary>
        public string DisplayVersion { get; private set; }
        /// <summary>NOT REQUIRED - Program author string</summary>
        public string Publisher { get; private set; }
        /// <summary>NOT REQUIRED - This must be fully qualified path with no relative example http://www.microsoft.com</summary>
        public string URLInfoAbout { get; private set; }
        /// <summary>NOT REQUIRED - This must be fully qualified path with no relative example http://www.microsoft.com/update</summary>
        public string URLUpdateInfo { get; private set; }
        /// <summary>NOT REQUIRED - This must be fully qualified path with no relative example http://www.microsoft.com/update</summary>
        public string HelpLink { get; private set; }
        /// <summary>NOT REQUIRED - Phone to request program support, example 800-MICROSOFT</summary>
        public string HelpTelephone { get; private set; }
        /// <summary>NOT REQUIRED - Contact information for support</summary>
        public string Contact { get; private set; }
        /// <summary>NOT REQUIRED - Program comments string</summary>
        public string Comments { get; private set; }
        /// <summary>NOT REQUIRED - Readme file path string. This may either be an absolute path or relative path from InstallLocation.</summary>
        public string Readme { get; private set; }
        /// <summary>NOT REQUIRED - Absolute path to the icon file used to represent the program in Add/Remove Programs; should be a .ico</summary>
        public string DisplayIcon { get; private set; }
        public string ParentKeyName { get; private set; }
        /// <summary>NOT REQUIRED Absolute path that contains the installed program, should include the full path excluding &lt;drive&gt;:\ and the name of the program</summary>
        public string InstallLocation { get; private set; }
        /// <summary>NOT REQUIRED Source path used for installation files</summary>
        public string InstallSource { get; private set; }
        /// <summary>NOT REQUIRED Disable modify program</summary>
        public int NoModify { get; private set; }
        /// <summary>NOT REQUIRED Disable repair program for both "Setup files missing" and damaged installations</summary>
        public int NoRepair { get; private set; }
        public int EstimatedSize { get; private set; }
        /// <summary>TRUE = Hide program</summary>
        public bool SystemComponent { get; private set; }

        // The boolean fields are to be queried whether the uninstall is possible or not
        public bool WindowsInstaller
        {
            // True when the WindowsInstaller DWORD is 1, or when either uninstall command contains
            // "msiexec" in any letter case.
            get
            {
                // Sanity check, registry value might not exist
                if (windowsInstaller == 1) return true;

                if (!String.IsNullOrEmpty(UninstallString) && UninstallString.ToLower().Contains("msiexec")) { return true; }
                if (!String.IsNullOrEmpty(QuietUninstallString) && QuietUninstallString.ToLower().Contains("msiexec")) { return true; }
                return false;
            }
        }
        /// <summary>
        /// Either command is enough; both must be null or empty for false.
        /// </summary>
        public bool Uninstallable { get { return (!String.IsNullOrEmpty(UninstallString) || !String.IsNullOrEmpty(QuietUninstallString)); } }


        /// <summary>
        /// Raw WindowsInstaller DWORD, 0 when the value is absent.
        /// </summary>
        private int windowsInstaller = 0;

        #endregion Public Properties

        #region Methods

        /// <summary>
        /// Lookup order is HKCU, then HKLM, then on a 64-bit OS the Wow6432Node paths under HKCU
        /// and HKLM. The first key found wins.
        /// </summary>
        private void GetARPCache() // Get data from the shell's Add/Remove Programs Cache
        {
            var failed = true;
            RegistryKeyEx rkey = null;
            var handle = new GCHandle();
            try
            {
                // Get program cache data. Key path: HKCU\Software\Microsoft\Windows\CurrentVersion\App Management\ARPCache
                rkey = Reg64Utils.OpenRegKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\App Management\ARPCache\" + Key, false);
                if (rkey == null) rkey = Reg64Utils.OpenRegKey(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\App Management\ARPCache\" + Key, false);

                if (Reg64Utils.Is64BitOS)
                {
                    if (rkey == null) rkey = Reg64Utils.OpenRegKey(Registry.CurrentUser, @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\App Management\ARPCache\" + Key, false);
                    if (rkey == null) rkey = Reg64Utils.OpenRegKey(Registry.LocalMachine, @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\App Management\ARPCache\" + Key, false);
                }

                // Returning here still runs the finally block, so the cache properties are reset
                // as on failure.
                if (rkey == null) return;

                var regVal = (byte[])rkey.GetValue("SlowInfoCache");

                // The array is pinned so the GC cannot move it while PtrToStructure copies from
                // its address.
                handle = GCHandle.Alloc(regVal, GCHandleType.Pinned);
                var cache = (SlowInfoCache)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(SlowInfoCache));

                SlowCache = true;
                SlowInfoCacheRegKey = rkey.ToString();
                InstallSize = cache.InstallSize;
                Frequency = cache.Frequency;
                LastUsed = FileUtils.FileTime2DateTime(cache.LastUsed);

                // Name is only used when the blob flags it. Otherwise FileName is left unset.
                if (cache.HasName == 1) { FileName = cache.Name; }

                // Freed after the copy; the struct no longer depends on the array.
                if (handle.IsAllocated) handle.Free();

                rkey.Close();
                failed = false;
            }
            catch (Exception ex) { Logger.Report_Error(ex, ToString() + "\nGetARPCache"); }
            finally
            {
                // A copy that threw still has its handle pinned and its key open.
                if (handle.IsAllocated) handle.Free();
                if (rkey != null) rkey.Close();
                // failed stays true on an exception or a missing key. It is cleared only after
                // every cache field was copied.
                if (failed)
                {
                    SlowCache = false;
                    InstallSize = 0;
                    Frequency = 0;
                    LastUsed = DateTime.MinValue;
                    FileName = "";
                }
            }
        }

        /// <summary>
        /// Layout must match the stored blob. Size 4 + HasName 4 + InstallSize 8 + FILETIME 8 +
        /// Frequency 4 = 28 bytes, then Name 262 UTF-16 chars = 524 bytes, giving 552 in total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 552)]
        internal struct SlowInfoCache
        {
            public uint Size;
            public uint HasName;
            public long InstallSize;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastUsed;
            public uint Frequency;

            /// <summary>
            /// A fixed 262-char buffer inline in the struct; the string ends at the first null
            /// char.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 262)]
            public string Name;
        }
        #endregion
    }
}
