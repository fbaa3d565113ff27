// The FTP server of the device stand-in's network side (see Device.cs), for the accounts the
// device knows: STOR keeps the file as the last received, RETR serves conf.zip or the extra of
// the dir last asked, in passive mode.
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace DeviceStandIn
{
    internal class FtpServer : TextConnection
    {
        private string _user;
        private bool _loggedIn;
        private TcpListener _passive;

        public FtpServer(Device device, Stream stream) : base(device, stream)
        {
        }

        public void Run()
        {
            Write("220 device stand-in\r\n");
            try
            {
                while (Handle(ReadUntil("\r\n")))
                {
                }
            }
            finally
            {
                if (_passive != null) _passive.Stop();
            }
        }

        private bool Handle(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, 2);
            string verb = parts[0].ToUpperInvariant();
            string arg = parts.Length > 1 ? parts[1] : string.Empty;
            _device.Note("ftp " + (verb == "PASS" ? "PASS ****" : line));
            if (verb == "USER")
            {
                _user = arg;
                Write("331 password please\r\n");
                return true;
            }
            if (verb == "PASS")
            {
                string pwd;
                _loggedIn = _user != null && _device.FtpAccounts.TryGetValue(_user, out pwd) && pwd == arg;
                Write(_loggedIn ? "230 logged in\r\n" : "530 login incorrect\r\n");
                return true;
            }
            if (verb == "QUIT")
            {
                Write("221 bye\r\n");
                return false;
            }
            if (!_loggedIn)
            {
                Write("530 not logged in\r\n");
                return true;
            }
            string name = Path.GetFileName(arg.Replace('\\', '/'));
            switch (verb)
            {
                case "SYST": Write("215 UNIX Type: L8\r\n"); break;
                // PWD always gives "/" and CWD accepts any path without moving, unlike an FTP
                // server, which keeps and checks a working directory.
                case "PWD": Write("257 \"/\"\r\n"); break;
                case "CWD": Write("250 ok\r\n"); break;
                // TYPE is accepted but ignored: data always goes byte for byte, where an FTP
                // server converts line endings in ASCII type.
                case "TYPE": Write("200 ok\r\n"); break;
                case "OPTS": Write("200 ok\r\n"); break;
                case "NOOP": Write("200 ok\r\n"); break;
                case "PASV":
                    _passive = new TcpListener(IPAddress.Loopback, 0);
                    _passive.Start();
                    int port = ((IPEndPoint)_passive.LocalEndpoint).Port;
                    Write("227 Entering Passive Mode (127,0,0,1," + (port / 256) + "," + (port % 256) + ")\r\n");
                    break;
                case "STOR":
                    Write("150 send it\r\n");
                    var received = new MemoryStream();
                    using (TcpClient data = Accept())
                    {
                        data.GetStream().CopyTo(received);
                    }
                    _device.LastReceived = new StoredFile { Name = name, Data = received.ToArray() };
                    Write("226 received\r\n");
                    break;
                case "RETR":
                case "SIZE":
                    byte[] file = Serve(name);
                    if (file == null)
                    {
                        Write("550 no such file\r\n");
                        break;
                    }
                    if (verb == "SIZE")
                    {
                        Write("213 " + file.Length + "\r\n");
                        break;
                    }
                    Write("150 here it is\r\n");
                    using (TcpClient data = Accept())
                    {
                        data.GetStream().Write(file, 0, file.Length);
                    }
                    _device.LastServed = file;
                    Write("226 sent\r\n");
                    break;
                default:
                    Write("502 not implemented\r\n");
                    break;
            }
            return true;
        }

        private TcpClient Accept()
        {
            TcpClient client = _passive.AcceptTcpClient();
            _passive.Stop();
            _passive = null;
            return client;
        }

        private byte[] Serve(string name)
        {
            lock (_device)
            {
                StoredExtra extra;
                if (name == "conf.zip") return _device.Conf.Data;
                if (name == "extra.xtz" && _device.Extras.TryGetValue(_device.SelectedExtraDir, out extra)) return extra.Data;
            }
            return null;
        }
    }
}
