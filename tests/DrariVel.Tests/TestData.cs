/*
 * Builds the zip files the tests hand to the jobs: a two-level service pack, an extra package and
 * their filler data. Every archive goes through ZipBytes, which writes each entry under one
 * password, and Zip stores those bytes in a file. ServicePack nests an inner zip, itself holding a
 * nested zip, inside the outer pack it returns. Inner archives use Host.DefaultPwd and the outer
 * pack uses PackPwd, so a job must be given PackPwd to open the pack.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace DrariVel.Tests
{
    /// <summary>Builds the password-protected archives the jobs take.</summary>
    public static class TestData
    {
        /// <summary>
        /// Password of the outer service pack only; the tests pass it to the job together with the
        /// pack path.
        /// </summary>
        public const string PackPwd = "pack-pwd";

        public static void Zip(string zipFile, string pwd, IDictionary<string, byte[]> entries)
        {
            File.WriteAllBytes(zipFile, ZipBytes(pwd, entries));
        }

        /// <summary>
        /// A service pack of version fwVer (VVRRBB): Info.txt and an inner zip locked with
        /// Host.DefaultPwd holding the images and Info_Rel.txt.
        /// </summary>
        public static string ServicePack(string folder, string fwVer)
        {
            // The inner zip is built on disk first, then read back into the pack and deleted, so
            // folder must be writable and any sp_inner.zip already in it is replaced.
            string inner = Path.Combine(folder, "sp_inner.zip");
            // The UMAP32 offsets in Info_Rel.txt are the flash addresses the U-Boot test reads
            // each image back from; btweb_app.zip carries a version entry in V.R.B form, e.g.
            // 2.3.4 for 020304.
            Zip(inner, Host.DefaultPwd, new Dictionary<string, byte[]>
            {
                { "uzImage", Bytes("kernel image " + fwVer, 700) },
                { "ubtweb_only.gz", Bytes("root fs " + fwVer, 900) },
                { "btweb_app.zip", ZipBytes(Host.DefaultPwd, new Dictionary<string, byte[]> { { "version", Encoding.ASCII.GetBytes(Version(fwVer)) }, { "app.bin", Bytes("application", 1100) } }) },
                { "HEADER_btweb_app.TXT", Encoding.ASCII.GetBytes("DISTR=5.1.2\n") },
                { "ubtweb_only_recovery.gz", Bytes("recovery fs " + fwVer, 500) },
                { "extra.img", Bytes("extra image " + fwVer, 300) },
                { "Info_Rel.txt", Encoding.ASCII.GetBytes(
                    "[GENERAL]\nTYPE_UPGRADE=FULL\nMACHINE=bt-test\nSTART_FLASH_FW=A0040000\nEND_FLASH_UNPROTECT=A1FFFFFF\n" +
                    "[KERNEL_BTPXA]\nKERNEL1=2\nKERNEL2=6\nKERNEL3=30\n[ETLINUX]\nETLINUX1=5\nETLINUX2=1\nETLINUX3=2\n" +
                    "[kernel_UMAP32]\noffset=A0100000\n[btweb_only_UMAP32]\noffset=A0400000\n[btweb_appl_UMAP32]\noffset=A0800000\n" +
                    "[btweb_appl_copy_UMAP32]\noffset=A1000000\n[btweb_ext_UMAP32]\noffset=A1800000\n") },
            });
            string pack = Path.Combine(folder, "sp_" + fwVer + ".zip");
            Zip(pack, PackPwd, new Dictionary<string, byte[]>
            {
                { "Info.txt", Encoding.ASCII.GetBytes("[FW_VER]=" + fwVer + "\n") },
                { "sp_inner.zip", File.ReadAllBytes(inner) },
            });
            File.Delete(inner);
            return pack;
        }

        /// <summary>"VVRRBB" as the device reports it, "V.R.B".</summary>
        public static string Version(string fwVer)
        {
            // Each two-digit pair is parsed as a number, which drops leading zeros: "020304" gives
            // 2, 3 and 4, and so "2.3.4"; fwVer needs at least six digits.
            return int.Parse(fwVer.Substring(0, 2)) + "." + int.Parse(fwVer.Substring(2, 2)) + "." + int.Parse(fwVer.Substring(4, 2));
        }

        public static byte[] ZipBytes(string pwd, IDictionary<string, byte[]> entries)
        {
            var memory = new MemoryStream();
            using (var zip = new ZipOutputStream(memory))
            {
                zip.Password = pwd;
                foreach (var entry in entries)
                {
                    zip.PutNextEntry(new ZipEntry(entry.Key));
                    zip.Write(entry.Value, 0, entry.Value.Length);
                    zip.CloseEntry();
                }
            }
            // ToArray comes after the using block because disposing the zip stream writes the
            // central directory; a MemoryStream still returns its bytes once closed.
            return memory.ToArray();
        }

        /// <summary>
        /// An extra package in folder: a zip locked with pwd holding extra.xml for dir, id and
        /// version, and the extra's data.
        /// </summary>
        public static string Extra(string folder, string dir, string id, string ver, string pwd)
        {
            string file = Path.Combine(folder, dir + ".xtz");
            Zip(file, pwd, new Dictionary<string, byte[]>
            {
                { "extra.xml", Encoding.ASCII.GetBytes("<extra dir=\"" + dir + "\" id=\"" + id + "\" ver=\"" + ver + "\"/>") },
                { "data.bin", Bytes("extra " + dir, 2000) },
            });
            return file;
        }

        /// <summary>length bytes that repeat text, every byte value from 0 to 255 among them.</summary>
        public static byte[] Bytes(string text, int length)
        {
            var data = new byte[length];
            byte[] seed = Encoding.ASCII.GetBytes(text);
            for (int i = 0; i < length; i++)
            {
                // Even positions cycle through text, one character per two bytes, and odd
                // positions take i*7 cut to a byte, e.g. i=37 gives 259 and so 3; an empty text
                // makes the modulus zero and throws.
                data[i] = i % 2 == 0 ? seed[i / 2 % seed.Length] : (byte)(i * 7);
            }
            return data;
        }
    }
}
