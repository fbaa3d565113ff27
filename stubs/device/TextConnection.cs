// The text stream of one connection of the device stand-in (see Device.cs).
using System.IO;
using System.Text;

namespace DeviceStandIn
{
    /// <summary>Bytes pass as chars 0 to 255, one for one.</summary>
    internal abstract class TextConnection
    {
        protected static readonly Encoding Bytes = Encoding.GetEncoding(28591);
        protected readonly Device _device;
        protected readonly Stream _stream;
        protected readonly StringBuilder _in = new StringBuilder();
        private readonly byte[] _readBuffer = new byte[65536];

        protected TextConnection(Device device, Stream stream)
        {
            _device = device;
            _stream = stream;
        }

        protected void ReadMore()
        {
            int read = _stream.Read(_readBuffer, 0, _readBuffer.Length);
            if (read <= 0)
            {
                throw new IOException("closed");
            }
            _in.Append(Bytes.GetString(_readBuffer, 0, read));
        }

        /// <summary>The text up to the terminator, which is taken off the input.</summary>
        protected string ReadUntil(string terminator)
        {
            int at;
            while ((at = _in.ToString().IndexOf(terminator, System.StringComparison.Ordinal)) < 0)
            {
                ReadMore();
            }
            string text = _in.ToString(0, at);
            _in.Remove(0, at + terminator.Length);
            return text;
        }

        protected string Take(int count)
        {
            while (_in.Length < count)
            {
                ReadMore();
            }
            string text = _in.ToString(0, count);
            _in.Remove(0, count);
            return text;
        }

        protected void Write(string text)
        {
            byte[] data = Bytes.GetBytes(text);
            lock (_stream)
            {
                _stream.Write(data, 0, data.Length);
                _stream.Flush();
            }
        }
    }
}
