/*
 * Negates a bool in both directions; a null or non-bool value counts as false and so becomes true.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CallaVik.Converters
{
    public class ReverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }
}
