// The command port of the device stand-in's network side (see Device.cs): frames
// NAME[*field...]## answered with a data frame and ACK##, or NAK##. A new connection is greeted
// with ACK##; OPEN## asks a challenge of digits, PWD*n## answers it with the OPEN password
// folded with each digit.
using System;
using System.IO;

namespace DeviceStandIn
{
    internal class NetSession : TextConnection
    {
        private const string Ack = "ACK##";
        private const string Nack = "NAK##";
        private static readonly Random Digits = new Random();

        private string _challenge;
        private bool _authenticated;

        public NetSession(Device device, Stream stream) : base(device, stream)
        {
        }

        public void Run()
        {
            Write(Ack);
            while (true)
            {
                Handle(ReadUntil("##").Split('*'));
            }
        }

        /// <summary>One step of the password fold: rotate left by the digit, then xor it.</summary>
        internal static uint Fold(uint value, int digit)
        {
            return ((value << digit) | (value >> ((32 - digit) & 31))) ^ (uint)digit;
        }

        private void Reply(string frame)
        {
            Write(frame + "##" + Ack);
        }

        private void Handle(string[] f)
        {
            _device.Note("command " + string.Join("*", f));
            if (f[0] == "OPEN")
            {
                _authenticated = _device.OpenPassword == null;
                if (_authenticated)
                {
                    Write(Ack);
                    return;
                }
                lock (Digits) _challenge = Digits.Next(100000, 999999).ToString();
                Write(_challenge + "##");
                return;
            }
            if (f[0] == "PWD")
            {
                uint expected = (uint)int.Parse(_device.OpenPassword);
                foreach (char digit in _challenge ?? string.Empty) expected = Fold(expected, digit - '0');
                _authenticated = _challenge != null && f.Length > 1 && f[1] == expected.ToString();
                Write(_authenticated ? Ack : Nack);
                return;
            }
            if (!_authenticated)
            {
                Write(Nack);
                return;
            }
            Device d = _device;
            switch (f[0])
            {
                case "DEVID": Reply("DEVID*" + d.EthCode); break;
                case "DEVIDX": Reply("DEVIDX*" + d.EthCode + "*" + d.Esthetic + "*" + d.Brand); break;
                case "FWVER": Reply("FWVER*" + d.Version); break;
                case "PICVER": Reply("PICVER*5*3*2"); break;
                case "KERNEL": Reply("KERNEL*" + d.KernelVersion); break;
                case "DISTR": Reply("DISTR*" + d.DistrVersion); break;
                case "STATUS": Reply("STATUS*" + d.Status + "*"); break;
                case "CONFMAX": Reply("CONFMAX*1048576"); break;
                case "EXTVER":
                    StoredExtra extra;
                    lock (d) d.Extras.TryGetValue(f[1], out extra);
                    d.SelectedExtraDir = f[1];
                    Reply("EXTVER*" + (extra == null ? "0*0*0*0" : extra.Id + "*" + extra.Version.Replace('.', '*')));
                    break;
                case "FTP":
                    d.FtpOperation = f[1];
                    d.LastReceived = null;
                    Write(Ack);
                    break;
                case "DATE":
                    d.DateTime = f[1];
                    Write(Ack);
                    break;
                case "CHKSET":
                    Write(ChecksumSet(f) ? Ack : Nack);
                    break;
                case "FLASH":
                    Write(System.DateTime.Now < d.FlashBusyUntil ? Nack : Ack);
                    break;
                case "CHKGET":
                    byte[] served = d.LastServed ?? new byte[0];
                    Reply("CHKGET*" + served.Length + "*" + Device.Cksum(served));
                    break;
                case "INVKERNEL":
                    d.Status = 1;
                    Write(Ack);
                    break;
                case "FTPCLOSE":
                case "REBOOT":
                    Write(Ack);
                    break;
                case "RESTART":
                    d.Restarts++;
                    break;
                default:
                    Write(Nack);
                    break;
            }
        }

        /// <summary>
        /// CHKSET*op*length*0*cksum: the file the FTP server last received must match; it is then
        /// written to flash, which keeps the device busy for FlashWriteMillis.
        /// </summary>
        private bool ChecksumSet(string[] f)
        {
            StoredFile file = _device.LastReceived;
            if (file == null || file.Data.Length.ToString() != f[2] || Device.Cksum(file.Data).ToString() != f[4])
            {
                return false;
            }
            string type, pwd;
            switch (f[1])
            {
                case "DWNCFG": type = "2"; pwd = _device.Conf.Pwd; break;
                case "DWNEXT": type = "3"; pwd = _device.ExtraPwd; break;
                case "UPDREC": type = "4"; pwd = _device.FirmwarePwd; break;
                default: type = "1"; pwd = _device.FirmwarePwd; break;
            }
            _device.FlashBusyUntil = System.DateTime.Now.AddMilliseconds(_device.FlashWriteMillis);
            return _device.Store(type, type == "2" ? "conf.zip" : file.Name, pwd, file.Data) == null;
        }
    }
}
