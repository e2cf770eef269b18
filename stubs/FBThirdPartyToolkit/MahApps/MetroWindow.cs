// Stands in for FBThirdPartyToolkit.MahApps.MetroWindow (the toolkit's MahApps window): a plain
// window that also shows its Title through TitleTemplate in a bar above the content when one is set
// (template in Themes/Generic.xaml).
using System.Windows;

namespace FBThirdPartyToolkit.MahApps
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty TitleTemplateProperty =
            DependencyProperty.Register("TitleTemplate", typeof(DataTemplate), typeof(MetroWindow), new PropertyMetadata(null));

        static MetroWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(typeof(MetroWindow)));
        }

        public DataTemplate TitleTemplate
        {
            get { return (DataTemplate)GetValue(TitleTemplateProperty); }
            set { SetValue(TitleTemplateProperty, value); }
        }
    }
}
