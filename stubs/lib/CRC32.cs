// Stand-in for Vbaccelerator.Components.Algorithms.CRC32 (the zip CRC-32), which no registry
// serves; it hands on to SharpZipLib's Crc32.
using System.IO;

namespace Vbaccelerator.Components.Algorithms
{
    public class CRC32
    {
        public uint GetCrc32(Stream stream)
        {
            var crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();
            byte[] buffer = new byte[65536];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                crc.Update(new System.ArraySegment<byte>(buffer, 0, read));
            }
            return (uint)crc.Value;
        }
    }
}
