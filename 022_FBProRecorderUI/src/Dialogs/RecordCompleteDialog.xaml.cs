/*
 * A modal, topmost dialog shown when a recording ends, which returns the user's choice. The Close
 * button sets DialogResult to false and the Continue handler sets it to true. Show builds and
 * displays the dialog, and it returns true only when Continue set the result, so closing the
 * dialog any other way yields false.
 */
namespace FBProRecorderUI.Dialogs
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Media.Animation;
    using BBCustomControlsNew;
    using BBLogLibraryCore;
    using System.Windows.Threading;
    using System.Reflection;

    /// <summary>
    /// Interaction logic for RecordCompleteDialog.xaml
    /// </summary>
    public partial class RecordCompleteDialog : BBDialogBase
    {
        public RecordCompleteDialog()
        {
            InitializeComponent();

            this.BaseOptions.Topmost = true;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this.btnClose.Click += (sender, e) =>
            {
                this.DialogResult = false;
            };
        }

        /// <summary>
        /// Only logs entry and exit; nothing is released here.
        /// </summary>
        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        public static bool Show()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var resDlg = new RecordCompleteDialog();
            bool? res = resDlg.ShowDialog();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);

            return res == true;
        }
    }

}
