/*
 * Turns a Shiny BLE connection state into a bool for bindings; a null or any other
 * non-ConnectionState value also gives false, and converting back throws.
 */
using System;
using System.Globalization;
using Shiny.BluetoothLE;
using Xamarin.Forms;

namespace CallaVik.Converters
{
    /// <summary>
    /// Connected gives true, every other connection state false.
    /// </summary>
    public class BluetoothStatusToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is ConnectionState state && state == ConnectionState.Connected;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
