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
    /// telnet console, for device logging, is on a free port that a logging test points TELNET_PORT at; its
    /// U-Boot console is on COM62.
    /// </summary>
    public sealed class SerialLink : IDisposable
    {
        public const int Port = 61;
        public const int ConsolePort = 62;
        public const string ConfPwd = "dev-conf-pwd";

        public readonly Device Device;
        /// <summary>The port of the device's telnet console, for device logging.</summary>
        public readonly int TelnetPort;
        private readonly Process[] _socat = new Process[2];

        public SerialLink()
        {
            Device = new Device(Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N")), ConfPwd);
            int tcpPort = Device.Listen(0, false);
            TelnetPort = Device.ListenNetwork(0, 0, 0)[2];
            _socat[0] = Link(Port, tcpPort);
            _socat[1] = Link(ConsolePort, Device.ListenConsole(0));
        }

        private static string LinkPath(int port)
        {
            return Path.Combine(Environment.CurrentDirectory, "COM" + port);
        }

        private static Process Link(int port, int tcpPort)
        {
            string link = LinkPath(port);
            File.Delete(link);
            var socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + link + ",raw,echo=0,ignoreeof tcp:127.0.0.1:" + tcpPort) { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(link); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(File.Exists(link), "socat did not make " + link);
            return socat;
        }

        public void Dispose()
        {
            foreach (Process socat in _socat) if (!socat.HasExited) socat.Kill();
            Device.Dispose();
            File.Delete(LinkPath(Port));
            File.Delete(LinkPath(ConsolePort));
            Directory.Delete(Device.Root, true);
        }
    }

    [CollectionDefinition("ProtocolHelper")]
    public class ProtocolHelperCollection : ICollectionFixture<SerialLink>, ICollectionFixture<UsbLink>, ICollectionFixture<EthernetLink>
    {
    }
}
