// The telnet console of the device stand-in's network side (see Device.cs): a "%" prompt, "#"
// once in bash; "tail -f" of the log (or "cat /proc/kmsg") then shows the device's log lines,
// those there and those that come, until the host goes.
using System.IO;
using System.Threading;

namespace DeviceStandIn
{
    internal class TelnetSession : TextConnection
    {
        public TelnetSession(Device device, Stream stream) : base(device, stream)
        {
        }

        public void Run()
        {
            Interlocked.Increment(ref _device.TelnetSessions);
            try
            {
                string prompt = "% ";
                Write(prompt);
                while (true)
                {
                    string line = ReadUntil("\n").Trim();
                    if (line == "bash") prompt = "# ";
                    if (line.StartsWith("tail -f") || line == "cat /proc/kmsg")
                    {
                        Stream(line.StartsWith("cat") ? "kernel: " : string.Empty);
                        return;
                    }
                    Write(prompt);
                }
            }
            finally
            {
                Interlocked.Decrement(ref _device.TelnetSessions);
            }
        }

        /// <summary>Sends the log lines as they come; ends when the host closes.</summary>
        private void Stream(string prefix)
        {
            int sent = 0;
            _stream.ReadTimeout = 200;
            while (true)
            {
                string[] lines;
                lock (_device.Log) lines = _device.Log.GetRange(sent, _device.Log.Count - sent).ToArray();
                // The console's text goes out in UTF-8, as a Linux console sends it.
                foreach (string line in lines) Write(Bytes.GetString(System.Text.Encoding.UTF8.GetBytes(prefix + line + "\n")));
                sent += lines.Length;
                try
                {
                    ReadMore();
                }
                catch (IOException ex) when ((ex.InnerException as System.Net.Sockets.SocketException)?.SocketErrorCode
                    is System.Net.Sockets.SocketError.TimedOut or System.Net.Sockets.SocketError.WouldBlock)
                {
                    // Nothing from the host within the read timeout (Mono reports it as WouldBlock).
                }
            }
        }
    }
}
