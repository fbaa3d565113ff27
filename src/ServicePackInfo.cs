using System.Runtime.InteropServices;

namespace calravia.DrariVel
{
    /// <summary>
    /// What GetSPInfo reads from a service pack; ErrorCode is noError when the pack opened.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public class ServicePackInfo
    {
        public ErrorCodes ErrorCode { get; set; }
        public string FrwVersion { get; set; }
        public string KernelVersion { get; set; }
        public string EtlinuxVersion { get; set; }
        public string UpdateType { get; set; }
    }
}
