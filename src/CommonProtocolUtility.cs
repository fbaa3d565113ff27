/*
 * Keeps the process-wide static state for a firmware or service-pack transfer: the file names
 * expected in the service pack, the device identity, the version strings, the flash offsets and
 * the mode flags, all held in static fields that any caller can read or overwrite. CompareVersions
 * compares dotted version strings at a chosen precision. ValidateFrwContent checks that the
 * required files exist in ProtocolHelper.TmpFrwFolder and then has BuildBtwebImg join the header
 * and application files into one image. EvalFirmwareUpdateType and GetInfoRelData read the
 * Info_Rel.txt INI file from that same folder. GetInfoRelData picks its section names from
 * FlashMem, so FlashMem has to be set before it is called.
 */
using System;
using System.IO;

using calravia.common.Logging;
using calravia.common.Exceptions;
using calravia.common.utils;

using AMS.Profile;

using System.Runtime.InteropServices;
namespace calravia.DrariVel
{
    /// <summary>
    ///     orchestrator
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    class CommonProtocolUtility
    {

        #region declarations
        /// <summary>
        /// These names are resolved against ProtocolHelper.TmpFrwFolder by the methods below. The
        /// fields are static and not readonly, so reassigning one changes which file every later
        /// call looks for.
        /// </summary>
        public static string ZipConfFileName = "conf.zip";
        public static string XtzExtraFileName = "extra.xtz";
        public static string InfoFirmwareFilename = "Info.txt";
        public static string InfoRelFirmwareFilename = "Info_Rel.txt";
        /// <summary>
        /// ValidateFrwContent requires the files named by Firmware_Filename_Uboot_0, _1 and _2.
        /// BuildBtwebImg joins _3 and _2 into _4.
        /// </summary>
        public static string Firmware_Filename_Uboot_0 = "uzImage";
        public static string Firmware_Filename_1 = "ubtweb_only.gz";
        public static string Firmware_Filename_2 = "btweb_app.zip";
        public static string Firmware_Filename_3 = "HEADER_btweb_app.TXT";
        public static string Firmware_Filename_4 = "btweb_app.img";
        public static string Firmware_Filename_5 = "extra.img";

        public static string TmpUploadFileName = "~tmpupload.tcp";
        public static string Recovery_Filename_0_inServicePack = "uzImage";
        public static string Recovery_Filename_0_forDevice = "uzImage_recovery";
        public static string Recovery_Filename_1 = "ubtweb_only_recovery.gz";
        internal static bool ForceRecovery = false;        

        #region deprecated
        public const int DeviceCodeForExtendedInfo = 200;

        public const string RamOffset = "A2000000";
        public const string PromptUBoot = "=>";
        public const string CRCResultSymbol = "==>";
        #endregion

        /// <summary>
        /// 0x1f0 is 496 bytes per USB block, against 1024 for RS-232.
        /// </summary>
        public const int usb_BlockSize  = 0x1f0;       // le trasmissioni a 512 byte si sono dimostrate instabili
        public const int rs232_BlockSize = 1024;

        /// <summary>
        /// Backed by a plain static field, so it reads 0 until something assigns it, and the value
        /// is shared by the whole process.
        /// </summary>
        public static int DeviceCode
        {
            get { return _deviceCode; }
            set { _deviceCode = value; }
        }

        /// <summary>
        /// noto solo se lo si legge sul titolo dell'autopompante durante la ricerca dei 
        ///     dispositivi esistenti; a fine transazione si potra' negoziare comunque il device code
        /// </summary>
        public static string DeviceEstethic
        {
            get { return _deviceEstethic; }
            set { _deviceEstethic = value; }

        }

        /// <summary>
        /// noto solo se lo si legge sul titolo dell'autopompante durante la ricerca dei 
        ///     dispositivi esistenti; a fine transazione si potra' negoziare comunque il device code
        /// </summary>
        public static string DeviceBrand
        {
            get { return _deviceBrand; }
            set { _deviceBrand = value; }
        }

        private static int _deviceCode;
        private static string _deviceEstethic;
        private static string _deviceBrand;

        /// <summary>
        /// Both flags start false. Their setters log a banner only when they are switched on;
        /// switching them off is silent.
        /// </summary>
        private static bool _noCheckMode = false;
        private static bool _noCheckPlusMode = false;


        private static string _frwVersionSP;
        private static string _kernelVersionSP;
        private static string _etlinuxVersionSP;

        /// <summary>
        /// Shared state for the update run: whether a downgrade may go ahead and whether flashing
        /// has begun. Nothing in this class resets these two flags.
        /// </summary>
        private static bool _downgradeAllowed = false;
        private static bool _fwUpdateHasStarted = false;

        private static string _frwVersionFw;
        private static string _frwReleaseFw;
        private static string _frwBuildFw;

        private static FirmwareUpdate _firmwareUpdateType;
        private static string _sp_machine;
        private static string _start_flash_unprotect;
        private static string _end_flash_unprotect;
        private static string _sp_ram_offset;
        private static string _kernel_offset;
        private static string _btwebappl_offset;
        private static string _btwebonly_offset;
        private static string _btwebapplcopy_offset;
        private static string _extraImg_offset;
        private static int _flashMem = default(int);

        /// <summary>
        /// Plain pass-through accessors over the static fields above. FirmwareUpdateType and
        /// GetFirmwareUpdateType both expose _firmwareUpdateType.
        /// </summary>
        public static bool DowngradeAllowed { get => _downgradeAllowed; set => _downgradeAllowed = value; }
        public static bool FwUpdateHasStarted { get => _fwUpdateHasStarted; set => _fwUpdateHasStarted = value; }
        internal static FirmwareUpdate FirmwareUpdateType { get => _firmwareUpdateType; set => _firmwareUpdateType = value; }
        internal static bool NoCheckMode
        {
            get { return _noCheckMode; }
            set
            {
                _noCheckMode = value;
                if (value) ProtocolHelper.MyLogger.Log("*** NoCheckMode ENABLED***");
            }
        }
        internal static bool NoCheckPlusMode
        {
            get { return _noCheckPlusMode; }
            set
            {
                _noCheckPlusMode = value;
                if (value) ProtocolHelper.MyLogger.Log("*** NoCheckPlusMode ENABLED ***");
            }
        }
        internal static string FrwVersionSP
        {
            get { return _frwVersionSP; }
            set
            {
                // The raw value is logged before it is normalised, so the log shows the string
                // exactly as the service pack gave it.
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][FrwVersionSP] versione fw da SP: " + value);
                string strFrwVersion = value;

                try
                {
                    string[] v = strFrwVersion.Split('.');
                    strFrwVersion = String.Format("{0}.{1}.{2}", int.Parse(v[0]).ToString(), int.Parse(v[1]).ToString(), int.Parse(v[2]).ToString());
                }
                catch
                {
                    //keep it like it is
                    strFrwVersion = value;
                }

                _frwVersionSP = strFrwVersion;
            }
        }
        internal static string KernelVersionSP
        {
            get { return _kernelVersionSP; }
            set
            {
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][KernelVersionSP] versione kernel Strongarm in service pack: " + value);
                _kernelVersionSP = value;
            }
        }
        internal static string EtlinuxVersionSP
        {
            get { return _etlinuxVersionSP; }
            set
            {
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][EtlinuxVersionSP] versione distribuzione linux in service pack: " + value);
                _etlinuxVersionSP = value;
            }
        }
        /// <summary>
        /// Read-only view of the same field that FirmwareUpdateType sets. EvalFirmwareUpdateType
        /// writes that field directly.
        /// </summary>
        internal static FirmwareUpdate GetFirmwareUpdateType { get => _firmwareUpdateType; }
        internal static string FrwVersionFw { get => _frwVersionFw; set => _frwVersionFw = value; }
        /// <summary>
        /// Defaults to 0. GetInfoRelData appends it to its INI section names, so FlashMem = 32
        /// looks up "kernel_UMAP32" and FlashMem = 0 looks up "kernel_UMAP0".
        /// </summary>
        internal static int FlashMem { get => _flashMem; set => _flashMem = value; }
        /// <summary>
        /// Filled by GetInfoRelData from Info_Rel.txt. The values stay as the strings the file
        /// contains and are not parsed here.
        /// </summary>
        internal static string Start_flash_unprotect { get => _start_flash_unprotect; set => _start_flash_unprotect = value; }
        internal static string End_flash_unprotect { get => _end_flash_unprotect; set => _end_flash_unprotect = value; }
        internal static string Sp_ram_offset { get => _sp_ram_offset; set => _sp_ram_offset = value; }
        internal static string Kernel_offset { get => _kernel_offset; set => _kernel_offset = value; }
        internal static string Btwebappl_offset { get => _btwebappl_offset; set => _btwebappl_offset = value; }
        internal static string Btwebonly_offset { get => _btwebonly_offset; set => _btwebonly_offset = value; }
        internal static string Btwebapplcopy_offset { get => _btwebapplcopy_offset; set => _btwebapplcopy_offset = value; }
        internal static string ExtraImg_offset { get => _extraImg_offset; set => _extraImg_offset = value; }
        internal static string Sp_machine { get => _sp_machine; set => _sp_machine = value; }
        internal static string FrwReleaseFw { get => _frwReleaseFw; set => _frwReleaseFw = value; }
        internal static string FrwBuildFw { get => _frwBuildFw; set => _frwBuildFw = value; }

        #endregion

        #region General Service Routines

        #region validation de/on the SP (da svecchiare ... alcuni metodi sono obsoleti)

        /// <summary>
        /// N.B. valore di ritorno mai forzato a 'gt' !
        /// </summary>
        public static CheckResult CompareVersions(string op1, string op2, PrecisionRequired precision)
        {
            // Splitting on '.' gives one slot per component. Arrays shorter than three are first
            // grown to three slots by BTUtil.ReDimPreserve, and the slots from the original count
            // onward are set to "0", so "2" compares as "2.0.0". Arrays longer than three are left
            // as they are.
            string[] A = op1.Split('.');
            string[] B = op2.Split('.');

            //uniform arrays length
            if (A.Length < 3)
            {
                A = (string[])BTUtil.ReDimPreserve(A, 3);
                int _len = op1.Split('.').Length;
                for (int i = _len; i < 3; i++) A[i] = "0";
            }

            if (B.Length < 3)
            {
                B = (string[])BTUtil.ReDimPreserve(B, 3);
                int _len = op2.Split('.').Length;
                for (int i = _len; i < 3; i++) B[i] = "0";
            }

            // Each case returns on its first decisive comparison. Only the numeric cases use
            // int.Parse, so "10" ranks above "9" as a number and not as text.
            switch (precision)
            {
                case PrecisionRequired.vrb_downgradeCheck:
                    #region compare with allowedDowngrade check
                    // The inline names treat op1 as the firmware being installed and op2 as the
                    // service pack. All three parts of each side must parse. A parse error is
                    // logged with its stack trace and rethrown, so "*" is not accepted in this
                    // mode.
                    int
                        fw_V = int.MinValue,//firmware da installare
                        fw_R = int.MinValue,
                        fw_B = int.MinValue;

                    int
                        sp_V = int.MinValue,//service_pack
                        sp_R = int.MinValue,
                        sp_B = int.MinValue;

                    try
                    {
                        fw_V = int.Parse(A[0]);
                        fw_R = int.Parse(A[1]);
                        fw_B = int.Parse(A[2]);
                    }
                    catch (Exception ex)
                    {
                        ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][CompareVersions] fw version parsing error ! " + ex.StackTrace);
                        throw;
                    }

                    try
                    {
                        sp_V = int.Parse(B[0]);
                        sp_R = int.Parse(B[1]);
                        sp_B = int.Parse(B[2]);
                    }
                    catch (Exception ex)
                    {
                        ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][CompareVersions] sp version parsing error! " + ex.StackTrace);
                        throw;
                    }

                    //12 jul 2013 - manteniamo benché non utilizzato
                    //               perché potrebbe servire per un futuro 
                    //               controllo per il supporto ad un reset di
                    //               fabbrica (?)
                    if (fw_V == sp_V)
                    {
                        if (((fw_R > sp_R) || ((fw_R == sp_R) && (fw_B > sp_B)))) return CheckResult.eq_downgrade;
                        else return CheckResult.eq;
                    }
                    else if (fw_V < sp_V) return CheckResult.lt;
                    else if (fw_V > sp_V) return CheckResult.gt;
                    #endregion

                    break;


                // Only the major part is compared, and any non-numeric major, "*" included, makes
                // int.Parse throw.
                case PrecisionRequired.v:
                    if (int.Parse(A[0]) == int.Parse(B[0])) return CheckResult.eq;
                    else if (int.Parse(A[0]) > int.Parse(B[0])) return CheckResult.gt;
                    else if (int.Parse(A[0]) < int.Parse(B[0])) return CheckResult.lt;
                    break;

                case PrecisionRequired.vr:
                    // The loop stops one short of A's length, so for padded three-part input it
                    // compares major and release only. A "*" on either side skips that position:
                    // "2.*.9" against "2.5.1" gives eq.
                    for (int i = 0; i < A.Length - 1; i++)
                    {
                        if (!((A[i].ToUpper() == "*") || (B[i].ToUpper() == "*")))
                        {
                            if (int.Parse(A[i]) > int.Parse(B[i])) return CheckResult.gt;
                            else if (int.Parse(A[i]) < int.Parse(B[i])) return CheckResult.lt;
                        }
                    }
                    return CheckResult.eq; //se il codice e' in grado di arrivare fin qui si ha eq

                default: //CompareVersions.vrb
                    // Used for vrb and for any other unlisted precision value. Every part of A is
                    // compared with "*" as a wildcard: "1.2.10" against "1.2.9" gives gt on the
                    // third part, because 10 > 9.
                    for (int i = 0; i < A.Length; i++)
                    {
                        //01 apr 2019 - controllo sugli * anche per il versioning
                        if (!((A[i].ToUpper() == "*") || (B[i].ToUpper() == "*")))
                        {
                            if (int.Parse(A[i]) > int.Parse(B[i])) return CheckResult.gt;
                            else if (int.Parse(A[i]) < int.Parse(B[i])) return CheckResult.lt;
                        }
                    }
                    return CheckResult.eq; //se il codice e' in grado di arrivare fin qui si ha eq
            }

            // This is reached only if the downgrade-check case ends without returning. No path
            // produces gt as a default result.
            return CheckResult.undefined;
        }

        /// <exception cref="Exceptions.BTException"></exception>
        internal static void ValidateFrwContent()
        {
            // The checks run in order, so when several files are missing only the first one is
            // reported, each with its own error code. Any exception, whether from these checks or
            // from building the image, is logged and rethrown unchanged.
            try
            {
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][ValidateFrwContent]");


                #region file presence
                if (!File.Exists(Path.Combine(ProtocolHelper.TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_Uboot_0)))
                    throw new BTException((int)ErrorCodes.cantFindServicePackFile0, "");

                if (!File.Exists(Path.Combine(ProtocolHelper.TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_1)))
                    throw new BTException((int)ErrorCodes.cantFindServicePackFile1, "");

                if (!File.Exists(Path.Combine(ProtocolHelper.TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_2)))
                    throw new BTException((int)ErrorCodes.cantFindServicePackFile2, "");
                #endregion


                // The header file (_3) is not checked above. If it is missing, opening its
                // FileStream throws, and the exception reaches the catch below.
                BuildBtwebImg(Path.Combine(ProtocolHelper.TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_3), Path.Combine(ProtocolHelper.TmpFrwFolder, CommonProtocolUtility.Firmware_Filename_2));
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][ValidateFrwContent] ok");
            }
            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[CommonProtocolUtility][ValidateFrwContent]", ex);
                throw;
            }
        }

        /// <summary>
        ///     e' buildata btweb_app.img dalla concatenazione di due files:
        ///     - HEADER_btweb_app.TXT: file testuale contenente la versione della distribuzione linux 
        ///                             monitor prevista dal firmware;
        ///     - ubtweb_app.gz: la distribuzione linux monitor;
        /// </summary>
        /// <param name="file1">file di header</param>
        /// <param name="file2">distribuzione Linux monitor</param>
        internal static void BuildBtwebImg(string file1, string file2)
        {
            FileStream fs = null;
            try
            {
                // The output path is TmpFrwFolder joined to Firmware_Filename_4 with a backslash.
                // Any earlier image is deleted before the new one is written.
                string filepath = ProtocolHelper.TmpFrwFolder + "\\" + Firmware_Filename_4;
                if (File.Exists(filepath)) File.Delete(filepath);

                fs = new FileStream(file1, FileMode.Open, FileAccess.Read);
                // Each input is read whole into memory. Converting the long Length through a
                // string to an int throws OverflowException for files larger than int.MaxValue
                // bytes.
                int length = int.Parse(fs.Length.ToString());
                byte[] _header = new byte[length];
                fs.Read(_header, 0, length);
                fs.Close();

                fs = new FileStream(file2, FileMode.Open, FileAccess.Read);
                int length2 = int.Parse(fs.Length.ToString());
                byte[] ubtwebappl = new byte[length2];
                fs.Read(ubtwebappl, 0, length2);
                fs.Close();

                // The header is written with Create, and the file is then reopened with Append for
                // the body, so the image is the header bytes followed by the body bytes. A 12-byte
                // header and a 1000-byte body give a 1012-byte file with the body starting at
                // offset 12.
                fs = new FileStream(filepath, FileMode.Create, FileAccess.Write);
                fs.Write(_header, 0, length);
                fs.Close();

                fs = new FileStream(filepath, FileMode.Append, FileAccess.Write);
                fs.Write(ubtwebappl, 0, length2);
                fs.Close();

            }
            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[FileManager][BuildBtwebImg]", ex);
                throw;
            }
            finally
            {
                // Only the most recent stream is tracked, and each earlier one is closed before fs
                // is reassigned. Closing an already closed FileStream has no effect, so this
                // covers a failure at any step.
                if (fs != null) fs.Close();
            }
        }

        /// <summary>
        ///     distingue il tipo di transazione firmware
        /// </summary>
        /// <remarks>
        /// \bUtilizzare FileManager.GetFirmwareUpdateType invece di questo metodo!
        /// </remarks>
        internal static void EvalFirmwareUpdateType()
        {
            // The type is reset to undefined first, so a TYPE_UPGRADE value other than exactly
            // "INCREMENTAL" or "FULL" leaves it undefined. The match is case-sensitive, and a
            // missing key falls back to "FULL".
            _firmwareUpdateType = FirmwareUpdate.undefined;

            try
            {
                Ini SP_Info_Rel = new Ini(Path.Combine(ProtocolHelper.TmpFrwFolder, InfoRelFirmwareFilename));
                string type = SP_Info_Rel.GetValue("GENERAL", "TYPE_UPGRADE", "FULL");
                switch (type)
                {
                    case "INCREMENTAL":
                        _firmwareUpdateType = FirmwareUpdate.incremental;
                        break;

                    case "FULL":
                        _firmwareUpdateType = FirmwareUpdate.full;
                        break;
                }

            }
            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[CommonProtocolUtility][EvalFirmwareUpdateType]", ex);
                // The original exception is only logged; callers see the single code
                // unvalidServicePackData.
                throw new BTException((int)ErrorCodes.unvalidServicePackData, "");
            }
        }

        /// <summary>
        ///     estrae i dati dal file Info-Rel.txt
        /// </summary>
        /// <see cref="Exceptions.ErrorCodes.unvalidServicePackData"/>
        internal static void GetInfoRelData()
        {
            try
            {
                Ini SP_Info_Rel = new Ini(Path.Combine(ProtocolHelper.TmpFrwFolder, InfoRelFirmwareFilename));

                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ricerca GENERAL/MACHINE...");
                // The values are assigned one by one, so a failure partway leaves the earlier
                // properties updated and the later ones holding their old values.
                Sp_machine = SP_Info_Rel.GetValue("GENERAL", "MACHINE").ToString();
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ...ok = {0}", Sp_machine);

                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ricerca GENERAL/START_FLASH_FW...");
                Start_flash_unprotect = SP_Info_Rel.GetValue("GENERAL", "START_FLASH_FW").ToString();
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ...ok = {0}", Start_flash_unprotect);

                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ricerca GENERAL/END_FLASH_UNPROTECT...");
                End_flash_unprotect = SP_Info_Rel.GetValue("GENERAL", "END_FLASH_UNPROTECT").ToString();
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ...ok = {0}", End_flash_unprotect);

                #region legati alla capacita di memoria flash

                // These sections depend on FlashMem, which must already hold the device's flash
                // size. With the default 0, the lookups use sections such as "btweb_appl_UMAP0".
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ricerca kernel_UMAP" + FlashMem + "/offset ...");
                Kernel_offset = SP_Info_Rel.GetValue("kernel_UMAP" + FlashMem, "offset").ToString();
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ...ok = {0}", Kernel_offset);

                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ricerca btweb_appl_UMAP" + FlashMem + "/offset ...");
                Btwebappl_offset = SP_Info_Rel.GetValue("btweb_appl_UMAP" + FlashMem, "offset").ToString();
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ...ok = {0}", Btwebappl_offset);

                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ricerca btweb_only_UMAP" + FlashMem + "/offset ...");
                Btwebonly_offset = SP_Info_Rel.GetValue("btweb_only_UMAP" + FlashMem, "offset").ToString();
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ...ok = {0}", Btwebonly_offset);

                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ricerca btweb_appl_copy_UMAP" + FlashMem + "/offset ...");
                Btwebapplcopy_offset = SP_Info_Rel.GetValue("btweb_appl_copy_UMAP" + FlashMem, "offset").ToString();
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ...ok = {0}", Btwebapplcopy_offset);

                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ricerca btweb_ext_UMAP" +  FlashMem + "/offset ...");
                ExtraImg_offset = SP_Info_Rel.GetValue("btweb_ext_UMAP" + FlashMem, "offset").ToString();
                ProtocolHelper.MyLogger.Log("[CommonProtocolUtility][GetInfoRelData] ...ok = {0}", ExtraImg_offset);
#endregion

            }
            catch (Exception ex)
            {
                ProtocolHelper.MyLogger.LogException("[CommonProtocolUtility][GetInfoRelData]", ex);
                // Every failure, including a missing entry, becomes unvalidServicePackData. The detail
                // appears only in the log.
                throw new BTException((int)ErrorCodes.unvalidServicePackData, "");
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Results of CompareVersions. noDownloadRequired is never returned by CompareVersions.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        internal enum CheckResult
        {
            undefined = -1,
            gt = 0,
            lt = 1,
            eq = 2,
            eq_downgrade = 3,
            noDownloadRequired = 4
        }

        /// <summary>
        /// Set by EvalFirmwareUpdateType from the TYPE_UPGRADE key. It stays undefined for
        /// unrecognised values.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        internal enum FirmwareUpdate
        {
            undefined = -1,
            incremental = 0,
            full = 1
        }

        /// <summary>
        /// Selects the parts CompareVersions looks at: v compares the major part, vr the major and
        /// release, vrb all parts, and vrb_downgradeCheck the three-part downgrade logic.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        public enum PrecisionRequired
        {
            v = 0,
            vr = 1,
            vrb = 2,
            vrb_downgradeCheck = 3
        }

        /// <summary>
        /// Explicit numeric values, so casting a member to int gives exactly the number listed.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        internal enum TransferType
        {
            undefined = -1,
            firmwareUpdate_incremental = 0,
            firmwareUpdate_full_Bootloader = 1,
            firmwareUpdate_full_Kernel = 2,
            uploadConfiguration = 3,
            downloadConfiguration = 4,
            requestSystemInfo = 5,
            downloadExtra = 7,
            enableLogging = 8,
            uploadExtra = 9,
            firmwareUpdate_recovery = 10,
            firmwareUpdate_full_Ethernet = 11,
            requestExtraInfo = 12,
            requestSystemInfoExtended = 13
        }
    }
}
