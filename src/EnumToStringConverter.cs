/*
 * Turns Angle and LayoutMode values into display text for one-way WPF bindings by looking up
 * string resources in the application's resource dictionaries. Any other input, an enum value
 * without a case, or a failed lookup or cast gives an empty string instead of an exception.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace EyefinityPro
{
    public sealed class EnumToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Empty string is the fallback returned for every input that matches no case below.
            string result = string.Empty; 
            // A key missing from the resources makes FindResource throw, and a non-string resource
            // makes the cast throw; the empty catch turns both into the fallback.
            try
            {
                if(value is Angle)
                {
                    switch((Angle)value)
                    {
                        case Angle.L:
                            result = (string)Application.Current.FindResource("Landscape");
                            break;
                        case Angle.LF:
                            result = (string)Application.Current.FindResource("LandscapeFlipped");
                            break;
                        case Angle.P:
                            result = (string)Application.Current.FindResource("Portrait");
                            break;
                        case Angle.PF:                         
                            result = (string)Application.Current.FindResource("PortraitFlipped");
                            break;
                        default:
                            break;
                    }
                }
                else if(value is LayoutMode)
                {
                    switch ((LayoutMode)value)
                    {
                        case LayoutMode.Fill:
                            result = (string)Application.Current.FindResource("Fill");
                            break;
                        case LayoutMode.Fit:
                            result = (string)Application.Current.FindResource("Fit");
                            break;
                        case LayoutMode.Expand:
                            result = (string)Application.Current.FindResource("Expand");
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// The conversion is one way: text cannot be mapped back, so any binding that writes to the
        /// source fails here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
