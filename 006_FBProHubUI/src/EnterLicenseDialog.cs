/*
 * Modal dialog that takes a license key, either typed or read from a file, and closes with true
 * only when the key is accepted. Both paths go through SaveLicense. It first checks the key
 * locally to get the key string and whether it is an offline license. It then passes those to
 * CheckAndUpdateLicense, which verifies them with the server, updates the app's license and
 * persists a settings flag. On any failure an error message is shown and the dialog stays open for
 * another try. An optional centre point places the window manually once its size is known.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using PrideVex;
using FBUtils;
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace FBProHubUI
{
    /// <summary>
    /// Interaction logic for EnterLicense.xaml
    /// </summary>
    public partial class EnterLicenseDialog : BBDialogBase
    {
        /// <summary>
        /// When set, the window is centred on this screen point in the Loaded handler.
        /// </summary>
        Point? dialogCenter;
        MainWindow mainWindow => Application.Current.MainWindow as MainWindow;
        App app = (App)App.Current;

        public EnterLicenseDialog(Window owner, bool topmost, Point? dialogCenter)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();
            Owner = owner;
            BaseOptions.Topmost = topmost;
            this.dialogCenter = dialogCenter;

            if (dialogCenter != null)
            {
                // Manual startup location keeps WPF from positioning the window itself, so the
                // Left and Top set in the Loaded handler take effect.
                WindowStartupLocation = WindowStartupLocation.Manual;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void BBDialogBase_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (dialogCenter != null)
            {
                // This is done at load because ActualWidth and ActualHeight are only known after
                // layout. For example, centre (800,600) with a 400x300 window gives Left 600 and
                // Top 450.
                Left = dialogCenter.Value.X - ActualWidth / 2;
                Top = dialogCenter.Value.Y - ActualHeight / 2;
            }
            edtLicenseKey.Focus();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The close button closes without setting DialogResult, so Show returns false.
            btnClose.Click += btnCancel_Click;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Close();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void edtLicenseKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // OK is enabled only while the key has non-whitespace text.
            btnOk.IsEnabled = !String.IsNullOrWhiteSpace(edtLicenseKey.Text);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            
            if (SaveLicense(edtLicenseKey.Text, false))
            {
                DialogResult = true;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private bool SaveLicense(string license, bool isLicenseFile)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            string licenceKeyStr; 
            bool isOfflineLicense;
            // A key that fails this local check is reported as Invalid without any server call,
            // with no license data.
            bool ret = CDSLicense.CheckLicense(license, out licenceKeyStr, out isOfflineLicense);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Check license returned {0}", ret);

            if (ret)
            {
                ret = CheckAndUpdateLicense(licenceKeyStr, isOfflineLicense, isLicenseFile);
            }
            else
            {
                CDSLicense.ShowLicenseErrorMessage(this, CDSLicense.VerifyLicenseResult.Invalid,
                    FBConst.AppNameFriendly, FBConst.AppNameLong, FBCommon.SupportLink, FBCommon.LicenseHelpLink, FBConst.AccountUrl, FBCommon.SalesLink, FBCommon.UpgradeLink, null, true, isLicenseFile);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
            return ret;
        }

        private bool CheckAndUpdateLicense(string licenseKey, bool isOfflineLicense, bool isLicenseFile)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter isOfflineLicense: {0}, isLicenseFile: {1}", isOfflineLicense, isLicenseFile);

            string cdsUrl = FBConst.CDSUrl; 

            LicenceData licenceData;
            string errMsg;
            ExtraLicenceDetails extraDetails;
            // The server result alone decides the return value below. The license data and error
            // text it outputs are handed on to the app or to the error message.
            CDSLicense.VerifyLicenseResult res = CDSLicense.CheckLicenseOnServer(cdsUrl, licenseKey, isOfflineLicense, FBConst.ProductNameLong, FBConst.AppVersion, FBConst.AppLangFull, out licenceData, out errMsg, out extraDetails);
            if (res == CDSLicense.VerifyLicenseResult.Valid)
            {
                // Update the license (first check if it's different than the current license)
                if (isOfflineLicense ||
                    CDSLicense.UnformatLicenseKey(licenseKey) != CDSLicense.UnformatLicenseKey(FBCommon.LicenseDetails?.LicenceInfo?.Key))
                {
                    // This is read before UpdateLicense changes the status, so the message can
                    // tell a changed license from a first unlock.
                    bool wasValidLic = FBCommon.LicenseStatus == RegSysLicenceStatus.Valid;

                    // An offline license is always applied. An online key is applied only if its
                    // unformatted form differs from the current key, so re-entering the same key
                    // skips the update and the thanks message but still returns true.
                    app.UpdateLicense(licenceData, errMsg, extraDetails, true);
                    BBDialog.Show(wasValidLic ? Properties.Resources.Thanks_Youve_changed_the_license : Properties.Resources.Thanks_Flashback_is_unlocked, mainWindow.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Information, this);
                }

                // If license now is valid, set some flags 
                if (FBCommon.LicenseStatus == RegSysLicenceStatus.Valid)
                {
                    // The flag is cleared and saved whenever the status is valid after
                    // verification, even if the key was unchanged.
                    app.commonSettings.MessageOnFullLicense = false;
                    app.commonSettings.Save(false);
                }
            }
            else
            {
                CDSLicense.ShowLicenseErrorMessage(this, res, 
                    FBConst.AppNameFriendly, FBConst.AppNameLong, FBCommon.SupportLink, FBCommon.LicenseHelpLink, FBConst.AccountUrl, FBCommon.SalesLink, FBCommon.UpgradeLink, licenceData, true, isLicenseFile);
            }

            bool isValidLic = res == CDSLicense.VerifyLicenseResult.Valid;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", isValidLic);
            return isValidLic;
        }

        private void Run_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // Open a file selection dialog
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = FBProHubUI.Properties.Resources.Select_license_file;
            dlg.Filter = FBProHubUI.Properties.Resources.License_file_filter;

            if (dlg.ShowDialog() == true)
            {
                // Read the license file and save the license
                try
                {
                    // The whole file text is passed as the license with isLicenseFile true. Read
                    // failures and exceptions from SaveLicense both end in the same error message.
                    string licenceKey = File.ReadAllText(dlg.FileName);
                    if (SaveLicense(licenceKey, true))
                    {
                        DialogResult = true;
                    }
                }
                catch
                {
                    BBDialog.Show(FBProHubUI.Properties.Resources.Failed_reading_file, mainWindow.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
                }
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        public static bool Show(Window owner, bool topmost, Point? dialogCenter, string licenseKey)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var dlg = new EnterLicenseDialog(owner, topmost, dialogCenter);

            // Only whether licenseKey is empty matters here. A non-empty value switches the header
            // and OK button wording.
            if (!String.IsNullOrEmpty(licenseKey))
            {
                dlg.lblHeader.Text = Properties.Resources.Enter_your_license_key;
                dlg.btnOk.Content = Properties.Resources.OK;
            }

            // A null or false dialog result both count as not accepted.
            bool ret = dlg.ShowDialog() == true;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
            return ret;
        }
    }
}
