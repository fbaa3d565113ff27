/*
 * Manages USB communication with the device through a USB SDK wrapper. Init builds the SDK device
 * manager once; its attach and detach callbacks add and remove devices in a shared list. Init
 * selects a device automatically only when exactly one is present; otherwise the caller picks one
 * with SelectUSBDevice. Write sends an ASCII string on one pipe. Read polls another pipe
 * repeatedly through ReadPipe, gathering text until an acknowledgement string appears, a negative
 * string appears, the timeout passes or the user cancels. SetFullScale enables progress reports
 * from Read, and Close or Dispose releases the manager so that a later Init rebuilds it.
 */
using System;
using System.Collections;
// Jungo:
using Jungo.btusb_lib;
using System.Runtime.InteropServices;
using System.Threading;
using calravia.common.Exceptions;
using calravia.common.utils;
using System.Text;

namespace calravia.DrariVel
{
    /// <summary>
    /// Handles the device communication through the SDK by Jungo
    /// </summary>
    [ComVisible(false)]
    internal class USBManager : CommunicationManager
    {
        #region --------------------------------------- Variables ---------------------------------------

        /// <summary>
        /// Passed to the device manager constructor together with the supported id list from
        /// ProtocolHelper.
        /// </summary>
        private const ushort DEFAULT_VENDOR_ID = 0x0525;
        private const ushort DEFAULT_PRODUCT_ID = 0xA4A6;
        private const string DRIVER_LNAME = ".NET USB Sample";
        /// <summary>
        /// Handed to the device manager constructor in InitUSB.
        /// </summary>
        private const string BT_LICENSE_STRING = "YOUR_USB_LICENSE_KEY";

        // Default timeout, when open endpoints / check if device attached.
        private const int defaultCheckDeviceTimeout = 2000;
        /// <summary>
        /// Returned by GetWriteDefaultTimeout. Write passes its own literal of 5000 ms to the pipe.
        /// </summary>
        private const int defaultPipeWriteTimeout = 5000;
        private const int defaultPipeReadTimeout = 250;

        /// <summary>
        /// Counts the devices now in the list maintained by the attach and detach callbacks. The
        /// count can change between two reads.
        /// </summary>
        public int NrOfAttachedDevices { get { return _connectedDevices.Count; } }

        #region ***** Events *****
        /// <summary>
        /// Raised with a null argument whenever the device manager raises its own closing events,
        /// relayed through the handlers wired in AssignEventHandler.
        /// </summary>
        public event StartUSBCloseEventHanlder USBClosingStart;
        public event EndUSBCloseEventHanlder USBClosingEnd;
        #endregion


        BTUSB_Device _usbDev; // selected USB device
        /// <summary>
        /// Holds the status of the last pipe transfer. Only Write tests it, and it treats any
        /// nonzero value as failure.
        /// </summary>
        uint _m_dwTransferStatus;

        /// <summary>
        /// Used when a caller passes a timeout of zero or less, and by the Read overloads that take
        /// no timeout.
        /// </summary>
        int defaultReadBufferTimeout = ProtocolHelper.GenAttributes.UsbSerialDefaultReadTimeout;

        //USB devices manager
        BTUSB_DeviceManager _uDevManager;

        //USB supported vendors and products
        ArrayList _connectedDevices = new ArrayList();

        /// <summary>
        /// Cleared by Close, so the next Init recreates the device manager and empties the list.
        /// </summary>
        bool _usbInited = false; // manage 1 init

        // to optimize Read()
        int _fullScale = -1;
        /// <summary>
        /// SetFullScale sets this to about 95% of _fullScale, and ResetFullScale clears it with
        /// _fullScale. A value of -1 means unset.
        /// </summary>
        int _checkBufferThreshold = -1;
        #endregion --------------------------------------- -------------- ---------------------------------------

        public enum PipeType
        {
            undefined = -1,
            control = 0,
            read = 1,
            write = 2,
        }

        public USBManager()
        {
        }

        /// <summary>
        /// Init the resources required for the communication with the device via USB
        /// </summary>
        /// <returns>The number of detected devices</returns>
        #region Init/Close
        public int Init()
        {
            try
            {
                // Only the first call after construction or Close creates the manager. Later calls
                // just recount the devices and may select one.
                if (!_usbInited)
                {
                    _connectedDevices.Clear();
                    InitUSB();
                    // The pause comes before the count is read, giving the attach callbacks time
                    // to fill the list.
                    System.Threading.Thread.Sleep(1000);
                    _usbInited = true;
                }

                // With two or more devices, none is chosen automatically and the caller must call
                // SelectUSBDevice. With zero devices, nothing is selected and 0 is returned.
                if (NrOfAttachedDevices == 1)
                {
                    SelectUSBDevice(0);
                }

                return NrOfAttachedDevices;
            }
            catch (Exception e)
            {
                ProtocolHelper.MyLogger.LogException("[USBManager][Init]", e);

                // A BTException keeps its specific error code. Anything else becomes ERR_USB_INIT.
                if (e is BTException) throw;
                throw new BTException(BTError.ERR_USB_INIT, "");
            }
        }

        /// <summary>
        /// Init the resources necessary for the USB comnmunication
        /// </summary>
        void InitUSB()
        {
            try
            {
                // Create an instance of the USB manager with the required device attach/detach callbacks:
                D_USER_ATTACH_CALLBACK attachCb = new D_USER_ATTACH_CALLBACK(UserDeviceAttach);
                D_USER_DETACH_CALLBACK detachCb = new D_USER_DETACH_CALLBACK(UserDeviceDetach);

                // The attach and detach callbacks passed here are the only code that changes
                // _connectedDevices after Init clears it.
                _uDevManager = new BTUSB_DeviceManager(
                    attachCb,
                    detachCb,
                    DEFAULT_VENDOR_ID,
                    DEFAULT_PRODUCT_ID,
                    ProtocolHelper.GenAttributes.SupportedVidAndPids,
                    BT_LICENSE_STRING);

                // Removing the handlers before adding them keeps each one subscribed only once on
                // the manager.
                UnassignEventHandler();
                AssignEventHandler();
            }
            catch (Exception e)
            {
                ProtocolHelper.MyLogger.LogException("[InitUSB]", e);
                throw new BTException(BTError.ERR_USB_DEVICE_MANAGER_INIT, "");
            }
        }

        void AssignEventHandler()
        {
            _uDevManager.USBClosingStart += new StartUSBCloseEventHanlder(uDevManager_USBClosingStart);
            _uDevManager.USBClosingEnd += new EndUSBCloseEventHanlder(uDevManager_USBClosingEnd);
        }

        void UnassignEventHandler()
        {
            // devono essere fatti in sequenza in quanto anche un eventuale USBDetacth
            // scatena un evento
            if (_uDevManager != null)
            {
                _uDevManager.USBClosingStart -= new StartUSBCloseEventHanlder(uDevManager_USBClosingStart);
                _uDevManager.USBClosingEnd -= new EndUSBCloseEventHanlder(uDevManager_USBClosingEnd);
            }
        }

        void uDevManager_USBClosingEnd(object arg)
        {
            // The manager's argument is dropped, and subscribers always receive null.
            if (USBClosingEnd != null)
                USBClosingEnd(null);
        }

        void uDevManager_USBClosingStart(object arg)
        {
            if (USBClosingStart != null)
                USBClosingStart(null);
        }

        /// <summary>
        /// Close the communication with the device and free the associated resources
        /// </summary>
        public void Close()
        {
            // Handlers are detached before Dispose, so any closing event the manager raises while
            // being disposed reaches no subscriber of this class.
            UnassignEventHandler();
            try
            {
                if (_uDevManager != null)
                {
                    // Release USB device manager:
                    _uDevManager.Dispose();
                    _uDevManager = null;
                    // _connectedDevices and the selected device are left as they are. The next
                    // Init clears the list.
                    _usbInited = false;
                }
            }
            catch (Exception e)
            {
                ProtocolHelper.MyLogger.LogException("[USBManager][Close] ", e);
                throw new BTException(BTError.ERR_USB_CLOSE, "");
            }
        }
        #endregion

        #region Jungo calback functions

        private delegate void D_ATTACH_GUI_CALLBACK(BTUSB_Device pDev);
        private delegate void D_DETACH_GUI_CALLBACK(BTUSB_Device pDev);

        /// <summary>
        /// Callback executed when the USB device is attached.
        /// </summary>
        void UserDeviceAttach(BTUSB_Device pDev)
        {
            // The delegate is invoked directly, so the addition runs on whatever thread the SDK
            // uses for the callback.
            D_ATTACH_GUI_CALLBACK d = new D_ATTACH_GUI_CALLBACK(DeviceAttachGuiCb);
            d(pDev);
        }

        void DeviceAttachGuiCb(BTUSB_Device pDev)
        {
            try
            {
                // Locked because EnumConnectedDevices reads the list under the same lock.
                lock (_connectedDevices)
                {
                    _connectedDevices.Add(pDev);
                }
            }
            catch (Exception)
            {
                throw new BTException(BTError.ERR_USB_ATTACH, "");
            }
        }


        /// <summary>
        /// Callback executed when the USB device is detached.
        /// </summary>
        void UserDeviceDetach(BTUSB_Device pDev)
        {
            ProtocolHelper.MyLogger.Log("[USBManager][UserDeviceDetach]");
            D_DETACH_GUI_CALLBACK d = new D_DETACH_GUI_CALLBACK(DeviceDetachGuiCb);
            d(pDev);
        }
        void DeviceDetachGuiCb(BTUSB_Device pDev)
        {
            ProtocolHelper.MyLogger.Log("[USBManager][DeviceDetachGuiCb]");
            try
            {
               lock (_connectedDevices)
               {
                  // ArrayList.Remove does nothing when the device is not in the list.
                  _connectedDevices.Remove(pDev);
               }
            }
            catch (Exception)
            {
                throw new BTException(BTError.ERR_USB_DETACH, "");
            }
        }
        #endregion

        /// <summary>
        /// Select a specific USB device among the detected ones
        /// </summary>
        /// <param name="index">The device zero-based index</param>
        public void SelectUSBDevice(int index)
        {
            // An empty list and an out-of-range index are both reported as BTException, each with
            // its own error code.
            if (_connectedDevices == null || _connectedDevices.Count == 0)
            {
                throw new BTException(BTError.ERR_USB_NO_DEVICE_DETECTED, "");
            }
            try
            {
                _usbDev = (BTUSB_Device)_connectedDevices[index];
            }
            catch (Exception )
            {
                // Wraps the ArgumentOutOfRangeException that ArrayList raises for a bad index.
                throw new BTException(BTError.ERR_USB_DEVICE_SELECTION, "");
            }
        }

        public bool IsUSBDeviceSelected()
        {
            if (_connectedDevices == null || _connectedDevices.Count == 0)
            {
                return false;
            }

            // A device counts as selected only when one has been picked and the list is not empty.
            if (_usbDev == null)
                return false;

            return true;
        }

        private string DisplayHexBuffer(byte[] buff, uint dwBuffSize)
        {
            string buffer = "";
            for (uint i = 0; i < dwBuffSize; i++)
            {
                // The "X" format does not pad, so bytes 10 and 255 give "A FF ".
                buffer = buffer + buff[i].ToString("X") + " ";
            }

            buffer += Environment.NewLine;
            return buffer;
        }

        private string PipeTypeToString(BTUSB_Pipe pipe)
        {
            string strBuf;

            // The checks run in order and the first match wins. A pipe that matches none of them
            // is reported as "N/A".
            if (pipe.IsControlPipe())
            {
                strBuf = "Control";
            }
            else if (pipe.IsBulkPipe())
            {
                strBuf = "Bulk";
            }
            else if (pipe.IsInterruptPipe())
            {
                strBuf = "Interrupt";
            }
            else if (pipe.IsIsochronousPipe())
            {
                strBuf = "Isochronous";
            }
            else
            {
                strBuf = "N/A";
            }

            return strBuf;
        }

        private string PipeDirectionToString(BTUSB_Pipe pipe)
        {
            string strBuf;

            if (pipe.IsPipeDirectionIn())
            {
                strBuf = "In";
            }
            else if (pipe.IsPipeDirectionOut())
            {
                strBuf = "Out";
            }
            else if (pipe.IsPipeDirectionInOut())
            {
                strBuf = "In/Out";
            }
            else
            {
                strBuf = "N/A";
            }

            return strBuf;
        }

        #region Device enumeration
        public string[] EnumConnectedDevices()
        {
            // Init may select the device automatically when exactly one is attached, so
            // enumerating has that side effect.
            Init();
            string[] str;

            // The attach and detach callbacks change the list on the driver's thread.
            lock (_connectedDevices)
            {
                // The array is sized inside the lock, so its length matches the items while their
                // descriptions are read.
                str = new String[NrOfAttachedDevices];
                for (int i = 0; i < str.Length; i++)
                {
                    str[i] = (_connectedDevices[i] as BTUSB_Device).DeviceDescription();
                }
            }

            return str;
        }
        #endregion


        #region Aux Read/Write functions

        /// <summary>
        /// Read the data currently available on the read pipe
        /// </summary>
        /// <returns>Data read from the device</returns>
        private string ReadPipe()
        {
            try
            {
                ArrayList pipelist = _usbDev.GetpPipesList();
                // Reads from the pipe at index 1 of the device's pipe list. Read's finally block
                // halts transfers on that same index.
                BTUSB_Pipe pipeIn = (BTUSB_Pipe)pipelist[1];
                // One call returns at most 1024 bytes, so Read gathers longer replies over several
                // calls.
                uint dwBuffSize = 1024;  //sufficient for the error messages we expect
                byte[] pbuff = new byte[dwBuffSize];
                byte[] pRequest = new byte[8]; // not used

                uint dwStatSize = 0;
                uint dwBytesRead = 0;
                uint dwPipeTimeout = 250;


                // Each call waits at most 250 ms, which bounds the wait in one pass of Read's
                // polling loop.
                _m_dwTransferStatus = pipeIn.UsbPipeTransfer(
                    true,
                    dwStatSize/* : eventual in buffer size */,
                    pbuff /* : eventual request to put in the out buffer */,
                    dwBuffSize /* : out buffer size */,
                    ref dwBytesRead /* : bytes get in the in buffer */,
                    pRequest /* : in buffer */,
                    dwPipeTimeout /* : Timeout in milliseconds */);

                //copy the result in a new buffer with the correct size
                byte[] buffHistoric = new byte[dwBytesRead];
                // Only the bytes actually received are kept: 12 bytes read give a 12-character
                // string, and zero bytes give an empty string.
                Array.Copy(pbuff, buffHistoric, dwBytesRead);

                // Bytes above 127 decode as '?' with the ASCII encoding.
                string receivedString = System.Text.Encoding.ASCII.GetString(buffHistoric);
                return receivedString;
            }
            catch (Exception e)
            {
                ProtocolHelper.MyLogger.LogException("[USBManager][ReadPipe]", e);
                throw new BTException(BTError.ERR_USB_PIPE_READ,"");
            }
        }

        /// <summary>
        /// Send data
        /// </summary>
        /// <param name="data">The string to send</param>
        /// <returns>True if the data has been sent</returns>
        public bool Write(string data)
        {
            if (IsUSBDeviceSelected() == false)
            {
                throw new BTException(BTError.ERR_USB_DEVICE_NOT_READY, "");
            }
            try
            {
                ArrayList pipelist = _usbDev.GetpPipesList();
                // Writes go to the pipe at index 2, separate from the read pipe at index 1.
                BTUSB_Pipe pipeIn = (BTUSB_Pipe)pipelist[2];

                // Characters outside ASCII are encoded as '?' bytes, so the number of bytes sent
                // equals the string length.
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
                uint dataLength = (uint)buffer.Length;

                byte[] pRequest = null; // not used
                uint dwStatSize = 0;
                uint dwBytesWritten = 0;
                uint dwPipeTimeout = 5000;  //milliseconds

                _m_dwTransferStatus = pipeIn.UsbPipeTransfer(
                    false,
                    dwStatSize/* : eventual in buffer size */,
                    buffer /* : eventual request to put in the out buffer */,
                    dataLength /* : out buffer size */,
                    ref dwBytesWritten /* : bytes get in the in buffer */,
                    pRequest /* : in buffer */,
                    dwPipeTimeout /* : Timeout in milliseconds */);

                // Logged before the status check, so failed writes appear in the log as well.
                ProtocolHelper.MyLogger.Log("[USBManager][Write] Tx: >{0}<", data);

                if (_m_dwTransferStatus != 0)
                {
                    // The catch below also catches this exception, logs it and throws a new
                    // BTException with the same code.
                    throw new BTException(BTError.ERR_USB_PIPE_WRITE, "");
                }

                return true;
            }
            catch (Exception e)
            {
                ProtocolHelper.MyLogger.LogException("[USBManager][Write]", e);
                throw new BTException(BTError.ERR_USB_PIPE_WRITE, "");
            }
        }

        private void TransferCompletion(BTUSB_Pipe pipe)
        {
            // A status of zero means success and is not logged.
            if (pipe.GetTransferStatus() == 0)
            {
                return;
            }
            ProtocolHelper.MyLogger.Log("[USBManager][TransferCompletion] KO!!!");
        }

        /// <summary>
        /// Reads data from the open usb communication with the device
        /// </summary>
        /// <returns>Data read from the device</returns>
        public string Read()
        {
            // Waits for the protocol ACK only, with no negative strings and no polling pause.
            return Read(defaultReadBufferTimeout, new string[] { USBSerialCommandParser.ACK }, null, null, 0);
        }

        /// <summary>
        /// Reads data from the open usb communication with the device
        /// </summary>
        /// <param name="timeOut">The required timeout in milliseconds</param>
        /// <returns>Data read from the device</returns>
        public string Read(int timeOut)
        {
            return Read(timeOut, new string[] { USBSerialCommandParser.ACK }, null, null, 0);
        }

        public string Read(string[] ackStrings)
        {
            return Read(defaultReadBufferTimeout, ackStrings, null, null, 0);
        }

        public string Read(int timeOut, string[] ackStrings, string[] nackStrings, char[] resetTimerChars, int pollingInterval)
        {
            if (IsUSBDeviceSelected() == false)
            {
                throw new BTException(BTError.ERR_USB_DEVICE_NOT_READY, "");
            }

            if (timeOut <= 0)
            {
                timeOut = defaultReadBufferTimeout;
            }

            string receivedString = string.Empty;
            string tmpString = string.Empty;

            bool ackReceived = false;
            bool nackReceived = false;
            bool isTimeoutElapsed = false;

            int ackRead = 0;
            int nackRead = 0;
            int foundPos = 0;
            int contCharResetTimer = 0;

            double totalMilliseconds;

            try
            {
                totalMilliseconds = 0;
                // The clock starts once and is never reset, so timeOut limits the whole reply, not
                // the gap between chunks.
                DateTime timeStart = DateTime.Now;

                do
                {
                    totalMilliseconds = (DateTime.Now - timeStart).TotalMilliseconds;

                    if (ProtocolHelper.CancellationPending)
                    {
                        throw new BTException(BTError.ERR_USER_CANCELLED, "");
                    }

                    // The flag is sampled before the read. One more ReadPipe call therefore
                    // happens after the limit passes, and if that call brings the ACK it is still
                    // returned.
                    isTimeoutElapsed = (totalMilliseconds > timeOut);

                    receivedString += ReadPipe();
                    // An unchanged buffer means the last ReadPipe call added nothing.
                    if(receivedString == tmpString)
                    {
                        contCharResetTimer++;
                        // Once more than 100 unchanged polls have been counted in this call, each
                        // further unchanged poll sleeps for pollingInterval ms. With an interval
                        // of 0, the sleep only yields the thread.
                        if(contCharResetTimer>100)
                            System.Threading.Thread.Sleep(pollingInterval);
                    }
                    else
                    {

                        if (_fullScale != -1)
                        {
                            // Progress is length * 100 / _fullScale plus one: 500 characters
                            // against a full scale of 2000 gives 26.
                            ProtocolHelper.CallReportProgressSynch(OpType.ReportPercentage, (receivedString.Length * 100 / _fullScale) + 1, 0, "");
                        }
                        ProtocolHelper.MyLogger.Log("[USBManager][Read]  Rx: >{0}<", receivedString);

                        // search ACK 
                        // NB receivedString can contain multiple strings and ACK/NACK can appear in the middle, after
                        // other chars. Ex: file1.xml,3BA7@OK
                        ackReceived = calravia.common.utils.BTUtil.BufferContainsStrings(ackRead, receivedString, ackStrings, out foundPos);

                        // ackRead is passed as the starting offset for the next ACK search and is
                        // updated below from foundPos.
                        if (ackReceived)
                        {
                            // Normal exit:
                            return receivedString;
                        } // if ackReceived

                        // note: if the pointer to the buffer is -1 means that the string in the buffer must be reset.

                        if (foundPos == -1)
                            ackRead = 0;
                        else
                            ackRead = foundPos; // restart searching for ACK after token found


                        // A NACK match ends the loop. After the finally block runs, it becomes
                        // ERR_RESPONSE_NOT_RECEIVED.
                        nackReceived = calravia.common.utils.BTUtil.BufferContainsStrings(nackRead, receivedString, nackStrings, out foundPos);

                        // Remembered so the next pass can tell whether ReadPipe added anything.
                        tmpString = receivedString;

                        if (foundPos == -1)
                        {
                            // With no NACK match, the next NACK search starts at the current end
                            // of the buffer.
                            nackRead = receivedString.Length;
                        }
                        else
                        {
                            nackRead = foundPos;
                        }
                    }
                } while (!isTimeoutElapsed && !nackReceived);
            }
            catch (Exception e)
            {
                // Cancellation and other BTExceptions pass through with their own code. Anything
                // else becomes ERR_USB_PIPE_READ.
                if (e is BTException) throw;

                ProtocolHelper.MyLogger.LogException("[USBManager][Read]", e);
                throw new BTException(BTError.ERR_USB_PIPE_READ, "");
            }
            finally
            {
                // Runs on every exit, including the ACK return, and halts any transfer still
                // pending on the read pipe.
                BTUSB_Pipe pipeIn = (BTUSB_Pipe)_usbDev.GetpPipesList()[1];
                if (pipeIn.IsInUse())
                {
                    pipeIn.SetContiguous(false);
                    pipeIn.HaltTransferOnPipe();
                }
            }

            // Timeout is checked before NACK, so when both flags are set the caller sees
            // ERR_READ_BUFFER_TIMEOUT.
            if (isTimeoutElapsed)
            {
                throw new BTException(BTError.ERR_READ_BUFFER_TIMEOUT, "");
            }

            if (nackReceived)
            {
                throw new BTException(BTError.ERR_RESPONSE_NOT_RECEIVED, "");
            }
            
            return string.Empty;
        }

        public int GetReadDefaultTimeout()
        {
            return defaultReadBufferTimeout;
        }
        public int GetWriteDefaultTimeout()
        {
            return defaultPipeWriteTimeout;
        }
        #endregion

        public string GetACK()
        {
            return USBSerialCommandParser.ACK;
        }
        public string GetNACK()
        {
            return USBSerialCommandParser.NACK;
        }

        public void Dispose()
        {
            // Dispose only delegates to Close, so a failure there is also rethrown as
            // ERR_USB_CLOSE.
            Close();
        }

        public void SetFullScale(int value)
        {
            _fullScale = value;
            // Integer division drops the remainder before the 5% is taken: 2000 gives 2000 - 100 =
            // 1900, 150 gives 145, and any value below 100 gives itself.
            _checkBufferThreshold = _fullScale - (_fullScale / 100 * 5); // 95%
            ProtocolHelper.MyLogger.Log("[USBManager][SetFullScale] _fullScale = {0}", _fullScale);
            ProtocolHelper.MyLogger.Log("[USBManager][SetFullScale] _checkBufferThreshold = {0}", _checkBufferThreshold);
        }

        public void ResetFullScale()
        {
            // Setting -1 turns off the progress reports in Read.
            _fullScale = -1;
            _checkBufferThreshold = -1;
        }
    }
}
