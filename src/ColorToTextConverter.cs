using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Media;

namespace AQtimeGutter
{
    /// <summary>
    /// Converts color from/to the corresponding name to use with WPF UI elements.
    /// </summary>
    /// <remarks>
    /// The class defines the standard Converter, which converts between the well-known
    /// color names and the Color structures. For colors without the known name we create
    /// names in the `#aarrggbb`. For unknown colors in this form the function ConvertBack()
    /// returns null.
    /// </remarks>
    [ValueConversion(typeof(Color), typeof(String))]
    internal class ColorToTextConverter: IValueConverter
    {
        /// <summary>
        /// Maps colors to names.
        /// </summary>
        static private Dictionary<Color, String> _knownColors;
        /// <summary>
        /// Alphabetically sorted array of well-known colors.
        /// </summary>
        static private Color[] _sortedKnownColors;

        /// <summary>
        /// Returns alphabetically sorted array of well-known colors.
        /// </summary>
        static public Color[] KnownColors { get { return _sortedKnownColors; } }

        /// <summary>
        /// Initializes static members of the ColorToTextConverted class.
        /// </summary>
        static ColorToTextConverter()
        {
            // Build the table of known colors.
            // We introspect the Colors class by reflecting its type info.
            _knownColors = new Dictionary<Color, String>();
            // Builds a name table from the static Color properties of Colors; the first name seen
            // for each colour wins, and see-through colours are left out.
            foreach (var propertyInfo in typeof(Colors).GetProperties())
                if (Object.ReferenceEquals(propertyInfo.PropertyType, typeof(Color)))
                    if (propertyInfo.GetGetMethod() != null && propertyInfo.GetGetMethod().IsStatic)
                    {
                        var color = (Color)propertyInfo.GetGetMethod().Invoke(null, null);
                        if (!_knownColors.ContainsKey(color) && color.A == 255)
                        {
                            // Add color to the table only if we haven't
                            // done so earlier with other property, and
                            // the color is non-transparent.
                            _knownColors.Add(color, propertyInfo.Name);
                        }
                    }

            // Build the alphabetically sorted array of known colors
            _sortedKnownColors = new Color[_knownColors.Count];
            {
                int index = 0;
                foreach (var color in _knownColors.Keys)
                {
                    _sortedKnownColors[index] = color;
                    ++index;
                }

                // Sorting is case-insensitive by name, so the colour combo boxes list colours
                // alphabetically.
                Array.Sort(_sortedKnownColors, CompareColorsByNames);
            }
        }

        // Compare colors by their names
        static private int CompareColorsByNames(Color c1, Color c2)
        {
            // Both colours must be in _knownColors, which holds for the array sorted above,
            // because it is built from that dictionary's keys.
            return String.Compare(_knownColors[c1], _knownColors[c2], true);
        }

        #region IValueConverter interface definition

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Color)
            {
                var color = (Color)value;
                String result;
                if (!_knownColors.TryGetValue(color, out result))
                {
                    // A colour with no known name is shown as #AARRGGBB; for example A=255, R=16,
                    // G=32, B=48 gives "#FF102030".
                    result = String.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
                }

                return result;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Value should be the string; ignore the rest.
            if (!(value is String))
                return null;

            String str = (String)value;
            foreach (var pair in _knownColors)
            {
                // Names are matched ignoring case, so "red" and "Red" give the same colour.
                if (String.Compare(str, pair.Value, true) == 0)
                    return pair.Key;
            }

            // Unknown color; try to interpret it as `#aarrggbb` string
            if (str.Length < 7)
                return null;
            // The first character is dropped without checking that it is '#'. Six hex digits
            // (`#rrggbb`) carry no alpha and give an opaque colour.
            str = str.Substring(1);
            uint val;
            // Hex text that does not parse, or is longer than eight digits, makes the result null.
            if (UInt32.TryParse(str, System.Globalization.NumberStyles.HexNumber, null, out val))
            {
                if (str.Length == 6)
                    val |= 0xFF000000;
                return Color.FromArgb(
                    ((byte)((val & 0xFF000000)>>24)),
                    ((byte)((val & 0x00FF0000) >> 16)),
                    ((byte)((val & 0x0000FF00) >> 8)),
                    ((byte)(val & 0x000000FF))
                    );
            }
            
            return null;
        }

        #endregion
    }
}
