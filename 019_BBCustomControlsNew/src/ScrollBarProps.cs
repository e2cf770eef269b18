/*
 * Declares one attached bool, ReserveScrollbarSpace, as a registered key with static Get/Set
 * accessors. It defaults to false and has no change callback, so it only stores the flag for
 * whatever style or template reads it.
 */
using System.Windows;

namespace BBCustomControlsNew
{
    /// <summary>
    /// https://stackoverflow.com/questions/10014622/set-scroll-bar-width-in-wpf/17246551#17246551
    /// </summary>
    public static class ScrollBarProps
    {
        public static readonly DependencyProperty ReserveScrollbarSpaceProperty =
            DependencyProperty.RegisterAttached("ReserveScrollbarSpace", typeof(bool), typeof(ScrollBarProps),
                new PropertyMetadata(false));

        public static bool GetReserveScrollbarSpace(DependencyObject obj)
        {
            return (bool)obj.GetValue(ReserveScrollbarSpaceProperty);
        }

        public static void SetReserveScrollbarSpace(DependencyObject obj, bool value)
        {
            obj.SetValue(ReserveScrollbarSpaceProperty, value);
        }
    }

}
