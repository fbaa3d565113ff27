using System;
using System.IO;
using DeviceStandIn;
using Jungo.btusb_lib;

namespace DrariVel.Tests
{
    /// <summary>
    /// Two device stand-ins on USB: the USB-library replacement finds them through the
    /// BTUSB_DEVICES setting.
    /// </summary>
    public sealed class UsbLink : IDisposable
    {
        public readonly Device[] Devices = new Device[2];
        /// <summary>The port of the second device's telnet console, for device logging.</summary>
        public readonly int TelnetPort;

        public UsbLink()
        {
            string endpoints = string.Empty;
            for (int i = 0; i < Devices.Length; i++)
            {
                Devices[i] = new Device(Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N")), SerialLink.ConfPwd);
                Devices[i].Mac = "AA:BB:CC:DD:EE:1" + i;
                endpoints += (i > 0 ? "," : "") + "127.0.0.1:" + Devices[i].Listen(0, true);
            }
            Environment.SetEnvironmentVariable(BTUSB_DeviceManager.DevicesSetting, endpoints);
            TelnetPort = Devices[1].ListenNetwork(0, 0, 0)[2];
        }

        public void Dispose()
        {
            foreach (Device device in Devices)
            {
                device.Dispose();
                Directory.Delete(device.Root, true);
            }
        }
    }
}
