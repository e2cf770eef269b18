/*
 * Scales an opacity fraction to a 0–100 percentage for display and back again, so 0.25 shows as 25
 * and 25 returns 0.25.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FBProEditorUI.Data
{
    public class OpacityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToDouble(value) * 100;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToDouble(value) / 100;
        }

    }
}
