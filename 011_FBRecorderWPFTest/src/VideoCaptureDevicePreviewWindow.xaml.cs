/*
 * Previews a capture device in one of two ways, chosen by the preview's mode. In surface mode, a
 * per-frame CompositionTarget.Rendering handler pulls a Direct3D 9 surface into d3dImage.
 * Otherwise, a TWPFVideoPlayer attached to the preview drives imgVideoPlayer. Only the element for
 * the active path is visible. The combo boxes forward background and flip choices to the preview,
 * and the button hands its click to the caller's handler. Closing the window detaches the player
 * and unhooks rendering.
 */
using System;
using System.Reflection;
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
    /// Interaction logic for VideoCaptureDevicePreviewWindow.xaml
    /// </summary>
    public partial class VideoCaptureDevicePreviewWindow : Window
    {

        
        

        TVideoCaptureDevicePreview pVideoCaptureDevicePreview;
        RoutedEventHandler pChangeBackground;

        TWPFVideoPlayer pVideoPlayer;

        /// <summary>
        /// Guards the Rendering subscription so BeginRenderingScene cannot add the handler twice,
        /// and StopRenderingScene removes it only if it was added.
        /// </summary>
        bool renderAttached = false;


        public VideoCaptureDevicePreviewWindow(TVideoCaptureDevicePreview pVideoCaptureDevicePreview, RoutedEventHandler pChangeBackground,
                        TFBBackgroundTypesCore FBBackgroundTypesCore, TFBFlipTypesCore FBFlipTypesCore)
        {
            InitializeComponent();
           
            this.pVideoCaptureDevicePreview = pVideoCaptureDevicePreview;
            this.pVideoCaptureDevicePreview.DisplayFPS(true);

            if (pVideoCaptureDevicePreview.CaptureDevicePreviewMode == TCaptureDevicePreviewMode.cdpmUnlockPresentUsingSurface)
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
                this.pVideoPlayer.Attach(pVideoCaptureDevicePreview);
            }

            this.pChangeBackground = pChangeBackground;

            cbBackgroundType.Items.Add(TFBBackgroundTypesCore.FBRemoveBackgroundColor);
            cbBackgroundType.Items.Add(TFBBackgroundTypesCore.FBBT_White);
            cbBackgroundType.Items.Add(TFBBackgroundTypesCore.FBBT_GreenScreen);
            cbBackgroundType.Items.Add(TFBBackgroundTypesCore.FBRemoveBackgroundImage);
            cbBackgroundType.Items.Add(TFBBackgroundTypesCore.FBRemoveBackgroundTransparency);
            // Set after the items are added; the initial value appears selected only if it equals
            // one of the five listed values.
            cbBackgroundType.SelectedItem = FBBackgroundTypesCore;
            

            cbFlipType.Items.Add(TFBFlipTypesCore.None);
            cbFlipType.Items.Add(TFBFlipTypesCore.Vertical);
            cbFlipType.Items.Add(TFBFlipTypesCore.Horizontal);
            cbFlipType.Items.Add(TFBFlipTypesCore.Both);
            cbFlipType.SelectedItem = FBFlipTypesCore;
        }

        public Int64 RedrawD3DImage(D3DImage image, Int64 lastDrawTime)
        {
            if (this.pVideoCaptureDevicePreview == null) return -1;
            System.Drawing.Size size = new System.Drawing.Size();
            UInt64 u64DrawTime = 0;
            IntPtr ScenePtr = this.pVideoCaptureDevicePreview.GetD3D9SurfacePtr(ref size, ref u64DrawTime);
            // Redraws only when a surface exists and its draw time has changed. For example, with
            // lastDrawTime 1000, a surface reporting 1000 is skipped, while one reporting 1033 is
            // presented and 1033 is returned for the next frame's comparison.
            if (ScenePtr != IntPtr.Zero && (Int64)u64DrawTime != lastDrawTime)
            {
                image.Lock();
                // The true argument enables software fallback, and the dirty rect spans the whole
                // surface so WPF recomposites all of it.
                image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, ScenePtr, true);
                image.AddDirtyRect(new Int32Rect(0, 0, size.Width, size.Height));
                image.Unlock();
                return (Int64)u64DrawTime;
            }
            else
            {
                // A missing surface is logged on every frame it occurs, while an unchanged draw
                // time is silent; both return the previous time.
                if (ScenePtr == IntPtr.Zero)
                {
                    BBLogLibraryCore.BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "ScenePtr is null");
                }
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

        /// <summary>
        /// -1 means nothing has been drawn yet; BeginRenderingScene resets it so the first surface
        /// after starting counts as new.
        /// </summary>
        Int64 i64LastDrawTime = -1;
        private void BeginRenderingScene()
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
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
                // A fresh delegate still removes the one added, because delegates compare equal by
                // target and method.
                CompositionTarget.Rendering -= new EventHandler(this.OnRendering);
                this.renderAttached = false;
            }
            // Runs in both modes, so the D3DImage is cleared even when the player path was used.
            this.ClearD3DImage(this.d3dImage);
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
        }

         private void OnRendering(object sender, EventArgs e)
        {
            // Keeps the returned time, which advances only when a new frame was presented.
            this.i64LastDrawTime = this.RedrawD3DImage(this.d3dImage, this.i64LastDrawTime);

        }

         private void Window_Closed(object sender, EventArgs e)
         {
             if (this.pVideoPlayer != null)
             {
                 // Only the player path has a player to detach; rendering is stopped below.
                 this.pVideoPlayer.Detach(this.pVideoCaptureDevicePreview);
             }

             StopRenderingScene();

         }

        private void btnChangeBackground_Click(object sender, RoutedEventArgs e)
        {
            // Passes the original sender and arguments to the handler supplied by whoever created
            // the window.
            this.pChangeBackground.Invoke(sender, e);
        }


        private void cbBackgroundType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.pVideoCaptureDevicePreview.ChangeBackgroundType((FBRecorderCore.TFBBackgroundTypesCore)this.cbBackgroundType.SelectedItem);
            
        }

        private void cbFlipType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.pVideoCaptureDevicePreview.ChangeFlipType((FBRecorderCore.TFBFlipTypesCore)this.cbFlipType.SelectedItem);
        }

    

    }
}
