/*
 * Modal upgrade prompt in which the upgrade button runs a caller-supplied callback without closing
 * the dialog. btnExport closes it with true and the close button closes it with false. Show logs
 * the raw result and returns whether it was true.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using System;
using System.Reflection;
using System.Windows;

namespace FBProCommon.Dialogs
{
    public partial class UpgradeDialog : BBDialogBase
    {
        /// <summary>
        /// This may be null. It is invoked each time the upgrade button is clicked.
        /// </summary>
        private Func<bool> goToUpgradeLinkCallback;


        public UpgradeDialog(Window owner, Func<bool> goToUpgradeLinkCallback)
        {
            InitializeComponent();
            Owner = owner;
            this.goToUpgradeLinkCallback = goToUpgradeLinkCallback;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose.Click += (object sender, RoutedEventArgs e) => { DialogResult = false; };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Its bool result is not read, so the dialog stays open whatever the callback returns.
            goToUpgradeLinkCallback?.Invoke();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public static bool Show(Window owner, Func<bool> goToUpgradeLinkCallback)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool? result = new UpgradeDialog(owner, goToUpgradeLinkCallback).ShowDialog();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            // Any result other than true, including null, is returned as false.
            return result == true;
        }
    }
}
