using System;
using System.Globalization;
using System.IO;
using Xamarin.Forms;

namespace FensaZo.Shared.BL.Converters
{
    /// <summary>
    /// Shows image bytes (e.g. a PNG or JPEG kept in the database) as an ImageSource; no bytes
    /// give no image.
    /// </summary>
    public class ByteArrayToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var bytes = value as byte[];
            if (bytes == null || bytes.Length == 0)
                return null;
            // Each load gets its own stream over the same bytes, so the image can be read again.
            return ImageSource.FromStream(() => new MemoryStream(bytes));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
