// One connection of the device stand-in (see Device.cs): it reads the host's commands and file
// data and answers them as the device does.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DeviceStandIn
{
    internal class Session : TextConnection
    {
        private const string Ack = ":)\r";
        private const string Nack = ":(\r";
        private static readonly Regex EndOfData = new Regex(@"\nend[\r\n]*:");

        private readonly bool _usb;

        private string _startCommand;
        private bool _uploadArmed;
        private string _uploadDir;
        private byte[] _received;

        public Session(Device device, Stream stream, bool usb) : base(device, stream)
        {
            _usb = usb;
        }

        public void Run()
        {
            while (true)
            {
                Handle(ReadUntil("\r"));
            }
        }

        private void Handle(string command)
        {
            command = command.TrimStart('\n');
            if (command == ":)")
            {
                if (_uploadArmed)
                {
                    _uploadArmed = false;
                    SendUpload();
                }
                return;
            }
            if (command == ":(")
            {
                _uploadArmed = false;
                _startCommand = null;
                return;
            }
            if (command.Length == 0)
            {
                return;
            }
            _device.Note("command " + command);
            int checksumAt = command.IndexOf('^');
            string[] fields = (checksumAt < 0 ? command : command.Substring(0, checksumAt)).Split('*');
            switch (fields[0])
            {
                case ":00":
                    string dir = fields.Length > 2 && fields[1] == "2" ? fields[2] : null;
                    Write(Ack + Device.Frame(_device.InfoFrame(dir)));
                    _uploadArmed = _startCommand == ":97" || _startCommand == ":102";
                    _uploadDir = dir;
                    break;
                case ":02":
                    Write(Device.Frame(":02*" + _device.Code + "*" + _device.Esthetic + "*" + _device.Brand) + Ack);
                    break;
                case ":97":
                case ":98":
                case ":99":
                case ":101":
                case ":102":
                case ":103":
                    _startCommand = fields[0];
                    Write(Ack);
                    break;
                case ":31":
                    _device.DateTime = fields[1];
                    Write(Ack);
                    break;
                case ":40":
                    Write(Ack);
                    ReceiveData(int.Parse(fields[1]), int.Parse(fields[2]));
                    break;
                case ":50":
                    Write(Ack);
                    Thread.Sleep(500);
                    string error = CheckAndStore(fields);
                    Write(Device.Frame(error == null ? ":51*1" : ":51*0*" + error));
                    break;
                case ":69":
                    Write(Device.Frame(":69*" + _device.TelnetAddress + "*" + _device.TelnetMask) + Ack);
                    break;
                case ":10":
                    _device.Restarts++;
                    break;
                case ":12":
                    _device.Status = 1;
                    Write(Ack);
                    break;
                default:
                    Write(Nack);
                    break;
            }
        }

        /// <summary>
        /// Takes the UU text announced by ":40". Serial sends it whole: it ends at the length or,
        /// should the host leave out a trailing blank chunk, at the "end" line. USB sends the first
        /// line, then blocks of blockSize, each answered with its number and the ACK; a lone CR
        /// asks for the last answer again.
        /// </summary>
        private void ReceiveData(int length, int blockSize)
        {
            string text;
            if (_usb)
            {
                var data = new StringBuilder(ReadUntil("\n") + "\n");
                string verdict = Ack;
                Write(verdict);
                for (int block = 1; data.Length < length; block++)
                {
                    int end = Math.Min(data.Length + blockSize, length);
                    while (data.Length < end)
                    {
                        string chunk = Take(Math.Min(Math.Max(_in.Length, 1), end - data.Length));
                        foreach (char c in chunk)
                        {
                            if (c == '\r') Write(verdict); else data.Append(c);
                        }
                    }
                    verdict = block + Ack;
                    Write(verdict);
                }
                text = data.ToString();
            }
            else
            {
                Match end = EndOfData.Match(_in.ToString());
                while (_in.Length < length && !end.Success)
                {
                    ReadMore();
                    end = EndOfData.Match(_in.ToString());
                }
                int count = _in.Length >= length ? length : end.Index + 4;
                text = _in.ToString(0, count);
                _in.Remove(0, _in.Length >= length ? length : end.Index + end.Length - 1);
            }
            _received = Decode(text);
        }

        private byte[] Decode(string text)
        {
            string folder = Path.Combine(_device.Root, "incoming-" + Guid.NewGuid().ToString("N"));
            try
            {
                new TextCodec.UUEncode().Decode(text.ToCharArray(), folder);
                string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
                return files.Length == 1 ? File.ReadAllBytes(files[0]) : null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        /// <summary>":50*type*name*pwd*crc*size": the ":51" error field, or null when stored.</summary>
        private string CheckAndStore(string[] fields)
        {
            byte[] data = _received;
            _received = null;
            if (data == null)
            {
                return "1";
            }
            if (data.Length.ToString() != fields[5])
            {
                return "3";
            }
            if (Device.Cksum(data).ToString() != fields[4])
            {
                return "4";
            }
            if (data.Length > _device.FreeSpace)
            {
                return "5";
            }
            return _device.Store(fields[1], fields[2], fields[3], data);
        }

        /// <summary>
        /// Sends the configuration (after ":97") or the extra of the dir asked (after ":102"),
        /// UU-encoded under the device path, followed by its ":50" frame.
        /// </summary>
        private void SendUpload()
        {
            bool extra = _startCommand == ":102";
            StoredFile file;
            lock (_device)
            {
                StoredExtra stored = null;
                file = extra ? (_device.Extras.TryGetValue(_uploadDir ?? "", out stored) ? stored : null) : _device.Conf;
            }
            _startCommand = null;
            if (file == null)
            {
                Write(Nack);
                return;
            }
            string path = Path.Combine(_device.Root, "upload.zip");
            File.WriteAllBytes(path, file.Data);
            string text = new TextCodec.UUEncode().EncodeToString(path, _device.Root).Replace("begin 644 upload.zip\n", "begin 644 " + Device.UploadPath + "\n");
            File.Delete(path);
            if (extra)
            {
                Write(Device.Frame(":40*" + text.Length));
                Thread.Sleep(1000);
            }
            Write(text + Device.Frame(":50*" + (extra ? "3" : "2") + "*" + file.Name + "*" + file.Pwd + "*" + Device.Cksum(file.Data) + "*" + file.Data.Length));
        }
    }
}
