// Part of the stand-in for SignaturePad.Forms (package Xamarin.Controls.SignaturePad.Forms): draws strokes into RGBA
// pixels and writes them as a PNG (zlib stream through DeflateStream, CRC32 and Adler-32 by hand).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    internal static class StrokeRenderer
    {
        public static byte[] RenderPng(List<Point[]> strokes, float strokeWidth, Color stroke, Color background)
        {
            var radius = strokeWidth / 2.0;
            var pad = (int)Math.Ceiling(radius) + 1;
            var all = strokes.SelectMany(s => s).ToList();
            var minX = all.Min(p => p.X) - pad;
            var minY = all.Min(p => p.Y) - pad;
            var width = Math.Max(1, (int)Math.Ceiling(all.Max(p => p.X) + pad - minX));
            var height = Math.Max(1, (int)Math.Ceiling(all.Max(p => p.Y) + pad - minY));

            var pixels = new byte[width * height * 4];
            var bg = ToRgba(background);
            var fg = ToRgba(stroke);
            for (var i = 0; i < pixels.Length; i += 4)
                Buffer.BlockCopy(bg, 0, pixels, i, 4);

            foreach (var s in strokes)
            {
                for (var i = 0; i < s.Length; i++)
                {
                    var a = s[i];
                    var b = i + 1 < s.Length ? s[i + 1] : s[i];
                    DrawSegment(pixels, width, height, a.X - minX, a.Y - minY, b.X - minX, b.Y - minY, radius, fg);
                }
            }
            return EncodePng(pixels, width, height);
        }

        static byte[] ToRgba(Color c)
        {
            return new[] { (byte)Math.Round(c.R * 255), (byte)Math.Round(c.G * 255), (byte)Math.Round(c.B * 255), (byte)Math.Round(c.A * 255) };
        }

        // Fills every pixel whose centre lies within radius of the segment a-b.
        static void DrawSegment(byte[] pixels, int width, int height, double ax, double ay, double bx, double by, double radius, byte[] color)
        {
            var x0 = Math.Max(0, (int)Math.Floor(Math.Min(ax, bx) - radius));
            var x1 = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(ax, bx) + radius));
            var y0 = Math.Max(0, (int)Math.Floor(Math.Min(ay, by) - radius));
            var y1 = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(ay, by) + radius));
            var dx = bx - ax;
            var dy = by - ay;
            var len2 = dx * dx + dy * dy;
            var r2 = Math.Max(radius * radius, 0.25);
            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    var px = x + 0.5 - ax;
                    var py = y + 0.5 - ay;
                    var t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, (px * dx + py * dy) / len2));
                    var ex = px - t * dx;
                    var ey = py - t * dy;
                    if (ex * ex + ey * ey <= r2)
                        Buffer.BlockCopy(color, 0, pixels, (y * width + x) * 4, 4);
                }
            }
        }

        static byte[] EncodePng(byte[] rgba, int width, int height)
        {
            // Each scanline gets filter byte 0 (None).
            var raw = new byte[(width * 4 + 1) * height];
            for (var y = 0; y < height; y++)
                Buffer.BlockCopy(rgba, y * width * 4, raw, y * (width * 4 + 1) + 1, width * 4);

            byte[] idat;
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78);
                ms.WriteByte(0x9C);
                using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, true))
                    deflate.Write(raw, 0, raw.Length);
                WriteBigEndian(ms, Adler32(raw));
                idat = ms.ToArray();
            }

            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var ihdr = new byte[13];
                PutBigEndian(ihdr, 0, (uint)width);
                PutBigEndian(ihdr, 4, (uint)height);
                ihdr[8] = 8;  // bit depth
                ihdr[9] = 6;  // colour type RGBA
                ihdr[10] = 0; // deflate
                ihdr[11] = 0; // adaptive filtering
                ihdr[12] = 0; // not interlaced
                WriteChunk(png, "IHDR", ihdr);
                WriteChunk(png, "IDAT", idat);
                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            WriteBigEndian(s, (uint)data.Length);
            var typeBytes = Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes, 0, 4);
            s.Write(data, 0, data.Length);
            var crc = Crc32(Crc32(0xFFFFFFFFu, typeBytes), data) ^ 0xFFFFFFFFu;
            WriteBigEndian(s, crc);
        }

        static void WriteBigEndian(Stream s, uint value)
        {
            var b = new byte[4];
            PutBigEndian(b, 0, value);
            s.Write(b, 0, 4);
        }

        static void PutBigEndian(byte[] b, int offset, uint value)
        {
            b[offset] = (byte)(value >> 24);
            b[offset + 1] = (byte)(value >> 16);
            b[offset + 2] = (byte)(value >> 8);
            b[offset + 3] = (byte)value;
        }

        static readonly uint[] CrcTable = MakeCrcTable();

        static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        static uint Crc32(uint crc, byte[] data)
        {
            foreach (var b in data)
                crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (var d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }
    }
}
