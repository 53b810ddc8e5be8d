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
        ScanningPaused,
        // Names the program's pages use. NotSet, Paused and DriverFound read the states above;
        // Waiting and Fixing are the placeholders a category shows while a fix runs.
        NotSet = Unknown,
        Paused = ScanningPaused,
        DriverFound = UpToDate,
        Waiting = ScanningPaused + 1,
        Fixing
    }

    public enum DriverFixState
    {
        Unknown,            //Hasn't been update yet
        NotNeeded,          //Not Required
        NeedsUpdate_Downloading,
        Downloaded_Installing,
        Updated,            
        FailedUpdate,       //Update Failed
        NoMatchFound,       //API couldn't find a match
        // Names the program's pages use for the states above
        Downloading = NeedsUpdate_Downloading,
        ReadyToInstall = Downloaded_Installing,
        FixCompletedSuccessfully = Updated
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
        Unknown,
        // Names the program's pages use (Home and SystemScan differ in a few). PrintQueues and
        // SerialBusControllers share the last slot both pages list, which has no code above.
        PrintQueues,
        SerialBusControllers = PrintQueues,
        BiometricDevices = BC_Biometric,
        BluetoothDevices = BL_Bluetooth,
        DvdCdDrive = CD_CDDVD,
        DvdOrCdRomDrives = CD_CDDVD,
        DisplayAdapters = DA_Display,
        DiskDrives = DD_DiskDrive,
        FloppyDrive = FD_FloppyDisk,
        FirewireDevices = FW_Firewire,
        HardDiskControllers = HD_HardDiskControllers,
        HumanInterfaceDevices = HI_HID,
        ImagingDevices = IM_Imaging,
        InfraredDevices = IR_Infrared,
        Keyboards = KB_Keyboard,
        Modems = MD_Modem,
        MultifunctionPcmcia = MF_MultifunctionPCMCIA,
        MiceAndOtherPointingDevices = MS_Mice,
        MemoryTechnologyDrivers = MT_MemoryTechnologyDriver,
        NetworkAdapters = NT_Network,
        PcmciaDevices = PC_Pcmcia,
        PortsComLpt = PT_Ports,
        PortsComAndLpt = PT_Ports,
        Printers = PR_Printer,
        SdHostAdapters = SH_Sdhost,
        SoundVideoAndGameControllers = SO_SoundVideoGameControllers,
        SmartCardReaders = SR_SmartCardReaders,
        SystemDevices = SY_System,
        TapeDrives = TD_TapeDrive,
        UsbDevices = US_USB,
        WindowsCeUsbDevices = WC_WindowsCEUSBDevices,
        WindowsPortableDevices = WP_WindowsPortableDevice,
        Monitors = MN_Monitor,
        Processors = CP_CPU,
        UnknownDevices = Unknown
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
        FixingCompleted,
        FixingCompletedWithErrors,
        // Names the program's pages use (Home, SystemScan, RegisterFlow, UpdateDrivers), each an
        // alias of the state above that it means, so every page reads the scanner alike.
        NotScanned = Nothing,
        NotStarted = Nothing,
        Waiting = Nothing,
        Running = Scannning,
        RunningScan = Scannning,
        Scanning = Scannning,
        RunningSingleDeviceScan = Scannning,
        Paused = ScanningPaused,
        PausedScan = ScanningPaused,
        PausedSingleDeviceScan = ScanningPaused,
        ScanAborted = ScanningStopped,
        ScanCompleted = ScanningCompleted,
        Completed = ScanningCompleted,
        Updating = Fixing,
        UpdatingDrivers = Fixing,
        DownloadingCanceled = FixingStopped,
        FixingCompletedSuccessfully = FixingCompleted
    }
}
