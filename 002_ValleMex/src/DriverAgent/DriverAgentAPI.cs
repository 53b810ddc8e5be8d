using System.Runtime.InteropServices;
using System.Text;

namespace DriverAgent
{
    /// <summary>
    /// P/Invoke declarations for the native scan library. Signatures and the default calling
    /// convention must match the library's exports exactly.
    /// </summary>
    public static class DriverAgentAPI
    {
        //DLL in charge of the driver scan API calls
        private const string Dwclib = "dwc.dll";

        /// <summary>
        /// CharSet.Auto passes the path as UTF-16 on Windows NT-based systems. dwcVersion uses
        /// ANSI, and the remaining string arguments take the default ANSI marshaling.
        /// </summary>
        [DllImport("dwc.dll", CharSet = CharSet.Auto, EntryPoint = "dwcInitialize")]
        public static extern void dwcInitialize(string dataBaseFile);


        /// <summary>
        /// Keep a reference to the callback delegate in a field for as long as the native side may
        /// still call it. The garbage collector does not track the native copy.
        /// </summary>
        [DllImport("dwc.dll", EntryPoint = "dwcPerformScan")]
        public static extern void dwcPerformScan(ScanCallback callBackMethod);


        [DllImport("dwc.dll", CharSet = CharSet.Ansi, EntryPoint = "dwcVersion")]
        public static extern string dwcVersion();


        /// <summary>
        /// The StringBuilder's capacity must be at least bufferSize, because the library writes
        /// into it. The same applies to dwcGetScanXML_zipped, dwcGetScanID and dwcGetComputername.
        /// </summary>
        [DllImport("dwc.dll", EntryPoint = "dwcGetScanXML")]
        public static extern int dwcGetScanXML(StringBuilder buffer, int bufferSize);

        [DllImport("dwc.dll", EntryPoint = "dwcGetScanXML_zipped")]
        public static extern int dwcGetScanXML_zipped(StringBuilder buffer, int bufferSize);


        [DllImport("dwc.dll", EntryPoint = "dwcGetScanID")]
        public static extern int dwcGetScanID(StringBuilder buffer, int bufferSize);

        [DllImport("dwc.dll", EntryPoint = "dwcSetScanXML")]
        public static extern void dwcSetScanXML(string destination, int destLen);

        [DllImport("dwc.dll", EntryPoint = "dwcGetComputername")]
        public static extern int dwcGetComputername(StringBuilder buffer, int bufferSize);


        [DllImport("dwc.dll", EntryPoint = "dwcSetScanOptions")]
        public static extern void dwcSetScanOptions(int option);
    }

    //When dwcPerformScan is called, It will return the percentage complete, 
    //a scan state and then finally an error code.
    //the callback function will need to be defined as follows:
    //byte callBackFunc(byte Percentage, StatusCode status);
    //return 1 to stop the scan and 0 to continue
    //DriverAgentAPI.StatusCode: 0=Ok, 1=Stopped, 2=Error, 3=DrvChk, 4=NoDb
    public delegate byte ScanCallback(byte percentage, StatusCode status);
    //Enumerate the possible states w/ values specified
    public enum StatusCode : int
    {
        /// <summary>
        /// Values are explicit because they must equal the codes the native library passes to the
        /// callback.
        /// </summary>
        Ok = 0,
        Stopped = 1,
        Error = 2,
        DrvChk = 3,
        NoDb = 4
    }
}
