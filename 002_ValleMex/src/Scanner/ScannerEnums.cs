namespace ValleMex.Scanner
{
    /// <summary>
    /// Driver.CompareTo ranks these by explicit cases rather than numeric value, so reordering
    /// members does not change sort order. ScanningPaused has no case there.
    /// </summary>
    public enum DriverScanState
    {
        Unknown,
        Missing,
        OutOfDate,
        UpToDate,
        Scanning,
        ScanningPaused
    }

    public enum DriverFixState
    {
        Unknown,            //Hasn't been update yet
        NotNeeded,          //Not Required
        NeedsUpdate_Downloading,
        Downloaded_Installing,
        Updated,            
        FailedUpdate,       //Update Failed
        NoMatchFound        //API couldn't find a match
    }

    /// <summary>
    /// Driver maps each member to one localized "_Details" key and one default image. A new member
    /// without both gets an empty description and the hard disk controllers image. BC_Biometric is
    /// value 0 and so the default.
    /// </summary>
    public enum DriverCategory
    {
        BC_Biometric,
        BL_Bluetooth,
        CD_CDDVD,
        DA_Display,
        DD_DiskDrive,
        FD_FloppyDisk,
        FW_Firewire,
        HD_HardDiskControllers,
        HI_HID,
        IM_Imaging,
        IR_Infrared,
        KB_Keyboard,
        MD_Modem,
        MF_MultifunctionPCMCIA,
        MS_Mice,
        MT_MemoryTechnologyDriver,
        NT_Network,
        PC_Pcmcia,
        PT_Ports,
        SC_SCSI,
        SH_Sdhost,
        SO_SoundVideoGameControllers,
        SR_SmartCardReaders,
        SY_System,
        TD_TapeDrive,
        US_USB, 
        WC_WindowsCEUSBDevices,
        WP_WindowsPortableDevice,
        MN_Monitor,
        CP_CPU,
        PR_Printer,
        Unknown
    }

    public enum DriverFeedbackType
    {
        UpdateWorked,
        UpdateFailed,
        UserCommentDidNotDownload,
        UserCommentDidNotLaunch,
        UserCommentWrongLanguage,
        UserCommentInstalledNoChange,
        UserCommentInstalledNotWorking,
        UserCommentOther,
        UpdateUnknown
    }

    public enum DriverFileType
    {
        Unknown,
        Exe,
        Zip,
        Cab,
        Web
    }

    public enum ScannerStatus
    {
        Nothing,
        Scannning,
        ScanningPaused,
        ScanningStopped,
        ScanningCompleted,
        Fixing,
        FixingStopped,
        FixingCompleted 
    }
}
