using System;
using System.Globalization;
using Xamarin.Forms;

namespace FensaZo.Shared.BL.Converters
{
    /// <summary>
    /// True when the bound value is set: not null and, for text, not empty or white space.
    /// Used for IsVisible of labels whose text may be missing.
    /// </summary>
    public class HasValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            if (text != null)
                return !string.IsNullOrWhiteSpace(text);
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
