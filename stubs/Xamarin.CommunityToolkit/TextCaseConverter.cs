// Stand-in for the Xamarin Community Toolkit's TextCaseConverter: changes the case of a text.
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Converters
{
    /// <summary>
    /// This stub has no FirstUpperRestLower case, which the toolkit's enum has.
    /// </summary>
    public enum TextCaseType
    {
        None,
        Upper,
        Lower
    }

    public class TextCaseConverter : IValueConverter
    {
        public TextCaseType Type { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is string text))
                return value;

            switch (Type)
            {
                case TextCaseType.Upper:
                    return text.ToUpper(culture ?? CultureInfo.CurrentCulture);
                case TextCaseType.Lower:
                    return text.ToLower(culture ?? CultureInfo.CurrentCulture);
                default:
                    return text;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
