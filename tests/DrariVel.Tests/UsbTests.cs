using System;
using calravia.DrariVel;
using Jungo.btusb_lib;
using Xunit;

namespace DrariVel.Tests
{
    [Collection("ProtocolHelper")]
    public class UsbTests : LinkTests, IDisposable
    {
        private readonly UsbLink _link;

        public UsbTests(UsbLink link)
        {
            _link = link;
            BTUSB_DeviceManager.LetLicenceThroughForTest(true);
            ParamsHelper.SetProtocolUSB(Device.Mac);
        }

        public void Dispose()
        {
            BTUSB_DeviceManager.LetLicenceThroughForTest(false);
        }

        protected override Protocol Protocol { get { return Protocol.USB; } }
        /// <summary>
        /// Devices[1] is the one whose telnet console UsbLink opened, so logging tests reach it
        /// through TelnetPort.
        /// </summary>
        protected override DeviceStandIn.Device Device { get { return _link.Devices[1]; } }

        [Fact]
        public void FindUSBDevicesListsTheMacOfEachDevice()
        {
            using (var host = new Host())
            {
                string[] args = { "0" };
                var end = host.Wait("EndFindUSBDevices", () => host.Helper.BeginFindUSBDevices(ref args));

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                // Order follows the BTUSB_DEVICES list UsbLink set, first device first.
                Assert.Equal(new[] { _link.Devices[0].Mac, _link.Devices[1].Mac }, host.Helper.GetUSBDevices());
            }
        }

        [Fact]
        public void KernelLoggingBringsTheDeviceKernelLogUntilDisabled()
        {
            AssertLoggingStreamsUntilDisabled(new[] { Device.Mac, "1" }, _link.TelnetPort, "kmsg.log", "kernel: ");
        }

        [Fact]
        public void UploadConfigChecksTheDeviceCodeWhileEnumerating()
        {
            using (var host = new Host())
            {
                // Code 101 makes the job end with criticalErrorInUboot while the device is
                // enumerated.
                Device.Code = 101;
                try
                {
                    string[] args = ParamsHelper.GetParams_UploadConfiguration();
                    var end = host.Wait("EndUploadConfig", () => host.Helper.BeginUploadConfig(Protocol.USB, ref args));
                    Assert.Equal(Tuple.Create(OpResult.Error, (int)ErrorCodes.criticalErrorInUboot), end);
                }
                finally
                {
                    // The device is shared by the whole collection, so its code goes back to 100
                    // even when the assertion fails.
                    Device.Code = 100;
                }
            }
        }

        [Fact]
        public void AMacNoDeviceHasAndTheRefusedLicenceGiveTheirCodes()
        {
            using (var host = new Host())
            {
                // The changed MAC lasts only for this test, since the next test's constructor sets
                // the device's MAC again.
                ParamsHelper.SetProtocolUSB("AA:BB:CC:DD:EE:99");
                string[] args = ParamsHelper.GetParams_ReqDeviceInfo();
                var end = host.Wait("EndRequestDeviceInfo", () => host.Helper.BeginRequestDeviceInfo(Protocol.USB, ref args));
                Assert.Equal(Tuple.Create(OpResult.Error, (int)ErrorCodes.noMatchingMacAddress), end);
            }
            // With the licence refused, even enumeration fails, giving errorDuringDeviceInit.
            BTUSB_DeviceManager.LetLicenceThroughForTest(false);
            using (var host = new Host())
            {
                string[] args = { "0" };
                var end = host.Wait("EndFindUSBDevices", () => host.Helper.BeginFindUSBDevices(ref args));
                Assert.Equal(Tuple.Create(OpResult.Error, (int)ErrorCodes.errorDuringDeviceInit), end);
            }
        }
    }
}
