/*
 * Drives one device session over an EthernetManager: connecting and authenticating, sending query
 * commands and checking their ACK/NACK replies, moving files by FTP and polling the device while
 * it writes flash. All state is static, so a single session is shared by every caller: Connect
 * stores the manager in _ethdrv, and DoAuthentication, DoFileTransfer, CheckIfDeviceIsReady,
 * Disconnect and Reconnect all use that stored manager. HostIpAddress and HostPort must be set
 * before Connect, and PwdOPEN too whenever the device asks for a password. A transfer runs
 * Connect, then DoAuthentication, then DoFileTransfer, which requests FTP, runs FTPTransfer per
 * file (dropping and re-opening the command connection around each), confirms each checksum and
 * ends with closeFTP. QueryDevice carries every command: it builds the request, writes it, waits
 * for ACK/NACK, maps read failures to error codes and parses the reply into returnVal and shared
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;

using BTUtils;
using System.IO;
using System.Net;
using System.Collections;
using System.Runtime.InteropServices;

using calravia.common.ProtocolLogging;
using calravia.common.Exceptions;
using calravia.common.utils;

namespace calravia.DrariVel.Ethernet
{
    /// <summary>
    /// Every member is static, so the connection, host settings and password live in static fields
    /// shared by all callers; two sessions at once would overwrite each other's _ethdrv and host
    /// settings.
    /// </summary>
    [ComVisible(false)]
	class EthernetProtocolUtility
	{
        /// <summary>
        /// Raised by the ReadForLogging thread with each non-empty chunk read while logging is
        /// active, so handlers run on that thread rather than on the caller's thread.
        /// </summary>
        public static event LogdataReceivedEventHandler LogdataReceived;
        /// <summary>
        /// Selects, inside QueryDevice, which command is built, which reply marker is awaited,
        /// which error code a failed read becomes and how the reply is parsed. Members count up
        /// from authClient at 0, so deviceID is 1 and checksumGet is 6.
        /// </summary>
        public enum DeviceCheckType
        {
            undefined = -1,
            authClient,
            deviceID,
            firmwareVersion,
            hardware,
            kernel,
            distr,
            checksumGet,
            /// <summary>
            /// Pinned to 8, which leaves 7 unused; every member after it counts up from here, so
            /// request_ftp is 9 and checkExtraSize is 29.
            /// </summary>
            checksumSet = 8,
            request_ftp,
            picVer,
            closeFTP,
            sendReturn,
            sendBashCmd,
            sendDirCmd,
            sendCreateLogFileCmd,
            sendTailCmd,
            sendKernelCmd,
            readForLogging,
            extraVersion,
            getDeviceStatus,
            checkFlashWriteStatus,
            askReboot,
            askRestartApp,
            setDateTime,
            invalidateKernel,
            askRebootSystem,
            deviceIDExtended,
            checkConfZipMaxSize,
            checkExtraSize
        }

        /// <summary>
        /// Names the direction as FTPTransfer uses it: download calls the FTP client's Upload to
        /// send a local file to the device, and upload calls its Download to fetch a device file
        /// into a local path. DoFileTransfer picks download for firmware, configuration and extra
        /// downloads, and upload for configuration and extra uploads; undefined makes FTPTransfer
        /// move nothing.
        /// </summary>
        public enum FTPOperation
        {
            undefined,
            upload,
            download
        }

        #region private member variables
        /// <summary>
        /// Passed by Reconnect to Connect. Nothing in this class assigns it after its initializer,
        /// so Reconnect always takes the non-telnet path, which waits for the greeting with a
        /// timeout and then authenticates with PwdOPEN.
        /// </summary>
        private static bool _forTelnet = false;
        /// <summary>
        /// Stored by Connect before the connection attempt and used by Disconnect, Reconnect and,
        /// cast to CommunicationManager, by the higher-level methods. It is null until the first
        /// Connect, so calling Disconnect, Reconnect or FTPTransfer earlier throws
        /// NullReferenceException.
        /// </summary>
        private static EthernetManager _ethdrv = null;
        /// <summary>
        /// Read only by Reconnect. Connect does not store its own sendCallbacks argument here, so a
        /// reconnect always sends progress reports, even when the first Connect was silent.
        /// </summary>
        private static bool _sendCallbacks = true; // default true
        /// <summary>
        /// The password that EncryptOPENPwd combines with the device's challenge. When the device
        /// asks for authentication it must parse as Int32; a null or non-numeric value makes
        /// Connect fail with unableToConnectToDevice.
        /// </summary>
        private static string _pwdOPEN;
        /// <summary>
        /// Target of Connect and, for transfers run by DoFileTransfer, also the FTP server address,
        /// so the command and FTP sessions go to the same host.
        /// </summary>
        private static string _hostIpAddress;
        /// <summary>
        /// Port used by Connect for the command connection; FTPTransfer does not receive it.
        /// </summary>
        private static int _hostPort;
        private static string cachedIPAddress;
        #endregion private member variables
        #region pubblic member variables
        /// <summary>
        /// Connect reads HostPort rather than either of these values.
        /// </summary>
        public static int DEFAULT_PORT = 20000;
        public static int TELNET_PORT = 23;
        #endregion public member variables

        #region public methods

        /// <summary>
        /// Closes the command connection held in _ethdrv. FTPTransfer calls it before each FTP
        /// session and Reconnect re-opens it afterwards, so a caller that disconnects directly must
        /// Connect or Reconnect before the next query through _ethdrv.
        /// </summary>
        public static void Disconnect()
        {
            ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][Disconnect]");
            _ethdrv.Disconnect();
            ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][Disconnect] end OK");
        }

        /// <summary>
        /// Re-opens the session on the manager stored by the last Connect, using the class flags
        /// rather than the last Connect's arguments: non-telnet with progress reports. Because that
        /// path authenticates, PwdOPEN and the host settings must still hold their values when
        /// FTPTransfer's finally block calls this.
        /// </summary>
        public static void Reconnect()
        {
            ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][Reconnect]");
            EthernetProtocolUtility.Connect(_forTelnet, _ethdrv, _sendCallbacks);
            ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][Reconnect] end OK");
        }

        /// <summary>
        /// Shorthand for a non-telnet connection that reports progress.
        /// </summary>
        public static bool Connect(EthernetManager ethdrv)
        {
            return EthernetProtocolUtility.Connect(false, ethdrv, true);
        }
        /// <summary>
        /// Shorthand for a non-telnet connection, with progress reports switched by sendCallbacks.
        /// </summary>
        public static bool Connect(EthernetManager ethdrv, bool sendCallbacks)
        {
            return EthernetProtocolUtility.Connect(false, ethdrv, sendCallbacks);
        }
        
        /// <summary>
        /// Connects to HostIpAddress and HostPort, which must be set first, then waits for the
        /// greeting. Non-telnet connections also authenticate. Errors that are not BTExceptions
        /// become unknownError, carrying the stack trace as text.
        /// </summary>
        public static bool Connect(bool forTelnet, EthernetManager ethdrv, bool sendCallbacks)
        {
            ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][Connect] --- begin Connect ---");
            try
            {
                    // Stored before the connect attempt, so Disconnect and Reconnect use this
                    // manager even if the attempt below throws.
                    _ethdrv = ethdrv;
                    ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][Connect] connecting to {0}:{1} . . .",
                                                                    _hostIpAddress, _hostPort);

                // Every progress report in this method is guarded by sendCallbacks, so a silent
                // connect still logs but raises no status updates.
                if (sendCallbacks)
                {
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)ReportStep.startingConnection);
                }

                    // The counter is 1 on the only attempt made here; its text is the attempt
                    // number shown with the connectingStbToService status.
                    int retry = 0;
                    retry++;

                    if (sendCallbacks)
                    {
                        ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1,
                                             (int)ReportStep.connectingStbToService,
                                             retry.ToString());
                        ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");
                    }

                    // A false return becomes unableToConnectToDevice; as a BTException it passes
                    // through the outer catch unchanged.
                    if (!ethdrv.Connect(_hostIpAddress, _hostPort))
                    {
                        throw new BTException((int)ErrorCodes.unableToConnectToDevice, "");
                    }

                if (sendCallbacks)
                {
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)ReportStep.sendingConnectionRq);
                }

                    #region attesa risposta
                    // Waits for the device's greeting before anything is sent. A telnet session
                    // reads until the '%' prompt; otherwise a read with a 5000 timeout consumes
                    // the greeting. Any exception from either read is replaced by
                    // CONNECTION_TIMEOUT_EXPIRED, so the caller cannot tell a timeout from another
                    // read failure.
                    try
                    {
                        ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][Connect][debug] waiting response...");
                        if (forTelnet)
                        {
                            ethdrv.Read(new String[] { "%" });
                        }
                        else
                        {
                            ethdrv.Read(5000);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new BTException((int)ErrorCodes.CONNECTION_TIMEOUT_EXPIRED, "");
                    }
                    #endregion attesa risposta

                if (sendCallbacks)
                {
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)ReportStep.responseToConnectionRqOk);
                }

                    // Only non-telnet sessions authenticate. QueryDevice with maxRetry 1 makes one
                    // attempt, so a NACK to the password reply ends Connect at once with
                    // unableToAuthenticateWithDevice.
                    if (!forTelnet)
                    {
                        ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][Connect] authentication...");

                        object returnVal;
                        QueryDevice(ethdrv, CommonProtocolUtility.TransferType.undefined, DeviceCheckType.authClient, 1, out returnVal);
                        ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][Connect] authenticated ok");

                        if (sendCallbacks)
                        {
                            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)ReportStep.authOk);
                        }
                    }
                    ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][Connect] --- end Connect OK ---");
                    // Every path through the try either returns true or throws, so callers never
                    // receive false from this overload; failure always arrives as a BTException.
                    return true;
            }

            catch (Exception e)
            {
                ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][Connect] --- end Connect KO ---");

                ProtocolHelper.MyLogger.LogException("[EthernetProtocolUtility][Connect]", e);

                if (e is BTException)
                {
                    throw;
                }
                else
                {
                    throw new BTException((int)ErrorCodes.unknownError, e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Runs a query with no expected data and no command arguments, so the version, ID and
        /// checksum comparisons in the parse step are skipped and commands built with args receive
        /// null.
        /// </summary>
        internal static void QueryDevice(
            CommunicationManager commManager,
            CommonProtocolUtility.TransferType transferType,
            DeviceCheckType deviceCheckType,
            int maxRetry,
            out object returnVal
        )
        {
            QueryDevice(commManager, transferType, deviceCheckType, null, null, maxRetry, out returnVal);
        }

        /// <summary>
        /// Runs a query with command arguments but no expected data: the reply is parsed and
        /// stored, but not compared.
        /// </summary>
        internal static void QueryDevice(
            CommunicationManager commManager,
            CommonProtocolUtility.TransferType transferType,
            DeviceCheckType deviceCheckType,
            string[] args,
            int maxRetry,
            out object returnVal
        )
        {
            QueryDevice(commManager, transferType, deviceCheckType, null, args, maxRetry, out returnVal);
        }

        /// <summary>
        /// Runs one device command with up to maxRetry passes. Each pass builds requestCommand from
        /// deviceCheckType and, for some types, transferType; writes it unless it is empty; reads
        /// an ACK or NACK unless ackArray is null; turns a failed read into an error code for that
        /// type; and parses the reply into returnVal and shared ProtocolHelper or
        /// CommonProtocolUtility fields. expectedData, when given, is what the reply is checked
        /// against; args feed the command text. Only BTExceptions can be retried; any other
        /// exception leaves at once.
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
            // Stays empty when the case builds no command, for example readForLogging or
            // sendReturn with a transfer type other than enableLogging; an empty command is not
            // written, but the ACK read still happens unless ackArray is null.
            string requestCommand = string.Empty;
            // Set only for getDeviceStatus during uploadExtra, from args[0]; that case therefore
            // needs args with at least one element, or an IndexOutOfRangeException or
            // NullReferenceException escapes without retry.
            string currentExtraDir = null;

            // The manager's default read timeout, raised for slow commands: 60000 for distr, 20000
            // for closeFTP, request_ftp and askReboot. It lives outside the loop, so an override
            // stays in force for later passes.
            int deviceReadTimeout = commManager.GetReadDefaultTimeout();

            // Replies that count as success or failure for the read. Some cases swap ackArray for
            // a prompt character or set it to null, which skips the read and ends the method after
            // the write.
            string[] ackArray = new string[] { commManager.GetACK() };
            string[] nackArray = new string[] { commManager.GetNACK() };

            string dataRxFromDevice = null;
            bool doRetry = true;
            // Null on entry; commands parsed as plain acknowledgements, and those that skip the
            // read, leave it null.
            returnVal = null;

            // The loop ends early only through a return, the break taken when ackArray is null, or
            // a rethrow from the retry catch; a parse case that ends with break lets the loop run
            // its next pass.
            for (int currRetry = 1; currRetry <= maxRetry; currRetry++)
            {
            try
                {
                    switch (deviceCheckType)
                    {
                        #region request
                        // Authentication writes its first command directly instead of through the
                        // common write step, then reads the device's answer with no expected-reply
                        // list. An answer equal to the ACK means no password is needed and the
                        // method returns with returnVal null; any other answer is treated as the
                        // challenge.
                        case DeviceCheckType.authClient:
                            commManager.Write(EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.reqOperations));

                            string dataIRQ = commManager.Read( null);
                            ProtocolHelper.Log("[QueryDevice] authClient Rx='{0}'", dataIRQ);

                            if (dataIRQ.Equals(commManager.GetACK()))
                            {
                                ProtocolHelper.Log("[QueryDevice] auth not required");
                                return;
                            }

                            // The password reply is sent by the common write step below. Its
                            // ACK/NACK is read like any other command. A failed read becomes
                            // unableToAuthenticateWithDevice.
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.sendEncryptedPwd, new string[] { EncryptOPENPwd(dataIRQ, _pwdOPEN) });
                            break;

                        // Identity and version queries take no arguments; their replies are parsed
                        // after the ACK read.
                        case DeviceCheckType.deviceID:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.deviceID);
                            break;

                        case DeviceCheckType.deviceIDExtended:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.deviceIDExtended);
                            break;

                        case DeviceCheckType.firmwareVersion:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.firmwareVersion);
                            break;

                        case DeviceCheckType.picVer:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.picVer);
                            break;

                        case DeviceCheckType.kernel:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.kernel);
                            break;

                        case DeviceCheckType.distr:
                            // Set before building the command because distribution replies are
                            // read with a 60000 timeout instead of the manager's default.
                            deviceReadTimeout = 60000;
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.distr);
                            break;
                        
                        // Builds a checksum request only for configuration and extra uploads.
                        // DoFileTransfer passes null args here and puts the file length and CRC in
                        // expectedData instead, where the parse step compares them.
                        case DeviceCheckType.checksumGet:
                            switch (transferType)
                            {
                                case CommonProtocolUtility.TransferType.uploadConfiguration:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.checksumGetUpl, args);
                                    break;

                                case CommonProtocolUtility.TransferType.uploadExtra:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.checksumGetUplExtra, args);
                                    break;

                                default:
                                    break;
                            }
                            break;

                        // DoFileTransfer passes args as file length, "0" and CRC, which go into
                        // the command for the matching download or update type. requestSystemInfo,
                        // enableLogging and other types build nothing, so only the ACK read runs.
                        case DeviceCheckType.checksumSet:
                            switch (transferType)
                             {
                                case CommonProtocolUtility.TransferType.requestSystemInfo:
                                    break;

                                case CommonProtocolUtility.TransferType.enableLogging:
                                    break;
                                    
                                case CommonProtocolUtility.TransferType.downloadConfiguration:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.checksumSet_DwnCfg, args);
                                    break;

                                case CommonProtocolUtility.TransferType.firmwareUpdate_incremental:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.checksumSet_UpdFw, args);
                                    break;

                                case CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.checksumSet_UpdFullEth, args);
                                    break;

                                case CommonProtocolUtility.TransferType.firmwareUpdate_recovery:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.checksumSet_UpdRecovery, args);
                                    break;

                                case CommonProtocolUtility.TransferType.downloadExtra:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.checksumSet_DwnExtPlus, args);
                                    break;

                                case CommonProtocolUtility.TransferType.uploadExtra:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.checksumSet_UplExt, args);
                                    break;

                                default:
                                    break;
                            }

                            break;

                        // closeFTP waits up to 20000 for its acknowledgement.
                        case DeviceCheckType.closeFTP:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.closeFTP);
                            deviceReadTimeout = 20000;
                            break;

                        // The 20000 timeout is set before the inner switch, so it applies even to
                        // transfer types that build no FTP request.
                        case DeviceCheckType.request_ftp:
                            deviceReadTimeout = 20000;
                            switch (transferType)
                             {
                                case CommonProtocolUtility.TransferType.downloadConfiguration:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.reqFtpDownload);
                                    break;

                                case CommonProtocolUtility.TransferType.uploadConfiguration:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.reqFtpUpload);
                                    break;

                                case CommonProtocolUtility.TransferType.firmwareUpdate_incremental:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.reqFtpUpdFw);
                                    break;

                                case CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.reqFtpUpdFullEth);
                                    break;

                                case CommonProtocolUtility.TransferType.firmwareUpdate_recovery:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.reqFtpUpdRecovery);
                                    break;
                                    
                                case CommonProtocolUtility.TransferType.downloadExtra:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.reqFtpDownloadExtraPlus);
                                    break;

                                case CommonProtocolUtility.TransferType.uploadExtra:
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.reqFtpUploadExtra);
                                    break;

                                default:
                                    break;
                            }
                            break;

                        // In a logging session the device answers with a shell prompt rather than
                        // the ACK, so '%' becomes the success marker for this read; other transfer
                        // types keep the default ACK and build no command.
                        case DeviceCheckType.sendReturn:
                            switch (transferType)
                             {
                                case CommonProtocolUtility.TransferType.enableLogging:
                                    ackArray = new string[] { "%" };
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.returnChar);
                                    break;
                            }
                            break;

                        // After the shell is entered, '#' is the prompt awaited as success.
                        case DeviceCheckType.sendBashCmd:
                            switch (transferType)
                             {
                                case CommonProtocolUtility.TransferType.enableLogging:
                                    ackArray = new string[] { "#" };
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.bashCmd);
                                    break;
                            }
                            break;

                        case DeviceCheckType.sendDirCmd:
                            switch (transferType)
                             {
                                case CommonProtocolUtility.TransferType.enableLogging:
                                    ackArray = new string[] { "#" };
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.dirCmd);
                                    break;
                            }
                            break;

                        // These logging commands are written without waiting: ackArray is null, so
                        // the method ends after the write and any output stays unread on the
                        // connection.
                        case DeviceCheckType.sendCreateLogFileCmd:
                            switch (transferType)
                             {
                                case CommonProtocolUtility.TransferType.enableLogging:
                                    ackArray = null;
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.createLogFileCmd);
                                    break;
                            }
                            break;

                        case DeviceCheckType.sendTailCmd:
                            switch (transferType)
                             {
                                case CommonProtocolUtility.TransferType.enableLogging:
                                    ackArray = null;
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.tailCmd);
                                    break;
                            }
                            break;

                        case DeviceCheckType.sendKernelCmd:
                            switch (transferType)
                             {
                                case CommonProtocolUtility.TransferType.enableLogging:
                                    ackArray = null;
                                    requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.kernelCmd);
                                    break;
                            }
                            break;

                        case DeviceCheckType.readForLogging:
                            switch (transferType)
                             {
	                          case CommonProtocolUtility.TransferType.enableLogging:
                              ackArray = null;
                              // The reader thread is started and nothing is written, because
                              // requestCommand stays empty. ackArray is null, so the loop ends
                              // right after this. ReadForLogging then owns the connection until
                              // DisableLoggingPending is set.
                              Thread exiThr =  new Thread(delegate () {EthernetProtocolUtility.ReadForLogging((EthernetManager)commManager);});
                              // A thread created this way is a foreground thread, so it keeps the
                              // process running until ReadForLogging ends.
                              exiThr.Start();
                              break;
                             }
                            break;

                        // RequestExtraInfo passes the extra directory as args[0].
                        case DeviceCheckType.extraVersion:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.extraVersion,args);
                            break;

                        // For uploadExtra, args[0] names the extra directory the status check is
                        // about; DoAuthentication always supplies a one-element args, which may
                        // hold null.
                        case DeviceCheckType.getDeviceStatus:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.getDeviceStatus);
                            if (transferType == CommonProtocolUtility.TransferType.uploadExtra)
                            {
                                currentExtraDir = args[0];
                            }
                            break;

                        case DeviceCheckType.checkFlashWriteStatus:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.checkFlashWriteStatus);
                            break;

                        // A reboot request may be slow to acknowledge, so the read waits up to
                        // 20000.
                        case DeviceCheckType.askReboot:
                            deviceReadTimeout = 20000;
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.askReboot);
                            break;

                        // No acknowledgement is awaited: ackArray is null, so the request is
                        // written once and the method returns, whatever maxRetry the caller
                        // passes.
                        case DeviceCheckType.askRestartApp:
                            ackArray = null;
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.askRestartApp);
                            break;

                        // args[0] is the date-time text; DoFileTransfer passes its dateTimeCmd for
                        // configuration downloads.
                        case DeviceCheckType.setDateTime:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.setDateTime,args);
                            break;
                        
                        case DeviceCheckType.invalidateKernel:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.invalidateKernel);
                                break;

                        case DeviceCheckType.checkConfZipMaxSize:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.checkConfZipMaximumSize);
                            break;

                        case DeviceCheckType.checkExtraSize:
                            requestCommand = EthernetCommandParser.BuildCommand(EthernetCommandParser.EthernetCommand.checkExtraSize);
                            break;

                            #endregion request

                    }

                    #region invio comando
                    // Commands that built nothing are not written, yet the read below still runs
                    // unless ackArray is null.
                    if (requestCommand != string.Empty)
                    {
                        commManager.Write(requestCommand);
                    }
                    #endregion invio comando

                    #region attesa risposta/ACK
                    // Attesa comando ACK/NACK se previsto
                    if (ackArray == null)
                    {
                        // This break is outside the switch, so it leaves the for loop: the method
                        // returns after the write, if any, with returnVal null and no reply read.
                        break;
                    }
                    else
                    {
                        try
                        {
                            // Returns the reply text, which the parse step hands to
                            // EthernetCommandParser. Read failures arrive as BTException; a NACK
                            // carries readSocketNackReceived, which the flash and status cases
                            // below test for.
                            dataRxFromDevice = commManager.Read(deviceReadTimeout, ackArray, nackArray);
                        }
                        catch (BTException exc)
                        {
                            // Each read failure is replaced by an error code for the command type.
                            // The new exception reaches the retry catch with doRetry still true,
                            // so it is retried while passes remain: deviceID with maxRetry 3
                            // reports errorDuringDeviceCheck only after the third failed read.
                            switch (deviceCheckType)
                            {
                            #region commands with OK/NACK responses

                            case DeviceCheckType.authClient:
                                throw new BTException((int)ErrorCodes.unableToAuthenticateWithDevice, "");

                            case DeviceCheckType.deviceID:
                                throw new BTException((int)ErrorCodes.errorDuringDeviceCheck, "");

                            case DeviceCheckType.firmwareVersion:
                                throw new BTException((int)ErrorCodes.errorDuringFwVersionCheck, "");

                            case DeviceCheckType.kernel:
                                throw new BTException((int)ErrorCodes.errorDuringKernelCheck, "");

                            case DeviceCheckType.distr:
                                throw new BTException((int)ErrorCodes.errorDuringDistrCheck, "");

                            case DeviceCheckType.checksumGet:
                                throw new BTException((int)ErrorCodes.cantSendRequestChecksum, "");
                            case DeviceCheckType.checksumSet:
                                throw new BTException((int)ErrorCodes.cantSendRequestChecksum, "");
                            
                            case DeviceCheckType.closeFTP:
                                throw new BTException((int)ErrorCodes.closeFTPError, "");

                            case DeviceCheckType.request_ftp:
                                throw new BTException((int)ErrorCodes.cantInitFileTransfer, "");

                            case DeviceCheckType.extraVersion:
                                throw new BTException((int)ErrorCodes.errorDuringExtVersionCheck, "");

                            // For checkFlashWriteStatus a NACK means the device is still writing.
                            // CheckIfDeviceIsReady polls again on flashWritingInProgress. A
                            // timeout gives NO_RESPONSE_DURING_FLASH_WRITE, which ends the
                            // polling.
                            case DeviceCheckType.checkFlashWriteStatus:
                                if (exc.ErrorCode == (int)ErrorCodes.readSocketNackReceived)
                                {
                                    ProtocolHelper.MyLogger.Log("[ProtocolUtility][QueryDevice] NACK received");
                                    throw new BTException((int)ErrorCodes.flashWritingInProgress, "");
                                }

                                ProtocolHelper.MyLogger.Log("[ProtocolUtility][QueryDevice] no response for '{0}'", 
                                                                deviceCheckType.ToString());
                                throw new BTException((int)ErrorCodes.NO_RESPONSE_DURING_FLASH_WRITE, "");

                            // A NACK to the status request ends the method with returnVal null;
                            // DoAuthentication then fails to read it as an array and records the
                            // status as undefined. Any other read failure becomes
                            // errorDuringModeCheck.
                            case DeviceCheckType.getDeviceStatus:
                                if (exc.ErrorCode == (int)ErrorCodes.readSocketNackReceived)
                                {
                                    ProtocolHelper.MyLogger.Log("[ProtocolUtility][QueryDevice] NACK received -> return");
                                    return;
                                }
                                
                                ProtocolHelper.MyLogger.Log("[ProtocolUtility][QueryDevice] no response for '{0}'", 
                                                                deviceCheckType.ToString());
                                throw new BTException((int)ErrorCodes.errorDuringModeCheck, "");
                            
                            #endregion commands with OK/NACK responses

                            #region commands with text responses
                            // Shell-prompt commands report unexpectedData when the expected prompt
                            // does not arrive.
                            case DeviceCheckType.sendReturn:
                            case DeviceCheckType.sendBashCmd:
                            case DeviceCheckType.sendDirCmd:
                            case DeviceCheckType.sendCreateLogFileCmd:
                            case DeviceCheckType.sendTailCmd:
                            case DeviceCheckType.sendKernelCmd:
                                throw new BTException((int)ErrorCodes.unexpectedData, "");
                            #endregion commands with text responses

                            // A failed read for setDateTime is set aside: control continues to the
                            // parse step, which returns, so the call completes without a reply.
                            case DeviceCheckType.setDateTime:
                                break;

                                // Every other type, including deviceIDExtended, askReboot,
                                // invalidateKernel and the size queries, reports
                                // readSocketTimeout, whether the read timed out or got a NACK.
                                default:
                                    throw new BTException((int)ErrorCodes.readSocketTimeout, "");
                            }
                        }
                    }
                    #endregion attesa risposta/ACK

                    #region parsing risposta
                    // From here on, BTExceptions are not retried: a version or checksum mismatch
                    // found while parsing is final even when passes remain. doRetry is not set
                    // back to true, so a later pass that fails its read is also rethrown at once.
                    doRetry = false;
                    switch (deviceCheckType)
                    {
                        #region requests with no response
                        // For these commands the ACK, or the prompt awaited instead, is the whole
                        // result, so the method returns with returnVal unchanged.
                        case DeviceCheckType.authClient:
                        case DeviceCheckType.checksumSet:
                        case DeviceCheckType.request_ftp:
                        case DeviceCheckType.closeFTP:
                        case DeviceCheckType.sendReturn:
                        case DeviceCheckType.sendBashCmd:
                        case DeviceCheckType.sendDirCmd:
                        case DeviceCheckType.checkFlashWriteStatus:
                        case DeviceCheckType.askReboot:
                        case DeviceCheckType.askRestartApp:
                        case DeviceCheckType.setDateTime:
                        case DeviceCheckType.invalidateKernel:
                            // I NACK sono già trattati nel blocco catch
                            return;
                        #endregion requests with no response

                        #region commands
                        case DeviceCheckType.deviceID:
                        {
                            // Parses the device code from the reply, with requestCommand telling
                            // the parser which command it answers; returnVal holds the code as
                            // decimal text.
                            EthernetCommandParser eth4IDResp = new EthernetCommandParser(requestCommand, dataRxFromDevice);
                            int devCode = eth4IDResp.GetDeviceCode();
                            returnVal = devCode.ToString();
                            // A basic code of 200 is replaced by the extended identity: the nested
                            // query, with up to 3 passes, sets CommonProtocolUtility.DeviceCode,
                            // and that code becomes returnVal. The nested query first overwrites
                            // returnVal with its full response, which the next line discards.
                            if (Int32.Parse(returnVal.ToString()) == 200)
                            {
                                QueryDevice(commManager, transferType, DeviceCheckType.deviceIDExtended, 3, out returnVal);
                                returnVal = CommonProtocolUtility.DeviceCode.ToString();
                            }
                            // The code is compared as an integer with expectedData[0] unless
                            // NoCheckPlusMode is set; a mismatch gives deviceNotCompatible, not
                            // retried. Example: returnVal "12" and expected "012" match, as both
                            // parse to 12. Text that does not parse as Int32 throws
                            // FormatException, which is not retried either.
                            if (expectedData != null && expectedData.Length > 0)
                            {
                                if (!CommonProtocolUtility.NoCheckPlusMode &&
                                    Int32.Parse(returnVal.ToString()) != Int32.Parse(expectedData[0])
                                    )
                                {
                                    throw new BTException((int)ErrorCodes.deviceNotCompatible, "");
                                }
                                return;
                            }
                        }
                        break;
                        
                        case DeviceCheckType.deviceIDExtended:
                        {
                            // Stores DeviceCode, DeviceEstethic and DeviceBrand in
                            // CommonProtocolUtility, where the deviceID case reads DeviceCode, and
                            // returns the parser's full response text.
                            EthernetCommandParser eth4IDResp = new EthernetCommandParser(requestCommand, dataRxFromDevice);
                            returnVal = eth4IDResp.GetResponse();
                            CommonProtocolUtility.DeviceCode = eth4IDResp.GetDeviceCode();
                            CommonProtocolUtility.DeviceEstethic = eth4IDResp.GetEstethic();
                            CommonProtocolUtility.DeviceBrand = eth4IDResp.GetBrand();
                        }
                        return;

                        case DeviceCheckType.firmwareVersion:
                        {
                            EthernetCommandParser eth4FWVersionResp = new EthernetCommandParser(requestCommand, dataRxFromDevice);
                            string fwVersion = eth4FWVersionResp.FWVersion;
                            // The version text must have at least three dot-separated parts, or
                            // indexing throws IndexOutOfRangeException. Example: "3.12.7" stores
                            // "3", "12" and "7"; any further parts are ignored.
                            ProtocolHelper.FirmwareVersionFromDevice = fwVersion.Split('.')[0];
                            ProtocolHelper.FirmwareReleaseFromDevice = fwVersion.Split('.')[1];
                            ProtocolHelper.FirmwareBuildFromDevice   = fwVersion.Split('.')[2];
                            returnVal = fwVersion;
                            // Comparison happens only with expectedData and NoCheckMode off;
                            // bootloader, kernel and unlisted transfer types pass without one.
                            // Every path under this condition returns, so the loop does not
                            // resend.
                            if (expectedData != null && expectedData.Length > 0)
                            {
                                if (!CommonProtocolUtility.NoCheckMode)
                                {
                                    switch (transferType)
                                    {
                                        #region Confronto versioni Firmware
                                        case CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader:
                                            break;

                                        case CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel:
                                            break;
                                            
                                        case CommonProtocolUtility.TransferType.downloadConfiguration:
                                            // Configuration download compares the major version
                                            // only. The device must match the file exactly. A
                                            // newer device gives fwDeviceVerNewer, and an
                                            // older one gives deviceNotCompatible.
                                            CommonProtocolUtility.CheckResult check = CommonProtocolUtility.CompareVersions(ProtocolHelper.FirmwareVersionFromDevice,
                                                                                                          expectedData[0],
                                                                                                          CommonProtocolUtility.PrecisionRequired.v);
                                            switch ( check)
                                            {
                                                case CommonProtocolUtility.CheckResult.eq:
                                                    break;

                                                case CommonProtocolUtility.CheckResult.gt:
                                                    throw new BTException((int)ErrorCodes.fwDeviceVerNewer, "");

                                                case CommonProtocolUtility.CheckResult.lt:
                                                    throw new BTException((int)ErrorCodes.deviceNotCompatible, "");
                                            }
                                            break;

                                        // Only the first part of the device version is compared.
                                        // An older or equal device is accepted; a newer one gives
                                        // fwDeviceVerNewer. Example: device "4" against file "3"
                                        // is gt and is rejected.
                                        case CommonProtocolUtility.TransferType.uploadConfiguration:
                                            check = CommonProtocolUtility.CompareVersions(ProtocolHelper.FirmwareVersionFromDevice,
                                                                                                                                    expectedData[0],
                                                                                                                                    CommonProtocolUtility.PrecisionRequired.v);
                                            switch ( check)
                                            {
                                                case CommonProtocolUtility.CheckResult.lt:
                                                        // dispositivo PIU' VECCHIO del directory file - proseguo anche senza dare ERRORE
                                                    break;

                                                case CommonProtocolUtility.CheckResult.eq:
                                                    break;

                                                case CommonProtocolUtility.CheckResult.gt:
                                                    throw new BTException((int)ErrorCodes.fwDeviceVerNewer, "");
                                            }
                                            break;

                                        // Compares the full version text at precision vr. Equal
                                        // passes, a newer device gives fwDeviceVerNewer and an
                                        // older one INVALID_INCREMENTAL_FIRMWARE_VERSION.
                                        case CommonProtocolUtility.TransferType.firmwareUpdate_incremental: // il file è per install incrementale
                                                // devono essere UGUALI!!!
                                            check = CommonProtocolUtility.CompareVersions(fwVersion,
                                                                                                                                    expectedData[0],
                                                                                                                                    CommonProtocolUtility.PrecisionRequired.vr);
                                            switch ( check)
                                            {
                                                case CommonProtocolUtility.CheckResult.eq:
                                                    break;

                                                case CommonProtocolUtility.CheckResult.gt:
                                                    throw new BTException((int)ErrorCodes.fwDeviceVerNewer, "");

                                                case CommonProtocolUtility.CheckResult.lt:
                                                    throw new BTException((int)ErrorCodes.INVALID_INCREMENTAL_FIRMWARE_VERSION, "");
                                            }
                                            break;

                                        // Compares the full version text at precision v, the same
                                        // precision the configuration cases use: an older or equal
                                        // device may take the full image, a newer one gives
                                        // fwDeviceVerNewer.
                                        case CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet: // il file è per install full ethernet
                                            check = CommonProtocolUtility.CompareVersions(fwVersion,
                                                                                                                                    expectedData[0],
                                                                                                                                   CommonProtocolUtility.PrecisionRequired.v);
                                            switch ( check)
                                            {
                                                case CommonProtocolUtility.CheckResult.lt: //fwVersion<expectedData
                                                    break;
                                                case CommonProtocolUtility.CheckResult.eq: // uguali
                                                    break;
                                                case CommonProtocolUtility.CheckResult.gt: //fwVersion>expectedData
                                                    throw new BTException((int)ErrorCodes.fwDeviceVerNewer, "");
                                            }
                                            break;

                                    } // switch (transferType)
                                    #endregion Confronto versioni di Firmware
                                }
                                return;
                            } // if (expectedData !=null && expectedData.Length>0)
                        }
                        break;

                        case DeviceCheckType.getDeviceStatus:
                        {
                            ProtocolHelper.DeviceStatus devStatus;
                            // Parses the device status and its list of corrupted extra directories
                            // from the reply.
                            EthernetCommandParser egdsResp = new EthernetCommandParser(requestCommand, dataRxFromDevice);
                            devStatus = egdsResp.GetDeviceStatus();
                            string deviceCorruptedExtraDirs = egdsResp.CorruptedExtraDirs;

                            // The permission check runs before returnVal is set, so if it throws,
                            // returnVal stays null; its exception is not retried, since doRetry is
                            // already false.
                            ProtocolHelper.CheckIfCurrentOperationIsAllowed(devStatus, transferType, currentExtraDir, 
                                                                            deviceCorruptedExtraDirs);

                            object[] x = new object[2];
                            x[0] = devStatus;
                            x[1] = deviceCorruptedExtraDirs;
                            // returnVal is a two-element array, status then directories, which
                            // DoAuthentication unpacks.
                            returnVal = x;
                        }
                        return;

                        case DeviceCheckType.extraVersion:
                        {
                            EthernetCommandParser extraInfo = new EthernetCommandParser(requestCommand, dataRxFromDevice);
                            // The four extra fields are stored in ProtocolHelper before any check,
                            // so they reflect the device even when the comparison below fails or
                            // is skipped.
                            ProtocolHelper.ExtraIdFromDevice = extraInfo.GetExtraID;
                            ProtocolHelper.ExtraVersionFromDevice = extraInfo.GetExtraVersion;
                            ProtocolHelper.ExtraReleaseFromDevice = extraInfo.GetExtraRelease;
                            ProtocolHelper.ExtraBuildFromDevice = extraInfo.GetExtraBuild;
                            ProtocolHelper.Log("[EthernetProtocolUtility][QueryDevice] ExtraIDFromDevice       = {0}", ProtocolHelper.ExtraIdFromDevice);
                            ProtocolHelper.Log("[EthernetProtocolUtility][QueryDevice] ExtraVersionFromDevice  = {0}", ProtocolHelper.ExtraVersionFromDevice);
                            ProtocolHelper.Log("[EthernetProtocolUtility][QueryDevice] ExtraReleaseFromDevice  = {0}", ProtocolHelper.ExtraReleaseFromDevice);
                            ProtocolHelper.Log("[EthernetProtocolUtility][QueryDevice] ExtraBuildFromDevice    = {0}", ProtocolHelper.ExtraBuildFromDevice);

                            string deviceExtraVer = string.Format("{0}.{1}.{2}", ProtocolHelper.ExtraVersionFromDevice, ProtocolHelper.ExtraReleaseFromDevice, ProtocolHelper.ExtraBuildFromDevice);
                            string requestedExtraID = string.Empty;
                            bool extraIDRequired = false;

                            // The required extra ID is expectedData[4], present only when at least
                            // five entries are given; entries 0 to 2 are the expected version,
                            // release and build.
                            if (( expectedData != null) && (expectedData.Length > 4))
                            {
                                requestedExtraID = expectedData[4];
                                extraIDRequired = true;
                            }
                            ProtocolHelper.Log("[EthernetProtocolUtility][QueryDevice] extraIDRequired = {0}", extraIDRequired);

                            ExtraXmlInfo extraXmlInfo = new ExtraXmlInfo();
                            extraXmlInfo.Ver = deviceExtraVer;
                            extraXmlInfo.Id = ProtocolHelper.ExtraIdFromDevice;
                            // Without expectedData the result is this ExtraXmlInfo, as
                            // RequestExtraInfo expects; the downloadExtra checks below replace it
                            // with a CheckResult instead.
                            returnVal = extraXmlInfo;

                            if ((expectedData == null) || (expectedData.Length == 0))
                                return;

                            switch (transferType)
                            {
                                    #region Versioni Dwn Extra
                                case CommonProtocolUtility.TransferType.downloadExtra:

                                    ProtocolHelper.Log("[EthernetProtocolUtility][QueryDevice] confronto fra ID(sw)={0} e ID(fw)={1} ", requestedExtraID, extraXmlInfo.Id);


                                    // With no required ID, returnVal becomes CheckResult.eq and no
                                    // version is compared.
                                    if (!extraIDRequired)
                                        {
                                            returnVal = CommonProtocolUtility.CheckResult.eq;
                                            return;
                                        }

                                    bool isIDOK = false;
                                   

                                    // The requested ID and the device ID are compared at precision
                                    // v; any result but eq counts as a different extra.
                                    CommonProtocolUtility.CheckResult check = CommonProtocolUtility.CompareVersions(requestedExtraID, extraXmlInfo.Id, CommonProtocolUtility.PrecisionRequired.v);
                                    switch (check)
                                    {
                                        case CommonProtocolUtility.CheckResult.eq:
                                            isIDOK = true;
                                            break;
                                    }

                                    // A different extra also yields CheckResult.eq, so returnVal
                                    // alone does not tell it apart from a matching one; no version
                                    // comparison follows.
                                    if (!isIDOK)
                                    {
                                        returnVal = CommonProtocolUtility.CheckResult.eq;
                                        return;
                                    }

                                    // The expected version is built from expectedData[0] to [2]
                                    // and compared with the device's at precision vrb. Example:
                                    // device "1.2.3" against expected "1.2.4" is lt, so returnVal
                                    // is lt and the extra is to be sent; device "1.3.0" is gt and
                                    // gives noDownloadRequired.
                                    string expectedExtraVersion = string.Format("{0}.{1}.{2}", expectedData[0], expectedData[1], expectedData[2]);
                                    string deviceExtraVersion = ProtocolHelper.ExtraVersionFromDevice;
                                    string deviceExtraRelease = ProtocolHelper.ExtraReleaseFromDevice;
                                    string deviceExtraBuild = ProtocolHelper.ExtraBuildFromDevice;

                                    string fullExtraFormatDeviceExtraVersion = string.Format("{0}.{1}.{2}", deviceExtraVersion, deviceExtraRelease, deviceExtraBuild);
                                    check = CommonProtocolUtility.CompareVersions(fullExtraFormatDeviceExtraVersion, expectedExtraVersion,
                                                                                                                CommonProtocolUtility.PrecisionRequired.vrb);
                                    ProtocolHelper.Log("[EthernetProtocolUtility][QueryDevice] device ver: {0} - software ver: {1}", fullExtraFormatDeviceExtraVersion, expectedExtraVersion);
                                    returnVal = check;
                                    switch (check)
                                    {
                                        // Both eq and gt report noDownloadRequired after a 2000 ms
                                        // pause, and the method returns.
                                        case CommonProtocolUtility.CheckResult.eq:
                                            ProtocolHelper.Log("[EthernetProtocolUtility][QueryDevice] dwn extra - eq -> NOT TO SEND");
                                            returnVal = CommonProtocolUtility.CheckResult.noDownloadRequired;
                                            Thread.Sleep(2000);
                                            return;

                                        case CommonProtocolUtility.CheckResult.gt:
                                            ProtocolHelper.Log("[EthernetProtocolUtility][QueryDevice] dwn extra - gt -> NOT TO SEND");
                                            returnVal = CommonProtocolUtility.CheckResult.noDownloadRequired;
                                            Thread.Sleep(2000);
                                            return;

                                        case CommonProtocolUtility.CheckResult.lt:
                                            ProtocolHelper.Log("[EthernetProtocolUtility][QueryDevice] dwn extra - lt -> TO SEND");
                                            break;
                                    }
                                    break;
                                #endregion Versioni Dwn Extra
                            }
                        }
                        break;

                        case DeviceCheckType.kernel:
                        {
                        try
                        {
                            ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][QueryDevice] DeviceCheckType.kernel...");
                            
                            // The kernel version text from the reply becomes returnVal whether or
                            // not it is checked.
                            EthernetCommandParser eth4KernelResp = new EthernetCommandParser(requestCommand, dataRxFromDevice);
                            string kernelVer = eth4KernelResp.KernelVersion;
                            returnVal = kernelVer;
                            if (expectedData == null || expectedData.Length == 0)
                            {
                                // This break leaves the switch, not the method, so the return
                                // after the block is skipped and the loop decides; with maxRetry
                                // 1, as DoAuthentication passes, the method then ends with the
                                // kernel text in returnVal.
                                break;
                            }
                            if (!CommonProtocolUtility.NoCheckMode)
                            {
                                CommonProtocolUtility.CheckResult check = CommonProtocolUtility.CompareVersions(kernelVer,
                                                                                                                        expectedData[0],
                                                                                                                        CommonProtocolUtility.PrecisionRequired.vrb);
                                // Kernel and distribution must match to the build. "4.1.2" against
                                // "4.1.3" gives kernelKO.
                                if (check != CommonProtocolUtility.CheckResult.eq)
                                {
                                    throw new BTException((int)ErrorCodes.kernelKO, "");
                                }
                            }
                            ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][QueryDevice] ... ok");
                        }
                        catch (Exception ex)
                        {
                            // Logs and rethrows unchanged, so kernelKO keeps its code and is not
                            // retried.
                            ProtocolHelper.MyLogger.LogException("[EthernetProtocolUtility][QueryDevice]", ex);
                            throw;
                        }
                        }
                        return;

                        case DeviceCheckType.distr:
                        {
                        try
                        {
                            ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][QueryDevice] DeviceCheckType.distr...");
                            // Read with the 60000 timeout set when the command was built. As for
                            // the kernel, a missing expectedData breaks out of the switch and the
                            // loop decides whether to resend.
                            EthernetCommandParser eth4DistrResp = new EthernetCommandParser(requestCommand, dataRxFromDevice);
                            string distrVer = eth4DistrResp.DistrVersion;
                            returnVal = distrVer;
                            if (expectedData == null || expectedData.Length == 0)
                            {
                                break;
                            }
                            if (!CommonProtocolUtility.NoCheckMode)
                            {
                                CommonProtocolUtility.CheckResult check = CommonProtocolUtility.CompareVersions(distrVer,
                                                                                                                        expectedData[0],
                                                                                                                        CommonProtocolUtility.PrecisionRequired.vrb);
                                // Any difference at precision vrb gives distrKO.
                                if (check != CommonProtocolUtility.CheckResult.eq)
                                {
                                    throw new BTException((int)ErrorCodes.distrKO, "");
                                }
                            }
                            ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][QueryDevice] ... ok");
                        }
                        catch (Exception ex)
                        {
                            ProtocolHelper.MyLogger.LogException("[EthernetProtocolUtility][QueryDevice]", ex);
                            throw;
                        }
						}
                        return;
						
                        case DeviceCheckType.checksumGet:
                            EthernetCommandParser eth4ChecksumGetResp = new EthernetCommandParser(requestCommand, dataRxFromDevice);
                            // returnVal is "length;checksum", for example "2048;123456".
                            returnVal = String.Format("{0};{1}", eth4ChecksumGetResp.FileLen, eth4ChecksumGetResp.FileChk);
                            if (expectedData != null && expectedData.Length > 0)
                            {
                                // Both values are compared as text with expectedData[0] and [1],
                                // so formatting must match exactly: "02048" does not equal "2048".
                                // A mismatch gives checkSumError, not retried. expectedData needs
                                // at least two entries.
                                if (expectedData[0] != eth4ChecksumGetResp.FileLen ||
                                    expectedData[1] != eth4ChecksumGetResp.FileChk)
                                {
                                    throw new BTException((int)ErrorCodes.checkSumError, "");
                                }
                                return;
                            }
                            break;

                        case DeviceCheckType.checkConfZipMaxSize:
                            EthernetCommandParser eth4CheckConfZipMaxSize = new EthernetCommandParser(requestCommand, dataRxFromDevice);
                            // Stores the device's maximum configuration archive size for later
                            // checks; returnVal is not set.
                            ProtocolHelper.MaximumConfZipSize = eth4CheckConfZipMaxSize.GetMaxConfZipSize;
                            break;

                        case DeviceCheckType.checkExtraSize:
                            EthernetCommandParser eth4CheckExtraMaxSize = new EthernetCommandParser(requestCommand, dataRxFromDevice);
                            // Stores the extra size reported by the device; returnVal is not set.
                            ProtocolHelper.ExtraSizeFromDevice = eth4CheckExtraMaxSize.GetExtraSize;
                            break;
                        #endregion commands

                    }//switch(deviceCheckType)
                    #endregion parsing risposta

                }
                catch (BTException ex)
                {
                    ProtocolHelper.MyLogger.Log("[QueryDevice] Eccezione di tipo BTException:\nErrorCode={0};desc={1};\nretry?{2};",
                        ex.ErrorCode, ProtocolHelper.ErrorCodeToStrInternal(ex.ErrorCode), currRetry < maxRetry);

                    // errorDuringFlashWrite is never retried, whatever maxRetry is. The last pass
                    // rethrows. With maxRetry 3, passes 1 and 2 may retry and pass 3 rethrows.
                    if (currRetry >= maxRetry || ex.ErrorCode == (int)ErrorCodes.errorDuringFlashWrite || !doRetry)
                    {
                        throw;
                    }
                    // A 100 ms pause separates passes; the next pass rebuilds and resends the
                    // command from the start.
                    Thread.Sleep(100);
                }
            } // for
        }

        /// <summary>
        /// Runs on its own thread from QueryDevice's readForLogging case and forwards device output
        /// until ProtocolHelper.DisableLoggingPending is set. retVal stays 0, so the loop ends only
        /// by an exception: the flag check disconnects, clears the flag and throws one on purpose.
        /// Every exit goes through the catch, which only logs.
        /// </summary>
        private static void ReadForLogging(EthernetManager ethdrv)
        {
            int retVal = 0;
            try
            {
                do
                {
                    // The flag is checked between reads, so stopping waits for the current
                    // ContinuousRead to return. Clearing it before throwing lets the next logging
                    // session start with the flag off.
                    if (ProtocolHelper.DisableLoggingPending)
                    {
                        ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][ReadForLogging] DisableLoggingPending!");

                        ethdrv.Disconnect();

                        ProtocolHelper.DisableLoggingPending = false;

                        throw new Exception("DisableLoggingPending=true");
                    }

                    // Each read waits up to 5000 for data; an exception from it or from a handler
                    // also ends the loop, but without the Disconnect call.
                    string cache = ethdrv.ContinuousRead(5000);

                    // Empty reads are not reported, so handlers see only data that arrived.
                    if (cache != String.Empty)
                    {
                        LogdataReceived(cache);
                    }

                } while (retVal == 0);
            }
            catch
            {
                ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][ReadForLogging] ReadForLogging aborted. . .");
            }
        }

        /// <summary>
        /// Turns the device's challenge into the password reply. '#' and '*' are removed, then
        /// every remaining character must be a single decimal digit. Each digit is folded into a
        /// value that starts from the stored password, which must parse as Int32. A negative
        /// password wraps when cast to UInt32. Any failure is reported as
        /// unableToConnectToDevice.
        /// </summary>
        private static string EncryptOPENPwd(string dataIn, string currentPwdOpen)
        {
            UInt32 encryptedPwd = 0;

            try
            {
                // Example: the challenge "#12*3" becomes "123", and the digits 1, 2 and 3 are
                // folded in that order.
                dataIn = dataIn.Replace("#", String.Empty);
                dataIn = dataIn.Replace("*", String.Empty);
                // The cast runs unchecked, so a password of "-1" starts the fold at 4294967295.
                encryptedPwd = (UInt32)Int32.Parse(currentPwdOpen);

                for (int i = 0; i < dataIn.Length; i++)
                {
                    encryptedPwd = calravia.common.utils.BitHelper.Encrypt(encryptedPwd, Int32.Parse(Convert.ToString(dataIn[i])));
                }
            }
            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[EthernetProtocolUtility][EncryptOPENPwd]", ex);
                throw new BTException((int)ErrorCodes.unableToConnectToDevice, "");
            }

            // The reply is the decimal text of the final UInt32, with no padding.
            return Convert.ToString(encryptedPwd);
        }

#endregion public methods

#region properties

        /// <summary>
        /// Must be set before a non-telnet Connect when the device asks for a password;
        /// EncryptOPENPwd describes the accepted form.
        /// </summary>
        public static string PwdOPEN
        {
            get { return _pwdOPEN; }
            set { _pwdOPEN = value; }
        }

        /// <summary>
        /// Read by Connect and Reconnect, and used by DoFileTransfer as the FTP server address.
        /// </summary>
        public static string HostIpAddress
        {
            get { return _hostIpAddress; }
            set { _hostIpAddress = value; }
        }

        /// <summary>
        /// Read by Connect and Reconnect; set it before the first Connect.
        /// </summary>
        public static int HostPort
        {
            get { return _hostPort; }
            set { _hostPort = value; }
        }

        public static string CachedIPAddress
        {
            get { return cachedIPAddress; }
            set { cachedIPAddress = value; }
        }
#endregion properties

#region private methods
        /// <summary>
        /// Moves one file over FTP between sourceFile and targetFile. The command connection is
        /// closed first and re-opened, with authentication, in the finally block whether the
        /// transfer succeeds or fails. Each direction tries up to 11 times, one second apart,
        /// closing the client after every attempt. Progress reports move to 60, 70 and 80 percent,
        /// then follow the FTP client's own percentages.
        /// </summary>
        public static void FTPTransfer(string hostIPAddress, string ftpUser, string ftpPwd, FTPOperation ftpOp, string sourceFile, string targetFile)
        {
            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] --- begin FTPTransfer ---");
            // The device's command connection is dropped before FTP starts; this uses the stored
            // manager, so a Connect must have run earlier.
            EthernetProtocolUtility.Disconnect();

            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] hostIP  = {0}", hostIPAddress);
            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] ftpUser = {0}", ftpUser);
            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] ftpPwd  = {0}", "********");
            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] ftpOp   = {0}", ftpOp);
            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] file1   = {0}", sourceFile);
            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] file2   = {0}", targetFile);

            // A new client per call; the progress handler is attached to this instance only.
            FTPclient ftpClient = new FTPclient(hostIPAddress, ftpUser, ftpPwd);

            // This block only reports progress and attaches the handler; the FTP connection itself
            // is opened by Upload or Download below. An exception here is reported as
            // ftpCantConnect.
            try
            {
                ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] connecting to ftp server...");
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage,
                                                60,
                                                (int)ReportStep.connectSTBtoFTP);

                ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                ftpClient.FTPWorkProgressPercentage += new FTPclient.FTPWorkProgressPercentageHandler(ftpClient_FTPWorkProgressPercentage);
                ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] ...ok!");
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage,
                                                70,
                                                (int)ReportStep.connectedSTBtoFTPOk);
            }
            catch (Exception ex)
            {
                ProtocolHelper.LogException("[EthernetProtocolUtility][FTPTransfer]", ex);
                throw new BTException((int)ErrorCodes.ftpCantConnect, "");
            }

            try
            {
                bool transferOk = false;
                int retry = 0;
                // retry counts attempts from 1 and a failure rethrows only when retry exceeds
                // maxRetry, so 10 allows 11 attempts.
                int maxRetry = 10;
                switch (ftpOp)
                {
                    case FTPOperation.download:
                        ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage,
                                                        80,
                                                        (int)ReportStep.downloadFileFromD2P);

                        try
                        {
                            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] download...");
                            do
                            {
                                try
                                {
                                    try
                                    {
                                        retry++;
                                        ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer][debug] FTPOperation.download -> tentativo {0}", retry);
                                        // Upload sends the local sourceFile to the device as
                                        // targetFile. On false the client's LastException is
                                        // thrown so the retry catch handles it like any other
                                        // failure; if LastException is null, throwing it raises
                                        // NullReferenceException, which is retried the same way.
                                        if (!ftpClient.Upload(sourceFile, targetFile))
                                        {
                                            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer][debug] ftpClient.Upload KO");
                                            Exception catchedException = ftpClient.LastException;
                                            throw catchedException;
                                        }
                                        transferOk = true;
                                        ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer][debug] transferOk!");
                                    }
                                    catch (Exception ex)
                                    {
                                        ProtocolHelper.LogException("[EthernetProtocolUtility][FTPTransfer] Upload", ex);
                                        if (retry > maxRetry)
                                        {
                                            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer][debug] superato nr max tentativi!");
                                            throw;
                                        }
                                        ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer][debug] retry {0}/{1}", retry, maxRetry);
                                        Thread.Sleep(1000);
                                    }
                                }
                                finally
                                {
                                    try
                                    {
                                        // Close runs after every attempt, successful or not, so
                                        // each attempt ends with the client closed.
                                        ftpClient.Close();
                                    }
                                    catch { /*  workaroud to .net ftp bug */ }
                                }
                            } while (!transferOk);

                            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] ... ok");
                        }
                        catch(Exception exception)
                        {
                            throw exception;
                        }
                        break;

                    case FTPOperation.upload:
                        ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage,
                                                80,
                                                (int)ReportStep.uploadFileToD2P);

                        try
                        {
                            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] upload...");
                            do
                            {
                                try
                                {
                                    try
                                    {
                                        retry++;
                                        // Download fetches the device file targetFile into the
                                        // local path sourceFile; the roles of the two names are
                                        // swapped compared with the download branch.
                                        if (!ftpClient.Download(targetFile, sourceFile, true))
                                        {
                                            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] ftpClient.Download KO");
                                            Exception catchedException = ftpClient.LastException;
                                            throw catchedException;
                                        }
                                        transferOk = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        ProtocolHelper.LogException("[EthernetProtocolUtility][FTPTransfer] Download", ex);
                                        // Same limit as the download branch: 11 attempts, one
                                        // second apart.
                                        if (retry > maxRetry)
                                        {
                                            throw;
                                        }
                                        ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] RETRY {0}/{1}", retry,maxRetry);
                                        Thread.Sleep(1000);
                                    }
                                }
                                finally
                                {
                                    try
                                    {
                                        ftpClient.Close();
                                    }
                                    catch { /*  workaroud to .net ftp bug */ }
                                }
                            }while(!transferOk);

                            ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] ... ok");
                        }
                        catch (Exception exception)
                        {
                            throw exception;
                        }

                        break;
                }
            }

            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[EthernetProtocolUtility][FTPTransfer] ", ex);
                // A BTException passes through unchanged. Any other failure is reported as
                // ftpError.
                if (ex is BTException)
                {
                    throw;
                }
                ProtocolHelper.MyLogger.LogException("[EthernetProtocolUtility][FTPTransfer] Unknown Exception", ex);
                throw new BTException((int)ErrorCodes.ftpError, "");
            }
            finally
            {
                // riconnetterci per chiudere la connessione remota

                // i parametri dell'ethernetDevice sono stati settati
                // durante la connessione precedente
                // presupponendo quindi di non cambiare indirizzo ip,
                // è sufficiente invocare EthernetProtocolUtility.Connect()
                // per ristabilire il collegamento
                EthernetProtocolUtility.Reconnect();
                ProtocolHelper.Log("[EthernetProtocolUtility][FTPTransfer] --- end FTPTransfer ---");
            }
        }

        private static void ftpClient_FTPWorkProgressPercentage(int percentage)
        {
            // Forwards the FTP client's percentage as a progress report.
            ProtocolHelper.CallReportProgressSynch(OpType.ReportPercentage, percentage);
        }

        public static bool IsNetworkAvailable()
        {
            IPHostEntry host = null;
            IPAddress[] hostIPAddresses = null;
            try
            {
                host = Dns.GetHostEntry(Environment.MachineName);
                hostIPAddresses = host.AddressList;
                if (hostIPAddresses[0].ToString() == "127.0.0.1")
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            if (hostIPAddresses != null) return (hostIPAddresses.Length > 0);
            return false;
        }

        /// <summary>
        /// Polls the device with checkFlashWriteStatus until it acknowledges, for up to 24 polls
        /// five seconds apart, about two minutes of sleeping. Only flashWritingInProgress leads to
        /// another poll; any other error, including NO_RESPONSE_DURING_FLASH_WRITE from a silent
        /// device, is rethrown at once. After the 24th busy reply the loop ends and
        /// NO_RESPONSE_DURING_FLASH_WRITE is thrown.
        /// </summary>
        public static void CheckIfDeviceIsReady(CommonProtocolUtility.TransferType operation)
        {
            object returnVal = null;
            int retries = 0;
            int maxRetries = 24;
            bool flashEndedWriteFile = false;

            int timeStep = (int)ReportStep.flashWriting;

            // Uploads report waitUntilUploadProcessIsEnded instead of flashWriting as the status
            // shown while polling.
            switch (operation)
            {
                case CommonProtocolUtility.TransferType.uploadConfiguration:
                case CommonProtocolUtility.TransferType.uploadExtra:
                    timeStep = (int)ReportStep.waitUntilUploadProcessIsEnded;
                    break;
            }

            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, 0, timeStep);
            ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

            do
            {
                retries++;
                try
                {
                    // maxRetry 1 makes each poll a single write and read; the retrying is done by
                    // this loop.
                    EthernetProtocolUtility.QueryDevice((CommunicationManager)_ethdrv, operation, DeviceCheckType.checkFlashWriteStatus, 1, out returnVal);
                    flashEndedWriteFile = true;
                }
                catch (Exception ex)
                {
                    if (ex is BTException)
                    {
                        int errCode = ((BTException)ex).ErrorCode;
                        if (errCode == (int)ErrorCodes.flashWritingInProgress)
                        {
                            ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][QueryDevice] flash writing in progress - retry nr {0}/{1}", retries, maxRetries);
                            Thread.Sleep(5000);
                            // continue in a do-while goes to the loop condition, so the 24-poll
                            // limit still applies.
                            continue;
                        }
                        ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][QueryDevice] error during flash writing: {0}", ((ErrorCodes)errCode).ToString());
                        throw;
                    }
                    ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][QueryDevice] internal error during flash writing");
                    throw;
                }

            } while ((!flashEndedWriteFile) && retries < maxRetries);
            if (!flashEndedWriteFile) // ERRORE
            {
                ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][QueryDevice] !flashEndedWriteFile");
                throw new BTException((int)ErrorCodes.NO_RESPONSE_DURING_FLASH_WRITE, "");
            }
        }

        private static void EthernetProtocolUtility_AsyncDataRecieved(string data)
        {
            LogdataReceived(data);
        }
#endregion private methods

        #region higher level methods

        /// <summary>
        /// Runs the device checks with no extra directory.
        /// </summary>
        public static DeviceInfo DoAuthentication(CommonProtocolUtility.TransferType op)
        {
            return EthernetProtocolUtility.DoAuthentication(op, null);
        }
        /// <summary>
        /// Checks the connected device in order: identity against DeviceCodeEthOpen, firmware
        /// version against a value chosen by op, status, kernel and distribution, collecting the
        /// results into a DeviceInfo. Any failed check throws and skips the rest. It uses the
        /// manager stored by Connect, so Connect must run first.
        /// </summary>
        public static DeviceInfo DoAuthentication(CommonProtocolUtility.TransferType op,
                                                                    string extraID)
        {
            DeviceInfo devInfo = new DeviceInfo();

            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage,
                                                        0,
                                                        (int)ReportStep.sendingGet_DeviceId_Cmd);
            ProtocolHelper.CallReportProgressSynch(OpType.StartWait, 0, 0);

            object returnVal;
            string[] paramArray = null;
            // expectedData holds the required device code, so the deviceID case compares and
            // returns after one good pass; up to 3 passes cover read failures.
            EthernetProtocolUtility.QueryDevice((CommunicationManager)_ethdrv, op, DeviceCheckType.deviceID,
                                                new string[] { ProtocolHelper.GenAttributes.DeviceCodeEthOpen },
                                                null, 3, out returnVal);
            devInfo.DeviceID = (string)returnVal;

            // Firmware updates other than the bootloader are checked against
            // CommonProtocolUtility.FrwVersionSP; the bootloader and every other operation against
            // GenAttributes.ManagedFirmwareVersion.
            switch (op)
            {
                case CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader:
                    paramArray = new string[] { ProtocolHelper.GenAttributes.ManagedFirmwareVersion };
                    break;


                case CommonProtocolUtility.TransferType.firmwareUpdate_incremental:
                case CommonProtocolUtility.TransferType.firmwareUpdate_full_Kernel:
                case CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet:
                    paramArray = new string[] { CommonProtocolUtility.FrwVersionSP };
                    break;

                default:
                    paramArray = new string[] { ProtocolHelper.GenAttributes.ManagedFirmwareVersion };
                    break;
            }
            // The version checks in QueryDevice depend on op; for downloadConfiguration, for
            // instance, a device major version different from ManagedFirmwareVersion stops here
            // unless NoCheckMode is set.
            EthernetProtocolUtility.QueryDevice((CommunicationManager)_ethdrv, op, DeviceCheckType.firmwareVersion, paramArray,
                                                null/*args*/, 1, out returnVal);
            devInfo.FwVersion = (string)returnVal;
            // args carries extraID, which the status case uses as the current extra directory when
            // op is uploadExtra.
            EthernetProtocolUtility.QueryDevice((CommunicationManager)_ethdrv, op, DeviceCheckType.getDeviceStatus, null, new string[] { extraID }, 1, out returnVal);
            // A NACK leaves returnVal null, so the cast throws and the status becomes undefined;
            // ProtocolHelper.CurDeviceStatus is then left as it was.
            try
            {
                devInfo.DeviceStatus = (ProtocolHelper.DeviceStatus)((object[])returnVal)[0];
                if (((object[])returnVal).Length > 1)
                {
                    devInfo.CorruptedExtraDirs = (string)((object[])returnVal)[1];
                }
                ProtocolHelper.CurDeviceStatus = devInfo.DeviceStatus;
            }
            catch (Exception ex)
            {
                devInfo.DeviceStatus = ProtocolHelper.DeviceStatus.undefined;
            }
            paramArray = null;
            // Kernel and distribution are queried without expectedData, so their versions are
            // recorded but not compared here.
            EthernetProtocolUtility.QueryDevice((CommunicationManager)_ethdrv, op, DeviceCheckType.kernel, paramArray, null/*args*/, 1, out returnVal);
            devInfo.KernelVersion = (string)returnVal;
            paramArray = null;
            try
            {
                EthernetProtocolUtility.QueryDevice((CommunicationManager)_ethdrv, op, DeviceCheckType.distr, paramArray, null/*args*/, 1, out returnVal);
                devInfo.DistrVersion = (string)returnVal;
            }
            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[EthernetProtocolUtility][DoAuthentication]", ex);
                throw;
            }

            return devInfo;
        }


        /// <summary>
        /// Runs a whole FTP transfer for op over the stored connection: asks the device to open
        /// FTP, sets the date for configuration downloads, waits for a ready device before extra
        /// uploads, picks FTP credentials, then for each file runs FTPTransfer, computes length and
        /// CRC and confirms them with the device. It ends with closeFTP and a 3000 ms pause.
        /// devInfo.DeviceStatus decides whether recovery credentials are used.
        /// </summary>
        public static void DoFileTransfer(
                    CommonProtocolUtility.TransferType op,
                    string dateTimeCmd,
                    List<string> fileToProcess,
                    DeviceInfo devInfo
                    )
        {
            ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][DoFileTransfer]");
            try
            {
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage,
                                                                0,
                                                                (int)ReportStep.requestingDevForFtp);

                object returnVal;
                // request_ftp with up to 3 passes; the device must acknowledge before any file
                // moves.
                EthernetProtocolUtility.QueryDevice((CommunicationManager)_ethdrv, op, DeviceCheckType.request_ftp, 3, out returnVal);

                // Configuration downloads also send the date and time text, with up to 3 passes.
                if (op == CommonProtocolUtility.TransferType.downloadConfiguration)
                {
                    EthernetProtocolUtility.QueryDevice((CommunicationManager)_ethdrv, op, DeviceCheckType.setDateTime,
                                                        new string[] { dateTimeCmd }, 3, out returnVal);
                }

                if (op == CommonProtocolUtility.TransferType.uploadExtra)
                {
                    // An extra upload first waits for the device to finish any flash write.
                    EthernetProtocolUtility.CheckIfDeviceIsReady(op);
                }

                string userName = string.Empty;
                string pwd = string.Empty;
                FTPOperation ftpOp = FTPOperation.undefined; ;
                // Transfer types not listed leave the user name and password empty and the
                // operation undefined; FTPTransfer then moves no file but still disconnects and
                // reconnects.
                switch (op)
                {
                        // download
                    case CommonProtocolUtility.TransferType.firmwareUpdate_incremental:
                    case CommonProtocolUtility.TransferType.firmwareUpdate_recovery:
                    case CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet:
                        if (devInfo.DeviceStatus == ProtocolHelper.DeviceStatus.recovery)
                        {
                            userName = ProtocolHelper.GenAttributes.USER_FTP_UPDATE_RECOVERY;
                            pwd = ProtocolHelper.GenAttributes.PWD_FTP_UPDATE_RECOVERY;
                        }
                        else
                        {
                            userName = ProtocolHelper.GenAttributes.USER_FTP_UPDFW;
                            pwd = ProtocolHelper.GenAttributes.PWD_FTP_UPDFW;
                        }
                        ftpOp = FTPOperation.download;
                        break;

                    case CommonProtocolUtility.TransferType.downloadConfiguration:
                    case CommonProtocolUtility.TransferType.downloadExtra:
                        userName = ProtocolHelper.GenAttributes.USER_FTP_DWL;
                        pwd = ProtocolHelper.GenAttributes.PWD_FTP_DWL;
                        ftpOp = FTPOperation.download;
                        break;

                    // upload
                    case CommonProtocolUtility.TransferType.uploadConfiguration:
                    case CommonProtocolUtility.TransferType.uploadExtra:
                        if (devInfo.DeviceStatus == ProtocolHelper.DeviceStatus.recovery)
                        {
                            userName = ProtocolHelper.GenAttributes.USER_FTP_CONF_RECOVERY;
                            pwd = ProtocolHelper.GenAttributes.PWD_FTP_CONF_RECOVERY;
                        }
                        else
                        {
                            userName = ProtocolHelper.GenAttributes.USER_FTP_UPL;
                            pwd = ProtocolHelper.GenAttributes.PWD_FTP_UPL;
                        }
                        ftpOp = FTPOperation.upload;
                        break;
                }
                int fileIndex = 0;
                // Files are handled strictly in list order; fileIndex counts them from 0 so the
                // third file can be singled out below.
                foreach (string fileName in fileToProcess)
                {
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus,
                                                                        0,
                                                                        (int)ReportStep.fileBeingProcessed,
                                                                        Path.GetFileName(fileName));
                    ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                    // The remote name is the bare file name; the local side is the full path given
                    // in the list.
                    EthernetProtocolUtility.FTPTransfer(HostIpAddress,
                                                                userName,
                                                                pwd,
                                                                ftpOp,
                                                                fileName,
                                                                Path.GetFileName(fileName));

                    ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility] -> start GetPOSIX_CRC_FromFile...");
                    UInt32 fileCrc = 0;
                    // A CRC precomputed in HtSpFilesCrc, keyed by the full path, is used when
                    // present; otherwise the CRC is computed from the file. The stored value must
                    // be a boxed UInt32, or unboxing throws InvalidCastException.
                    if (ProtocolHelper.HtSpFilesCrc != null && ProtocolHelper.HtSpFilesCrc.Contains(fileName))
                    {
                        fileCrc = (UInt32)ProtocolHelper.HtSpFilesCrc[fileName];
                        ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][DoFileTransfer] CRC da Hashtable per file {0} => {1}", fileName, fileCrc);
                    }
                    else
                    {
                        ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][DoFileTransfer] -> start GetPOSIX_CRC_FromFile...");
                        fileCrc = (UInt32)BTUtil.GetPOSIX_CRC_FromFile(fileName);
                        ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][DoFileTransfer] -> end GetPOSIX_CRC_FromFile");
                    }
                    ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility] -> end GetPOSIX_CRC_FromFile");                    
                    // Length of the local file, which for uploads is the copy just fetched from
                    // the device.
                    long fileLen = (new FileInfo(fileName)).Length;
                    ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][DoFileTransfer] fileCrc={0}", fileCrc);
                    ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][DoFileTransfer] fileLen={0}", fileLen);

                        // Checksum attempts: 1, or 2 for the third file of a full Ethernet update.
                        int maxRetries = 1;
                        int currTry = 0;
                    bool checksumOk = false;

                        if (fileIndex == 2 && op == CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet)
                        {
                        maxRetries = 2;
                        }

                        switch (op)
                        {
                            case CommonProtocolUtility.TransferType.firmwareUpdate_incremental:
                            case CommonProtocolUtility.TransferType.downloadConfiguration:
                            case CommonProtocolUtility.TransferType.downloadExtra:
                            case CommonProtocolUtility.TransferType.firmwareUpdate_recovery:
                            case CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet:
                            // With maxRetries 1 the first failure rethrows; with 2 the first waits
                            // 250 ms and tries again and the second rethrows. Success ends the
                            // loop with checksumOk set.
                            do
                            {
                                currTry++;
                                    try
                                {
                                    ProtocolHelper.MyLogger.Log("[DoFileTransfer] requesting file transfer status - retry " + (currTry) + "/" + maxRetries);
                                    // args are length, "0" and CRC as decimal text, for example
                                    // {"2048", "0", "123456"}; the ACK means the device accepted
                                    // them.
                                    EthernetProtocolUtility.QueryDevice((CommunicationManager)_ethdrv, op, DeviceCheckType.checksumSet,
                                                                        new string[] { Convert.ToString(fileLen), "0", Convert.ToString(fileCrc) },
                                                                        1, out returnVal);
                                        checksumOk = true;
                                    }
                                    catch (BTException)
                                    {
                                        ProtocolHelper.MyLogger.Log("[DoFileTransfer] NACK with attempt #" + currTry);
                                        System.Threading.Thread.Sleep(250);
                                if (currTry >= maxRetries)
                                        {
                                        throw;
                                        }
                                }
                                
                            } while (!checksumOk && currTry <= maxRetries);

                                ProtocolHelper.MyLogger.Log("[DoFileTransfer] checksum OK, starting device polling... ");
                                // Every downloaded file is followed by flash polling, so the next
                                // file starts only after the device has written this one.
                                EthernetProtocolUtility.CheckIfDeviceIsReady(op);
                                break;

                            case CommonProtocolUtility.TransferType.uploadConfiguration:
                                // For uploads the device reports length and checksum and
                                // QueryDevice compares them with the local values as text; no
                                // flash polling follows.
                                EthernetProtocolUtility.QueryDevice((CommunicationManager)_ethdrv, op, DeviceCheckType.checksumGet,
                                                    new string[] { Convert.ToString(fileLen), Convert.ToString(fileCrc) },
                                                    null, 3, out returnVal);
                                break;

                            case CommonProtocolUtility.TransferType.uploadExtra:
                                EthernetProtocolUtility.QueryDevice((CommunicationManager)_ethdrv, op, DeviceCheckType.checksumGet,
                                                    new string[] { Convert.ToString(fileLen), Convert.ToString(fileCrc) },
                                                    null, 3, out returnVal);
                                break;
                        }
                        fileIndex++;
                    }

                // closeFTP runs once after the last file, with up to 3 passes, then a 3000 ms
                // pause before the final status reports.
                EthernetProtocolUtility.QueryDevice((CommunicationManager)_ethdrv, op, DeviceCheckType.closeFTP, null, null, 3, out returnVal);

                ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][DoFileTransfer] wait 3000ms...");
                Thread.Sleep(3000);
                ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][DoFileTransfer] ...end wait");

                // comando End
                ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)ReportStep.waitUntilUploadProcessIsEnded, "");
                    }

            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Prepares and sends the two recovery files, then asks the device to reboot. The first
        /// file is copied under its device name into the same directory, overwriting an older copy,
        /// and both files go through DoFileTransfer on the stored connection; the reboot request
        /// goes through communicationManager instead.
        /// </summary>
        public static void UpdateFrw_Recovery(CommunicationManager communicationManager, string firmwareFilesDir,
                                                    DeviceInfo devInfo)
        {
            object returnVal;

            List<string> fileList = new List<string>();

            string rec0filenameDest = Path.Combine(firmwareFilesDir, CommonProtocolUtility.Recovery_Filename_0_forDevice);
            File.Copy(Path.Combine(firmwareFilesDir, CommonProtocolUtility.Recovery_Filename_0_inServicePack),
                                        rec0filenameDest,
                                        true);
            fileList.Add(Path.Combine(firmwareFilesDir, CommonProtocolUtility.Recovery_Filename_0_forDevice));
            fileList.Add(Path.Combine(firmwareFilesDir, CommonProtocolUtility.Recovery_Filename_1));

            EthernetProtocolUtility.DoFileTransfer(CommonProtocolUtility.TransferType.firmwareUpdate_recovery, string.Empty, fileList, devInfo);

            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, 0, (int)ReportStep.operationOk);

            ProtocolHelper.MyLogger.Log("[EthernetProtocolUtility][UpdateFrw_Recovery] asking reboot...");
            // askReboot ignores the transfer type; up to 3 passes cover a missing acknowledgement.
            EthernetProtocolUtility.QueryDevice(communicationManager,
                                    CommonProtocolUtility.TransferType.firmwareUpdate_full_Ethernet,
                                    DeviceCheckType.askReboot,
                                    null,
                                    3,
                                    out returnVal);
        }

        /// <summary>
        /// askRestartApp writes without waiting for a reply, so the request is sent once even with
        /// maxRetry 5.
        /// </summary>
        public static void RestartApp(CommonProtocolUtility.TransferType trType, CommunicationManager communicationManager)
        {
            object returnVal;
            QueryDevice(communicationManager, trType, DeviceCheckType.askRestartApp, 5, out returnVal);
        }

        /// <summary>
        /// With no expectedData the extraVersion case returns an ExtraXmlInfo, so the cast matches
        /// what QueryDevice assigns.
        /// </summary>
        internal static ExtraXmlInfo RequestExtraInfo(CommunicationManager communicationManager, string dir)
        {
            object returnVal;
            QueryDevice(communicationManager, CommonProtocolUtility.TransferType.requestExtraInfo, DeviceCheckType.extraVersion,
                                                null,
                                                new string[] { dir },
                                                3,
                                                out returnVal);
            return (ExtraXmlInfo)returnVal;
        }

        /// <summary>
        /// invalidateKernel must be acknowledged before the reboot request is sent, since any
        /// failure throws out of the first call; each request may take up to 5 passes.
        /// </summary>
        internal static void RestartDeviceInRecoveryMode(CommunicationManager communicationManager)
        {
            ProtocolHelper.MyLogger.Log("[RestartDeviceInRecoveryMode] start");
            ProtocolHelper.MyLogger.Log("[RestartDeviceInRecoveryMode] invalidateKernel - start");

            object returnVal;
            EthernetProtocolUtility.QueryDevice(communicationManager, CommonProtocolUtility.TransferType.undefined, DeviceCheckType.invalidateKernel, 5, out returnVal);

            ProtocolHelper.MyLogger.Log("[RestartDeviceInRecoveryMode] invalidateKernel - end");
            ProtocolHelper.MyLogger.Log("[RestartDeviceInRecoveryMode] askReboot - start");

            EthernetProtocolUtility.QueryDevice(communicationManager, CommonProtocolUtility.TransferType.undefined, DeviceCheckType.askReboot, 5, out returnVal);

            ProtocolHelper.MyLogger.Log("[RestartDeviceInRecoveryMode] askReboot - end");
            ProtocolHelper.MyLogger.Log("[RestartDeviceInRecoveryMode] start");
        }

        internal static void CheckConfSize(CommunicationManager communicationManager, CommonProtocolUtility.TransferType transferType, string fileName)
        {
        }

        #endregion higher level methods

    }
}
