/*
 * Uses reflection to reach a private static field of SystemParameters and sets it to false
 * whenever MenuDropAlignment reports true, so popups align as if that setting were off. Init must
 * run first, and the change is applied again on every SystemParameters property change.
 */
using System.Reflection;
using System.Windows;

namespace NorvoFen
{
    public class NorvoFenHelper
    {
        private static FieldInfo MenuDropAlignmentField;

        public static void Init()
        {
            MenuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
            EnsureStandardPopupAlignment();
            // Removing the handler before adding it keeps repeated Init calls from attaching
            // duplicate handlers.
            SystemParameters.StaticPropertyChanged -= SystemParameters_StaticPropertyChanged;
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
        }

        private static void SystemParameters_StaticPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            EnsureStandardPopupAlignment();
        }

        private static void EnsureStandardPopupAlignment()
        {
            if (SystemParameters.MenuDropAlignment && MenuDropAlignmentField != null)
            {
                MenuDropAlignmentField.SetValue(null, false);
            }
        }
    }
}
