/*
 * Holds the program's general settings. A static constructor reads the executing assembly's file
 * version into SoftwareVersion once, and instances carry folders, device codes, FTP credentials,
 * extra-package settings and USB or serial timing values, some of them with defaults set at
 * declaration.
 */
using System;
using calravia.common.utils;
using calravia.common.Logging;
using System.Reflection;
using System.Runtime.InteropServices;
namespace calravia.DrariVel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    class GeneralAttributes
    {
        #region Constructors

        /// <summary>
        /// Runs once, before the class is first used. It reloads the executing assembly by its full
        /// name and takes the first AssemblyFileVersionAttribute it finds. If there is none,
        /// SoftwareVersion ends up as an empty string.
        /// </summary>
        static GeneralAttributes()
        {
            string version = string.Empty;
            string assemblyName = Assembly.GetExecutingAssembly().FullName;

            Assembly asm = Assembly.Load(assemblyName);
            object[] attr = asm.GetCustomAttributes(true);

            foreach (Attribute item in attr)
            {
                if (item is AssemblyFileVersionAttribute)
                {
                    version = (item as AssemblyFileVersionAttribute).Version;
                    break;
                }

            }
            SoftwareVersion = version;
        }

        #endregion

        public const string ExtraFileDescriptor = "extra.xml";
        /// <summary>
        /// Static, so this value is shared by every instance, unlike the instance timing fields
        /// below.
        /// </summary>
        public static int UsbSerialInitialDelta = 15000;        
        public string XmlName = "conf.xml";

        #region private parameterized attributes
        /// <summary>
        /// Defaults are a timeout factor of 12, a read timeout of 5000 and a single port-open
        /// retry. usbSerialTxDelay and serialOpenPortDelayOnRetry start at 0 until they are set.
        /// </summary>
        private int usbSerialTransferResultTimeoutFactor = 12;
        private int usbSerialDefaultReadTimeout = 5000;
        private int serialOpenPortRetry = 1;
        private int usbSerialTxDelay;
        private int serialOpenPortDelayOnRetry;
        private string[] _vidAndPids;
        #endregion

        #region public static attributes
        public static string SoftwareVersion;
        public const string ExtraPwd = "<extra-password>";
        #endregion

        #region public instance attributes
        public string TmpFrwFolder;
        public string TmpFolder;
        public string DeviceCodeEthOpen;
        public string DeviceCodeSerialUSB;
        public string ManagedFirmwareVersion;
        public string DefaultPwd;

        public string USER_FTP_UPL;
        public string PWD_FTP_UPL;
        public string USER_FTP_DWL;
        public string PWD_FTP_DWL;
        public string USER_FTP_UPDFW;
        public string PWD_FTP_UPDFW;
        public string USER_FTP_CONF_RECOVERY;
        public string PWD_FTP_CONF_RECOVERY;
        public string USER_FTP_UPDATE_RECOVERY;
        public string PWD_FTP_UPDATE_RECOVERY;
        #endregion

        #region boot extra configuration section
        public string ExtraFileName;
        public string ExtraId;
        public string ExtraVersion;
        public string ExtraDir;
        public string ExtraPassword;
        #endregion
        #region public attributes accessors

        public int UsbSerialTransferResultTimeoutFactor
        {
            get { return usbSerialTransferResultTimeoutFactor; }
            set { usbSerialTransferResultTimeoutFactor = value; }
        }

        public int UsbSerialDefaultReadTimeout
        {
            get { return usbSerialDefaultReadTimeout; }
            set { usbSerialDefaultReadTimeout = value; }
        }

        public int UsbSerialTxDelay
        {
            get { return usbSerialTxDelay; }
            set { usbSerialTxDelay = value; }
        }

        public int SerialOpenPortRetry
        {
            get { return serialOpenPortRetry; }
            set { serialOpenPortRetry = value; }
        }

        public int SerialOpenPortDelayOnRetry
        {
            get { return serialOpenPortDelayOnRetry; }
            set { serialOpenPortDelayOnRetry = value; }
        }

        /// <summary>
        /// Returns the array itself and not a copy, so changes a caller makes to it are seen by
        /// every user of this instance.
        /// </summary>
        public string[] SupportedVidAndPids
        {
            get { return _vidAndPids; }
            set { _vidAndPids = value; }
        }

        #endregion
    }
}
