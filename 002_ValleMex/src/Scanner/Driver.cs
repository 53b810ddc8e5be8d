/*
 * Holds one scanned device's driver record. The scan and fix stages fill in its public fields, and
 * a Category property fills in a localized detail text when set. It also defines a sort order that
 * ranks drivers by scan state, and a helper that builds the path of a default category image. Most
 * string fields start as String.Empty, while Name, OSId, OSString and FixStateFailedUpdateReason
 * start null. The constructor sets both states to Unknown and gives each driver its own empty
 * instruction list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;


namespace ValleMex.Scanner
{
    public class Driver : IComparable
    {
        public string Name;
        public bool Fix;
        public DriverScanState ScanState;
        public DriverFixState FixState;
        public string FixStateFailedUpdateReason;
        /// <summary>
        /// InstallDate and NewDriverDate stay DateTime.MinValue until assigned, and ToString prints
        /// NewDriverDate even then.
        /// </summary>
        public DateTime InstallDate;
        public DateTime NewDriverDate;
        public bool UseNewDriverWebsiteUrl;
        /// <summary>
        /// Created empty by the constructor, so ToString can iterate it without a null check.
        /// </summary>
        public List<DriverInstructions> Instructions;
        public DriverFileType FileType;
        /// <summary>
        /// Replaced every time Category is set. It is empty until then, and for categories that
        /// have no details key.
        /// </summary>
        public string DriverDetails;
        public bool IsDetectedUSBDevice;

        public string FileName = String.Empty;
        public string DriverDownloadPath = String.Empty;
        public string DriverDownloadPathAndFilename = String.Empty;
        public string ProblemDetails = String.Empty;
        public string LandingImagePath = String.Empty;
        public string Icon = String.Empty;
        public string NewDriverVersion = String.Empty;
        public string NewDriverPublicId = String.Empty;
        public string NewDriverFileUrl = String.Empty;
        public string NewDriverFileUrlScraped = String.Empty;
        public string NewDriverWebsiteUrl = String.Empty;
        public string DesktopShortcutName = String.Empty;
        public string DownloadEstimate = String.Empty;
        public string DownloadTransferRate = String.Empty;
        public string WindowsHardwareIdentifier = String.Empty;
        /// <summary>
        /// OSId and OSString have no initializer and stay null until assigned; String.Format prints
        /// a null as empty text.
        /// </summary>
        public string OSId;
        public string OSString;
        public bool Reboot;
        public bool Ignore;
        public bool Updated;
        public bool Unplugged;
        public string ImagePath = String.Empty;
        public string UpdateEventId = String.Empty;
        public string LandingPageCategory = String.Empty;

        /// <summary>
        /// Its default value is 0, which is BC_Biometric, yet DriverDetails stays empty until the
        /// Category setter runs.
        /// </summary>
        private DriverCategory _category;

        public Driver()
        {
            // Both states start at Unknown, which sorts last among the ranked states in CompareTo;
            // the alias NotSet has the same value.
            ScanState = DriverScanState.Unknown;
            FixState = DriverFixState.Unknown;
            Instructions = new List<DriverInstructions>();
            Fix = false;
            DriverDetails = String.Empty;
        }

        /// <summary>
        /// Builds a multi-line dump with one "Label: value" line per field, each ending in CRLF,
        /// and each instruction on its own tab-indented line. For example, Name "Audio" with two
        /// instructions yields "Name: Audio", the other fields, "Instructions:" and then two lines
        /// that start with a tab.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(String.Format("Name: {0}\r\n", Name));
            // Enum values are printed by Enum.ToString, and a value with aliases, such as
            // UpToDate, which is also named DriverFound, may print under either name.
            sb.Append(String.Format("ScanState: {0}\r\n", ScanState));
            sb.Append(String.Format("FixState: {0}\r\n", FixState));
            sb.Append(String.Format("Fix: {0}\r\n", Fix));
            sb.Append(String.Format("OSId: {0}\r\n", OSId));
            sb.Append(String.Format("OSString: {0}\r\n", OSString));
            sb.Append(String.Format("NewDriverID: {0}\r\n", NewDriverPublicId));
            sb.Append(String.Format("NewDriverFileUrl: {0}\r\n", NewDriverFileUrl));
            sb.Append(String.Format("NewDriverFileUrlScraped: {0}\r\n", NewDriverFileUrlScraped));
            sb.Append(String.Format("NewDriverWebsiteUrl: {0}\r\n", NewDriverWebsiteUrl));
            sb.Append(String.Format("NewDriverVersion: {0}\r\n", NewDriverVersion));
            sb.Append(String.Format("NewDriverDate: {0}\r\n", NewDriverDate));
            sb.Append(String.Format("DriverDownloadFullPath: {0}\r\n", DriverDownloadPathAndFilename));
            sb.Append(String.Format("FileName: {0}\r\n", FileName));
            sb.Append(String.Format("ImagePath: {0}\r\n", ImagePath));
            sb.Append(String.Format("LandingImagePath: {0}\r\n", LandingImagePath));
            // Reads the property, not the field. Many categories share their value with page
            // aliases such as Keyboards, so the printed name may be either one.
            sb.Append(String.Format("Category: {0}\r\n", Category));
            sb.Append(String.Format("Instructions:\r\n", Instructions.ToString()));
            foreach (DriverInstructions instruction in Instructions)
            {
                // DriverInstructions.ToString calls ToString on Command and Param, so neither may
                // be set to null.
                sb.Append(String.Format("\t{0}\r\n", instruction.ToString()));
            }
            sb.Append(String.Format("DesktopShortcutName: {0}\r\n", DesktopShortcutName));

            return sb.ToString();
        }

        /// <summary>
        /// Setting this recomputes DriverDetails. For any category with a details key, that goes
        /// through LanguageDictionary, so the first such set in a process loads the language file,
        /// and a key missing from that file throws KeyNotFoundException.
        /// </summary>
        public DriverCategory Category
        {
            get { return _category; }
            set
            {
                // Stored first because _driverDetailsFromCategory reads _category rather than the
                // incoming value.
                _category = value;
                // after the driver category is defined initialize Driver Details field
                DriverDetails = _driverDetailsFromCategory();
            }
        }

        #region IComparable interface implementation.
        /// <summary>
        /// Orders drivers by ScanState as OutOfDate, Missing, UpToDate, Scanning, Unknown, so
        /// sorting [Unknown, UpToDate, OutOfDate, Missing] gives [OutOfDate, Missing, UpToDate,
        /// Unknown]. The outer switch picks the other driver's state and the inner switch this
        /// driver's state; returning 1 places this driver after the other.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            // A null obj throws when ScanState is read, and any object that is not a Driver fails
            // the cast.
            Driver otherDriver = (Driver) obj;

            switch (otherDriver.ScanState)
            {
                // driver to compare is out dated

                case DriverScanState.OutOfDate:
                    // The other driver is OutOfDate, the top rank, so this driver ties only when
                    // it is also OutOfDate and otherwise comes after it.
                    switch (this.ScanState)
                   {
                        case DriverScanState.OutOfDate:
                            // Equal states always return 0, which keeps x.CompareTo(x) at zero as
                            // sorting needs.
                            return 0;

                        case DriverScanState.Missing:
                            return 1;
                        
                        case DriverScanState.UpToDate:
                            return 1;
                        
                        case DriverScanState.Scanning:
                            return 1;

                        case DriverScanState.Unknown:
                            return 1;
                        
                            // All other drivers are equal
                        
                        default:
                            // ScanningPaused (also named Paused), Waiting and Fixing are unranked
                            // and tie with every state.
                            return 0;
                   }
                    
                // driver to compare is missing
                    
                case DriverScanState.Missing:
                    // The other driver is Missing. Only an OutOfDate driver precedes it by
                    // returning -1, while UpToDate, Scanning and Unknown follow it.
                    switch (this.ScanState)
                   {
                        case DriverScanState.OutOfDate:
                            return -1;

                        case DriverScanState.Missing:
                            return 0;
                        
                        case DriverScanState.UpToDate:
                            return 1;
                        
                        case DriverScanState.Scanning:
                            return 1;
                        
                        case DriverScanState.Unknown:
                            return 1;
                        
                            // All other drivers are equal
                        default:
                            return 0;
                   }
                    
                // driver to compare is up to date
                    
                case DriverScanState.UpToDate:
                    // The other driver is UpToDate. OutOfDate and Missing come before it, and
                    // Scanning and Unknown come after it.
                    switch (this.ScanState)
                   {
                        case DriverScanState.OutOfDate:
                            return -1;
                        
                        case DriverScanState.Missing:
                            return -1;
                        
                        case DriverScanState.UpToDate:
                            return 0;
                        
                        case DriverScanState.Scanning:
                            return 1;
                        
                        case DriverScanState.Unknown:
                            return 1;
                        
                            // All other drivers are equal
                        default:
                            return 0;
                   }

                // driver to compare is being scanned
                    
                case DriverScanState.Scanning:
                    // The other driver is Scanning. Only Unknown ranks lower, so it is the only
                    // case here that returns 1.
                    switch (this.ScanState)
                   {
                        case DriverScanState.OutOfDate:
                            return -1;
                        
                        case DriverScanState.Missing:
                            return -1;
                        
                        case DriverScanState.UpToDate:
                            return -1;
                        
                        case DriverScanState.Scanning:
                            return 0;
                        
                        case DriverScanState.Unknown:
                            return 1;
                        
                            // All other drivers are equal
                        default:
                            return 0;
                   }
                // driver to compare is unknown

                case DriverScanState.Unknown:
                    // The other driver is Unknown, the lowest rank, so every other ranked state of
                    // this driver returns -1 and comes first.
                    switch (this.ScanState)
                    {
                        case DriverScanState.OutOfDate:
                            return -1;

                        case DriverScanState.Missing:
                            return -1;

                        case DriverScanState.UpToDate:
                            return -1;

                        case DriverScanState.Scanning:
                            return -1;

                        case DriverScanState.Unknown:
                            return 0;

                        // All other drivers are equal
                        default:
                            return 0;
                    }

                // All other drivers are equal
                    
                default:
                    // When the other driver is in an unranked state, the result is 0 whatever this
                    // driver's state. Because List.Sort is not stable, this method does not fix
                    // where such drivers land among the ranked ones.
                    return 0;
            }
        }
        #endregion IComparable interface implementation.

        /// <summary>
        /// Looks up the localized description under the key "&lt;enum name&gt;_Details"; for
        /// example, KB_Keyboard reads "KB_Keyboard_Details". Page aliases such as Keyboards share
        /// the value and take the same case.
        /// </summary>
        private String _driverDetailsFromCategory()
        {
            switch (this._category)
            {
                case DriverCategory.BC_Biometric: return LanguageDictionary.GetValue("BC_Biometric_Details");
                case DriverCategory.BL_Bluetooth: return LanguageDictionary.GetValue("BL_Bluetooth_Details");
                case DriverCategory.CD_CDDVD: return LanguageDictionary.GetValue("CD_CDDVD_Details");
                case DriverCategory.DA_Display: return LanguageDictionary.GetValue("DA_Display_Details");
                case DriverCategory.DD_DiskDrive: return LanguageDictionary.GetValue("DD_DiskDrive_Details");
                case DriverCategory.FD_FloppyDisk: return LanguageDictionary.GetValue("FD_FloppyDisk_Details");
                case DriverCategory.FW_Firewire: return LanguageDictionary.GetValue("FW_Firewire_Details");
                case DriverCategory.HD_HardDiskControllers: return LanguageDictionary.GetValue("HD_HardDiskControllers_Details");
                case DriverCategory.HI_HID: return LanguageDictionary.GetValue("HI_HID_Details");
                case DriverCategory.IM_Imaging: return LanguageDictionary.GetValue("IM_Imaging_Details");
                case DriverCategory.IR_Infrared: return LanguageDictionary.GetValue("IR_Infrared_Details");
                case DriverCategory.KB_Keyboard: return LanguageDictionary.GetValue("KB_Keyboard_Details");
                case DriverCategory.MD_Modem: return LanguageDictionary.GetValue("MD_Modem_Details");
                case DriverCategory.MF_MultifunctionPCMCIA: return LanguageDictionary.GetValue("MF_MultifunctionPCMCIA_Details");
                case DriverCategory.MS_Mice: return LanguageDictionary.GetValue("MS_Mice_Details");
                case DriverCategory.MT_MemoryTechnologyDriver: return LanguageDictionary.GetValue("MT_MemoryTechnologyDriver_Details");
                case DriverCategory.NT_Network: return LanguageDictionary.GetValue("NT_Network_Details");
                case DriverCategory.PC_Pcmcia: return LanguageDictionary.GetValue("PC_Pcmcia_Details");
                case DriverCategory.PT_Ports: return LanguageDictionary.GetValue("PT_Ports_Details");
                case DriverCategory.SC_SCSI: return LanguageDictionary.GetValue("SC_SCSI_Details");
                case DriverCategory.SH_Sdhost: return LanguageDictionary.GetValue("SH_Sdhost_Details");
                case DriverCategory.SO_SoundVideoGameControllers: return LanguageDictionary.GetValue("SO_SoundVideoGameControllers_Details");
                case DriverCategory.SR_SmartCardReaders: return LanguageDictionary.GetValue("SR_SmartCardReaders_Details");
                case DriverCategory.SY_System: return LanguageDictionary.GetValue("SY_System_Details");
                case DriverCategory.TD_TapeDrive: return LanguageDictionary.GetValue("TD_TapeDrive_Details");
                case DriverCategory.US_USB: return LanguageDictionary.GetValue("US_USB_Details");
                case DriverCategory.WC_WindowsCEUSBDevices: return LanguageDictionary.GetValue("WC_WindowsCEUSBDevices_Details");
                case DriverCategory.WP_WindowsPortableDevice: return LanguageDictionary.GetValue("WP_WindowsPortableDevice_Details");
                case DriverCategory.MN_Monitor: return LanguageDictionary.GetValue("MN_Monitor_Details");
                case DriverCategory.CP_CPU: return LanguageDictionary.GetValue("CP_CPU_Details");
                case DriverCategory.PR_Printer: return LanguageDictionary.GetValue("PR_Printer_Details");
                // Unknown, and any value with no case such as PrintQueues, returns empty text
                // without touching LanguageDictionary, so such a Category set does not load the
                // language file.
                case DriverCategory.Unknown: return String.Empty;
                default: return String.Empty;
            }
        }

        /// <summary>
        /// Builds a full path to a bundled category image under the process's current working
        /// directory, not the executable's folder. For example, current directory C:\App with
        /// KB_Keyboard and "en" gives C:\App\WebUI\en\lib\images\defaultDeviceImages\keyboards.png.
        /// No check is made that the file exists.
        /// </summary>
        public static string DefaultDriverImage(DriverCategory category, string selectedLanguage)
        {
            // selectedLanguage is inserted unchanged as a folder name, so it must match the
            // spelling of the WebUI subfolder.
            string appDir = Directory.GetCurrentDirectory() + "\\WebUI\\" + selectedLanguage + "\\lib";

            // The cases follow the image file names rather than enum order; enum aliases share
            // values and match the same case.
            switch (category)
            {
                case DriverCategory.BC_Biometric: return appDir + "\\images\\defaultDeviceImages\\biometric-devices.png";
                case DriverCategory.BL_Bluetooth: return appDir + "\\images\\defaultDeviceImages\\bluetooth-devices.png";
                case DriverCategory.DD_DiskDrive: return appDir + "\\images\\defaultDeviceImages\\disk-drives.png";
                case DriverCategory.DA_Display: return appDir + "\\images\\defaultDeviceImages\\display-adapters.png";
                case DriverCategory.CD_CDDVD: return appDir + "\\images\\defaultDeviceImages\\dvd-cd-rom-drives.png";
                case DriverCategory.FW_Firewire: return appDir + "\\images\\defaultDeviceImages\\firewire-devices.png";
                case DriverCategory.FD_FloppyDisk: return appDir + "\\images\\defaultDeviceImages\\floppy-drive.png";
                case DriverCategory.HD_HardDiskControllers: return appDir + "\\images\\defaultDeviceImages\\hard-disk-controllers.png";
                case DriverCategory.HI_HID: return appDir + "\\images\\defaultDeviceImages\\human-interface-devices.png";
                case DriverCategory.IM_Imaging: return appDir + "\\images\\defaultDeviceImages\\imaging-devices.png";
                case DriverCategory.IR_Infrared: return appDir + "\\images\\defaultDeviceImages\\infrared-devices.png";
                case DriverCategory.KB_Keyboard: return appDir + "\\images\\defaultDeviceImages\\keyboards.png";
                case DriverCategory.MT_MemoryTechnologyDriver: return appDir + "\\images\\defaultDeviceImages\\memory-technology-drivers.png";
                case DriverCategory.MS_Mice: return appDir + "\\images\\defaultDeviceImages\\mice-other-pointing-devices.png";
                case DriverCategory.MD_Modem: return appDir + "\\images\\defaultDeviceImages\\modems.png";
                case DriverCategory.MN_Monitor: return appDir + "\\images\\defaultDeviceImages\\monitors.png";
                case DriverCategory.MF_MultifunctionPCMCIA: return appDir + "\\images\\defaultDeviceImages\\multifunction-pcmcia.png";
                case DriverCategory.NT_Network: return appDir + "\\images\\defaultDeviceImages\\network-adapters.png";
                case DriverCategory.PC_Pcmcia: return appDir + "\\images\\defaultDeviceImages\\pcmcia-devices.png";
                case DriverCategory.PT_Ports: return appDir + "\\images\\defaultDeviceImages\\ports.png";
                case DriverCategory.PR_Printer: return appDir + "\\images\\defaultDeviceImages\\printers.png";
                case DriverCategory.SC_SCSI: return appDir + "\\images\\defaultDeviceImages\\scsi-devices.png";
                case DriverCategory.SH_Sdhost: return appDir + "\\images\\defaultDeviceImages\\sdhost.png";
                case DriverCategory.SR_SmartCardReaders: return appDir + "\\images\\defaultDeviceImages\\smart-card-readers.png";
                case DriverCategory.SO_SoundVideoGameControllers: return appDir + "\\images\\defaultDeviceImages\\sound-video-game-controllers.png";
                case DriverCategory.SY_System: return appDir + "\\images\\defaultDeviceImages\\system-devices.png";
                case DriverCategory.TD_TapeDrive: return appDir + "\\images\\defaultDeviceImages\\tape-drives.png";
                case DriverCategory.US_USB: return appDir + "\\images\\defaultDeviceImages\\usb-devices.png";
                case DriverCategory.WC_WindowsCEUSBDevices: return appDir + "\\images\\defaultDeviceImages\\windows-ce-usb-devices.png";
                case DriverCategory.WP_WindowsPortableDevice: return appDir + "\\images\\defaultDeviceImages\\windows-portable-devices.png";
                // CP_CPU, Unknown, PrintQueues and any other unlisted value reuse the hard disk
                // controllers image.
                default: return appDir + "\\images\\defaultDeviceImages\\hard-disk-controllers.png";
            }
        }

    }
}
