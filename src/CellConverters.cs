using System;
using System.Windows;
using System.Windows.Data;
using Interop.AQtime;

namespace AQtimeGutter
{
    /// <summary>
    /// Gives the cell text of a value; the parameter holds the column type and the format string.
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(object), typeof(string))]
    class CellDataFormatter : System.Windows.Data.IValueConverter
    {
        private bool _percent;

        public CellDataFormatter(bool percent)
        {
            _percent = percent;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The cell templates pass the column type and the format string as an object array.
            var columnTypeAndFormat = (object[])parameter;
            string text;
            NativeServices.FormatTableValue((int)columnTypeAndFormat[0], _percent, (string)columnTypeAndFormat[1], value, out text);
            return text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("Unexpected call.");
        }
    }

    /// <summary>
    /// Turns a missing value into the binding's FallbackValue, so a bar with no value is empty.
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(object), typeof(object))]
    class NullEliminator : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || value is DBNull)
            {
                return DependencyProperty.UnsetValue;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("Unexpected call.");
        }
    }

    /// <summary>
    /// Shows the routine marker for true and collapses it for anything else.
    /// </summary>
    [System.Windows.Data.ValueConversion(typeof(bool), typeof(Visibility))]
    class VisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (value is bool && (bool)value) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("Unexpected call.");
        }
    }
}
