/*
 * Modal dialog that collects an email address and a message. The static Show method builds it,
 * waits for the user, and copies both fields out only when the OK button ends it with true. The
 * email handler keeps OK enabled only while the address passes the email check.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBUtils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FBProHubUI
{
    /// <summary>
    /// Interaction logic for CrashDialog.xaml
    /// </summary>
    public partial class CrashDialog : BBDialogBase
    {
        public static String CurrentLanguage
        {
            get
            {
                // An empty or null culture in the app's shared settings falls back to "EN", and
                // the result is lowercased, so "DE" gives "de".
                String cul = ((App)App.Current).commonSettings.LocalizationCulture;
                if(String.IsNullOrEmpty(cul) )
                {
                    cul = "EN";
                }
                return cul.ToLower();
            }
        }

        public CrashDialog()
        {
            InitializeComponent();
            BaseOptions.Topmost = true;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The close button is hooked once the template has been applied, and it ends the
            // dialog as a cancel.
            btnClose.Click += delegate { DialogResult = false; };
        }

        public static bool Show(out String Email, out String Text)
        {
            // Callers get empty strings when the dialog is cancelled.
            Email = "";
            Text = "";

            CrashDialog cd = new CrashDialog();
            bool err = cd.ShowDialog().Value;
            if (err)
            {
                Email = cd.edtEmail.Text;
                Text = cd.edtText.Text;
            }
            return err;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Run_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBUtils.NavigateWeb(FBConst.HelpUrl + "/l/" + CurrentLanguage+ "/article/8hsnh2ysem");
        }

        private void edtEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            btnOk.IsEnabled = !String.IsNullOrWhiteSpace(edtEmail.Text) && BBUtils.IsValidEmail(edtEmail.Text);
        }
    }
}
