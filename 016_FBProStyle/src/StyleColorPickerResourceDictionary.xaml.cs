/*
 * Code-behind for a resource dictionary: checking its toggle button opens an EyeDropperWindow
 * modally, and an accepted dialog copies SelectedColor into the BBColor that is the button's
 * DataContext.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using FBThirdPartyToolkit;

namespace FBProStyle
{
    /// <summary>
    /// StyleColorPicker.xaml 的交互逻辑
    /// </summary>
    public partial class StyleColorPickerResourceDictionary : ResourceDictionary
    {
        public StyleColorPickerResourceDictionary()
        {
            InitializeComponent();
        }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            var window = new EyeDropperWindow();
            var button = sender as ToggleButton;
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // leaves the color unchanged.
            if (window.ShowDialog() == true)
            {
                if (button.DataContext is BBColor color)
                    color.Color = window.SelectedColor;
            }
            // The button is unchecked on every path, so it springs back and can open the dialog
            // again.
            button.IsChecked = false;
        }

        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {

        }

    }
}
