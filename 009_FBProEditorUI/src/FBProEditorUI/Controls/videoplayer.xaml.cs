/*
 * Wraps a VideoEditorCore instance (Editor) in a WPF control that opens a project, plays, stops,
 * pauses and seeks it, and shows frames in one of three ways: a D3D image redrawn on every
 * CompositionTarget.Rendering tick, a hosted WinForms panel whose handle is given to the editor
 * during playback, or a writable bitmap mode. Editor callbacks for displayed frames, end of play
 * and seeks are posted to the dispatcher and turned into bubbling VideoState and VideoTime routed
 * events. UpdateVideoPanelSize fits the video's aspect ratio into gridVideoContainer, publishes
 * origin and scale, and sizes the hosted panel in device pixels. The flags
 * windowDrawingModeEnabled, UseDrawModeWritableBitmap, renderAttached and disableRedraw, together
 * with the play range samples, are shared by these paths. Window drawing does nothing until a
 * project has opened successfully, and the host panel exists only after OnContentRendered or a
 * switch back from writable bitmap mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Reflection;

using FBProEditorUI.Data;
using BBLogLibraryCore;

namespace FBProEditorUI.Controls
{
    public partial class VideoPlayer : UserControl
    {
        //
        // Внешние свойства, события и методы.
        //

        #region Dependency properties

        public bool DevMode
        {
            get { return (bool)GetValue(DevModeProperty); }
            set { SetValue(DevModeProperty, value); }
        }
        /// <summary>
        /// Defaults to false; the change callback only logs, so setting DevMode has no other effect
        /// in this control.
        /// </summary>
        public static readonly DependencyProperty DevModeProperty =
            DependencyProperty.Register("DevMode", typeof(bool), typeof(VideoPlayer), new PropertyMetadata(false, OnDevModeChanged));
        static void OnDevModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public double VolumeLevel
        {
            get { return (double)GetValue(VolumeLevelProperty); }
            set { SetValue(VolumeLevelProperty, value); }
        }
        /// <summary>
        /// No default is given, so the value starts at 0.0 and Editor.MasterVolume is not touched
        /// until a different value is assigned.
        /// </summary>
        public static readonly DependencyProperty VolumeLevelProperty =
            DependencyProperty.Register("VolumeLevel", typeof(double), typeof(VideoPlayer), new PropertyMetadata(OnVolumeLevelChanged));
        /// <summary>
        /// Pushes the new value into Editor.MasterVolume, then raises VolumeLevelChanged with the
        /// old and new values; WPF calls this only when the value really changes.
        /// </summary>
        static void OnVolumeLevelChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var player = sender as VideoPlayer;
            player.Editor.MasterVolume = (double)e.NewValue;

            RoutedPropertyChangedEventArgs<double> args = new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue, VolumeLevelChangedEvent);
            player.RaiseEvent(args);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        public event RoutedPropertyChangedEventHandler<double> VolumeLevelChanged
        {
            add { AddHandler(VolumeLevelChangedEvent, value); }
            remove { RemoveHandler(VolumeLevelChangedEvent, value); }
        }
        /// <summary>
        /// Bubbling, so any ancestor element can handle volume changes without a direct reference
        /// to this control.
        /// </summary>
        public static readonly RoutedEvent VolumeLevelChangedEvent = EventManager.RegisterRoutedEvent(
            "VolumeLevelChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>), typeof(VideoPlayer));


        public event VideoStateEventHandler VideoState
        {
            add { AddHandler(VideoStateEvent, value); }
            remove { RemoveHandler(VideoStateEvent, value); }
        }
        /// <summary>
        /// For the Opened kind, data carries the OpenProjectResult; the other kinds raised here
        /// pass no data.
        /// </summary>
        void RaiseVideoStateEvent(VideoStateKind kind, bool result, object data = null)
        {
            VideoStateEventArgs args = new VideoStateEventArgs(VideoStateEvent, kind, result, data);
            RaiseEvent(args);
        }
        public delegate void VideoStateEventHandler(object sender, VideoStateEventArgs e);
        public static readonly RoutedEvent VideoStateEvent = EventManager.RegisterRoutedEvent(
            "VideoState", RoutingStrategy.Bubble, typeof(VideoStateEventHandler), typeof(VideoPlayer));


        public event VideoTimeEventHandler VideoTime
        {
            add { AddHandler(VideoTimeEvent, value); }
            remove { RemoveHandler(VideoTimeEvent, value); }
        }
        /// <summary>
        /// The time comes from Editor.GetSampleTime for a displayed frame, or from VideoDuration
        /// when playback completes.
        /// </summary>
        void RaiseVideoTimeEvent(double time)
        {
            VideoTimeEventArgs args = new VideoTimeEventArgs(VideoTimeEvent, time);
            RaiseEvent(args);
        }
        public delegate void VideoTimeEventHandler(object sender, VideoTimeEventArgs e);
        public static readonly RoutedEvent VideoTimeEvent = EventManager.RegisterRoutedEvent(
            "VideoTime", RoutingStrategy.Bubble, typeof(VideoTimeEventHandler), typeof(VideoPlayer));


        /// <summary>
        /// VideoWidth and VideoHeight mirror the editor's values and are copied only in
        /// UpdateWidthHeight.
        /// </summary>
        public int VideoWidth
        {
            get { return (int)GetValue(VideoWidthProperty); }
            private set { SetValue(VideoWidthProperty, value); }
        }
        public static readonly DependencyProperty VideoWidthProperty =
            DependencyProperty.Register("VideoWidth", typeof(int), typeof(VideoPlayer));

        public int VideoHeight
        {
            get { return (int)GetValue(VideoHeightProperty); }
            private set { SetValue(VideoHeightProperty, value); }
        }
        public static readonly DependencyProperty VideoHeightProperty =
            DependencyProperty.Register("VideoHeight", typeof(int), typeof(VideoPlayer));

        /// <summary>
        /// When set and narrower or shorter than the container, UpdateVideoPanelSize crops the
        /// fitted video area to this rectangle; its units are those of the fitted display area, not
        /// video pixels.
        /// </summary>
        public Rect? VideoClipRect
        {
            get { return (Rect?)GetValue(VideoClipRectProperty); }
            set { SetValue(VideoClipRectProperty, value); }
        }
        public static readonly DependencyProperty VideoClipRectProperty =
            DependencyProperty.Register("VideoClipRect", typeof(Rect?), typeof(VideoPlayer));

        /// <summary>
        /// Top-left corner of the fitted video area in this control's coordinates, written by
        /// UpdateVideoPanelSize.
        /// </summary>
        public double VideoOriginX
        {
            get { return (double)GetValue(VideoOriginXProperty); }
            private set { SetValue(VideoOriginXProperty, value); }
        }
        public static readonly DependencyProperty VideoOriginXProperty =
            DependencyProperty.Register("VideoOriginX", typeof(double), typeof(VideoPlayer));

        public double VideoOriginY
        {
            get { return (double)GetValue(VideoOriginYProperty); }
            private set { SetValue(VideoOriginYProperty, value); }
        }
        public static readonly DependencyProperty VideoOriginYProperty =
            DependencyProperty.Register("VideoOriginY", typeof(double), typeof(VideoPlayer));

        /// <summary>
        /// Display units per video pixel; a 1920-wide video fitted into 800 units gives 800 / 1920
        /// ≈ 0.4167.
        /// </summary>
        public double VideoScaleX
        {
            get { return (double)GetValue(VideoScaleXProperty); }
            private set { SetValue(VideoScaleXProperty, value); }
        }
        public static readonly DependencyProperty VideoScaleXProperty =
            DependencyProperty.Register("VideoScaleX", typeof(double), typeof(VideoPlayer));

        public double VideoScaleY
        {
            get { return (double)GetValue(VideoScaleYProperty); }
            set { SetValue(VideoScaleYProperty, value); }
        }
        public static readonly DependencyProperty VideoScaleYProperty =
            DependencyProperty.Register("VideoScaleY", typeof(double), typeof(VideoPlayer));

        /// <summary>
        /// Read in Editor_OnEndOfPlay: when true, playback restarts from playFromSample instead of
        /// completing.
        /// </summary>
        public bool Repeat
        {
            get { return (bool)GetValue(RepeatProperty); }
            set { SetValue(RepeatProperty, value); }
        }
        public static readonly DependencyProperty RepeatProperty =
            DependencyProperty.Register("Repeat", typeof(bool), typeof(VideoPlayer));

        #endregion


        /// <summary>
        /// Created once in the constructor and never replaced; every playback call goes through it.
        /// </summary>
        public VideoEditorCore Editor { get; private set; }
        public double VideoDuration { get { return Editor.VideoDuration; } }
        public double VideoFPS { get { return Editor.VideoFPS; } }
        /// <summary>
        /// The getter reads the editor directly; the setter ignores the value while nothing is
        /// open, otherwise it converts the time to a sample and starts an asynchronous seek.
        /// </summary>
        public double Position
        {
            get { return Editor.Position; }
            set
            {
                if (Editor.IsOpened)
                {
                    OnVideoSliderPosition(value);
                }
            }
        }

        /// <summary>
        /// This control's own open flag, set by OnVideoOpen and cleared by OnVideoClose;
        /// SwitchPlayback and EnableWindowDrawingMode check it rather than Editor.IsOpened.
        /// </summary>
        public bool IsOpened { get; private set; }
        /// <summary>
        /// Set by OnVideoStart and OnVideoStop; Stop raises the Stop state event only while this is
        /// true.
        /// </summary>
        public bool IsPlaying
        {
            get { return (bool)GetValue(IsPlayingProperty); }
            set { SetValue(IsPlayingProperty, value); }
        }
        public static readonly DependencyProperty IsPlayingProperty =
            DependencyProperty.Register("IsPlaying", typeof(bool), typeof(VideoPlayer));


        /// <summary>
        /// Seek notifications are subscribed once here; their handlers post to the dispatcher
        /// before raising routed events.
        /// </summary>
        public VideoPlayer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();

            IsOpened = false;
            Editor = new VideoEditorCore();

            Editor.BeforeSeekEvent += BeforeSeekEventHandler;
            Editor.AfterSeekEvent += AfterSeekEventHandler;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Unsubscribes the seek handlers and disposes the editor when the control is finalized.
        /// </summary>
        ~VideoPlayer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Editor.BeforeSeekEvent -= BeforeSeekEventHandler;
            Editor.AfterSeekEvent -= AfterSeekEventHandler;
            Editor.Dispose();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Retries panel sizing when a video is open but the previous attempt exited early, for
        /// example because the container had zero size before layout; true makes the editor refresh
        /// afterwards.
        /// </summary>
        private void VideoPlayer_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (Editor.IsOpened && !updateVideoPanelSizeSuccess)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "updateVideoPanelSizeSuccess false, update video panel and refresh video");
                UpdateVideoPanelSize(true);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #region Draw mode

        /// <summary>
        /// While writable bitmap mode is on, VideoImageScalingMode and VideoImageSource hold
        /// VideoImage's previous settings so they can be restored on the way back.
        /// </summary>
        bool UseDrawModeWritableBitmap = false;
        BitmapScalingMode VideoImageScalingMode = BitmapScalingMode.Unspecified;
        ImageSource VideoImageSource = null;
        /// <summary>
        /// Does nothing when the mode is unchanged. It stops playback first, swaps the display
        /// path, and finally tells the editor the new mode together with VideoImage.
        /// </summary>
        public void UpdateDrawMode(bool useWritableBitmap)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter useWritableBitmap: {0}", useWritableBitmap);
            if (UseDrawModeWritableBitmap != useWritableBitmap)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Update, useWritableBitmap: {0}", useWritableBitmap);
                Stop();
                // The flag is set before the calls below so that EnableWindowDrawingMode(false,
                // true) does not restart D3D rendering when entering writable bitmap mode.
                UseDrawModeWritableBitmap = useWritableBitmap;
                if (UseDrawModeWritableBitmap)
                {
                    ReleaseWin32Forms();

                    EnableWindowDrawingMode(false, true);
                    StopRenderingScene();
                    VideoImageScalingMode = RenderOptions.GetBitmapScalingMode(VideoImage);
                    RenderOptions.SetBitmapScalingMode(VideoImage, BitmapScalingMode.HighQuality);
                    VideoImageSource = VideoImage.Source;
                    VideoImage.Source = null;
                }
                else
                {
                    CreateWin32Forms();

                    RenderOptions.SetBitmapScalingMode(VideoImage, VideoImageScalingMode);
                    VideoImage.Source = VideoImageSource;
                    // Stop() above has already cleared IsPlaying, so this passes false with a
                    // forced update: it clears the editor's drawing window and restarts D3D
                    // rendering now that the flag is off.
                    EnableWindowDrawingMode(IsPlaying, true);
                }
                Editor.UpdateDrawMode(UseDrawModeWritableBitmap, VideoImage);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Passed to Editor.RedrawD3DImage and replaced by its return value on each frame; reset to
        /// -1 whenever rendering begins.
        /// </summary>
        Int64 i64LastDrawTime = -1;
        /// <summary>
        /// Prevents OnRendering from being subscribed to CompositionTarget.Rendering more than
        /// once.
        /// </summary>
        bool renderAttached = false;
        bool disableRedraw = false;

        /// <summary>
        /// When the D3D surface's front buffer becomes available or unavailable, the editor is
        /// asked to redraw asynchronously.
        /// </summary>
        private void VideoImageSourceD3D_IsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
            Editor.RefreshAsync();
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
        }

        void BeginRenderingScene()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            i64LastDrawTime = -1;
            // A fresh attach also clears disableRedraw; if already attached, only the last draw
            // time is reset.
            if (!renderAttached)
            {
                disableRedraw = false;
                CompositionTarget.Rendering += OnRendering;
                renderAttached = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void StopRenderingScene()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (renderAttached)
            {
                CompositionTarget.Rendering -= OnRendering;
                renderAttached = false;
            }

            // Runs even when rendering was not attached, so the D3D image is cleared on every
            // call.
            Editor.ClearD3DImage(VideoImageSourceD3D);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Called once per WPF frame; it skips drawing while redraw is disabled or while the hosted
        /// window is showing the video.
        /// </summary>
        private void OnRendering(object sender, EventArgs e)
        {
            if (!disableRedraw && !windowDrawingModeEnabled)
            {
                i64LastDrawTime = Editor.RedrawD3DImage(VideoImageSourceD3D, i64LastDrawTime);
            }
        }

        /// <summary>
        /// Only pauses or resumes redraws; it does not attach or detach the Rendering handler.
        /// </summary>
        public void EnableDrawing(bool enable)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, enable: {0}", enable);
            disableRedraw = !enable;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region Video player state management

        /// <summary>
        /// The open work runs in a dispatcher callback at Background priority; awaiting the
        /// DispatcherOperation returns only after that callback has run, so Result then holds the
        /// value it assigned.
        /// </summary>
        public async Task<OpenProjectResult> OpenProject(string path)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            MainParams mainParams = mainWindow?.MainParams;
            // EnsureHandle creates the main window's HWND if it does not exist yet, so the editor
            // always receives a real handle.
            IntPtr hFocusWnd = new WindowInteropHelper(Application.Current.MainWindow).EnsureHandle();
            
            OpenProjectResult Result = OpenProjectResult.Error;
            await this.Dispatcher.BeginInvoke((Action)(() =>
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "OpenVideo in async part, Enter");
                // Clears any previous video first; this raises Closed only if something was open.
                CloseVideo();

                brdVideoLoading.Visibility = Visibility.Visible;

                Result = Editor.OpenProject(path, mainWindow, mainParams, hFocusWnd, true);

                if (Result == OpenProjectResult.Success)
                {
                    if (!UseDrawModeWritableBitmap)
                    {
                        BeginRenderingScene();
                    }
                    // Passing false sizes the panel without asking the editor for a refresh.
                    UpdateWidthHeight(false);

                    Editor.OnFrameDisplayed += Editor_OnFrameDisplayed;
                    Editor.OnEndOfPlay += Editor_OnEndOfPlay;

                    // IsOpened becomes true only on success, which is what lets
                    // EnableWindowDrawingMode and SwitchPlayback work afterwards.
                    OnVideoOpen();
                }
                else
                {
                    // CloseVideo runs before the failure overlay is shown because OnVideoClose
                    // hides that overlay.
                    CloseVideo();
                    brdVideoFailedLoading.Visibility = Visibility.Visible;
                }
                brdVideoLoading.Visibility = Visibility.Hidden;

                RaiseVideoStateEvent(VideoStateKind.Opened, Result == OpenProjectResult.Success, Result);

                BBLog.Info(MethodBase.GetCurrentMethod(), "OpenVideo in async part, Exit");
            }), DispatcherPriority.Background);
            

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", Result);
            return Result;
        }

        public void UpdateWidthHeight(bool updateEditor = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            VideoWidth = Editor.VideoWidth;
            VideoHeight = Editor.VideoHeight;

            gridVideoContainer.Visibility = Visibility.Visible;

            UpdateVideoPanelSize(updateEditor);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Rendering and playback are stopped before the editor closes; wasOpened is captured first
        /// so Closed is raised only when a video was actually open.
        /// </summary>
        public void CloseVideo()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            StopRenderingScene();
            Stop();

            bool wasOpened = Editor.IsOpened;

            Editor.CloseVideo();

            OnVideoClose();

            if (wasOpened)
            {
                RaiseVideoStateEvent(VideoStateKind.Closed, true);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void OnVideoOpen()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            IsOpened = true;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void OnVideoClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            IsOpened = false;
            gridVideoContainer.Visibility = Visibility.Hidden;
            brdVideoFailedLoading.Visibility = Visibility.Hidden;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Cleared at the start of each sizing attempt and set only when the device-pixel sizing
        /// step finishes; VideoPlayer_Loaded reads it to retry.
        /// </summary>
        bool updateVideoPanelSizeSuccess = false;
        /// <summary>
        /// Returns early, without raising UpdatePanel, when any video or container dimension is
        /// zero or the container is null; exceptions are logged and UpdatePanel is still raised
        /// with true.
        /// </summary>
        public void UpdateVideoPanelSize(bool updateEditor = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter updateEditor {updateEditor}");
            double w = 0;
            double h = 0;
            try
            {
                updateVideoPanelSizeSuccess = false;

                if (Editor.VideoWidth == 0)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Editor.VideoWidth == 0");
                    return;
                }
                
                if (Editor.VideoHeight == 0)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Editor.VideoHeight == 0");
                    return;
                }

                if (gridVideoContainer == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "gridVideoContainer == null");
                    return;
                }

                if (gridVideoContainer.ActualWidth == 0)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "gridVideoContainer.ActualWidth == 0");
                    return;
                }
                
                if (gridVideoContainer.ActualHeight == 0)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "gridVideoContainer.ActualHeight == 0");
                    return;
                }

                // Example: a 1920x1080 video gives va ≈ 1.778; an 800x600 container gives pa ≈
                // 1.333. Since va > pa the width fills: w = 800 and h = 450.
                double va = (double)Editor.VideoWidth / Editor.VideoHeight;
                double pa = gridVideoContainer.ActualWidth / gridVideoContainer.ActualHeight;

                if (va > pa)
                {
                    w = gridVideoContainer.ActualWidth;
                    h = gridVideoContainer.ActualWidth / va;
                }
                else
                {
                    h = gridVideoContainer.ActualHeight;
                    w = gridVideoContainer.ActualHeight * va;
                }

                // Centring offsets are clamped at zero; in the example above the origin is (0, 75)
                // in container coordinates, then translated into this control's coordinates.
                Point p = gridVideoContainer.TranslatePoint(new Point(Math.Max(0, (gridVideoContainer.ActualWidth - w) / 2), Math.Max(0, (gridVideoContainer.ActualHeight - h) / 2)), this);

                VideoOriginX = p.X;
                VideoOriginY = p.Y;
                VideoScaleX = w / Editor.VideoWidth;
                VideoScaleY = h / Editor.VideoHeight;

                // Stays null when no crop applies, and the editor then receives null.
                Int32Rect? r = null;
                if (VideoClipRect.HasValue && (VideoClipRect.Value.Width < gridVideoContainer.ActualWidth || VideoClipRect.Value.Height < gridVideoContainer.ActualHeight))
                {
                    Rect rect = VideoClipRect.Value;
                    // A crop wider than the fitted area is reset to start at 0 and span the full
                    // width; the same happens for height below.
                    if (rect.Width > w)
                    {
                        rect.X = 0;
                        rect.Width = w;
                    }

                    if (rect.Height > h)
                    {
                        rect.Y = 0;
                        rect.Height = h;
                    }

                    // Converts display units to video pixels by dividing by the scale; at 0.4167,
                    // X = 100 and width 400 become 240 and 960. The casts truncate.
                    r = new Int32Rect((int)(rect.X / VideoScaleX), (int)(rect.Y / VideoScaleY), (int)(rect.Width / VideoScaleX), (int)(rect.Height / VideoScaleY));

                    // The host is then sized to the cropped area and placed at the crop offset
                    // rather than at the video origin.
                    w = rect.Width;
                    h = rect.Height;

                    if (windowDrawingModeEnabled && VideoWindow != null)
                    {
                        VideoWindow.Margin = new Thickness(rect.X, rect.Y, 0, 0);
                    }
                }
                else if (windowDrawingModeEnabled && VideoWindow != null)
                {
                    VideoWindow.Margin = new Thickness(VideoOriginX, VideoOriginY, 0, 0);
                }

                // If this control is not yet connected to a presentation source, the main window's
                // source is used instead.
                PresentationSource source = PresentationSource.FromVisual(this);

                if (source == null)
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "PresentationSource.FromVisual(this) == null, try main window");
                    source = PresentationSource.FromVisual(Application.Current.MainWindow);
                }
                if (source == null)
                    BBLog.Error(MethodBase.GetCurrentMethod(), "PresentationSource.FromVisual(this) == null");

                if (source != null && source.CompositionTarget == null)
                    BBLog.Error(MethodBase.GetCurrentMethod(), "source.CompositionTarget == null");

                if (source != null && source.CompositionTarget != null)
                {
                    // TransformToDevice maps device-independent units to device pixels; for
                    // example it gives 1.5 at 144 DPI.
                    System.Windows.Media.Matrix m = source.CompositionTarget.TransformToDevice;
                    
                    // A parent RenderTransform is counted only when it is exactly a
                    // ScaleTransform; any other transform counts as 1.
                    double scaleX = (this.Parent as UIElement)?.RenderTransform is ScaleTransform ? ((ScaleTransform)(this.Parent as UIElement).RenderTransform).ScaleX : 1;
                    double scaleY = (this.Parent as UIElement)?.RenderTransform is ScaleTransform ? ((ScaleTransform)(this.Parent as UIElement).RenderTransform).ScaleY : 1;

                    // Example: 800x450 with parent scale 1 and a device scale of 1.5 gives
                    // 1200x675; the values are rounded up with Math.Ceiling below.
                    var sz = (System.Windows.Size)m.Transform(new Vector(w * scaleX, h * scaleY));

                    if (windowDrawingModeEnabled && VideoWindow != null)
                    {
                        // The WPF host is sized in device-independent units, while the inner panel
                        // gets device pixels so the editor draws at native resolution.
                        VideoWindow.Width = w;
                        VideoWindow.Height = h;

                        if (VideoPanel != null)
                        {
                            VideoPanel.Size = new System.Drawing.Size((int)Math.Ceiling(sz.Width), (int)Math.Ceiling(sz.Height));
                            // The editor receives the panel handle plus the crop in video pixels,
                            // or null for the full frame.
                            Editor.SetDrawingWindow(VideoPanel.Handle, r);
                        }
                    }


                    if (updateEditor)
                    {
                        Editor.RefreshAsync();
                    }

                    updateVideoPanelSizeSuccess = true;
                }

            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            RaiseVideoStateEvent(VideoStateKind.UpdatePanel, true);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        void OnVideoStart()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            IsPlaying = true;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void OnVideoStop()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            IsPlaying = false;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// playToSample -1 means no end bound, and playFromSample 0 means the start. Play sets
        /// them, and ResetLoopPlayback restores these defaults.
        /// </summary>
        Int64 playToSample = -1;
        Int64 playFromSample = 0;

        /// <summary>
        /// When Repeat is on or an end bound is set, the handler seeks to the start sample and
        /// plays again; Play(-1, -1) resets the bounds to 0 and -1.
        /// </summary>
        private void Editor_OnEndOfPlay(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Main part, repeat = {0}", Repeat);

                if (Repeat || playToSample >= 0)
                {
                    Position = Editor.GetSampleTime(playFromSample);
                    Play(-1, -1);
                }
                else
                { 
                    // Otherwise playback is stopped and Complete is raised, followed by a
                    // VideoTime event at the full duration so listeners show the end.
                    EnableWindowDrawingMode(false);
                    Editor.Stop();

                    OnVideoStop();
                    RaiseVideoStateEvent(VideoStateKind.Complete, true);

                    RaiseVideoTimeEvent(VideoDuration);
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "Main part exit");
            }));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Posted at Send priority. A frame more than one sample before playFromSample, or after
        /// playToSample, triggers a seek back to the range start, and no time event is raised for
        /// it.
        /// </summary>
        private void Editor_OnFrameDisplayed(object sender, FrameDisplayedEventArgs e)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Example: with from = 48000 and to = 96000, a frame at sample 96100 seeks back to
                // the time of 48000. With from = 0 the first test can never be true.
                if ((playFromSample >= 0 && e.i64AudioSampleIndex < playFromSample - 1) ||
                    (playToSample >= 0 && e.i64AudioSampleIndex > playToSample))
                {
                    Position = Editor.GetSampleTime(playFromSample);
                    return;
                }

                RaiseVideoTimeEvent(Editor.GetSampleTime(e.i64AudioSampleIndex));
            }), DispatcherPriority.Send);
        }

        /// <summary>
        /// Re-fits the panel on every size change without asking the editor to redraw.
        /// </summary>
        internal void OnSizeChanged()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            UpdateVideoPanelSize(false);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The host panel is created only in the D3D/window path; writable bitmap mode does not use
        /// it.
        /// </summary>
        internal void OnContentRendered()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!UseDrawModeWritableBitmap)
            {
                CreateWin32Forms();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void OnClosed()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            ReleaseWin32Forms();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Clears the play range without stopping playback.
        /// </summary>
        public void ResetLoopPlayback()
        {
            playFromSample = 0;
            playToSample = -1;
        }

        /// <summary>
        /// A value of -1 means no bound. Play does not seek to the start; Editor_OnFrameDisplayed
        /// enforces the range once frames arrive. If the editor fails to start, window drawing is
        /// switched back off and Play reports false.
        /// </summary>
        public void Play(double from = -1, double to = -1)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            playFromSample = from == -1 ? 0 : Editor.GetSampleByTime(from);
            playToSample = to == -1 ? -1 : Editor.GetSampleByTime(to);

            RaiseVideoStateEvent(VideoStateKind.BeforePlay, true);

            EnableWindowDrawingMode(true);

            bool result = Editor.Play(true);
            if (result)
            {
                OnVideoStart();
            }
            else
            {
                EnableWindowDrawingMode(false);
            }

            RaiseVideoStateEvent(VideoStateKind.Play, result);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Always turns window drawing off and stops the editor, but raises Stop only when playback
        /// was marked as running.
        /// </summary>
        public void Stop()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            EnableWindowDrawingMode(false);
            Editor.Stop();
            if (IsPlaying)
            {
                OnVideoStop();
                RaiseVideoStateEvent(VideoStateKind.Stop, true);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Pauses only while playing and leaves IsPlaying unchanged.
        /// </summary>
        public void Pause()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (IsPlaying)
            {
                Editor.Pause();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Resume()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Editor.Resume();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The seek handlers post at Background priority, and the sample argument is not passed on
        /// to listeners.
        /// </summary>
        private void AfterSeekEventHandler(long sample)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                RaiseVideoStateEvent(VideoStateKind.AfterSeek, true);
            }), DispatcherPriority.Background);
        }

        private void BeforeSeekEventHandler(long sample)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                RaiseVideoStateEvent(VideoStateKind.BeforeSeek, true);
            }), DispatcherPriority.Background);
        }

        void OnVideoSliderPosition(double time)
        {
            Int64 sample = Editor.GetSampleByTime(time);
            // The seek starts asynchronously with null as its second argument; completion is
            // reported through AfterSeekEventHandler.
            Editor.SeekAsync(sample, null);
        }
        #endregion

        /// <summary>
        /// Does nothing until a project is open; the Play() call clears any previous range bounds.
        /// </summary>
        public void SwitchPlayback()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!IsOpened)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, playback is disabled");
                return;
            }

            if (IsPlaying)
            {
                Stop();
            }
            else
            {
                Play();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #region Window drawing

        /// <summary>
        /// VideoWindow hosts VideoPanel; both are null while released and are created and disposed
        /// together.
        /// </summary>
        System.Windows.Forms.Integration.WindowsFormsHost VideoWindow = null;
        TVideoPanel VideoPanel = null;

        /// <summary>
        /// Idempotent. Top-left alignment lets the Margin set in UpdateVideoPanelSize position the
        /// host precisely.
        /// </summary>
        void CreateWin32Forms()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (VideoWindow != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, already created");
                return;
            }


            BBLog.Info(MethodBase.GetCurrentMethod(), "Before creating WindowsFormsHost");
            VideoWindow = new System.Windows.Forms.Integration.WindowsFormsHost();
            VideoWindow.HorizontalAlignment = HorizontalAlignment.Left;
            VideoWindow.VerticalAlignment = VerticalAlignment.Top;
            BBLog.Info(MethodBase.GetCurrentMethod(), "After creating WindowsFormsHost");

            gridVideoContainer.Children.Add(VideoWindow);
            BBLog.Info(MethodBase.GetCurrentMethod(), "WindowsFormsHost added to container");


            BBLog.Info(MethodBase.GetCurrentMethod(), "Before creating TVideoPanel");
            VideoPanel = new TVideoPanel();

            // Clicks on the hosted WinForms panel do not reach WPF handlers, so while window
            // drawing is on they are re-raised as a left MouseDown on this control.
            VideoPanel.MouseClick += (_sender, _e) =>
            {
                if (windowDrawingModeEnabled)
                {
                    this.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = Mouse.MouseDownEvent, Source = this });
                }
            };

            BBLog.Info(MethodBase.GetCurrentMethod(), "Assign panel as a child");
            VideoWindow.Child = VideoPanel;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The host is removed from the visual tree and its child detached before the panel and
        /// host are disposed.
        /// </summary>
        void ReleaseWin32Forms()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (VideoWindow == null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, already released");
                return;
            }

            gridVideoContainer.Children.Remove(VideoWindow);

            VideoWindow.Child = null;

            VideoPanel.Dispose();
            VideoPanel = null;

            VideoWindow.Dispose();
            VideoWindow = null;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// True while the hosted panel shows the video and the D3D redraw path is detached.
        /// </summary>
        bool windowDrawingModeEnabled = false;
        /// <summary>
        /// Does nothing when no project is open, when enabling in writable bitmap mode, or when the
        /// state is unchanged and mandatoryUpdate is false. Enabling hides VideoImage, shows the
        /// host, sizes it and stops D3D rendering; disabling reverses this and clears the editor's
        /// drawing window.
        /// </summary>
        void EnableWindowDrawingMode(bool enable, bool mandatoryUpdate = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, enable: {0}", enable);

            if (!IsOpened)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, playback is disabled");
                return;
            }


            if (UseDrawModeWritableBitmap && enable)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, UseDrawModeWritableBitmap = true");
                return;
            }

            if (windowDrawingModeEnabled == enable && !mandatoryUpdate)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, already set");
                return;
            }

            // Set before UpdateVideoPanelSize because that method sizes the host and hands the
            // panel handle to the editor only while this flag is true.
            windowDrawingModeEnabled = enable;

            VideoImage.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
            if (VideoWindow != null)
            {
                VideoWindow.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
            }

            if (enable)
            {
                UpdateVideoPanelSize(false);
            }
            else
            {
                Editor.SetDrawingWindow(IntPtr.Zero, null);
            }

            if (enable)
            {
                StopRenderingScene();
            }
            else
            {
                if (!UseDrawModeWritableBitmap)
                {
                    BeginRenderingScene();
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        /// <summary>
        /// Forwards every size change to OnSizeChanged, which re-fits the panel.
        /// </summary>
        private void VideoPlayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            OnSizeChanged();
        }
    }
}
