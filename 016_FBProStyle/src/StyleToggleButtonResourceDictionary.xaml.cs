/*
 * Code-behind for a resource dictionary whose click handler, when the sender has FBButton's
 * ClearFocusOnClick value set, queues BBUtils.ClearFocus on the application dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using PrideVex;
using FBThirdPartyToolkit;

namespace FBProStyle
{
    using System.Windows.Controls;

    /// <summary>
    /// StyleToggleButton.xaml 的交互逻辑
    /// </summary>
    public partial class StyleToggleButtonResourceDictionary : ResourceDictionary
    {
        public StyleToggleButtonResourceDictionary()
        {
            InitializeComponent();
        }

        private void ClickHandler(object sender, RoutedEventArgs e)
        {
            // Application.Current can be null, and the dispatcher call below needs it.
            if (Application.Current != null && FBButton.GetClearFocusOnClick(sender as DependencyObject))
            {
                // BeginInvoke runs the clear later, after the current click handling returns,
                // rather than inside it.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    BBUtils.ClearFocus(sender as FrameworkElement);
                }));
            }
        }
    }
}
