/*
 * Modal upgrade prompt that lists only the features found in the caller's featureSet, each as its
 * own label that is collapsed when that feature is absent. The upgrade button runs the caller's
 * callback without closing the dialog. btnExport closes with true and the close button closes with
 * false, and Show returns true only in the first case.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBUtils;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;

namespace FBProCommon.Dialogs
{
    public partial class UpgradePlayerDialog : BBDialogBase
    {
        private Func<bool> goToUpgradeLinkCallback;

        public UpgradePlayerDialog(Window owner, HashSet<FBProFeatures> featureSet, Func<bool> goToUpgradeLinkCallback)
        {
            // featureSet must not be null, because it is joined into this log message and then
            // queried once for each label.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter featureSet: {0}", string.Join(", ", featureSet));
            InitializeComponent();
            Owner = owner;
            this.goToUpgradeLinkCallback = goToUpgradeLinkCallback;

            lblWebcamBackgrounds.Visibility = featureSet.Contains(FBProFeatures.WebcamBackground) ? Visibility.Visible : Visibility.Collapsed;
            lblCursorEffects.Visibility = featureSet.Contains(FBProFeatures.CursorEffects) ? Visibility.Visible : Visibility.Collapsed;
            // Region and window modes share one label. Example: a set holding only WindowMode
            // shows this label and collapses the other three.
            lblRegionOrWindow.Visibility = featureSet.Contains(FBProFeatures.RegionMode) || featureSet.Contains(FBProFeatures.WindowMode) ? Visibility.Visible : Visibility.Collapsed;
            lblAutoTrimming.Visibility = featureSet.Contains(FBProFeatures.Trimming) ? Visibility.Visible : Visibility.Collapsed;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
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
            // The callback may be null, and its bool result is ignored, so the dialog stays open
            // either way.
            goToUpgradeLinkCallback?.Invoke();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public static bool Show(Window owner, HashSet<FBProFeatures> featureSet, Func<bool> goToUpgradeLinkCallback)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool? result = new UpgradePlayerDialog(owner, featureSet, goToUpgradeLinkCallback).ShowDialog();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            // Any result other than true, including null, returns false.
            return result == true;
        }
    }
}
