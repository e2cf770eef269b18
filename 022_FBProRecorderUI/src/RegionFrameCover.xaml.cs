/*
 * A borderless overlay window that is sized to the desktop rectangle reported by the main window
 * and shows two rectangles: `screenRect`, which spans the whole window, and `selectRect`, which
 * callers move with `SetSelectedRect`. Once the native handle exists, the Loaded handler removes
 * the system menu style and adds the tool-window and transparent extended styles. Window_Closing
 * cancels every close request until `DoClose` sets `allowClose`, so callers must close the overlay
 * through `DoClose`. `SetVisible` hides or shows only `gridMain`, while the window itself stays
 * open.
 */
using PrideVex;
using BBLogLibraryCore;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace FBProRecorderUI
{
    public partial class RegionFrameCover : Window
    {
        /// <summary>
        /// Stays false until DoClose runs; while false, Window_Closing cancels any close request,
        /// whether it comes from the user or from code.
        /// </summary>
        private bool allowClose = false;

        /// <summary>
        /// Looked up on every access; it is null if the application's main window is not a
        /// MainWindow, and UpdateSize would then throw a NullReferenceException.
        /// </summary>
        private MainWindow mainWindow
        {
            get
            {
                return (Application.Current.MainWindow as MainWindow);
            }
        }

        public RegionFrameCover()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            InitializeComponent();

            Title = FBUtils.FBConst.AppNameFriendly;
            UpdateSize();
            // This must come after UpdateSize so that Width and Height already hold the desktop
            // size; the rectangle is in the window's own coordinates and starts at 0,0.
            screenRect.Rect = new Rect(0, 0, this.Width, this.Height);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void UpdateSize()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            Rect rect = mainWindow.GetDesktopRectInWpf();
            this.Left = rect.Left;
            this.Top = rect.Top;
            this.Width = rect.Width;
            this.Height = rect.Height;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The handle exists only after the native window is created, which is why the style
            // changes are made in Loaded and not in the constructor.
            var hwnd = new WindowInteropHelper(this).Handle;
            int style = (int)PrideVex.BBUtils.GetWindowLong(hwnd, PrideVex.BBUtils.GetWindowLongFields.GWL_STYLE);
            // Clearing WS_SYSMENU removes the system menu together with its caption buttons.
            style &= ~(int)BBUtils.WindowsStyles.WS_SYSMENU;
            PrideVex.BBUtils.SetWindowLong(hwnd, PrideVex.BBUtils.GetWindowLongFields.GWL_STYLE, (IntPtr)style);

            int wsEx = (int)PrideVex.BBUtils.GetWindowLong(hwnd, BBUtils.GetWindowLongFields.GWL_EXSTYLE);
            wsEx |= (int)BBUtils.WindowsStyles.WS_EX_TOOLWINDOW | (int)BBUtils.WindowsStyles.WS_EX_TRANSPARENT;
            PrideVex.BBUtils.SetWindowLong(hwnd, PrideVex.BBUtils.GetWindowLongFields.GWL_EXSTYLE, (IntPtr)wsEx);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            
            // Cancel is the inverse of allowClose, so only a close started by DoClose goes
            // through.
            e.Cancel = !allowClose;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void DoClose()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            allowClose = true;
            this.Close();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        
        public void SetSelectedRect(Rect rect)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Set Left: {0}, Top: {1}, Width: {2}, Height: {3}", rect.Left, rect.Top, rect.Width, rect.Height);
            selectRect.Rect = rect;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void SetVisible(bool visible)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Hidden, unlike Collapsed, keeps the grid's layout space.
            this.gridMain.Visibility = visible ? Visibility.Visible : Visibility.Hidden;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
