// Stand-in for the embedded device: it plays the device's side of the serial/USB command
// protocol (":code*fields^CK\r", ACK ":)\r", NACK ":(\r") over loopback TCP. It keeps its
// state: what a download stores is what a later upload returns, and a firmware image changes the
// version it reports. Not the device itself: no flash, no real firmware runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;

namespace DeviceStandIn
{
    /// <summary>A file the device holds, with the password it was announced with.</summary>
    public class StoredFile
    {
        public string Name;
        public string Pwd;
        public byte[] Data;
    }

    /// <summary>An extra the device holds, with what its descriptor says.</summary>
    public class StoredExtra : StoredFile
    {
        public string Id = "0";
        public string Version = "0.0.0";
    }

    public class Device : IDisposable
    {
        public const string UploadPath = "/var/tmp/upload.zip";

        public string Version = "2.1.0";
        public int Code = 100;
        public string Esthetic = "1";
        public string Brand = "1";
        public string Mac = "AA:BB:CC:DD:EE:01";
        public int Status;
        /// <summary>The address and mask the device gives for its telnet service (":69").</summary>
        public string TelnetAddress = "127.0.0.1";
        public string TelnetMask = "255.0.0.0";
        public string DateTime = string.Empty;
        public int Restarts;

        // The network side (NetSession.cs, FtpServer.cs, TelnetSession.cs).
        public int EthCode = 300;
        /// <summary>The OPEN password; null asks for none.</summary>
        public string OpenPassword = "1234";
        public string KernelVersion = "2.6.30";
        public string DistrVersion = "5.1.2";
        /// <summary>The FTP accounts, user and password.</summary>
        public readonly Dictionary<string, string> FtpAccounts = new Dictionary<string, string>();
        /// <summary>
        /// The passwords the device opens what comes without one over the network: the extras'
        /// (the one the host reads uploaded extras with) and the firmware images'.
        /// </summary>
        public string ExtraPwd = "EXTRA_FILE_PASSWORD";
        public string FirmwarePwd = string.Empty;
        /// <summary>How long writing a received file to flash takes; polls meanwhile get NACK.</summary>
        public int FlashWriteMillis;
        /// <summary>Room left for received files; a file larger is refused with error 5 (no space).</summary>
        public long FreeSpace = long.MaxValue;
        /// <summary>What the device logs of its work; the telnet console shows it.</summary>
        public readonly List<string> Log = new List<string>();
        public int TelnetSessions;

        // The U-Boot console (UBootConsole.cs).
        public readonly Dictionary<string, string> Environment = new Dictionary<string, string> { { "MACHINE", "bt-test" }, { "bootdelay", "1" } };
        public int FlashMegabytes = 32;
        /// <summary>What cp.b wrote, by flash offset.</summary>
        public readonly Dictionary<string, byte[]> Flash = new Dictionary<string, byte[]>();
        internal byte[] Ram = new byte[0];
        internal bool AtPrompt;
        internal System.DateTime AutobootAt = System.DateTime.MaxValue;
        private UBootConsole _console;

        /// <summary>
        /// Power on, as the test bench does it: the boot text goes to the console, and unless a key
        /// stops it within the countdown the device boots on and the console stays quiet.
        /// </summary>
        public void PowerOn()
        {
            AtPrompt = false;
            if (_console != null) _console.Boot();
        }

        internal void Attach(UBootConsole console)
        {
            _console = console;
        }

        internal string FtpOperation = string.Empty;
        internal string SelectedExtraDir = string.Empty;
        internal StoredFile LastReceived;
        internal byte[] LastServed;
        internal System.DateTime FlashBusyUntil;

        internal void Note(string text)
        {
            lock (Log) Log.Add(System.DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
        }

        public StoredFile Conf;
        public readonly Dictionary<string, StoredFile> Firmware = new Dictionary<string, StoredFile>();
        public readonly Dictionary<string, StoredFile> Recovery = new Dictionary<string, StoredFile>();
        public readonly Dictionary<string, StoredExtra> Extras = new Dictionary<string, StoredExtra>();

        /// <summary>Where the device keeps what it receives, as its flash would.</summary>
        public readonly string Root;
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public Device(string root, string confPwd)
        {
            Root = root;
            Directory.CreateDirectory(root);
            Conf = new StoredFile { Name = "conf.zip", Pwd = confPwd, Data = Zip(confPwd, "conf.xml", "<conf device=\"" + Mac + "\"/>") };
        }

        /// <summary>
        /// Serves the network side on 127.0.0.1 (0 picks a port): the command port, the FTP server
        /// and the telnet console; returns the three ports.
        /// </summary>
        public int[] ListenNetwork(int commandPort, int ftpPort, int telnetPort)
        {
            return new[]
            {
                Serve(commandPort, stream => new NetSession(this, stream).Run()),
                Serve(ftpPort, stream => new FtpServer(this, stream).Run()),
                Serve(telnetPort, stream => new TelnetSession(this, stream).Run()),
            };
        }

        /// <summary>Serves the U-Boot console on 127.0.0.1:port (0 picks one); returns the port.</summary>
        public int ListenConsole(int port)
        {
            return Serve(port, stream => new UBootConsole(this, stream).Run());
        }

        /// <summary>Serves the command protocol on 127.0.0.1:port (0 picks one); returns the port.</summary>
        public int Listen(int port, bool usb)
        {
            return Serve(port, stream => new Session(this, stream, usb).Run());
        }

        private int Serve(int port, Action<Stream> session)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            lock (_listeners) _listeners.Add(listener);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        client.NoDelay = true;
                        lock (_clients) _clients.Add(client);
                        new Thread(() =>
                        {
                            try
                            {
                                session(client.GetStream());
                            }
                            catch (IOException)
                            {
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                            finally
                            {
                                client.Close();
                            }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            lock (_listeners) foreach (var l in _listeners) l.Stop();
            lock (_clients) foreach (var c in _clients) c.Close();
        }

        /// <summary>The info reply fields (16-field form) for the system or one extra dir.</summary>
        internal string InfoFrame(string dir)
        {
            string[] v = Version.Split('.');
            StoredExtra extra = null;
            if (dir != null) lock (this) Extras.TryGetValue(dir, out extra);
            string[] x = extra == null ? new[] { "0", "0", "0", "0" } : new[] { extra.Id }.Concat(extra.Version.Split('.')).ToArray();
            return ":00*" + v[0] + "*" + v[1] + "*" + Code + "*" + v[2] + "*5*3*2*1048576*" + x[0] + "*" + x[1] + "*" + x[2] + "*" + x[3] + "*1048576*" + Mac + "*" + Status;
        }

        /// <summary>
        /// Stores a file that arrived whole: 1 firmware image, 2 configuration, 3 extra,
        /// 4 recovery image. Returns the ":51" error field, or null when stored.
        /// </summary>
        internal string Store(string type, string name, string pwd, byte[] data)
        {
            var file = new StoredFile { Name = name, Pwd = pwd, Data = data };
            Note("stored " + name + " (type " + type + ", " + data.Length + " bytes)");
            lock (this)
            {
                switch (type)
                {
                    case "1":
                        Firmware[name] = file;
                        string version = ReadEntry(data, pwd, "version");
                        if (version != null) Version = version.Trim();
                        return null;
                    case "2":
                        Conf = file;
                        return null;
                    case "3":
                        string descriptor = ReadEntry(data, pwd, "extra.xml");
                        if (descriptor == null) return "1";
                        var xml = new System.Xml.XmlDocument();
                        xml.LoadXml(descriptor);
                        var root = xml.DocumentElement;
                        Extras[root.GetAttribute("dir")] = new StoredExtra { Name = name, Pwd = pwd, Data = data, Id = root.GetAttribute("id"), Version = root.GetAttribute("ver") };
                        return null;
                    case "4":
                        Recovery[name] = file;
                        if (Status == 2) Status = 0;
                        return null;
                }
            }
            return "0";
        }

        /// <summary>The text of an entry of a zip locked with pwd, or null.</summary>
        internal static string ReadEntry(byte[] zipData, string pwd, string entryName)
        {
            try
            {
                using (var zip = new ZipFile(new MemoryStream(zipData)))
                {
                    zip.Password = pwd;
                    ZipEntry entry = zip.GetEntry(entryName);
                    if (entry == null) return null;
                    using (var reader = new StreamReader(zip.GetInputStream(entry)))
                        return reader.ReadToEnd();
                }
            }
            catch (ZipException)
            {
                return null;
            }
        }

        internal static byte[] Zip(string pwd, string entryName, string text)
        {
            var memory = new MemoryStream();
            using (var zip = new ZipOutputStream(memory))
            {
                zip.Password = pwd;
                zip.PutNextEntry(new ZipEntry(entryName));
                byte[] data = Encoding.ASCII.GetBytes(text);
                zip.Write(data, 0, data.Length);
                zip.CloseEntry();
            }
            return memory.ToArray();
        }

        /// <summary>The frame checksum: XOR of the text, high nibble in decimal, low in hex.</summary>
        public static string Checksum(string text)
        {
            int x = 0;
            foreach (char c in text) x ^= c;
            return (x / 16).ToString() + (x & 15).ToString("X");
        }

        public static string Frame(string text)
        {
            return text + "^" + Checksum(text) + "\r";
        }

        /// <summary>The POSIX cksum CRC: CRC-32/0x04C11DB7 MSB first over data and length, inverted.</summary>
        public static uint Cksum(byte[] data)
        {
            uint crc = 0;
            Action<byte> step = b =>
            {
                crc ^= (uint)b << 24;
                for (int i = 0; i < 8; i++) crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            };
            foreach (byte b in data) step(b);
            for (long n = data.Length; n > 0; n >>= 8) step((byte)n);
            return ~crc;
        }
    }
}
