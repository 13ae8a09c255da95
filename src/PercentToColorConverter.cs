/*
 * A one-way WPF value converter that maps a percentage, normally 0 to 100, to a color. It
 * interpolates each RGB channel between two colors passed as the converter parameter, as the Color
 * cell template does with the zero and max colors.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace AQtimeGutter
{
    [System.Windows.Data.ValueConversion(typeof(object), typeof(System.Windows.Media.Color))]
    class PercentToColorConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((value is double) && (parameter is System.Windows.Media.Color[]))
            {
                // E.g. 50% between white (255,255,255) and red (255,0,0): R stays 255, while G and
                // B are Math.Round(127.5) = 128 with rounding to even, giving (255,128,128).
                double ratio = ((double)value) / 100;
                var colors = (parameter as System.Windows.Media.Color[]);
                // Exactly two colors are needed: index 0 for 0% and index 1 for 100%.
                if (colors.Length != 2)
                {
                    return System.Windows.DependencyProperty.UnsetValue;
                }
                var color = new System.Windows.Media.Color();
                double c = Math.Round((colors[1].R - colors[0].R) * ratio + colors[0].R);
                // Clamping keeps values outside 0 to 100 in byte range; e.g. 150% from white to
                // red gives G = -127.5, rounded to -128 and clamped to 0.
                if (c < 0)
                    c = 0;
                if (c > 255)
                    c = 255;
                color.R = (byte)c;

                c = Math.Round((colors[1].G - colors[0].G) * ratio + colors[0].G);
                if (c < 0)
                    c = 0;
                if (c > 255)
                    c = 255;
                color.G = (byte)c;

                c = Math.Round((colors[1].B - colors[0].B) * ratio + colors[0].B);
                if (c < 0)
                    c = 0;
                if (c > 255)
                    c = 255;
                color.B = (byte)c;

                // The result is always opaque; the alpha of both parameter colors is ignored.
                color.A = 255;
                return color;
            }
            else
            {
                // Returns UnsetValue for anything but a double with a Color[] parameter, including
                // null or int values, so the binding uses its FallbackValue.
                return System.Windows.DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotImplementedException("Unexpected call.");
        }
    }
}
