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
                var end = host.Wait("EndFindAvailableSerialPorts", () => host.Helper.BeginFindAvailableSerialPorts());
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
                var end = host.Wait("EndRequestDeviceInfo", () => host.Helper.BeginRequestDeviceInfo(Protocol.Serial, ref args));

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
    
        [Fact]
        public void RequestExtraInfoGivesTheExtraOfTheDir()
        {
            using (var host = new Host())
            {
                _link.Device.Extras["maps"] = new DeviceStandIn.StoredExtra { Name = "maps.xtz", Id = "7", Version = "3.4.5", Data = new byte[0] };
                ParamsHelper.SetProtocolGeneralParams("0", false, true);
                string[] args = ParamsHelper.GetParams_ReqExtraInfo("maps");

                Assert.True(host.Helper.BeginRequestExtraInfo(Protocol.Serial, ref args));

                OpResult result; int code; object arg;
                host.Helper.GetOperationResult(out result, out code, out arg);
                Assert.Equal(OpResult.Success, result);
                Assert.Equal("7", host.Helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.extraID));
                Assert.Equal("4", host.Helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.extraR));
            }
        }

        [Fact]
        public void DownloadConfigPutsTheFileOnTheDevice()
        {
            using (var host = new Host())
            {
                byte[] conf = TestData.ZipBytes(Host.DefaultPwd, new System.Collections.Generic.Dictionary<string, byte[]> { { "conf.xml", TestData.Bytes("<conf/>", 3000) } });
                File.WriteAllBytes(Path.Combine(host.Root, "myconf.zip"), conf);
                string[] args = ParamsHelper.GetParams_DownloadCfg(host.Root, "myconf.zip", Host.DefaultPwd, "20261213101500");

                var end = host.Wait("EndDownloadConfig", () => host.Helper.BeginDownloadConfig(Protocol.Serial, ref args));

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Assert.Equal(conf, _link.Device.Conf.Data);
                Assert.Equal("conf.zip", _link.Device.Conf.Name);
                Assert.Equal("20261213101500", _link.Device.DateTime);
            }
        }

        [Fact]
        public void UploadConfigBringsTheDeviceConfiguration()
        {
            using (var host = new Host())
            {
                string[] args = ParamsHelper.GetParams_UploadConfiguration();

                var end = host.Wait("EndUploadConfig", () => host.Helper.BeginUploadConfig(Protocol.Serial, ref args));

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Assert.Equal(_link.Device.Conf.Data, File.ReadAllBytes(Path.Combine(host.TmpFolder, "conf.zip")));
            }
        }

        [Fact]
        public void DownloadExtraThenUploadExtraBringsItBack()
        {
            using (var host = new Host())
            {
                string extra = TestData.Extra(host.Root, "radio", "9", "2.0.3", "EXTRA_FILE_PASSWORD");
                string[] args = ParamsHelper.GetParams_DownloadExtra(host.Root, Path.GetFileName(extra), "EXTRA_FILE_PASSWORD", false);

                var end = host.Wait("EndDownloadExtra", () => host.Helper.BeginDownloadExtra(Protocol.Serial, ref args));

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Assert.Equal(File.ReadAllBytes(extra), _link.Device.Extras["radio"].Data);
                Assert.Equal("2.0.3", _link.Device.Extras["radio"].Version);

                args = ParamsHelper.GetParams_UploadExtra("radio", "2.0.3");
                end = host.Wait("EndUploadExtra", () => host.Helper.BeginUploadExtra(Protocol.Serial, ref args));

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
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

                var end = host.Wait("EndFirmwareUpdate", () => host.Helper.BeginFirmwareUpdate(Protocol.Serial, ref args), 300);

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Assert.Equal("2.3.4", _link.Device.Version);
                Assert.Equal(File.ReadAllBytes(Path.Combine(host.TmpFrwFolder, "uzImage")), _link.Device.Firmware["uzImage"].Data);
                Assert.Equal(File.ReadAllBytes(Path.Combine(host.TmpFrwFolder, "ubtweb_only.gz")), _link.Device.Firmware["ubtweb_only.gz"].Data);
            }
        }

        [Fact]
        public void FirmwareUpdateRecoveryInstallsTheRecoveryImages()
        {
            using (var host = new Host())
            {
                string pack = TestData.ServicePack(host.Root, "020304");
                string[] args = ParamsHelper.GetParams_UpdfwRecovery(pack, TestData.PackPwd);

                var end = host.Wait("EndRecoveryUpdate", () => host.Helper.BeginFirmwareUpdateRecovery(Protocol.Serial, ref args), 300);

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Assert.Equal(File.ReadAllBytes(Path.Combine(host.TmpFrwFolder, "ubtweb_only_recovery.gz")), _link.Device.Recovery["ubtweb_only_recovery.gz"].Data);
                Assert.True(_link.Device.Recovery.ContainsKey("uzImage"));
            }
        }

        [Fact]
        public void MistakesInTheCallGiveTheirCodes()
        {
            using (var host = new Host())
            {
                string[] args = { "61", "61", "radio", "2.0.3" };
                var end = host.Wait("EndUploadExtra", () => host.Helper.BeginUploadExtra(Protocol.Serial, ref args));
                Assert.Equal(Tuple.Create(OpResult.Error, (int)ErrorCodes.invalidArguments), end);

                args = ParamsHelper.GetParams_DownloadCfg(host.Root, "missing.zip", Host.DefaultPwd, "20261213101500");
                end = host.Wait("EndDownloadConfig", () => host.Helper.BeginDownloadConfig(Protocol.Serial, ref args));
                Assert.Equal(Tuple.Create(OpResult.Error, (int)ErrorCodes.fileNotFound), end);
            }
        }
    }
}
