using System;
using System.IO;
using calravia.DrariVel;
using DeviceStandIn;
using Xunit;

namespace DrariVel.Tests
{
    /// <summary>
    /// The jobs that run alike over each link the code supports for them; a derived class names
    /// the link and the device stand-in behind it.
    /// </summary>
    public abstract class LinkTests
    {
        protected abstract Protocol Protocol { get; }
        protected abstract Device Device { get; }

        /// <summary>What the link itself keeps of the device that answered.</summary>
        protected virtual void AssertTheDeviceAnswered(Host host)
        {
            Assert.Equal(Device.Mac, host.Helper.GetRawDeviceInfo()[6]);
        }

        protected LinkTests()
        {
            // Runs before each derived constructor. RequestExtraInfoGivesTheExtraOfTheDir changes
            // the second flag to false.
            ParamsHelper.SetProtocolGeneralParams("0", true, true);
        }

        /// <summary>
        /// Device logging over the link: the log file gets the lines the device held and those it
        /// logs later, with the device's telnet session open until DisableLogging ends it.
        /// </summary>
        protected void AssertLoggingStreamsUntilDisabled(string[] args, int telnetPort, string logName, string prefix)
        {
            // The port is written through reflection into a static field of the library's Ethernet
            // utility, so it stays set for later tests in the process.
            EthernetLink.SetPort("TELNET_PORT", telnetPort);
            using (var host = new Host())
            {
                var end = host.Wait("EndEnableLogging", () => host.Helper.BeginEnableLogging(Protocol, ref args));
                // Enabling ends with Aborted and code 0, not Success, while the streaming goes on,
                // as the checks below show.
                Assert.Equal(Tuple.Create(OpResult.Aborted, 0), end);

                string log = Path.Combine(host.LogFolder, logName);
                // File.Exists comes first because ReadAllText would throw before the library has
                // made the file; WaitFor polls every 200 ms for up to 30 s.
                Assert.True(Host.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains(" command :69")), "no device log");
                // The line is made unique with a fresh GUID, so finding it proves it was streamed
                // after logging began. Its degree sign must arrive intact.
                string later = "logged after logging began at 21 \u00B0C " + Guid.NewGuid().ToString("N");
                lock (Device.Log) Device.Log.Add(later);
                // The prefix is what the log puts before each device line; SerialTests passes an
                // empty one.
                Assert.True(Host.WaitFor(() => File.ReadAllText(log).Contains(prefix + later)), "the device log stops at the lines there were");
                Assert.Equal(1, Device.TelnetSessions);

                host.Helper.DisableLogging();
                Assert.True(Host.WaitFor(() => Device.TelnetSessions == 0), "logging goes on");
            }
        }

        [Fact]
        public void RequestDeviceInfoGivesTheDeviceVersionStatusAndMac()
        {
            using (var host = new Host())
            {
                string[] args = ParamsHelper.GetParams_ReqDeviceInfo();
                var end = host.Wait("EndRequestDeviceInfo", () => host.Helper.BeginRequestDeviceInfo(Protocol, ref args));

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                // A Success with code 0 must bring fwV, fwR and fwB as the dotted parts of the
                // version (for "2.3.4": "2", "3", "4") and device status "0".
                string[] version = Device.Version.Split('.');
                Assert.Equal(version[0], host.Helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.fwV));
                Assert.Equal(version[1], host.Helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.fwR));
                Assert.Equal(version[2], host.Helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.fwB));
                Assert.Equal("0", host.Helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.deviceStatus));
                AssertTheDeviceAnswered(host);
            }
        }

        [Fact]
        public void RequestExtraInfoGivesTheExtraOfTheDir()
        {
            using (var host = new Host())
            {
                Device.Extras["maps"] = new DeviceStandIn.StoredExtra { Name = "maps.xtz", Id = "7", Version = "3.4.5", Data = new byte[0] };
                ParamsHelper.SetProtocolGeneralParams("0", false, true);
                string[] args = ParamsHelper.GetParams_ReqExtraInfo("maps");

                // With the second general flag false, no End event is awaited: the result is read
                // at once, so the test relies on the work being done when Begin returns.
                Assert.True(host.Helper.BeginRequestExtraInfo(Protocol, ref args));

                OpResult result; int code; object arg;
                host.Helper.GetOperationResult(out result, out code, out arg);
                Assert.Equal(OpResult.Success, result);
                // The stored Id "7" comes back as extraID, and the middle part of version "3.4.5"
                // comes back as extraR "4".
                Assert.Equal("7", host.Helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.extraID, "maps"));
                Assert.Equal("4", host.Helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.extraR, "maps"));
            }
        }

        [Fact]
        public void DownloadConfigPutsTheFileOnTheDevice()
        {
            using (var host = new Host())
            {
                // The zip is protected with Host.DefaultPwd, the same password Host gave Init and
                // passes again in the arguments.
                byte[] conf = TestData.ZipBytes(Host.DefaultPwd, new System.Collections.Generic.Dictionary<string, byte[]> { { "conf.xml", TestData.Bytes("<conf/>", 3000) } });
                File.WriteAllBytes(Path.Combine(host.Root, "myconf.zip"), conf);
                string[] args = ParamsHelper.GetParams_DownloadCfg(host.Root, "myconf.zip", Host.DefaultPwd, "20261213101500");

                var end = host.Wait("EndDownloadConfig", () => host.Helper.BeginDownloadConfig(Protocol, ref args));

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Assert.Equal(conf, Device.Conf.Data);
                // Whatever the host file is called ("myconf.zip"), the device keeps the unchanged
                // bytes as conf.zip and takes the timestamp argument as its clock value.
                Assert.Equal("conf.zip", Device.Conf.Name);
                Assert.Equal("20261213101500", Device.DateTime);
            }
        }

        [Fact]
        public void UploadConfigBringsTheDeviceConfiguration()
        {
            using (var host = new Host())
            {
                string[] args = ParamsHelper.GetParams_UploadConfiguration();

                var end = host.Wait("EndUploadConfig", () => host.Helper.BeginUploadConfig(Protocol, ref args));

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Assert.Equal(Device.Conf.Data, File.ReadAllBytes(Path.Combine(host.TmpFolder, "conf.zip")));
            }
        }

        [Fact]
        public void DownloadExtraThenUploadExtraBringsItBack()
        {
            using (var host = new Host())
            {
                string extra = TestData.Extra(host.Root, "radio", "9", "2.0.3", "EXTRA_FILE_PASSWORD");
                // Only the file name goes in the arguments; host.Root is passed separately as its
                // folder.
                string[] args = ParamsHelper.GetParams_DownloadExtra(host.Root, Path.GetFileName(extra), "EXTRA_FILE_PASSWORD", false);

                var end = host.Wait("EndDownloadExtra", () => host.Helper.BeginDownloadExtra(Protocol, ref args));

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Assert.Equal(File.ReadAllBytes(extra), Device.Extras["radio"].Data);
                Assert.Equal("2.0.3", Device.Extras["radio"].Version);

                args = ParamsHelper.GetParams_UploadExtra("radio", "2.0.3");
                end = host.Wait("EndUploadExtra", () => host.Helper.BeginUploadExtra(Protocol, ref args));

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                // LastUploadedFileInfo gives the dir plus the folder and name of the uploaded
                // copy, which must equal the file first sent, completing the round trip.
                var uploaded = host.Helper.LastUploadedFileInfo;
                Assert.Equal("radio", uploaded.ExtraXmlInfo.Dir);
                Assert.Equal(File.ReadAllBytes(extra), File.ReadAllBytes(Path.Combine(uploaded.Folder, uploaded.Name)));
            }
        }

        [Fact]
        public void FirmwareUpdateInstallsThePackVersion()
        {
            using (var host = new Host())
            {
                string pack = TestData.ServicePack(host.Root, "020304");
                string[] args = ParamsHelper.GetParams_Updfw(pack, TestData.PackPwd);

                // A limit of 300 s replaces Wait's default of 120 s for the firmware update.
                var end = host.Wait("EndFirmwareUpdate", () => host.Helper.BeginFirmwareUpdate(Protocol, ref args), 300);

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                // The pack version "020304" is installed as "2.3.4", two digits per part.
                Assert.Equal("2.3.4", Device.Version);
                // The update unpacks the pack into TmpFrwFolder, and the device must hold exactly
                // those image bytes.
                Assert.Equal(File.ReadAllBytes(Path.Combine(host.TmpFrwFolder, "uzImage")), Device.Firmware["uzImage"].Data);
                Assert.Equal(File.ReadAllBytes(Path.Combine(host.TmpFrwFolder, "ubtweb_only.gz")), Device.Firmware["ubtweb_only.gz"].Data);
            }
        }

        [Fact]
        public void FirmwareUpdateRecoveryInstallsTheRecoveryImages()
        {
            using (var host = new Host())
            {
                string pack = TestData.ServicePack(host.Root, "020304");
                string[] args = ParamsHelper.GetParams_UpdfwRecovery(pack, TestData.PackPwd);

                var end = host.Wait("EndRecoveryUpdate", () => host.Helper.BeginFirmwareUpdateRecovery(Protocol, ref args), 300);

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Assert.Equal(File.ReadAllBytes(Path.Combine(host.TmpFrwFolder, "ubtweb_only_recovery.gz")), Device.Recovery["ubtweb_only_recovery.gz"].Data);
                // Of the two recovery images stored, only ubtweb_only_recovery.gz is compared by
                // content.
                Assert.Equal(2, Device.Recovery.Count);
            }
        }
    }
}
