/*
 * Lets the user choose MP4, WMV, AVI or MKV for saving a recording and remembers that choice for
 * the next dialog. The constructor checks the radio button that matches the static LastFormat.
 * Save reads the checked button into Format, copies it back to LastFormat and closes with a true
 * result. Cancel and the template close button end with a false result, so Format is only
 * meaningful after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using BBLogLibraryCore;

using FBUtils;
using FBRecorderWrappersAndHelpers;
using FBRecorderCore;
using FBTypesCore;
using BBCustomControlsNew;
using System.Reflection;
using PrideVex;

namespace FBProRecorderUI
{
	/// <summary>
	/// Interaction logic for SaveVideoDialog.xaml
	/// </summary>
	public partial class SaveVideoDialog : BBDialogBase
	{
		public enum GIFFormat
		{
			Low = 0,
			Medium,
			High,
			Original
		};
		/// <summary>
		/// Static, so it outlives each dialog instance for the rest of the process; it is MP4 until
		/// a Save stores another choice.
		/// </summary>
		static TFBVideoAudioExportTypeCore LastFormat = TFBVideoAudioExportTypeCore.expfile_MP4;

		private MainWindow mainWindow
		{
			get
			{
				return Application.Current.MainWindow as MainWindow;
			}
		}

		private App app = (App)Application.Current;

		public TFBVideoAudioExportTypeCore Format { get; private set; }

		public SaveVideoDialog(System.Windows.Window owner, FBRecordInfo recInfo)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			InitializeComponent();
			this.Owner = owner;

			if (LastFormat == TFBVideoAudioExportTypeCore.expfile_MP4)
				rbMP4.IsChecked = true;
			if (LastFormat == TFBVideoAudioExportTypeCore.expfile_WMV)
				rbWMV.IsChecked = true;
			if (LastFormat == TFBVideoAudioExportTypeCore.expfile_AVI)
				rbAVI.IsChecked = true;
			if (LastFormat == TFBVideoAudioExportTypeCore.expfile_MKV)
				rbMKV.IsChecked = true;

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			btnClose.Click += new RoutedEventHandler((sender, e)=>
			{
				Close();
			});
		}

		private void BBDialogBase_Closed(object sender, EventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			// Each check overwrites Format in turn; with no button checked, Format keeps whatever
			// it held.
			if (rbMP4.IsChecked == true)
				Format = TFBVideoAudioExportTypeCore.expfile_MP4;
			if (rbWMV.IsChecked == true)
				Format = TFBVideoAudioExportTypeCore.expfile_WMV;
			if (rbAVI.IsChecked == true)
				Format = TFBVideoAudioExportTypeCore.expfile_AVI;
			if (rbMKV.IsChecked == true)
				Format = TFBVideoAudioExportTypeCore.expfile_MKV;

			LastFormat = Format;
			DialogResult = true;
		}
	}
}
