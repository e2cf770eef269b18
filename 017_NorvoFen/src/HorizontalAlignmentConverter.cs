/*
 * Maps between HorizontalAlignment and TextAlignment in both directions. Convert inspects the
 * runtime type of the value and picks the matching table, so ConvertBack simply reuses Convert.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace NorvoFen
{
    /// <summary>
    /// <para>Converts a HorizontalAlignment to a TextAlignment, or vice versa.</para>
    /// <para>HorizontalAlignment.Stretch = TextAlignment.Justify</para>
    /// </summary>
    public sealed class HorizontalAlignmentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value is HorizontalAlignment)
            {
                switch ((HorizontalAlignment)value)
                {
                    case HorizontalAlignment.Left:
                        return TextAlignment.Left;
                    case HorizontalAlignment.Center:
                        return TextAlignment.Center;
                    case HorizontalAlignment.Right:
                        return TextAlignment.Right;
                    case HorizontalAlignment.Stretch:
                        return TextAlignment.Justify;
                }
            }
            else if(value is TextAlignment)
            {
                switch ((TextAlignment)value)
                {
                    case TextAlignment.Left:
                        return HorizontalAlignment.Left;
                    case TextAlignment.Center:
                        return HorizontalAlignment.Center;
                    case TextAlignment.Right:
                        return HorizontalAlignment.Right;
                    case TextAlignment.Justify:
                        return HorizontalAlignment.Stretch;
                }
            }

            // Reached for null, for any other type, and for enum values outside the four named
            // cases; UnsetValue makes the binding fall back to its default.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Because Convert detects the input type itself, sending the target value back through
            // it yields the source type, e.g. TextAlignment.Justify returns
            // HorizontalAlignment.Stretch.
            return Convert(value, targetType, parameter, culture);
        }
    }
}
