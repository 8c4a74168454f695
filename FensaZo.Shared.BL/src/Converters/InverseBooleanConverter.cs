using System;
using System.Globalization;
using Xamarin.Forms;

namespace FensaZo.Shared.BL.Converters
{
    /// <summary>
    /// Turns true into false and back, in both directions, e.g. IsEnabled bound to IsPrinting.
    /// </summary>
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool && (bool)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool && (bool)value);
        }
    }
}
