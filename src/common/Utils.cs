/*
 * Collects the helpers the file jobs need: an ordered token search in received text, the POSIX
 * cksum of a file, zip extraction and password checks through SharpZipLib, folder clearing, a
 * rotate-and-xor step, and reading an extra package's descriptor. Zip failures in UnzipAll and
 * GetExtraXmlInfo are rethrown as BTException with an ErrorCodes number, while IsZipPwdCorrect
 * turns every failure into false. GetExtraXmlInfo reads the descriptor, ExtraXmlInfo splits its
 * version, and GetFileName builds the stored name from both.
 */
using System;
using System.IO;
using System.Xml;
using calravia.common.Exceptions;
using calravia.DrariVel;
using ICSharpCode.SharpZipLib.Zip;

namespace calravia.common.utils
{
    public static class BTUtil
    {
        public enum DeleteOptions
        {
            deleteAll = 0,
        }

        /// <summary>
        /// True when every token appears in the buffer from startIndex on, in the given order;
        /// foundPos is then the position after the last token, otherwise -1.
        /// </summary>
        public static bool BufferContainsStrings(int startIndex, string buffer, string[] tokens, out int foundPos)
        {
            // foundPos stays -1 on every false return.
            foundPos = -1;
            if (tokens == null || tokens.Length == 0 || buffer == null)
            {
                return false;
            }
            // A negative or too large startIndex is clamped into 0..length instead of throwing.
            int pos = Math.Max(0, Math.Min(startIndex, buffer.Length));
            foreach (string token in tokens)
            {
                // The search is ordinal. For "a OK b ACK" with {"OK","ACK"}, OK is found at 2 so
                // the search moves to 4, ACK is found at 7, and foundPos becomes 10.
                int at = buffer.IndexOf(token, pos, StringComparison.Ordinal);
                if (at < 0)
                {
                    return false;
                }
                // The next token is searched only after this one ends, so the order matters and
                // tokens cannot overlap.
                pos = at + token.Length;
            }
            foundPos = pos;
            return true;
        }

        public static bool BufferContainsStrings(string buffer, string[] tokens)
        {
            int foundPos;
            return BufferContainsStrings(0, buffer, tokens, out foundPos);
        }

        public static Array ReDimPreserve(Array arr, int newLength)
        {
            // The new array has the same element type. A shorter length drops the tail, and a
            // longer one pads with default values.
            Array result = Array.CreateInstance(arr.GetType().GetElementType(), newLength);
            Array.Copy(arr, result, Math.Min(arr.Length, newLength));
            return result;
        }

        /// <summary>
        /// The POSIX cksum CRC of the file: CRC-32 with polynomial 0x04C11DB7, MSB first, over the
        /// data and then its length, inverted.
        /// </summary>
        public static long GetPOSIX_CRC_FromFile(string fileName)
        {
            // The CRC starts from 0, as cksum does.
            uint crc = 0;
            long length = 0;
            using (FileStream stream = File.OpenRead(fileName))
            {
                byte[] buffer = new byte[65536];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        crc = PosixCrcStep(crc, buffer[i]);
                    }
                    length += read;
                }
            }
            // The length is appended low byte first, using only the bytes it needs: 300 adds 0x2C,
            // then 0x01. An empty file adds nothing, so the result is ~0 = 4294967295.
            for (; length > 0; length >>= 8)
            {
                crc = PosixCrcStep(crc, (byte)length);
            }
            // The uint widens to long, so the result is never negative.
            return ~crc;
        }

        private static uint PosixCrcStep(uint crc, byte value)
        {
            // Each byte enters the top 8 bits and is shifted out MSB first, one bit per round.
            crc ^= (uint)value << 24;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
            return crc;
        }

        public static void UnzipAll(string zipFile, string pwd, string destFolder)
        {
            UnzipAll(zipFile, pwd, destFolder, true);
        }

        /// <summary>
        /// Extracts every entry of a password-protected zip; clearDestFolder empties destFolder
        /// first. A missing, damaged or wrongly locked archive throws a BTException.
        /// </summary>
        public static void UnzipAll(string zipFile, string pwd, string destFolder, bool clearDestFolder)
        {
            // Clearing and creating the folder happen outside the try, so their failures are not
            // turned into errorDuringUnzip.
            if (clearDestFolder)
            {
                ClearFolder(destFolder, DeleteOptions.deleteAll);
            }
            CreateFolder(destFolder);
            try
            {
                using (ZipFile zip = new ZipFile(zipFile))
                {
                    // The password is used when each entry is read, so a wrong one fails at
                    // GetInputStream or while copying.
                    zip.Password = pwd;
                    foreach (ZipEntry entry in zip)
                    {
                        // The entry name, which may hold subfolders, is joined to destFolder as it
                        // is.
                        string target = Path.Combine(destFolder, entry.Name);
                        if (entry.IsDirectory)
                        {
                            CreateFolder(target);
                            continue;
                        }
                        // Parent folders are created for each file because an archive may have no
                        // directory entries.
                        CreateFolder(Path.GetDirectoryName(target));
                        using (Stream input = zip.GetInputStream(entry))
                        using (FileStream output = File.Create(target))
                        {
                            input.CopyTo(output);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure inside, including a missing or damaged zip, becomes
                // errorDuringUnzip carrying the original message.
                throw new BTException((int)ErrorCodes.errorDuringUnzip, ex.Message);
            }
        }

        /// <summary>
        /// True when fileInZip (or, when null, every entry) reads back whole with pwd.
        /// </summary>
        public static bool IsZipPwdCorrect(string zipFile, string pwd, string fileInZip)
        {
            try
            {
                using (ZipFile zip = new ZipFile(zipFile))
                {
                    zip.Password = pwd;
                    foreach (ZipEntry entry in zip)
                    {
                        // Directories and non-matching names are skipped.
                        if (!entry.IsFile || (fileInZip != null && entry.Name != fileInZip))
                        {
                            continue;
                        }
                        using (Stream input = zip.GetInputStream(entry))
                        {
                            // Reading the whole entry forces decryption and the check. A wrong
                            // password throws, and that ends as false below.
                            input.CopyTo(Stream.Null);
                        }
                        if (fileInZip != null)
                        {
                            return true;
                        }
                    }
                    // A named file that is absent gives false. With null, reaching this point
                    // means every file entry read back, which includes an archive with no files.
                    return fileInZip == null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void CreateFolder(string folder)
        {
            Directory.CreateDirectory(folder);
        }

        public static void ClearFolder(string folder, DeleteOptions options)
        {
            // A missing folder is left alone. Otherwise its contents are deleted but the folder
            // itself is kept.
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(folder))
            {
                File.Delete(file);
            }
            foreach (string dir in Directory.GetDirectories(folder))
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>Deletes the file if it is there; a failure is not raised.</summary>
        public static void SafeDeleteFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    public static class BitHelper
    {
        /// <summary>
        /// One step of the password fold: value rotated left by digit bits, then xor digit.
        /// </summary>
        public static uint Encrypt(uint value, int digit)
        {
            // Masking keeps the rotation within 0..31, and shift 0 returns the value unchanged.
            // For example, Encrypt(0x80000001, 1) rotates to 0x00000003, and xor 1 gives
            // 0x00000002.
            int shift = digit & 31;
            return ((value << shift) | (value >> ((32 - shift) & 31))) ^ (uint)digit;
        }
    }

    /// <summary>
    /// What an extra's descriptor (extra.xml) says: its directory, id and version "V.R.B".
    /// </summary>
    public class ExtraXmlInfo
    {
        public string Dir { get; set; }
        public string Id { get; set; }
        public string Ver { get; set; }

        public string Ver_V { get { return VersionPart(0); } }
        public string Ver_R { get { return VersionPart(1); } }
        public string Ver_B { get { return VersionPart(2); } }

        private string VersionPart(int index)
        {
            // For "2.5" this gives V "2", R "5" and B "0". A null Ver splits into one empty part,
            // so Ver_V is "" and the others are "0".
            string[] parts = (Ver ?? string.Empty).Split('.');
            return index < parts.Length ? parts[index] : "0";
        }
    }

    /// <summary>
    /// Pwd and IsExtra are fixed by the constructor, while Folder, Name and ExtraXmlInfo can be set
    /// later.
    /// </summary>
    public class BTFileInfo
    {
        public BTFileInfo(string folder, string name, string pwd, bool isExtra)
        {
            Folder = folder;
            Name = name;
            Pwd = pwd;
            IsExtra = isExtra;
        }

        public string Folder { get; set; }
        public string Name { get; set; }
        public string Pwd { get; private set; }
        public bool IsExtra { get; private set; }
        public ExtraXmlInfo ExtraXmlInfo { get; set; }
    }

    /// <summary>
    /// Reads an extra package: a zip locked with a password that holds the descriptor
    /// extra.xml, &lt;extra dir="..." id="..." ver="V.R.B"/&gt;, beside the extra's files.
    /// </summary>
    public static class ExtraFileManager
    {
        public static ExtraXmlInfo GetExtraXmlInfo(string tmpFolder, string pwd, string extraFile)
        {
            XmlDocument descriptor = new XmlDocument();
            try
            {
                using (ZipFile zip = new ZipFile(extraFile))
                {
                    zip.Password = pwd;
                    // The descriptor is looked up by the name in GeneralAttributes. Without it the
                    // package fails with NoDescriptor.
                    ZipEntry entry = zip.GetEntry(GeneralAttributes.ExtraFileDescriptor);
                    if (entry == null)
                    {
                        throw new BTException((int)ErrorCodes.extraStructNotValid_NoDescriptor, extraFile);
                    }
                    using (Stream input = zip.GetInputStream(entry))
                    {
                        descriptor.Load(input);
                    }
                }
            }
            catch (BTException)
            {
                // Rethrown as it is, so that the general catch below does not replace its error
                // code.
                throw;
            }
            catch (XmlException ex)
            {
                // The descriptor is present but is not well-formed XML.
                throw new BTException((int)ErrorCodes.extraStructNotValid_DescriptorNotValid, ex.Message);
            }
            catch (Exception ex)
            {
                // Anything else ends here, for example a missing or unreadable package or a wrong
                // password.
                throw new BTException((int)ErrorCodes.internalErrorDuringExtrafileAnalysis, ex.Message);
            }

            // GetAttribute returns "" for an absent attribute, so only dir is enforced, and id and
            // ver may come back empty.
            XmlElement root = descriptor.DocumentElement;
            ExtraXmlInfo info = new ExtraXmlInfo
            {
                Dir = root.GetAttribute("dir"),
                Id = root.GetAttribute("id"),
                Ver = root.GetAttribute("ver"),
            };
            if (info.Dir == string.Empty)
            {
                throw new BTException((int)ErrorCodes.extraStructNotValid_NoDir, extraFile);
            }
            return info;
        }

        /// <summary>The file name an extra is kept under: dir_V.R.B.xtz.</summary>
        public static string GetFileName(ExtraXmlInfo info)
        {
            // For example, Dir "fonts" and Ver "1.2.3" give "fonts_1.2.3.xtz".
            return info.Dir + "_" + info.Ver + ".xtz";
        }
    }
}
