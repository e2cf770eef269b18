/*
 * Multiplies every bound value together, producing a double when all inputs are doubles and a
 * Thickness when any input is a Thickness. A first pass checks the types and decides the result
 * type. A second pass folds the product, starting from 1.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace NorvoFen
{
    public class MultiplyValuesConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // If this is true, then we mutlitply Thickness instead of double
            bool isThickness = false;

            // First, ensure all values are of type double or Thickness
            foreach (var value in values)
            {
                // A single value of any other type, including null, rejects the whole set with
                // UnsetValue.
                if (value is Thickness)
                    isThickness = true;
                else if (!(value is double))
                    return DependencyProperty.UnsetValue;
            }

            double returnValue = 1.0;
            Thickness thicknessReturnValue = new Thickness(1.0);

            // Perform the operations
            foreach (var value in values)
            {
                if (isThickness)
                {
                    Thickness t;

                    if (value is Thickness)
                        t = (Thickness)value;
                    else
                        t = new Thickness((double)value);

                    thicknessReturnValue = new Thickness(
                        thicknessReturnValue.Left * t.Left,
                        thicknessReturnValue.Top * t.Top,
                        thicknessReturnValue.Right * t.Right,
                        thicknessReturnValue.Bottom * t.Bottom);
                }
                else
                {
                    returnValue *= (double)value;
                }
            }

            // An empty values array skips both loops and returns the double 1.0.
            if (isThickness)
                return thicknessReturnValue;
            else
                return returnValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
