// Stand-in for Jungo.btusb_lib, the Windows USB driver library, which can't be had. The devices
// it finds are the loopback endpoints that the setting BTUSB_DEVICES lists ("host:port", comma
// separated): each is a device stand-in's USB face, reached over TCP. Each device gives the pipe
// list [0] control, [1] bulk in, [2] bulk out; a transfer on the bulk pipes moves the bytes.
// The driver licence is refused: the device manager only starts after a test's own call to
// LetLicenceThroughForTest.
using System;
using System.Collections;
using System.Net.Sockets;

namespace Jungo.btusb_lib
{
    public delegate void D_USER_ATTACH_CALLBACK(BTUSB_Device pDev);
    public delegate void D_USER_DETACH_CALLBACK(BTUSB_Device pDev);
    public delegate void StartUSBCloseEventHanlder(object sender);
    public delegate void EndUSBCloseEventHanlder(object sender);

    public class BTUSB_DeviceManager : IDisposable
    {
        public const string DevicesSetting = "BTUSB_DEVICES";
        private static bool _licenceLetThroughForTest;
        private readonly ArrayList _devices = new ArrayList();
        private readonly D_USER_DETACH_CALLBACK _detach;

        public event StartUSBCloseEventHanlder USBClosingStart;
        public event EndUSBCloseEventHanlder USBClosingEnd;

        /// <summary>Only a test calls this: it lets the refused licence through.</summary>
        public static void LetLicenceThroughForTest(bool letThrough)
        {
            _licenceLetThroughForTest = letThrough;
        }

        public BTUSB_DeviceManager(D_USER_ATTACH_CALLBACK attachCb, D_USER_DETACH_CALLBACK detachCb, ushort vendorId, ushort productId, string[] vidPids, string license)
        {
            if (!_licenceLetThroughForTest)
            {
                throw new UnauthorizedAccessException("the USB driver licence is refused");
            }
            _detach = detachCb;
            string setting = Environment.GetEnvironmentVariable(DevicesSetting) ?? string.Empty;
            foreach (string endpoint in setting.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = endpoint.Trim().Split(':');
                var device = new BTUSB_Device(new TcpClient(parts[0], int.Parse(parts[1])), endpoint.Trim());
                _devices.Add(device);
                attachCb(device);
            }
        }

        public void Dispose()
        {
            if (USBClosingStart != null) USBClosingStart(this);
            foreach (BTUSB_Device device in _devices)
            {
                _detach(device);
                device.Close();
            }
            _devices.Clear();
            if (USBClosingEnd != null) USBClosingEnd(this);
        }
    }

    public class BTUSB_Device
    {
        private readonly TcpClient _client;
        private readonly string _endpoint;
        private readonly ArrayList _pipes = new ArrayList();

        internal BTUSB_Device(TcpClient client, string endpoint)
        {
            _client = client;
            _client.NoDelay = true;
            _endpoint = endpoint;
            _pipes.Add(new BTUSB_Pipe(null, BTUSB_Pipe.Control));
            _pipes.Add(new BTUSB_Pipe(client.Client, BTUSB_Pipe.BulkIn));
            _pipes.Add(new BTUSB_Pipe(client.Client, BTUSB_Pipe.BulkOut));
        }

        public string DeviceDescription()
        {
            return "device stand-in at " + _endpoint;
        }

        public ArrayList GetpPipesList()
        {
            return _pipes;
        }

        internal void Close()
        {
            _client.Close();
        }
    }

    public class BTUSB_Pipe
    {
        internal const int Control = 0, BulkIn = 1, BulkOut = 2;
        private const uint Failed = 1;
        private readonly Socket _socket;
        private readonly int _kind;
        private uint _status;

        internal BTUSB_Pipe(Socket socket, int kind)
        {
            _socket = socket;
            _kind = kind;
        }

        public bool IsControlPipe() { return _kind == Control; }
        public bool IsBulkPipe() { return _kind != Control; }
        public bool IsInterruptPipe() { return false; }
        public bool IsIsochronousPipe() { return false; }
        public bool IsPipeDirectionIn() { return _kind == BulkIn; }
        public bool IsPipeDirectionOut() { return _kind == BulkOut; }
        public bool IsPipeDirectionInOut() { return _kind == Control; }

        /// <summary>
        /// A read returns what is waiting, up to dwBufferSize bytes, within dwTimeout ms (none
        /// waiting is not an error); a write sends every byte. 0 means done.
        /// </summary>
        public uint UsbPipeTransfer(bool fRead, uint dwOptions, byte[] pBuffer, uint dwBufferSize, ref uint pdwBytesTransferred, byte[] pSetupPacket, uint dwTimeout)
        {
            pdwBytesTransferred = 0;
            try
            {
                if (fRead != (_kind == BulkIn) || _kind == Control)
                {
                    return _status = Failed;
                }
                if (fRead)
                {
                    if (_socket.Poll((int)dwTimeout * 1000, SelectMode.SelectRead))
                    {
                        int read = _socket.Receive(pBuffer, 0, (int)dwBufferSize, SocketFlags.None);
                        if (read == 0)
                        {
                            return _status = Failed;
                        }
                        pdwBytesTransferred = (uint)read;
                    }
                }
                else
                {
                    _socket.Send(pBuffer, 0, (int)dwBufferSize, SocketFlags.None);
                    pdwBytesTransferred = dwBufferSize;
                }
                return _status = 0;
            }
            catch (SocketException)
            {
                return _status = Failed;
            }
        }

        public uint GetTransferStatus() { return _status; }
        public bool IsInUse() { return false; }
        public void SetContiguous(bool contiguous) { }
        public void HaltTransferOnPipe() { }
    }
}
