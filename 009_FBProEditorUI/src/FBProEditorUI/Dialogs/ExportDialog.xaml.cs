/*
 * Modal export settings dialog. Callers use the static Show, which builds the dialog, seeds
 * ExportParams with the source file name, video size and audio presence, then runs it modally. The
 * Export button sets DialogResult true, so Show returns the filled ExportParams. Close or any
 * other dismissal returns null. The folder button updates ExportParams.Folder through a folder
 * picker and keeps the old folder if the picker is cancelled or returns a blank name.
 */
using BBLogLibraryCore;
using FBProEditorUI.Data;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FBProEditorUI.Dialogs
{
    public partial class ExportDialog : BBCustomControlsNew.BBDialogBase
    {
        private App app
        {
            get { return System.Windows.Application.Current as App; }
        }

        private MainWindow mainWindow
        {
            get { return app.MainWindow as MainWindow; }
        }

        public MainParams MainParams { get; private set; }
        /// <summary>
        /// Created with the dialog so Show can seed it before display and the folder button can
        /// change it while the dialog is open.
        /// </summary>
        public ExportParams ExportParams { get; private set; } = new ExportParams();

        public ExportDialog(Window owner, MainParams mainParams)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            Owner = owner;
            MainParams = mainParams;
            InitializeComponent();
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose.Click += (sender, e) =>
            {
                // Closes the modal dialog, so Show returns null.
                DialogResult = false;
            };
        }

        private void BBDialogBase_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            WindowStartupLocation = WindowStartupLocation.Manual;
            // Only Top is set, from sizes known once loaded. For example, an owner 800 high and a
            // dialog 400 high gives Top = owner.Top + 200.
            Top = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;

            tbAdvanced.IsChecked = false;

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnFolder_Click(object sender, RoutedEventArgs e)
        {
            ExportParams.Folder = SelectFolder(ExportParams.Folder);
        }

        private string SelectFolder(string path)
        {
            CommonOpenFileDialog dlg = new CommonOpenFileDialog();
            dlg.InitialDirectory = path;
            dlg.IsFolderPicker = true;
            if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
            {
                if (!String.IsNullOrWhiteSpace(dlg.FileName))
                    path = dlg.FileName;
            }
            return path;
        }

        public static ExportParams Show(Window owner, MainParams mainParams, string fileName, int videoWidth, int videoHeight, bool hasAudio)
        {
            var dlg = new ExportDialog(owner, mainParams);
            dlg.ExportParams.SetSourceParams(fileName, videoWidth, videoHeight, hasAudio);
            var result = dlg.ShowDialog();
            // A null result from ShowDialog is treated the same as a cancel.
            return result == true ? dlg.ExportParams : null;
        }
    }
}
