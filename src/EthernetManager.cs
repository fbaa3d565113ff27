using System;
using calravia.common.Logging;
using System.IO;
using System.Net.Sockets;
using calravia.common.Exceptions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using calravia.common.utils;
using System.Text;
using System.IO.Ports;

namespace calravia.DrariVel
{
    /// <summary>
    /// EthernetManager definition
    /// </summary>
    [ComVisible(false)]
    class EthernetManager : CommunicationManager
    {
        #region Private Variables
        private const int defaultSocketWriteTimeout = 2000;
        /// <summary>
        /// This is the per-call wait in ReadSocket. defaultReadBufferTimeout (30000) is the overall
        /// Read limit used when timeout &lt;= 0.
        /// </summary>
        private const int defaultSocketReadTimeout = 1000;
        private const int defaultReadBufferTimeout = 30000;

        private AsyncDataRecievedEventHandler _asyncDataReceived;
        private System.Net.Sockets.TcpClient _tcpClient;
        private System.Net.Sockets.NetworkStream networkStream;
        private System.IO.StreamWriter streamWriter;
        private string socketBufferIn;
        // Kept across reads, so a character whose bytes come in two reads is decoded whole.
        private readonly Decoder _readDecoder = Encoding.UTF8.GetDecoder();
        private readonly Decoder _asyncDecoder = Encoding.UTF8.GetDecoder();
        #endregion
        #region Asyncronous Interface

        public System.Net.Sockets.Socket _clientSocket;
        public System.AsyncCallback pfnCallBack;
        private System.IAsyncResult result;
        public event AsyncDataRecievedEventHandler AsyncDataReceived
        {
            // Synchronized locks on the instance, so handlers can be added and removed from
            // several threads.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _asyncDataReceived += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _asyncDataReceived -= value;
            }
        }

        /// <summary>
        /// -1 is the value ResetFullScale restores.
        /// </summary>
        private int _fullScale = -1;

        private class SocketPacket
        {
            public System.Net.Sockets.Socket thisSocket;
            public byte[] dataBuffer = new byte[1024];
        }
        #endregion
        #region Constructor/deconstructor
        public EthernetManager()
        {
        }
        #endregion

        #region Connection

        /// <summary>
        /// Connect to a TCP port via IP
        /// </summary>
        /// <param name="hostIP">IP Address</param>
        /// <param name="hostPort">Exposed port</param>
        /// <returns>Boolean</returns>
        public bool Connect(string hostIP, int hostPort)
        {
            try
            {
                // connect
                if (_tcpClient != null)
                {
                    _tcpClient.Close();
                }
                _tcpClient = new TcpClient(hostIP, hostPort);
                // Read takes its bytes from this stream, which the writer also wraps.
                networkStream = _tcpClient.GetStream();

                streamWriter = new System.IO.StreamWriter(networkStream);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Disconnect from a TCP port via IP
        /// </summary>
        /// <returns>Boolean</returns>
        public bool Disconnect()
        {
            bool result = false;
            try
            {
                // Only one link is closed, and the TcpClient takes precedence. Returns true only
                // when the TcpClient was closed; closing the socket path returns false.
                if (_tcpClient != null)
                {
                    ProtocolHelper.MyLogger.Log("[EthernetManager][Disconnect] _tcpClient.Close ...");
                    _tcpClient.Close();
                    _tcpClient = null;
                    result = true;
                    ProtocolHelper.MyLogger.Log("[EthernetManager][Disconnect] ... ok");
                }
                else if (_clientSocket != null)
                {
                    ProtocolHelper.MyLogger.Log("[EthernetManager][Disconnect] _clientSocket.Close ...");
                    _clientSocket.Close();
                    _clientSocket = null;
                    ProtocolHelper.MyLogger.Log("[EthernetManager][Disconnect] ... ok");
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        public bool IsConnected()
        {
            if (null != _tcpClient)
            {
                // Connected reflects the state as of the last I/O operation, not a live check of
                // the link.
                return _tcpClient.Connected;
            }
            else if (null != _clientSocket)
            {
                return _clientSocket.Connected;
            }
            return false;
        }
        #endregion
        #region Write

        public bool Write(string data)
        {
            // The write is still attempted when disconnected. If it fails, the error surfaces as a
            // Generic BTException.
            if (!IsConnected())
            {
                ProtocolHelper.MyLogger.Log("[EthernetManager][Write] client disconnected?");
            }

            try
            {
                ProtocolHelper.MyLogger.Log("[EthernetManager][Write] Tx: {0}", data);
                streamWriter.Write(data);
                streamWriter.Flush();
            }
            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[EthernetManager][Write]", ex);
                // A missing writer, for example when Connect never succeeded, also ends up here as
                // a Generic BTException.
                throw new BTException(BTConstants.Error.Generic, "");
            }
            return true;
        }

        #endregion
        #region AsyncConnectWrite

        /// <summary>
        /// Connect to a TCP port via IP
        /// </summary>
        /// <param name="hostIP">IP Address</param>
        /// <param name="hostPort">TCP port</param>
        /// <returns>Boolean</returns>
        public bool ConnectAsync(string hostIP, int hostPort)
        {
            try
            {
                _clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // IPAddress.Parse accepts only an address literal, and the socket is IPv4 only.
                // Connect, by contrast, also accepts a host name.
                System.Net.IPAddress ipAddress = System.Net.IPAddress.Parse(hostIP);
                Int32 int32MyPort = Convert.ToInt32(hostPort);
                System.Net.IPEndPoint ipLocalEndPoint = new System.Net.IPEndPoint(ipAddress, int32MyPort);
                _clientSocket.Connect(ipLocalEndPoint);

                if (_clientSocket.Connected == true)
                {
                    // The receive is started right after connecting, so data sent before the first
                    // write still reaches AsyncDataReceived subscribers.
                    WaitForData();
                }
                return true;
            }
            catch
            {
                if (_clientSocket != null)
                {
                    _clientSocket.Close();
                }
                return false;
            }
        }

        public bool WriteAsync(string data, object sender, System.EventArgs e)
        {
            try
            {
                ProtocolHelper.MyLogger.Log("[EthernetManager][WriteAsync] Tx: {0}", data);

                string strMsg = data;
                // Each call wraps the socket in a new stream and overwrites the networkStream and
                // streamWriter fields that Write also uses.
                networkStream = new System.Net.Sockets.NetworkStream(_clientSocket);
                streamWriter = new System.IO.StreamWriter(networkStream);
                // WriteLine appends a line terminator, while Write sends data exactly as given.
                streamWriter.WriteLine(strMsg);
                streamWriter.Flush();
            }
            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[EthernetManager][WriteAsync]", ex);
                throw new BTException(BTConstants.Error.Generic, "");
            }
            return true;
        }


        public void WaitForData()
        {
            try
            {
                // The callback delegate is created once and reused for every later receive.
                if (pfnCallBack == null)
                {
                    pfnCallBack = new AsyncCallback(OnDataReceived);
                }
                // Each receive gets a fresh 1024-byte packet, so one callback delivers at most
                // 1024 bytes.
                SocketPacket theSocPkt = new SocketPacket();
                theSocPkt.thisSocket = _clientSocket;

                // Start listening to the data asynchronously
                result = _clientSocket.BeginReceive(theSocPkt.dataBuffer,
                                        0, theSocPkt.dataBuffer.Length,
                                        SocketFlags.None,
                                        pfnCallBack,
                                        theSocPkt);
            }
            catch (Exception ex)
            {
                if (ex is BTException)
                {
                    throw;
                }
                ProtocolHelper.MyLogger.LogException("[EthernetManager][WaitForData]", ex);
                throw new BTException(BTConstants.Error.TimeOut, "");
            }
        }

        private void OnDataReceived(IAsyncResult asyn)
        {
            try
            {
                SocketPacket theSockId = (SocketPacket)asyn.AsyncState;
                int iRx = theSockId.thisSocket.EndReceive(asyn);
                // Zero bytes: the peer closed the connection, and no receive is started again.
                if (iRx == 0)
                {
                    return;
                }
                char[] chars = new char[_asyncDecoder.GetCharCount(theSockId.dataBuffer, 0, iRx)];
                int charLen = _asyncDecoder.GetChars(theSockId.dataBuffer, 0, iRx, chars, 0);
                System.String szData = new System.String(chars, 0, charLen);

                // WaitForData is only called again after the handlers return without throwing. An
                // exception here goes to the generic catch and ends the receive chain.
                if (_asyncDataReceived != null)
                {
                    _asyncDataReceived(szData);
                }

                WaitForData();

            }
            catch (ObjectDisposedException)
            {
                System.Diagnostics.Debugger.Log(0, "1", "\nOnDataReceived: Socket has been closed\n");
            }
            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[EthernetManager][OnDataReceived]", ex);
            }
        }
        #endregion

        #region Read
        public string Read(string[] ackStrings)
        {
            return Read(defaultReadBufferTimeout, ackStrings, null, null, 0);
        }
        public string Read(int timeout)
        {
            return Read(timeout, new string[] { EthernetCommandParser.ACK }, new string[] { EthernetCommandParser.NACK }, null, 0);
        }
        public string Read()
        {
            return Read(defaultReadBufferTimeout, new string[] { EthernetCommandParser.ACK }, new string[] { EthernetCommandParser.NACK }, null, 0);
        }
        /// <summary>
        /// Read until one of the passed in ack or nack strings is received or the timeout expires.
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="ackStrings"></param>
        /// <param name="nackStrings"></param>
        /// <param name="resetTimerChars"></param>
        /// <returns></returns>
        public string Read(int timeout, string[] ackStrings, string[] nackStrings, char[] resetTimerChars, int pollingInterval)
        {

            if (!IsConnected())
            {
                ProtocolHelper.MyLogger.Log("[EthernetManager][Read] client disconnected?");
            }

            string strBuffLocal = string.Empty;
            string strPrevBuffLocal = string.Empty;

            bool bBufferContainsTOKEN;
            bool bBufferContainsNACK = false;

            // Check the passed-in value for sanity, too.
            if (timeout <= 0)
            {
                timeout = defaultReadBufferTimeout;
            }

            bool funcTimeout;

            ///... Read the Buffer with COM timeout loop ...///
            try
            {
                // declare some local vars to track the loop results and the timout
                double thisElapsed = 0;
                DateTime mystart = DateTime.Now;
                do
                {
                    // See how much time has elapsed since the start of this loop
                    // If the're isn't anything to read on the stream (available), sleep
                    // the thread until there is
                    thisElapsed = (DateTime.Now - mystart).TotalMilliseconds;
                    if (ProtocolHelper.CancellationPending)
                    {
                        throw new BTException(BTConstants.Error.Canceled, "");
                    }
                    // The deadline is checked before the last ReadSocket call, so data that comes
                    // in on that final pass can still match an ack. Each pass can block for about
                    // 1 s, so the real wait can run about that much past timeout.
                    funcTimeout = thisElapsed > timeout;
                    strBuffLocal = strBuffLocal + ReadSocket();


                    if (strBuffLocal != strPrevBuffLocal)
                    {
                        ProtocolHelper.MyLogger.Log("[EthernetManager][Read]  Rx: {0}", strBuffLocal);
                        // With no ack list, the first non-empty change in the buffer is returned
                        // at once, trimmed by ClearBuffer.
                        if (ackStrings == null)  //if no ack is needed, i clear cyclically the buffer and return it
                        {
                            return ClearBuffer(strBuffLocal);
                        }
                        else
                        {
                            //sometimes afer the ack is recieved, there is some suspect data
                            //that makes the BufferContainsStrings fail. 
                            //This is a quick fix
                            bBufferContainsTOKEN = BTUtil.BufferContainsStrings(strBuffLocal, ackStrings);
                            // Acks are checked before nacks, so a buffer holding both returns
                            // success.
                            if (bBufferContainsTOKEN)
                            {
                                return ClearBuffer(strBuffLocal);
                            }

                            // The ackStrings are checked before the Nack because it is more likely to get
                            // a tasto premuto event before getting a communication failure
                            bBufferContainsNACK = BTUtil.BufferContainsStrings(strBuffLocal, nackStrings);

                            // Check to see if there isn't any new data coming in on the stream 
                            // for this round of checking the buffer contents against the TOKENS.
                            strPrevBuffLocal = strBuffLocal;
                        }
                    }

                } while (!funcTimeout && !bBufferContainsNACK);
            }

            catch (Exception ex)
            {
                // BTExceptions, including Canceled, pass through unchanged. Any other failure is
                // reported as TimeOut.
                if (ex is BTException)
                {
                    throw;
                }
                ProtocolHelper.MyLogger.LogException("[EthernetManager][Read]", ex);
                throw new BTException(BTConstants.Error.TimeOut, "");
            }

            // Timeout waiting for the command to return.
            if (funcTimeout)
            {
                throw new BTException(BTConstants.Error.Write_ReadTimerExpired, "");
            }

            // Kill the command and return a generic failure message.
            if (bBufferContainsNACK)
            {
                throw new BTException(BTConstants.Error.Read_NAK_RX, "");
            }

            // If we make it this far, everything went according to plan.
            return string.Empty;
        }
        /// <summary>
        /// Removes unwanted buffer data
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        private string ClearBuffer(string inputString)
        {
            string outputString = string.Empty;

            if (string.IsNullOrEmpty(inputString))
                return outputString;

            //workaround for multi messages:
            //find the latest ack and only output that

            // Data with no "##" is returned whole.
            int lastFrameEnd = inputString.LastIndexOf(EthernetCommandParser.FrameEnd);
            outputString = lastFrameEnd < 0 ? inputString : inputString.Substring(0, lastFrameEnd + EthernetCommandParser.FrameEnd.Length);
            return outputString;
        }

        public string ContinuousRead(int timeout)
        {
            string strBuffLocal = string.Empty;
            string strPrevBuffLocal = string.Empty;

            // Check the passed-in value for sanity, too.
            if (timeout <= 0)
            {
                timeout = defaultReadBufferTimeout;
            }

            bool funcTimeout;

            ///... Read the Buffer with COM timeout loop ...///
            try
            {
                // declare some local vars to track the loop results and the timout
                double thisElapsed = 0;
                DateTime mystart = DateTime.Now;

                do
                {
                    // See how much time has elapsed since the start of this loop
                    // If the're isn't anything to read on the stream (available), sleep
                    // the thread until there is
                    thisElapsed = (DateTime.Now - mystart).TotalMilliseconds;
                    if (ProtocolHelper.CancellationPending)
                    {
                        throw new BTException(BTConstants.Error.Canceled, "");
                    }

                    // A pass takes 250 ms plus up to 1 s in ReadSocket. The loop never ends early
                    // on data; it always runs until the timeout or a cancellation.
                    System.Threading.Thread.Sleep(250);

                    funcTimeout = thisElapsed > timeout;

                    strBuffLocal = strBuffLocal + ReadSocket();

                    if (strBuffLocal != strPrevBuffLocal)
                    {
                        strPrevBuffLocal = strBuffLocal;
                    }

                } while (!funcTimeout);
            }

            catch (Exception ex)
            {
                if (ex is BTException)
                {
                    throw;
                }
                ProtocolHelper.MyLogger.LogException("[EthernetManager][Read]", ex);
                throw new BTException(BTConstants.Error.TimeOut, "");
            }

            // Timeout should be returned...
            if (funcTimeout)
            {
                // The whole accumulated buffer is returned untrimmed, with no ack or nack
                // checking.
                return strBuffLocal;
            }
            // Kill the command and return a generic failure message.
            return string.Empty;
        }
        #endregion

        public int GetReadDefaultTimeout()
        {
            return defaultReadBufferTimeout;
        }

        public int GetWriteDefaultTimeout()
        {
            return defaultSocketWriteTimeout;
        }

        public string GetACK()
        {
            return EthernetCommandParser.ACK;
        }

        public string GetNACK()
        {
            return EthernetCommandParser.NACK;
        }

        public void Dispose()
        {
            if (IsConnected())
            {
                Disconnect();
            }
            // This closes the TcpClient and the socket even when IsConnected was false, for
            // example after the peer dropped the connection, so neither is left open.
            if (_tcpClient != null)
            {
                _tcpClient.Close();
                _tcpClient = null;
            }
            if (_clientSocket != null)
            {
                _clientSocket.Close();
                _clientSocket = null;
            }
        }

        private string ReadSocket()
        {

            socketBufferIn = string.Empty;
            try
            {
                double thisElapsed;
                DateTime mystart = DateTime.Now;
                int available;
                do
                {
                    // Only a Connect-made TcpClient is polled here. After ConnectAsync, _tcpClient
                    // is null and this returns an empty string at once.
                    if (_tcpClient == null)
                    {
                        return socketBufferIn;
                    }
                    available = _tcpClient.Available;

                    thisElapsed = (DateTime.Now - mystart).TotalMilliseconds;

                    // Polls every 50 ms for up to defaultSocketReadTimeout (1000 ms). If nothing
                    // arrives in that time, the caller gets an empty string.
                    System.Threading.Thread.Sleep(50);
                }
                while (thisElapsed < defaultSocketReadTimeout && available == 0);

                // Reads the bytes available in the socket buffer, as UTF-8 text
                if (available > 0)
                {
                    byte[] bytes = new byte[available];
                    int read = networkStream.Read(bytes, 0, available);
                    char[] chars = new char[_readDecoder.GetCharCount(bytes, 0, read)];
                    socketBufferIn = new string(chars, 0, _readDecoder.GetChars(bytes, 0, read, chars, 0));
                }
            }
            catch (Exception)
            {
                throw new BTException(BTConstants.Error.TimeOut, "");
            }
            return socketBufferIn;
        }

        public void SetFullScale(int value)
        {
            _fullScale = value;
        }

        public void ResetFullScale()
        {
            _fullScale = -1;
        }
    }
}
