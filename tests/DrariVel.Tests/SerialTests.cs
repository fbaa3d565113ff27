using System;
using calravia.DrariVel;
using Xunit;

namespace DrariVel.Tests
{
    [Collection("ProtocolHelper")]
    public class SerialTests : LinkTests
    {
        private readonly SerialLink _link;

        public SerialTests(SerialLink link)
        {
            _link = link;
            ParamsHelper.SetProtocolSerial(SerialLink.Port, SerialLink.Port);
        }

        protected override Protocol Protocol { get { return Protocol.Serial; } }
        protected override DeviceStandIn.Device Device { get { return _link.Device; } }

        [Fact]
        public void FindAvailableSerialPortsListsTheDevicePort()
        {
            using (var host = new Host())
            {
                // Discovery must find the socat link named COM61 in the working folder.
                var end = host.Wait("EndFindAvailableSerialPorts", () => host.Helper.BeginFindAvailableSerialPorts());
                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Assert.Contains("COM" + SerialLink.Port, host.Helper.GetSerialPorts());
            }
        }

        protected override void AssertTheDeviceAnswered(Host host)
        {
            base.AssertTheDeviceAnswered(host);
            Assert.Equal("COM" + SerialLink.Port, host.Helper.GetLastValidSerialPort());
        }

        [Fact]
        public void EnableLoggingBringsTheDeviceLogUntilDisabled()
        {
            AssertLoggingStreamsUntilDisabled(new[] { SerialLink.Port.ToString(), SerialLink.Port.ToString(), "0" }, _link.TelnetPort, "bt_cfg_ser.log", string.Empty);
        }

        [Fact]
        public void MistakesInTheCallGiveTheirCodes()
        {
            using (var host = new Host())
            {
                // These four hand-built arguments for UploadExtra are refused with
                // invalidArguments through the End event, while Begin still returns true.
                string[] args = { "61", "61", "radio", "2.0.3" };
                var end = host.Wait("EndUploadExtra", () => host.Helper.BeginUploadExtra(Protocol.Serial, ref args));
                Assert.Equal(Tuple.Create(OpResult.Error, (int)ErrorCodes.invalidArguments), end);

                // missing.zip is never written under host.Root, so the download ends with
                // fileNotFound.
                args = ParamsHelper.GetParams_DownloadCfg(host.Root, "missing.zip", Host.DefaultPwd, "20261213101500");
                end = host.Wait("EndDownloadConfig", () => host.Helper.BeginDownloadConfig(Protocol.Serial, ref args));
                Assert.Equal(Tuple.Create(OpResult.Error, (int)ErrorCodes.fileNotFound), end);
            }
        }

        [Fact]
        public void AFileTheDeviceHasNoRoomForEndsInError()
        {
            using (var host = new Host())
            {
                byte[] conf = TestData.ZipBytes(Host.DefaultPwd, new System.Collections.Generic.Dictionary<string, byte[]> { { "conf.xml", TestData.Bytes("<big/>", 3000) } });
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(host.Root, "big.zip"), conf);
                // The reference to the stored array is kept, so the test can tell later whether
                // anything replaced it.
                byte[] before = Device.Conf.Data;
                string[] args = ParamsHelper.GetParams_DownloadCfg(host.Root, "big.zip", Host.DefaultPwd, "20261213101500");

                // Free space is one byte short of the zip (a zip of N bytes leaves N-1), so the
                // transfer ends with genericError.
                Device.FreeSpace = conf.Length - 1;
                try
                {
                    var end = host.Wait("EndDownloadConfig", () => host.Helper.BeginDownloadConfig(Protocol.Serial, ref args));
                    Assert.Equal(Tuple.Create(OpResult.Error, (int)ErrorCodes.genericError), end);
                }
                finally
                {
                    Device.FreeSpace = long.MaxValue;
                }
                // Assert.Same demands the very same array, so the failed download left the stored
                // config untouched.
                Assert.Same(before, Device.Conf.Data);
            }
        }
    }
}
