// Stands in for the maker's older BBCustomControls side-dialog helpers that 018's XAML names: the
// IsWaiting flag of a dialog host, the host class and an inverting bool converter.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace BBCustomControls
{
    public static class SideDialogBase
    {
        /// <summary>Set on a dialog host while it waits for an action to end; its dialogs are disabled meanwhile.</summary>
        public static readonly DependencyProperty IsWaitingProperty =
            DependencyProperty.RegisterAttached("IsWaiting", typeof(bool), typeof(SideDialogBase), new PropertyMetadata(false));

        public static bool GetIsWaiting(DependencyObject obj) { return (bool)obj.GetValue(IsWaitingProperty); }
        public static void SetIsWaiting(DependencyObject obj, bool value) { obj.SetValue(IsWaitingProperty, value); }
    }

    /// <summary>Hosts side dialogs.</summary>
    public class SideDialogRunnerBase : ContentControl
    {
    }

    public class InverseBooleanConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool && (bool)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool && (bool)value);
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
