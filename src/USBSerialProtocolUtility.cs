/*
 * Runs a command-and-reply exchange with a device through a CommunicationManager, whose
 * RS232Manager and USBManager subtypes are handled differently. It is used to read device and
 * firmware information, to send uuencoded firmware, configuration and extra files, and to receive
 * configuration or extra archives back. QueryDevice is the request/response step that every device
 * read here goes through: it builds a command for each DeviceCheckType, pauses, writes, reads
 * until a stop token, maps read failures to BTException codes, parses the reply and retries. The
 * update, download and upload methods are fixed sequences of QueryDevice calls: announce the
 * encoded size, send the data, send name, CRC and size, wait for the device's result, then ACK.
 * Device identity and versions are also stored in static fields of ProtocolHelper and
 * CommonProtocolUtility, where later calls read them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using calravia.common.utils;
using calravia.common.Exceptions;
using calravia.common.ProtocolLogging;


namespace calravia.DrariVel
{
    /// <summary>
    /// All members are static and the class declares no fields. The state it depends on lives in
    /// static members of ProtocolHelper and CommonProtocolUtility, and in the CommunicationManager
    /// passed to each call. The attribute hides the class from COM.
    /// </summary>
    [ComVisible(false)]
    internal class USBSerialProtocolUtility
    {
        /// <summary>
        /// Selects what QueryDevice sends, which stop tokens and timeout it reads with, and how it
        /// parses the reply. Members from enableTelnet on take implicit values counting on from 14:
        /// enableTelnet is 15, askRestartApp 18 and requestExtraInfoExtended 23. Inserting a member
        /// shifts every later value, which matters if these values are stored or compared as
        /// numbers.
        /// </summary>
        public enum DeviceCheckType
        {
            /// <summary>
            /// undefined and sendNack have no branch in QueryDevice's command switch and end in an
            /// unsupportedCommand BTException.
            /// </summary>
            undefined = 0,

            initDwnExtra = 1,

            /// <summary>
            /// The four info requests share stop tokens and reply parsing in QueryDevice. Their
            /// args[0] is kept as an IP address only for uploadExtra transfers.
            /// </summary>
            requestSystemInfoInSession = 2,
            requestExtraInfoInSession = 3,
            requestSystemInfoStandalone = 4,
            getInfoKernel = 5,

            setDateTime = 6,
            sendFile = 7,

            /// <summary>
            /// Receive-only: nothing is written, and the incoming file text is returned raw to
            /// UploadFile.
            /// </summary>
            receiveFileAndTransferResult = 8,

            /// <summary>
            /// Sends the transfer code, file name, password, CRC and size that follow the data. The
            /// args are built by the caller and passed to BuildCommand.
            /// </summary>
            sendTransferredFileData = 9,
            /// <summary>
            /// Receive-only. args[0] is the read timeout in milliseconds, parsed with int.Parse.
            /// </summary>
            waitTransferResult = 10,

            sendAck = 11,
            sendNack = 12,
            /// <summary>
            /// Receive-only wait for the default ACK/NACK tokens, with args[0] as the timeout in
            /// milliseconds.
            /// </summary>
            waitAck = 13,

            /// <summary>
            /// Announces the encoded length and chunk size before the data itself is sent.
            /// </summary>
            sendUUEncodedDataInfo = 14,
            enableTelnet,
            disableTelnet,

            sendFileTranferResult,
            askRestartApp,
            receiveExtraFileSize,
            requestExtraInfoStandalone,
            invalidateKernel,

            requestSystemInfoExtended,
            requestExtraInfoExtended
        }

        /// <summary>
        /// Outcome of UploadFile's final checks. noError is -1, so genericError takes 0 and the
        /// rest count on: fileCorrupted 1, wrongPwd 2, fileSizeKo 3, statusNotValid 4.
        /// </summary>
        public enum UploadStatus
        {
            noError = -1,
            genericError = 0,
            fileCorrupted,
            wrongPwd,
            fileSizeKo,
            statusNotValid
        }

        #region internal methods

        /// <summary>
        /// Passes neither expectedData nor args. It suits only commands whose branch indexes
        /// neither array.
        /// </summary>
        internal static void QueryDevice(CommunicationManager commManager, CommonProtocolUtility.TransferType transferType, DeviceCheckType deviceCheckType, int maxRetry, out object returnVal)
        {
            QueryDevice(commManager, transferType, deviceCheckType, null, null, maxRetry, out returnVal);
        }

        /// <summary>
        /// Passes args but no expectedData, so info-request checks compare against expectedVal -1.
        /// The getInfoKernel branch reads expectedData[0] and [1], so it needs the full overload.
        /// </summary>
        internal static void QueryDevice(CommunicationManager commManager, CommonProtocolUtility.TransferType transferType, DeviceCheckType deviceCheckType, string[] args, int maxRetry, out object returnVal)
        {
            QueryDevice(commManager, transferType, deviceCheckType, null, args, maxRetry, out returnVal);
        }


        /// <summary>
        /// Runs one exchange with up to maxRetry attempts. returnVal is set to the parsed result,
        /// or left null for commands that only need a reply to arrive. Each attempt picks command
        /// text, stop tokens and timeouts by deviceCheckType, sleeps txDelay, writes, reads until a
        /// stop token, maps read failures to operation-specific codes, then parses. A BTException
        /// propagates on the last attempt, on abortedOp, or once info-reply checking has started;
        /// other exceptions become errorDuringCommunication. With maxRetry of 0 or less no attempt
        /// runs and returnVal stays null.
        /// </summary>
        internal static void QueryDevice(
			CommunicationManager commManager,
            CommonProtocolUtility.TransferType transferType,
			DeviceCheckType deviceCheckType,
			string[] expectedData,
			string[] args,
			int maxRetry,
			out object returnVal
		)
        {
            // sendStr is rebuilt on every attempt. Receive-only operations leave it empty, and an
            // empty string suppresses the write.
            string sendStr = string.Empty;
            string recvData = string.Empty;

            // Default terminators: stopTokens holds the manager's ACK and stopTokens2 its NACK,
            // and both go to every Read. Several branches replace stopTokens, and setting it to
            // null means write only, with no read.
            string[] stopTokens = new string[1] { commManager.GetACK() };
            string[] stopTokens2 = new string[1] { commManager.GetNACK() };

            // Read timeout in milliseconds unless a branch overrides it. For example
            // receiveFileAndTransferResult waits 1200000 ms (20 minutes) and receiveExtraFileSize
            // 15000 ms.
            int readTimeoutRef = commManager.GetReadDefaultTimeout();
            // Milliseconds slept before each write. Some branches raise it to 500, 1000 or 2000.
            int txDelay = ProtocolHelper.GenAttributes.UsbSerialTxDelay; // default

            // Set after a USB packet read times out and a carriage return is written to prompt the
            // device. While it is set, the next attempt skips the write and only reads the
            // device's answer. The sendFile error branch clears it before deciding again.
            bool pendingUsbException = false;
            // Passed as the last argument to Read: 10 by default, 500 when receiving a file.
            int readUSBErrorTimeout = 10;

            // Passed to CheckIfCurrentOperationIsAllowed. It is filled from args[0] only for info
            // requests made during an uploadExtra transfer, and is null otherwise.
            string ipAddress = null;

            // Cleared once an info reply has been read and its checking starts. From then on,
            // checksum, compatibility and version failures are rethrown at once instead of
            // re-sending the request.
            bool retryAllowed = true;

            returnVal = null;

            try
            {
                // Attempts are numbered from 1 so the log shows 'i/maxRetry'. Example: maxRetry 3
                // gives attempts 1, 2 and 3, with a 100 ms pause after each failed attempt except
                // the last.
                for (int i = 1; i <= maxRetry; i++)
                {
                    try
                    {
                        ProtocolHelper.MyLogger.Log("[USBSerialProtocolUtility][QueryDevice] invio comando '{0}' - tentativo {1}/{2}", deviceCheckType.ToString(), Convert.ToString(i), Convert.ToString(maxRetry));
                        // This switch only configures the attempt; nothing is sent until after it.
                        // The locals it sets persist across attempts, but every attempt takes the
                        // same branch and sets them again.
                        switch (deviceCheckType)
                        {
                            case DeviceCheckType.requestExtraInfoInSession:
                                {
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqExtraInfoInSession, args);

                                    // Info replies use the ACK, ':00*' and a carriage return as
                                    // stop tokens. The parser later receives only the text after
                                    // the first ACK.
                                    stopTokens = new string[3] { commManager.GetACK(), ":00*", "\r" };
                                    // For an uploadExtra transfer the first argument is also kept
                                    // as the IP address checked by
                                    // CheckIfCurrentOperationIsAllowed, and it is still passed to
                                    // BuildCommand.
                                    if (transferType == CommonProtocolUtility.TransferType.uploadExtra && args != null && args.Length > 0)
                                        ipAddress = args[0];

                                    break;

                                }
                            case DeviceCheckType.requestExtraInfoStandalone:
                                {
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqExtraInfoStandalone, args);

                                    stopTokens = new string[3] { commManager.GetACK(), ":00*", "\r" };
                                    if (transferType == CommonProtocolUtility.TransferType.uploadExtra && args != null && args.Length > 0)
                                        ipAddress = args[0];

                                    break;
                                }
                            case DeviceCheckType.requestSystemInfoInSession:
                                {
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqSystemInfoInSession);
                                    stopTokens = new string[3] { commManager.GetACK(), ":00*", "\r" };
                                    // Here args are not part of the command, but for uploadExtra
                                    // args[0] is still taken as the IP address.
                                    if (transferType == CommonProtocolUtility.TransferType.uploadExtra && args != null && args.Length > 0)
                                        ipAddress = args[0];
                                    break;
                                }
                            case DeviceCheckType.requestSystemInfoStandalone:
                                {
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqSystemInfoStandalone);
                                    stopTokens = new string[3] { commManager.GetACK(), ":00*", "\r" };
                                    if (transferType == CommonProtocolUtility.TransferType.uploadExtra && args != null && args.Length > 0)
                                        ipAddress = args[0];
                                    break;
                                }
                            case DeviceCheckType.getInfoKernel:
                                {
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqKernelInfo);
                                    // The kernel info reply has its own terminators. The ACK
                                    // constant is used here, not GetACK.
                                    stopTokens = new string[3] { USBSerialCommandParser.ACK, ":30*", "\r" };
                                    break;
                                }
                            case DeviceCheckType.setDateTime:
                                {
                                    // args carry the date/time command text; DownloadFile passes a
                                    // single string. Success is the read reaching the default ACK
                                    // token.
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.setDateTime, args);
                                    break;
                                }
                            case DeviceCheckType.sendFile:
                                {
                                    // The packet text itself is the command, so args[0] must be
                                    // set. For managers other than USBManager, stopTokens becomes
                                    // null: the data is written and QueryDevice returns without
                                    // reading. For a USBManager the default ACK/NACK tokens stay,
                                    // and the reply, which carries the packet number, is returned.
                                    sendStr = args[0];
                                    if (!(commManager is USBManager))
                                        stopTokens = null;
                                    break;
                                }
                            case DeviceCheckType.receiveFileAndTransferResult:
                                {
                                    sendStr = string.Empty;
                                    // Receive-only: sendStr is emptied so nothing is written. The
                                    // read ends at 'end', ':50' or a carriage return, with a
                                    // 1200000 ms (20 minute) timeout.
                                    readTimeoutRef = 1200000;
                                    readUSBErrorTimeout = 500;
                                    stopTokens = new string[3] { @"end", ":50", "\r" };
                                    break;
                                }
                            case DeviceCheckType.receiveExtraFileSize:
                                {
                                    // Receive-only, with a 15000 ms timeout, ending on ':40' or a
                                    // carriage return. The parsed extra file length is returned.
                                    readTimeoutRef = 15000;
                                    sendStr = string.Empty;
                                    stopTokens = new string[2] { ":40", "\r" };
                                    break;
                                }
                            case DeviceCheckType.sendFileTranferResult:
                                {
                                    // 2000 ms pause before writing and a 120000 ms read timeout.
                                    // The reply is read against the default ACK/NACK tokens.
                                    txDelay = 2000;
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.sendFileTransferResult, args);
                                    readTimeoutRef = 120000;
                                    break;
                                }

                            case DeviceCheckType.sendTransferredFileData:
                                {
                                    // 1000 ms pause and 60000 ms timeout. args carry the transfer
                                    // code, file name, password, CRC and size built by the caller.
                                    txDelay = 1000;
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqSendConf, args);
                                    readTimeoutRef = 60000;
                                    ProtocolHelper.MyLogger.Log("[USBSerialProtocolUtility][QueryDevice] {0} - timeout={1}", deviceCheckType.ToString(), readTimeoutRef);
                                    break;
                                }
                            case DeviceCheckType.waitTransferResult:
                                {
                                    // Receive-only: sendStr keeps its empty initial value, so
                                    // nothing is written. The read ends at ':51' or a carriage
                                    // return, and the timeout comes from args[0]. A value that
                                    // int.Parse rejects is not a BTException, so it escapes the
                                    // retry handler and becomes errorDuringCommunication.
                                    stopTokens = new string[2] { ":51", "\r" };
                                    readTimeoutRef = int.Parse(args[0]);
                                    ProtocolHelper.MyLogger.Log("[USBSerialProtocolUtility][QueryDevice] waitTransferResult con operazione: '{0}' - readTimeout -> {1}", transferType, args[0]);
                                    break;
                                }
                            case DeviceCheckType.sendAck:
                                {
                                    // Writes the ACK constant. With stopTokens null it returns
                                    // without reading, and returnVal stays null.
                                    sendStr = USBSerialCommandParser.ACK;
                                    stopTokens = null;
                                    break;
                                }
                            case DeviceCheckType.waitAck:
                                {
                                    // Receive-only: waits up to args[0] milliseconds for the
                                    // default ACK/NACK tokens.
                                    sendStr = string.Empty;
                                    readTimeoutRef = int.Parse(args[0]);
                                    break;
                                }
                            case DeviceCheckType.sendUUEncodedDataInfo:
                                {
                                    // 500 ms pause and 10000 ms timeout. Callers pass the encoded
                                    // length, the chunk size (1024 for RS232Manager, 496
                                    // otherwise) and two empty strings.
                                    txDelay = 500;
                                    readTimeoutRef = 10000;
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.sendUUEncodedDataInfo, args);
                                    break;
                                }
                            // This and the plain commands below keep the default tokens and
                            // timeout: write, then wait for ACK or NACK.
                            case DeviceCheckType.initDwnExtra:
                                {
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartDownloadExtra);
                                    break;
                                }
                            case DeviceCheckType.enableTelnet:
                                {
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqEnableTelnet);
                                    break;
                                }
                            case DeviceCheckType.disableTelnet:
                                {
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqDisableTelnet);
                                    break;
                                }
                            case DeviceCheckType.askRestartApp:
                                {
                                    // Write only: stopTokens null means no reply is read and
                                    // returnVal stays null.
                                    stopTokens = null;
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.askRestartApp);
                                    break;
                                }
                            case DeviceCheckType.invalidateKernel:
                                {
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.invalidateKernel);
                                    break;
                                }
                            case DeviceCheckType.requestSystemInfoExtended:
                                {
                                    // Sent from within the info-reply check when the device
                                    // reports the extended-info code. Its reply fills
                                    // CommonProtocolUtility.DeviceCode and related fields.
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqExtendedObjectModel);
                                    break;
                                }
                            case DeviceCheckType.requestExtraInfoExtended:
                                {
                                    sendStr = USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqExtraInfoExtended, args);
                                    break;
                                }
                            // undefined and sendNack end here. The BTException is caught by the
                            // retry handler like any other, so it is raised once per attempt
                            // before it propagates.
                            default:
                                {
                                    // Errore
                                    throw new BTException((int)ErrorCodes.unsupportedCommand, "");
                                }
                        }

                        // send the command, unless there is nothing to send
                        if (sendStr != string.Empty && !pendingUsbException)
                        {
                            // se per qualche motivo la scheda non riesce a stare dietro a noi...
                            Thread.Sleep(txDelay);
                            // Runs only when sendStr is not empty and no carriage-return recovery
                            // is pending. The txDelay sleep just above precedes every such write,
                            // so retries are paced by it too.
                            commManager.Write(sendStr);
                        }

                        // some write operation have not to read anything...
                        if (stopTokens == null)
                            return;

                        // Write-only operations (sendAck, askRestartApp, and sendFile on managers
                        // other than USBManager) have already returned above. Read waits for a
                        // stop token or for readTimeoutRef to expire. Its BTException is
                        // translated below, and any other exception type becomes internalError
                        // with the stack trace as description.
                        try
                        {
                            recvData = commManager.Read(readTimeoutRef, stopTokens, stopTokens2, null, readUSBErrorTimeout);
                        }
                        catch (BTException btEx)
                        {
                            // File-transfer logging is switched back first. UploadFile's own reset
                            // is skipped when its receive throws, so this is where that reset
                            // happens.
                            ProtocolHelper.MyLogger.ResetFileTransferLogMode();
                            ProtocolHelper.MyLogger.Log("[USBSerialProtocolUtility][QueryDevice] Rx Error Code: {0} for operation: '{1}' ", btEx.ErrorCode, deviceCheckType.ToString());

                            // Each operation gets its own error code, and Read's original code
                            // survives only in sendFile's two listed cases. The new BTException
                            // then reaches the retry handler at the end of the loop.
                            switch (deviceCheckType)
                            {
                                case DeviceCheckType.getInfoKernel:
                                    throw new BTException((int)ErrorCodes.unableToGetKernelInfo, "");

                                case DeviceCheckType.requestSystemInfoInSession:
                                case DeviceCheckType.requestExtraInfoInSession:
                                case DeviceCheckType.requestSystemInfoStandalone:
                                case DeviceCheckType.requestSystemInfoExtended:
                                case DeviceCheckType.requestExtraInfoExtended:
                                    throw new BTException((int)ErrorCodes.unableToGetDeviceInfo, "");

                                case DeviceCheckType.setDateTime:
                                    throw new BTException((int)ErrorCodes.unableToSetHourDate, "");

                                case DeviceCheckType.sendTransferredFileData:
                                    throw new BTException((int)ErrorCodes.unableToSetConfReq, "");

                                case DeviceCheckType.waitTransferResult:
                                    throw new BTException((int)ErrorCodes.unableToSetConfReq, "");

                                case DeviceCheckType.receiveFileAndTransferResult:
                                case DeviceCheckType.receiveExtraFileSize:
                                    throw new BTException((int)ErrorCodes.dataReceiveError, "");

                                case DeviceCheckType.waitAck:
                                    throw new BTException((int)ErrorCodes.dataReceiveError, "");

                                case DeviceCheckType.sendFile:
                                    // Cleared so the next attempt writes the packet again, unless
                                    // the timeout case below sets it back.
                                    pendingUsbException = false;
                                    if (btEx == null)
                                        throw new BTException((int)ErrorCodes.fileSendError, "");
                                
                                    switch (btEx.ErrorCode)
                                    {
                                        case BTError.ERR_RESPONSE_NOT_RECEIVED:
                                            // The device's NACK passes through with its own code
                                            // and may be retried. The packet is written again on
                                            // the retry.
                                            throw;

                                        case BTError.ERR_READ_BUFFER_TIMEOUT:
                                            // A carriage return is written to prompt the device.
                                            // pendingUsbException then makes the next attempt read
                                            // the device's answer without re-sending the packet.
                                            commManager.Write("\r");
                                            ProtocolHelper.MyLogger.Log("[USBSerialProtocolUtility][QueryDevice] readUSBErrorTimeout - invio '0D' e attesa esito fw...");
                                            pendingUsbException = true;
                                            throw;

                                        // Any other sendFile read error becomes fileSendError.
                                        default:
                                            throw new BTException((int)ErrorCodes.fileSendError, "");
                                    }

                                case DeviceCheckType.sendUUEncodedDataInfo:
                                    throw new BTException((int)ErrorCodes.sendUUEncodedDataInfoError, "");

                                case DeviceCheckType.enableTelnet:
                                    throw new BTException((int)ErrorCodes.enableTelnetFailed, "");

                                case DeviceCheckType.disableTelnet:
                                    throw new BTException((int)ErrorCodes.disableTelnetFailed, "");

                                case DeviceCheckType.requestExtraInfoStandalone:
                                    throw new BTException((int)ErrorCodes.reqExtraInfoNotSupported, "");

                                // Remaining operations, such as initDwnExtra, invalidateKernel and
                                // sendFileTranferResult, report read failures as unexpectedData.
                                default:
                                    throw new BTException((int)ErrorCodes.unexpectedData, "");
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex is BTException)
                                throw;
                            else
                                // eccezione generica
                                throw new BTException((int)ErrorCodes.internalError, ex.StackTrace);
                        }

                        // The read succeeded; this switch decides what to return. Receive
                        // operations and write-and-confirm operations return here, and the rest go
                        // on to the parser.
                        switch (deviceCheckType)
                        {
                            case DeviceCheckType.receiveFileAndTransferResult:
                                // The transfer is complete, so the manager's full-scale value is
                                // reset before the raw text is returned. UploadFile sets that
                                // value from the announced extra size.
                                commManager.ResetFullScale(); //full scale e' 0 reinizializza
                                returnVal = recvData;
                                return;

                            // For these, success just means the read reached a stop token;
                            // returnVal stays null.
                            case DeviceCheckType.initDwnExtra:
                            case DeviceCheckType.setDateTime:
                            case DeviceCheckType.sendTransferredFileData:
                            case DeviceCheckType.sendAck:
                            case DeviceCheckType.waitAck:
                            case DeviceCheckType.sendUUEncodedDataInfo:
                            case DeviceCheckType.disableTelnet:
                            case DeviceCheckType.askRestartApp:
                            case DeviceCheckType.invalidateKernel:
                                return;

                            // Only sendFile on a USBManager gets here. The raw reply goes back to
                            // SendUUEncodedDataUSB, which checks the packet number.
                            case DeviceCheckType.sendFile:
                                returnVal = recvData;
                                return;

                            default:
                                {
                                    string recvStr = recvData;
                                    string[] retString = null;

                                    switch (deviceCheckType)
                                    {
                                        case DeviceCheckType.requestSystemInfoInSession:
                                        case DeviceCheckType.requestExtraInfoInSession:
                                        case DeviceCheckType.requestSystemInfoStandalone:
                                        case DeviceCheckType.requestExtraInfoStandalone:
                                            {
                                                // Info replies can carry text before the ACK, so
                                                // everything up to and including the first ACK is
                                                // dropped. If the ACK is absent, IndexOf gives -1
                                                // and the cut starts at ack.Length - 1.
                                                string ack = commManager.GetACK();
                                                recvStr = recvStr.Substring(recvStr.IndexOf(ack) + ack.Length);
                                                break;
                                            }
                                    }

                                    // One parser built from recvStr supplies the fields for every
                                    // branch below.
                                    USBSerialCommandParser cmdParser = new USBSerialCommandParser(recvStr);

                                    switch (deviceCheckType)
                                    {
                                        case DeviceCheckType.requestSystemInfoInSession:
                                        case DeviceCheckType.requestExtraInfoInSession:
                                        case DeviceCheckType.requestSystemInfoStandalone:
                                        case DeviceCheckType.requestExtraInfoStandalone:
                                            {
                                                retryAllowed = false;

                                                // If expectedData is null, expectedVal stays -1 and
                                                // the software version strings stay empty. These
                                                // values still go through the checks below.
                                                int valIdFromDevice = -1;
                                                string valVersionFromDevice = "";
                                                string valReleaseFromDevice = "";
                                                string valBuildFromDevice = "";
                                                string valMacFromDevice = "";

                                                int expectedVal = -1;
                                                int fwMaxUploadSize = -1;
                                                string fwPicVersion = "";

                                                string swExtraIDPicVersion = "";
                                                string swExtraIDFirmwareVersion = "";
                                                string swExtraIDToBeRemoved = "";

                                                int extraMaxUploadSize = -1;
                                                string fwExtraIDPicVersion = "";
                                                string fwExtraIDFrwVersion = "";
                                                string fwExtraIDFrwRelease = "";
                                                string fwExtraIDFrwBuild = "";

                                                bool bCheckIf_extraID_orig = false;

                                                valIdFromDevice  = cmdParser.GetDeviceCode(); 
                                                valVersionFromDevice = cmdParser.GetDeviceFwVersion();
                                                valReleaseFromDevice = cmdParser.GetDeviceFwRelease();
                                                valBuildFromDevice = cmdParser.GetDeviceFwBuild();
                                                valMacFromDevice = cmdParser.GetMACAddress();

                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] fwDeviceCode={0}", valIdFromDevice);
                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] fwMACAddress={0}", valMacFromDevice);

                                                // Shared state: the device status is stored on
                                                // ProtocolHelper first.
                                                // CheckIfCurrentOperationIsAllowed then judges it
                                                // together with the transfer type, the uploadExtra
                                                // IP address and the corrupted extra directories.
                                                ProtocolHelper.CurDeviceStatus = cmdParser.DeviceStatus;
                                                try
                                                {
                                                    ProtocolHelper.CheckIfCurrentOperationIsAllowed(ProtocolHelper.CurDeviceStatus, transferType, ipAddress, cmdParser.CorruptedExtraDirs);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A refused operation is answered with NACK before
                                                    // the exception propagates. Because retryAllowed is
                                                    // already false it is not retried, and a
                                                    // non-BTException becomes errorDuringCommunication
                                                    // in the outer handler.
                                                    ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] invio NACK per termine operazione corrente");
                                                    commManager.Write(USBSerialCommandParser.NACK);
                                                    throw ex;
                                                }

                                                fwMaxUploadSize = cmdParser.GetMaxUploadSize();
                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] fwMaxUploadSize={0}", fwMaxUploadSize);

                                                // Only an RS232Manager is given the device's maximum
                                                // upload size; the same holds for the extra maximum
                                                // size below.
                                                if (commManager is RS232Manager)
                                                    (commManager as RS232Manager).SetUploadMaxFileSize(fwMaxUploadSize);

                                                fwPicVersion = cmdParser.GetPICVersion();

                                                // These ProtocolHelper assignments run before the
                                                // checksum test further down.
                                                ProtocolHelper.PicVersionFromDevice = fwPicVersion;
                                                ProtocolHelper.FirmwareVersionFromDevice = valVersionFromDevice;
                                                ProtocolHelper.FirmwareReleaseFromDevice = valReleaseFromDevice;
                                                ProtocolHelper.FirmwareBuildFromDevice = valBuildFromDevice;

                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] PicVersionFromDevice={0}", ProtocolHelper.PicVersionFromDevice);
                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] FirmwareVersionFromDevice={0}", ProtocolHelper.FirmwareVersionFromDevice);
                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] FirmwareReleaseFromDevice={0}", ProtocolHelper.FirmwareReleaseFromDevice);
                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] FirmwareBuildFromDevice={0}", ProtocolHelper.FirmwareBuildFromDevice);

                                                if (expectedData != null)
                                                {
                                                    // expectedData[0] is the expected device code as an
                                                    // integer. Text that int.Parse rejects ends as
                                                    // errorDuringCommunication.
                                                    expectedVal = int.Parse(expectedData[0]);
                                                    if (expectedData.Length > 1)
                                                    {
                                                        // The software firmware version is the last entry
                                                        // for downloadExtra and entry 1 otherwise. Example:
                                                        // a five-entry downloadExtra array gives entry 4,
                                                        // and a two-entry upload array gives entry 1.
                                                        switch (transferType)
                                                        {
                                                            case CommonProtocolUtility.TransferType.downloadExtra:
                                                                swExtraIDFirmwareVersion = expectedData[expectedData.Length - 1];
                                                                break;

                                                            default:
                                                                swExtraIDFirmwareVersion = expectedData[1];
                                                                break;
                                                        }
                                                    }
                                                }

                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] start - extra - system info read");
                                                fwExtraIDPicVersion = cmdParser.GetExtraID;
                                                fwExtraIDFrwVersion = cmdParser.GetExtraVersion;
                                                fwExtraIDFrwRelease = cmdParser.GetExtraRelease;
                                                fwExtraIDFrwBuild = cmdParser.GetExtraBuild;
                                                extraMaxUploadSize = cmdParser.GetExtraMaxSize;

                                                if (commManager is RS232Manager)
                                                    (commManager as RS232Manager).SetExtraMaxFileSize(extraMaxUploadSize);

                                                ProtocolHelper.ExtraIdFromDevice = fwExtraIDPicVersion;
                                                ProtocolHelper.ExtraVersionFromDevice = fwExtraIDFrwVersion;
                                                ProtocolHelper.ExtraReleaseFromDevice = fwExtraIDFrwRelease;
                                                ProtocolHelper.ExtraBuildFromDevice = fwExtraIDFrwBuild;

                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] ExtraIDFromDevice      = {0}", fwExtraIDPicVersion);
                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] ExtraVersionFromDevice = {0}", fwExtraIDFrwVersion);
                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] ExtraReleaseFromDevice = {0}", fwExtraIDFrwRelease);
                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] ExtraBuildFromDevice   = {0}", fwExtraIDFrwBuild);
                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] MaxExtraUploadSize     = {0}", extraMaxUploadSize);

                                                if (expectedData != null && expectedData.Length > 1)
                                                {
                                                    // Entry 1 is also the software extra version used in
                                                    // the downloadExtra check. With more than four
                                                    // entries, entry 3 names the extra ID to be replaced
                                                    // and turns that check on. Example: five entries
                                                    // give [1] extra version, [3] ID to remove and [4]
                                                    // firmware version.
                                                    swExtraIDPicVersion = expectedData[1];
                                                    if (expectedData.Length > 4)
                                                    {
                                                        swExtraIDToBeRemoved = expectedData[3];
                                                        bCheckIf_extraID_orig = true;
                                                    }
                                                    ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] extraIDRequired = {0}", bCheckIf_extraID_orig);
                                                }
                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] end - extra - system info read");

                                                bool checksOk = true;

                                                // --- CHEKS

                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] start checks");

                                                // se KO manda NACK e lancia eccezione
                                                if (!cmdParser.CheckSumOk)
                                                {
                                                    // A bad checksum is refused with NACK and
                                                    // commandCheckSumKO. With retryAllowed false it is
                                                    // not retried.
                                                    commManager.Write(USBSerialCommandParser.NACK);
                                                    throw new BTException((int)ErrorCodes.commandCheckSumKO, "");
                                                }
                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] checksum OK");

                                                // sulla richiesta di system info non faccio ulteriori controlli
                                                switch (transferType)
                                                {
                                                    // Pure information requests stop after the
                                                    // device-code check and return the 14-entry array
                                                    // without writing ACK or NACK. The version checks
                                                    // below apply only to transfers.
                                                    case CommonProtocolUtility.TransferType.requestSystemInfo:
                                                    case CommonProtocolUtility.TransferType.requestExtraInfo:
                                                        {
                                                            if (valIdFromDevice == CommonProtocolUtility.DeviceCodeForExtendedInfo)
                                                            {
                                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] extended system info required");
                                                                object extendedInfo;
                                                                // A device reporting the extended-info code is
                                                                // queried again with requestSystemInfoExtended, up
                                                                // to three attempts. That nested call stores the
                                                                // real code in CommonProtocolUtility.DeviceCode,
                                                                // which then replaces the reported one. The nested
                                                                // call has its own locals and retry count.
                                                                QueryDevice(commManager, transferType, DeviceCheckType.requestSystemInfoExtended, 3, out extendedInfo);
                                                                valIdFromDevice = CommonProtocolUtility.DeviceCode;
                                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] fwDeviceCode = {0}", valIdFromDevice);
                                                            }

                                                            ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] start codice articolo");
                                                            // Skipped in either no-check mode; otherwise
                                                            // expectedVal must equal the device code. Unlike the
                                                            // transfer path below, no NACK is written before
                                                            // throwing.
                                                            if (!CommonProtocolUtility.NoCheckMode &&
                                                                !CommonProtocolUtility.NoCheckPlusMode &&
                                                                expectedVal != valIdFromDevice)
                                                            {
                                                                throw new BTException((int)ErrorCodes.deviceNotCompatible, "");
                                                            }
                                                            ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] end codice articolo");


                                                            ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] start restituzione info");

                                                            // Entry layout: 0 version, 1 release, 2 device code,
                                                            // 3 build, 4 PIC version, 5 maximum upload size, 6
                                                            // MAC, 7 numeric device status, 8 extra ID, 9 to 11
                                                            // extra version, release and build, 12 extra maximum
                                                            // size, 13 corrupted extra directories.
                                                            retString = new string[14];
                                                            {
                                                                retString[0] = valVersionFromDevice;
                                                                retString[1] = valReleaseFromDevice;
                                                                retString[2] = valIdFromDevice.ToString();
                                                                retString[3] = valBuildFromDevice;
                                                                retString[4] = fwPicVersion;
                                                                retString[5] = fwMaxUploadSize.ToString();
                                                                retString[6] = valMacFromDevice;
                                                                retString[7] = ((int)cmdParser.DeviceStatus).ToString();
                                                                retString[8] = fwExtraIDPicVersion;
                                                                retString[9] = fwExtraIDFrwVersion;
                                                                retString[10] = fwExtraIDFrwRelease;
                                                                retString[11] = fwExtraIDFrwBuild;
                                                                retString[12] = Convert.ToString(extraMaxUploadSize);
                                                                retString[13] = cmdParser.CorruptedExtraDirs;
                                                            }

                                                            ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] step 1 -  restituzione info");
                                                            // The same array is kept on
                                                            // ProtocolHelper.DeviceInfoUsbSerial.
                                                            ProtocolHelper.DeviceInfoUsbSerial = retString;

                                                            returnVal = retString;
                                                            ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] end  restituzione info");
                                                            return;
                                                        }
                                                }

                                                // ---  firmware version

                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] start FrwVersionFw");
                                                // Full firmware version as 'version.release.build',
                                                // for example '2.1.7'. The firmware-update checks
                                                // below compare this string, while the configuration
                                                // checks use the version alone.
                                                CommonProtocolUtility.FrwVersionFw = string.Format("{0}.{1}.{2}",valVersionFromDevice,valReleaseFromDevice,valBuildFromDevice);
                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] end FrwVersionFw");                                                

                                                // ---

                                                if (!CommonProtocolUtility.NoCheckMode)
                                                {

                                                    // se KO manda NACK e lancia eccezione
                                                    if (!CommonProtocolUtility.NoCheckPlusMode && expectedVal != valIdFromDevice)
                                                    // operazione non permessa da dispositivo diverso
                                                    {
                                                        // A transfer to a device with another code is
                                                        // refused with NACK unless NoCheckPlusMode is on.
                                                        commManager.Write(USBSerialCommandParser.NACK);
                                                        throw new BTException((int)ErrorCodes.deviceNotCompatible, "");
                                                    }

                                                    // operazione permessa da dispositivo diverso
                                                    if (commManager is USBManager &&
                                                           !CommonProtocolUtility.NoCheckPlusMode &&
                                                           !string.IsNullOrEmpty(expectedData[2]) && valMacFromDevice != expectedData[2])
                                                    {
                                                        // The MAC check runs only for a USBManager, outside
                                                        // NoCheckPlusMode, and only when expectedData[2]
                                                        // holds a value. expectedData must then have at
                                                        // least three entries. A different MAC is refused
                                                        // with NACK and deviceNotCorrect.
                                                        commManager.Write(USBSerialCommandParser.NACK);
                                                        ProtocolHelper.MyLogger.Log("[QueryDevice] dispositivo non corrispondente: mac address atteso: {0}, mac address rilevato {1}", expectedData[2], valMacFromDevice);
                                                        throw new BTException((int)ErrorCodes.deviceNotCorrect, "");
                                                    }

                                                    // operazione permessa da dispositivo uguale

                                                    ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] check 2 OK");

                                                    // -- miglioramento delle performance per il download config e check uniformità firmware
                                                    switch (transferType)
                                                    {
                                                        case CommonProtocolUtility.TransferType.downloadConfiguration:
                                                            {
                                                                {
                                                                    // Device and software firmware must match at version
                                                                    // precision; CheckFirmwareVersionForDownloads writes
                                                                    // NACK and throws otherwise. Its result becomes
                                                                    // returnVal, and the final ACK follows.
                                                                    returnVal = CheckFirmwareVersionForDownloads(
                                                                        commManager, 
                                                                        valVersionFromDevice,
                                                                        swExtraIDFirmwareVersion
                                                                        );  
                                                                }
                                                                break;
                                                            }
                                                        case CommonProtocolUtility.TransferType.uploadConfiguration:
                                                            {
                                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] start version compare");

                                                                // A configuration upload is allowed when the
                                                                // device's version is lower than or equal to the
                                                                // software's. A newer device is refused with NACK
                                                                // and fwDeviceVerNewer. Results other than gt fall
                                                                // through to the final ACK, with res in returnVal.
                                                                CommonProtocolUtility.CheckResult res = CommonProtocolUtility.CompareVersions(
                                                                    valVersionFromDevice,
                                                                    swExtraIDFirmwareVersion,
                                                                    CommonProtocolUtility.PrecisionRequired.v
                                                                    );

                                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] step1 version compare");

                                                                returnVal = res;

                                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] OK version compare: {0}", res);

                                                                switch (res)
                                                                {
                                                                    case CommonProtocolUtility.CheckResult.lt: // rel fw < rel sw  (ctrl upload)
                                                                    case CommonProtocolUtility.CheckResult.eq: // rel fw = rel sw  (ctrl upload+download)
                                                                        break;
                                                                    case CommonProtocolUtility.CheckResult.gt: // rel fw > rel sw (ctrl upload) - ERROR
                                                                        commManager.Write(USBSerialCommandParser.NACK);
                                                                        throw new BTException((int)ErrorCodes.fwDeviceVerNewer, "");
                                                                }

                                                                break;
                                                            }
                                                        case CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel:
                                                        case CommonProtocolUtility.TransferType.firmwareUpdate_recovery:
                                                            // check vr(b) (downgrade) for vr(fw) = vr(fw)
                                                            {
                                                                // Full kernel and recovery updates compare the full
                                                                // 'v.r.b' string with vrb_downgradeCheck precision.
                                                                // A device that compares lt or eq passes; gt is
                                                                // refused with NACK.
                                                                CommonProtocolUtility.CheckResult res = CommonProtocolUtility.CompareVersions(
                                                                    CommonProtocolUtility.FrwVersionFw,
                                                                    swExtraIDFirmwareVersion,
                                                                    CommonProtocolUtility.PrecisionRequired.vrb_downgradeCheck
                                                                    );
                                                                returnVal = res;
                                                                switch (res)
                                                                {
                                                                    case CommonProtocolUtility.CheckResult.lt: // vr(fw) < vr(sw)  (downgrade)
                                                                    case CommonProtocolUtility.CheckResult.eq: // vr(fw) = vr(sw)
                                                                        break;
                                                                    case CommonProtocolUtility.CheckResult.gt: // vr(fw) > vr(sw) (not possible downgrade) - ERROR
                                                                        commManager.Write(USBSerialCommandParser.NACK);
                                                                        throw new BTException((int)ErrorCodes.fwDeviceVerNewer, "");
                                                                }
                                                            }
                                                            break;
                                                        case CommonProtocolUtility.TransferType.firmwareUpdate_incremental:
                                                            // check vr for vr(fw) = vr(fw)
                                                            {
                                                                // Incremental updates need version and release to be
                                                                // equal. If the device is lower, the method writes
                                                                // NACK and returns normally with returnVal lt, so
                                                                // only returnVal tells the caller. If it is higher,
                                                                // fwDeviceVerNewer is thrown.
                                                                CommonProtocolUtility.CheckResult res = CommonProtocolUtility.CompareVersions(
                                                                    CommonProtocolUtility.FrwVersionFw,
                                                                    swExtraIDFirmwareVersion,
                                                                    CommonProtocolUtility.PrecisionRequired.vr
                                                                    );
                                                                returnVal = res;
                                                                switch (res)
                                                                {
                                                                    case CommonProtocolUtility.CheckResult.eq: // vr(fw) = vr(sw)
                                                                        break;
                                                                    case CommonProtocolUtility.CheckResult.lt: // vr(fw) < vr(sw)  (no update incremental)
                                                                        commManager.Write(USBSerialCommandParser.NACK);
                                                                        return;
                                                                    case CommonProtocolUtility.CheckResult.gt: // vr(fw) > vr(sw) (no upade incremental) - ERROR
                                                                        commManager.Write(USBSerialCommandParser.NACK);
                                                                        throw new BTException((int)ErrorCodes.fwDeviceVerNewer, "");
                                                                }
                                                            }
                                                            break;
                                                        case CommonProtocolUtility.TransferType.downloadExtra:
                                                            {
                                                                // First the same firmware-version match as for
                                                                // configuration downloads. Without an extra ID to
                                                                // check (four entries or fewer in expectedData), the
                                                                // result is eq and ACK is sent at once.
                                                                returnVal = CheckFirmwareVersionForDownloads(
                                                                    commManager,
                                                                    valVersionFromDevice,
                                                                    swExtraIDFirmwareVersion
                                                                    );

                                                                // se l'extraID non va controllato ritorno eq
                                                                if (!bCheckIf_extraID_orig)
                                                                {
                                                                    returnVal = CommonProtocolUtility.CheckResult.eq;
                                                                    commManager.Write(USBSerialCommandParser.ACK);
                                                                    return;
                                                                }

                                                                bool bExtraIDRequired = false;
                                                                // The check continues only when the device's extra
                                                                // ID equals, at version precision, the ID named for
                                                                // removal. Any other result ends with eq and ACK.
                                                                CommonProtocolUtility.CheckResult picVerRes = CommonProtocolUtility.CompareVersions(
                                                                    fwExtraIDPicVersion,
                                                                    swExtraIDToBeRemoved,
                                                                    CommonProtocolUtility.PrecisionRequired.v
                                                                    );
                                                                switch (picVerRes)
                                                                {
                                                                    case CommonProtocolUtility.CheckResult.eq:
                                                                        {
                                                                            bExtraIDRequired = true;
                                                                            break;
                                                                        }
                                                                }

                                                                if (!bExtraIDRequired)
                                                                {
                                                                    returnVal = CommonProtocolUtility.CheckResult.eq;
                                                                    commManager.Write(USBSerialCommandParser.ACK);
                                                                    return;
                                                                }

                                                                // The device's extra firmware, built as
                                                                // 'version.release.build', is compared with
                                                                // expectedData[1] at vrb precision. lt lets the
                                                                // download go on: ACK is sent at the end with lt in
                                                                // returnVal. eq or gt is replaced with
                                                                // noDownloadRequired, NACK is written, and the
                                                                // method sleeps 2000 ms before returning.
                                                                string s_fwExtraIdFirmwareVersion = string.Format("{0}.{1}.{2}", fwExtraIDFrwVersion, fwExtraIDFrwRelease, fwExtraIDFrwBuild);

                                                                CommonProtocolUtility.CheckResult res = CommonProtocolUtility.CompareVersions(
                                                                    s_fwExtraIdFirmwareVersion,
                                                                    swExtraIDPicVersion,
                                                                    CommonProtocolUtility.PrecisionRequired.vrb
                                                                    );

                                                                ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] device ver: {0} - software ver: {1}", s_fwExtraIdFirmwareVersion, swExtraIDPicVersion);

                                                                returnVal = res;
                                                                switch (res)
                                                                {
                                                                    case CommonProtocolUtility.CheckResult.eq: // vr_orig(fw) = vr_orig(sw)
                                                                        {
                                                                            ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] dwn extra - eq");
                                                                            returnVal = CommonProtocolUtility.CheckResult.noDownloadRequired;  // lo sostituisco

                                                                            commManager.Write(USBSerialCommandParser.NACK);
                                                                            Thread.Sleep(2000);
                                                                            checksOk = false;
                                                                            return;
                                                                        }
                                                                    case CommonProtocolUtility.CheckResult.gt: // vr_orig(fw) > vr_orig(sw)  (extraID in firmware = extraID x rimuovere)
                                                                        {
                                                                            ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] dwn extra - gt");
                                                                            returnVal = CommonProtocolUtility.CheckResult.noDownloadRequired; // è + avanzato e non va +

                                                                            commManager.Write(USBSerialCommandParser.NACK);
                                                                            Thread.Sleep(2000);
                                                                            checksOk = false; // non va scaricato
                                                                            return;
                                                                        }
                                                                    case CommonProtocolUtility.CheckResult.lt: // vr_orig(fw) < vr_orig(sw)  (ok)
                                                                        {
                                                                            ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice] dwn extra - lt");

                                                                            break;
                                                                        }
                                                                }
                                                            }
                                                            break;
                                                    }

                                                }
                                                else if (transferType == CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader ||
                                                    transferType == CommonProtocolUtility.TransferType.undefined)
                                                    returnVal = CommonProtocolUtility.CheckResult.eq;

                                                // In NoCheckMode none of the checks above run.
                                                // returnVal becomes eq only for
                                                // firmwareUpdate_full_Bootloader and undefined
                                                // transfers and stays null for the others. The
                                                // exchange is then closed with ACK.
                                                if (checksOk)
                                                {
                                                    ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] checks OK, send ACK...");
                                                    commManager.Write(USBSerialCommandParser.ACK);
                                                    ProtocolHelper.Log("[USBSerialProtocolUtility][QueryDevice][debug] ... OK");
                                                    return;
                                                }
                                            }
                                            break;

                                        case DeviceCheckType.requestSystemInfoExtended:
                                            {
                                                // The extended reply supplies the real device code
                                                // and the GetEstethic and GetBrand values to
                                                // CommonProtocolUtility. No ACK, NACK or checksum
                                                // test follows.
                                                CommonProtocolUtility.DeviceCode = cmdParser.GetDeviceCode();
                                                CommonProtocolUtility.DeviceEstethic = cmdParser.GetEstethic();
                                                CommonProtocolUtility.DeviceBrand = cmdParser.GetBrand();
                                                return;
                                            }

                                        case DeviceCheckType.getInfoKernel:
                                            {
                                                string deviceKernelVersion = cmdParser.GetDeviceKernelVersion();
                                                string deviceEtlinuxVersion = cmdParser.GetDeviceEtlinuxVersion();

                                                // expectedData must hold the software kernel version
                                                // at [0] and the etlinux version at [1].
                                                string swFileKernelVersion = expectedData[0];
                                                string swFileEtlinuxVersion = expectedData[1];

                                                ProtocolHelper.MyLogger.Log("[QueryDevice] kernel:  device={0} Vs sp={1}", deviceKernelVersion, swFileKernelVersion);
                                                ProtocolHelper.MyLogger.Log("[QueryDevice] etlinux: device={0} Vs sp={1}", deviceEtlinuxVersion, swFileEtlinuxVersion);

                                                // se KO manda NACK e lancia eccezione
                                                if (!cmdParser.CheckSumOk)
                                                {
                                                    commManager.Write(USBSerialCommandParser.NACK);
                                                    throw new BTException((int)ErrorCodes.commandCheckSumKO, "");
                                                }

                                                if (!CommonProtocolUtility.NoCheckMode)
                                                {
                                                    // risp ok
                                                    // controllo
                                                    CommonProtocolUtility.CheckResult kernelNewVer = CommonProtocolUtility.CompareVersions(deviceKernelVersion, swFileKernelVersion, CommonProtocolUtility.PrecisionRequired.vrb);
                                                    CommonProtocolUtility.CheckResult etlinuxNewVer = CommonProtocolUtility.CompareVersions(deviceEtlinuxVersion, swFileEtlinuxVersion, CommonProtocolUtility.PrecisionRequired.vrb);

                                                    // Only an incremental update acts on the two vrb
                                                    // comparisons. Both eq gives ACK and true; anything
                                                    // else gives NACK and false, without throwing. For
                                                    // other transfer types nothing is written and
                                                    // returnVal is not set here.
                                                    switch (transferType)
                                                    {
                                                        case CommonProtocolUtility.TransferType.firmwareUpdate_incremental: // aggiornamento incrementale

                                                            // kernel deve essere == a dev
                                                            // etlinux deve essere == a dev

                                                            if (kernelNewVer == CommonProtocolUtility.CheckResult.eq &&
                                                                etlinuxNewVer == CommonProtocolUtility.CheckResult.eq)
                                                            {
                                                                ProtocolHelper.MyLogger.Log("[QueryDevice] kernel/etlinux OK!");
                                                                commManager.Write(USBSerialCommandParser.ACK);
                                                                returnVal = true;
                                                            }
                                                            else
                                                            {
                                                                ProtocolHelper.MyLogger.Log("[QueryDevice] kernel/etlinux KO!");
                                                                commManager.Write(USBSerialCommandParser.NACK);
                                                                returnVal = false;
                                                            }
                                                            break;

                                                        default:
                                                            break;
                                                    }
                                                }
                                                else
                                                {
                                                    // check  mode
                                                    commManager.Write(USBSerialCommandParser.ACK);
                                                    // NoCheckMode accepts any kernel with ACK and true.
                                                    returnVal = true;
                                                }

                                                break;
                                            }

                                        case DeviceCheckType.waitTransferResult:
                                            {
                                                int ei_result = cmdParser.GetEiResult();
                                                int ei_errorCode = cmdParser.GetEiErrorCode();

                                                // The numeric result is compared as text with
                                                // CD_ERROR_EI_OK. On success FwUpdateHasStarted is
                                                // set for every transfer type that waits here,
                                                // including configuration and extra downloads.
                                                if (ei_result.ToString() == USBSerialCommandParser.CD_ERROR_EI_OK)
                                                {
                                                    CommonProtocolUtility.FwUpdateHasStarted = true;
                                                    return;
                                                }
                                                else
                                                {
                                                    // Each device error code maps to its own
                                                    // BTException. A code outside 0 to 4 is a
                                                    // genericError.
                                                    switch (ei_errorCode)
                                                    {
                                                        // EI_ERROR_MD5
                                                        case 0:
                                                            throw new BTException((int)ErrorCodes.genericError, "");
                                                        // EI_ERROR_DATE
                                                        case 1:
                                                            throw new BTException((int)ErrorCodes.corruptedArchive, "");
                                                        // EI_ERROR_PASSWORD
                                                        case 2:
                                                            throw new BTException((int)ErrorCodes.passwordError, "");
                                                        // EI_ERROR_FILE_SIZE
                                                        case 3:
                                                            throw new BTException((int)ErrorCodes.mistakenArchiveSize, "");
                                                        // EI_ERROR_CRC
                                                        case 4:
                                                            throw new BTException((int)ErrorCodes.unmachingDeviceState, "");
                                                        default:
                                                            throw new BTException((int)ErrorCodes.genericError, "");
                                                    }
                                                }
                                                break;
                                            }

                                        case DeviceCheckType.enableTelnet:
                                            {
                                                // Returns the device's IP address and mask as a
                                                // two-entry array. No ACK is written back.
                                                string eth0IpAddress = cmdParser.GetIPAddress();
                                                string eth0Mask = cmdParser.GetMask();
                                                retString = new string[2] { eth0IpAddress, eth0Mask };
                                                returnVal = retString;
                                                return;
                                            }

                                        case DeviceCheckType.receiveExtraFileSize:
                                            {
                                                try
                                                {
                                                    // UploadFile reads this value with 'as string', so a
                                                    // non-string result leaves the full scale unset
                                                    // there.
                                                    returnVal = cmdParser.GetExtraFileLen();
                                                }
                                                catch (Exception)
                                                {
                                                    throw;
                                                }
                                                return;
                                            }
                                    }

                                    continue;
                                }
                        }
                    }
                    catch (BTException btEx)
                    {
                        // Retry handler for every BTException raised during an attempt, including
                        // parse failures and the unsupported-command default. The log records
                        // whether another attempt follows.
                        ProtocolHelper.MyLogger.Log("[QueryDevice] Eccezione di tipo BTException:\nErrorCode={0};desc={1};\nretry?{2};", 
                            btEx.ErrorCode, ProtocolHelper.ErrorCodeToStrInternal(btEx.ErrorCode), i < maxRetry);
                        // Rethrown on the last attempt, on abortedOp, or once retryAllowed has
                        // been cleared. Example: with maxRetry 3, read timeouts on attempts 1 and
                        // 2 each sleep 100 ms and re-send; a third failure propagates.
                        if (i >= maxRetry || btEx.ErrorCode == (int)ErrorCodes.abortedOp || !retryAllowed)
                            throw;

                        Thread.Sleep(100);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception leaving QueryDevice is logged here. Types other than
                // BTException, such as int.Parse failures, become errorDuringCommunication.
                ProtocolHelper.MyLogger.LogException("[USBSerialProtocolUtility][QueryDevice]", ex);
                if (ex is BTException)
                    throw;
                else
                    throw new BTException((int)ErrorCodes.errorDuringCommunication, "");
            }
        }

        /// <summary>
        /// Compares device and software firmware at version precision and refuses any difference. A
        /// lower device version gives NACK and deviceNotCompatible; a higher one gives NACK and
        /// fwDeviceVerNewer. Any other result, such as eq, is returned without writing anything, so
        /// the caller decides when to send ACK.
        /// </summary>
        private static CommonProtocolUtility.CheckResult CheckFirmwareVersionForDownloads(
            CommunicationManager commManager, 
            string fwDeviceFwVersion, 
            string swFirmwareVersion)
        {
            CommonProtocolUtility.CheckResult res = CommonProtocolUtility.CompareVersions(
                fwDeviceFwVersion,
                swFirmwareVersion,
                CommonProtocolUtility.PrecisionRequired.v
                );

            ProtocolHelper.Log("[USBSerialProtocolUtility][CheckFirmwareVersion] confronto fra ver fw (sw)={0} e ver fw (fw)={1} -> esito = '{2}' ",
                swFirmwareVersion.ToString(),
                fwDeviceFwVersion.ToString(),
                res.ToString()
              );

            switch (res)
            {
                case CommonProtocolUtility.CheckResult.lt: // rel fw < rel sw  (ctrl upload)
                    commManager.Write(USBSerialCommandParser.NACK);
                    throw new BTException((int)ErrorCodes.deviceNotCompatible, "");

                case CommonProtocolUtility.CheckResult.gt: // rel fw > rel sw (ctrl upload) - ERROR
                    commManager.Write(USBSerialCommandParser.NACK);
                    throw new BTException((int)ErrorCodes.fwDeviceVerNewer, "");
            }

            return res;
        }

        /// <summary>
        /// Sends the three kernel files in order, each through the same handshake: announce the
        /// encoded length, send the uuencoded text, send name, CRC and size with transfer code '1',
        /// wait for the result with a size-based timeout, then ACK. A failure at any step leaves
        /// the loop, so later files are not sent. Errors other than BTException become
        /// errorDuringCommunication.
        /// </summary>
        public static void UpdateFrwFull_Kernel(CommunicationManager commManager)
        {
            ProtocolHelper.MyLogger.Log("[UpdateFrwFull_Kernel]");

            StreamReader sr = null;

            try
            {
                // 40%
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.startFullKernelUpdate, "");
                ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                object dummy;

                // The raw files and their '_UUEncoded' companions are read from TmpFrwFolder. The
                // array order is the order the device receives them.
                string[] filenames = new string[3] { 
                    Path.Combine(ProtocolHelper.TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_Uboot_0),
                    Path.Combine(ProtocolHelper.TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_1),
                    Path.Combine(ProtocolHelper.TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_2) 
                };

                for (int i = 0; i < 3; i++)
                {
                    // Progress for file i: 40 + 10i at send start, 50 + 10i when sent, 80 + 10i
                    // when done. For i = 2 that is 60, 70 and 100.
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 40 + (i * 10), (int)StatusCodes.sendFile, Path.GetFileName(filenames[i]));
                    ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                    ProtocolHelper.MyLogger.Log("[UpdateFrwFull_Kernel]  STEP " + (i + 1).ToString() + " - invio File: " + Path.GetFileName(filenames[i]));

                    // uuencode file

                    string b64Enc;
                    // The encoded text comes from ProtocolHelper.HtSpFilesContent, keyed by the
                    // full path plus '_UUEncoded', when present; otherwise it is read from that
                    // file on disk.
                    string b64EncFilePath = filenames[i] + "_UUEncoded";

                    // read and send data
                    if (ProtocolHelper.HtSpFilesContent != null && 
                        ProtocolHelper.HtSpFilesContent.Contains(b64EncFilePath))
                    {
                        b64Enc = (string)ProtocolHelper.HtSpFilesContent[b64EncFilePath];
                        ProtocolHelper.MyLogger.Log("[UpdateFrwFull_Kernel] Letto stream da Hashtable per file {0} ", b64EncFilePath);
                    }
                    else
                    {
                        ProtocolHelper.MyLogger.Log("[UpdateFrwFull_Kernel] -> streamReader.ReadToEnd...");
                        using (sr = new StreamReader(b64EncFilePath))
                            b64Enc = sr.ReadToEnd();
                        ProtocolHelper.MyLogger.Log("[UpdateFrwFull_Kernel] -> end streamReader.ReadToEnd");
                    }

                    // Announces the encoded length and the chunk size: 1024 for an RS232Manager,
                    // 496 otherwise. 496 is the packet size SendUUEncodedDataUSB uses.
                    QueryDevice(
                        commManager: commManager,
                        transferType: CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel,
                        deviceCheckType: DeviceCheckType.sendUUEncodedDataInfo,
                        args: new string[] { Convert.ToString(b64Enc.Length), Convert.ToString(commManager is RS232Manager ? 1024 : 496), "", "" },
                        maxRetry: 3,
                        returnVal: out dummy);
                    
                    // An RS232Manager takes the whole text in one write with no reply read,
                    // wrapped in file-transfer logging. A USBManager gets it in acknowledged
                    // 496-character packets. A manager of neither type gets no data here.
                    if (commManager is RS232Manager)
                    {
                        try
                        {
                            ProtocolHelper.MyLogger.SetFileTransferLogMode();
                            QueryDevice(
                                commManager: commManager,
                                transferType: CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel,
                                deviceCheckType: DeviceCheckType.sendFile,
                                args: new string[] { b64Enc },
                                maxRetry: 1,
                                returnVal: out dummy);
                        }
                        finally
                        {
                            ProtocolHelper.MyLogger.ResetFileTransferLogMode();
                        }
                    }
                    else if (commManager is USBManager)
                        SendUUEncodedDataUSB(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel, b64Enc);

                    // 50%
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 50 + (i * 10), (int)StatusCodes.fileSent, Path.GetFileName(filenames[i]));
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 50 + (i * 10), (int)StatusCodes.sendReqExitUpdate, "");
                    ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                    uint crc;

                    // The CRC is of the raw file, not the encoded text. A cached value in
                    // HtSpFilesCrc, keyed by the raw path, is used when present.
                    if (ProtocolHelper.HtSpFilesCrc != null && 
                        ProtocolHelper.HtSpFilesCrc.Contains(filenames[i]))
                    {
                        // Unboxing with (uint) requires the cached object to be a boxed uint; any
                        // other stored type throws here.
                        crc = (uint)ProtocolHelper.HtSpFilesCrc[filenames[i]];
                        ProtocolHelper.MyLogger.Log("[UpdateFrwFull_Kernel] CRC da Hashtable per file {0} => {1}", filenames[i], crc);
                    }
                    else
                    {
                        ProtocolHelper.MyLogger.Log("[UpdateFrwFull_Kernel] -> start GetPOSIX_CRC_FromFile...");
                        crc = (uint)BTUtil.GetPOSIX_CRC_FromFile(filenames[i]);
                        ProtocolHelper.MyLogger.Log("[UpdateFrwFull_Kernel] -> end GetPOSIX_CRC_FromFile");
                    }

                    // The raw file length is sent to the device and also sizes the result timeout.
                    FileInfo fi = new FileInfo(filenames[i]);

                    // The six arguments are transfer code '1', file name, default password, CRC,
                    // raw length and '15000'.
                    QueryDevice(
                        commManager: commManager,
                        transferType: CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel,
                        deviceCheckType: DeviceCheckType.sendTransferredFileData,
                        args: new string[] { "1", Path.GetFileName(filenames[i]), ProtocolHelper.GenAttributes.DefaultPwd, crc.ToString(), fi.Length.ToString(), "15000" },
                        maxRetry: 3,
                        returnVal: out dummy);

                    // Wait budget in milliseconds: UsbSerialInitialDelta plus one step for each
                    // started 128000 bytes, times the factor in seconds. Example: 300000 bytes
                    // with a factor of 2 gives (2 + 1) * 2 * 1000 = 6000 ms plus the delta.
                    long timeout = GeneralAttributes.UsbSerialInitialDelta +
                        ((fi.Length / 128000) + 1) * ProtocolHelper.GenAttributes.UsbSerialTransferResultTimeoutFactor * 1000;

                    long maxTimeoutSeconds = 600000; // ms - 10 minuti 

                    // Capped at 600000 ms (10 minutes). The cap also keeps the value within int
                    // range for the int.Parse in waitTransferResult.
                    if (timeout > maxTimeoutSeconds)
                    {
                        ProtocolHelper.MyLogger.Log("[UpdateFrwFull_Kernel] file '{0}' -> timeout calcolato={1} ms = circa '{2}' minuti", new string[]{
                        Path.GetFileName(filenames[i]), timeout.ToString(), (timeout / 60000).ToString()});
                        ProtocolHelper.MyLogger.Log("[UpdateFrwFull_Kernel] -> timeout limitato a 10 minuti");
                        timeout = maxTimeoutSeconds;
                    }

                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.sendDownloadResultRequest, "");
                    ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                    // Read-only wait for the device's result, with a single attempt. A result
                    // other than OK throws the mapped error.
                    QueryDevice(
                        commManager: commManager,
                        transferType: CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel,
                        deviceCheckType: DeviceCheckType.waitTransferResult,
                        args: new string[] { timeout.ToString() },
                        maxRetry: 1,
                        returnVal: out dummy);

                    // Closes this file's exchange with ACK before the next file starts.
                    QueryDevice(
                        commManager: commManager,
                        transferType: CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel,
                        deviceCheckType: DeviceCheckType.sendAck,
                        maxRetry: 1,
                        returnVal: out dummy);

                    // 80%
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 80 + (i * 10), (int)StatusCodes.reqExitUpdateOK, "");

                    // uboot:   stream spento il dispositivo riceve il file e lo installa
                    // uImage:  stream -> il dispositivo riceve il file e lo copia nella flash

                    ProtocolHelper.MyLogger.Log("[UpdateFrwFull_Kernel] file {0} copiato", (i + 1).ToString());
                }
            }
            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[USBSerialProtocolUtility][UpdateFrwFull_Kernel]", ex);
                if (ex is BTException)
                    throw;
                else
                    throw new BTException((int)ErrorCodes.errorDuringCommunication, "");
            }
        }

        /// <summary>
        /// Same handshake as UpdateFrwFull_Kernel for the two recovery files, with transfer code
        /// '4' and no upper cap on the result timeout. Here the RS232 send is not wrapped in
        /// file-transfer logging.
        /// </summary>
        public static void UpdateFrw_Recovery(CommunicationManager commManager)
        {
            ProtocolHelper.MyLogger.Log("[UpdateFrw_Recovery]");

            StreamReader sr = null;

            try
            {
                // 86%
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.startRecoveryUpdate, "");
                ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                object dummy;

                // Files 0 and 1 from TmpFrwFolder, sent in this order. Progress runs 40, 50, 80
                // for the first file and 50, 60, 90 for the second.
                string[] filenames = new string[2] { Path.Combine(ProtocolHelper.TmpFrwFolder, CommonProtocolUtility.Recovery_Filename_0_inServicePack), Path.Combine(ProtocolHelper.TmpFrwFolder, CommonProtocolUtility.Recovery_Filename_1) };

                for (int i = 0; i < 2; i++)
                {
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 40 + (i * 10), (int)StatusCodes.sendFile, Path.GetFileName(filenames[i]));
                    ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                    ProtocolHelper.MyLogger.Log("[UpdateFrw_Recovery]  STEP " + (i + 1) + " - invio File: " + Path.GetFileName(filenames[i]));

                    // uuencode file
                    string b64Enc;
                    string b64EncFilePath = filenames[i] + "_UUEncoded";

                    // read and send data
                    if (ProtocolHelper.HtSpFilesContent != null && ProtocolHelper.HtSpFilesContent.Contains(b64EncFilePath))
                    {
                        b64Enc = (string)ProtocolHelper.HtSpFilesContent[b64EncFilePath];
                        ProtocolHelper.MyLogger.Log("[UpdateFrw_Recovery] Letto stream da Hashtable per file {0} ", b64EncFilePath);
                    }
                    else
                    {
                        ProtocolHelper.MyLogger.Log("[UpdateFrw_Recovery] -> streamReader.ReadToEnd...");
                        using (sr = new StreamReader(b64EncFilePath))
                            b64Enc = sr.ReadToEnd();
                        ProtocolHelper.MyLogger.Log("[UpdateFrw_Recovery] -> end streamReader.ReadToEnd");
                    }

                    QueryDevice(
                            commManager: commManager,
                            transferType: CommonProtocolUtility.TransferType.firmwareUpdate_recovery,
                            deviceCheckType: DeviceCheckType.sendUUEncodedDataInfo,
                            args: new string[] { Convert.ToString(b64Enc.Length), Convert.ToString(commManager is RS232Manager ? 1024 : 496), "", "" },
                            maxRetry: 3,
                            returnVal: out dummy);
                    
                    if (commManager is RS232Manager)
                    {
                        QueryDevice(
                            commManager: commManager,
                            transferType: CommonProtocolUtility.TransferType.firmwareUpdate_recovery,
                            deviceCheckType: DeviceCheckType.sendFile,
                            args: new string[] { b64Enc },
                            maxRetry: 1,
                            returnVal: out dummy);
                    }
                    else if (commManager is USBManager)
                        SendUUEncodedDataUSB(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_recovery, b64Enc);

                    // 50%
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 50 + (i * 10), (int)StatusCodes.fileSent, Path.GetFileName(filenames[i]));
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 50 + (i * 10), (int)StatusCodes.sendReqExitUpdate, "");
                    ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                    uint crc = 0;

                    if (ProtocolHelper.HtSpFilesCrc != null && ProtocolHelper.HtSpFilesCrc.Contains(filenames[i]))
                    {
                        crc = (uint)ProtocolHelper.HtSpFilesCrc[filenames[i]];
                        ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][DoFileTransfer] CRC da Hashtable per file {0} => {1}", filenames[i], crc);
                    }
                    else
                    {
                        ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][DoFileTransfer] -> start GetPOSIX_CRC_FromFile...");
                        crc = (uint)BTUtil.GetPOSIX_CRC_FromFile(filenames[i]);
                        ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][DoFileTransfer] -> end GetPOSIX_CRC_FromFile");
                    }

                    FileInfo fi = new FileInfo(filenames[i]);

                    // Transfer code '4' with the same six-argument layout as the kernel update.
                    QueryDevice(
                        commManager: commManager,
                        transferType: CommonProtocolUtility.TransferType.firmwareUpdate_recovery,
                        deviceCheckType: DeviceCheckType.sendTransferredFileData,
                        args: new string[] { "4", Path.GetFileName(filenames[i]), ProtocolHelper.GenAttributes.DefaultPwd, crc.ToString(), fi.Length.ToString(), "15000" },
                        maxRetry: 3,
                        returnVal: out dummy);

                    // Example: 1000000 bytes gives (7 + 1) * factor * 1000 ms plus the delta,
                    // since 1000000 / 128000 truncates to 7.
                    long timeout = GeneralAttributes.UsbSerialInitialDelta +
                        ((fi.Length / 128000) + 1) * ProtocolHelper.GenAttributes.UsbSerialTransferResultTimeoutFactor * 1000;

                    QueryDevice(
                        commManager: commManager,
                        transferType: CommonProtocolUtility.TransferType.firmwareUpdate_recovery,
                        deviceCheckType: DeviceCheckType.waitTransferResult,
                        args: new string[] { timeout.ToString() },
                        maxRetry: 1,
                        returnVal: out dummy);

                    QueryDevice(
                        commManager: commManager,
                        transferType: CommonProtocolUtility.TransferType.firmwareUpdate_recovery,
                        deviceCheckType: DeviceCheckType.sendAck,
                        maxRetry: 1,
                        returnVal: out dummy);

                    // 80%
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 80 + (i * 10), (int)StatusCodes.reqExitUpdateOK, "");

                    // uboot:   stream spento il dispositivo riceve il file e lo installa
                    // uImage:  stream -> il dispositivo riceve il file e lo copia nella flash

                    ProtocolHelper.MyLogger.Log("[UpdateFrw_Recovery] file {0} copiato", (i + 1).ToString());
                }
            }
            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[USBSerialProtocolUtility][UpdateFrw_Recovery]", ex);
                if (ex is BTException)
                    throw;
                else
                    throw new BTException((int)ErrorCodes.errorDuringCommunication, "");
            }
        }

        /// <summary>
        /// Sends uuencoded text over USB: the first line alone, then the rest in 496-character
        /// packets, each through QueryDevice sendFile with up to 20 attempts. The device answers
        /// each packet with its 1-based number, and a different number aborts with
        /// usbTransmissionError. Empty text, a null manager or any other non-BTException ends as
        /// errorDuringUUencodeParsing.
        /// </summary>
        internal static void SendUUEncodedDataUSB(CommunicationManager commManager, CommonProtocolUtility.TransferType trType, string dataToSend)
        {
            try
            {
                object tmpReturnValue;
                int totSrvBytesLen = 0;

                if (String.IsNullOrEmpty(dataToSend))
                {
                    throw new System.ArgumentNullException("dataToSend");
                }

                if (commManager == null)
                {
                    throw new System.ArgumentNullException("commManager");
                }

                // 1st line
                string firstLinewCr = dataToSend.Substring(0, dataToSend.IndexOf('\n') + 1); //first CRLF
                // The first line runs through the first '\n', inclusive, and the rest starts right
                // after it. Without any '\n', IndexOf gives -1, so the first line is empty and the
                // rest is the whole text.
                string restDataToSend = dataToSend.Substring(dataToSend.IndexOf('\n') + 1); // from second's line beginning
                ProtocolHelper.MyLogger.Log("[SendUUEncodedDataUSB] passo 0 - buffer len={0}", firstLinewCr.Length);

                // The first line is sent on its own with up to 20 attempts. Its reply is not
                // checked for a packet number.
                QueryDevice(
                    commManager: commManager,
                    transferType: trType,
                    deviceCheckType: DeviceCheckType.sendFile,
                    args: new string[] { firstLinewCr },
                    maxRetry: 20,
                    returnVal: out tmpReturnValue);

                // Character count for the closing log. It starts with the first line and grows
                // with each packet sent.
                totSrvBytesLen = firstLinewCr.Length;

                int reminder;
                // The packet count is the remaining length divided by 496, rounded up. Example:
                // 1200 characters with a 62-character first line leave 1138, which is 2 full
                // packets plus 146: three packets of 496, 496 and 146.
                int numOfExpectedSrvPackets = Math.DivRem(dataToSend.Length - firstLinewCr.Length, 496, out reminder);
                if (reminder > 0) numOfExpectedSrvPackets++;

                int defPktLen = 496;

                try
                {
                    // File-transfer logging is on only for the packet loop and is reset in
                    // finally, even when a packet fails.
                    ProtocolHelper.MyLogger.SetFileTransferLogMode();

                    // for sure there is a iteration
                    for (int i = 0; i < numOfExpectedSrvPackets; i++)
                    {
                        // we reach half of the packets needed
                        if (i > 0)
                            ProtocolHelper.CallReportProgressSynch(OpType.ReportPercentage, (int)(100 * i / numOfExpectedSrvPackets), -1, "");

                        // data to send buffer
                        string buffer2Send;
                        // Progress before packet i, from the second packet on, is 100 * i / n with
                        // integer division; for n = 3 that is 33, then 66. The last packet takes
                        // whatever remains, shorter than 496 unless the length divides evenly.
                        if (restDataToSend.Length - (i * 496) < defPktLen)
                            buffer2Send = restDataToSend.Substring((i * defPktLen));
                        else
                            buffer2Send = restDataToSend.Substring((i * defPktLen), defPktLen);

                        if (!String.IsNullOrEmpty(buffer2Send))
                        {
                            ProtocolHelper.MyLogger.Log("[SendUUEncodedDataUSB] passo {0}/{1} - buffer len={2}", new string[]{
                            (i + 1).ToString(), numOfExpectedSrvPackets.ToString(), buffer2Send.Length.ToString()});

                            string s_retVal;

                            // Up to 20 attempts per packet. This count includes attempts that only
                            // read after a buffer timeout.
                            QueryDevice(
                                commManager: commManager,
                                transferType: trType,
                                deviceCheckType: DeviceCheckType.sendFile,
                                args: new string[] { buffer2Send },
                                maxRetry: 20,
                                returnVal: out tmpReturnValue);

                            int s_nAck = -1;
                            if (tmpReturnValue == null)
                            {
                                ProtocolHelper.MyLogger.Log("[SendUUEncodedDataUSB] RETVAL NOT RECEIVED for packet: {0}", i + 1);
                            }

                            // ACK and NACK characters are stripped from the reply, leaving the
                            // packet number. Example: for the second packet the device must answer
                            // 2; answering 1 throws usbTransmissionError with the stripped reply
                            // as description. Text that is not a number is only logged, and
                            // sending continues.
                            s_retVal = ((string)tmpReturnValue).Replace(USBSerialCommandParser.ACK, string.Empty).Replace(USBSerialCommandParser.NACK, string.Empty);
                            if (int.TryParse(s_retVal, out s_nAck))
                            {
                                if (i + 1 != s_nAck)
                                {
                                    ProtocolHelper.MyLogger.Log("[SendUUEncodedDataUSB] WRONG ACK for packet: {0}", s_nAck);
                                    throw new BTException((int)ErrorCodes.usbTransmissionError, s_retVal);
                                }
                                else
                                    ProtocolHelper.MyLogger.Log("[SendUUEncodedDataUSB] ACK received for packet: {0}", s_nAck);
                            }
                            else
                                ProtocolHelper.MyLogger.Log("[SendUUEncodedDataUSB] ACK KO (not received or wrong format) for packet: {0}", i + 1);

                            totSrvBytesLen += buffer2Send.Length;
                        }
                    }
                }
                finally
                {
                    ProtocolHelper.MyLogger.ResetFileTransferLogMode();
                }

                ProtocolHelper.MyLogger.Log("-------------------------------------------------------------");
                ProtocolHelper.MyLogger.Log("[SendUUEncodedDataUSB] totale bytes inviati: {0} ", totSrvBytesLen);
                ProtocolHelper.MyLogger.Log("-------------------------------------------------------------");
            }
            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[USBSerialProtocolUtility][SendUUEncodedDataUSB]", ex);
                if (ex is BTException)
                    throw;
                else
                    throw new BTException((int)ErrorCodes.errorDuringUUencodeParsing, "");
            }
        }

        /// <summary>
        /// Sends one incremental firmware file with the same handshake. The encoded text is read
        /// straight from firmwareFile + '_UUEncoded', with no cache, and the reader is closed in
        /// finally. The device is given the name Firmware_Filename_2 with transfer code '1',
        /// whatever the local file is called. Errors other than BTException become
        /// errorDuringCommunication and are not logged here.
        /// </summary>
        public static void UpdateFrwIncremental(CommunicationManager commManager, string firmwareFile)
        {
            ProtocolHelper.MyLogger.Log("[UpdateFrwIncremental]");

            StreamReader sr = null;

            try
            {
                // 40%
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.startIncrementalUpdate, "");
                ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                // uuencode file
                string b64Enc;
               
                // read and send data
                sr = new StreamReader(firmwareFile + "_UUEncoded");
                b64Enc = sr.ReadToEnd();

                object dummy;
                
                QueryDevice(
                   commManager: commManager,
                   transferType: CommonProtocolUtility.TransferType.firmwareUpdate_incremental,
                   deviceCheckType: DeviceCheckType.sendUUEncodedDataInfo,
                   args: new string[] { Convert.ToString(b64Enc.Length), Convert.ToString(commManager is RS232Manager ? 1024 : 496), "", "" },
                   maxRetry: 3,
                   returnVal: out dummy);
                    
                ProtocolHelper.MyLogger.Log("[UpdateFrwIncremental] inizio update...");
                if (commManager is RS232Manager)
                {
                    QueryDevice(
                        commManager: commManager,
                        transferType: CommonProtocolUtility.TransferType.firmwareUpdate_incremental,
                        deviceCheckType: DeviceCheckType.sendFile,
                        args: new string[] { b64Enc },
                        maxRetry: 1,
                        returnVal: out dummy);
                }
                else if (commManager is USBManager)
                    SendUUEncodedDataUSB(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_incremental, b64Enc);

                ProtocolHelper.MyLogger.Log("[UpdateFrwIncremental] fine update...");

                // 50%
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 40, (int)StatusCodes.sendReqExitUpdate, "");
                ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                // CRC
                ProtocolHelper.MyLogger.Log("[UpdateFrwIncremental] -> start GetPOSIX_CRC_FromFile...");
                // CRC and size are taken from the raw firmwareFile.
                uint crc = (uint)BTUtil.GetPOSIX_CRC_FromFile(firmwareFile);
                ProtocolHelper.MyLogger.Log("[UpdateFrwIncremental] -> end GetPOSIX_CRC_FromFile");

                FileInfo fi = new FileInfo(firmwareFile);

                QueryDevice(
                    commManager: commManager,
                    transferType: CommonProtocolUtility.TransferType.firmwareUpdate_incremental,
                    deviceCheckType: DeviceCheckType.sendTransferredFileData,
                    args: new string[] { "1", CommonProtocolUtility.Firmware_Filename_2, ProtocolHelper.GenAttributes.DefaultPwd, crc.ToString(), fi.Length.ToString(), "15000" },
                    maxRetry: 3,
                    returnVal: out dummy);

                // Uses a fixed factor of 2 seconds per started 128000 bytes instead of the
                // configured factor. Example: 500000 bytes gives (3 + 1) * 2000 = 8000 ms plus
                // UsbSerialInitialDelta.
                long timeout = GeneralAttributes.UsbSerialInitialDelta + 
                    ((fi.Length / 128000) + 1) * 1000 * 2;
                
                QueryDevice(
                    commManager: commManager,
                    transferType: CommonProtocolUtility.TransferType.firmwareUpdate_incremental,
                    deviceCheckType: DeviceCheckType.waitTransferResult,
                    args: new String[] { timeout.ToString() },
                    maxRetry: 1,
                    returnVal: out dummy);

                QueryDevice(
                    commManager: commManager,
                    transferType: CommonProtocolUtility.TransferType.firmwareUpdate_incremental,
                    deviceCheckType: DeviceCheckType.sendAck,
                    maxRetry: 1,
                    returnVal: out dummy);
            }
            catch (Exception ex)
            {
                if (ex is BTException)
                    throw;
                else
                    throw new BTException((int)ErrorCodes.errorDuringCommunication, "");
            }
            finally
            {
                // Closes the reader opened above whether or not the transfer succeeded.
                if (sr != null)
                    sr.Close();

            }
        }

        /// <summary>
        /// Sends an extra file with transfer code '3' and the caller's password, using the usual
        /// sequence: announce, data, file info, result and ACK. Any manager that is not a
        /// USBManager receives the whole text in one write. The '_UUEncoded' companion is deleted
        /// in finally whether or not the transfer worked, and a failed delete is ignored.
        /// </summary>
        public static void DownloadFileExtra(CommunicationManager commManager, string file2Download, string filePassword)
        {
            object dummy;
            string b64Enc;

            try
            {
                ProtocolHelper.MyLogger.Log("[DownloadFileExtra] inizio download: {0}", file2Download);

                // 50%
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 50, (int)StatusCodes.startExtraDownload, "");
                ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                // read data to send
                ProtocolHelper.MyLogger.Log("[DownloadFileExtra] lettura dati da inviare...");
                ProtocolHelper.MyLogger.Log("[UpdateFrw_Recovery] -> streamReader.ReadToEnd...");
                using (StreamReader sr = new StreamReader(file2Download + "_UUEncoded"))
                {
                    b64Enc = sr.ReadToEnd();
                }
                ProtocolHelper.MyLogger.Log("[UpdateFrw_Recovery] -> end streamReader.ReadToEnd");
                System.Threading.Thread.Sleep(1000);


                QueryDevice(
                    commManager: commManager,
                    transferType: CommonProtocolUtility.TransferType.downloadExtra,
                    deviceCheckType: DeviceCheckType.sendUUEncodedDataInfo,
                    args: new string[] { Convert.ToString(b64Enc.Length), Convert.ToString(commManager is RS232Manager ? 1024 : 496), "", "" },
                    maxRetry: 3,
                    returnVal: out dummy);

                if (commManager is USBManager)
                    SendUUEncodedDataUSB(commManager, CommonProtocolUtility.TransferType.downloadExtra, b64Enc);
                else
                {
                    QueryDevice(
                        commManager: commManager,
                        transferType: CommonProtocolUtility.TransferType.downloadExtra,
                        deviceCheckType: DeviceCheckType.sendFile,
                        args: new string[] { b64Enc },
                        maxRetry: 1,
                        returnVal: out dummy);
                }

                ProtocolHelper.MyLogger.Log("[DownloadFileExtra] fine download");

                // 60%
                ProtocolHelper.MyLogger.Log("[DownloadFileExtra] invio richiesta esito...");

                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 60, (int)StatusCodes.sendDownloadResultRequest, "");
                ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                ProtocolHelper.MyLogger.Log("[DownloadFileExtra] -> start GetPOSIX_CRC_FromFile...");
                uint crc = (uint)BTUtil.GetPOSIX_CRC_FromFile(file2Download);
                ProtocolHelper.MyLogger.Log("[DownloadFileExtra] -> end GetPOSIX_CRC_FromFile");

                FileInfo fi = new FileInfo(file2Download);

                // Five arguments here, without the trailing '15000' the other sequences send.
                QueryDevice(
                    commManager: commManager,
                    transferType: CommonProtocolUtility.TransferType.downloadExtra,
                    deviceCheckType: DeviceCheckType.sendTransferredFileData,
                    args: new string[] { "3", Path.GetFileName(file2Download), filePassword, crc.ToString(), fi.Length.ToString() },
                    maxRetry: 3,
                    returnVal: out dummy);

                // Same timeout formula as the firmware updates, without a cap.
                long timeout = GeneralAttributes.UsbSerialInitialDelta + 
                    ((fi.Length / 128000) + 1) * ProtocolHelper.GenAttributes.UsbSerialTransferResultTimeoutFactor * 1000;

                ProtocolHelper.MyLogger.Log("[DownloadFileExtra] attesa esito (tempo attesa = " + timeout + " msec) ...");

                QueryDevice(
                    commManager: commManager,
                    transferType: CommonProtocolUtility.TransferType.downloadExtra,
                    deviceCheckType: DeviceCheckType.waitTransferResult,
                    args: new string[] { timeout.ToString() },
                    maxRetry: 1,
                    returnVal: out dummy);

                ProtocolHelper.MyLogger.Log("[DownloadFileExtra] esito ok: invio ack");

                // The sendAck path never reads transferType, so passing downloadConfiguration here
                // does not change what is written.
                QueryDevice(
                    commManager: commManager,
                    transferType: CommonProtocolUtility.TransferType.downloadConfiguration,
                    deviceCheckType: DeviceCheckType.sendAck,
                    maxRetry: 1,
                    returnVal: out dummy);

                ProtocolHelper.MyLogger.Log("[DownloadFileExtra] end");
            }
            catch (Exception ex)
            {
                if (ex is BTException)
                    throw;
                else
                    throw new BTException((int)ErrorCodes.errorDuringCommunication, "");
            }
            finally
            {
                if (File.Exists(file2Download + "_UUEncoded"))
                {
                    try { BTUtil.SafeDeleteFile(file2Download + "_UUEncoded"); }
                    catch { }
                }
            }
         }

        /// <summary>
        /// Sends a configuration archive. It first sets the device's date and time, then uuencodes
        /// file2Download through TmpFolder and runs the announce, data, file info, result and ACK
        /// sequence with transfer code '2'. The device is given ZipConfFileName as the name, while
        /// CRC and size come from file2Download.
        /// </summary>
        public static void DownloadFile(
            CommunicationManager commManager, 
            string file2Download, 
            string dateTimeCommand
            )
        {
            object dummy;
            string b64Enc;


            try
            {
                // 10%
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.startConfDownload, "");
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.setHourDate, "");
                System.Threading.Thread.Sleep(500);

                // setDateTime sends dateTimeCommand as its only argument and needs the device's
                // ACK, with up to three attempts.
                QueryDevice(
                    commManager : commManager, 
                    transferType : CommonProtocolUtility.TransferType.downloadConfiguration,
                    deviceCheckType : DeviceCheckType.setDateTime,
                    args: new string[] { dateTimeCommand },  
                    maxRetry: 3,
                    returnVal : out dummy);

                ProtocolHelper.MyLogger.Log("[DownloadFile] inizio download file...");
                ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                ProtocolHelper.MyLogger.Log("--------------------------------------------------------------------------------------------");
                ProtocolHelper.MyLogger.Log("[DownloadFile] file to download: {0}", file2Download);

                ProtocolHelper.MyLogger.Log("--------------------------------------------------------------------------------------------");
                ProtocolHelper.MyLogger.Log("[DownloadFile] file exists?: {0}", System.IO.File.Exists(file2Download));
                ProtocolHelper.MyLogger.Log("[DownloadFile] TmpFolder: {0}", ProtocolHelper.TmpFolder);

                try
                {
                    TextCodec.UUEncode uuEncoder = new TextCodec.UUEncode();
                    // The encoding happens here instead of being read from a '_UUEncoded' file.
                    // TmpFolder is handed to the encoder.
                    b64Enc = uuEncoder.EncodeToString(file2Download,
                        ProtocolHelper.TmpFolder);
                }
                catch (Exception e)
                {
                    ProtocolHelper.MyLogger.LogException("[DownloadFile]", e);
                    throw;
                }

                QueryDevice(
                   commManager: commManager,
                   transferType: CommonProtocolUtility.TransferType.downloadConfiguration,
                   deviceCheckType: DeviceCheckType.sendUUEncodedDataInfo,
                   args: new string[] { Convert.ToString(b64Enc.Length), Convert.ToString(commManager is RS232Manager ? 1024 : 496), "", "" },
                   maxRetry: 3,
                   returnVal: out dummy);

                // Any manager that is not a USBManager receives the whole text in one write, with
                // no reply read.
                if (commManager is USBManager)
                    SendUUEncodedDataUSB(commManager, CommonProtocolUtility.TransferType.downloadConfiguration, b64Enc);
                else
                {
                    QueryDevice(
                        commManager: commManager,
                        transferType: CommonProtocolUtility.TransferType.downloadConfiguration,
                        deviceCheckType: DeviceCheckType.sendFile,
                        args: new string[] { b64Enc },
                        maxRetry: 1,
                        returnVal: out dummy);
                }

                ProtocolHelper.MyLogger.Log("[DownloadFile] fine download");

                ProtocolHelper.MyLogger.Log("[DownloadFile] invio richiesta esito...");

                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 60, (int)StatusCodes.sendDownloadResultRequest, "");
                ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                ProtocolHelper.MyLogger.Log("[DownloadFile] -> start GetPOSIX_CRC_FromFile...");
                uint crc = (uint)BTUtil.GetPOSIX_CRC_FromFile(file2Download);
                ProtocolHelper.MyLogger.Log("[DownloadFile] -> end GetPOSIX_CRC_FromFile");

                FileInfo fi = new FileInfo(file2Download);

                QueryDevice(
                    commManager: commManager,
                    transferType: CommonProtocolUtility.TransferType.downloadConfiguration,
                    deviceCheckType: DeviceCheckType.sendTransferredFileData,
                    args: new string[] { "2", CommonProtocolUtility.ZipConfFileName, ProtocolHelper.GenAttributes.DefaultPwd, crc.ToString(), fi.Length.ToString(), "15000" },
                    maxRetry: 3,
                    returnVal: out dummy);

                long timeout = GeneralAttributes.UsbSerialInitialDelta +
                    ((fi.Length / 128000) + 1) * ProtocolHelper.GenAttributes.UsbSerialTransferResultTimeoutFactor * 1000;

                ProtocolHelper.MyLogger.Log("[DownloadFile] attesa esito (tempo attesa = {0} msec) ...", timeout);

                QueryDevice(
                    commManager: commManager,
                    transferType: CommonProtocolUtility.TransferType.downloadConfiguration,
                    deviceCheckType: DeviceCheckType.waitTransferResult,
                    args: new string[] { timeout.ToString() },
                    maxRetry: 1,
                    returnVal: out dummy);

                ProtocolHelper.MyLogger.Log("[DownloadFile] esito ok: invio ack");

                QueryDevice(
                    commManager: commManager,
                    transferType: CommonProtocolUtility.TransferType.downloadConfiguration,
                    deviceCheckType: DeviceCheckType.sendAck,
                    maxRetry: 1,
                    returnVal: out dummy);

                ProtocolHelper.MyLogger.Log("[DownloadFile] end");

            }
            catch (Exception ex)
            {
                if (ex is BTException)
                    throw;
                else
                    throw new BTException((int)ErrorCodes.errorDuringCommunication, "");
            }
        }

        /// <summary>
        /// Uploads a configuration archive, with isExtra false.
        /// </summary>
        public static void UploadFile(
              CommunicationManager commManager,
              string tmpFolder)
        {
            UploadFile(commManager, tmpFolder, false);
        }

        /// <summary>
        /// Receives an archive from the device and checks it. For extras it first reads the
        /// announced size. It then receives the uuencoded data and a trailing reply in one read,
        /// answers ACK, decodes into TmpFolder, moves the result to the target name, and compares
        /// CRC, size and zip password with the reply's values. A CRC mismatch throws at once; size
        /// and password failures are collected in status, and a password failure outranks a size
        /// failure.
        /// </summary>
        public static void UploadFile(
              CommunicationManager commManager,
              string tmpFolder,
              bool isExtra
              )
        {
            ProtocolHelper.MyLogger.Log("[UploadFile]");

            UploadStatus status = UploadStatus.noError;

            // The transfer type travels as its integer text and is converted back for each
            // QueryDevice call, so it is uploadExtra or uploadConfiguration.
            string fileId4UploadCommand = isExtra ? (int)CommonProtocolUtility.TransferType.uploadExtra + "" : ((int)CommonProtocolUtility.TransferType.uploadConfiguration) + "";
            // Target path of the decoded archive: XtzExtraFileName or ZipConfFileName inside
            // ProtocolHelper.TmpFolder. The tmpFolder parameter is used only for the attribute
            // reset below.
            string fnExpectedAfterUpload = System.IO.Path.Combine(ProtocolHelper.TmpFolder, isExtra ? CommonProtocolUtility.XtzExtraFileName : CommonProtocolUtility.ZipConfFileName);
            ProtocolHelper.MyLogger.Log("[UploadFile] targetFilename = {0}", fnExpectedAfterUpload);

            object savedDevVal;

            // clears the attributes of all the files in the tmpFolder
            try
            {
                // Sets every file in tmpFolder to FileAttributes.Normal, which clears read-only
                // and similar flags. Any error, including a missing folder, is ignored.
                string[] files = Directory.GetFiles(tmpFolder);
                foreach (string s in files)
                {
                    File.SetAttributes(s, FileAttributes.Normal);
                }
            }
            catch { }

            // read data and save to file

            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.uploadingFile, "");
            ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

            // The full scale is reset before every upload; for extras it is then set from the
            // announced size.
            commManager.ResetFullScale(); //full scale e' 0 reinizializza

            if (isExtra)
            {
                ProtocolHelper.MyLogger.Log("[UploadFile] start - reading nr of bytes to receive");

                // Up to 10 attempts to read the size announcement.
                QueryDevice(
                    commManager: commManager,
                    transferType: (CommonProtocolUtility.TransferType)Convert.ToInt32(fileId4UploadCommand),
                    deviceCheckType: DeviceCheckType.receiveExtraFileSize,
                    maxRetry: 10,
                    returnVal: out savedDevVal);

                if (!String.IsNullOrEmpty(savedDevVal as string))
                {
                    ProtocolHelper.MyLogger.Log("[UploadFile][debug] received: {0}", savedDevVal as string);
                    // int.Parse runs only on non-empty string text.
                    commManager.SetFullScale(int.Parse(savedDevVal as string));
                }

                ProtocolHelper.MyLogger.Log("[UploadFile] end - reading nr of bytes to receive");
            }

            ProtocolHelper.MyLogger.Log("[UploadFile] SetFileTransferLogMode");
            // File-transfer logging covers the data receive. If the read fails, QueryDevice resets
            // the mode itself.
            ProtocolHelper.MyLogger.SetFileTransferLogMode();

            ProtocolHelper.MyLogger.Log("[UploadFile] start - file reading");

            // rx cmd + file                        
            QueryDevice(
                commManager: commManager,
                transferType: (CommonProtocolUtility.TransferType)Convert.ToInt32(fileId4UploadCommand),
                deviceCheckType: DeviceCheckType.receiveFileAndTransferResult,
                maxRetry: 1,
                returnVal: out savedDevVal);

            ProtocolHelper.MyLogger.Log("[UploadFile] end - file reading");

            ProtocolHelper.MyLogger.ResetFileTransferLogMode();

            // The raw text holds the uuencoded block followed by the device's reply. With maxRetry
            // 1, any receive failure has already propagated as dataReceiveError.
            string dataRecv = savedDevVal.ToString();

            ProtocolHelper.MyLogger.Log("[UploadFile] start - data parsing");

            // favorisco prestazioni con split su substring
            string base64EncodedData = dataRecv.Substring(0, dataRecv.LastIndexOf("end") + "end".Length);
            // The split is at the last 'end': the encoded part keeps 'end', and the reply part
            // starts one character after it. Example: '...end\n<reply>' yields '<reply>'.
            string satCmdXmlPart = dataRecv.Substring(dataRecv.LastIndexOf("end") + "end".Length + 1);

            ProtocolHelper.MyLogger.Log("[UploadFile] end - data parsing");

            ProtocolHelper.MyLogger.Log("[UploadFile] start - sendAck");

            // send ACK
            QueryDevice(
                commManager: commManager,
                transferType: (CommonProtocolUtility.TransferType)Convert.ToInt32(fileId4UploadCommand),
                deviceCheckType: DeviceCheckType.sendAck,
                maxRetry: 1,
                returnVal: out savedDevVal);

            ProtocolHelper.MyLogger.Log("[UploadFile] end - sendAck");

            // UPLOAD CONFIG

            // decode the uuencoded file
            try
            {
                ProtocolHelper.MyLogger.Log("[UploadFile] start - file decoding");
                TextCodec.UUEncode uuEncoder = new TextCodec.UUEncode();

                ProtocolHelper.MyLogger.Log("[UploadFile] 1 - file decoding");

                string tmpFolder2 = Path.Combine(ProtocolHelper.TmpFolder, "var\\tmp");
                Directory.CreateDirectory(tmpFolder2);

                ProtocolHelper.MyLogger.Log("[UploadFile] 2 - file decoding");

                try
                {
                    ProtocolHelper.MyLogger.Log("[UploadFile] 3 - file decoding - start uuEncoder.Decode ");
                    // A decode failure is logged and rethrown, then turned into
                    // errorDuringUUencodeParsing by the outer catch.
                    uuEncoder.Decode(base64EncodedData.ToCharArray(), ProtocolHelper.TmpFolder);
                    ProtocolHelper.MyLogger.Log("[UploadFile] 3 - file decoding - end uuEncoder.Decode ");
                }
                catch (Exception e)
                {
                    ProtocolHelper.MyLogger.LogException("[UploadFile] KO - file decoding", e);
                    throw e;
                }

                ProtocolHelper.MyLogger.Log("[UploadFile] 4 --> TARGET FILENAME = '{0}'", fnExpectedAfterUpload);
                // An earlier archive at the target path is deleted first, because File.Move throws
                // when the destination exists.
                if (File.Exists(fnExpectedAfterUpload))
                {
                    File.Delete(fnExpectedAfterUpload);
                }

                ProtocolHelper.MyLogger.Log("[UploadFile] 5");
                File.Move(Path.Combine(tmpFolder2, "upload.zip"), fnExpectedAfterUpload);
                ProtocolHelper.MyLogger.Log("[UploadFile] 6");

                Directory.Delete(Path.Combine(ProtocolHelper.TmpFolder, "var\\tmp"), true);
                ProtocolHelper.MyLogger.Log("[UploadFile] 7");

                Directory.Delete(Path.Combine(ProtocolHelper.TmpFolder, "var"), true);
                ProtocolHelper.MyLogger.Log("[UploadFile] 8");
            }
            catch (System.Exception)
            {
                // Any failure in decoding, moving or cleanup, including a BTException, becomes
                // errorDuringUUencodeParsing.
                throw new BTException((int)ErrorCodes.errorDuringUUencodeParsing, "");
            }

            // The trailing reply supplies the device's checksum, length and zip password.
            USBSerialCommandParser cmdParser = new USBSerialCommandParser(satCmdXmlPart);

            ProtocolHelper.MyLogger.Log("[UploadFile] -> start GetPOSIX_CRC_FromFile...");
            uint chkCalc = (uint)BTUtil.GetPOSIX_CRC_FromFile(fnExpectedAfterUpload);
            ProtocolHelper.MyLogger.Log("[UploadFile] -> end GetPOSIX_CRC_FromFile");

            // The device checksum is parsed as a long and cast to uint, then compared with the
            // POSIX CRC of the decoded file. A mismatch throws checkSumKO immediately.
            uint chkDev = (uint)long.Parse(cmdParser.GetReceivedFileChecksum());
            ProtocolHelper.Log("[USBSerialProtocolUtility][UploadFile][debug] sw chk='{0}' Vs dev chk='{1}'", chkCalc, chkDev);

            // se non OK esco con eccezione
            if (chkCalc != chkDev)
            {
                throw new BTException((int)ErrorCodes.checkSumKO, "");
            }

            string sizeDev = cmdParser.GetReceivedFileLen();
            FileInfo fi = new FileInfo(fnExpectedAfterUpload);

            // Sizes are compared as text: the decimal form of the file length must equal the
            // device's string exactly.
            if (fi.Length.ToString() != sizeDev)
            {
                status = UploadStatus.fileSizeKo;
            }

            // zip password
            string zip_pwd_extracted = cmdParser.GetReceivedFilePassword();

            // For extras the password check is given 'extra.xml', otherwise null. A wrong password
            // overwrites a fileSizeKo status, so passwordError is thrown when both checks fail.
            if (!BTUtil.IsZipPwdCorrect(fnExpectedAfterUpload, zip_pwd_extracted, isExtra ? "extra.xml" : null))
            {
                status = UploadStatus.wrongPwd;
            }

            // noError returns normally; the two collected failures become mistakenArchiveSize or
            // passwordError.
            switch (status)
            {
                case UploadStatus.noError:
                    return;

                case UploadStatus.fileSizeKo:
                    throw new BTException((int)ErrorCodes.mistakenArchiveSize, "");
                case UploadStatus.wrongPwd:
                    throw new BTException((int)ErrorCodes.passwordError, "");

                case UploadStatus.fileCorrupted:
                    throw new BTException((int)ErrorCodes.checkSumKO, "");
            }

        }

        /// <summary>
        /// Asks the device to restart its application, with up to three attempts. The command is
        /// written without reading a reply, so the call returns once the write succeeds.
        /// </summary>
        public static void RestartApp(
             CommonProtocolUtility.TransferType trType,
             CommunicationManager communicationManager)
        {
            object returnVal;
            QueryDevice(communicationManager, trType, DeviceCheckType.askRestartApp, 3, out returnVal);
        }

        /// <summary>
        /// Sends invalidateKernel with an undefined transfer type and up to three attempts, then
        /// waits for the default ACK/NACK reply. Errors pass to the caller unchanged.
        /// </summary>
        internal static void RestartDeviceInRecoveryMode(
             CommunicationManager commManager)
        {
            try
            {
                ProtocolHelper.MyLogger.Log("[RestartDeviceInRecoveryMode] start");

                object returnVal = null;

                ProtocolHelper.MyLogger.Log("[RestartDeviceInRecoveryMode] setRecoveryMode (reboot included)");
                QueryDevice(
                    commManager,
                    CommonProtocolUtility.TransferType.undefined, 
                    DeviceCheckType.invalidateKernel, 
                    3, 
                    out returnVal);

                ProtocolHelper.MyLogger.Log("[RestartDeviceInRecoveryMode] end");

            }
            catch (Exception)
            {
                throw;
            }
        }

        internal static void CheckConfSize(
             CommunicationManager commManager,
             CommonProtocolUtility.TransferType transferType, 
             string fileName)
        {
        }

        #endregion
    }
}
