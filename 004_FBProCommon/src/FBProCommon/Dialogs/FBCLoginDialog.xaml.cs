/*
 * Collects an email and password for an account login, with the email prefilled from the client's
 * stored settings, and closes with true only when the client reports Authenticated. The login
 * button is enabled only while both fields are non-empty, and both Email changes and password
 * edits route into UpdateProperties to keep that true. Clicking login first checks the email
 * format, then calls fbcClient.Login synchronously and maps each result to a warning message.
 * Every result except Authenticated leaves the dialog open so the user can retry.
 */
using FBProCommon.Data;
using BBCustomControlsNew;
using System.Threading;
using System.Windows;
using BBLogLibraryCore;
using PrideVex;
using System.Reflection;
using FBProCommon.Properties;

namespace FBProCommon.Dialogs
{
    public partial class FBCLoginDialog : BBDialogBase
    {
        /// <summary>
        /// This is held for the dialog's lifetime. It supplies the stored email at construction and
        /// performs the login.
        /// </summary>
        private FBCClient fbcClient;

        /// <summary>
        /// Every change to Email runs OnPropertyChanged, which re-evaluates whether the login
        /// button is enabled.
        /// </summary>
        public static readonly DependencyProperty EmailProperty = DependencyProperty.Register("Email", typeof(string), typeof(FBCLoginDialog), new PropertyMetadata(null, new PropertyChangedCallback(OnPropertyChanged)));
        public string Email { get { return (string)GetValue(EmailProperty); } set { SetValue(EmailProperty, value); } }

        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FBCLoginDialog)?.UpdateProperties();
        }

        public FBCLoginDialog(Window owner, FBCClient fbcClient)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Owner = owner;
            InitializeComponent();
            this.fbcClient = fbcClient;
            // This is assigned after InitializeComponent because a non-null value fires
            // OnPropertyChanged, which reads btnLogin and pwd, and those only exist once
            // InitializeComponent has run.
            Email = fbcClient.fbcSettings.Email;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose.Click += (object sender, RoutedEventArgs e) => { DialogResult = false; };
        }

        public void UpdateProperties()
        {
            btnLogin.IsEnabled = !(string.IsNullOrEmpty(Email) || string.IsNullOrEmpty(pwd.Password));
        }

        /// <summary>
        /// The password has no property callback in this class, so its change event is wired to the
        /// same check.
        /// </summary>
        private void pwd_PassworChanged(object sender, RoutedEventArgs e)
        {
            UpdateProperties();
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!BBUtils.IsValidEmail(Email))
            {
                // This message is shown with no owner. The early return skips the login call and
                // leaves the dialog open.
                BBDialog.Show(Properties.Resources.Please_enter_a_valid_email, Properties.Resources.Login_to_Flashback_Connect, Owner: null);
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect email");
                return;
            }

            switch (fbcClient.Login(Email, pwd.Password))
            {
                // Only this case closes the dialog. Every other result shows a warning owned by
                // this dialog and keeps it open.
                case FBOClient.UserLoginResult.Authenticated:
                    DialogResult = true;
                    break;
                // Wrong-email and wrong-password results share one message.
                case FBOClient.UserLoginResult.IncorrectEmail:
                case FBOClient.UserLoginResult.IncorrectPassword:
                    BBDialog.Show(Properties.Resources.Incorrect_email_or_password, Properties.Resources.Login_to_Flashback_Connect, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, this);
                    break;
                case FBOClient.UserLoginResult.Locked:
                    BBDialog.Show(Properties.Resources.Your_Flashback_Connect_account_has_been_disabled, Properties.Resources.Login_to_Flashback_Connect, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, this);
                    break;
                case FBOClient.UserLoginResult.Blocked:
                    BBDialog.Show(Properties.Resources.Your_Flashback_Connect_account_has_been_blocked, Properties.Resources.Login_to_Flashback_Connect, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, this);
                    break;
                case FBOClient.UserLoginResult.Timeout:
                    BBDialog.Show(Properties.Resources.Too_many_incorrect_login_attempts, Properties.Resources.Login_to_Flashback_Connect, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, this);
                    break;
                // Any result value not listed above falls back to a generic error message.
                default:
                    BBDialog.Show(Properties.Resources.Undefined_error, Properties.Resources.Login_to_Flashback_Connect, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, this);
                    break;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public static bool Show(Window owner, FBCClient fbcClient)
        {
            return new FBCLoginDialog(owner, fbcClient).ShowDialog() == true;
        }
    }
}
