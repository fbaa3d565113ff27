using System;
using System.IO;
using calravia.DrariVel;
using Xunit;

namespace DrariVel.Tests
{
    /// <summary>The bootloader jobs on the device stand-in's U-Boot console, powered on by the test.</summary>
    [Collection("ProtocolHelper")]
    public class UBootTests
    {
        private readonly DeviceStandIn.Device _device;

        public UBootTests(SerialLink link)
        {
            _device = link.Device;
        }

        [Fact]
        public void FirmwareUpdateUBootWritesTheImagesAtTheirOffsets()
        {
            using (var host = new Host())
            {
                string pack = TestData.ServicePack(host.Root, "020304");
                ParamsHelper.SetProtocolGeneralParams("0", true, true);
                string[] args = ParamsHelper.GetParams_UpdfwUboot(SerialLink.ConsolePort.ToString(), pack, TestData.PackPwd, 32, true);

                // The device is powered on before the job starts; Wait returns the result and code
                // of the named end event.
                _device.PowerOn();
                var end = host.Wait("EndFirmwareUpdateUboot", () => host.Helper.BeginFirmwareUpdateUBoot(ref args), 300);

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Func<string, byte[]> image = name => File.ReadAllBytes(Path.Combine(host.TmpFrwFolder, name));
                // Expected bytes come from the images the job left in TmpFrwFolder, at the offsets
                // Info_Rel.txt gives; btweb_app.img is checked at both the appl and appl copy
                // offsets.
                Assert.Equal(image("uzImage"), _device.Flash["A0100000"]);
                Assert.Equal(image("ubtweb_only.gz"), _device.Flash["A0400000"]);
                Assert.Equal(image("btweb_app.img"), _device.Flash["A0800000"]);
                Assert.Equal(image("btweb_app.img"), _device.Flash["A1000000"]);
                Assert.Equal(image("extra.img"), _device.Flash["A1800000"]);
            }
        }

        [Fact]
        public void ExecuteUbootCommandsSetsTheEnvironment()
        {
            using (var host = new Host())
            {
                // Arguments are the machine alias, the console port and the commands to run in
                // order.
                string[][] args = { new[] { "bt-test" }, new[] { SerialLink.ConsolePort.ToString() }, new[] { "setenv bootdelay 3", "setenv bootcmd 'run flash_boot'" } };

                _device.PowerOn();
                var end = host.Wait("EndExecuteUbootCommands", () => { host.Helper.BeginExecuteUbootCommands(ref args); return true; });

                Assert.Equal(Tuple.Create(OpResult.Success, 0), end);
                Assert.Equal("3", _device.Environment["bootdelay"]);
                // The single quotes around the bootcmd value are not kept in the stored value.
                Assert.Equal("run flash_boot", _device.Environment["bootcmd"]);
            }
        }

        [Fact]
        public void AMachineAliasThatDiffersGivesItsCode()
        {
            using (var host = new Host())
            {
                string[][] args = { new[] { "other-machine" }, new[] { SerialLink.ConsolePort.ToString() }, new[] { "setenv bootdelay 7" } };

                _device.PowerOn();
                var end = host.Wait("EndExecuteUbootCommands", () => { host.Helper.BeginExecuteUbootCommands(ref args); return true; });

                Assert.Equal(Tuple.Create(OpResult.Error, (int)ErrorCodes.unexpectedAlias), end);
                // bootdelay must not be 7, so the alias check stops the job before any command
                // runs.
                Assert.NotEqual("7", _device.Environment["bootdelay"]);
            }
        }
    }
}
