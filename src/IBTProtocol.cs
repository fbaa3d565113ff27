/*
 * Defines the COM contract for a device communication component and the sink that receives its
 * callbacks. Callers configure it through Init, then start operations with Begin methods that
 * return only a bool and take a ref string array of arguments, most also taking a Protocol value.
 * The events sink declares End callbacks named after those operations, each passing an OpResult
 * and an int code, plus ReportProgress for intermediate updates. Getters such as GetSerialPorts
 * and GetUSBDevices return string arrays.
 */
using System;

namespace calravia.DrariVel
{
    /// <summary>
    /// Dispatch-only, so COM sinks receive each callback by its DispId rather than by slot order;
    /// renumbering one breaks existing sinks.
    /// </summary>
    [System.Runtime.InteropServices.Guid("A66356CF-7408-4bf5-B02E-17158FE30DA3")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IBTProtocolEvents
    {
        /// <summary>
        /// The OpType says which kind of report this is, alongside a percentage, an operation code
        /// and a free-form string.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1)]
        void ReportProgress(OpType operationType, int percentage, int operationCode, string arg);

        [System.Runtime.InteropServices.DispId(2)]
        void EndFindAvailableSerialPorts(OpResult operationResult, int resultCode);

        [System.Runtime.InteropServices.DispId(3)]
        void EndFindUSBDevices(OpResult operationResult, int resultCode);

        [System.Runtime.InteropServices.DispId(4)]
        void EndDownloadConfig(OpResult operationResult, int resultCode);

        [System.Runtime.InteropServices.DispId(5)]
        void EndUploadConfig(OpResult operationResult, int resultCode);

        [System.Runtime.InteropServices.DispId(6)]
        void EndDownloadExtra(OpResult operationResult, int resultCode);

        [System.Runtime.InteropServices.DispId(7)]
        void EndDownloadConfigAndExtra(OpResult operationResult, int resultCode);

        /// <summary>
        /// The only callback with a third argument, a bool flag; the matching .NET delegate takes
        /// an object array there instead.
        /// </summary>
        [System.Runtime.InteropServices.DispId(8)]
        void EndFirmwareUpdate(OpResult operationResult, int resultCode, bool newFwUpdateRequired);

        [System.Runtime.InteropServices.DispId(9)]
        void EndFirmwareUpdateUboot(OpResult operationResult, int resultCode);

        [System.Runtime.InteropServices.DispId(10)]
        void EndRequestDeviceInfo(OpResult operationResult, int resultCode);

        /// <summary>
        /// This and the next five callbacks are ComVisible(false), so COM sinks do not see them
        /// although they keep their DispIds.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(11)]
        void EndEnableLogging(OpResult operationResult, int resultCode);

        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(12)]
        void EndExecuteUbootCommands(OpResult operationResult, int resultCode);

        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(13)]
        void EndDownloadExtraPlus(OpResult operationResult, int resultCode);

        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(14)]
        void EndUploadExtra(OpResult operationResult, int resultCode);

        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(15)]
        void EndRecoveryUpdate(OpResult operationResult, int resultCode);

        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(16)]
        void EndFirmwareUpdateFullEth(OpResult operationResult, int resultCode);
    }

    /// <summary>
    /// With no InterfaceType attribute this interface is dual, so COM callers depend on both the
    /// DispIds and the member order.
    /// </summary>
    [System.Runtime.InteropServices.Guid("D321B9CE-5002-4111-A0EC-59A15E804193")]
    public interface IBTProtocol
    {
        /// <summary>
        /// Takes every setting in one call: folder paths, a firmware version string, paired
        /// credential strings, log folder and level, USB serial timing values, serial open retry
        /// settings and an array of USB ID strings; the int is the only status returned.
        /// </summary>
        [System.Runtime.InteropServices.DispId(0x60020000)]
        int Init(string projectTmpFolder, string projectTmpFrwFolder, string managedFirmwareVersion, string confPwd, string deviceCodeEthOpen, string deviceCodeUSB, string USER_FTP_UPL, string PWD_FTP_UPL, string USER_FTP_DWL, string PWD_FTP_DWL, string USER_FTP_UPDFW, string PWD_FTP_UPDFW, string USER_FTP_CONF_RECOVERY, string PWD_FTP_CONF_RECOVERY, string USER_FTP_UPDATE_RECOVERY, string PWD_FTP_UPDATE_RECOVERY, string logFolder, int logLevel, int usbSerialTransferResultTimeoutFactor, int usbSerialReadTimeout, int usbSerialTxDelay, int serialOpenPortRetry, int serialOpenPortDelayOnRetry, string[] usbVIDPIDS);

        /// <summary>
        /// Hidden from COM, so COM callers can reach only the full Init.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(0x60020001)]
        int Init();

        [System.Runtime.InteropServices.DispId(0x60020003)]
        void Close();

        /// <summary>
        /// Returns a bool rather than results; GetSerialPorts, GetLastValidSerialPort and
        /// GetRawDeviceInfo return string data and take no arguments.
        /// </summary>
        [System.Runtime.InteropServices.DispId(0x60020005)]
        bool BeginFindAvailableSerialPorts();
        [System.Runtime.InteropServices.DispId(0x60020006)]
        string[] GetSerialPorts();
        [System.Runtime.InteropServices.DispId(0x60020007)]
        string GetLastValidSerialPort();
        [System.Runtime.InteropServices.DispId(0x60020008)]
        string[] GetRawDeviceInfo();

        /// <summary>
        /// protocolArgs is passed by ref, so the implementation may replace the caller's array, not
        /// just its elements.
        /// </summary>
        [System.Runtime.InteropServices.DispId(0x60020009)]
        bool BeginFindUSBDevices(ref string[] protocolArgs);
        [System.Runtime.InteropServices.DispId(0x6002000a)]
        string[] GetUSBDevices();

        /// <summary>
        /// The Protocol value picks Serial, Ethernet or USB; the string arguments are positional
        /// and untyped by this interface.
        /// </summary>
        [System.Runtime.InteropServices.DispId(0x6002000b)]
        bool BeginDownloadConfig(Protocol communicationProtocol, ref string[] protocolArgs);
        [System.Runtime.InteropServices.DispId(0x6002000c)]
        bool BeginUploadConfig(Protocol communicationProtocol, ref string[] protocolArgs);

        [System.Runtime.InteropServices.DispId(0x6002000f)]
        bool BeginFirmwareUpdate(Protocol communicationProtocol, ref string[] protocolArgs);
        [System.Runtime.InteropServices.DispId(0x60020010)]
        bool BeginFirmwareUpdateUBoot(ref string[] protocolArgs);

        [System.Runtime.InteropServices.DispId(0x60020011)]
        bool BeginRequestDeviceInfo(Protocol communicationProtocol, ref string[] protocolArgs);


        [System.Runtime.InteropServices.DispId(0x60020012)]
        string ErrorCodeToStr(int errCode);
        [System.Runtime.InteropServices.DispId(0x60020013)]
        string StatusCodeToStr(int statusCode);

        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(0x60020014)]
        bool BeginEnableLogging(Protocol communicationProtocol, ref string[] protocolArgs);
        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(0x60020015)]
        void DisableLogging();

        /// <summary>
        /// Takes a jagged array by ref: one string array per entry instead of a single flat
        /// argument list.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(0x60020018)]
        bool BeginExecuteUbootCommands(ref string[][] protocolArgs);

        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(0x60020019)]
        bool BeginDownloadExtra(Protocol communicationProtocol, ref string[] protocolArgs);

        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(0x6002001b)]
        bool BeginFirmwareUpdateRecovery(Protocol communicationProtocol, ref string[] protocolArgs);

        [System.Runtime.InteropServices.ComVisible(false)]
        [System.Runtime.InteropServices.DispId(0x6002001d)]
        bool BeginUploadExtra(Protocol communicationProtocol, ref string[] protocolArgs);
    }
}
