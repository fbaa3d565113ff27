using System;
using System.IO;
using BTUtils;
using calravia.DrariVel;
using DeviceStandIn;

namespace DrariVel.Tests
{
    /// <summary>
    /// The device stand-in's network side on 127.0.0.1: its command port and FTP server, each on a
    /// free port that the library's port settings are pointed at. Writing to
    /// flash takes it a second, so the host's first poll finds it still writing.
    /// </summary>
    public sealed class EthernetLink : IDisposable
    {
        public const string OpenPassword = "1234";

        public readonly Device Device;

        public EthernetLink()
        {
            Device = new Device(Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N")), SerialLink.ConfPwd);
            Device.OpenPassword = OpenPassword;
            Device.FirmwarePwd = Host.DefaultPwd;
            Device.FlashWriteMillis = 1000;
            foreach (var account in Host.FtpAccounts) Device.FtpAccounts[account.Key] = account.Value;
            int[] ports = Device.ListenNetwork(0, 0, 0);
            SetPort("DEFAULT_PORT", ports[0]);
            FTPclient.Port = ports[1];
        }

        /// <summary>Points a port setting of the library's Ethernet link at this machine.</summary>
        public static void SetPort(string setting, int port)
        {
            typeof(ProtocolHelper).Assembly.GetType("calravia.DrariVel.Ethernet.EthernetProtocolUtility").GetField(setting).SetValue(null, port);
        }

        public void Dispose()
        {
            Device.Dispose();
            Directory.Delete(Device.Root, true);
        }
    }
}
