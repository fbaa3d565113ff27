using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DeviceStandIn;
using Xunit;

namespace DrariVel.Tests
{
    /// <summary>
    /// The device stand-in reached over a serial port: socat links the pseudo-terminal COM61 in
    /// the working folder (where RS232Manager opens "COM" + n) to the stand-in's TCP port. Its
    /// telnet console, for device logging, is on a free port that TELNET_PORT is pointed at.
    /// </summary>
    public sealed class SerialLink : IDisposable
    {
        public const int Port = 61;
        public const string ConfPwd = "dev-conf-pwd";

        public readonly Device Device;
        private readonly Process _socat;
        private readonly string _link = Path.Combine(Environment.CurrentDirectory, "COM" + Port);

        public SerialLink()
        {
            Device = new Device(Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N")), ConfPwd);
            int tcpPort = Device.Listen(0, false);
            EthernetLink.SetPort("TELNET_PORT", Device.ListenNetwork(0, 0, 0)[2]);
            File.Delete(_link);
            _socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + _link + ",raw,echo=0,ignoreeof tcp:127.0.0.1:" + tcpPort) { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(_link); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(File.Exists(_link), "socat did not make " + _link);
        }

        public void Dispose()
        {
            if (!_socat.HasExited) _socat.Kill();
            Device.Dispose();
            File.Delete(_link);
            Directory.Delete(Device.Root, true);
        }
    }

    [CollectionDefinition("ProtocolHelper")]
    public class ProtocolHelperCollection : ICollectionFixture<SerialLink>, ICollectionFixture<UsbLink>, ICollectionFixture<EthernetLink>
    {
    }
}
