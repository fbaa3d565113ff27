using System;
using System.Collections.Generic;
using System.Threading;

using calravia.common.Exceptions;

namespace calravia.DrariVel
{
    /// <summary>
    /// Finds the serial port of the device and opens the session of each operation on it, as
    /// USBProtocolUtility does over USB.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    class RS232ProtocolUtility
    {
        /// <summary>The Windows COM port numbers, "COM1" to "COM255".</summary>
        private const int MaxPortNumber = 255;

        /// <summary>
        /// The ports, "COM" + n, that the manager can open; each is closed again.
        /// </summary>
        internal static string[] EnumSerialPorts(RS232Manager manager)
        {
            List<string> ports = new List<string>();
            manager.ClosePort();
            for (int port = 1; port <= MaxPortNumber; port++)
            {
                if (manager.OpenPort(port))
                {
                    ports.Add("COM" + port);
                    manager.ClosePort();
                }
            }
            return ports.ToArray();
        }

        /// <summary>
        /// Opens the first port from startPort to endPort that answers the start command of op
        /// with the ack (an operation without a start command only needs the port to open). That
        /// port stays open and becomes the last valid serial port; when none answers, noDeviceFound.
        /// </summary>
        internal static void InitFirstCommForOperation(ProtocolHelper.ProtocolOperation op, RS232Manager manager, int startPort, int endPort)
        {
            string startCommand = GetStartCommand(op);
            for (int port = startPort; port <= endPort; port++)
            {
                if (!OpenWithRetry(manager, port))
                {
                    continue;
                }
                if (startCommand == string.Empty || IsReadyForCommand(manager, startCommand))
                {
                    ProtocolHelper._lastValidSerialPort = "COM" + port;
                    ProtocolHelper.Log("[RS232ProtocolUtility][InitFirstCommForOperation] device on COM{0}", port);
                    return;
                }
                manager.ClosePort();
            }
            throw new BTException((int)ErrorCodes.noDeviceFound, "");
        }

        /// <summary>
        /// Opens the first port from startPort to endPort for the bootloader; the U-Boot
        /// conversation itself follows on it.
        /// </summary>
        internal static bool InitFirstCommForFwUpdateFull_Bootloader(RS232Manager manager, int startPort, int endPort)
        {
            for (int port = startPort; port <= endPort; port++)
            {
                if (OpenWithRetry(manager, port))
                {
                    ProtocolHelper._lastValidSerialPort = "COM" + port;
                    return true;
                }
            }
            return false;
        }

        private static bool OpenWithRetry(RS232Manager manager, int port)
        {
            manager.ClosePort();
            for (int attempt = 0; attempt < Math.Max(1, ProtocolHelper.GenAttributes.SerialOpenPortRetry); attempt++)
            {
                if (attempt > 0)
                {
                    Thread.Sleep(ProtocolHelper.GenAttributes.SerialOpenPortDelayOnRetry);
                }
                if (manager.OpenPort(port))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The ack within the read timeout, in up to 3 tries.</summary>
        private static bool IsReadyForCommand(RS232Manager manager, string startCommand)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    manager.Write(startCommand);
                    manager.Read(new string[] { USBSerialCommandParser.ACK });
                    return true;
                }
                catch (BTException e)
                {
                    ProtocolHelper.LogException("[RS232ProtocolUtility][IsReadyForCommand]", e);
                }
            }
            return false;
        }

        /// <summary>The start commands that USBProtocolUtility.InitUSB sends for the same operations.</summary>
        private static string GetStartCommand(ProtocolHelper.ProtocolOperation op)
        {
            switch (op)
            {
                case ProtocolHelper.ProtocolOperation.downloadConfig:
                    return USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartDownload);
                case ProtocolHelper.ProtocolOperation.uploadConfig:
                    return USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartUpload);
                case ProtocolHelper.ProtocolOperation.firmwareUpdateFull:
                    return USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartUpdateFwFull);
                case ProtocolHelper.ProtocolOperation.firmwareUpdateRecovery:
                    return USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartUpdateRecovery);
                case ProtocolHelper.ProtocolOperation.uploadExtra:
                    return USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartUploadExtra);
                case ProtocolHelper.ProtocolOperation.downloadExtra:
                    return USBSerialCommandParser.BuildCommand(USBSerialCommandParser.USBSerialCommand.reqStartDownloadExtra);
                default:
                    return string.Empty;
            }
        }
    }
}
