using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RuneChart.Core
{
    // Minimal PNG encoder: raw scanlines through DEFLATE, one IDAT chunk, 8-bit RGB.
    // No PNG library needed on the server.
    internal static class PngWriter
    {
        private const string TextKeyword = "RuneChart";
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static byte[] Encode(int width, int height, byte[] rgb, string text)
        {
            // Exactly 3 bytes per pixel; for example, 2048×2048 needs 12,582,912 bytes.
            if (width <= 0 || height <= 0 || rgb == null || rgb.Length != width * height * 3)
                throw new ArgumentException("Pixel buffer must hold width * height * 3 bytes.");
            using (var output = new MemoryStream())
            {
                output.Write(Signature, 0, Signature.Length);
                var header = new byte[13];
                WriteUInt(header, 0, (uint)width);
                WriteUInt(header, 4, (uint)height);
                header[8] = 8; // bit depth
                header[9] = 2; // RGB
                WriteChunk(output, "IHDR", header);
                // tEXt goes before IDAT, which ReadText depends on because it stops at the first
                // IDAT. Non-ASCII characters become '?'.
                if (text != null)
                    WriteChunk(output, "tEXt", Encoding.ASCII.GetBytes(TextKeyword + "\0" + text));
                WriteChunk(output, "IDAT", Compress(width, height, rgb));
                WriteChunk(output, "IEND", new byte[0]);
                return output.ToArray();
            }
        }

        public static string ReadText(byte[] png)
        {
            // 12 bytes is a chunk with no data: length, type and CRC.
            if (png == null || png.Length < Signature.Length + 12)
                return null;
            for (int index = 0; index < Signature.Length; index++)
            {
                if (png[index] != Signature[index])
                    return null;
            }
            int cursor = Signature.Length;
            while (cursor + 12 <= png.Length)
            {
                long length = ReadUInt(png, cursor);
                // A length that would run past the buffer ends the search instead of reading out
                // of range.
                if (length > png.Length - cursor - 12)
                    return null;
                string type = Encoding.ASCII.GetString(png, cursor + 4, 4);
                if (type == "tEXt")
                {
                    string content = Encoding.ASCII.GetString(png, cursor + 8, (int)length);
                    string prefix = TextKeyword + "\0";
                    if (content.StartsWith(prefix, StringComparison.Ordinal))
                        return content.Substring(prefix.Length);
                }
                // Text is only looked for before image data, matching where Encode puts it.
                if (type == "IDAT" || type == "IEND")
                    return null;
                cursor += 12 + (int)length;
            }
            return null;
        }

        /// <summary>
        /// The standard CRC-32 that PNG requires.
        /// </summary>
        public static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
                crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }

        private static byte[] Compress(int width, int height, byte[] rgb)
        {
            int stride = width * 3;
            using (var buffer = new MemoryStream())
            {
                // A zlib header around raw DEFLATE, because PNG needs zlib framing and
                // DeflateStream writes none.
                buffer.WriteByte(0x78);
                buffer.WriteByte(0x9C);
                // Adler-32 of the uncompressed data, filter bytes included, goes in the zlib
                // trailer.
                uint adler1 = 1;
                uint adler2 = 0;
                using (var deflate = new DeflateStream(buffer, CompressionMode.Compress, leaveOpen: true))
                {
                    var line = new byte[stride + 1];
                    for (int y = 0; y < height; y++)
                    {
                        // Each scanline starts with filter type 0 (none).
                        line[0] = 0; // no filter
                        Buffer.BlockCopy(rgb, y * stride, line, 1, stride);
                        deflate.Write(line, 0, line.Length);
                        foreach (byte b in line)
                        {
                            adler1 = (adler1 + b) % 65521;
                            adler2 = (adler2 + adler1) % 65521;
                        }
                    }
                }
                // Written only after the DeflateStream is disposed, so the compressed data is
                // complete before the trailer follows.
                var check = new byte[4];
                WriteUInt(check, 0, (adler2 << 16) | adler1);
                buffer.Write(check, 0, 4);
                return buffer.ToArray();
            }
        }

        private static void WriteChunk(Stream output, string type, byte[] data)
        {
            var nets = new byte[4];
            WriteUInt(nets, 0, (uint)data.Length);
            output.Write(nets, 0, 4);
            var block = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, block, 0);
            Buffer.BlockCopy(data, 0, block, 4, data.Length);
            output.Write(block, 0, block.Length);
            var checksum = new byte[4];
            // The CRC covers type and data but not the length field.
            WriteUInt(checksum, 0, Crc32(block));
            output.Write(checksum, 0, 4);
        }

        /// <summary>
        /// PNG stores integers big-endian.
        /// </summary>
        private static void WriteUInt(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint ReadUInt(byte[] data, int offset)
        {
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        private static readonly uint[] CrcTable = BuildCrcTable();

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
