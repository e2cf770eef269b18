using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace NorvoFenNew
{
    /// <summary>
    /// Icon of the given kind; its look comes from the FBPackIcon style of Themes/FBTheme.xaml.
    /// </summary>
    public class FBPackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register("Kind", typeof(FBPackIconKind), typeof(FBPackIcon));

        public FBPackIconKind Kind
        {
            get { return (FBPackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }
    }

    public class FBPopupBox : MaterialDesignThemes.Wpf.PopupBox
    {
    }

    /// <summary>
    /// Toggle button whose ContextMenu is its popup: checking opens the menu under the button,
    /// closing the menu unchecks it.
    /// </summary>
    public class FBToggleButtonWithPopup : ToggleButton
    {
        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            if (ContextMenu != null)
            {
                ContextMenu.PlacementTarget = this;
                ContextMenu.Placement = PlacementMode.Bottom;
                ContextMenu.Closed -= ContextMenu_Closed;
                ContextMenu.Closed += ContextMenu_Closed;
                ContextMenu.IsOpen = true;
            }
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            IsChecked = false;
        }
    }

    /// <summary>
    /// IconKind shows an FBPackIcon of that kind as the button's content.
    /// </summary>
    public static class Button
    {
        public static readonly DependencyProperty IconKindProperty = DependencyProperty.RegisterAttached("IconKind", typeof(FBPackIconKind), typeof(Button),
            new PropertyMetadata((d, e) => (d as ContentControl).Content = new FBPackIcon { Kind = (FBPackIconKind)e.NewValue }));

        public static void SetIconKind(DependencyObject element, FBPackIconKind value)
        {
            element.SetValue(IconKindProperty, value);
        }
    }
}
