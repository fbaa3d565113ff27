/*
 * Replaces the SerialPort transport of RS232Manager with a CommStudio SerialConnection, and adds
 * file upload through a CommStudio Transfer that uses SAXBootProtocol. The base constructor runs
 * first and builds its own SerialPort, but the overridden open, state, read, write and dispose
 * members here work through _serialConnection. Init connects the transfer to the connection and
 * subscribes to its events. Session, file and position events are then passed on to
 * FileTransferStatusChanged subscribers as status codes or percentages. A port must be opened with
 * OpenPort before TransferFile, Write or Read, and Dispose unsubscribes, closes and releases both
 * objects.
 */
using System;
using System.Linq;
using System.IO.Ports;

using CommStudio.Connections;
using CommStudio.Transfers;

using System.IO;
using calravia.common.Exceptions;
using calravia.DrariVel;
using calravia.common.utils;

namespace calravia.DrariVel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    class SAXCommManager : RS232Manager
    {
        #region Protected variables

        /// <summary>
        /// Carries all command traffic and is also the Transfer's connection, so commands and file
        /// uploads share one port.
        /// </summary>
        private SerialConnection    _serialConnection;
        private Transfer            _transfer;
        /// <summary>
        /// Set only after a successful open; it stays empty until then.
        /// </summary>
        private string              _openPortName = String.Empty;

        private string              _curBufAsychRead = String.Empty;

        /// <summary>
        /// Backing delegate of FileTransferStatusChanged. It is null when nobody has subscribed,
        /// which every handler checks before invoking it.
        /// </summary>
        private ReportProgressHandler _gProgressReportCallBack;

        /// <summary>
        /// A separate static copy of the default read timeout, taken from the same setting as the
        /// base class's copy.
        /// </summary>
        private static int  defaultReadPortTimeout = ProtocolHelper.GenAttributes.UsbSerialDefaultReadTimeout;

        #endregion

        #region public event

        /// <summary>
        /// Subscribers receive the translated transfer events: status codes with -1 as the
        /// percentage, or percentages with -1 as the status.
        /// </summary>
        public event ReportProgressHandler FileTransferStatusChanged
        {
            add
            {
                _gProgressReportCallBack += value;
            }
            remove
            {
                _gProgressReportCallBack -= value;
            }
        }

        #endregion

        #region public methods

        public SAXCommManager()
        {
            Init();
        }

        // init function
        void Init()
        {
            ProtocolHelper.MyLogger.Log("[SAXCommManager] start");

            // The connection is configured here but gets its port name only in DoSettings, during
            // OpenPort.
            _serialConnection = new SerialConnection();
            _serialConnection.DataAvailableThreshold = 1;
            _serialConnection.ReadTimeOut = 0;
            _transfer = new Transfer();
            _transfer.Connection = _serialConnection;
            // Uploads go over the same connection with SAXBootProtocol; the status dialog is
            // switched off below.
            _transfer.Protocol = TransferProtocol.SAXBootProtocol;
            AssignEventHandlers();
            _transfer.AutoShowStatusDialog = false;

            ProtocolHelper.MyLogger.Log("[SAXCommManager] end");
        }
    
        private void AssignEventHandlers()
        {
            // Removing the handlers first keeps a repeated call from subscribing each one twice.
            // Removal with a new delegate instance works because delegates compare equal by target
            // and method.
            UnassignEventHandlers();
            _serialConnection.DataAvailable += new Connection.DataAvailableEventHandler(_serialConnection_DataAvailable);
            _serialConnection.WriteComplete += new SerialConnection.WriteCompleteEventHandler(_serialConnection_WriteComplete);
            _transfer.PositionChanged += new EventHandler(_transfer_PositionChanged);
            _transfer.BeginFile += new EventHandler(_transfer_BeginFile);
            _transfer.EndFile += new Transfer.EndFileEventHandler(_transfer_EndFile);
            _transfer.BeginSession += new EventHandler(_transfer_BeginSession);

            _transfer.EndSession += new EventHandler(_transfer_EndSession);
        }



        private void UnassignEventHandlers()
        {
            // The null checks let this run from Dispose after either object has been released.
            if (_serialConnection != null)
            {
                _serialConnection.DataAvailable -= new Connection.DataAvailableEventHandler(_serialConnection_DataAvailable);
                _serialConnection.WriteComplete -= new SerialConnection.WriteCompleteEventHandler(_serialConnection_WriteComplete);
            }
            if (_transfer != null)
            {
                _transfer.PositionChanged -= new EventHandler(_transfer_PositionChanged);
                _transfer.BeginFile -= new EventHandler(_transfer_BeginFile);
                _transfer.EndFile -= new Transfer.EndFileEventHandler(_transfer_EndFile);
                _transfer.BeginSession -= new EventHandler(_transfer_BeginSession);
                _transfer.EndSession -= new EventHandler(_transfer_EndSession);
            }
        }


        /// <summary>
        /// Subscribed but empty, like the DataAvailable handler below; incoming data is collected
        /// by polling in GetRS232Data.
        /// </summary>
        void _serialConnection_WriteComplete(object sender, EventArgs e)
        {
            ;
        }

        void _serialConnection_DataAvailable(object sender, EventArgs e)
        {
            ;
        }

 
        void _transfer_EndSession(object sender, EventArgs e)
        {
            ProtocolHelper.MyLogger.Log("[SAXCommManager] _transfer_EndSession");
            if (_gProgressReportCallBack != null)
                _gProgressReportCallBack(OpType.ReportStatus, -1, (int)StatusCodes.endYModemSession, "");
            
        }

        /// <summary>
        /// Each session and file begin or end event maps to one status code, sent with a percentage
        /// of -1.
        /// </summary>
        void _transfer_BeginSession(object sender, EventArgs e)
        {
            ProtocolHelper.MyLogger.Log("[SAXCommManager] _transfer_BeginSession");
            if (_gProgressReportCallBack != null)
                _gProgressReportCallBack(OpType.ReportStatus, -1, (int)StatusCodes.initYModemSession, "");
        }

        void _transfer_EndFile(object sender, Transfer.EndFileEventArgs e)
        {
            ProtocolHelper.MyLogger.Log("[SAXCommManager] _transfer_EndFile");
            if (_gProgressReportCallBack != null)
                _gProgressReportCallBack(OpType.ReportStatus, -1, (int)StatusCodes.endYModemFileTransfer, "");
        }

        void _transfer_BeginFile(object sender, EventArgs e)
        {
            ProtocolHelper.MyLogger.Log("[SAXCommManager] _transfer_BeginFile");
            if (_gProgressReportCallBack != null)
                _gProgressReportCallBack(OpType.ReportStatus, -1, (int)StatusCodes.initYModemFileTransfer, "");
        }


        /// <summary>
        /// With Position 512 and Length 2048 this reports 512 * 100 / 2048 = 25 percent, with a
        /// status of -1.
        /// </summary>
        void _transfer_PositionChanged(object sender, EventArgs e)
        {
            if (_gProgressReportCallBack != null)
                _gProgressReportCallBack(OpType.ReportPercentage, (int)(_transfer.Position * 100 / _transfer.Length), -1, "");
        }

        /// <summary>
        /// The DTR and RTS lines are not raised, and enableDtrRts switches DTR and RTS flow control
        /// together. The line format matches the base class: 115200 baud, 8 data bits, no parity,
        /// one stop bit.
        /// </summary>
        private void DoSettings(string portName, bool enableDtrRts)
        {
            _serialConnection.Options = new SerialOptions(portName, // command port name
                                        115200, // BaudRate
                                        CommStudio.Connections.Parity.None,    // Parity
                                        8, // DataBits 
                                        CommStudio.Connections.CommStopBits.One,    // StopBits
                                        false,  // DiscardNull
                                        false,  // RtsEnable
                                        false, // DtrEnable
                                        false,  // DsrFlowControl
                                        enableDtrRts,  // DtrFlowControl
                                        enableDtrRts);  // RtsFlowControl
            ProtocolHelper.MyLogger.Log("[SAXCommManager][DoSettings] -> enableDtrRts ", enableDtrRts);
        }

        // close the communicaton port, if opened
        public void ClosePort()
        {
            // This method hides the base ClosePort rather than overriding it, so a call through an
            // RS232Manager reference reaches the base version. It waits 500 ms after closing and
            // does nothing if the port is not open.
            if (IsOpen())
            {
                _serialConnection.Close();
                System.Threading.Thread.Sleep(500);
            }
        }


        // open the communication port
        public override bool OpenPort(int comPort)
        {
            // Defaults to DTR/RTS flow control switched on.
            return OpenPort(comPort, true);
        }


        // returns true if communication port is opened or false when it is closed or not available
        public override bool IsOpen()
        {
            // Reflects only the connection, not the base class's SerialPort.
            return _serialConnection != null && _serialConnection.IsOpen;
        }


        // returns the number of the opened port taken from its name
        public override int GetOpenedCOMNumber()
        {
            // Works from the stored name: "COM4" gives 4. Before any successful open the name is
            // empty, and int.Parse throws a FormatException.
            return int.Parse(_openPortName.Replace("COM", ""));
        }

        // dispose resources
        public override void Dispose()
        {
            // Unsubscribes first, so no transfer event reaches the callback during teardown. The
            // connection is closed again directly if it still reports open, and any exception
            // during the whole process is swallowed.
            try
            {
                UnassignEventHandlers();

                if (_serialConnection != null)
                {
                    ClosePort();
                    if (_serialConnection.IsOpen)
                        _serialConnection.Close();
                    _serialConnection.Dispose();
                    _serialConnection = null;
                }

                if (_transfer != null)
                {
                    _transfer.Dispose();
                    _transfer = null;
                }
            }
            catch (Exception)
            {
            }
        }
        
        public bool OpenPort(int comPort, bool enableDtrRts)
        {
            try
            {
                // Looks the requested name up in the system's port list first. An unknown port
                // raises a BTException, which the catch below turns into false, like any failure
                // to apply the settings or open the port.
                SerialPortInfo[] info = SerialPortInfo.Ports;
                SerialPortInfo portInfo = Array.Find(info, delegate(SerialPortInfo obj) { return obj.Name.Equals("COM" + comPort); });

                if (portInfo == null)
                    throw new BTException(BTException.TX_RS232_PORT_SETTINGS, comPort.ToString());

                DoSettings(portInfo.Name, enableDtrRts);

                _serialConnection.Open();

                // The name is recorded only after Open succeeds.
                _openPortName = portInfo.Name;
            }
            catch (Exception e)
            {
                return false;
            }

            return true;
        }

        public void TransferFile(string file2Send)
        {
            ProtocolHelper.MyLogger.Log("[SAXCommManager][TransferFile] begin with '{0}' file ", file2Send);
            try
            {
                // Transfer.Path gets the directory and Upload gets the bare file name. Progress
                // arrives through the transfer events while Upload runs; BTExceptions pass
                // through, and other errors are logged and replaced by XMODEM_GENERIC.
                _transfer.Path = Path.GetDirectoryName(file2Send);
                _transfer.Upload(Path.GetFileName(file2Send));
            }
            catch (Exception eo)
            {
                if (eo is BTException)
                    throw;
                ProtocolHelper.MyLogger.LogException("[SAXCommManager][TransferFile]", eo);
                throw new BTException(BTException.XMODEM_GENERIC, "");
            }
        }



        public bool Write(byte[] buffer)
        {
            // Sends the whole buffer in one call, without the open check or chunking that the
            // string overload has.
            _serialConnection.Write(buffer, 0, buffer.Length);
            return true;
        }

        // writes (sends) data to the communication port
        public override bool Write(string data)
        {
            // Chunking and progress work as in the base class: 2500 characters go out as 1024,
            // 1024 and 452, with reports of 33 and 66 percent. Unlike the base class, this version
            // does not wait for the output to drain or check for cancellation between chunks, and
            // it logs only errors.
            if (!IsOpen())
            {
                throw new BTException(BTException.DEVICE_USB_RS232_UNAVAILABLE, "");
            }
            try
            {
                int maxChunkSize = 1024;
                string toSend;
                int written = 0;
                int chunkSize;
                int chunkLen;
                int sendLen =  Math.DivRem(data.Length, maxChunkSize, out chunkLen) + (chunkLen > 0 ? 1 : 0);
                for (int i = 0; i < sendLen; i++)
                {
                    if (i > 0)
                        ProtocolHelper.CallReportProgressSynch(OpType.ReportPercentage, (i * 100) / sendLen);
                    if ((data.Length - (i * maxChunkSize)) < maxChunkSize)
                        toSend = data.Substring(i * maxChunkSize);
                    else
                        toSend = data.Substring(i * maxChunkSize, maxChunkSize);
                    if (toSend != String.Empty)
                    {
                        _serialConnection.Write(toSend);
                        chunkSize = toSend.Length;
                        written += chunkSize;
                    }
                }
            }
            catch (Exception eo)
            {
                ProtocolHelper.MyLogger.Log("[SAXCommManager][Write]", eo);
                throw;
            }

            return true;
        }


        // reads data from the communication port
        public override string Read()
        {
            // These overloads supply the same defaults as the base class but resolve to this
            // class's Read.
            return Read(defaultReadPortTimeout, new string[] { USBSerialCommandParser.ACK }, new string[] { USBSerialCommandParser.NACK }, null, 0);
        }

        public override string Read(string[] ackStrings)
        {
            return Read(defaultReadPortTimeout, ackStrings, new string[] { USBSerialCommandParser.NACK }, null, 0);
        }

        public override string Read(int timeout)
        {
            return Read(timeout, new string[] { USBSerialCommandParser.ACK }, new string[] { USBSerialCommandParser.NACK }, null, 0);
        }


        public override string Read(int timeOut, string[] ackStrings, string[] nackStrings, char[] resetTimerChars, int pollingInterval)
        {
            // The ack, nack, timeout and timer-reset rules match the base Read. Each pass makes
            // one read with no retry or reopen, and no full-scale progress is reported. A read
            // error ends the loop and is wrapped as RX_GENERIC_ERROR unless it is an access error.
            if (timeOut <= 0) timeOut = defaultReadPortTimeout;
            string lastBufferRead = string.Empty, curBufAsychRead = string.Empty;
            bool ackFound = false, nackFound = false, timeoutElapsed = false;
            int searchFromAck = 0, posOfAck = 0;
            int searchFromNack = 0, posOfNack = 0;

            try
            {
                double elapsed = 0;
                DateTime start = DateTime.Now;
                int lastResetPos = 0;
                do
                {
                    if (ProtocolHelper.CancellationPending)
                        throw new BTException(BTException.RX_CANCELLED, "");
                    // GetRS232Data sleeps 10 ms when nothing is waiting, which paces this loop.
                    elapsed = (DateTime.Now - start).TotalMilliseconds;
                    timeoutElapsed = elapsed > timeOut;

                     // chiamo read
                    curBufAsychRead += GetRS232Data();
                        // chiamo read se diverso da stringa attesa
                        if (curBufAsychRead != lastBufferRead)
                        {
                            ProtocolHelper.MyLogger.Log("[SAXCommManager][Read] Rx: >{0}<", curBufAsychRead);
                            // The ack is checked before the nack, so a buffer that holds both is
                            // returned as a success.
                            ackFound = BTUtil.BufferContainsStrings(searchFromAck, curBufAsychRead, ackStrings, out posOfAck);

                            if (ackFound)
                                return curBufAsychRead;
                            if (posOfAck == -1)
                                searchFromAck = 0;
                            else
                                searchFromAck = posOfAck;

                            nackFound = BTUtil.BufferContainsStrings(searchFromNack, curBufAsychRead, nackStrings, out posOfNack);

                            lastBufferRead = curBufAsychRead;

                            if (posOfNack == -1)
                                searchFromNack = 0;
                            else
                                searchFromNack = posOfNack;

                            try
                            {
                                if (resetTimerChars != null)
                                {
                                    for (int i = 0; i < resetTimerChars.Length; i++)
                                    {
                                        // Only text at or after lastResetPos can restart the
                                        // timer, and lastResetPos then moves to the end of the
                                        // buffer.
                                        if (curBufAsychRead.IndexOf(resetTimerChars[i], lastResetPos) > -1)
                                        {
                                            // chiamo reset timer
                                            ProtocolHelper.MyLogger.Log("[SAXCommManager][Read] reset timer...");
                                            start = DateTime.Now;
                                            break;
                                        }
                                    }
                                    lastResetPos = curBufAsychRead.Length;
                                }
                            }
                            catch (Exception)
                            {
                                throw;
                            }

                            lastBufferRead = curBufAsychRead;
                        }
                } while (!timeoutElapsed && !nackFound);

            }
            catch (UnauthorizedAccessException e)
            {
                ProtocolHelper.MyLogger.LogException("[SAXCommManager][Read]", e);
                throw;
            }
            catch (Exception eo)
            {
                if (eo is BTException)
                    throw;
                ProtocolHelper.MyLogger.LogException("[SAXCommManager][Read]", eo);
                throw new BTException(BTException.RX_GENERIC_ERROR, "");
            }

            // The loop exits only on a timeout or a nack, so one of these throws; a timeout takes
            // precedence.
            if (timeoutElapsed)
                throw new BTException(BTException.RX_NO_RESPONSE, "");

            if (nackFound)
                throw new BTException(BTException.RX_RESPONSE_NEG, "");

            return string.Empty;
        }


        // read from data received
        private string GetRS232Data()
        {
            string data = string.Empty;
            try
            {
                // Takes everything currently available in one Read call; when nothing is waiting,
                // it returns an empty string after a 10 ms pause.
                if (_serialConnection.Available > 0)
                    data += _serialConnection.Read(_serialConnection.Available);
                else
                    System.Threading.Thread.Sleep(10);
            }
            catch (UnauthorizedAccessException ea)
            {
                throw;
            }
            catch (Exception eb)
            {
                throw;
            }
            return data;
        }

        #endregion
    }
}
