using System;
using calravia.DrariVel;
using Xunit;

namespace DrariVel.Tests
{
    [Collection("ProtocolHelper")]
    public class EthernetTests : LinkTests
    {
        private readonly EthernetLink _link;

        public EthernetTests(EthernetLink link)
        {
            _link = link;
            ParamsHelper.SetProtocolEthernet("127.0.0.1", EthernetLink.OpenPassword);
        }

        protected override Protocol Protocol { get { return Protocol.Ethernet; } }
        protected override DeviceStandIn.Device Device { get { return _link.Device; } }

        protected override void AssertTheDeviceAnswered(Host host)
        {
            // Instead of the MAC, the Ethernet link is checked by version: the first three raw
            // info entries must equal the dotted parts of Device.Version, so "2.3.4" needs "2",
            // "3", "4".
            Assert.Equal(Device.Version.Split('.'), new ArraySegment<string>(host.Helper.GetRawDeviceInfo(), 0, 3));
        }

        [Fact]
        public void AWrongOpenPasswordAndLoggingOverEthernetGiveTheirCodes()
        {
            using (var host = new Host())
            {
                ParamsHelper.SetProtocolEthernet("127.0.0.1", "4321");
                string[] args = ParamsHelper.GetParams_ReqDeviceInfo();
                var end = host.Wait("EndRequestDeviceInfo", () => host.Helper.BeginRequestDeviceInfo(Protocol.Ethernet, ref args));
                Assert.Equal(Tuple.Create(OpResult.Error, (int)ErrorCodes.unableToAuthenticateWithDevice), end);

                // Hand-built logging arguments of address, password and "0" are refused over
                // Ethernet with invalidArguments, again through the End event.
                args = new[] { "127.0.0.1", EthernetLink.OpenPassword, "0" };
                end = host.Wait("EndEnableLogging", () => host.Helper.BeginEnableLogging(Protocol.Ethernet, ref args));
                Assert.Equal(Tuple.Create(OpResult.Error, (int)ErrorCodes.invalidArguments), end);
            }
        }
    }
}
