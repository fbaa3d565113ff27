/*
 * Builds framed command strings for a serial device and decodes the device's reply strings into
 * fields that callers read through getters. A command is ":" plus a code, optionally followed by
 * "*"-separated arguments, a "^" and a checksum, and ends with "\r". BuildCommand assembles these
 * frames and BuildCHK computes the checksum. The constructor parses at once: Parse strips any ACK
 * frame, checks the checksum over the span from ":" to "^", dispatches on the leading code and
 * stores only the fields that reply carries. Fields a reply does not carry keep their earlier
 * values. Exceptions outside the device-status block are logged and rethrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.IO.Ports;
using System.Timers;



using calravia.common.Logging;
using calravia.common.Exceptions;



namespace calravia.DrariVel
{
    /// <summary>
    /// ComVisible(false) keeps this type out of COM exposure even if the assembly is marked
    /// COM-visible.
    /// </summary>
    [
        ComVisible(false)
    ]
    internal class USBSerialCommandParser
    {
        // COSTANTI
        public const String Command_Start = ":";
        /// <summary>
        /// Together with Command_Start this frames every command built below; ACK and NACK are
        /// already complete frames and are returned unchanged.
        /// </summary>
        public const String Command_End = "\r";
        /// <summary>
        /// Parse removes every occurrence of ACK before locating the reply, so an acknowledgement
        /// that precedes the reply in the same string does not supply the ':' taken as the reply
        /// start.
        /// </summary>
        public const String ACK = ":)\r";
        public const String NACK = ":(\r";

        // CODE
        public const String Code_SystemInfo = "00";
        /// <summary>
        /// Parse can match only two-character codes because it cuts the leading field to its first
        /// two characters; it decodes 00, 02, 03, 30, 40, 50, 51 and 69 and stores nothing for
        /// other codes.
        /// </summary>
        public const String Code_ExtendedObjectModel = "02";
        public const String Code_ExtraInfoExtended = "03";
        public const String Code_KernelInfo = "30";
        public const String Code_DateTime = "31";
        public const String Code_UUENCODE_DATA_INFO = "40";
        public const String Code_RI = "50";
        public const String Code_EI = "51";
        public const String Code_StartUpload = "97";
        public const String Code_StartDownload = "98";
        public const String Code_StartUpdFwIncr = "94";
        public const String Code_StartUpdFwFull_Kernel = "99";
        public const String Code_EnableTelnet = "69";
        public const String Code_DisableTelnet = "70";
        /// <summary>
        /// Three-character codes such as this one are only sent; in a reply, "101" would be cut to
        /// "10" by Parse's code selector.
        /// </summary>
        public const String Code_StartDownloadExtra = "101";
        public const String Code_StartUploadExtra = "102";
        public const String Code_StartUpdRecovery = "103";
        public const String Code_AskRestartApp = "10";
        public const String Code_InvalidateKernel = "12";

        // TIPO RICHIESTA AGGIORNAMENTO
        public static String CD_RI_UPDATE_FRW_TYPE = "1";
        public static String CD_RI_UPDATE_SP_TYPE = "2";

        // TIPO RISULTATO ELABORAZIONE
        public static String CD_ERROR_EI_KO = "0";
        /// <summary>
        /// sendFileTransferResult sends CD_ERROR_EI_OK when it gets no arguments and CD_ERROR_EI_KO
        /// plus an error code otherwise; these are static fields, not constants, so reassigning
        /// them changes every later command.
        /// </summary>
        public static String CD_ERROR_EI_OK = "1";

        // INDICHIARE IL TIPO DI COMANDO INVIATO ALL'ESU
        internal enum USBSerialCommand
        {
            /// <summary>
            /// In BuildCommand the value only selects a branch; undefined, like any value without a
            /// case, makes BuildCommand return an empty string.
            /// </summary>
            undefined = -1,
            ack,
            nack,
            reqSystemInfoInSession,
            reqExtraInfoInSession,
            reqSystemInfoStandalone,
            reqKernelInfo,
            reqStartUpdateFwIncr,
            reqStartUpdateFwFull,
            reqStartDownload,
            reqStartDownloadExtra,
            reqStartUpload,
            setDateTime,
            reqSendConf,
            sendUUEncodedDataInfo,
            reqEnableTelnet,
            reqDisableTelnet,
            reqStartUploadExtra,
            reqStartUpdateRecovery,
            sendFileTransferResult,
            askRestartApp,
            reqExtraInfoStandalone,
            invalidateKernel,
            reqExtendedObjectModel,
            reqExtraInfoExtended
        }

        /// <summary>
        /// Raw reply given to the constructor; later Parse calls neither read nor update it.
        /// </summary>
        private String _data;



        private bool _checkSumOk;
        /// <summary>
        /// Result of the last Parse: whether the two characters after '^' equal the recomputed
        /// checksum. The setter lets callers overwrite it.
        /// </summary>
        internal bool CheckSumOk
        {
            get { return _checkSumOk; }
            set { _checkSumOk = value; }
        }

        /// <summary>
        /// Set only from system-info replies with more than 13 fields (max size) and from code 03
        /// replies (size); 0 on a new instance otherwise.
        /// </summary>
        private int _extraMaxSize;
        private int _extraSize;

        /// <summary>
        /// Firmware and PIC version come from system-info (code 00) replies; the device code comes
        /// from code 00 or code 02 replies, esthetic and brand from code 02.
        /// </summary>
        private string _deviceFwVersion;
        private string _deviceFwRelease;
        private string _deviceFwBuild;
        private int _deviceCode;
        private string _esthetic;
        private string _brand;
        private string _picVersion;
        /// <summary>
        /// Updated only when field 8 of a system-info reply parses to a value other than -1.
        /// </summary>
        private int _maxUploadSize;

        /// <summary>
        /// The MAC comes from a system-info reply, the extra file length from field 1 of a code 40
        /// reply.
        /// </summary>
        private string _macAddress;
        private string _extraFileLen;

        /// <summary>
        /// Both come from the device-status field of a system-info reply; a missing or malformed
        /// field leaves them as they were.
        /// </summary>
        private ProtocolHelper.DeviceStatus _deviceStatus;
        private string _corruptedExtraDirs;

        /// <summary>
        /// The two EI values come from code 51 replies, the two version strings from code 30
        /// replies, and the three received-file values from fields 3 to 5 of code 50 replies.
        /// </summary>
        private int _eiResult;
        private int _eiErrorCode;
        private string _deviceKernelVersion;
        private string _deviceEtlinuxVersion;
        private string _receivedFileChecksum;
        private string _receivedFileLen;
        private string _receivedFilePwd;

        /// <summary>
        /// The extra identity fields are filled only by system-info replies with more than 13
        /// fields, from fields 9 to 12; on a new instance they stay null otherwise.
        /// </summary>
        private string _extraID;
        internal string GetExtraID
        {
            get { return _extraID; }
        }

        private string _extraVersion;
        internal string GetExtraVersion
        {
            get { return _extraVersion; }
        }
        private string _extraRelease;
        internal string GetExtraRelease
        {
            get { return _extraRelease; }
        }
        private string _extraBuild;
        internal string GetExtraBuild
        {
            get { return _extraBuild; }
        }
        internal int GetExtraMaxSize
        {
            get { return _extraMaxSize; }
        }
        internal int GetExtraSize
        {
            get { return _extraSize; }
        }

        public ProtocolHelper.DeviceStatus DeviceStatus
        {
            get { return _deviceStatus; }
        }

        public string CorruptedExtraDirs
        {
            get { return _corruptedExtraDirs; }
        }

        /// <summary>
        /// Set from fields 1 and 2 of a code 69 reply.
        /// </summary>
        private string _ipAddress;
        private string _mask;

        /// <summary>
        /// If Parse throws, the exception leaves the constructor and no instance is returned.
        /// </summary>
        internal USBSerialCommandParser(String data)
        {
            _data = data;
            Parse(_data);
        }

        /// <summary>
        /// Can be called again on an existing instance; each call recomputes CheckSumOk and
        /// overwrites only the fields its reply carries. Fields assigned before a failure keep
        /// their new values.
        /// </summary>
        internal void Parse(String data)
        {
            try
            {
                // Replace removes every ACK frame anywhere in the string, not only a leading one.
                data = data.Replace(ACK, "");

                // Reads the two characters after the first '^'. With no '^', IndexOf gives -1 and
                // this reads the first two characters, but the Substring below then gets a
                // negative length and throws; a '^' among the last two characters makes this call
                // throw.
                String extractedChk = data.Substring(data.IndexOf('^') + 1, 2).Trim();
                // The first ':' left after ACK removal marks the reply start; with no ':' the next
                // Substring throws.
                int posOfCarRitorno = data.IndexOf(':');
                // The checked span runs from ':' up to but not including '^', the same span
                // BuildCommand passes to BuildCHK, e.g. ':00*0' for the frame ':00*0^20\r'.
                String stream = data.Substring(posOfCarRitorno, data.IndexOf('^') - posOfCarRitorno);
                String calculatedChk = BuildCHK(stream).Trim();
                // A mismatch only clears CheckSumOk; parsing continues and fields are still
                // stored, so callers must test CheckSumOk themselves.
                _checkSumOk = extractedChk.Equals(calculatedChk);

                // From here data holds only the checked span, so '^', the checksum and '\r' never
                // reach the field splitting below.
                data = data.Substring(posOfCarRitorno, data.IndexOf('^') - posOfCarRitorno);


                // The selector is the first '*'-field with ':' removed. If it is longer than two
                // characters, CRLF is removed and its first two characters are used, so ':00*...'
                // selects '00' and a leading field '0012' also selects '00'.
                switch (data.Split('*')[0].Replace(":", "").Length > 2 ? data.Split('*')[0].Replace(":", "").Replace("\r\n", "").Substring(0, 2) : data.Split('*')[0].Replace(":", ""))
                {
                    case Code_SystemInfo:
                        {
                            // Replies with 14 or more fields carry the extra block in fields 9 to
                            // 13, which moves MAC and device status from fields 9 and 10 to fields
                            // 14 and 15.
                            bool extraSupported = data.Split('*').Length > 13;

                            String fwVersionFromESU = data.Split('*')[1];
                            String fwReleaseFromESU = data.Split('*')[2];
                            // Exactly four fields (code, version, release, device code) mean there
                            // is no build number, so the build is reported as '0'; with five or
                            // more, field 4 is the build.
                            if (data.Split('*').Length > 4)
                            {
                                String fwBuildFromESU = data.Split('*')[4];
                                _deviceFwVersion = fwVersionFromESU;
                                _deviceFwRelease = fwReleaseFromESU;
                                _deviceFwBuild = fwBuildFromESU;
                            }
                            else
                            {
                                _deviceFwVersion = fwVersionFromESU;
                                _deviceFwRelease = fwReleaseFromESU;
                                _deviceFwBuild = "0";
                            }


                            // int.Parse throws on a non-numeric device code, which reaches the
                            // outer catch and is rethrown.
                            _deviceCode = int.Parse(data.Split('*')[3]);

                            // Shorter replies stop here and leave the PIC version and everything
                            // after it untouched.
                            if (data.Split('*').Length < 8)
                                break;

                            // The PIC version is built from fields 5, 6 and 7 in order, each value
                            // prefixed to the earlier text, and stops at the first field that is
                            // non-numeric or -1. Example: 3, 2, 1 gives 'HW 3', then '2 - HW 3',
                            // then '1.2 - HW 3'; 3, -1 gives 'HW 3'.
                            _picVersion = "N.D.";
                            int value;
                            if (int.TryParse(data.Split('*')[5], out value))
                            {
                                if (value != -1)
                                {
                                    _picVersion = "HW " + value;
                                    String minor = data.Split('*')[6];
                                    if (int.TryParse(minor, out value))
                                    {
                                        if (value != -1)
                                        {
                                            _picVersion = value + " - " + _picVersion;
                                            String calibration = data.Split('*')[7];
                                            if (int.TryParse(calibration, out value))
                                            {
                                                if (value != -1)
                                                {
                                                    _picVersion = value + "." + _picVersion;
                                                    ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] _picVersion={0}", _picVersion);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Replies that end after the PIC version keep the earlier upload size,
                            // MAC and status.
                            if (data.Split('*').Length < 9)
                                break;

                            // A non-numeric or -1 upload size keeps the earlier value.
                            if (int.TryParse(data.Split('*')[8], out value))
                            {
                                if (value != -1)
                                {
                                    _maxUploadSize = value;
                                    ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] _maxUploadSize={0}", _maxUploadSize);
                                }
                            }

                            // Fields 9 to 12 are stored as text; field 13 becomes the extra max
                            // size only when it is numeric and not -1.
                            if (extraSupported)
                            {
                                ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] gestione extra...");
                                _extraID = data.Split('*')[9];
                                ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] ID extra={0}", _extraID);
                                _extraVersion = data.Split('*')[10];
                                ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] extra release={0}", _extraVersion);
                                _extraRelease = data.Split('*')[11];
                                ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] extra build={0}", _extraRelease);
                                _extraBuild = data.Split('*')[12];
                                ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] extra size={0}", _extraBuild);

                                if (int.TryParse(data.Split('*')[13], out value))
                                {
                                    if (value != -1)
                                    {
                                        _extraMaxSize = value;
                                        ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] extra max size={0}", _extraMaxSize);
                                    }
                                }
                            }

                            var split = data.Split('*');
                            // The MAC is taken as text without checks; if the reply has no field
                            // at this index, indexing throws to the outer catch.
                            _macAddress = split[extraSupported ? 14 : 9];
                            ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] mac address={0}", _macAddress);

                            // Unlike the rest of Parse, failures here are swallowed: a missing
                            // status field or a non-numeric first part leaves _deviceStatus and
                            // _corruptedExtraDirs unchanged, and Parse still succeeds.
                            try
                            {
                                var split2 = data.Split('*');
                                String deviceStatus = split2[extraSupported ? 15 : 10];
                                String[] split3 = deviceStatus.Split('#');
                                // The cast accepts any integer, including ones that match no
                                // DeviceStatus member.
                                _deviceStatus = (ProtocolHelper.DeviceStatus)Int32.Parse(split3[0]);

                                // With a '#', the text after the first two characters of the field
                                // is kept, e.g. '3#dirA#dirB' gives status 3 and 'dirA#dirB'.
                                if (split3.Length > 1)
                                    _corruptedExtraDirs = deviceStatus.Substring(2);

                                ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] device status={0}", (int)_deviceStatus);
                            }
                            catch { }
                        }
                        break;

                    case Code_ExtendedObjectModel:
                        {
                            // TryParse sets _deviceCode to 0 when field 1 is not numeric,
                            // replacing any code taken from a system-info reply.
                            int.TryParse(data.Split('*')[1], out _deviceCode);
                            ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] device code: {0}", _deviceCode);

                            // Fields 2 and 3 must exist; a shorter reply throws to the outer
                            // catch.
                            _esthetic = data.Split('*')[2];
                            ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] esthetic: {0}", _esthetic);

                            _brand = data.Split('*')[3];
                            ProtocolHelper.MyLogger.Log("[BTSerialCommandParser][Parse] brand: {0}", _brand);
                        }
                        break;

                    case Code_ExtraInfoExtended:
                        {
                            // Field 1 must be an integer; Int32.Parse throws otherwise.
                            _extraSize = Int32.Parse(data.Split('*')[1]);
                        }
                        break;

                    case Code_KernelInfo:
                        {
                            // KERNEL
                            String fwVersionFromESU = data.Split('*')[1];
                            String fwReleaseFromESU = data.Split('*')[2];
                            String fwBuildFromESU = data.Split('*')[3];
                            // Fields 1 to 3 and 4 to 6 are joined with dots, e.g.
                            // ':30*2*6*32*1*0*5' gives '2.6.32' for the kernel and '1.0.5' for the
                            // second version.
                            _deviceKernelVersion = fwVersionFromESU + "." + fwReleaseFromESU + "." + fwBuildFromESU;

                            // ETLINUX
                            fwVersionFromESU = data.Split('*')[4];
                            fwReleaseFromESU = data.Split('*')[5];
                            fwBuildFromESU = data.Split('*')[6];
                            _deviceEtlinuxVersion = fwVersionFromESU + "." + fwReleaseFromESU + "." + fwBuildFromESU;
                        }
                        break;

                    case Code_EI:
                        {
                            // Field 1 is the result; it matches the ':51*1' and ':51*0*code' forms
                            // that sendFileTransferResult builds.
                            _eiResult = int.Parse(data.Split('*')[1]);

                            // The error code is read only when there are exactly three fields;
                            // otherwise it keeps its earlier value, 0 on a new instance.
                            if (data.Split('*').Length != 3)
                                break;

                            _eiErrorCode = int.Parse(data.Split('*')[2]);
                        }
                        break;

                    case Code_RI:
                        {
                            // Fields 1 and 2 are not stored; fields 3 to 5 are trimmed of
                            // surrounding whitespace.
                            _receivedFilePwd = data.Split('*')[3].Trim();
                            _receivedFileChecksum = data.Split('*')[4].Trim();
                            _receivedFileLen = data.Split('*')[5].Trim();
                        }
                        break;

                    case Code_UUENCODE_DATA_INFO:
                        // Kept as text with no numeric check.
                        _extraFileLen = data.Split('*')[1];
                        break;

                    case USBSerialCommandParser.Code_EnableTelnet:
                        // Both values are stored as text without validation.
                        _ipAddress = data.Split('*')[1];
                        _mask = data.Split('*')[2];
                        break;
                }
            }
            catch (Exception ex)
            {
                ((Logger)ProtocolHelper.MyLogger).LogException("[BTSerialCommandParser][Parse]", ex);
                // 'throw;' rethrows the same exception with its original stack trace after it has
                // been logged.
                throw;
            }
        }

        internal string GetDeviceFwVersion()
        {
            return _deviceFwVersion;
        }

        internal string GetDeviceFwRelease()
        {
            return _deviceFwRelease;
        }

        /// <summary>
        /// '0' when the system-info reply had exactly four fields.
        /// </summary>
        internal string GetDeviceFwBuild()
        {
            return _deviceFwBuild;
        }

        /// <summary>
        /// Set by whichever code 00 or code 02 reply was parsed last.
        /// </summary>
        internal int GetDeviceCode()
        {
            return _deviceCode;
        }

        internal string GetBrand()
        {
            return _brand;
        }

        internal string GetEstethic()
        {
            return _esthetic;
        }

        /// <summary>
        /// 'N.D.' when field 5 was not a usable number; null when no system-info reply reached
        /// field 5.
        /// </summary>
        internal string GetPICVersion()
        {
            return _picVersion;
        }

        /// <summary>
        /// 0 unless a system-info reply carried a usable field 8.
        /// </summary>
        internal int GetMaxUploadSize()
        {
            return _maxUploadSize;
        }

        internal int GetEiResult()
        {
            return _eiResult;
        }

        /// <summary>
        /// Set only when the code 51 reply had exactly three fields.
        /// </summary>
        internal int GetEiErrorCode()
        {
            return _eiErrorCode;
        }

        internal string GetDeviceKernelVersion()
        {
            return _deviceKernelVersion;
        }

        internal string GetDeviceEtlinuxVersion()
        {
            return _deviceEtlinuxVersion;
        }

        internal string GetReceivedFileChecksum()
        {
            return _receivedFileChecksum;
        }

        internal string GetReceivedFilePassword()
        {
            return _receivedFilePwd;
        }

        internal string GetReceivedFileLen()
        {
            return _receivedFileLen;
        }

        internal string GetExtraFileLen()
        {
            return _extraFileLen;
        }

        internal string GetMACAddress()
        {
            return _macAddress;
        }

        internal string GetIPAddress()
        {
            return _ipAddress;
        }

        internal string GetMask()
        {
            return _mask;
        }

        /// <summary>
        /// For commands without arguments; a command that reads args, such as setDateTime, throws
        /// NullReferenceException here.
        /// </summary>
        internal static String BuildCommand(USBSerialCommand command)
        {
            return BuildCommand(command, null);
        }

        /// <summary>
        /// Returns the full frame, ready to send. Checksummed commands take the form
        /// ':code*payload^CK\r', where CK is BuildCHK over everything before '^'; the rest are
        /// ':code...\r' without a checksum. setDateTime and the three extra-info commands need one
        /// argument, sendUUEncodedDataInfo two, reqSendConf five; fewer throw
        /// IndexOutOfRangeException. Arguments are inserted as given, without escaping '*' or '^'.
        /// </summary>
        internal static String BuildCommand(USBSerialCommand command, String[] args)
        {
            String cmd = String.Empty;

            String chk = String.Empty;

            switch (command)
            {
                case USBSerialCommand.ack:
                    {
                        return ACK;
                    }

                case USBSerialCommand.nack:
                    {
                        return NACK;
                    }

                case USBSerialCommand.reqSystemInfoInSession:
                    {
                        // ':00*0' has checksum '20' (0x3A^0x30^0x30^0x2A^0x30 = 0x20), which gives
                        // ':00*0^20\r'.
                        cmd = Command_Start + Code_SystemInfo + "*0";
                        chk = BuildCHK(cmd);
                        cmd += "^" + chk + Command_End;
                    }
                    break;

                case USBSerialCommand.reqSystemInfoStandalone:
                    {
                        // Same code 00, but without the '*0' field and without a checksum.
                        cmd = Command_Start + Code_SystemInfo + Command_End;
                    }
                    break;

                case USBSerialCommand.reqKernelInfo:
                    {
                        cmd = Command_Start + Code_KernelInfo + "*0";
                        chk = BuildCHK(cmd);
                        cmd += "^" + chk + Command_End;
                    }
                    break;

                case USBSerialCommand.reqStartUpdateFwIncr:
                    {
                        cmd = Command_Start + Code_StartUpdFwIncr + Command_End;
                    }
                    break;

                case USBSerialCommand.reqStartUpdateFwFull:
                    {
                        cmd = Command_Start + Code_StartUpdFwFull_Kernel + Command_End;
                    }
                    break;

                case USBSerialCommand.reqStartDownload:
                    {
                        cmd = Command_Start + Code_StartDownload + Command_End;
                    }
                    break;

                case USBSerialCommand.reqStartDownloadExtra:
                    {
                        cmd = Command_Start + Code_StartDownloadExtra + Command_End;
                    }
                    break;

                case USBSerialCommand.reqStartUpload:
                    {
                        cmd = Command_Start + Code_StartUpload + Command_End;
                    }
                    break;

                case USBSerialCommand.setDateTime:
                    {
                        cmd = Command_Start + Code_DateTime + "*" + args[0];
                        chk = BuildCHK(cmd);
                        cmd += "^" + chk + Command_End;
                    }
                    break;

                case USBSerialCommand.reqSendConf:
                    {
                        // The five arguments become fields 1 to 5 after code 50.
                        cmd = Command_Start + Code_RI + "*" + args[0] + "*" + args[1] + "*" + args[2] + "*" + args[3] + "*" + args[4];
                        chk = BuildCHK(cmd);
                        cmd += "^" + chk + Command_End;
                    }
                    break;

                case USBSerialCommand.sendUUEncodedDataInfo:
                    {
                        cmd = Command_Start + Code_UUENCODE_DATA_INFO + "*" + args[0] + "*" + args[1];
                        
                        chk = BuildCHK(cmd);
                        cmd += "^" + chk + Command_End;
                    }
                    break;
                case USBSerialCommand.reqEnableTelnet:
                    {
                        cmd = Command_Start + Code_EnableTelnet + Command_End;
                    }
                    break;
                case USBSerialCommand.reqDisableTelnet:
                    {
                        cmd = Command_Start + Code_DisableTelnet + Command_End;
                    }
                    break;
                case USBSerialCommand.reqExtraInfoInSession:
                    {
                        // richiede extra info senza terminare la sessione
                        cmd = Command_Start + Code_SystemInfo + "*2*" + args[0];
                        // Same code as reqSystemInfoInSession with a '2' field and an argument,
                        // checksummed; the standalone variant below sends the same text with no
                        // checksum.
                        chk = BuildCHK(cmd);
                        cmd += "^" + chk + Command_End;
                    }
                    break;
                case USBSerialCommand.reqExtraInfoStandalone:
                    {
                        cmd = Command_Start + Code_SystemInfo + "*2*" + args[0] + Command_End;
                    }
                    break;
                case USBSerialCommand.reqStartUploadExtra:
                    {
                        // start upload configurazioni extra
                        cmd = Command_Start + Code_StartUploadExtra + Command_End;
                    }
                    break;
                case USBSerialCommand.reqStartUpdateRecovery:
                    {
                        cmd = Command_Start + Code_StartUpdRecovery + Command_End;
                    }
                    break;
                case USBSerialCommand.sendFileTransferResult:
                    {
                        // No arguments means success, ':51*1'; otherwise ':51*0*' plus args[0],
                        // and further arguments are ignored. Example: args {"7"} gives ':51*0*7'
                        // before the checksum.
                        if (args == null || args.Length == 0)
                            cmd = Command_Start + Code_EI + "*" + CD_ERROR_EI_OK;
                        else
                            cmd = Command_Start + Code_EI + "*" + CD_ERROR_EI_KO + "*" + args[0];
                        chk = BuildCHK(cmd);
                        cmd += "^" + chk + Command_End;
                    }
                    break;
                case USBSerialCommand.askRestartApp:
                    {
                        cmd = Command_Start + Code_AskRestartApp + Command_End;
                    }
                    break;
                case USBSerialCommand.invalidateKernel:
                    {
                        cmd = Command_Start + Code_InvalidateKernel + Command_End;
                    }
                    break;

                case USBSerialCommand.reqExtendedObjectModel:
                    {
                        cmd = Command_Start + Code_ExtendedObjectModel + Command_End;
                    }
                    break;

                case USBSerialCommand.reqExtraInfoExtended:
                    {
                        // Sent without a checksum; a code 03 reply is parsed into the extra size.
                        cmd = Command_Start + Code_ExtraInfoExtended + "*1*" + args[0] + Command_End;
                    }
                    break;

                // undefined and any unlisted value end here and yield an empty string.
                default:
                    break;
            }

            return cmd;
        }


        /// <summary>
        /// Returns the high nibble of the XOR as a decimal number followed by the low nibble as one
        /// uppercase hex digit.
        /// </summary>
        internal static String BuildCHK(String bufferIn)
        {
            /*
            ____________________________________________________________________
            CALCOLO CHECK-SUM
            Il check-sum è calcolato facendo lo XOR di tutti i caratteri del comando.
            ____________________________________________________________________
            */
            char ptr;
            // The int accumulator takes each char widened to its UTF-16 code.
            int snXor = 0;

            for (int i = 0; i < bufferIn.Length; i++)
            {
                ptr = bufferIn[i];
                snXor ^= ptr;
            }
            // Example: XOR 0x20 = 32 gives '2' + '0' = '20'; XOR 5 gives '05'. For ASCII input the
            // XOR stays below 128, so the high nibble is 0 to 7 and the result is two characters,
            // the same as two hex digits.
            return Convert.ToString(snXor / 16) + (snXor & 15).ToString("X");
        }


    }



}
