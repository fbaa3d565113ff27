using System;
using System.IO;
using System.Threading;
using calravia.DrariVel;
using Xunit;

namespace DrariVel.Tests
{
    [Collection("ProtocolHelper")]
    public class SerialTests
    {
        private readonly SerialLink _link;

        public SerialTests(SerialLink link)
        {
            _link = link;
            ParamsHelper.SetProtocolSerial(SerialLink.Port, SerialLink.Port);
            ParamsHelper.SetProtocolGeneralParams("0", true, true);
        }

        [Fact]
        public void FindAvailableSerialPortsListsTheDevicePort()
        {
            using (var host = new Host())
            {
                var end = host.Wait(h => h.EndFindAvailableSerialPorts += host.Ended, () => host.Helper.BeginFindAvailableSerialPorts());
                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Assert.Contains("COM" + SerialLink.Port, host.Helper.GetSerialPorts());
            }
        }

        [Fact]
        public void RequestDeviceInfoGivesTheDeviceVersionStatusAndMac()
        {
            using (var host = new Host())
            {
                string[] args = ParamsHelper.GetParams_ReqDeviceInfo();
                var end = host.Wait(h => h.EndRequestDeviceInfo += host.Ended, () => host.Helper.BeginRequestDeviceInfo(Protocol.Serial, ref args));

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                string[] version = _link.Device.Version.Split('.');
                Assert.Equal(version[0], host.Helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.fwV));
                Assert.Equal(version[1], host.Helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.fwR));
                Assert.Equal(version[2], host.Helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.fwB));
                Assert.Equal("0", host.Helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.deviceStatus));
                Assert.Equal(_link.Device.Mac, host.Helper.GetRawDeviceInfo()[6]);
                Assert.Equal("COM" + SerialLink.Port, host.Helper.GetLastValidSerialPort());
            }
        }
    }
}
