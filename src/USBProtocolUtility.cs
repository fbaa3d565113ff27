/*
 * Prepares a USBManager for a given protocol operation before data is exchanged. The operation
 * switch at the end picks a helper. Download, upload, extra-data and firmware helpers send a start
 * command and wait for the ACK, with up to three attempts. Info, logging and the default case only
 * check that a USB device is selected and skip the connecting status message. Failures other than
 * BTException are wrapped in USB_INIT_COMM_WITH_DEVICE.
 */
using System;

using calravia.common.Exceptions;
using calravia.DrariVel;

namespace calravia.DrariVel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    class USBProtocolUtility
    {
        public static bool InitUSBForDownload(USBManager commDrv)
        {
            return InitUSB(commDrv, USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartDownload), USBSerialCommandParser.ACK, true);
        }

        public static bool InitUSBForDownloadExtra(USBManager commDrv)
        {
            return InitUSB(commDrv, USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartDownloadExtra), USBSerialCommandParser.ACK, true);
        }

        public static bool InitUSBForRequestInfo(USBManager commDrv)
        {
            // An empty test command means no handshake: success depends only on
            // IsUSBDeviceSelected.
            return InitUSB(commDrv, String.Empty, String.Empty, true, false);
        }


        public static bool InitUSBForUpload(USBManager commDrv)
        {
            return InitUSB(commDrv, USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartUpload), USBSerialCommandParser.ACK, true);
        }

        public static bool InitUSBForUploadExtra(USBManager commDrv)
        {
            return InitUSB(commDrv, USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartUploadExtra), USBSerialCommandParser.ACK, true);
        }

        public static bool InitUSBForFwUpdateIncremental(USBManager commDrv)
        {
            return InitUSB(commDrv, USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartUpdateFwIncr), USBSerialCommandParser.ACK, true);
        }


        public static bool InitUSBForUpdateRecovery(USBManager commDrv)
        {
            return InitUSB(commDrv, USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartUpdateRecovery), USBSerialCommandParser.ACK, true);
        }

        public static bool InitUSBForFwUpdateFull_Kernel(USBManager commDrv)
        {
            return InitUSB(commDrv, USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartUpdateFwFull), USBSerialCommandParser.ACK, true);
        }

        public static bool InitUSBForLoggingOperations(USBManager commDrv)
        {
            return InitUSB(commDrv, String.Empty, String.Empty, true, false);
        }

        public static bool InitUSB(USBManager commDrv)
        {
            return InitUSB(commDrv, String.Empty, String.Empty, true, false);
        }

        private static bool InitUSB(USBManager usbDrv, string testCommand, string expectedRes, bool force)
        {
            // Every caller of this overload asks for the status message.
            return InitUSB(usbDrv, testCommand, expectedRes, force, true);
        }

        /// <summary>
        /// Returns false when no device is selected or when all three handshakes fail; with an
        /// empty test command, a selected device is enough. BTExceptions pass through; anything
        /// else becomes USB_INIT_COMM_WITH_DEVICE, with the stack trace as detail.
        /// </summary>
        private static bool InitUSB(USBManager usbDrv, string testCommand, string expectedRes, bool force, bool displayMess)
        {
            try
            {
               if (displayMess)
                {
                    // Shows the connecting status and starts the wait indicator before the device
                    // check.
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.tryingToConnect_usb);
                    ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1);
                }

                if (usbDrv.IsUSBDeviceSelected())
                {
                    if (testCommand != String.Empty)
                    {
                        // Up to 3 handshakes. Each failed one costs the read's own timeout plus
                        // the 5-second wait in IsReadyForCommand, so a device that never answers
                        // holds the caller for over 15 seconds.
                        for (int i = 0; i < 3; i++)
                        {
                            if (IsReadyForCommand(usbDrv, testCommand, expectedRes, force))
                                return true;
                        }
                    }
                    else
                        return true;
                }
            }
            catch (BTException)
            {
                throw;
            }
            catch (Exception ee)
            {
                throw new BTException(BTException.USB_INIT_COMM_WITH_DEVICE, ee.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Only a Read that returns normally counts as ready, with the ack string passed as the
        /// only accepted reply.
        /// </summary>
        private static bool IsReadyForCommand(USBManager usbDrv, string testCommand, string ackString, bool force)
        {
            try
            {
                usbDrv.Write(testCommand);
                try
                {
                    usbDrv.Read(new string[] { ackString });
                }
                catch (BTException)
                {
                    // After a failed read with force set, this reports waitingEndOperation and
                    // sends a NACK to the device. It then busy-waits 5 seconds, stopping early
                    // only on cancellation, and returns false in either case.
                    double elapsed;
                    int timeout = 5000;
                    DateTime start;

                    if (force)
                    {
                        ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.waitingEndOperation);
                        usbDrv.Write(USBSerialCommandParser.NACK);
                    }
                    start = DateTime.Now;
                    do
                    {
                        elapsed = (DateTime.Now - start).TotalMilliseconds;
                        if (ProtocolHelper.CancellationPending)
                            return false;
                    } while (elapsed < timeout);
                    return false;
                }
            }
            catch (Exception eo)
            {
                // Any other error, including one from the first Write, is logged and reported as
                // not ready.
                ProtocolHelper.MyLogger.LogException("[USBProtocolUtility][IsReadyForCommand]", eo);
                return false;
            }

            return true;

        }

        internal static bool InitUSB(ProtocolHelper.ProtocolOperation op, USBManager _usbdrv)
        {
            // requestDeviceInfo and requestExtraInfo share the path without a handshake. Unlisted
            // operations fall back to InitUSB, which also skips the handshake.
            switch (op)
            {
                case ProtocolHelper.ProtocolOperation.downloadConfig:
                    return InitUSBForDownload(_usbdrv);
                case ProtocolHelper.ProtocolOperation.uploadConfig:
                    return InitUSBForUpload(_usbdrv);
                case ProtocolHelper.ProtocolOperation.firmwareUpdateFull:
                    return InitUSBForFwUpdateFull_Kernel(_usbdrv);
                case ProtocolHelper.ProtocolOperation.requestDeviceInfo:
                case ProtocolHelper.ProtocolOperation.requestExtraInfo:
                    return InitUSBForRequestInfo(_usbdrv);
                case ProtocolHelper.ProtocolOperation.enableLogging:
                    return InitUSBForLoggingOperations(_usbdrv);
                case ProtocolHelper.ProtocolOperation.firmwareUpdateRecovery:
                    return InitUSBForUpdateRecovery(_usbdrv);
                case ProtocolHelper.ProtocolOperation.uploadExtra:
                    return InitUSBForUploadExtra(_usbdrv);
                case ProtocolHelper.ProtocolOperation.downloadExtra:
                    return InitUSBForDownloadExtra(_usbdrv);
                default:
                    return InitUSB(_usbdrv);
            }
        }
    }
}
