/*
 * Runs a modal upgrade prompt through the static Show, which returns true only when the user picks
 * Continue. The constructor sets the owner and, for the Schedule kind, replaces the header text.
 * Upgrade opens the upgrade link but leaves the dialog open. Close and Continue end it by setting
 * DialogResult.
 */
using BBCustomControlsNew;
using FBUtils;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace FBProRecorderUI.Dialogs
{
    /// <summary>
    /// Interaction logic for UpgradeDialog.xaml
    /// </summary>
    public partial class UpgradeDialog : BBDialogBase
    {
        public UpgradeDialog(Window owner, UpgradeDialogKind kind)
        {
            InitializeComponent();
            this.Owner = owner;

            if (kind == UpgradeDialogKind.Schedule)
            {
                // Only Schedule changes the header; Record keeps the text defined in markup.
                lblHeader.Text = FBProRecorderUI.Properties.Resources.Scheduled_recording_is_limited_to_2_mins_for_free_users;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose.Click += (s, e) =>
            {
                DialogResult = false;
            };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // DialogResult is not set here, so the user must still choose Continue or Close.
            FBCommon.GoToUpgradeLink("fbex7recorder");
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public static bool Show(Window owner, UpgradeDialogKind kind)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            bool? r = new UpgradeDialog(owner, kind).ShowDialog();
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", r);
            // A null result (closed without a choice) and false both become false.
            return r == true;
        }
    }
}
