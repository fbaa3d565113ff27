/*
 * Turns each EthernetCommand into the text sent to the device, and picks out of a raw reply the
 * frame that answers a request. BuildCommand looks in the Shell table first and returns that
 * console line as it is. Otherwise it joins the Wire name and any arguments with '*' and adds
 * "##". The constructor takes the request text that was sent and the reply, skips the ACK frame
 * and keeps the first frame whose name matches. The getters then read that frame's fields by
 * position, and a field past the end reads as an empty string.
 */
using System;
using System.Collections.Generic;
using calravia.common.Exceptions;

namespace calravia.DrariVel
{
    /// <summary>
    /// Builds the commands of the Ethernet link and parses the device's replies, as
    /// USBSerialCommandParser does for Serial and USB. A frame is NAME[*field...] ending in
    /// "##"; a query's reply is its data frame, of the same name, followed by the ACK. The OPEN
    /// challenge is a frame of digits alone. The telnet commands are the shell lines the device's
    /// console takes.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    internal class EthernetCommandParser
    {
        public const string FrameEnd = "##";
        public const string ACK = "ACK##";
        public const string NACK = "NAK##";

        public enum EthernetCommand
        {
            reqOperations, sendEncryptedPwd, deviceID, deviceIDExtended, firmwareVersion, picVer, kernel, distr,
            checksumGetUpl, checksumGetUplExtra, checksumSet_DwnCfg, checksumSet_UpdFw, checksumSet_UpdFullEth,
            checksumSet_UpdRecovery, checksumSet_DwnExtPlus, checksumSet_UplExt, closeFTP, reqFtpDownload,
            reqFtpUpload, reqFtpUpdFw, reqFtpUpdFullEth, reqFtpUpdRecovery, reqFtpDownloadExtraPlus,
            reqFtpUploadExtra, returnChar, bashCmd, dirCmd, createLogFileCmd, tailCmd, kernelCmd, extraVersion,
            getDeviceStatus, checkFlashWriteStatus, askReboot, askRestartApp, setDateTime, invalidateKernel,
            checkConfZipMaximumSize, checkExtraSize,
        }

        /// <summary>
        /// Some names already carry a fixed first field, so BuildCommand(checksumGetUpl, {"x"})
        /// gives "CHKGET*UPLCFG*x##". Every enum member is in exactly one of the two tables, so the
        /// Wire lookup in BuildCommand finds each member that is not a shell command.
        /// </summary>
        private static readonly Dictionary<EthernetCommand, string> Wire = new Dictionary<EthernetCommand, string>
        {
            { EthernetCommand.reqOperations, "OPEN" },
            { EthernetCommand.sendEncryptedPwd, "PWD" },
            { EthernetCommand.deviceID, "DEVID" },
            { EthernetCommand.deviceIDExtended, "DEVIDX" },
            { EthernetCommand.firmwareVersion, "FWVER" },
            { EthernetCommand.picVer, "PICVER" },
            { EthernetCommand.kernel, "KERNEL" },
            { EthernetCommand.distr, "DISTR" },
            { EthernetCommand.checksumGetUpl, "CHKGET*UPLCFG" },
            { EthernetCommand.checksumGetUplExtra, "CHKGET*UPLEXT" },
            { EthernetCommand.checksumSet_DwnCfg, "CHKSET*DWNCFG" },
            { EthernetCommand.checksumSet_UpdFw, "CHKSET*UPDFW" },
            { EthernetCommand.checksumSet_UpdFullEth, "CHKSET*UPDFULL" },
            { EthernetCommand.checksumSet_UpdRecovery, "CHKSET*UPDREC" },
            { EthernetCommand.checksumSet_DwnExtPlus, "CHKSET*DWNEXT" },
            { EthernetCommand.checksumSet_UplExt, "CHKSET*UPLEXT" },
            { EthernetCommand.closeFTP, "FTPCLOSE" },
            { EthernetCommand.reqFtpDownload, "FTP*DWNCFG" },
            { EthernetCommand.reqFtpUpload, "FTP*UPLCFG" },
            { EthernetCommand.reqFtpUpdFw, "FTP*UPDFW" },
            { EthernetCommand.reqFtpUpdFullEth, "FTP*UPDFULL" },
            { EthernetCommand.reqFtpUpdRecovery, "FTP*UPDREC" },
            { EthernetCommand.reqFtpDownloadExtraPlus, "FTP*DWNEXT" },
            { EthernetCommand.reqFtpUploadExtra, "FTP*UPLEXT" },
            { EthernetCommand.extraVersion, "EXTVER" },
            { EthernetCommand.getDeviceStatus, "STATUS" },
            { EthernetCommand.checkFlashWriteStatus, "FLASH" },
            { EthernetCommand.askReboot, "REBOOT" },
            { EthernetCommand.askRestartApp, "RESTART" },
            { EthernetCommand.setDateTime, "DATE" },
            { EthernetCommand.invalidateKernel, "INVKERNEL" },
            { EthernetCommand.checkConfZipMaximumSize, "CONFMAX" },
            { EthernetCommand.checkExtraSize, "EXTRAMAX" },
        };

        /// <summary>
        /// These lines already end in CRLF and are returned without "##". Arguments passed with
        /// them are ignored.
        /// </summary>
        private static readonly Dictionary<EthernetCommand, string> Shell = new Dictionary<EthernetCommand, string>
        {
            { EthernetCommand.returnChar, "\r\n" },
            { EthernetCommand.bashCmd, "bash\r\n" },
            { EthernetCommand.dirCmd, "cd /var/log\r\n" },
            { EthernetCommand.createLogFileCmd, "touch bt_cfg_ser\r\n" },
            { EthernetCommand.tailCmd, "tail -f bt_cfg_ser\r\n" },
            { EthernetCommand.kernelCmd, "cat /proc/kmsg\r\n" },
        };

        /// <summary>
        /// Holds the matched frame without its "##".
        /// </summary>
        private readonly string _response;
        /// <summary>
        /// Holds the matched frame split on '*'. Field 0 is the frame's name, so the data starts at
        /// index 1.
        /// </summary>
        private readonly string[] _fields;

        /// <summary>
        /// Finds in response the data frame of requestCommand (the first frame when the request
        /// is empty); none is unexpectedData.
        /// </summary>
        public EthernetCommandParser(string requestCommand, string response)
        {
            // The name is the request up to its first '*' or '#', so "CHKGET*UPLCFG##" matches
            // frames named "CHKGET". A null or empty request gives "", which accepts the first
            // frame that is not the ACK.
            string name = (requestCommand ?? string.Empty).Split(new[] { '*', '#' })[0];
            // Empty pieces are dropped, so "FWVER*1.2.3##ACK##" yields "FWVER*1.2.3" and "ACK".
            foreach (string frame in (response ?? string.Empty).Split(new[] { FrameEnd }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = frame.Split('*');
                // Only the ack frame itself turns back into "ACK##", so the ack is never taken as
                // data. A "NAK" frame is not skipped here.
                if (frame + FrameEnd != ACK && (name == string.Empty || fields[0] == name))
                {
                    _response = frame;
                    _fields = fields;
                    return;
                }
            }
            // This also covers a null or empty reply. The raw reply becomes the message detail.
            throw new BTException((int)ErrorCodes.unexpectedData, response);
        }

        public static string BuildCommand(EthernetCommand command)
        {
            return BuildCommand(command, null);
        }

        public static string BuildCommand(EthernetCommand command, string[] args)
        {
            string shellLine;
            if (Shell.TryGetValue(command, out shellLine))
            {
                return shellLine;
            }
            // For example, firmwareVersion with no arguments gives "FWVER##", and checkExtraSize
            // with {"a","b"} gives "EXTRAMAX*a*b##".
            return Wire[command] + (args == null || args.Length == 0 ? string.Empty : "*" + string.Join("*", args)) + FrameEnd;
        }

        private string Field(int index)
        {
            // A short frame makes later fields read "". int.Parse throws FormatException on that,
            // for GetDeviceCode, GetDeviceStatus, GetMaxConfZipSize and GetExtraSize.
            return index < _fields.Length ? _fields[index] : string.Empty;
        }

        public string GetResponse() { return _response; }
        /// <summary>
        /// Reads a reply laid out as name*code*estethic*brand, the layout that GetEstethic and
        /// GetBrand also assume.
        /// </summary>
        public int GetDeviceCode() { return int.Parse(Field(1)); }
        public string GetEstethic() { return Field(2); }
        public string GetBrand() { return Field(3); }
        /// <summary>
        /// The parsed number is cast as it is, so any integer converts, including one with no named
        /// DeviceStatus member.
        /// </summary>
        public ProtocolHelper.DeviceStatus GetDeviceStatus() { return (ProtocolHelper.DeviceStatus)int.Parse(Field(1)); }
        public string FWVersion { get { return Field(1); } }
        public string KernelVersion { get { return Field(1); } }
        public string DistrVersion { get { return Field(1); } }
        public string CorruptedExtraDirs { get { return Field(2); } }
        public string GetExtraID { get { return Field(1); } }
        public string GetExtraVersion { get { return Field(2); } }
        public string GetExtraRelease { get { return Field(3); } }
        public string GetExtraBuild { get { return Field(4); } }
        public string FileLen { get { return Field(1); } }
        public string FileChk { get { return Field(2); } }
        public int GetMaxConfZipSize { get { return int.Parse(Field(1)); } }
        public int GetExtraSize { get { return int.Parse(Field(1)); } }
    }
}
