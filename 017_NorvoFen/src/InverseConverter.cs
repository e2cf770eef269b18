/*
 * Inverts a bound value by its type: booleans are negated, while doubles and each side of a
 * Thickness become their reciprocals.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NorvoFen
{
    /// <summary>
    /// Inverts a value
    /// </summary>
    public class InverseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
                return !(bool)value;
            else if (value is double)
                return 1.0 / (double)value;
            else if(value is System.Windows.Thickness)
            {
                Thickness t = (Thickness)value;

                return new Thickness(
                    1.0 / t.Left,
                    1.0 / t.Top,
                    1.0 / t.Right,
                    1.0 / t.Bottom);
            }
            else
                return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object retValue = Convert(value, targetType, parameter, culture);

            // Negation and reciprocal undo themselves, so ConvertBack reuses Convert. Unsupported
            // types become Binding.DoNothing, which leaves the source unchanged.
            if (retValue == DependencyProperty.UnsetValue)
                return Binding.DoNothing;

            return retValue;
        }
    }
}
