using System;

namespace calravia.DrariVel
{
    /// <summary>
    /// Builds the commands of the Ethernet link and parses the device's replies, as
    /// USBSerialCommandParser does for Serial and USB. Declared so that the library builds; the
    /// Ethernet link fills in its behaviour.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    internal class EthernetCommandParser
    {
        public const string ACK = "OK##";
        public const string NACK = "KO##";

        public enum EthernetCommand
        {
            reqOperations, sendEncryptedPwd, deviceID, deviceIDExtended, firmwareVersion, picVer, kernel, distr,
            checksumGetUpl, checksumGetUplExtra, checksumSet_DwnCfg, checksumSet_UpdFw, checksumSet_UpdFullEth,
            checksumSet_UpdRecovery, checksumSet_DwnExtPlus, checksumSet_UplExt, closeFTP, reqFtpDownload,
            reqFtpUpload, reqFtpUpdFw, reqFtpUpdFullEth, reqFtpUpdRecovery, reqFtpDownloadExtraPlus,
            reqFtpUploadExtra, returnChar, bashCmd, dirCmd, createLogFileCmd, tailCmd, kernelCmd, extraVersion,
            getDeviceStatus, checkFlashWriteStatus, askReboot, askRestartApp, setDateTime, invalidateKernel,
            checkConfZipMaximumSize,
        }

        public EthernetCommandParser(string requestCommand, string response)
        {
            throw new NotSupportedException("Ethernet link not done yet");
        }

        public static string BuildCommand(EthernetCommand command)
        {
            return BuildCommand(command, null);
        }

        public static string BuildCommand(EthernetCommand command, string[] args)
        {
            throw new NotSupportedException("Ethernet link not done yet");
        }

        public int GetDeviceCode() { throw new NotSupportedException(); }
        public string GetResponse() { throw new NotSupportedException(); }
        public string GetEstethic() { throw new NotSupportedException(); }
        public string GetBrand() { throw new NotSupportedException(); }
        public ProtocolHelper.DeviceStatus GetDeviceStatus() { throw new NotSupportedException(); }
        public string FWVersion { get; private set; }
        public string KernelVersion { get; private set; }
        public string DistrVersion { get; private set; }
        public string CorruptedExtraDirs { get; private set; }
        public string GetExtraID { get; private set; }
        public string GetExtraVersion { get; private set; }
        public string GetExtraRelease { get; private set; }
        public string GetExtraBuild { get; private set; }
        public string FileLen { get; private set; }
        public string FileChk { get; private set; }
        public int GetMaxConfZipSize { get; private set; }
        public int GetExtraSize { get; private set; }
    }
}
