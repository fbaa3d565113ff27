/*
 * Checks ProtocolHelper's reading of service packs that TestData builds from a version string such
 * as "020304", which is read as 2.3.4. It covers GetSPInfo's versions and error codes, and the
 * files OpenServicePack leaves behind. OpenServicePack is static, yet it writes into the
 * TmpFrwFolder that the test's Host gave Init, so each test opens a Host first.
 */
using System.Collections;
using System.IO;
using System.Linq;
using calravia.common.utils;
using calravia.DrariVel;
using Xunit;

namespace DrariVel.Tests
{
    [Collection("ProtocolHelper")]
    public class ServicePackTests
    {
        [Fact]
        public void GetSPInfoReadsTheVersions()
        {
            using (var host = new Host())
            {
                string pack = TestData.ServicePack(host.Root, "020304");

                ServicePackInfo info = host.Helper.GetSPInfo(pack, TestData.PackPwd, 0);

                Assert.Equal(ErrorCodes.noError, info.ErrorCode);
                Assert.Equal("2.3.4", info.FrwVersion);
                Assert.Equal("2.6.30", info.KernelVersion);
                Assert.Equal("5.1.2", info.EtlinuxVersion);
                Assert.Equal("full", info.UpdateType);
            }
        }

        [Fact]
        public void GetSPInfoRefusesAWrongPasswordAndAnOtherMajorVersion()
        {
            using (var host = new Host())
            {
                // A wrong password gives servicePackVerError. A pack of major version 3 is refused
                // with fwVersionTooOld, where Init was given managed version "2".
                Assert.Equal(ErrorCodes.servicePackVerError, host.Helper.GetSPInfo(TestData.ServicePack(host.Root, "020304"), "wrong", 0).ErrorCode);
                Assert.Equal(ErrorCodes.fwVersionTooOld, host.Helper.GetSPInfo(TestData.ServicePack(host.Root, "030000"), TestData.PackPwd, 0).ErrorCode);
            }
        }

        [Fact]
        public void OpenServicePackLeavesTheEncodedImagesAndTheirCrcs()
        {
            using (var host = new Host())
            {
                ProtocolHelper.OpenServicePack(TestData.ServicePack(host.Root, "020304"), TestData.PackPwd, true);

                foreach (string name in new[] { "uzImage", "ubtweb_only.gz", "btweb_app.zip", "ubtweb_only_recovery.gz" })
                {
                    string raw = Path.Combine(host.TmpFrwFolder, name);
                    // Each image gets a copy with the suffix "_UUEncoded" that begins with a begin
                    // line naming the image with mode 644.
                    Assert.StartsWith("begin 644 " + name + "\n", File.ReadAllText(raw + "_UUEncoded"));
                    // HtSpFilesCrc is keyed by the raw image's path. Both sides are cast to uint,
                    // so the same 32-bit value is compared whatever integer type each returns.
                    Assert.Equal((uint)BTUtil.GetPOSIX_CRC_FromFile(raw), (uint)ProtocolHelper.HtSpFilesCrc[raw]);
                }
                byte[] header = File.ReadAllBytes(Path.Combine(host.TmpFrwFolder, "HEADER_btweb_app.TXT"));
                byte[] app = File.ReadAllBytes(Path.Combine(host.TmpFrwFolder, "btweb_app.zip"));
                // btweb_app.img must be the header file's bytes followed directly by
                // btweb_app.zip's.
                Assert.Equal(header.Concat(app), File.ReadAllBytes(Path.Combine(host.TmpFrwFolder, "btweb_app.img")));
            }
        }
    }
}
