// A host's part in short: Init, request the device info over the link named on the command
// line, print it, Close.
//   DeviceInfo.exe serial <com-number> | usb <mac> | ethernet <ip> <open-password>
using System;
using System.IO;
using System.Threading;
using calravia.DrariVel;

public static class Program
{
    public static int Main(string[] args)
    {
        // Each Init path is a folder under this one root in the temp directory.
        string root = Path.Combine(Path.GetTempPath(), "drarivel-example");
        var helper = new ProtocolHelper();
        // A non-zero return is an error code. ErrorCodeToStr turns it into text, and the program
        // exits with 1 before any link is set.
        int init = helper.Init(Path.Combine(root, "tmp"), Path.Combine(root, "tmpfrw"), "2", "", "300", "100",
            "", "", "", "", "", "", "", "", "", "", Path.Combine(root, "log"), 1, 12, 5000, 0, 1, 0, null);
        if (init != 0)
        {
            Console.WriteLine("Init: " + helper.ErrorCodeToStr(init));
            return 1;
        }

        Protocol protocol;
        // Any first argument other than "serial" or "usb" selects Ethernet, which reads both
        // args[1] and args[2].
        switch (args[0])
        {
            case "serial":
                protocol = Protocol.Serial;
                // Both arguments are the same number parsed from args[1].
                ParamsHelper.SetProtocolSerial(int.Parse(args[1]), int.Parse(args[1]));
                break;
            case "usb":
                protocol = Protocol.USB;
                ParamsHelper.SetProtocolUSB(args[1]);
                break;
            default:
                protocol = Protocol.Ethernet;
                ParamsHelper.SetProtocolEthernet(args[1], args[2]);
                break;
        }
        ParamsHelper.SetProtocolGeneralParams("0", true, true);

        // The request ends asynchronously. The handler stores the code and signals this event, and
        // WaitOne holds Main until then.
        var ended = new ManualResetEvent(false);
        int result = -1;
        // The handler is attached before the Begin call so that the end cannot be raised before
        // anyone is listening.
        helper.EndRequestDeviceInfo += (operationResult, resultCode) => { result = resultCode; ended.Set(); };
        string[] protocolArgs = ParamsHelper.GetParams_ReqDeviceInfo();
        helper.BeginRequestDeviceInfo(protocol, ref protocolArgs);
        ended.WaitOne();

        // 0 means success, and only then are the device info fields read from the helper.
        if (result == 0)
        {
            Console.WriteLine("firmware " + helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.fwV) + "." + helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.fwR) + "." + helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.fwB)
                + ", status " + helper.GetDeviceInfo(ProtocolHelper.DeviceInfos.deviceStatus));
        }
        else
        {
            Console.WriteLine("RequestDeviceInfo: " + helper.ErrorCodeToStr(result));
        }
        // Close runs on both paths, before the result becomes the exit code.
        helper.Close();
        return result == 0 ? 0 : 1;
    }
}
