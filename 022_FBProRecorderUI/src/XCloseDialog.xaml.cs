/*
 * Asks what closing the main window should do, either close the app or minimize to the tray, and
 * hands the answer back through the static Show. Each choice button stores a code in option and
 * closes with a true result; the template close button closes with false.
 */
using System.Windows;
using System.Windows.Controls;

using BBLogLibraryCore;

using FBUtils;
using FBRecorderWrappersAndHelpers;
using FBRecorderCore;
using FBTypesCore;
using BBCustomControlsNew;
using BBAudioCore;

using System.Windows.Media.Animation;
using PrideVex;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;

namespace FBProRecorderUI
{
	/// <summary>
	/// Interaction logic for XCloseDialog.xaml
	/// </summary>
	public partial class XCloseDialog : BBDialogBase
	{
		/// <summary>
		/// -1 until a button is pressed; 1 means close the app, 0 means minimize to the tray.
		/// </summary>
		private int option= -1;
		public XCloseDialog()
		{
			InitializeComponent();
			Title = FBUtils.FBConst.AppNameFriendly;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			btnClose.Click += new RoutedEventHandler(BtnClose_Click);
		}

		public static bool Show(ref int xOption, ref bool dontShowAgain)
		{
			XCloseDialog dlg = new XCloseDialog();
			bool? res = dlg.ShowDialog();
			// On a false result the ref arguments are left as the caller passed them.
			if (res.HasValue && !res.Value)
				return false;

			xOption= dlg.option;
			dontShowAgain= dlg.cbDontShowAgain.IsChecked.Value;
			return true;
		}

		private void btnCloseFB_Click(object sender, RoutedEventArgs e)
		{
			option= 1;
			DialogResult= true;
		}

		private void btnMinimizeToTray_Click(object sender, RoutedEventArgs e)
		{
			option= 0;
			DialogResult= true;
		}

		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{
			DialogResult= false;
		}
	}
}
