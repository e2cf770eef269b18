using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

using FBTypesCore;

namespace FBEditorControls
{
    /// <summary>
    /// Formats one entry of the encoder lists: typ "mp4v" for a TVideoEncoderInfoCore, "aac" for a
    /// TAudioEncoderInfoCore. With valuesList ("yes,no" resource keys) it gives whether the encoder
    /// is hardware; otherwise the encoder name, followed by hwVal in brackets for a hardware one.
    /// </summary>
    public class TFBVideoEncoderParametersCoreArrayToFormattedStrConverter : IValueConverter
    {
        public string typ { get; set; }
        public string hwVal { get; set; }
        public string valuesList { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            TVideoEncoderInfoCore video = typ == "aac" ? null : value as TVideoEncoderInfoCore;
            string name = video != null ? video.sName : (value as TAudioEncoderInfoCore)?.sName;
            bool hardware = video != null && video.bHardware;

            if (!string.IsNullOrEmpty(valuesList))
            {
                string[] values = valuesList.Split(',');
                string key = values[hardware ? 0 : values.Length - 1];
                return Application.Current?.TryFindResource(key) as string ?? key.TrimStart('_');
            }

            return hardware && !string.IsNullOrEmpty(hwVal) ? string.Format("{0} ({1})", name, hwVal) : name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
