/*
 * Shows a modal export dialog that edits a caller-supplied ExportParams object in place and
 * reports whether the user confirmed. Show builds the dialog, assigns the parameters and waits on
 * ShowDialog. The Loaded handler then centres the window vertically over its owner and unchecks
 * the advanced toggle, while the folder button writes the chosen path straight back into
 * ExportParams.Folder. Export closes the dialog with true and the close button with false.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProCommon.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace FBProCommon.Dialogs
{
    /// <summary>
    /// Interaction logic for ExportDialog.xaml
    /// </summary>
    public partial class ExportDialog : BBDialogBase
    {
        public static readonly DependencyProperty DevModeProperty = DependencyProperty.Register("DevMode", typeof(bool), typeof(ExportDialog), new PropertyMetadata(false));
        public bool DevMode { get { return (bool)GetValue(DevModeProperty); } set { SetValue(DevModeProperty, value); } }

        public static readonly DependencyProperty ExportParamsProperty = DependencyProperty.Register("ExportParams", typeof(ExportParams), typeof(ExportDialog));
        public ExportParams ExportParams { get { return (ExportParams)GetValue(ExportParamsProperty); } set { SetValue(ExportParamsProperty, value); } }

        public ExportDialog(Window owner, bool devMode)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Owner = owner;
            DevMode = devMode;
            InitializeComponent();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose.Click += (object sender, RoutedEventArgs e) => { DialogResult = false; };
        }

        private void BBDialogBase_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            WindowStartupLocation = WindowStartupLocation.Manual;
            // This runs on Loaded because ActualHeight is only measured by then, and only Top is
            // set, so horizontal placement is left as it was. Example: owner Top 100, owner height
            // 800 and dialog height 400 give 100 + (800 - 400) / 2 = 300.
            Top = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;

            tbAdvanced.IsChecked = false;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnFolder_Click(object sender, RoutedEventArgs e)
        {
            // ExportParams is the caller's own reference, so the new folder stays in it even if
            // the dialog is later closed with false.
            ExportParams.Folder = SelectFolder(ExportParams.Folder);
        }

        private string SelectFolder(string path = null)
        {
            // The current path goes in by ref together with the user's Videos folder path, and
            // whatever path holds after the call is returned.
            BBUtils.OpenFolderDialog(ref path, System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos), true);
            return path;
        }

        public static bool Show(Window owner, bool devMode, ExportParams exportParams)
        {
            // ShowDialog returns a nullable bool, and comparing it with true turns both false and
            // null into false.
            return new ExportDialog(owner, devMode) { ExportParams = exportParams }.ShowDialog() == true;
        }
    }
}
