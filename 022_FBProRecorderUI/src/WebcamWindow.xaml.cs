/*
 * Shows the webcam preview as a borderless tool window that the user can drag, and keeps its
 * position in step with the main window's region frame. Positions pass both ways:
 * UpdateSizeAndPosition turns a desktop-relative rect into window coordinates by adding
 * DesktopRect's origin, and Window_LocationChanged subtracts that origin again before asking
 * regionFrame to check the new spot. A 1.5 second timer hides the hover overlay once the mouse
 * stops moving. The window refuses to close until DoClose is called, and the preview control can
 * be lent out and put back through ExcludeWebcamControl and AddWebcamControl.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using PrideVex;
using BBLogLibraryCore;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Xml.Serialization;
using System.Windows.Interop;
using FBUtils;
using BBIPCManagerCore;
using NorvoFenNew;
using System.Windows.Input;

namespace FBProRecorderUI
{
    public partial class WebcamWindow : Window
    {
        private App app { get { return Application.Current as App; } }
        private MainWindow mainWindow { get { return app.MainWindow as MainWindow; } }

        /// <summary>
        /// Restarted on every mouse move and hides the overlay when it fires, so the overlay stays
        /// up only while the mouse keeps moving within 1.5 seconds.
        /// </summary>
        private DispatcherTimer timerMouseMove = new DispatcherTimer();
        /// <summary>
        /// Set only by DoClose; while false, Window_Closing cancels every close request, whether it
        /// comes from the user or the system.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// Set on left button down so that the button-up handler saves the webcam position only
        /// after a drag that began in this window.
        /// </summary>
        private bool dragMoveStarted;
        private bool holdLocationChanged = true; // Initially true so UpdateSizeAndPosition() in Window_Loaded doesn't cause a LocationChanged event, because that calls CheckWebcamLocation() which isn't intended
        /// <summary>
        /// Assigned only by AddWebcamControl; ExcludeWebcamControl hands back whatever this
        /// currently holds.
        /// </summary>
        private WebcamPreviewControl webcamPreviewControl;
        public WebcamWindow()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();

            Title = FBConst.AppNameFriendly;

            timerMouseMove.Interval = TimeSpan.FromSeconds(1.5);
            timerMouseMove.Tick += TimerMouseMove_Tick;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {           
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            e.Cancel = !allowClose;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

        }

        /// <summary>
        /// Closes the window once: the flag lets Window_Closing pass the close, and any later call
        /// does nothing because allowClose is already true.
        /// </summary>
        public void DoClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!allowClose)
            {
                allowClose = true;
                Close();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var hWnd = new WindowInteropHelper(this).Handle;
            //Stop menu from appearing for the window.
            var style = (int)BBUtils.GetWindowLong(hWnd, BBUtils.GetWindowLongFields.GWL_STYLE);
            style &= ~0x00080000; //WS_SYSMENU
            BBUtils.SetWindowLong(hWnd, BBUtils.GetWindowLongFields.GWL_STYLE, new IntPtr(style));

            // Set the Extended window style to give transparency (not needed without UpdateLayeredWindow())
            var exStyle = (int)BBUtils.GetWindowLong(hWnd, BBUtils.GetWindowLongFields.GWL_EXSTYLE);
            exStyle |= (int)BBUtils.ExtendedWindowStyles.WS_EX_TRANSPARENT;
            // The tool window style keeps the preview off the taskbar and the Alt+Tab list.
            exStyle |= (int)BBUtils.ExtendedWindowStyles.WS_EX_TOOLWINDOW;
            BBUtils.SetWindowLong(hWnd, BBUtils.GetWindowLongFields.GWL_EXSTYLE, new IntPtr(exStyle));
            
            // Asks Windows to keep this window out of screen captures; if the call fails, only the
            // Win32 error is logged and loading carries on.
            BBUtils.DisplayAffinity flags = BBUtils.DisplayAffinity.WDA_EXCLUDEFROMCAPTURE | BBUtils.DisplayAffinity.WDA_MONITOR;
            if (!BBUtils.SetWindowDisplayAffinity(hWnd, flags))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "SetWindowDisplayAffinity failed with error: {0}", Marshal.GetLastWin32Error());
            }
            
            UpdateSizeAndPosition(mainWindow.regionFrame.GetWebcamNewLocation());

            // Cleared only after the initial placement above, so later moves reach the region
            // frame but the first positioning does not.
            holdLocationChanged = false;
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        
        /// <summary>
        /// Only logs entry and exit; it does no work.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");            
        }
        
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The flag must be set before DragMove because the button-up handler reads it to
            // decide whether a move happened.
            dragMoveStarted = true;
            DragMove();            

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        
        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Saves webcam location for next time
            if (dragMoveStarted && mainWindow.IsRecording)
                mainWindow.CreateWebcamMetadata(closeWebcam: false, checkLastPosAndSize: true, replaceMetadata: false, FBRecorderSettingsCore: null);

            // Cleared on every button-up, saved or not, so a later click without a drag does not
            // save again.
            dragMoveStarted = false;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, holdLocationChanged: {0}", holdLocationChanged);

            // This is for when the webcam is moved: snap to new regionframe if nearby
            if (!this.holdLocationChanged)
            {
                var rect = new Rect(Left, Top, ActualWidth, ActualHeight);
                var desktopRect = mainWindow.regionFrame.DesktopRect;
                // Example: with DesktopRect at X = -1920 (a screen left of the primary) and Left =
                // -1820, the rect passed on has X = 100, the same value UpdateSizeAndPosition was
                // given.
                rect.Offset(-desktopRect.X, -desktopRect.Y); // WPF-relative desktop position (in pixels)                
                mainWindow.regionFrame.CheckWebcamLocation(rect, true);
            }
		
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stop followed by Start resets the countdown, so the 1.5 seconds count from the latest
        /// mouse move.
        /// </summary>
        private void RestartMoveTimer()
        {
            timerMouseMove.Stop();
            timerMouseMove.Start();
        }

        /// <summary>
        /// Hides only the overlay grid; the close button keeps its own visibility until the next
        /// mouse move sets it again.
        /// </summary>
        private void TimerMouseMove_Tick(object sender, EventArgs e)
        {
            gridWebcamOverlay.Visibility = Visibility.Hidden;
            timerMouseMove.Stop();
        }

        private void btnWebcamClose_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            mainWindow.TurnOffWebcam();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // The close button is offered only while the region frame is visible; otherwise it is
            // collapsed while the overlay still shows.
            btnWebcamClose.Visibility = mainWindow.regionFrame.IsFrameVisible ? Visibility.Visible : Visibility.Collapsed;
            gridWebcamOverlay.Visibility = Visibility.Visible;
            RestartMoveTimer();
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            // Reuses the timer handler to hide the overlay at once; the handler ignores both
            // arguments, so nulls are passed.
            TimerMouseMove_Tick(null, null);
        }

        // MergingWebcam.EditSaveDone() needs the WebcamPreviewControl so this provides it and removes it from Window
        internal WebcamPreviewControl ExcludeWebcamControl()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Takes the preview out of the grid without clearing the field, so the caller holds
            // the control until AddWebcamControl puts it back.
            gridMain.Children.Remove(webcamPreviewControl);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return webcamPreviewControl;
        }

        // Needed for when MergingWebcam.EditSaveDone() returns the WebcamPreviewControl above to add it back into Window
        internal void AddWebcamControl(WebcamPreviewControl wc)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            webcamPreviewControl = wc;
            // Inserting at index 0 makes the preview the first child of gridMain, so the grid's
            // other children are drawn on top of it.
            gridMain.Children.Insert(0, webcamPreviewControl);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void UpdateSizeAndPosition(Rect rect)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // For some reason drag/move starts position from WPF virtual desktop rather than primary screen area, so correct for that...           
            var desktopRect = mainWindow.regionFrame.DesktopRect;
            // rect arrives relative to the region frame's desktop; adding DesktopRect's origin
            // gives window coordinates, the inverse of the subtraction in Window_LocationChanged.
            rect.Offset(desktopRect.X, desktopRect.Y);
            Left = rect.Left;
            Top = rect.Top;
            Width = rect.Width;
            Height = rect.Height;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        
    }
}
