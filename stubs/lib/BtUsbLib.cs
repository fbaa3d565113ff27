// Stand-in for Jungo.btusb_lib, the Windows USB driver library, which can't be had. Declared
// so that the library builds; the USB link fills in its behaviour.
using System;
using System.Collections;

namespace Jungo.btusb_lib
{
    public delegate void D_USER_ATTACH_CALLBACK(BTUSB_Device pDev);
    public delegate void D_USER_DETACH_CALLBACK(BTUSB_Device pDev);
    public delegate void StartUSBCloseEventHanlder(object sender);
    public delegate void EndUSBCloseEventHanlder(object sender);

    public class BTUSB_DeviceManager : IDisposable
    {
        public event StartUSBCloseEventHanlder USBClosingStart;
        public event EndUSBCloseEventHanlder USBClosingEnd;

        public BTUSB_DeviceManager(D_USER_ATTACH_CALLBACK attachCb, D_USER_DETACH_CALLBACK detachCb, ushort vendorId, ushort productId, string[] vidPids, string license)
        {
            throw new NotSupportedException("USB link not done yet");
        }

        public void Dispose() { }
    }

    public class BTUSB_Device
    {
        public string DeviceDescription() { throw new NotSupportedException("USB link not done yet"); }
        public ArrayList GetpPipesList() { throw new NotSupportedException("USB link not done yet"); }
    }

    public class BTUSB_Pipe
    {
        public bool IsControlPipe() { return false; }
        public bool IsBulkPipe() { return false; }
        public bool IsInterruptPipe() { return false; }
        public bool IsIsochronousPipe() { return false; }
        public bool IsPipeDirectionIn() { return false; }
        public bool IsPipeDirectionOut() { return false; }
        public bool IsPipeDirectionInOut() { return false; }
        public uint UsbPipeTransfer(bool fRead, uint dwOptions, byte[] pBuffer, uint dwBufferSize, ref uint pdwBytesTransferred, byte[] pSetupPacket, uint dwTimeout) { throw new NotSupportedException("USB link not done yet"); }
        public uint GetTransferStatus() { return 0; }
        public bool IsInUse() { return false; }
        public void SetContiguous(bool contiguous) { }
        public void HaltTransferOnPipe() { }
    }
}
