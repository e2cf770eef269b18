/*
 * Modal prompt that offers an upgrade. Show opens it over the owner and returns true only when the
 * export button closed it with DialogResult true. The upgrade button opens the upgrade link with
 * its fixed tag and leaves the dialog open. Close sets the result to false.
 */
using BBLogLibraryCore;
using System;
using System.Windows;
using System.Windows.Controls;

namespace FBProEditorUI.Dialogs
{
    public partial class UpgradeDialog : BBCustomControlsNew.BBDialogBase
    {
        public UpgradeDialog(Window owner)
        {
            InitializeComponent();
            Owner = owner;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose.Click += (sender, e) =>
            {
                DialogResult = false;
            };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // The dialog stays open, so the user can still export or close afterwards.
            FBUtils.FBCommon.GoToUpgradeLink("fbex7export");

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public static bool Show(Window owner)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            var dlg = new UpgradeDialog(owner);
            var result = dlg.ShowDialog();
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            // A null result, from closing the window without either button, also yields false.
            return result == true;
        }
    }
}
