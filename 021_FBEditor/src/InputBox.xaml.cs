/*
 * Shows a modal prompt with one or two labelled text fields, prefilled with defaults; the OK and
 * Cancel handlers set DialogResult, which ends a ShowDialog call with true or false, and the
 * caller then reads Value1 and Value2.
 */
using System.Windows;
using System.Windows.Controls;

namespace FBEditor
{
    /// <summary>
    /// Логика взаимодействия для InputBox.xaml
    /// </summary>
    public partial class InputBox : Window
    {
        public InputBox(string sTitle, string sPrompt1, string sDefaultValue1,
                        string sPrompt2, string sDefaultValue2
            )
        {
            InitializeComponent();
            this.Title = sTitle;
            this.lbPrompt1.Content = sPrompt1;
            this.tbValue1.Text = sDefaultValue1;
            // An empty second prompt hides the second label and box. Hidden still reserves their
            // layout space, unlike Collapsed, so the fitted height includes them.
            if (sPrompt2.Length > 0)
            {
                this.lbPrompt2.Content = sPrompt2;
                this.tbValue2.Text = sDefaultValue2;
            }
            else
            {
                this.lbPrompt2.Visibility = Visibility.Hidden;
                this.tbValue2.Visibility = Visibility.Hidden;
            }
            SizeToContent = System.Windows.SizeToContent.Height;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        public string Value1
        {
            get { return this.tbValue1.Text; }
        }
        public string Value2
        {
            get { return this.tbValue2.Text; }
        }
    }
}
