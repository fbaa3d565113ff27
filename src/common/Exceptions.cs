/*
 * BTException carries an int ErrorCode and a message built from ErrorCodeToStrInternal's text for
 * that code, plus ": detail" when a detail is given. The constant classes give link-specific names
 * to ErrorCodes numbers, so errors from the serial, USB and socket links are thrown with the same
 * numbers. Several names share one number, so a caller comparing ErrorCode cannot tell them apart.
 */
using System;
using calravia.DrariVel;

namespace calravia.common.Exceptions
{
    /// <summary>
    /// An error with the ErrorCodes number that the End events report.
    /// </summary>
    public class BTException : Exception
    {
        /// <summary>
        /// These are written out as literal numbers, unlike the names further down, which are cast
        /// from ErrorCodes.
        /// </summary>
        public const int ERR_1001_GENERIC_ERROR = 1001;
        public const int ERR_1008_SEND_HELP_CMD = 1008;
        public const int ERR_1022_NOT_MATCHING_CHECKSUM = 1022;
        public const int ERR_1052_SENDING_REBOOT_CMD = 1052;
        public const int ERR_1053_WAIT_UBOOT_INITIALIZATION = 1053;
        public const int ERR_1054_SENDING_STOP_CMD = 1054;
        public const int ERR_1055_SENDING_MACHINE_ALIAS_CMD = 1055;
        public const int ERR_1056_SENDING_ERASE_CMD = 1056;
        public const int ERR_1057_SENDING_FILE_TO_RAM_CMD = 1057;
        public const int ERR_1058_SENDING_FILE_CHECKSUM_CMD = 1058;
        public const int ERR_1059_SENDING_RAM_FLASH_COPY_CMD = 1059;
        public const int ERR_1061_SENDING_RESET_CMD = 1061;
        public const int ERR_1062_MEMORY_SCHED_UNKNOWN = 1062;
        public const int ERR_1063_DEVICE_TYPE_NOT_RECASTABLE = 1063;
        public const int ERR_1102_SENDING_GENERIC_CMD = 1102;
        public const int ERR_1103_DEVICE_DOESNT_SUPPORT_SP = 1103;
        public const int ERR_1123_SENDING_PROTECT_ALL_OFF = 1123;

        /// <summary>
        /// Cast to int so that they compare directly with ErrorCode and fit the int constructor.
        /// </summary>
        public const int DEVICE_USB_RS232_UNAVAILABLE = (int)ErrorCodes.portUnavailable;
        public const int TX_RS232_PORT_SETTINGS = (int)ErrorCodes.unavailablePort;
        public const int XMODEM_GENERIC = (int)ErrorCodes.errorDuringFileSend;
        public const int USB_INIT_COMM_WITH_DEVICE = (int)ErrorCodes.unableToInitSession;
        public const int RX_CANCELLED = (int)ErrorCodes.abortedOp;
        public const int RX_GENERIC_ERROR = (int)ErrorCodes.readRS232ErrorGeneric;
        public const int RX_NO_RESPONSE = (int)ErrorCodes.readRS232ErrorTimeout;
        public const int RX_RESPONSE_NEG = (int)ErrorCodes.readRS232ErrorNackReceived;

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public int ErrorCode { get; private set; }

        public BTException(int errorCode) : this(errorCode, string.Empty)
        {
        }

        /// <summary>
        /// The text is looked up while the exception is built. With code c and detail "COM3", the
        /// message is the text of c followed by ": COM3", and a null or empty detail leaves the
        /// text alone.
        /// </summary>
        public BTException(int errorCode, string message) : base(ProtocolHelper.ErrorCodeToStrInternal(errorCode) + (string.IsNullOrEmpty(message) ? "" : ": " + message))
        {
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// The errors of the USB link.
    /// </summary>
    public static class BTError
    {
        /// <summary>
        /// This has the same number as ERR_USB_DEVICE_MANAGER_INIT.
        /// </summary>
        public const int ERR_USB_INIT = (int)ErrorCodes.errorDuringDeviceInit;
        public const int ERR_USB_DEVICE_MANAGER_INIT = (int)ErrorCodes.errorDuringDeviceInit;
        public const int ERR_USB_CLOSE = (int)ErrorCodes.errorDuringDeviceClose;
        public const int ERR_USB_ATTACH = (int)ErrorCodes.errorDuringDeviceConnect;
        public const int ERR_USB_DETACH = (int)ErrorCodes.errorDuringDeviceDisconnect;
        public const int ERR_USB_NO_DEVICE_DETECTED = (int)ErrorCodes.noDeviceDetected;
        public const int ERR_USB_DEVICE_SELECTION = (int)ErrorCodes.unableToSelectUSBDevice;
        public const int ERR_USB_PIPE_READ = (int)ErrorCodes.readUSBErrorGeneric;
        public const int ERR_USB_DEVICE_NOT_READY = (int)ErrorCodes.noDeviceSelected;
        public const int ERR_USB_PIPE_WRITE = (int)ErrorCodes.writeUSBError;
        /// <summary>
        /// abortedOp is shared with RX_CANCELLED and BTConstants.Error.Canceled, so a cancel reads
        /// the same on every link.
        /// </summary>
        public const int ERR_USER_CANCELLED = (int)ErrorCodes.abortedOp;
        public const int ERR_RESPONSE_NOT_RECEIVED = (int)ErrorCodes.readUSBErrorNackReceived;
        public const int ERR_READ_BUFFER_TIMEOUT = (int)ErrorCodes.readUSBErrorTimeout;
    }

    public static class BTConstants
    {
        /// <summary>
        /// The errors of the socket link.
        /// </summary>
        public static class Error
        {
            /// <summary>
            /// The generic socket error is reported with the write-error number.
            /// </summary>
            public const int Generic = (int)ErrorCodes.writeSocketError;
            /// <summary>
            /// TimeOut and Write_ReadTimerExpired are the same number.
            /// </summary>
            public const int TimeOut = (int)ErrorCodes.readSocketTimeout;
            public const int Write_ReadTimerExpired = (int)ErrorCodes.readSocketTimeout;
            public const int Canceled = (int)ErrorCodes.abortedOp;
            public const int Read_NAK_RX = (int)ErrorCodes.readSocketNackReceived;
        }
    }
}
