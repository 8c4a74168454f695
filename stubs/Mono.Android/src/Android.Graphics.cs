// Stand-in for Mono.Android's Android.Graphics and Android.Graphics.Drawables. No drawing: a Bitmap
// keeps the encoded image it was decoded from (JPEG or PNG, size read from the header); CreateBitmap
// with a rotation swaps the reported sides for 90/270 degrees but does not turn pixels; Compress
// writes the kept encoded bytes.
using System;
using System.IO;

namespace Android.Graphics
{
    public struct Color
    {
        private readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public Color(byte r, byte g, byte b, byte a)
        {
            argb = (a << 24) | (r << 16) | (g << 8) | b;
        }

        public byte A { get { return (byte)(argb >> 24); } }
        public byte R { get { return (byte)(argb >> 16); } }
        public byte G { get { return (byte)(argb >> 8); } }
        public byte B { get { return (byte)argb; } }

        public static Color White { get { return new Color(unchecked((int)0xFFFFFFFF)); } }
        public static Color Black { get { return new Color(unchecked((int)0xFF000000)); } }
        public static Color Gray { get { return new Color(unchecked((int)0xFF888888)); } }

        public int ToArgb()
        {
            return argb;
        }

        public override string ToString()
        {
            return "#" + ((uint)argb).ToString("X8");
        }
    }

    public static class PorterDuff
    {
        public enum Mode
        {
            SrcIn = 5
        }
    }

    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldItalic = 3
    }

    public class Typeface : Java.Lang.Object
    {
        private Typeface(string familyName, TypefaceStyle style)
        {
            FamilyName = familyName;
            Style = style;
        }

        public string FamilyName { get; }

        public TypefaceStyle Style { get; }

        public static Typeface Create(string familyName, TypefaceStyle style)
        {
            return new Typeface(familyName, style);
        }
    }

    public class SurfaceTexture : Java.Lang.Object
    {
        public SurfaceTexture(int texName)
        {
        }
    }

    public class Matrix : Java.Lang.Object
    {
        public float RotationDegrees { get; private set; }

        public bool PostRotate(float degrees)
        {
            RotationDegrees = (RotationDegrees + degrees) % 360f;
            return true;
        }
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        public enum CompressFormat
        {
            Jpeg,
            Png,
            Webp
        }

        private readonly byte[] encoded;

        internal Bitmap(byte[] encoded, int width, int height, float rotation)
        {
            this.encoded = encoded;
            Width = width;
            Height = height;
            RotationDegrees = rotation;
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>The rotation asked for by CreateBitmap, not applied to the kept image.</summary>
        public float RotationDegrees { get; }

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            float rotation = (source.RotationDegrees + (m?.RotationDegrees ?? 0f)) % 360f;
            bool swap = Math.Abs(m?.RotationDegrees ?? 0f) % 180f == 90f;
            // x, y and filter are ignored, and the kept bytes are the whole source image, so
            // nothing is cropped; Android copies only the given region. For example, a 90 degree
            // matrix with width 4000 and height 3000 gives a 3000 by 4000 bitmap.
            return new Bitmap(source.encoded, swap ? height : width, swap ? width : height, rotation);
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            // format and quality are ignored: the decoded bytes are written unchanged, so asking
            // for PNG from a JPEG still writes JPEG. Android encodes the pixels in the requested
            // format.
            stream.Write(encoded, 0, encoded.Length);
            return true;
        }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InPurgeable { get; set; }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            return DecodeByteArray(data, offset, length, null);
        }

        /// <summary>Returns null when the bytes are not a JPEG or PNG image, as Android does for undecodable data.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            // An out-of-range offset or length gives null here, while Android throws
            // ArrayIndexOutOfBoundsException. opts is ignored.
            if (data == null || offset < 0 || length <= 0 || offset + length > data.Length)
            {
                return null;
            }
            var bytes = new byte[length];
            Array.Copy(data, offset, bytes, 0, length);
            int width, height;
            if (!ReadSize(bytes, out width, out height))
            {
                return null;
            }
            return new Bitmap(bytes, width, height, 0f);
        }

        private static bool ReadSize(byte[] b, out int width, out int height)
        {
            width = height = 0;
            // PNG: signature, then the IHDR chunk with width and height.
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            {
                width = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
                height = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
                return width > 0 && height > 0;
            }
            // JPEG: walk the segments to the first start-of-frame marker.
            if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < b.Length)
                {
                    if (b[i] != 0xFF)
                    {
                        return false;
                    }
                    byte marker = b[i + 1];
                    if (marker == 0xFF)
                    {
                        i++;
                        continue;
                    }
                    int segment = (b[i + 2] << 8) | b[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        height = (b[i + 5] << 8) | b[i + 6];
                        width = (b[i + 7] << 8) | b[i + 8];
                        return width > 0 && height > 0;
                    }
                    i += 2 + segment;
                }
            }
            return false;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        /// <summary>For a drawable resource: its id and name.</summary>
        public int ResourceId { get; internal set; }
        public string ResourceName { get; internal set; }

        /// <summary>-1 where there is none; a drawable resource is a 48 px (24 dp) icon.</summary>
        public int IntrinsicWidth { get; internal set; } = -1;

        public Color? ColorFilter { get; private set; }
        public PorterDuff.Mode? ColorFilterMode { get; private set; }

        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            ColorFilter = color;
            ColorFilterMode = mode;
        }
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Android.Content.Res.Resources res, Bitmap bitmap)
        {
            // IntrinsicWidth stays -1 here. Android reports the bitmap's width, scaled for the
            // density of the given resources.
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }
    }

    public class GradientDrawable : Drawable
    {
        public float CornerRadius { get; private set; }
        public int StrokeWidth { get; private set; }
        public Color StrokeColor { get; private set; }

        public void SetCornerRadius(float radius)
        {
            CornerRadius = radius;
        }

        public void SetStroke(int width, Color color)
        {
            StrokeWidth = width;
            StrokeColor = color;
        }
    }
}
