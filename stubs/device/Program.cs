// Starts the device stand-in (Device.cs) from the command line:
//   DeviceStandIn.exe <serial-tcp-port> [state-folder]
// It serves the serial face on 127.0.0.1:<serial-tcp-port>; socat links a pseudo-terminal COMn
// to it (see the README).
using System;
using System.IO;
using System.Threading;

namespace DeviceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "device-standin");
            var device = new Device(root, "device-pwd");
            int port = device.Listen(int.Parse(args[0]), false);
            Console.WriteLine("device stand-in: serial on 127.0.0.1:" + port + ", version " + device.Version + ", MAC " + device.Mac);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
