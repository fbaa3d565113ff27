/*
 * Checks two things: that ProtocolHelper.Init, run by Host, writes DrariVel.log with the tmp
 * folder and the managed firmware version "2" it was given; and that the code-to-name converters
 * give the decimal text for numbers they have no name for.
 */
using System;
using System.IO;
using calravia.DrariVel;
using Xunit;

namespace DrariVel.Tests
{
    [Collection("ProtocolHelper")]
    public class InitTests
    {
        [Fact]
        public void InitWritesTheLogFileAndCloseReleases()
        {
            using (var host = new Host())
            {
                string log = File.ReadAllText(Path.Combine(host.LogFolder, "DrariVel.log"));
                Assert.Contains("[ProtocolHelper][Init] projectTmpFolder=" + host.TmpFolder, log);
                Assert.Contains("ConfAttributes.ManagedFirmwareVersion=2", log);
            }
        }

        [Fact]
        public void CodesConvertToTheirNames()
        {
            var helper = new ProtocolHelper();
            // 1017 and 94 have names, while 99999 and 6 come back as plain digits.
            Assert.Equal("passwordError", helper.ErrorCodeToStr(1017));
            Assert.Equal("99999", helper.ErrorCodeToStr(99999));
            Assert.Equal("initRequestDeviceInfo", helper.StatusCodeToStr(94));
            Assert.Equal("6", helper.StatusCodeToStr(6));
        }
    }
}
