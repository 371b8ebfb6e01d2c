/*
 * Builds a PNG from a packed RGB byte buffer and reads back the one text value it can embed.
 * Encode writes the signature, an IHDR chunk, an optional tEXt chunk keyed by TextKeyword, one
 * IDAT chunk from Compress, and IEND. WriteChunk frames each chunk with a big-endian length and a
 * CRC. ReadText walks the same framing and looks only at chunks before the image data, which is
 * where Encode puts the text.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace RuneChart.Core
{
    // Minimal truecolor PNG encoding, plus reading back the 'RuneChart' tEXt chunk. Pure data. Needs only
    // System + System.IO.Compression.
    internal static class PngWriter
    {
        private const string TextKeyword = "RuneChart";

        /// <summary>
        /// rgb holds rows top to bottom at three bytes per pixel, so a 2 by 2 image needs exactly
        /// 12 bytes. Any other length, or a non-positive size, throws before anything is written.
        /// </summary>
        public static byte[] Encode(int width, int height, byte[] rgb, string text)
        {
            if (width <= 0 || height <= 0 || rgb == null || rgb.Length != width * height * 3)
                throw new ArgumentException("Pixel buffer must hold width * height * 3 bytes.");

            using (var stream = new MemoryStream())
            {
                stream.Write(Signature, 0, Signature.Length);
                // IHDR holds width and height big-endian, then bit depth and color type; its last
                // three bytes stay zero.
                var ihdr = new byte[13];
                WriteUInt(ihdr, 0, (uint)width);
                WriteUInt(ihdr, 4, (uint)height);
                ihdr[8] = 8;    // bit depth
                ihdr[9] = 2;    // color type: truecolor
                WriteChunk(stream, "IHDR", ihdr);
                // The text must come before IDAT because ReadText stops at the first IDAT. A null
                // text leaves the chunk out, so ReadText on the result returns null.
                if (text != null)
                    WriteChunk(stream, "tEXt", System.Text.Encoding.ASCII.GetBytes(TextKeyword + "\0" + text));
                WriteChunk(stream, "IDAT", Compress(width, height, rgb));
                WriteChunk(stream, "IEND", new byte[0]);
                return stream.ToArray();
            }
        }

        /// <summary>The RuneChart tEXt value from a PNG, or null.</summary>
        public static string ReadText(byte[] png)
        {
            if (png == null || png.Length < Signature.Length + 12)
                return null;
            for (int i = 0; i < Signature.Length; i++)
                if (png[i] != Signature[i])
                    return null;

            int offset = Signature.Length;
            while (offset + 12 <= png.Length)
            {
                // A chunk is 4 length bytes, 4 type bytes, the data and 4 CRC bytes. length is a
                // long, so a huge uint still compares correctly, and a length running past the
                // buffer returns null instead of throwing.
                long length = ReadUInt(png, offset);
                if (length > png.Length - offset - 12)
                    return null;
                string type = System.Text.Encoding.ASCII.GetString(png, offset + 4, 4);
                if (type == "tEXt")
                {
                    // Only a tEXt chunk whose keyword is exactly TextKeyword counts; other tEXt
                    // chunks are skipped and the scan continues.
                    string content = System.Text.Encoding.ASCII.GetString(png, offset + 8, (int)length);
                    string prefix = TextKeyword + "\0";
                    if (content.StartsWith(prefix, StringComparison.Ordinal))
                        return content.Substring(prefix.Length);
                }
                if (type == "IDAT" || type == "IEND")
                    return null;
                // Example: a 13-byte IHDR moves offset forward by 25.
                offset += 12 + (int)length;
            }
            return null;
        }

        /// <summary>
        /// Table-driven CRC-32: start at all ones, do one table lookup per byte, and invert the
        /// result.
        /// </summary>
        public static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte value in data)
                crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }

        // Filter type 0 (none) per row, zlib header + deflate + adler32.
        private static byte[] Compress(int width, int height, byte[] rgb)
        {
            int stride = width * 3;
            using (var output = new MemoryStream())
            {
                output.WriteByte(0x78);
                output.WriteByte(0x9C);
                uint a = 1, b = 0;
                // leaveOpen is true, so disposing the deflate stream flushes its last block into
                // output without closing it. The checksum must be appended after that dispose.
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                {
                    var row = new byte[stride + 1];
                    for (int y = 0; y < height; y++)
                    {
                        // Each row starts with filter byte 0, so a 2-pixel row becomes 7 bytes.
                        row[0] = 0;
                        Buffer.BlockCopy(rgb, y * stride, row, 1, stride);
                        deflate.Write(row, 0, row.Length);
                        // Adler-32 over the raw data.
                        foreach (byte value in row)
                        {
                            // The checksum also covers the filter bytes, because it must match
                            // exactly the bytes that were compressed.
                            a = (a + value) % 65521;
                            b = (b + a) % 65521;
                        }
                    }
                }
                var adler = new byte[4];
                // Stored big-endian, with b in the high half and a in the low half.
                WriteUInt(adler, 0, (b << 16) | a);
                output.Write(adler, 0, 4);
                return output.ToArray();
            }
        }

        private static void WriteChunk(Stream output, string type, byte[] data)
        {
            var length = new byte[4];
            WriteUInt(length, 0, (uint)data.Length);
            output.Write(length, 0, 4);
            // The CRC covers type and data but not the length, so those two are joined before
            // hashing.
            var content = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, content, 0);
            Buffer.BlockCopy(data, 0, content, 4, data.Length);
            output.Write(content, 0, content.Length);
            var crc = new byte[4];
            WriteUInt(crc, 0, Crc32(content));
            output.Write(crc, 0, 4);
        }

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

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : (c >> 1);
                table[i] = c;
            }
            return table;
        }

        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = BuildCrcTable();
    }
}
