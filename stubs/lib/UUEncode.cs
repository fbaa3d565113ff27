// Stand-in for TextCodec.UUEncode (uuencode and uudecode), which no registry serves.
// Classic uuencode: "begin 644 name", lines of up to 45 bytes, "`" for an empty line, "end";
// lines end in LF.
using System;
using System.IO;
using System.Text;

namespace TextCodec
{
    public class UUEncode
    {
        public void EncodeToFile(string sourceFile, string destFile)
        {
            File.WriteAllText(destFile, Encode(File.ReadAllBytes(sourceFile), Path.GetFileName(sourceFile)), Encoding.ASCII);
        }

        /// <summary>The text of sourceFile encoded; tmpFolder is not needed to build it in memory.</summary>
        public string EncodeToString(string sourceFile, string tmpFolder)
        {
            return Encode(File.ReadAllBytes(sourceFile), Path.GetFileName(sourceFile));
        }

        /// <summary>
        /// Decodes the text and writes the file that its begin line names under outFolder.
        /// </summary>
        public void Decode(char[] data, string outFolder)
        {
            string name = null;
            var bytes = new MemoryStream();
            foreach (string raw in new string(data).Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (name == null)
                {
                    if (line.StartsWith("begin "))
                    {
                        name = line.Split(new[] { ' ' }, 3)[2];
                    }
                    continue;
                }
                if (line == "end")
                {
                    break;
                }
                if (line.Length == 0)
                {
                    continue;
                }
                int count = (line[0] - 32) & 63;
                for (int i = 1, done = 0; done < count; i += 4)
                {
                    int c0 = Sextet(line, i), c1 = Sextet(line, i + 1), c2 = Sextet(line, i + 2), c3 = Sextet(line, i + 3);
                    byte[] group = { (byte)(c0 << 2 | c1 >> 4), (byte)(c1 << 4 | c2 >> 2), (byte)(c2 << 6 | c3) };
                    int take = Math.Min(3, count - done);
                    bytes.Write(group, 0, take);
                    done += take;
                }
            }
            if (name == null)
            {
                throw new FormatException("no begin line");
            }
            string path = Path.Combine(outFolder, name.TrimStart('/', '\\'));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes.ToArray());
        }

        private static int Sextet(string line, int i)
        {
            return i < line.Length ? (line[i] - 32) & 63 : 0;
        }

        private static string Encode(byte[] data, string name)
        {
            var sb = new StringBuilder();
            sb.Append("begin 644 ").Append(name).Append('\n');
            for (int pos = 0; pos < data.Length; pos += 45)
            {
                int count = Math.Min(45, data.Length - pos);
                sb.Append(Char(count));
                for (int i = 0; i < count; i += 3)
                {
                    int b0 = data[pos + i];
                    int b1 = i + 1 < count ? data[pos + i + 1] : 0;
                    int b2 = i + 2 < count ? data[pos + i + 2] : 0;
                    sb.Append(Char(b0 >> 2)).Append(Char((b0 << 4 | b1 >> 4) & 63)).Append(Char((b1 << 2 | b2 >> 6) & 63)).Append(Char(b2 & 63));
                }
                sb.Append('\n');
            }
            sb.Append("`\nend\n");
            return sb.ToString();
        }

        private static char Char(int value)
        {
            return value == 0 ? '`' : (char)(value + 32);
        }
    }
}
