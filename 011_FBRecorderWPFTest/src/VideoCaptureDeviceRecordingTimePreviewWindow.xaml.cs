/*
 * Shows one capture device's image from the recorder core, selected by device index, in one of two
 * ways. In surface mode, a per-frame Rendering handler copies a Direct3D 9 surface into d3dImage;
 * otherwise, a TWPFVideoPlayer attached to the core drives imgVideoPlayer. Once loaded, the window
 * becomes a layered window with zero alpha and is excluded from screen capture. Closing it
 * detaches the player and unhooks rendering.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using BBLogLibraryCore;
using FBRecorderWrappersAndHelpers;
using FBTypesCore;
using FBRecorderCore;
using PrideVex;

using System.Drawing;

namespace FBRecorderWPFTest
{
    /// <summary>
    /// Interaction logic for VideoCaptureDeviceRecordingTimePreviewWindow.xaml
    /// </summary>
    
    public partial class VideoCaptureDeviceRecordingTimePreviewWindow : Window
    {
        /// <summary>
        /// Win32 calls used in OnLoaded to change the window's extended style, opacity and capture
        /// affinity.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")]
        static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

        [DllImport("user32.dll")]
        static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        const int GWL_EXSTYLE = (-20);
        const int WS_EX_LAYERED = 0x00080000;
        const int LWA_ALPHA = 2;
        const int WDA_EXCLUDEFROMCAPTURE = 0x00000011;

        TFBRecorderCore pFBRecorderCore;
        TWPFVideoPlayer pVideoPlayer;
        bool renderAttached = false;

        /// <summary>
        /// Selects which of the recorder core's capture devices is drawn; the constructor sets it.
        /// </summary>
        int i32CaptureDeviceIndex = -1;

        public VideoCaptureDeviceRecordingTimePreviewWindow(FBRecorderCore.TCaptureDevicePreviewMode CaptureDevicePreviewMode, TFBRecorderCore pFBRecorderCore, int i32CaptureDeviceIndex)
        {
            InitializeComponent();
            
            this.pFBRecorderCore = pFBRecorderCore;
            this.i32CaptureDeviceIndex = i32CaptureDeviceIndex;
            // The style changes need the native window handle, which WindowInteropHelper only has
            // once the window exists, so they wait for Loaded.
            this.Loaded += new RoutedEventHandler(OnLoaded);

            if (CaptureDevicePreviewMode == TCaptureDevicePreviewMode.cdpmUnlockPresentUsingSurface)
            {
                BeginRenderingScene();
                this.imgelt.Visibility = System.Windows.Visibility.Visible;
                this.imgVideoPlayer.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                
                this.pVideoPlayer = new TWPFVideoPlayer(this.imgVideoPlayer);
                this.imgelt.Visibility = System.Windows.Visibility.Hidden;
                this.imgVideoPlayer.Visibility = System.Windows.Visibility.Visible;
                this.pVideoPlayer.Attach(pFBRecorderCore);
            }
        }

        private void OnLoaded(Object sender, RoutedEventArgs e)
        {
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            int wl = GetWindowLong(hWnd, GWL_EXSTYLE);
            // ORs in WS_EX_LAYERED to keep the existing extended styles;
            // SetLayeredWindowAttributes works only on layered windows.
            SetWindowLong(hWnd, GWL_EXSTYLE, wl | WS_EX_LAYERED);
            // LWA_ALPHA with alpha 0 makes the whole window fully transparent on screen; the
            // colour key is ignored under this flag.
            SetLayeredWindowAttributes(hWnd, 0, 0, LWA_ALPHA);
            // WDA_EXCLUDEFROMCAPTURE keeps the window out of screen-capture output.
            SetWindowDisplayAffinity(hWnd, WDA_EXCLUDEFROMCAPTURE);
        }

        private Int64 i64LastDrawTime = -1;
        public Int64 RedrawD3DImage(D3DImage image, Int64 lastDrawTime)
        {
            if (this.pFBRecorderCore == null) return -1;
            System.Drawing.Size size = new System.Drawing.Size();
            UInt64 u64DrawTime = 0;
            IntPtr ScenePtr = this.pFBRecorderCore.GetCaptureDeviceImageAsD3D9SurfacePtr(this.i32CaptureDeviceIndex, ref size, ref u64DrawTime);
            // Presents only a non-zero surface whose draw time differs from lastDrawTime, and
            // returns the new time. For example, last 500 and reported 533 redraws and returns
            // 533, while a repeat of 500 returns 500. A zero pointer is skipped silently and the
            // old time returned.
            if (ScenePtr != IntPtr.Zero && (Int64)u64DrawTime != lastDrawTime)
            {
                image.Lock();
                // The true argument enables software fallback; the dirty rect spans the full
                // reported size.
                image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, ScenePtr, true);
                image.AddDirtyRect(new Int32Rect(0, 0, size.Width, size.Height));
                image.Unlock();
                return (Int64)u64DrawTime;
            }
            else
            {
                return lastDrawTime;
            }
        }


        public void ClearD3DImage(D3DImage image)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            image.Lock();
            // A zero back buffer makes the D3DImage release the last surface it held.
            image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
            image.Unlock();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

        }

        private void BeginRenderingScene()
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
            // Resetting to -1 makes the first surface after starting count as new.
            i64LastDrawTime = -1;
            if (!this.renderAttached)
            {
                CompositionTarget.Rendering += new EventHandler(this.OnRendering);
                this.renderAttached = true;
            }
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
        }
        
        private void StopRenderingScene()
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
            if (this.renderAttached)
            {
                // Removal with a new delegate matches the one added, since delegates compare by
                // target and method.
                CompositionTarget.Rendering -= new EventHandler(this.OnRendering);
                this.renderAttached = false;
            }
            // Clears the D3DImage in either mode.
            this.ClearD3DImage(this.d3dImage);
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void OnRendering(object sender, EventArgs e)
        {
            this.i64LastDrawTime = this.RedrawD3DImage(this.d3dImage, this.i64LastDrawTime);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (this.pVideoPlayer != null)
            {
                
                // Only the player path attached a player to the recorder core.
                this.pVideoPlayer.Detach(this.pFBRecorderCore);
            }

            StopRenderingScene();

        }
    }
}
