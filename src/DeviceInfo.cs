using System;
using System.Collections;
using System.Text;
using calravia.common.utils;

namespace calravia.DrariVel
{
    /// <summary>
    /// Class containing the device info
    /// </summary>
    public class DeviceInfo
    {
        #region --------- Private Fields ---------
        private string _deviceID = "";
        private string _fwVersion = "";
        private ProtocolHelper.DeviceStatus _deviceStatus = ProtocolHelper.DeviceStatus.undefined;
        private string _KernelVersion = "";
        private string _DistrVersion = "";
        /// <summary>
        /// Comma-separated list of directory names. It is empty when none are reported.
        /// </summary>
        private string _corruptedExtraDirs = "";
        /// <summary>
        /// Keyed by extra directory name, with ExtraXmlInfo values.
        /// </summary>
        private Hashtable _extraInfos = new Hashtable();
        #endregion


        #region --------- Public Properties ---------

        /// <summary>
        /// Get or set the HWId associated to the connected device
        /// </summary>
        public string DeviceID
        {
            get { return _deviceID; }
            set { _deviceID = value; }
        }

        /// <summary>
        /// Get or set the fw version associated to the connected device
        /// </summary>
        public string FwVersion
        {
            get { return _fwVersion; }
            set { _fwVersion = value; }
        }

        /// <summary>
        /// Get or set the device status
        /// </summary>
        internal ProtocolHelper.DeviceStatus DeviceStatus
        {
            get { return _deviceStatus; }
            set { _deviceStatus = value; }
        }

        /// <summary>
        /// Get or set the kernel version
        /// </summary>
        public string KernelVersion
        {
            get { return _KernelVersion; }
            set { _KernelVersion = value; }
        }

        /// <summary>
        /// Get or set the distribution (fw sw) version
        /// </summary>
        public string DistrVersion
        {
            get { return _DistrVersion; }
            set { _DistrVersion = value; }
        }

        /// <summary>
        /// Get or set the corrupted extra-dir (separated by commas)
        /// </summary>
        internal string CorruptedExtraDirs
        {
            get { return _corruptedExtraDirs; }
            set { _corruptedExtraDirs = value; }
        }

        /// <summary>
        /// Extra informations storage for each z.extra or y.extra
        /// </summary>
        internal Hashtable ExtraInfos
        {
            get { return _extraInfos; }
            set { _extraInfos = value; }
        }
        #endregion

        public void SetExtraInfo(string dir, ExtraXmlInfo info)
        {
            // Hashtable.Add throws on a duplicate or null directory key, so each directory can be
            // stored only once.
            _extraInfos.Add(dir, info);
        }

        public override string ToString()
        {
            try
            {
                StringBuilder buf = new StringBuilder();
                // Fields are joined with no separator, for example
                // "DeviceID=AFwVersion=1.0DeviceStatus=2...", and the status is written as its
                // integer value.
                buf.Append(string.Format("DeviceID={0}", DeviceID));
                buf.Append(string.Format("FwVersion={0}", FwVersion));
                buf.Append(string.Format("DeviceStatus={0}", ((int)DeviceStatus).ToString()));
                buf.Append(string.Format("KernelVersion={0}", KernelVersion));
                buf.Append(string.Format("DistrVersion={0}", DistrVersion));
                buf.Append(string.Format("CorruptedExtraDirs={0}", CorruptedExtraDirs));
                return buf.ToString();
            }
            catch (Exception )
            {
            }

            // Reached only when building the string throws.
            return string.Empty;
        }

    }
}
