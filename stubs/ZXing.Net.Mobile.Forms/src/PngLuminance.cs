// Part of the stand-in for ZXing.Net.Mobile.Forms (package ZXing.Net.Mobile.Forms): reads what the camera "sees" from a
// PNG file (non-interlaced; grey, grey+alpha, RGB, RGBA or palette) into 8-bit luminance for ZXing.Net, whose
// netstandard build has no bitmap loader. Transparent pixels count as white paper.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZXing.Net.Mobile.Forms
{
    internal static class PngLuminance
    {
        public static byte[] Load(string file, out int width, out int height)
        {
            var data = File.ReadAllBytes(file);
            var signature = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            for (var i = 0; i < 8; i++)
            {
                if (data.Length < 8 || data[i] != signature[i])
                    throw new InvalidDataException("Not a PNG image: " + file);
            }

            width = height = 0;
            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, paletteAlpha = null;
            var idat = new MemoryStream();
            var pos = 8;
            while (pos + 8 <= data.Length)
            {
                var length = (int)ReadBigEndian(data, pos);
                var type = Encoding.ASCII.GetString(data, pos + 4, 4);
                var start = pos + 8;
                if (type == "IHDR")
                {
                    width = (int)ReadBigEndian(data, start);
                    height = (int)ReadBigEndian(data, start + 4);
                    bitDepth = data[start + 8];
                    colorType = data[start + 9];
                    interlace = data[start + 12];
                }
                else if (type == "PLTE")
                {
                    palette = new byte[length];
                    Buffer.BlockCopy(data, start, palette, 0, length);
                }
                else if (type == "tRNS" && colorType == 3)
                {
                    // Only a palette image's tRNS chunk is kept; the single transparent grey or
                    // RGB value that PNG allows for other colour types is not applied, so those
                    // pixels stay opaque.
                    paletteAlpha = new byte[length];
                    Buffer.BlockCopy(data, start, paletteAlpha, 0, length);
                }
                else if (type == "IDAT")
                {
                    idat.Write(data, start, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                // Each chunk's 4-byte CRC is stepped over without being checked.
                pos = start + length + 4;
            }
            if (interlace != 0)
                throw new NotSupportedException("Interlaced PNG images are not read: " + file);

            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: throw new InvalidDataException("Unknown PNG colour type " + colorType);
            }

            var bitsPerPixel = channels * bitDepth;
            var stride = (width * bitsPerPixel + 7) / 8;
            var bpp = Math.Max(1, bitsPerPixel / 8);
            var raw = Inflate(idat.ToArray(), (stride + 1) * height);

            var lum = new byte[width * height];
            var prev = new byte[stride];
            var line = new byte[stride];
            for (var y = 0; y < height; y++)
            {
                var offset = y * (stride + 1);
                var filter = raw[offset];
                Buffer.BlockCopy(raw, offset + 1, line, 0, stride);
                Unfilter(filter, line, prev, bpp);
                for (var x = 0; x < width; x++)
                {
                    double r, g, b, a;
                    if (colorType == 3)
                    {
                        var index = Sample(line, x, bitDepth);
                        r = palette[index * 3];
                        g = palette[index * 3 + 1];
                        b = palette[index * 3 + 2];
                        a = paletteAlpha != null && index < paletteAlpha.Length ? paletteAlpha[index] : 255;
                    }
                    else
                    {
                        var max = (1 << bitDepth) - 1;
                        var c0 = Sample(line, x * channels, bitDepth) * 255.0 / max;
                        if (channels <= 2)
                        {
                            r = g = b = c0;
                            a = channels == 2 ? Sample(line, x * channels + 1, bitDepth) * 255.0 / max : 255;
                        }
                        else
                        {
                            r = c0;
                            g = Sample(line, x * channels + 1, bitDepth) * 255.0 / max;
                            b = Sample(line, x * channels + 2, bitDepth) * 255.0 / max;
                            a = channels == 4 ? Sample(line, x * channels + 3, bitDepth) * 255.0 / max : 255;
                        }
                    }
                    // Colour is mixed with fixed weights, and gAMA, sRGB and iCCP chunks are
                    // skipped, so no colour correction is applied.
                    var gray = 0.299 * r + 0.587 * g + 0.114 * b;
                    gray = (gray * a + 255 * (255 - a)) / 255;
                    lum[y * width + x] = (byte)Math.Max(0, Math.Min(255, Math.Round(gray)));
                }
                var t = prev;
                prev = line;
                line = t;
            }
            return lum;
        }

        // The n-th sample of a scanline, for 1, 2, 4, 8 or 16 bits a sample (16-bit: all of it).
        static int Sample(byte[] line, int n, int bitDepth)
        {
            switch (bitDepth)
            {
                case 8:
                    return line[n];
                case 16:
                    return (line[n * 2] << 8) | line[n * 2 + 1];
                default:
                    var bit = n * bitDepth;
                    var shift = 8 - bitDepth - (bit % 8);
                    return (line[bit / 8] >> shift) & ((1 << bitDepth) - 1);
            }
        }

        static void Unfilter(byte filter, byte[] line, byte[] prev, int bpp)
        {
            for (var i = 0; i < line.Length; i++)
            {
                int left = i >= bpp ? line[i - bpp] : 0;
                int up = prev[i];
                int upLeft = i >= bpp ? prev[i - bpp] : 0;
                int add;
                switch (filter)
                {
                    case 0: add = 0; break;
                    case 1: add = left; break;
                    case 2: add = up; break;
                    case 3: add = (left + up) / 2; break;
                    case 4: add = Paeth(left, up, upLeft); break;
                    default: throw new InvalidDataException("Unknown PNG filter " + filter);
                }
                line[i] = (byte)(line[i] + add);
            }
        }

        static int Paeth(int a, int b, int c)
        {
            var p = a + b - c;
            var pa = Math.Abs(p - a);
            var pb = Math.Abs(p - b);
            var pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc)
                return a;
            return pb <= pc ? b : c;
        }

        // The IDAT data is a zlib stream: a 2-byte header, raw deflate, then an Adler-32 check.
        static byte[] Inflate(byte[] zlib, int expected)
        {
            var output = new byte[expected];
            // The two zlib header bytes are skipped unread and the Adler-32 trailer is never
            // verified; reading stops as soon as every expected byte is in.
            using (var deflate = new DeflateStream(new MemoryStream(zlib, 2, zlib.Length - 2), CompressionMode.Decompress))
            {
                var read = 0;
                while (read < expected)
                {
                    var n = deflate.Read(output, read, expected - read);
                    if (n == 0)
                        throw new InvalidDataException("PNG image data is cut short");
                    read += n;
                }
            }
            return output;
        }

        static uint ReadBigEndian(byte[] b, int offset)
        {
            return ((uint)b[offset] << 24) | ((uint)b[offset + 1] << 16) | ((uint)b[offset + 2] << 8) | b[offset + 3];
        }
    }
}
