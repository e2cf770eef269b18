/*
 * Modal dialog that edits a caller-supplied ExportParams object and reports whether the user chose
 * to export. Show creates the dialog with an owner and a dev-mode flag, assigns the parameters and
 * returns true only when ShowDialog yields true, which btnExport_Click causes by setting
 * DialogResult to true. The folder button writes ExportParams.Folder straight into the caller's
 * object, so a picked folder stays set even if the dialog is then closed without exporting.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProCommon.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using PrideVex;

namespace FBProCommon.Dialogs
{
	/// <summary>
	/// Interaction logic for ExportAudioDialog.xaml
	/// </summary>
	public partial class ExportAudioDialog : BBDialogBase
	{
		#region Public variables

		public readonly static DependencyProperty DevModeProperty = DependencyProperty.Register("DevMode", typeof(bool), typeof(ExportAudioDialog));
		public bool DevMode
		{
			get { return (bool)GetValue(DevModeProperty); }
			set { SetValue(DevModeProperty, value); }
		}

		public readonly static DependencyProperty ExportParamsProperty = DependencyProperty.Register("ExportParams", typeof(ExportParams), typeof(ExportAudioDialog));
		public ExportParams ExportParams
		{
			get { return (ExportParams)GetValue(ExportParamsProperty); }
			set { SetValue(ExportParamsProperty, value); }
		}

		#endregion

		#region Constructors

		public ExportAudioDialog(Window owner, bool devMode)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			this.Owner = owner;
			this.DevMode = devMode;

			InitializeComponent();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		#endregion

		#region Base class overrides

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Setting DialogResult to false closes the modal window and makes Show return false.
			this.btnClose.Click += (sender, e) =>
			{
				this.DialogResult = false;
			};
		}

		#endregion

		#region Event handlers

		private void BBDialogBase_Loaded(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnExport_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}

		private void btnFolder_Click(object sender, RoutedEventArgs e)
		{
			this.ExportParams.Folder = this.SelectFolder(this.ExportParams.Folder);
		}

		#endregion

		#region Public methods

		public static bool Show(Window owner, bool devMode, ExportParams exportParams)
		{
			var dialog = new ExportAudioDialog(owner, devMode);
			dialog.ExportParams = exportParams;
			// ShowDialog returns a nullable bool, so comparing with true maps both false and null
			// to false.
			return dialog.ShowDialog() == true;
		}

		#endregion

		#region Private methods

		private string SelectFolder(string path)
		{
			// Only the ref argument feeds the result: it starts as the current folder and is
			// returned as the picker leaves it, while the picker's return value goes unused.
			var result = PrideVex.BBUtils.OpenFolderDialog(ref path);
			return path;
		}

		#endregion
	}
}
