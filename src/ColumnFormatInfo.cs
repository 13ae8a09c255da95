/*
 * Holds the display settings of one result column and turns them into WPF DataTemplates. The
 * settings are display mode, colors, alignment, and the value and percent format strings. Each
 * settable property raises PropertyChanged only when its value changes, and setting an explicit
 * color clears the matching Default flag. The Real* getters fall back to system or fixed colors
 * only while that flag is set. GetCellTemplate picks a XAML text by column type and DisplayFormat,
 * fills it with string.Format and loads it with XamlReader. The templates name converters by
 * StaticResource key, so those resources must be reachable where a template is applied.
 */
using Interop.AQtime;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace AQtimeGutter
{
    /// <summary>
    /// How a result column shows its values; the number is what the saved layout stores.
    /// </summary>
    enum DisplayKind
    {
        Normal,
        Percent,
        Both,
        Bar,
        Color
    }

    class ColumnFormatInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Property path bound for plain values and by the image and routine-info templates.
        /// </summary>
        private string _bindingPath;
        /// <summary>
        /// Property path bound by the Percent, Bar and Color templates.
        /// </summary>
        private string _percentBindingPath;
        /// <summary>
        /// Passed to the cell formatters as an integer and checked for AQP_TCI_BMPFILENAME to
        /// choose the image template.
        /// </summary>
        private AQ_TABLE_COLUMN_TYPE _columnType;
        private DisplayKind _displayFormat;
        private Color _backColor;
        private Color _fontColor;
        private Color _barColor;
        private Color _zeroColor;
        private Color _maxColor;
        /// <summary>
        /// While one of these flags is true, the matching Real* getter ignores the stored color;
        /// _defColorModeColors covers both the zero and the max color.
        /// </summary>
        private bool _defBackColor;
        private bool _defFontColor;
        private bool _defBarColor;
        private bool _defColorModeColors;
        private HorizontalAlignment _align;
        private string _valueFormatString;
        private string _percentFormatString;

        // public props ////////////////////////////////////////////////////////////
        #region Public properties

        public DisplayKind DisplayFormat
        {
            get { return _displayFormat; }
            set
            {
                // Notifies only on an actual change, so re-assigning the current mode raises no
                // event.
                if (_displayFormat != value)
                {
                    _displayFormat = value;
                    this.RaiseEvent("DisplayFormat");
                }
            }
        }
        public Color BackColor
        {
            get { return _backColor; }
            set
            {
                if (_backColor != value)
                {
                    _backColor = value;
                    // An explicit color turns the system default off, so RealBackColor returns it
                    // from now on; setting DefaultBackColor back to true restores the system color
                    // without losing the stored one.
                    DefaultBackColor = false;
                    this.RaiseEvent("BackColor");
                }
            }
        }
        public Color FontColor
        {
            get { return _fontColor; }
            set
            {
                if (_fontColor != value)
                {
                    _fontColor = value;
                    DefaultFontColor = false;
                    this.RaiseEvent("FontColor");
                }
            }
        }
        public bool DefaultBackColor
        {
            get { return _defBackColor; }
            set
            {
                if (_defBackColor != value)
                {
                    _defBackColor = value;
                    this.RaiseEvent("DefaultBackColor");
                }
            }
        }
        public bool DefaultFontColor
        {
            get { return _defFontColor; }
            set
            {
                if (_defFontColor != value)
                {
                    _defFontColor = value;
                    this.RaiseEvent("DefaultFontColor");
                }
            }
        }
        public Color BarColor
        {
            get { return _barColor; }
            set
            {
                if (_barColor != value)
                {
                    _barColor = value;
                    DefaultBarColor = false;
                    this.RaiseEvent("BarColor");
                }
            }
        }
        public bool DefaultBarColor
        {
            get { return _defBarColor; }
            set
            {
                if (_defBarColor != value)
                {
                    _defBarColor = value;
                    this.RaiseEvent("DefaultBarColor");
                }
            }
        }
        public Color ZeroColor
        {
            get { return _zeroColor; }
            set
            {
                if (_zeroColor != value)
                {
                    _zeroColor = value;
                    // ZeroColor and MaxColor share one flag, so changing either makes both
                    // RealZeroColor and RealMaxColor come from their fields.
                    DefaultColorModeColors = false;
                    this.RaiseEvent("ZeroColor");
                }
            }
        }
        public Color MaxColor
        {
            get { return _maxColor; }
            set
            {
                if (_maxColor != value)
                {
                    _maxColor = value;
                    DefaultColorModeColors = false;
                    this.RaiseEvent("MaxColor");
                }
            }
        }
        public bool DefaultColorModeColors
        {
            get { return _defColorModeColors; }
            set
            {
                if (_defColorModeColors != value)
                {
                    _defColorModeColors = value;
                    this.RaiseEvent("DefaultColorModeColors");
                }
            }
        }
        public Color RealBackColor
        {
            get
            {
                // With the flag set, a changed Windows theme color shows up the next time a
                // template is built, while BackColor keeps its stored value.
                if (_defBackColor)
                {
                    return System.Windows.SystemColors.WindowColor;
                }
                else
                {
                    return BackColor;
                }
            }
        }
        public Color RealFontColor
        {
            get
            {
                if (_defFontColor)
                {
                    return System.Windows.SystemColors.WindowTextColor;
                }
                else
                {
                    return FontColor;
                }
            }
        }
        public Color RealBarColor
        {
            get
            {
                if (_defBarColor)
                {
                    // Fixed red, the same as the constructor's initial BarColor.
                    return System.Windows.Media.Colors.Red;
                }
                else
                {
                    return _barColor;
                }
            }
        }
        public Color RealZeroColor
        {
            get
            {
                if (_defColorModeColors)
                {
                    return System.Windows.Media.Colors.White;
                }
                else
                {
                    return _zeroColor;
                }
            }
        }
        public Color RealMaxColor
        {
            get
            {
                if (_defColorModeColors)
                {
                    return System.Windows.Media.Colors.Red;
                }
                else
                {
                    return _maxColor;
                }
            }
        }
        /// <summary>
        /// Written into every template by enum name, e.g. HorizontalAlignment.Right becomes
        /// 'Right'.
        /// </summary>
        public HorizontalAlignment Alignment
        {
            get { return _align; }
            set
            {
                if (_align != value)
                {
                    _align = value;
                    this.RaiseEvent("Alignment");
                }
            }
        }

        /// <summary>
        /// Passed as the converter parameter in the Normal template; PercentFormatString plays that
        /// role in the Percent template.
        /// </summary>
        public string ValueFormatString
        {
            get { return _valueFormatString; }
            set
            {
                if (_valueFormatString != value)
                {
                    _valueFormatString = value;
                    this.RaiseEvent("ValueFormatString");
                }
            }
        }
        public string PercentFormatString
        {
            get { return _percentFormatString; }
            set
            {
                if (_percentFormatString != value)
                {
                    _percentFormatString = value;
                    this.RaiseEvent("PercentFormatString");
                }
            }
        }

        #endregion

        // private methods /////////////////////////////////////////////////////////
        #region Private methods

        private void RaiseEvent(string propertyName)
        {
            // With no subscribers there is nothing to notify, as in the copy constructor before
            // anyone can subscribe.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        // public methods //////////////////////////////////////////////////////////
        #region Public methods

        public ColumnFormatInfo(string bindingPath, string percentBindingPath,
            AQ_TABLE_COLUMN_TYPE columnType, string columnCaption)
        {
            _bindingPath = bindingPath;
            _percentBindingPath = percentBindingPath;
            _columnType = columnType;

            // Colors are set before the Default flags because each color setter clears its flag;
            // reversing the order would leave the flags false.
            DisplayFormat = DisplayKind.Normal;
            BackColor = System.Windows.Media.Colors.White;
            FontColor = System.Windows.Media.Colors.Black;
            Alignment = HorizontalAlignment.Left;
            DefaultBackColor = true;
            DefaultFontColor = true;

            string defaultFormat;
            // Asks NativeServices for defaults for this column type and caption, with the flag
            // false for the value format and true for the percent format; the same out variable is
            // reused for both.
            NativeServices.GetDefaultColumnFormat(_columnType, columnCaption, false, out defaultFormat);
            ValueFormatString = defaultFormat;
            NativeServices.GetDefaultColumnFormat(_columnType, columnCaption, true, out defaultFormat);
            PercentFormatString = defaultFormat;

            // Same order rule as above: the color first, then its flag.
            BarColor = System.Windows.Media.Colors.Red;
            DefaultBarColor = true;

            MaxColor = System.Windows.Media.Colors.Red;
            ZeroColor = System.Windows.Media.Colors.White;
            DefaultColorModeColors = true;
        }

        /// <summary>
        /// Copies through Assign; no handlers are attached yet, so the setters raise no events
        /// here.
        /// </summary>
        public ColumnFormatInfo(ColumnFormatInfo source)
        {
            Assign(source);
        }

        public void Assign(ColumnFormatInfo source)
        {
            // Binding paths and column type have no setters, so they are copied field by field
            // without notifications; the PropertyChanged subscribers of either instance are left
            // as they are.
            _bindingPath = source._bindingPath;
            _percentBindingPath = source._percentBindingPath;
            _columnType = source._columnType;
            DisplayFormat = source.DisplayFormat;
            BackColor = source.BackColor;
            FontColor = source.FontColor;
            // Each Default flag is copied after its color, since setting the color cleared the
            // flag; copying the flag earlier would lose a source value of true.
            DefaultBackColor = source.DefaultBackColor;
            DefaultFontColor = source.DefaultFontColor;
            Alignment = source.Alignment;
            ValueFormatString = source.ValueFormatString;
            PercentFormatString = source.PercentFormatString;
            BarColor = source.BarColor;
            DefaultBarColor = source.DefaultBarColor;
            ZeroColor = source.ZeroColor;
            MaxColor = source.MaxColor;
            DefaultColorModeColors = source.DefaultColorModeColors;
        }

        /// <summary>
        /// Compares every display setting but not the binding paths or column type; it overloads
        /// rather than overrides object.Equals, so collections and == still use reference equality.
        /// </summary>
        public bool Equals(ColumnFormatInfo compared)
        {
            if (compared == null)
            {
                return false;
            }
            if (this.DisplayFormat != compared.DisplayFormat)
            {
                return false;
            }
            if (this.BackColor != compared.BackColor)
            {
                return false;
            }
            if (this.FontColor != compared.FontColor)
            {
                return false;
            }
            if (this.DefaultFontColor != compared.DefaultFontColor)
            {
                return false;
            }
            if (this.DefaultBackColor != compared.DefaultBackColor)
            {
                return false;
            }
            if (this.Alignment != compared.Alignment)
            {
                return false;
            }
            if (this.ValueFormatString != compared.ValueFormatString)
            {
                return false;
            }
            if (this.PercentFormatString != compared.PercentFormatString)
            {
                return false;
            }
            if (this.BarColor != compared.BarColor)
            {
                return false;
            }
            if (this.DefaultBarColor != compared.DefaultBarColor)
            {
                return false;
            }
            if (this.ZeroColor != compared.ZeroColor)
            {
                return false;
            }
            if (this.MaxColor != compared.MaxColor)
            {
                return false;
            }
            if (this.DefaultColorModeColors != compared.DefaultColorModeColors)
            {
                return false;
            }
            return true;
        }


        #endregion

        // INotifyPropertyChanged implementation ///////////////////////////////////
        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        // exchange props //////////////////////////////////////////////////////////
        #region Exchange props

        public DataTemplate GetCellTemplate(double fontSize)
        {
            string xaml = null;
            // Bitmap file name columns always show an image, whatever DisplayFormat says.
            if (_columnType == AQ_TABLE_COLUMN_TYPE.AQP_TCI_BMPFILENAME)
            {
                xaml = GetImageTemplateText(_bindingPath);
            }
            else
            {
                switch (DisplayFormat)
                {
                    case DisplayKind.Normal:
                        xaml = GetNormalTemplateText(_bindingPath, fontSize);
                        break;

                    case DisplayKind.Percent:
                        // Percent, Bar and Color all read the percent path; only Normal reads the
                        // value path.
                        xaml = GetPercentTemplateText(_percentBindingPath, fontSize);
                        break;

                    case DisplayKind.Bar:
                        xaml = GetBarTemplateText(_percentBindingPath);
                        break;

                    case DisplayKind.Color:
                        xaml = GetColorTemplateText(_percentBindingPath);
                        break;
                }
            }

            // The template is built from the XML text here, so malformed text fails at this call
            // rather than when cells render.
            StringReader rdr = new StringReader(xaml);
            XmlReader xmlReader = XmlReader.Create(rdr);
            return (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Load(xmlReader);
        }

        private string ColorToString(System.Windows.Media.Color c)
        {
            // Produces #AARRGGBB hex, e.g. opaque red (A=255, R=255, G=0, B=0) gives #FFFF0000,
            // which XAML accepts as a color or brush.
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        }

        private string GetNormalTemplateText(string bindingPath, double fontSize)
        {
            // Doubled braces escape string.Format so the StaticResource markup survives.
            // InvariantCulture keeps a font size such as 12.5 as '12.5' rather than '12,5', which
            // XAML could not parse. The converter receives the column type as an Int32 and the
            // value format string in its parameter array.
            return string.Format(CultureInfo.InvariantCulture, @"
<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:code='clr-namespace:AQtimeGutter' xmlns:sys='clr-namespace:System;assembly=mscorlib'>
<Grid Background='{0}'>
    <TextBlock Foreground='{1}' HorizontalAlignment='{3}' FontSize='{4}'>
        <TextBlock.Text>
            <Binding Converter='{{StaticResource AQtime.CellDataFormatter}}' Path='{2}'>            
                <Binding.ConverterParameter>
                    <x:Array Type='sys:Object'>
                        <sys:Int32>{5}</sys:Int32>
                        <sys:String>{6}</sys:String>
                    </x:Array>
                </Binding.ConverterParameter>
            </Binding>
        </TextBlock.Text>
    </TextBlock>
</Grid>
</DataTemplate>
            ",
                ColorToString(RealBackColor), ColorToString(RealFontColor), bindingPath,
                Enum.GetName(typeof(HorizontalAlignment), Alignment),
                fontSize,
                (int)_columnType, _valueFormatString);
        }

        private string GetImageTemplateText(string bindingPath)
        {
            // Binds the image source straight to the value path with no converter; only the back
            // color and alignment apply.
            return string.Format(CultureInfo.InvariantCulture, @"
<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:code='clr-namespace:AQtimeGutter' xmlns:sys='clr-namespace:System;assembly=mscorlib'>
<Grid Background='{0}'>
    <Image HorizontalAlignment='{2}'>
        <Image.Source>
            <Binding Path='{1}'/>            
        </Image.Source> 
    </Image>
</Grid>
</DataTemplate>
            ",
                ColorToString(RealBackColor), bindingPath, Enum.GetName(typeof(HorizontalAlignment), Alignment));
        }

        private string GetPercentTemplateText(string bindingPath, double fontSize)
        {
            // Same layout as the Normal template, but with the percent formatter key and the
            // percent format string.
            return string.Format(CultureInfo.InvariantCulture, @"
<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:code='clr-namespace:AQtimeGutter' xmlns:sys='clr-namespace:System;assembly=mscorlib'>
<Grid Background='{0}'>
    <TextBlock Foreground='{1}' HorizontalAlignment='{3}' FontSize='{4}'>
        <TextBlock.Text>
            <Binding Converter='{{StaticResource AQtime.CellPercentDataFormatter}}' Path='{2}'>            
                <Binding.ConverterParameter>
                    <x:Array Type='sys:Object'>
                        <sys:Int32>{5}</sys:Int32>
                        <sys:String>{6}</sys:String>
                    </x:Array>
                </Binding.ConverterParameter>
            </Binding>
        </TextBlock.Text>
    </TextBlock>
</Grid>
</DataTemplate>
            ",
                ColorToString(RealBackColor), ColorToString(RealFontColor), bindingPath,
                Enum.GetName(typeof(HorizontalAlignment), Alignment),
                fontSize,
                (int)_columnType,
                _percentFormatString);
        }

        private string GetBarTemplateText(string bindingPath)
        {
            // A ProgressBar on a 0 to 100 scale draws the value, and WPF sizes the element named
            // PART_Indicator within PART_Track, so those names must stay. FallbackValue 0 gives an
            // empty bar when the binding cannot produce a value. The indicator is filled with the
            // bar color and outlined with the font color.
            return string.Format(CultureInfo.InvariantCulture, @"
<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:code='clr-namespace:AQtimeGutter'>
    <ProgressBar Minimum='0' Maximum='100'>
        <ProgressBar.Value>
            <Binding Path='{0}' Mode='OneWay' Converter='{{StaticResource AQtime.NullEliminator}}' FallbackValue='0'/>
        </ProgressBar.Value>
        <ProgressBar.Template>
            <ControlTemplate>
                <Border Name='PART_Track' Background='{1}'>
                    <Border Name='PART_Indicator' Background='{2}' BorderBrush='{3}' BorderThickness='1' HorizontalAlignment='{4}' Margin='0,1,0,1'/>
                </Border>
            </ControlTemplate>
        </ProgressBar.Template>
    </ProgressBar>
</DataTemplate>

            ",
                bindingPath,
                RealBackColor, RealBarColor, RealFontColor,
                Enum.GetName(typeof(HorizontalAlignment), Alignment));
        }

        private string GetColorTemplateText(string bindingPath)
        {
            // Draws a square whose width follows the outer border's height, colored by
            // PercentToColorConverter between the zero color ({3}) and the max color ({4}). The
            // zero color is also the fallback, and the DataTrigger collapses the square when the
            // bound value is null.
            return string.Format(CultureInfo.InvariantCulture, @"
<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:code='clr-namespace:AQtimeGutter'>
    <Border Background='{1}' x:Name='CellBack'>
        <Border x:Name='ColorBox' HorizontalAlignment='{2}' Width='{{Binding ElementName=CellBack,Path=ActualHeight}}' VerticalAlignment='Stretch'>
            <Border.Background>
                <SolidColorBrush>
                    <SolidColorBrush.Color>
                        <Binding Path='{0}' Converter='{{StaticResource AQtime.PercentToColorConverter}}' FallbackValue='{3}'>
                            <Binding.ConverterParameter>
                                <x:Array Type='Color'>
                                    <Color>{3}</Color>
                                    <Color>{4}</Color>            
                                </x:Array>
                            </Binding.ConverterParameter>
                        </Binding>
                    </SolidColorBrush.Color>
                </SolidColorBrush>
            </Border.Background>
            <Border.Triggers>
            </Border.Triggers>
        </Border>
    </Border>
    <DataTemplate.Triggers>
        <DataTrigger Value='{{x:Null}}'>
            <DataTrigger.Binding>
                <Binding Path='{0}'/>
            </DataTrigger.Binding>
            <DataTrigger.Setters>
                <Setter TargetName='ColorBox' Property='Visibility' Value='Collapsed'/>
            </DataTrigger.Setters>
        </DataTrigger>
    </DataTemplate.Triggers>
</DataTemplate>

            ",
                bindingPath,
                ColorToString(RealBackColor), Enum.GetName(typeof(HorizontalAlignment), Alignment),
                ColorToString(RealZeroColor), ColorToString(RealMaxColor));
        }

        public DataTemplate GetRoutineInfoCellTemplate()
        {
            string tmplt;
            // Shows an 8 by 8 dot in the font color; VisibilityConverter derives its visibility
            // from the value path, and it is collapsed when the binding fails. DisplayFormat and
            // font size play no part here.
            tmplt = string.Format(CultureInfo.InvariantCulture, @"
<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:code='clr-namespace:AQtimeGutter' xmlns:sys='clr-namespace:System;assembly=mscorlib'>
<Grid Background='{0}' Margin='0,0,0,0'>    
    <Ellipse Stretch='Uniform' HorizontalAlignment='{1}' VerticalAlignment='Center' Width='8' Height='8'>
        <Ellipse.Visibility>
            <Binding Path='{2}' Converter='{{StaticResource AQtime.VisibilityConverter}}' FallbackValue='Collapsed'/>
        </Ellipse.Visibility>
        <Ellipse.Fill>
            <SolidColorBrush Color='{3}'/>
        </Ellipse.Fill>
    </Ellipse>   
</Grid>
</DataTemplate>
            ",
                ColorToString(RealBackColor),
                Enum.GetName(typeof(HorizontalAlignment), Alignment), _bindingPath, ColorToString(RealFontColor));
            StringReader rdr = new StringReader(tmplt);
            XmlReader xmlReader = XmlReader.Create(rdr);
            return (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Load(xmlReader);
        }

        #endregion
    };
}
