/*
 * Declares sixteen .NET delegate types, one per IBTProtocolEvents callback, named after it with a
 * Handler suffix and with the same parameters except the firmware update one. Each has an explicit
 * Guid, so its COM identity stays the same across builds, and the last six are hidden from COM
 * just as their sink counterparts are.
 */
using System;

namespace calravia.DrariVel
{
    /// <summary>
    /// Same four parameters as the sink's ReportProgress, in the same order, so a sink call maps
    /// onto this delegate argument for argument.
    /// </summary>
    [System.Runtime.InteropServices.Guid("E943DDEB-40A9-35BD-BA1A-6E5941E5D8DD")]
    public delegate void ReportProgressHandler(OpType operationType, int percentage, int operationCode, string arg);
    /// <summary>
    /// Each End handler takes an OpResult plus an int result code.
    /// </summary>
    [System.Runtime.InteropServices.Guid("920F9564-680F-340F-AE2A-7C7E57870027")]
    public delegate void EndFindAvailableSerialPortsHandler(OpResult operationResult, int resultCode);
    [System.Runtime.InteropServices.Guid("B5A45FB2-54F9-3171-80CE-009A0C293F69")]
    public delegate void EndFindUSBDevicesHandler(OpResult operationResult, int resultCode);
    [System.Runtime.InteropServices.Guid("27226F91-C858-3B26-8B14-C3C3DE69CF9E")]
    public delegate void EndDownloadConfigHandler(OpResult operationResult, int resultCode);
    [System.Runtime.InteropServices.Guid("4EA8280D-3A46-3BC4-A002-CE6BCE27FD0A")]
    public delegate void EndUploadConfigHandler(OpResult operationResult, int resultCode);
    [System.Runtime.InteropServices.Guid("24CD6361-3D97-3BC6-B039-687BF055BE38")]
    public delegate void EndDownloadExtraHandler(OpResult operationResult, int resultCode);
    [System.Runtime.InteropServices.Guid("1B3C40D7-9ABC-3011-8277-B3A5429D8F13")]
    public delegate void EndDownloadConfigAndExtraHandler(OpResult operationResult, int resultCode);
    /// <summary>
    /// Differs from the sink method, which passes a bool third argument; here extra data travels as
    /// an object array that receivers must index and cast.
    /// </summary>
    [System.Runtime.InteropServices.Guid("D9039511-F06B-3441-9C93-3AFCF5AD3748")]
    public delegate void EndFirmwareUpdateHandler(OpResult operationResult, int resultCode, object[] args);
    [System.Runtime.InteropServices.Guid("8879B311-E5C9-3793-ABE3-40919658EB8A")]
    public delegate void EndFirmwareUpdateUbootHandler(OpResult operationResult, int resultCode);
    [System.Runtime.InteropServices.Guid("89838667-C69B-35DB-877D-32BBB7FFEA28")]
    public delegate void EndRequestDeviceInfoHandler(OpResult operationResult, int resultCode);
    /// <summary>
    /// From here the delegates are ComVisible(false), matching the sink callbacks with DispIds 11
    /// to 16.
    /// </summary>
    [System.Runtime.InteropServices.Guid("BF09D14E-69EF-46ba-8445-E3F1E0C7FF57")]
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void EndEnableLoggingHandler(OpResult operationResult, int resultCode);
    [System.Runtime.InteropServices.Guid("FFB86322-8A3F-4f76-B23C-174F0E497615")]
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void EndExecuteUbootCommandsHandler(OpResult operationResult, int resultCode);
    [System.Runtime.InteropServices.Guid("1A4733A1-034A-4c84-B483-BF32AB816DE7")]
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void EndDownloadExtraPlusHandler(OpResult operationResult, int resultCode);
    [System.Runtime.InteropServices.Guid("04220FEB-F3F1-433f-81BE-758B1967841B")]
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void EndUploadExtraHandler(OpResult operationResult, int resultCode);
    [System.Runtime.InteropServices.Guid("E62C1B5D-9776-4ce5-BE16-BD12BA196916")]
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void EndRecoveryUpdateHandler(OpResult operationResult, int resultCode);
    [System.Runtime.InteropServices.Guid("46E464F2-217B-446e-BB90-0AA45FCCF49C")]
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void EndFirmwareUpdateFullEthHandler(OpResult operationResult, int resultCode);

}
