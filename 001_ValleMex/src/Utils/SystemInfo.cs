/*
 * Gathers hardware and operating-system details through WMI queries and caches each result as a
 * text fragment of the form "Name" : { "Property" : "value", ... }. The static constructor fills
 * the system, CPU, motherboard, OS and RAM fragments through Collect, then
 * AssembleFriendlySystemInfo strips the quoting from the OS, RAM and CPU fragments to fill a short
 * SystemInformationData summary. The other fragments, and the vendor, model and version strings,
 * are queried only when their property is first read. ChosenInfo and TotalSystemInfo join cached
 * fragments, and IsLaptop combines the enclosure chassis type with a battery check. Most WMI
 * failures are caught, so callers usually get empty strings or partial text instead of exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Text;
using Microsoft.Win32;
using static ValleMex.UI.Pages.SystemScan;

namespace ValleMex.Utils
{
    public class SystemInfo
    {
        #region Private Fields

        // Hardware
        private static string cpu, bios, motherBoard, videoCard, hdd, mac;

        // Software
        private static string os, ram, system;

        /// <summary>
        /// Assigned only by AssembleFriendlySystemInfo; if that method throws before building the
        /// object, this stays null.
        /// </summary>
        private static SystemInformationData _systemInfo;
        /// <summary>
        /// Filled together by GetVendorModelAndVersion, which resets all three before querying, so
        /// any one empty value refreshes all of them.
        /// </summary>
        private static string _vendorName, _modelName, _systemVersion;
        #endregion

        #region Public Fields
        // Hardware
        public static string CPU
        {
            get
            {
                // The same lazy pattern is used by every getter here: the query runs on the first
                // read, and runs again on each later read while the result is still empty.
                if (string.IsNullOrEmpty(cpu))
                {
                    cpu = CPU_ID();
                }
                return cpu;
            }
        }
        public static string System
        {
            get
            {
                if (string.IsNullOrEmpty(system))
                {
                    system = System_ID();
                }
                return system;
            }
        }
        public static string BIOS
        {
            get
            {
                if (string.IsNullOrEmpty(bios))
                {
                    bios = BIOS_ID();
                }
                return bios;
            }
        }
        public static string MotherBoard
        {
            get
            {
                if (string.IsNullOrEmpty(motherBoard))
                {
                    motherBoard = MotherBoard_ID();
                }
                return motherBoard;
            }
        }
        public static string VideoCard
        {
            get
            {
                if (string.IsNullOrEmpty(videoCard))
                {
                    videoCard = VideoCard_ID();
                }
                return videoCard;
            }
        }
        public static string HDD
        {
            get
            {
                if (string.IsNullOrEmpty(hdd))
                {
                    hdd = HDD_ID();
                }
                return hdd;
            }
        }
        public static string MAC
        {
            get
            {
                if (string.IsNullOrEmpty(mac))
                {
                    mac = MAC_ID();
                }
                return mac;
            }
        }
        public static string RAM
        {
            get
            {
                if (string.IsNullOrEmpty(ram))
                {
                    ram = RAM_ID();
                }
                return ram;
            }
        }

        // Software
        public static string OS
        {
            get
            {
                if (string.IsNullOrEmpty(os))
                {
                    os = OS_ID();
                }
                return os;
            }
        }

        /// <summary>
        /// Unlike the other getters, this one does no lazy fetch and returns whatever the static
        /// constructor built.
        /// </summary>
        public static SystemInformationData FriendlySystemInfo
        {
            get
            {
                return _systemInfo;
            }
        }

        public static string VendorName
        {
            get
            {
                if (string.IsNullOrEmpty(_vendorName))
                {
                    // This refills the vendor, model and version fields, not just the vendor.
                    GetVendorModelAndVersion();
                }
                return _vendorName;
            }
        }

        public static string ModelName
        {
            get
            {
                if (string.IsNullOrEmpty(_modelName))
                {
                    GetVendorModelAndVersion();
                }
                return _modelName;
            }
        }

        public static string SystemVersion
        {
            get
            {
                if (string.IsNullOrEmpty(_systemVersion))
                {
                    GetVendorModelAndVersion();
                }
                return _systemVersion;
            }
        }
        #endregion

        // System chassis type is for a portable system or the system has a battery
        public static bool IsLaptop()
        {
            // A matching chassis type decides the result alone, so the battery WMI query only runs
            // when the chassis is not one of the four portable types.
            ChassisTypes currentChassisType = GetCurrentChassisType();
            return (currentChassisType == ChassisTypes.Portable ||
                    currentChassisType == ChassisTypes.Laptop ||
                    currentChassisType == ChassisTypes.Notebook ||
                    currentChassisType == ChassisTypes.SubNotebook ||
                    SystemHasBattery());
        }

        /// <summary>
        /// Values run from 1 (Other) to 24 (SealedCasePc) in declaration order, the range that
        /// GetCurrentChassisType accepts.
        /// </summary>
        private enum ChassisTypes : int
        {
            Other = 0x01,
            Unknown,
            Desktop,
            LowProfileDesktop,
            PizzaBox,
            MiniTower,
            Tower,
            Portable,
            Laptop,
            Notebook,
            Handheld,
            DockingStation,
            AllInOne,
            SubNotebook,
            SpaceSaving,
            LunchBox,
            MainSystemChassis,
            ExpansionChassis,
            SubChassis,
            BusExpansionChassis,
            PeripheralChassis,
            StorageChassis,
            RackMountChassis,
            SealedCasePc
        }


        /// <summary>
        /// Runs once, before the first use of any static member, so that first use pays for five
        /// WMI queries plus the summary build. Collect runs first so the summary reads the
        /// fragments it has just cached.
        /// </summary>
        static SystemInfo()
        {
            Collect();
            AssembleFriendlySystemInfo();
        }

        /// <summary>
        /// Calling this again refreshes the five cached fragments but does not rebuild
        /// FriendlySystemInfo.
        /// </summary>
        public static void Collect()
        {
            system = System_ID();
            cpu = CPU_ID();
            motherBoard = MotherBoard_ID();
            os = OS_ID();
            ram = RAM_ID();
        }

        #region Hardware
        private static string CPU_ID()
        {
            // With addCaptions true, each WMI property name doubles as its caption. The fragment
            // therefore reads "CPU" : { "Caption" : "...", "Name" : "...", ... } and has runs of
            // spaces collapsed.
            return RemoveSpaces(getInfo("Win32_Processor", new string[] { "Caption", "Name", "ProcessorID", "Manufacturer" }, "CPU", addCaptions: true));
        }
        private static string BIOS_ID()
        {
            return RemoveSpaces(getInfo("Win32_BIOS", new string[] { "Manufacturer", "SMBIOSBIOSVersion", "SerialNumber", "Version", "ReleaseDate", "IdentificationCode" }, "BIOS", addCaptions: true));
        }
        private static string HDD_ID()
        {
            return RemoveSpaces(getInfo("Win32_DiskDrive", new string[] { "Caption", "Model", "Manufacturer", "Signature", "DeviceID", "Size" }, "HDD", addCaptions: true));
        }
        #endregion

        #region Software
        private static string System_ID()
        {
            return RemoveSpaces(getInfo("Win32_ComputerSystem", new string[] { "Name", "Model", "Manufacturer", "OEMStringArray" }, "System", addCaptions: true));
        }
        private static string RAM_ID()
        {
            return RemoveSpaces(getInfo("Win32_PhysicalMemory", new string[] { "Caption", "Capacity", "Speed" }, "RAM", addCaptions: true));
        }
        #endregion

        /// <summary>
        /// ID for Mainboard
        /// </summary>
        /// <returns>ID for Mainboard</returns>
        private static string MotherBoard_ID()
        {
            return RemoveSpaces(getInfo("Win32_BaseBoard", new string[] { "Name", "Model", "Manufacturer", "Product", "SerialNumber", "OtherIdentifyingInfo" }, "MainBoard", addCaptions: true));
        }

        /// <summary>
        /// ID for Graphics Card
        /// </summary>
        /// <returns>ID for Graphics Card</returns>
        private static string VideoCard_ID()
        {
            return RemoveSpaces(getInfo("Win32_VideoController", new string[] { "Name", "VideoProcessor", "DeviceID", "DriverVersion", "AdapterRAM" }, "VideoCard", addCaptions: true));
        }

        /// <summary>
        /// ID for Network Card
        /// </summary>
        /// <returns>ID for Network Card</returns>
        private static string MAC_ID()
        {
            return RemoveSpaces(getInfo("Win32_NetworkAdapterConfiguration", new string[] { "Caption", "MACAddress" }, "MAC", addCaptions: true));
        }

        private static string OS_ID()
        {
            return RemoveSpaces(getInfo("Win32_OperatingSystem", new string[] { "Caption", "OSArchitecture", "OSLanguage", "Version", "ServicePackMajorVersion", "ServicePackMinorVersion", "BuildType", "CountryCode", "CurrentTimeZone", "Locale", "WindowsDirectory" }, "OS", addCaptions: true));
        }

        #region Helpers

        /// <summary>
        /// Returns the first non-empty value of one property across the instances of a WMI class.
        /// When wmiMustBeTrue is given, only instances whose named property reads "true"
        /// (case-insensitive) count. An instance that throws, for example on a null property, is
        /// skipped, and a failure of the whole query yields an empty string.
        /// </summary>
        private static string getID(string wmiClass, string wmiProperty, string wmiMustBeTrue = null)
        {
            string result = "";
            try
            {
                ManagementClass mc = new ManagementClass(wmiClass);
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    try
                    {
                        if (string.IsNullOrEmpty(wmiMustBeTrue))
                        {
                            string value = mo[wmiProperty].ToString();
                            if (!string.IsNullOrEmpty(value))
                            {
                                result = value;
                                break;
                            }
                        }
                        else if (mo[wmiMustBeTrue].ToString().ToLower() == "true")
                        {
                            string value = mo[wmiProperty].ToString();
                            if (!string.IsNullOrEmpty(value))
                            {
                                result = value;
                                break;
                            }
                        }
                    }
                    catch
                    {
                        // Make sure we cycle through everything
                        continue;
                    }
                }
            }
            catch
            {
                // This one shouldn't matter
            }
            return result;
        }

        private static string getInfo(string wmiClass, string[] wmiProperty, string wmiName, bool addCaptions = false)
        {
            if (addCaptions)
            {
                // Passing the property array as its own captions labels every value with its WMI
                // property name.
                return getInfo(wmiClass, wmiProperty, wmiProperty, wmiName);
            }

            // The other overload writes a value only when a caption exists, so without captions no
            // property text is produced.
            return getInfo(wmiClass, wmiProperty, null, wmiName);
        }

        /// <summary>
        /// For each WMI instance, builds "{ "Caption" : "value", ... }" from the non-empty
        /// properties, then joins the instances with ", " and prefixes the quoted wmiName. An
        /// instance with no written property throws when its trailing ", " is trimmed, which the
        /// outer catch absorbs, ending the loop.
        /// </summary>
        private static string getInfo(string wmiClass, string[] wmiProperties, string[] captions, string wmiName)
        {
            // Safeguard
            if (string.IsNullOrEmpty(wmiClass))
                return "";

            // Safeguard
            if (string.IsNullOrEmpty(wmiName))
                wmiName = "Unknown";

            // Safeguard
            if (wmiProperties == null || wmiProperties.Length < 1)
                return "";

            // Safeguard
            if (captions != null && captions.Length != wmiProperties.Length)
            {
                // A caption array of the wrong length is dropped rather than indexed out of step
                // with the properties.
                captions = null;
            }

            // Initialize StringBuilders
            StringBuilder info = new StringBuilder();

            // Initalize instance count
            int mobjCount = -1;

            // mobjCount starts at -1, so it is 0 after exactly one instance and picks the
            // key-value form below. Zero or several instances give the bracketed array form.
            try
            {
                ManagementClass mc = new ManagementClass(wmiClass);
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    // Initalize StringBuilder
                    StringBuilder instanceInfo = new StringBuilder();

                    // Add information to instanceInfo
                    for (int i = 0; i < wmiProperties.Length; i++)
                    {
                        try
                        {
                            // A null property value makes GetType throw; the empty catch below
                            // skips that property and moves on to the next.
                            if (mo[wmiProperties[i]].GetType() == typeof(string[]))
                            {
                                if (captions != null && !string.IsNullOrEmpty(captions[i]))
                                {

                                    var properties = (string[])mo[wmiProperties[i]];
                                    StringBuilder sb = new StringBuilder();
                                    foreach (var p in properties)
                                    {
                                        // Empty array elements are left out, so [ "a", "", "b" ]
                                        // becomes "a", "b".
                                        if (string.IsNullOrEmpty(p))
                                            continue;

                                        // Character 34 is the double quote, so each element is
                                        // written quoted and followed by ", ".
                                        sb.Append(
                                            ((char)34).ToString() +
                                            p +
                                            ((char)34).ToString() +
                                            ", ");
                                    }
                                    // Drops the final ", ". If every element was empty, the
                                    // builder is empty, this throws, and the whole array property
                                    // is skipped by the inner catch.
                                    sb.Remove(sb.Length - 2, 2);
                                    instanceInfo.Append(
                                        ((char)34).ToString() +
                                        captions[i] +
                                        ((char)34).ToString() +
                                        " : [" +
                                        sb.ToString().Trim() +
                                        "], ");

                                }
                            }
                            else
                            {
                                // Non-array values such as numbers go through ToString, so a
                                // Capacity of 8589934592 is written as "Capacity" : "8589934592".
                                string value = mo[wmiProperties[i]].ToString();
                                if (!string.IsNullOrEmpty(value) && captions != null && !string.IsNullOrEmpty(captions[i]))
                                {
                                    instanceInfo.Append(
                                        ((char)34).ToString() +
                                        captions[i] +
                                        ((char)34).ToString() +
                                        " : " +
                                        ((char)34).ToString() +
                                        value.Trim() +
                                        ((char)34).ToString() +
                                        ", ");
                                }

                            }
                        }
                        catch
                        {
                        }
                    }
                    // Remove remainder
                    instanceInfo.Remove(instanceInfo.Length - 2, 2);

                    // Increment counter
                    mobjCount++;

                    // Combine mulitple wmiObjects
                    info.Append("{ " + instanceInfo.ToString() + " }, ");
                }

                // Remove remainder
                info.Remove(info.Length - 2, 2);
            }
            catch
            {
            }


            // Return Key-Value format
            if (mobjCount == 0)
            {
                // Exactly one instance: the result is "Name" : { ... } with no brackets. With no
                // instances, the trim of the empty builder throws and is caught, giving "Name" : [
                // ].
                return ((char)34).ToString() +
                    wmiName +
                    ((char)34).ToString() +
                    " : " +
                    info.ToString();
            }

            // Return array format
            return ((char)34).ToString() +
                    wmiName +
                    ((char)34).ToString() +
                    " : [ " +
                    info.ToString() +
                    " ]";

        }
        #endregion

        /// <summary>
        /// System Information (System Manufacturer + Model Name, CPU, Mainboard, RAM, Operating System)
        /// </summary>
        public static string ChosenInfo
        {
            // Reading System, CPU, MotherBoard and RAM here can trigger their queries again if
            // their cached values are empty.
            get
            {
                // Initialize a new Stringbuilder
                StringBuilder info = new StringBuilder();

                info.Append(System + ", ");
                info.Append(CPU + ", ");
                info.Append(MotherBoard + ", ");
                info.Append(RAM + ", ");
                // The OS part comes from OSVersionInfo, not from the OS fragment cached in this
                // class.
                info.Append(OSVersionInfo.OperatingSystemInfo);

                return "{ " + info.ToString() + " }";
            }
        }

        /// <summary>
        /// Complete System Information (CPU, Mainboard, BIOS, Operating System, RAM, Video Card, Network Card)
        /// </summary>
        public static string TotalSystemInfo
        {
            // Each fragment goes on its own line. The first read of BIOS, HDD, VideoCard and MAC
            // runs their WMI queries here.
            get
            {
                // Initialize a new Stringbuilder
                StringBuilder info = new StringBuilder();

                info.AppendLine(CPU);
                info.AppendLine(MotherBoard);
                info.AppendLine(BIOS);
                info.AppendLine(OS);
                info.AppendLine(RAM);
                info.AppendLine(HDD);
                info.AppendLine(VideoCard);
                info.AppendLine(MAC);

                return info.ToString();
            }
        }

        /// <summary>
        /// Remove Unnecessary Whitespace
        /// </summary>
        /// <param name="text">String to remove spaces from</param>
        /// <returns>String without spaces</returns>
        private static string RemoveSpaces(string text)
        {
            // Safeguard
            if (string.IsNullOrEmpty(text))
            {
                // Null and empty input both give an empty string.
                return "";
            }

            // Initialize a new StringBuilder
            StringBuilder sb = new StringBuilder();

            // Keeps a space only when the previously kept character was not a space, so "a   b"
            // becomes "a b". Only the ' ' character counts, so tabs and newlines stay as they are.
            // pchar tracks the last kept character, not the last one read.
            try
            {
                // Preserve the first character
                sb.Append(text[0]);

                // Char tracking
                char pchar = text[0];

                // Cycle through all characters
                for (int i = 1; i < text.Length; i++)
                {
                    // Make sure that there aren't any double spaces
                    if (text[i] != ' ' || pchar != ' ')
                    {
                        // Update char tracking
                        pchar = text[i];

                        sb.Append(text[i]);
                    }
                }
            }
            catch (Exception e)
            {
                // Logged, and the text built so far is still returned.
                Logger.Report_Error(e, "SystemInfoModel\nRemoveSpaces", text);
            }



            // Return the result
            return sb.ToString();
        }

        /// <summary>
        /// Turns the OS, RAM and CPU fragments into plain "Caption value" pieces by stripping
        /// punctuation and splitting on commas, then picks values by caption prefix. When both the
        /// OS name and the processor come out empty, it falls back to the registry and
        /// OSVersionInfo. Any exception is logged and leaves _systemInfo unchanged.
        /// </summary>
        private static void AssembleFriendlySystemInfo()
        {
            string osName = "", bitVersion = "", ram = "0", processor = "";
            // Select the necessary info from all the other system information
            string[] os = ApplyFilters(OS).Split(',');
            // After filtering, a RAM piece reads like " Capacity  8589934592". Splitting on commas
            // also cuts any value that itself contains a comma.
            string[] ram_details = ApplyFilters(RAM).Split(',');
            string[] cpu = ApplyFilters(CPU).Split(',');

            try
            {
                // OS Name, bitVersion
                for (int i = 0; i < os.Length; i++)
                {
                    // ApplyFilters removes every "OS" substring, so the OSArchitecture caption
                    // arrives as "Architecture". The OSLanguage caption becomes "Language" and
                    // does not match either branch.
                    if (os[i].Contains(" Caption "))
                        osName += os[i].Replace(" Caption ", "");
                    else if (os[i].Contains("Architecture "))
                        bitVersion += os[i].Replace("Architecture ", "");
                }

                // RAM
                for (int i = 0; i < ram_details.Length; i++)
                {
                    // Bytes
                    if (ram_details[i].Contains("Capacity "))
                    {
                        // Convert to MegaBytes
                        double mbvalue = Math.Pow(1024, 2);
                        // Adds each module's bytes divided by 1048576 to the running total. For
                        // example, two modules of 8589934592 bytes give 8192 + 8192 = "16384".
                        ram = (Convert.ToDouble(ram) + Convert.ToDouble(ram_details[i].Replace("Capacity ", "")) / mbvalue).ToString();
                    }
                }

                // Processor
                for (int i = 0; i < cpu.Length; i++)
                {
                    // Name
                    if (cpu[i].Contains("Name "))
                        processor += cpu[i].Replace("Name ", "");
                }

                // Final Processing
                ram += " MB RAM";
                // Every lowercase b becomes B, so "64-bit" becomes "64-Bit System".
                bitVersion = bitVersion.Replace('b', 'B') + " System";

                // Each summary field is cut to at most 40 characters, so a 55-character processor
                // name keeps its first 40.
                int charLimit = 40;

                // Trim lengths to be under charLimit
                osName = charLimit < osName.Length ? osName.Substring(0, charLimit) : osName;
                ram = charLimit < ram.Length ? ram.Substring(0, charLimit) : ram;
                processor = charLimit < processor.Length ? processor.Substring(0, charLimit) : processor;
                bitVersion = charLimit < bitVersion.Length ? bitVersion.Substring(0, charLimit) : bitVersion;
                // Both being empty indicates the WMI-based parsing produced nothing, so every
                // field is taken from other sources and the earlier values are replaced.
                if (processor == "" && osName == "")
                {
                    RegistryKey hklm = Registry.LocalMachine;
                    // OpenSubKey returns null when the key is missing: the processor name then
                    // stays empty and the rest is still filled.
                    hklm = hklm.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0");
                    object obj = hklm == null ? null : hklm.GetValue("ProcessorNameString");
                    processor = Convert.ToString(obj);

                    // Integer division by 1048576 drops any partial megabyte.
                    ram = Convert.ToString(OSVersionInfo.TotalRAM / (ulong)Math.Pow(1024, 2)) + " MB RAM";

                    // Every "Win" in the OperatingSystem value's text is removed before the
                    // "Microsoft Windows " prefix is added.
                    osName = "Microsoft Windows " + OSVersionInfo.OperatingSystem.ToString().Replace("Win", "");
                    bitVersion = OSVersionInfo.OSArchitecture + " System";
                }

                _systemInfo = new SystemInformationData();
                _systemInfo.OsName = osName;
                _systemInfo.Processor = processor;
                _systemInfo.Ram = ram;
                _systemInfo.BitVersion = bitVersion;
                _systemInfo.ImagePath = "";
                // Reading VendorName, ModelName and SystemVersion here runs the vendor and model
                // WMI queries if they have not run yet.
                _systemInfo.SystemType = GetFormattedVendorModelAndVersion(VendorName, ModelName, SystemVersion);
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "SystemInfo\nGetSystemDetails");
            }
        }

        /// <summary>
        /// Parses the motherboard fragment back into key/value pairs and joins Manufacturer, Name
        /// and Product, in that order, each followed by a space. Pieces holding more than one colon
        /// are dropped. A repeated key, for example from a second board instance, throws in Add,
        /// and the catch then returns an empty string.
        /// </summary>
        static string GetMotherboardFriendlyName()
        {
            string resultString = "";
            try
            {
                // Removing the quotes, braces and "MainBoard : " prefix leaves "Name : x, Product
                // : y, ...", ready to split on commas and colons.
                IEnumerator parts = MotherBoard.Replace("\"", "").Replace("{", "").Replace("}", "").Replace("MainBoard : ", "").Split(',').GetEnumerator();
                Dictionary<string, string> mobDic = new Dictionary<string, string>();
                while (parts.MoveNext())
                {
                    if (parts.Current != null)
                    {
                        var line = parts.Current.ToString();
                        var keyAndValue = line.Split(':');
                        if (keyAndValue.Length == 2)
                        {
                            mobDic.Add(keyAndValue[0].Trim(), keyAndValue[1].Trim());
                        }
                    }
                }

                List<string> keyNames = new List<string>();
                keyNames.Add("Manufacturer");
                keyNames.Add("Name");
                keyNames.Add("Product");
                foreach (string keyName in keyNames)
                {
                    if (mobDic.ContainsKey(keyName))
                    {
                        resultString += string.Format("{0} ", mobDic[keyName]);
                    }
                }
            }
            catch
            { }
            return resultString;

        }

        private static string ApplyFilters(string inputString)
        {
            // Removal is case-sensitive and also hits matches inside values, so any "OS", "RAM" or
            // "CPU" within a value is lost too.
            string[] stringsToRemove = { "\"", "OS", "RAM", "CPU", ":", "{", "}", "[", "]" };

            foreach (string stringelem in stringsToRemove)
            {
                inputString = inputString.Replace(stringelem, "");
            }

            return inputString;
        }

        #region System Tyoe
        /// <summary>
        /// Returns the first chassis code between 1 and 24 found on any enclosure instance; codes
        /// outside that range are ignored. If none is found, or the query throws (including on a
        /// null ChassisTypes array), the result is Unknown.
        /// </summary>
        private static ChassisTypes GetCurrentChassisType()
        {
            try
            {
                ManagementClass s = new ManagementClass("Win32_SystemEnclosure");
                foreach (ManagementObject obj in s.GetInstances())
                {
                    ushort[] currChassisTypes = (ushort[])obj["ChassisTypes"];
                    foreach (int currChassisType in currChassisTypes)
                    {
                        if (currChassisType > 0 && currChassisType < 0x19)
                        {
                            return (ChassisTypes)currChassisType;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "SystemType.GetCurrentChassisType");
            }

            return ChassisTypes.Unknown;
        }

        /// <summary>
        /// Vendor and version come from the first Win32_ComputerSystemProduct instance, and the
        /// model from the first Win32_ComputerSystem instance. The fields are cleared first, so a
        /// failed query leaves them empty and the lazy getters will retry.
        /// </summary>
        private static void GetVendorModelAndVersion()
        {
            _vendorName = "";
            _modelName = "";
            _systemVersion = "";

            try
            {
                ManagementClass s = new ManagementClass("Win32_ComputerSystemProduct");
                foreach (ManagementObject obj in s.GetInstances())
                {
                    _vendorName = (string)obj["Vendor"];
                    _systemVersion = (string)obj["Version"];
                    break;
                }

                s = new ManagementClass("Win32_ComputerSystem");
                foreach (ManagementObject obj in s.GetInstances())
                {
                    _modelName = (string)obj["Model"];

                    break;
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "SystemInfo.GetVendorAndVersion");
            }
        }

        /// <summary>
        /// Drops trailing parts until the combined length is under 33. With lengths 10, 12 and 8,
        /// the total is 30, so all three parts are kept. With lengths 10, 25 and 8, the total is 43
        /// and vendor plus model is 35, so only the vendor is kept.
        /// </summary>
        private static string GetFormattedVendorModelAndVersion(string vendor, string model, string version)
        {
            if ((vendor.Length + model.Length + version.Length) < 33)
            {
                return string.Format("{0} {1} {2}", vendor, model, version);
            }
            else if ((vendor.Length + model.Length) < 33)
            {
                return string.Format("{0} {1}", vendor, model);
            }
            else
            {
                return string.Format("{0}", vendor);
            }
        }

        /// <summary>
        /// Any Win32_Battery instance counts as having a battery; a failed query is logged and
        /// treated as no battery.
        /// </summary>
        private static bool SystemHasBattery()
        {
            try
            {
                ManagementClass s = new ManagementClass("Win32_Battery");
                ManagementObjectCollection moc = s.GetInstances();
                return (moc.Count > 0);
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "SystemType.SystemHasBattery");
            }

            return false;
        }
        #endregion
    }
}
