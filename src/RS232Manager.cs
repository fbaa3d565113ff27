/*
 * Drives a serial port at 115200 baud, 8 data bits, no parity and one stop bit for a
 * command-and-response exchange with a device. OpenPort opens a numbered COM port and remembers
 * the number, so the read loop can reopen that port after a failed poll. Write sends text in
 * chunks of at most 1024 characters and waits for each chunk to drain. Read polls the port and
 * collects text until an ack string arrives, a nack string arrives or the timeout passes. Progress
 * and cancellation go through the shared ProtocolHelper, and SetFullScale turns on percentage
 * reports during reads. The port must be opened before Write or Read, and Dispose closes and
 * releases it.
 */
using System;
using System.Linq;
using System.IO.Ports;

using calravia.common.utils;
using calravia.common.Exceptions;

namespace calravia.DrariVel
{
    /// <summary>
    /// SAXCommManager overrides the virtual members and keeps the same chunking and polling scheme
    /// over a different connection object.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    class RS232Manager : CommunicationManager
    {
        #region Protected variables

        /// <summary>
        /// Created once in Init and set to null by Dispose; IsOpen treats null as a closed port.
        /// </summary>
        private SerialPort  _myComm;

        private int         _maxUploadSize;
        private int         _maxExtraFileSize;
        /// <summary>
        /// OpenPort sets this even when the open fails, so ReOpen retries the same port number.
        /// </summary>
        private int         _openedPortNum;
        /// <summary>
        /// Expected character count of a read reply; -1 turns off the percentage reports in Read.
        /// SetFullScale sets it and ResetFullScale restores -1.
        /// </summary>
        private int         _fullScale = -1;
        /// <summary>
        /// Read once when the type is initialized. Read uses it whenever it gets a timeout of zero
        /// or less, and both timeout getters return it.
        /// </summary>
        private static int  defaultReadPortTimeout = ProtocolHelper.GenAttributes.UsbSerialDefaultReadTimeout;

       #endregion

        #region public methods

        public RS232Manager()
        {
            Init();
        }

       
        // init function
        void Init()
        {
            _myComm = new SerialPort();
            DoSettings();
        }

        // apply comm settings
        public void DoSettings() 
        {
            // Only speed and line format are set here; OpenPort sets the port name on each call,
            // so these settings can be applied before a port is chosen.
            _myComm.BaudRate = 115200;
            _myComm.DataBits = 8;
            _myComm.Parity = Parity.None;
            _myComm.StopBits = StopBits.One;
        }

        // dispose resources
        public virtual void Dispose()
        {
            // The null check turns a second Dispose into a no-op. The port is closed before it is
            // released, which includes the one-second pause in ClosePort.
            if (_myComm != null)
            {
                ClosePort();
                _myComm.Dispose();
                _myComm = null;
            }
        }

        // returns the number of the port taken from the port name
        public virtual int GetOpenedCOMNumber()
        {
            // For a port name such as "COM7" this strips the prefix and returns 7; a name in any
            // other form makes int.Parse throw a FormatException.
            return int.Parse(_myComm.PortName.Replace("COM", ""));
        }

        // returns true if communication port is opened or false when it is closed or not available
        public virtual bool IsOpen()
        {
            return (_myComm != null && _myComm.IsOpen);
        }


        // close the communicaton port, if opened
        public bool ClosePort()
        {
            // Returns false both when the port was already closed and when Close throws; only a
            // successful close of an open port returns true.
            bool returnValue = IsOpen();
            if (returnValue)
            {
                try
                {
                    _myComm.Close();
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
                // Blocks the caller for one second after a successful close.
                System.Threading.Thread.Sleep(1000);
                Console.WriteLine("[ClosePort] port " + _myComm.PortName + " is closed");
                return true;
            }
            return returnValue;
        }


        // open the communication port
        public virtual bool OpenPort(int whichPort)
        {
            try
            {
                // Stored before the open attempt, so ReOpen (called from Read after a failed poll)
                // targets the same number whether or not this open succeeds.
                _openedPortNum = whichPort;
                _myComm.PortName = "COM" + whichPort;
                _myComm.Open();
                // Waits half a second after opening and then reports the port state. Failures are
                // logged and returned as false, not thrown.
                System.Threading.Thread.Sleep(500);
            }
            catch (UnauthorizedAccessException eUa)
            {
                ProtocolHelper.MyLogger.Log("[RS232Manager][OpenPort] -> UnauthorizedAccessException", eUa);
                return false;
            }
            catch (Exception eo)
            {
                ProtocolHelper.MyLogger.Log("[RS232Manager][OpenPort] -> Exception", eo);
                return false;
            }

            return _myComm.IsOpen;
        }

        /// <summary>
        /// The result of OpenPort is ignored; Read keeps polling whether or not the port came back.
        /// </summary>
        private void ReOpen()
        {
            OpenPort(_openedPortNum);
        }

        internal void SetUploadMaxFileSize(int maxUploadSize)
        {
            this._maxUploadSize = maxUploadSize;
        }

        internal void SetExtraMaxFileSize(int maxFileSize)
        {
            this._maxExtraFileSize = maxFileSize;
        }


        // writes (sends) data to the communication port
        // if buffer is > 1024 bytes break into chunks while sending
        public virtual bool Write(string data)
        {
            // A port that is not open or was disposed raises a BTException, not a false return.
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
                // Chunk count, rounded up. For 2500 characters DivRem gives 2 with remainder 452,
                // so sendLen is 3 and the chunks are 1024, 1024 and 452 characters. Empty data
                // gives 0 chunks, sends nothing and returns true.
                int sendLen = Math.DivRem(data.Length, maxChunkSize, out chunkLen) + (chunkLen > 0 ? 1 : 0);
                for (int i = 0; i < sendLen; i++)
                {
                    // Progress is reported before every chunk after the first, as the share of
                    // chunks already sent. With 3 chunks that is 33, then 66; 100 is never
                    // reported here.
                    if (i > 0)
                        ProtocolHelper.CallReportProgressSynch(OpType.ReportPercentage, (i * 100) / sendLen);
                    // The last partial chunk takes the rest of the string; full chunks take
                    // exactly maxChunkSize characters.
                    if ((data.Length - (i * maxChunkSize)) < maxChunkSize)
                        toSend = data.Substring(i * maxChunkSize);
                    else
                        toSend = data.Substring(i * maxChunkSize, maxChunkSize);
                    if (toSend != String.Empty)
                    {
                        _myComm.Write(toSend);
                        ProtocolHelper.MyLogger.Log("[RS232Manager][Write] Tx: >{0}<", toSend);
                        DateTime s = DateTime.Now;
                        double elapsed;
                        // Busy-waits until the driver's output buffer is empty or 5 seconds have
                        // passed for this chunk, checking cancellation on every spin. Cancellation
                        // returns false with part of the data already sent; a timeout just moves
                        // on to the next chunk.
                        do
                        {
                            elapsed = (DateTime.Now - s).TotalMilliseconds;
                            if (ProtocolHelper.CancellationPending) return false;
                        } while (_myComm.BytesToWrite != 0 && elapsed < 5000); // ok 5 sec for 1024 bytes!!
                        chunkSize = toSend.Length;
                        written += chunkSize;
                    }
                }
            }
            catch (Exception eo)
            {
                // Errors are logged and rethrown unchanged.
                ProtocolHelper.MyLogger.Log("[RS232Manager][Write]", eo);
                throw;
            }

            return true;
        }


        // reads data from the communication port
        public virtual string Read()
        {
            // The three short overloads supply the default timeout, the protocol ACK and NACK
            // strings, no timer-reset characters and a polling interval of 0.
            return Read(defaultReadPortTimeout, new string[] { USBSerialCommandParser.ACK }, new string[] { USBSerialCommandParser.NACK }, null, 0);
        }

        public virtual string Read(string[] ackStrings)
        {
            return Read(defaultReadPortTimeout, ackStrings, new string[] { USBSerialCommandParser.NACK }, null, 0);
        }

        public virtual string Read(int timeout)
        {
            return Read(timeout, new string[] { USBSerialCommandParser.ACK }, new string[] { USBSerialCommandParser.NACK }, null, 0);
        }


        /// <summary>
        /// Polls until an ack string appears, and then returns the whole buffer collected so far,
        /// including text around the ack. A nack ends in a BTException with RX_RESPONSE_NEG, a
        /// timeout with RX_NO_RESPONSE and cancellation with RX_CANCELLED. Any resetTimerChars
        /// character in newly received text restarts the timeout, so the timeout counts from the
        /// last such character.
        /// </summary>
        public virtual string Read(int timeOut, string[] ackStrings, string[] nackStrings, char[] resetTimerChars, int pollingInterval)
        {
            // A timeout of 0 or less falls back to the default.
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
                    elapsed = (DateTime.Now - start).TotalMilliseconds;
                    // The timeout flag is set before this pass reads, so text that arrives in the
                    // final pass is still checked for an ack before the loop ends.
                    timeoutElapsed = elapsed > timeOut;
                    int tries = 0;
                    int maxTries = 5;
                    bool read = false;
                    // Up to 5 attempts to drain the port. Each failed attempt waits 250 ms and
                    // reopens the port if it is no longer open. If all 5 fail, the error is
                    // swallowed and the outer loop simply polls again until the timeout.
                    do
                    {
                        tries++;
                        try
                        {
                            curBufAsychRead += GetRS232Data();
                            // The 5 ms pause after each successful read paces the outer polling
                            // loop.
                            System.Threading.Thread.Sleep(5);
                            read = true;
                        }
                        catch (Exception)
                        {
                            ProtocolHelper.MyLogger.Log("[RS232Manager][Read] UnauthorizedAccessException -> retry {0}/{1}",
                                tries, maxTries);
                            System.Threading.Thread.Sleep(250);
                            if (!IsOpen())
                            {
                                ProtocolHelper.MyLogger.Log("[RS232Manager][Read] UnauthorizedAccessException -> reopening port...");
                                ReOpen();
                                ProtocolHelper.MyLogger.Log("[RS232Manager][Read] ... ok");
                            }
                        }
                    } while (!read && tries < maxTries);
                    // chiamo read se diverso da stringa attesa
                    if (curBufAsychRead != lastBufferRead)
                    {
                        // The searches and progress reports run only when new text arrived since
                        // the last pass. With _fullScale 200 and 50 characters received, the
                        // report is 50 * 100 / 200 + 1 = 26 percent; the +1 makes the first
                        // character report at least 1.
                        if (_fullScale != -1)
                            ProtocolHelper.CallReportProgressSynch(OpType.ReportPercentage, ((curBufAsychRead.Length * 100) / _fullScale) + 1, 0, "");
                        ProtocolHelper.MyLogger.Log("[RS232Manager][Read] Rx: >{0}<", curBufAsychRead);
                        // The ack is checked before the nack, so a buffer that holds both is
                        // returned as a success.
                        ackFound = BTUtil.BufferContainsStrings(searchFromAck, curBufAsychRead, ackStrings, out posOfAck);

                        if (ackFound)
                            return curBufAsychRead;
                        // The next ack search starts at the position this search reported, or at 0
                        // when the helper reported -1.
                        if (posOfAck == -1)
                            searchFromAck = 0;
                        else
                            searchFromAck = posOfAck;

                        // A nack found here does not end the pass at once: the timer-reset step
                        // still runs, and then the loop condition stops polling, which leads to
                        // RX_RESPONSE_NEG.
                        nackFound = BTUtil.BufferContainsStrings(searchFromNack, curBufAsychRead, nackStrings, out posOfNack);

                        lastBufferRead = curBufAsychRead;

                        // As for the ack, when no nack is found the search restarts from the
                        // beginning, so a nack split across two reads is still detected.
                        if (posOfNack == -1)
                            searchFromNack = 0;
                        else
                            searchFromNack = posOfNack;

                        try
                        {
                            // Only characters at or after lastResetPos count, so only newly
                            // received text triggers a reset; one match is enough to restart the
                            // timer.
                            if (resetTimerChars != null)
                            {
                                for (int i = 0; i < resetTimerChars.Length; i++)
                                {
                                    if (curBufAsychRead.IndexOf(resetTimerChars[i], lastResetPos) > -1)
                                    {
                                        // chiamo reset timer
                                        ProtocolHelper.MyLogger.Log("[RS232Manager][Read] reset timer...");
                                        start = DateTime.Now;
                                        break;
                                    }
                                }
                                // Moved to the end of the buffer after every check, whether or not
                                // a reset happened, so the same character never resets the timer
                                // twice.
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
                // Access errors are logged and rethrown unchanged.
                ProtocolHelper.MyLogger.LogException("[RS232Manager][Read]", e);
                throw;
            }
            catch (Exception eo)
            {
                // BTExceptions raised inside the loop, such as RX_CANCELLED, pass through; any
                // other error is logged and replaced by RX_GENERIC_ERROR.
                if (eo is BTException)
                    throw;
                ProtocolHelper.MyLogger.LogException("[RS232Manager][Read]", eo);
                throw new BTException(BTException.RX_GENERIC_ERROR, "");
            }

            // The loop ends only on a timeout or a nack, so one of these two throws. When both
            // hold, the timeout wins.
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
                // Reads only as many characters as BytesToRead reported at the start, one ReadChar
                // call each, and returns an empty string when nothing is waiting. Exceptions go to
                // the caller, whose retry loop handles them.
                int dataCount = _myComm.BytesToRead;
                for (int i = 0; i < dataCount; i++)
                {
                    // compliant but slower
                    data += (char)_myComm.ReadChar();
                }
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



        public int GetReadDefaultTimeout()
        {
            return defaultReadPortTimeout;
        }


        public int GetWriteDefaultTimeout()
        {
            return defaultReadPortTimeout;
        }


        public string GetACK() { return USBSerialCommandParser.ACK; }
        public string GetNACK() { return USBSerialCommandParser.NACK; }

        #endregion


        #region FullScale

        /// <summary>
        /// The value stays in effect for every later Read until ResetFullScale is called.
        /// </summary>
        public void SetFullScale(int value)
        {
            _fullScale = value;
        }

        public void ResetFullScale()
        {
            _fullScale = -1;
        }


        #endregion
    }
}
