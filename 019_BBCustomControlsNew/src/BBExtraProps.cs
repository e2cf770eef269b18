/*
 * Declares four attached properties that any element can carry: an opacity, two on/off flags and a
 * corner radius. Each one is a registered key plus a static Get/Set pair that reads or writes the
 * value on the given object. None has a change callback, so setting a value only stores it, and it
 * takes effect only where a style, template or binding reads it.
 */
using System.Windows;

namespace BBCustomControlsNew
{
    /// <summary>
    /// Aici se vor gasi declarate proprietati aditionale
    /// </summary>
    public static class BBExtraProps
    {
        /// <summary>
        /// Defaults to 1.0 when never set, and there is no range check, so any double is stored as
        /// given.
        /// </summary>
        public static readonly DependencyProperty InnerOpacityProperty =
              DependencyProperty.RegisterAttached("InnerOpacity", typeof(double), typeof(BBExtraProps), new PropertyMetadata(1.0));

        public static double GetInnerOpacity(DependencyObject obj)
        {
            return (double)obj.GetValue(InnerOpacityProperty);
        }

        public static void SetInnerOpacity(DependencyObject obj, double value)
        {
            obj.SetValue(InnerOpacityProperty, value);
        }

        /// <summary>
        /// Both flags default to true, so an element opts out by setting false.
        /// </summary>
        public static readonly DependencyProperty IsFocusedBorderProperty =
      DependencyProperty.RegisterAttached("IsFocusedBorder", typeof(bool), typeof(BBExtraProps), new PropertyMetadata(true));

        public static bool GetIsFocusedBorder(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsFocusedBorderProperty);
        }

        public static void SetIsFocusedBorder(DependencyObject obj, bool value)
        {
            obj.SetValue(IsFocusedBorderProperty, value);
        }

        public static readonly DependencyProperty IsHoverSelectorProperty =
        DependencyProperty.RegisterAttached("IsHoverSelector", typeof(bool), typeof(BBExtraProps), new PropertyMetadata(true));

        public static bool GetIsHoverSelector(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsHoverSelectorProperty);
        }

        public static void SetIsHoverSelector(DependencyObject obj, bool value)
        {
            obj.SetValue(IsHoverSelectorProperty, value);
        }

        /// <summary>
        /// With no metadata the default is default(CornerRadius), which is zero on every corner;
        /// CornerRadiusConverter turns text such as "4" or "4,0,4,0" into the value.
        /// </summary>
        [System.ComponentModel.TypeConverterAttribute(typeof(CornerRadiusConverter))]
        public static readonly DependencyProperty InnerCornerRadiusProperty =
         DependencyProperty.RegisterAttached("InnerCornerRadius", typeof(CornerRadius), typeof(BBExtraProps));

        public static CornerRadius GetInnerCornerRadius(DependencyObject obj)
        {
            return (CornerRadius)obj.GetValue(InnerCornerRadiusProperty);
        }

        public static void SetInnerCornerRadius(DependencyObject obj, CornerRadius value)
        {
            obj.SetValue(InnerCornerRadiusProperty, value);
        }
    }
}
