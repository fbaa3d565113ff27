/*
 * Builds the positional string arrays that describe one protocol operation, using values held in
 * static fields. A caller first picks a transport with one of the SetProtocol methods and may
 * change the shared flags with SetProtocolGeneralParams. Each GetParams_ method then stores its
 * own arguments and the operation code and calls GetParams, which chooses the array layout first
 * by operation and then by transport. Every value persists across calls, so an argument left by an
 * earlier operation stays in place until something overwrites it. Before any SetProtocol call,
 * every operation except the uboot update yields null.
 */
using System;

namespace calravia.DrariVel
{
    /// <summary>
    /// Class containing the functions to setup the protocol parameters <br></br>
    /// IMPORTANT NOTE: this class should not be used in a multithreaded environment
    /// </summary>
    public class ParamsHelper
    {
        #region --------------------------------------- Private Fields ---------------------------------------
        /// <summary>
        /// Stays Undefined until a SetProtocol method runs. While it does, no inner case in
        /// GetParams matches and every operation except the uboot one returns null.
        /// </summary>
        private static Protocol _protocol = Protocol.Undefined;

        /// <summary>
        /// Flags are kept as the strings "1" and "0" because the arrays carry only strings. These
        /// initial values apply until SetProtocolGeneralParams replaces them.
        /// </summary>
        private static string _noCheckStr = "0";
        private static string _asynchStr = "0";
        private static string _downgradeAllowedStr = "1";
        /// <summary>
        /// The serial port range defaults to "1" through "16". For the Serial transport it is
        /// emitted as the two leading elements of every layout, until SetProtocolSerial replaces
        /// it.
        /// </summary>
        private static string _startPortStr = "1";
        private static string _endPortStr = "16";
        private static string _restartAppStr = "0";
        /// <summary>
        /// Each GetParams_ method writes this immediately before GetParams reads it. GetParams has
        /// no other input for choosing the operation layout.
        /// </summary>
        private static ProtocolHelper.ProtocolOperation _op;

        private static string _hostIPAddress;
        private static string _pwdOpen;
        private static string _macAddress;
        private static string _fwPath;
        private static string _fwPwd;
        /// <summary>
        /// Null means the uboot array ends at the asynch flag. A value adds one trailing element.
        /// </summary>
        private static int? _flashSize = null;
        private static bool _forceUboot = false;
        private static string _folder;
        private static string _filename;
        private static string _pwd;
        private static string _dateTime;
        private static string _dir;
        private static string _ver;
        private static string _comPort;
        #endregion --------------------------------------- -------------- ---------------------------------------

        /// <summary>
        /// Boolean flags for protocol status
        /// </summary>
        /// <param name="nocheck"></param>
        /// <param name="asynch"></param>
        /// <param name="downgradeAllowed"></param>
        #region Protocol flags

        public static void SetProtocolGeneralParams(string nocheck, bool asynch, bool downgradeAllowed)
        {
            // Stored exactly as given, so nocheck is not reduced to "1" or "0" the way the two
            // bool flags are. Any other text the caller passes is emitted unchanged.
            _noCheckStr = nocheck;
            _asynchStr = asynch ? "1" : "0";
            _downgradeAllowedStr = downgradeAllowed ? "1" : "0";
        }

        #endregion Protocol flags


        #region Functions

        #region Protocol parameter functions

        /// <summary>
        /// Choosing a protocol does not clear the fields of the other protocols. Only _protocol decides
        /// which of them GetParams reads.
        /// </summary>
        public static void SetProtocolEthernet(string hostIPAddress, string pwdOpen)
        {
            // For Ethernet, every layout starts with the host address followed by pwdOpen, two
            // elements in total.
            _protocol = Protocol.Ethernet;
            _hostIPAddress = hostIPAddress;
            _pwdOpen = pwdOpen;
        }

        public static void SetProtocolUSB(string macAddress)
        {
            // USB layouts start with the MAC address as a single element. Each USB array is
            // therefore one element shorter than its Ethernet and Serial counterparts.
            _protocol = Protocol.USB;
            _macAddress = macAddress;
        }

        public static void SetProtocolSerial(int startPort, int endPort)
        {
            _protocol = Protocol.Serial;
            // The ints become decimal strings: startPort 3 and endPort 8 give "3" and "8". No
            // relation between the two values is checked here.
            _startPortStr = startPort.ToString();
            _endPortStr = endPort.ToString();
        }

        #endregion Protocol parameter functions

        #region Protocol operations functions

        public static string[] GetParams_UploadConfiguration()
        {
            // Uploading the configuration needs no operation arguments, so only the transport
            // prefix and the two flags are emitted.
            _op = ProtocolHelper.ProtocolOperation.uploadConfig;
            return GetParams();
        }
        public static string[] GetParams_ReqDeviceInfo()
        {
            _op = ProtocolHelper.ProtocolOperation.requestDeviceInfo;
            return GetParams();
        }

        public static string[] GetParams_ReqExtraInfo(string dir)
        {
            // _dir is shared with GetParams_UploadExtra, which overwrites it.
            _dir = dir;

            _op = ProtocolHelper.ProtocolOperation.requestExtraInfo;
            return GetParams();
        }

        public static string[] GetParams_DownloadCfg(string folder, string filename, string pwd, string dateTime)
        {
            // _folder, _filename and _pwd are shared with GetParams_DownloadExtra. _dateTime is
            // read only by the downloadConfig layout.
            _folder = folder;
            _filename = filename;
            _pwd = pwd;
            _dateTime = dateTime;

            _op = ProtocolHelper.ProtocolOperation.downloadConfig;
            return GetParams();
        }

        public static string[] GetParams_DownloadExtra(string folder, string filename, string pwd, bool restartApp)
        {
            _folder = folder;
            _filename = filename;
            _pwd = pwd;
            // The restart flag keeps its last value between calls. Only the downloadExtra layout
            // reads it.
            _restartAppStr = restartApp ? "1" : "0";

            _op = ProtocolHelper.ProtocolOperation.downloadExtra;
            return GetParams();
        }

        public static string[] GetParams_UploadExtra(string dir, string ver)
        {
            _dir = dir;
            // _ver is read only by the uploadExtra layout.
            _ver = ver;

            _op = ProtocolHelper.ProtocolOperation.uploadExtra;
            return GetParams();
        }

        public static string[] GetParams_Updfw(string fwPath, string fwPwd)
        {
            _fwPath = fwPath;
            _fwPwd = fwPwd;

            _op = ProtocolHelper.ProtocolOperation.firmwareUpdateFull;
            return GetParams();
        }

        public static string[] GetParams_UpdfwRecovery(string fwPath, string fwPwd)
        {
            _fwPath = fwPath;
            _fwPwd = fwPwd;

            // Full and recovery updates share one case in GetParams, so both produce identical
            // arrays for the same inputs. Only the stored operation differs.
            _op = ProtocolHelper.ProtocolOperation.firmwareUpdateRecovery;
            return GetParams();
        }

        /// <summary>
        /// The uboot layout ignores _protocol and addresses the device through comPort only.
        /// </summary>
        public static string[] GetParams_UpdfwUboot(string comPort, string fwPath, string fwPwd, int? flashSize, bool forceEnterUboot)
        {
            _comPort = comPort;
            _fwPath = fwPath;
            _fwPwd = fwPwd;
            _op = ProtocolHelper.ProtocolOperation.firmwareUpdateUboot;
            // Passing null here clears any flash size left over from an earlier uboot call.
            _flashSize = flashSize;
            _forceUboot = forceEnterUboot;
            return GetParams();
        }
        #endregion Protocol operations functions

        private static string[] GetParams()
        {
            // Stays null when the current transport has no case in the chosen operation.
            string[] pr = null;

            // The outer switch fixes which operation fields appear. Each inner switch only changes
            // the transport prefix placed in front of them.
            switch (_op)
            {
                case ProtocolHelper.ProtocolOperation.requestDeviceInfo:
                    {
                        switch (_protocol)
                        {
                            case Protocol.Ethernet:
                                // CLI params: {_protocol parameters} -asynch
                                pr = new string[] { _hostIPAddress, _pwdOpen, _asynchStr, _noCheckStr };
                                break;
                            case Protocol.USB:
                                pr = new string[] { _macAddress, _asynchStr, _noCheckStr };
                                break;
                            case Protocol.Serial:
                                // Example: Serial with ports 1 to 16 and default flags gives {"1",
                                // "16", "0", "0"}. Asynch comes before nocheck, as in every
                                // information request.
                                pr = new string[] { _startPortStr, _endPortStr, _asynchStr, _noCheckStr };
                                break;
                        }
                    }
                    break;
                case ProtocolHelper.ProtocolOperation.requestExtraInfo:
                    {
                        switch (_protocol)
                        {
                            case Protocol.Ethernet:
                                pr = new string[] { _hostIPAddress, _pwdOpen, _dir, _asynchStr, _noCheckStr };
                                break;
                            case Protocol.USB:
                                pr = new string[] { _macAddress, _dir, _asynchStr, _noCheckStr };
                                break;
                            case Protocol.Serial:
                                // The directory sits between the transport prefix and the flags.
                                // Serial with ports 1 to 16 and directory "d" gives {"1", "16",
                                // "d", asynch, nocheck}.
                                pr = new string[] { _startPortStr, _endPortStr, _dir, _asynchStr, _noCheckStr };
                                break;
                        }
                    }
                    break;
                case ProtocolHelper.ProtocolOperation.firmwareUpdateFull:
                case ProtocolHelper.ProtocolOperation.firmwareUpdateRecovery:
                    {
                        switch (_protocol)
                        {
                            case Protocol.Ethernet:
                                // Firmware layouts end with nocheck, downgrade permission and
                                // asynch in that order. This gives seven elements for Ethernet and
                                // Serial and six for USB.
                                pr = new string[] { _hostIPAddress, _pwdOpen, _fwPath, _fwPwd, _noCheckStr, _downgradeAllowedStr, _asynchStr };
                                break;
                            case Protocol.USB:
                                pr = new string[] { _macAddress, _fwPath, _fwPwd, _noCheckStr, _downgradeAllowedStr, _asynchStr };
                                break;
                            case Protocol.Serial:
                                pr = new string[] { _startPortStr, _endPortStr, _fwPath, _fwPwd, _noCheckStr, _downgradeAllowedStr, _asynchStr };
                                break;
                        }
                    }
                    break;
                case ProtocolHelper.ProtocolOperation.downloadExtra:
                    {
                        switch (_protocol)
                        {
                            case Protocol.Ethernet:
                                // The restart flag comes right after the password and before the
                                // two flags. Here the flags are ordered nocheck then asynch.
                                pr = new string[] { _hostIPAddress, _pwdOpen, _folder, _filename, _pwd, _restartAppStr, _noCheckStr, _asynchStr };
                                break;
                            case Protocol.USB:
                                pr = new string[] { _macAddress, _folder, _filename, _pwd, _restartAppStr, _noCheckStr, _asynchStr };
                                break;
                            case Protocol.Serial:
                                pr = new string[] { _startPortStr, _endPortStr, _folder, _filename, _pwd, _restartAppStr, _noCheckStr, _asynchStr };
                                break;
                        }
                    }
                    break;
                case ProtocolHelper.ProtocolOperation.downloadConfig:
                    {
                        switch (_protocol)
                        {
                            case Protocol.Ethernet:
                                pr = new string[] { _hostIPAddress, _pwdOpen, _folder, _filename, _pwd, _dateTime, _noCheckStr, _asynchStr };
                                break;
                            case Protocol.USB:
                                // Example: USB downloadConfig gives {mac, folder, filename, pwd,
                                // dateTime, nocheck, asynch}, seven elements.
                                pr = new string[] { _macAddress, _folder, _filename, _pwd, _dateTime, _noCheckStr, _asynchStr };
                                break;
                            case Protocol.Serial:
                                pr = new string[] { _startPortStr, _endPortStr, _folder, _filename, _pwd, _dateTime, _noCheckStr, _asynchStr };
                                break;
                        }
                    }
                    break;
                case ProtocolHelper.ProtocolOperation.uploadExtra:
                    {
                        switch (_protocol)
                        {
                            case Protocol.Ethernet:
                                // The directory precedes the version, and both precede the flags.
                                pr = new string[] { _hostIPAddress, _pwdOpen, _dir, _ver, _noCheckStr, _asynchStr };
                                break;
                            case Protocol.USB:
                                pr = new string[] { _macAddress, _dir, _ver, _noCheckStr, _asynchStr };
                                break;
                            case Protocol.Serial:
                                pr = new string[] { _startPortStr, _endPortStr, _dir, _ver, _noCheckStr, _asynchStr };
                                break;
                        }
                    }
                    break;
                case ProtocolHelper.ProtocolOperation.uploadConfig:
                    {
                        switch (_protocol)
                        {
                            case Protocol.Ethernet:
                                pr = new string[] { _hostIPAddress, _pwdOpen, _noCheckStr, _asynchStr };
                                break;
                            case Protocol.USB:
                                pr = new string[] { _macAddress, _noCheckStr, _asynchStr };
                                break;
                            case Protocol.Serial:
                                pr = new string[] { _startPortStr, _endPortStr, _noCheckStr, _asynchStr };
                                break;
                        }
                    }
                    break;
                case ProtocolHelper.ProtocolOperation.firmwareUpdateUboot:
                    {
                        // forceUboot comes before asynch (6 elements). With a flash size, the size is
                        // appended, so flashSize 64 gives 7 elements ending in "64".
                        if (!_flashSize.HasValue)
                        {
                            pr = new string[] { _comPort, _fwPath, _fwPwd, _noCheckStr, _forceUboot ? "1" : "0", _asynchStr};
                        }
                        else
                        {
                            pr = new string[] { _comPort, _fwPath, _fwPwd, _noCheckStr, _forceUboot ? "1" : "0", _asynchStr, _flashSize.Value.ToString()};
                        }
                    }
                    break;
            }

            // Callers receive null when no case matched, so they must check the result before
            // indexing into it.
            return pr;
        }
        #endregion
    }
}
