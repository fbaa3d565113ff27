/*
 * Drives a device's U-Boot bootloader through a CommunicationManager: each text command is
 * written, the reply is read until expected markers appear, and failures are retried and mapped to
 * BTException error codes. QueryDevice handles every text command, and UpdateFrwBootloader and
 * ExecuteUbootCommands chain it into two flows. The firmware flow lifts flash protection, checks
 * the machine name and erases a range. Then, for each of four files, it loads the file into RAM by
 * YModem, checks a CRC32 against the local file, copies RAM to flash, and finally resets. The
 * command flow sends stop until the prompt appears, optionally checks the machine, sends the
 * caller's commands, saves the environment, reads each variable back and resets. Shared state
 * lives in static fields of CommonProtocolUtility and ProtocolHelper, and progress goes through
 * ProtocolHelper.CallReportProgressSynch.
 */
#region Using

using System;
using System.Threading;
using calravia.common.Exceptions;
using System.IO;
using calravia.common.Logging;
using System.Globalization;
using Vbaccelerator.Components.Algorithms;

#endregion

namespace calravia.DrariVel
{

    /// <summary>
    /// Has only static members and keeps no state of its own; ComVisible(false) keeps it out of COM
    /// exposure. What it learns, the flash size and the firmware-update flag, is written into
    /// CommonProtocolUtility fields.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    internal class UBootProtocolUtility
    {

        #region METODI

        /// <summary>
        /// Selects which command QueryDevice builds, which reply markers it waits for and how it
        /// checks the reply; the explicit values match the numbers in the trailing comments.
        /// </summary>
        public enum DeviceCheckType
        {
            /// <summary>
            /// On the last failed attempt QueryDevice returns false for this member instead of
            /// throwing.
            /// </summary>
            sendRebootCmd = 0, //0
            /// <summary>
            /// Written once with no reply read; QueryDevice returns true right after the write.
            /// </summary>
            sendResetCmd = 1, //1
            /// <summary>
            /// Sends nothing: QueryDevice only reads, for up to 120 s, until the "autoboot" marker
            /// arrives.
            /// </summary>
            waitUbootInitialization = 2, //2
            sendStop = 3, //3
            sendMachineAliasCmd = 4, //4
            sendEraseRangeCmd = 5, //5
            sendEraseWithLengthCmd = 6, //6
            sendFileToRam = 7, //7
            sendChecksumCmd = 8, //8
            sendRamFlashCopyCmd = 9, //9
            sendHelpCmd = 10, //10
            /// <summary>
            /// The only member whose text comes from the caller (args[0]) and whose reply markers
            /// are the caller's expectedData.
            /// </summary>
            sendGenericCommand = 11, //11
            saveEnvUBoot = 12, //12
            sendProtectAllOff = 13, //13
        };

        /// <summary>
        /// Query the device
        /// </summary>
        internal static bool QueryDevice(CommunicationManager commManager, CommonProtocolUtility.TransferType transferType, DeviceCheckType deviceCheckType, int maxRetry, out object returnVal)
        {
            // Shortcut with no arguments: the ACK string becomes expectedData and args is null. It
            // therefore fits only members that do not read args, which rules out the erase,
            // checksum, copy and generic ones.
            return QueryDevice(commManager, transferType, deviceCheckType, new [] {commManager.GetACK()}, null, maxRetry, out returnVal);
        }

        /// <summary>
        /// Query the device
        /// </summary>
        internal static bool QueryDevice(CommunicationManager commManager, CommonProtocolUtility.TransferType transferType, DeviceCheckType deviceCheckType, string[] args, int maxRetry, out object returnVal)
        {
            // Passes args through with the ACK string as expectedData. The erase, checksum and
            // copy members read args here, while sendMachineAliasCmd would compare against the ACK
            // string and sendGenericCommand would wait for it.
            return QueryDevice(commManager, transferType, deviceCheckType, new [] { commManager.GetACK() }, args,  maxRetry, out returnVal);
        }
        
        /// <summary>
        /// Query the device
        /// </summary>
        internal static bool QueryDevice(CommunicationManager commManager, CommonProtocolUtility.TransferType transferType, DeviceCheckType deviceCheckType, string[] expectedData,  string[] args, int maxRetry, out object returnVal)
        {
            // Core of every command. Each attempt rebuilds the command, writes it if it is not
            // empty, reads with a per-command timeout and validates the reply. A BTException
            // inside an attempt leads to a pause and a new attempt, and the last attempt's
            // exception escapes. The pause starts at 500 ms and becomes 1000 ms for
            // sendGenericCommand.
            int sleepBetweenCmdRetry = 500; //attesa tra due tentativi consecutivi
            string sdata = string.Empty;
            string bufferRead = string.Empty;
            var bufferExpected = new [] { commManager.GetACK() };
            // sendGenericCommand reads with this default timeout; every other case that reads sets
            // its own.
            int timeout = commManager.GetReadDefaultTimeout();
            // Stays null except for the erase and RAM-to-flash copy commands, which hand
            // commManager.Read a set of progress characters.
            char[] waitAppendChar = null;
            returnVal = null;

            try
            {
                // Attempts are numbered from 1; with maxRetry below 1 nothing is sent and the
                // method returns false.
                for (int i = 1; i <= maxRetry; i++)
                {
                    try
                    {
                        ProtocolHelper.MyLogger.Log("[QueryDevice] invio comando '{0}' - tentativo {1}/{2}", deviceCheckType.ToString(), Convert.ToString(i), Convert.ToString(maxRetry));

                        // Each case sets the command text, the reply markers handed to Read and a
                        // read timeout in milliseconds.
                        switch (deviceCheckType)
                        {
                            case DeviceCheckType.sendProtectAllOff:
                                sdata = "protect off all\r";
                                bufferExpected = new[] { "done" };
                                timeout = 10000;
                                break;
                            case DeviceCheckType.sendRebootCmd:
                                sdata = "reboot\r";
                                bufferExpected = new [] { "autoboot" };
                                timeout = 10000;
                                break;
                            case DeviceCheckType.waitUbootInitialization:
                                sdata = string.Empty;
                                bufferExpected = new [] { "autoboot" };
                                timeout = 120000;
                                break;
                            case DeviceCheckType.sendStop:
                                // Sent without a trailing carriage return, unlike the other
                                // commands. Its 500 ms timeout is short, so ExecuteUbootCommands
                                // gives it 10 attempts.
                                sdata = "stop";
                                bufferExpected = new [] { CommonProtocolUtility.PromptUBoot };
                                timeout = 500;
                                break;
                            case DeviceCheckType.sendMachineAliasCmd:
                                sdata = "printenv MACHINE\r";
                                // Waits for the line that follows MACHINE=; the value itself is
                                // parsed further down.
                                bufferExpected = new[] {"MACHINE=", "\n"};
                                timeout = 5000;
                                break;
                            case DeviceCheckType.sendEraseRangeCmd:
                                // Builds "erase <args[0]> <args[1]>" from the start and end
                                // addresses.
                                sdata = "erase " + args[0] + " " + args[1] + "\r";
                                bufferExpected = new [] { "sectors" };
                                timeout = 25000;
                                waitAppendChar = new [] { '.' };
                                break;
                            case DeviceCheckType.sendEraseWithLengthCmd:
                                // The plus sign marks the second value as a length from args[0]
                                // rather than an end address, e.g. "erase 0x200000 +1A000".
                                sdata = "erase " + args[0] + " +" + args[1] + "\r";
                                bufferExpected = new [] { "sectors" };
                                timeout = 25000;
                                waitAppendChar = new [] { '.' };
                                break;
                            case DeviceCheckType.sendFileToRam:
                                // Starts a YModem receive into RAM at a fixed address; the device
                                // answers with 'C' characters, hence the "CC" marker.
                                sdata = "loady A2000000\r";
                                bufferExpected = new [] { "CC" };
                                timeout = 20000;
                                break;
                            case DeviceCheckType.sendChecksumCmd:
                                // args is {length in hex, local file path, RAM address}; the
                                // device computes the CRC from the RAM address over that length,
                                // and args[1] is only used later for the local CRC. Example:
                                // RamOffset R and length 100000 give "crc32 R 100000".
                                sdata = "crc32 " + args[2] + " " + args[0] + "\r";
                                bufferExpected = new [] { CommonProtocolUtility.CRCResultSymbol, "\n", CommonProtocolUtility.PromptUBoot };
                                timeout = 20000;
                                break;
                            case DeviceCheckType.sendRamFlashCopyCmd:
                                // args is {flash offset, length in hex, RAM address}, giving "cp.b
                                // <RAM> <flash offset> <length>", a byte copy from RAM to flash;
                                // the 180 s timeout allows for large images.
                                sdata = "cp.b " + args[2] + " " + args[0] + " " + args[1] + "\r";
                                bufferExpected = new [] { "done" };
                                timeout = 180000;
                                waitAppendChar = new [] { '-', '\\', '/', '|' };
                                break;
                            case DeviceCheckType.sendHelpCmd:
                                sdata = "help \r";
                                bufferExpected = new [] { CommonProtocolUtility.PromptUBoot };
                                timeout = 5000;
                                break;
                            case DeviceCheckType.sendResetCmd:
                                // The device resets, so nothing is read and the attempt returns
                                // true right after the write.
                                sdata = "re\r";
                                bufferExpected = null; //nn mi aspetto nulla perche schedina resetata
                                break;
                            case DeviceCheckType.saveEnvUBoot:
                                sdata = "save\r";
                                bufferExpected = new [] { CommonProtocolUtility.PromptUBoot };
                                timeout = 15000;
                                break;
                            case DeviceCheckType.sendGenericCommand:
                                // The caller's text is sent as is, with a carriage return
                                // appended.
                                sdata = args[0] + "\r";
                                // Raises the pause between attempts for this call only, since the
                                // variable is local.
                                sleepBetweenCmdRetry = 1000;
                                bufferExpected = expectedData;
                                break;
                        }
                        //se cmd != null invio il comando - se è null non devo invarlo ma devo fare solo la read
                        if (sdata != string.Empty)
                        {
                            ProtocolHelper.MyLogger.Log("[UBootProtocolUtility][QueryDevice] cmd = {0}", sdata);
                            commManager.Write(sdata);
                        }

                        // Only sendResetCmd, or a sendGenericCommand given null expectedData,
                        // reaches here with no markers.
                        if (bufferExpected == null) return true; //nn mi aspetto nulla di ritorno

                        #region read

                        try
                        {
                            // commManager.Read gets the timeout, the markers and the progress
                            // characters; a BTException from it is translated below.
                            bufferRead = commManager.Read(timeout, bufferExpected, null, waitAppendChar);
                        }
                        catch (BTException)
                        {
                            // Each read failure is rethrown with its own error code. The
                            // per-attempt catch then retries it. saveEnvUBoot has no case here, so
                            // a failed read for it moves straight to the next attempt.
                            switch (deviceCheckType)
                            {
                                case DeviceCheckType.sendRebootCmd:
                                    throw new BTException(BTException.ERR_1052_SENDING_REBOOT_CMD, "");

                                case DeviceCheckType.waitUbootInitialization:
                                    throw new BTException(BTException.ERR_1053_WAIT_UBOOT_INITIALIZATION, "");

                                case DeviceCheckType.sendStop:
                                    throw new BTException(BTException.ERR_1054_SENDING_STOP_CMD, "");

                                case DeviceCheckType.sendMachineAliasCmd:
                                    throw new BTException(BTException.ERR_1055_SENDING_MACHINE_ALIAS_CMD, "");

                                case DeviceCheckType.sendEraseRangeCmd:
                                case DeviceCheckType.sendEraseWithLengthCmd:
                                    throw new BTException(BTException.ERR_1056_SENDING_ERASE_CMD, "");

                                case DeviceCheckType.sendFileToRam:
                                    throw new BTException(BTException.ERR_1057_SENDING_FILE_TO_RAM_CMD, "");

                                case DeviceCheckType.sendChecksumCmd:
                                    throw new BTException(BTException.ERR_1058_SENDING_FILE_CHECKSUM_CMD, "");

                                case DeviceCheckType.sendRamFlashCopyCmd:
                                    throw new BTException(BTException.ERR_1059_SENDING_RAM_FLASH_COPY_CMD, "");

                                case DeviceCheckType.sendHelpCmd:
                                    throw new BTException(BTException.ERR_1008_SEND_HELP_CMD, "");

                                case DeviceCheckType.sendResetCmd:
                                    throw new BTException(BTException.ERR_1061_SENDING_RESET_CMD, "");

                                case DeviceCheckType.sendGenericCommand:
                                    throw new BTException(BTException.ERR_1102_SENDING_GENERIC_CMD, "");

                                case DeviceCheckType.sendProtectAllOff:
                                    throw new BTException(BTException.ERR_1123_SENDING_PROTECT_ALL_OFF, "");

                                default:
                                    break;
                            }
                        } //catch

                        // These commands are judged by the read alone: getting here without an
                        // exception counts as success and the reply is not inspected.
                        switch (deviceCheckType)
                        {
                            case DeviceCheckType.sendStop:
                            case DeviceCheckType.sendFileToRam:
                            case DeviceCheckType.sendRamFlashCopyCmd:
                            case DeviceCheckType.sendHelpCmd:
                            case DeviceCheckType.sendGenericCommand:
                            case DeviceCheckType.sendProtectAllOff:
                            case DeviceCheckType.saveEnvUBoot:
                                return true; //nn faccio controlli sul dato letto OK se nn ho avuto exceptioninp precedenti

                            case DeviceCheckType.sendEraseRangeCmd:
                            case DeviceCheckType.sendEraseWithLengthCmd:
                                // Sets the shared CommonProtocolUtility flag as soon as any erase
                                // has been answered.
                                CommonProtocolUtility.FwUpdateHasStarted = true;
                                return true; //nn faccio controlli sul dato letto OK se nn ho avuto exceptioninp precedenti

                            default:
                                break;
                        }

                        #endregion

                        // Only sendRebootCmd, waitUbootInitialization, sendMachineAliasCmd and
                        // sendChecksumCmd get here, and each validates the text that was read.
                        string val = bufferRead;

                        switch (deviceCheckType)
                        {
                            case DeviceCheckType.sendRebootCmd:
                            case DeviceCheckType.waitUbootInitialization:
                                try
                                {
                                    // If the banner has no "Flash:", the switch is left and the
                                    // loop tries again at once with no pause. Once the attempts
                                    // run out, the method returns false.
                                    int ind = val.IndexOf("Flash:");
                                    if (ind != -1)
                                    {
                                        // Skips the label plus one more character, then takes two
                                        // characters. Example: "Flash: 16 MiB" gives "16"; "Flash:
                                        // 8 MiB" gives "8 ", trimmed to "8".
                                        string flashes = val.Substring(ind + ("Flash:").Length + 1, 2).Trim();
                                        // Both 16 and 64 are stored as 32, as the log line
                                        // reports.
                                        if (flashes.Equals("16") || flashes.Equals("64"))
                                        {
                                            ProtocolHelper.MyLogger.Log("-> Gestione mappatura flash a 32Mb (Memoria reale='{0}')", flashes);
                                            flashes = "32";
                                        }
                                        // The parsed size is kept in the shared
                                        // CommonProtocolUtility.FlashMem field.
                                        CommonProtocolUtility.FlashMem = int.Parse(flashes);
                                        ProtocolHelper.MyLogger.Log("Flash size = {0}",
                                                                    CommonProtocolUtility.FlashMem);
                                        return true;
                                    }
                                    break; //continuo a fare cicli di retry nn ho ancora ricevuto la str attesa
                                }
                                catch
                                {
                                    // Any failure while cutting or parsing the size, such as a
                                    // short banner or non-numeric text, becomes ERR_1062. Being a
                                    // BTException, it is caught by the per-attempt handler and
                                    // retried.
                                    throw new BTException(BTException.ERR_1062_MEMORY_SCHED_UNKNOWN, "");
                                }

                            case DeviceCheckType.sendMachineAliasCmd:
                                // Takes the text after the first '=', removes single quotes and
                                // trims. Example: "MACHINE='abc'\n" becomes "abc". A reply with no
                                // '=' throws IndexOutOfRangeException, which is not a BTException,
                                // so it skips the retries and surfaces as ERR_1001.
                                var deviceMachine = val.Split('=')[1];
                                deviceMachine = deviceMachine.Replace("'", "");
                                deviceMachine = deviceMachine.Trim();
                                // expectedData[0] carries the wanted machine name; a match ends
                                // the call with true.
                                bool retCheck = (deviceMachine == expectedData [0]);

                                if (retCheck)
                                    return true;
                                                             
                                // A mismatch throws ERR_1063 when a transfer type is set and
                                // ERR_1103 when it is undefined. Both are BTExceptions, so the
                                // command is sent again until maxRetry is reached.
                                if (transferType != CommonProtocolUtility.TransferType.undefined)
                                    throw new BTException(BTException.ERR_1063_DEVICE_TYPE_NOT_RECASTABLE, "");
                                
                                throw new BTException(BTException.ERR_1103_DEVICE_DOESNT_SUPPORT_SP, "");

                            case DeviceCheckType.sendChecksumCmd:
                                ProtocolHelper.MyLogger.Log("[UBootProtocolUtility] calcolo CRC per Uboot...");
                                // The device CRC starts one character after CRCResultSymbol and is
                                // taken as exactly 8 characters, then upper-cased and trimmed.
                                int crcStart = val.IndexOf(CommonProtocolUtility.CRCResultSymbol) + CommonProtocolUtility.CRCResultSymbol.Length + 1;
                                int length = 8;
                                string deviceCrc = val.Substring(crcStart, length).ToUpper().Trim();
                                ProtocolHelper.MyLogger.Log("[UBootProtocolUtility] device crc = {0}", deviceCrc);

                                var crc32 = new CRC32();
                                string computedCrc;

                                // The local CRC32 covers the whole file at args[1]. ToString("X")
                                // drops leading zeros and PadLeft restores 8 digits, so CRC 0xABC
                                // becomes "00000ABC". A missing file raises a non-BT exception,
                                // which ends the call as ERR_1001 with no retries.
                                using (var fileStream = new FileStream(args[1], FileMode.Open))
                                    computedCrc = crc32.GetCrc32(fileStream).ToString("X").PadLeft(length, '0');

                                ProtocolHelper.MyLogger.Log("[UBootProtocolUtility] computed crc = {0}", computedCrc);
                                if (deviceCrc == computedCrc)
                                {
                                    ProtocolHelper.MyLogger.Log("[UBootProtocolUtility] Checksum OK!");
                                    return true;
                                }

                                ProtocolHelper.MyLogger.Log("[UBootProtocolUtility] Checksum KO!");
                                // A mismatch is retried: the next attempt sends crc32 again and
                                // compares afresh.
                                throw new BTException(BTException.ERR_1022_NOT_MATCHING_CHECKSUM, "");
                        }
                    }
                    catch (BTException bice)
                    {
                        #region catch

                        //Il retry devo farlo sempre tranne in quei casi in cui new.check
                        if (i >= maxRetry)
                        {
                            // On the last attempt a reboot that never succeeded yields false,
                            // while every other command rethrows its BTException.
                            if (deviceCheckType == DeviceCheckType.sendRebootCmd)
                                return false;
                            throw bice;
                        }

                        //Devo aspettare almeno 500ms prima di fare un nuova richiesta
                        DateTime tempoIniziale = DateTime.Now;
                        // Polls DateTime.Now until sleepBetweenCmdRetry milliseconds have passed
                        // since the failure; no pause follows the final attempt.
                        double interval;
                        do
                        {
                            TimeSpan span = DateTime.Now - tempoIniziale;
                            interval = span.TotalMilliseconds;
                        } while (interval < sleepBetweenCmdRetry);

                        #endregion
                    }
                }
            }
            catch (BTException bice1)
            {
                // BTExceptions leaving the retry loop pass through with their own code.
                throw bice1;
            }
            catch (Exception)
            {
                // Any other exception, such as a bad index into args or a file error, is replaced
                // by ERR_1001.
                throw new BTException(BTException.ERR_1001_GENERIC_ERROR, "");
            }
            // Reached when no attempt returned: for reboot or initialization waits that never
            // showed "Flash:", and when maxRetry is below 1.
            return false;
        }

        /// <summary>
        /// Rewrites the flash images in a fixed order. None of the steps used here returns false;
        /// each throws on failure, so the first failing step aborts all later ones.
        /// </summary>
        public static void UpdateFrwBootloader(string servicePackPath, string servicePackPwd, bool openServicePack,
                                               CommunicationManager commManager)
        {
            // Attempt count for most device commands; the range erase uses 2, and loady and the
            // final reset use 1.
            const int maxRetry = 5;
            object returnVal;

            #region prelievo files firmware

            // The service pack is opened only on request. If opening fails, a reset is sent after
            // 1.5 s and the original exception is rethrown.
            if (openServicePack)
                try
                {
                    ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");
                    ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader] apertura firmware ...");
                    ProtocolHelper.OpenServicePack(servicePackPath, servicePackPwd, false);
                    ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader] ... ok");
                }
                catch (Exception ex)
                {
                    Thread.Sleep(1500);
                    QueryDevice(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader, DeviceCheckType.sendResetCmd, null, maxRetry, out returnVal);
                    throw ex;
                }

            #endregion

            #region invio comandi
            
            //sblocco le regioni della memoria flash
            QueryDevice(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader, DeviceCheckType.sendProtectAllOff, null, maxRetry, out returnVal);
            // Called after protection is lifted and before the machine check; the machine name,
            // flash range, partition offsets and file names used below are read from
            // CommonProtocolUtility after it.
            CommonProtocolUtility.GetInfoRelData();

            //Verifiche se Bootloader da aggiornare è corretto utlizzando i comandi UBoot ****************
            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 25, (int)StatusCodes.checkDeviceType, "");

            // Compares the device's MACHINE variable with Sp_machine; because a transfer type is
            // set, a mismatch ends with ERR_1063 after five attempts.
            QueryDevice(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader, DeviceCheckType.sendMachineAliasCmd, new [] { CommonProtocolUtility.Sp_machine }, null, maxRetry, out returnVal);
            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 30, (int)StatusCodes.deviceTypeOK, "");
            ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader] Device type OK");

            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 30, (int)StatusCodes.cancelMem, "");

            ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");
            // Hex end address minus hex start address, both without "0x", divided by 0x20000, plus
            // one. Example: start 0x0 and end 0x3FFFF give 0x3FFFF / 0x20000 = 1, plus one = 2.
            long blocksNumber = (long.Parse(CommonProtocolUtility.End_flash_unprotect.Replace("0x", ""), NumberStyles.HexNumber) - long.Parse(CommonProtocolUtility.Start_flash_unprotect.Replace("0x", ""), NumberStyles.HexNumber)) / 0x20000 + 1;
            Thread.Sleep(1500);
            // Erases from Start_flash_unprotect to End_flash_unprotect with only 2 attempts.
            QueryDevice(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader, DeviceCheckType.sendEraseRangeCmd, new [] { CommonProtocolUtility.Start_flash_unprotect, CommonProtocolUtility.End_flash_unprotect, blocksNumber.ToString() }, 2, out returnVal);
            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 35, (int)StatusCodes.cancelMemOK, "");
            ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader] Memoria cancellata");

            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 35, (int)StatusCodes.sendNewFrw, "");

            // Order matters: index i picks the flash offset in the switch below, and index 2 also
            // gets a second copy.
            string[] fileNames = {
                                     Path.Combine(ProtocolHelper.TmpFrwFolder,CommonProtocolUtility.Firmware_Filename_Uboot_0), 
                                     Path.Combine(ProtocolHelper.TmpFrwFolder,CommonProtocolUtility.Firmware_Filename_1), 
                                     Path.Combine(ProtocolHelper.TmpFrwFolder,CommonProtocolUtility.Firmware_Filename_4), 
                                     Path.Combine(ProtocolHelper.TmpFrwFolder,CommonProtocolUtility.Firmware_Filename_5)  
                                 };
                        
            //copio i files aun file-blocco (x il download) e b-con-offset per il resto delle flash
            for (int i = 0; i < fileNames.Length; i++)
            {
                ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");
                Thread.Sleep(1500);
                var fileToCopyInfo = new FileInfo(fileNames[i]);
                // The length goes to the device as upper-case hex with no prefix, e.g. 1048576
                // bytes becomes "100000"; FileInfo.Length throws if the file is missing.
                long length = fileToCopyInfo.Length;
                var hexLenght = length.ToString("X");

                #region invio file

                // loady gets a single attempt; if "CC" does not arrive, QueryDevice throws and the
                // update stops before the YModem transfer.
                QueryDevice(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader, DeviceCheckType.sendFileToRam, null, 1, out returnVal);

                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 40 + (i * 10), (int)StatusCodes.sendFile, Path.GetFileName(fileNames[i]));
                ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader]  STEP " + (i + 1) + " - invio File: " + Path.GetFileName(fileNames[i]));

                // These calls need commManager to be a SAXCommManager, or an InvalidCastException
                // is thrown. The port number is kept so the port can be reopened after each close.
                int portNum = ((SAXCommManager)commManager).GetOpenedCOMNumber();
                int exec = 0;
                int maxExec = 3;
                bool bDone = false;
                // Up to 3 YModem attempts, each reopening the port, attaching the progress handler
                // and transferring. The finally block always closes the port and detaches the
                // handler, so handlers do not pile up across attempts.
                do
                {
                    Thread.Sleep(1500);
                    exec++;
                    ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader] invio file con yModem tentativo {0}/{1}", exec, maxExec);
                    try
                    {
                        ((SAXCommManager)commManager).ClosePort();
                        ((SAXCommManager)commManager).OpenPort(portNum);
                        ((SAXCommManager)commManager).FileTransferStatusChanged += yModemFileSender_FileTransferStatusChanged;

                        ((SAXCommManager)commManager).TransferFile(fileNames[i]);
                        // Ends the loop; afterwards the port is reopened with the second argument
                        // set to true before the text commands resume.
                        bDone = true;
                    }
                    catch (Exception e1)
                    {
                        // The third failure rethrows the transfer exception and aborts the update;
                        // earlier failures are logged and retried.
                        if (exec >= maxExec)
                        {
                            ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader] errore durante l'invio del file: superato nr max tentativi");
                            throw e1;
                        }
                        ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader] errore durante l'invio del file: retry...");
                    }
                    finally
                    {
                        ((SAXCommManager)commManager).ClosePort();
                        ((SAXCommManager)commManager).FileTransferStatusChanged -= yModemFileSender_FileTransferStatusChanged;
                    }

                } while (!bDone && exec < maxExec);

                ((SAXCommManager)commManager).OpenPort(portNum, true);

                #endregion

                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 45 + (i * 10), (int)StatusCodes.askChecksum, "");
                Thread.Sleep(1500);
                // The RAM image is checked against the local file before anything is written to
                // flash.
                QueryDevice(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader, DeviceCheckType.sendChecksumCmd, new [] { hexLenght, fileNames[i], CommonProtocolUtility.RamOffset }, maxRetry, out returnVal);

                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 50 + (i * 10), (int)StatusCodes.checksumOK, "");

                //flash partition offset
                string partitionOffset = string.Empty;

                // Index to offset: 0 is Kernel_offset, 1 Btwebonly_offset, 2 Btwebappl_offset, 3
                // ExtraImg_offset.
                switch (i)
                {
                    case 0:
                        partitionOffset = CommonProtocolUtility.Kernel_offset;
                        break;
                    case 1:
                        partitionOffset = CommonProtocolUtility.Btwebonly_offset;
                        break;
                    case 2:
                        partitionOffset = CommonProtocolUtility.Btwebappl_offset;
                        break;
                    case 3:
                        partitionOffset = CommonProtocolUtility.ExtraImg_offset;
                        break;
                }

                // Only the file named Firmware_Filename_5 gets its own erase of hexLenght bytes
                // from its offset before the copy.
                if (Path.GetFileName(fileNames[i]).Equals(CommonProtocolUtility.Firmware_Filename_5))
                {
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.cancelMem, "");
                    ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");
                    QueryDevice(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader, DeviceCheckType.sendEraseWithLengthCmd, new [] {partitionOffset, hexLenght}, maxRetry, out returnVal);

                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.cancelMemOK, "");
                    ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader] Memoria cancellata per file {0}", CommonProtocolUtility.Firmware_Filename_5);
                }
                
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 50 + (i * 10), (int)StatusCodes.memFile, "");
                ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

                Thread.Sleep(1500);
                // Copies hexLenght bytes from RamOffset into the partition offset.
                QueryDevice(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader, DeviceCheckType.sendRamFlashCopyCmd, new [] { partitionOffset, hexLenght, CommonProtocolUtility.RamOffset }, maxRetry, out returnVal);

                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 55 + (i * 10), (int)StatusCodes.fileSent, Path.GetFileName(fileNames[i]));
                ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader] file " + (i + 1) + " copiato");

                // The same RAM image is written a second time, to Btwebapplcopy_offset, so index 2
                // ends up in two flash locations.
                if (i == 2) //Btwebappl /rootfs.yaffs2
                {
                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 55 + (i * 10), (int)StatusCodes.memCopyFile, Path.GetFileName(fileNames[i]));
                    ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");
                    Thread.Sleep(1500);
                    QueryDevice(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader, DeviceCheckType.sendRamFlashCopyCmd, new [] { CommonProtocolUtility.Btwebapplcopy_offset, hexLenght, CommonProtocolUtility.RamOffset }, maxRetry, out returnVal);

                    ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader] copyfile copiato da RAM a Flash");

                    ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 60 + (i * 10), (int)StatusCodes.fileSent, Path.GetFileName(fileNames[i]));
                }
            }

            //invio reset x skippare il passo UnProtect Flash e confermare oper
            Thread.Sleep(1500);
            ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader] Invio reset...");
            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.waitingReboot, "");
            ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");
            Thread.Sleep(1500);
            // Sent once with no read; the call returns as soon as the reset text is written.
            QueryDevice(commManager, CommonProtocolUtility.TransferType.firmwareUpdate_full_Bootloader, DeviceCheckType.sendResetCmd, null, 1, out returnVal);

            ProtocolHelper.MyLogger.Log("[ProtocolHelper][UpdateFrwBootloader] end");

            #endregion
        }



        /// <summary>
        /// Attached only during each YModem attempt; passes the transfer's progress to the shared
        /// reporter unchanged.
        /// </summary>
        private static void yModemFileSender_FileTransferStatusChanged(OpType operationType, int percentage, int operationCode, string arg)
        {
            ProtocolHelper.CallReportProgressSynch(operationType, percentage, operationCode, arg);
        }

        /// <summary>
        /// Sends each command, saves the environment, then reads each variable back. Every
        /// QueryDevice here throws on failure, so an error skips the remaining commands, the save
        /// and the reset.
        /// </summary>
        internal static void ExecuteUbootCommands(CommunicationManager commManager, string[] ubootCommands)
        {
            ProtocolHelper.MyLogger.Log("[ExecuteUbootCommands]");

            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 15, (int)StatusCodes.rebootOk, "");

            //invio i comandi x bloccare i uboot
            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 20, (int)StatusCodes.knownDevice, "");
            ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");

            object returnVal;
            // Up to 10 stop attempts, each waiting 500 ms for the prompt, with a 500 ms pause
            // after each failure.
            QueryDevice(commManager, CommonProtocolUtility.TransferType.undefined, DeviceCheckType.sendStop, null, 10, out returnVal);
            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, 5, (int)StatusCodes.uBootEntered, "");
            ProtocolHelper.MyLogger.Log("[ExecuteUbootCommands] Device in modalità U-Boot");

            //invio comando per controllo macchina
            if (!string.Equals(CommonProtocolUtility.Sp_machine, string.Empty))
            {
                // Runs only when a machine name is set; with transferType undefined, a mismatch
                // throws ERR_1103 after a single attempt.
                QueryDevice(commManager, CommonProtocolUtility.TransferType.undefined, DeviceCheckType.sendMachineAliasCmd, new [] { CommonProtocolUtility.Sp_machine }, null, 1, out returnVal);
                Thread.Sleep(1500);
            }

            //invio comandi
            int i = 0;
            i = 0;
            foreach (string ubootCmd in ubootCommands)
            {
                i++;
                // The percentage is integer (i*100)/count, so three commands report 33, 66 and
                // 100. An empty array skips the loop, so no division by zero occurs.
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, (i * 100) / ubootCommands.Length, (int)StatusCodes.sendingUbootCommand, string.Format("{0}/{1}", i, ubootCommands.Length));
                ProtocolHelper.MyLogger.Log("[ExecuteUbootCommands] invio comando {0}/{1}", i, ubootCommands.Length);
                // Each command waits only for the U-Boot prompt and gets 3 attempts.
                QueryDevice(commManager, CommonProtocolUtility.TransferType.undefined, DeviceCheckType.sendGenericCommand, new[] { CommonProtocolUtility.PromptUBoot }, new [] { ubootCmd }, 3, out returnVal);
                Thread.Sleep(100);
            }

            //invio comando save x memorizzare le variabili dell'env UBoot
            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.savingEnvVariables, "");
            ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");
            QueryDevice(commManager, CommonProtocolUtility.TransferType.undefined, DeviceCheckType.saveEnvUBoot, 3, out returnVal);


            i = 0;
            foreach (string ubootCmd in ubootCommands)
            {
                i++;
                ProtocolHelper.CallReportProgressSynch(OpType.ReportStatusAndPercentage, (i * 100) / ubootCommands.Length, (int)StatusCodes.verifyingUbootCommand, string.Format("{0}/{1}", i, ubootCommands.Length));

                // Every "setenv " and every single quote is removed. The first space-separated
                // word is then the name and the rest is its value. The text must have a space
                // after the name, or Substring throws.
                string temp = ubootCmd.Replace("setenv ", "");
                temp = temp.Replace("'", "");
                string param = temp.Split(' ')[0];
                // Example: "setenv bootdelay '3'" becomes "bootdelay 3", so param is "bootdelay",
                // the expected text is "bootdelay=3" followed by the prompt, and the read-back
                // command is "pri bootdelay".
                string cmdValue = String.Format("{0}={1} {2}", new[] { param, temp.Substring(param.Length + 1), CommonProtocolUtility.PromptUBoot });
                string priCmdValue = String.Format("pri {0}", param);

                // Splitting on spaces turns the expected text into separate markers, so a value
                // containing spaces becomes several markers.
                var expectedValue = cmdValue.Split(' ');

                ProtocolHelper.MyLogger.Log("[ExecuteUbootCommands] test invio cmd  = {0}", ubootCmd);
                QueryDevice(commManager, CommonProtocolUtility.TransferType.undefined, DeviceCheckType.sendGenericCommand, expectedValue, new[] { priCmdValue }, 3, out returnVal);
                Thread.Sleep(250);
            }

            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.rebooting, "");
            ProtocolHelper.CallReportProgressSynch(OpType.StartWait, -1, -1, "");
            // Final reset with one attempt and no read.
            QueryDevice(commManager, CommonProtocolUtility.TransferType.undefined, DeviceCheckType.sendResetCmd, null, 1, out returnVal);
            ProtocolHelper.CallReportProgressSynch(OpType.ReportStatus, -1, (int)StatusCodes.rebootOk, "");
            ProtocolHelper.MyLogger.Log("[ExecuteUbootCommands] end");
        }

        #endregion METODI

    }


}
