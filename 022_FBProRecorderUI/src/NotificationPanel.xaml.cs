/*
 * Shows a notification window pinned to the bottom-right of the primary screen's working area,
 * with a note about the recording time limit. Closing is gated by allowClose: Window_Closing
 * cancels every close until DoClose sets the flag, so only the close button, the hide storyboard
 * and the two clickable borders can dismiss it. Window_Loaded strips the system menu, marks the
 * window as a tool window and then positions it. Clicking the completion border also hands control
 * to the main window, and clicking the upgrade border opens the upgrade link.
 */
using BBLogLibraryCore;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.ComponentModel;
using FBUtils;
using static PrideVex.BBUtils;
using System.Windows.Interop;

namespace FBProRecorderUI {
	/// <summary>
	/// Interaction logic for NotificationPanel.xaml
	/// </summary>
	public partial class NotificationPanel : Window {
		/// <summary>
		/// Stays false until DoClose runs; while it is false, Window_Closing cancels any close
		/// request, such as Alt+F4.
		/// </summary>
		private bool allowClose = false;
		private MainWindow mainWindow => System.Windows.Application.Current.MainWindow as MainWindow;

		public NotificationPanel() {
			InitializeComponent();
			Title = FBConst.AppNameFriendly;
			// The int cast truncates the minute count, so a limit of 10.5 minutes shows as 10.
			lblTimeLimitNote.Text = string.Format(Properties.Resources.p_min_recording_limit_exceeded_p, (int)SidePanel.MaxTimeForLimited.TotalMinutes);
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			var windowHandle = new WindowInteropHelper(this).Handle;
			// Clearing WS_SYSMENU removes the title-bar system menu and its close button; adding
			// WS_EX_TOOLWINDOW keeps the window off the taskbar.
			var windowStyle = (int)GetWindowLong(windowHandle, GetWindowLongFields.GWL_STYLE);
			windowStyle &= ~(int)WindowsStyles.WS_SYSMENU;
			SetWindowLong(windowHandle, GetWindowLongFields.GWL_STYLE, new IntPtr(windowStyle));
			var style = (int)GetWindowLong(windowHandle, GetWindowLongFields.GWL_EXSTYLE);
			style |= (int)WindowsStyles.WS_EX_TOOLWINDOW;
			SetWindowLong(windowHandle, GetWindowLongFields.GWL_EXSTYLE, new IntPtr(style));
			UpdatePosition();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			e.Cancel = !allowClose;
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}
		public void DoClose() {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			// The flag must be set before Close, otherwise Window_Closing would cancel this close
			// as well.
			allowClose = true;
			Close();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}
		public void UpdatePosition() {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			Screen screen = Screen.PrimaryScreen;
			System.Windows.Rect screenRectInPixels = new System.Windows.Rect(screen.WorkingArea.X, screen.WorkingArea.Y, screen.WorkingArea.Width, screen.WorkingArea.Height);
			System.Windows.Rect screenRectInWPF = PixelsToWPF(screen, screenRectInPixels);
			// Aligns the window's right and bottom edges with the working area. For example, a
			// converted area with Right 1280 and Bottom 700 and a 300 by 100 window gives Left 980
			// and Top 600.
			Left = screenRectInWPF.Right - ActualWidth;
			Top = screenRectInWPF.Bottom - ActualHeight;
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}
		private void Window_Activated(object sender, EventArgs e) {
			// Turning Topmost off and on again re-applies the topmost state each time the window
			// is activated.
			if (Topmost) {
				Topmost = false;
				Topmost = true;
			}
		}

		private void btnClose_Click(object sender, RoutedEventArgs e) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			DoClose();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void StoryboardHide_Completed(object sender, EventArgs e) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			DoClose();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void brdComplete_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			DoClose();
			mainWindow.OnNotifyClicked();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void brdUpgrade_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			DoClose();
			FBCommon.GoToUpgradeLink("fbex7notify");
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}
	}
}
