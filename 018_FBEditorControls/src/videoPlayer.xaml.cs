/*
 * Hosts a video editor core inside a WPF control and keeps the UI in step with it. The core opens
 * a file, its frames are drawn into a D3D image on every composition render pass, and its frame
 * and end-of-play callbacks are posted to the dispatcher so the slider, time labels and play/pause
 * buttons follow playback. The slider is indexed by audio sample. User moves of the slider reach
 * the core through a single background seek task that always jumps to the latest requested
 * position. HoldState and ReleaseState form a counted bracket: the first hold stops the core and
 * records whether it was playing, and the last release seeks to the slider position and resumes if
 * needed. Fullscreen mode moves this control into a borderless topmost window and the toolbar grid
 * into a separate transparent window, and a 100 ms timer shows or hides the cursor and toolbar as
 * the mouse moves or rests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using PrideVex;
using System.Threading;
using System.Timers;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Threading;
using BBLogLibraryCore;


namespace FBEditorControls
{
    /// <summary>
    /// Interaction logic for VideoPlayer.xaml
    /// </summary>
    public partial class VideoPlayer : UserControl
    {
        /// <summary>
        /// Selects the fullscreen icon: 0 shows none, 1 the play icon, 2 the pause icon.
        /// SwitchPlayback sets it, and it drops back to 0 once the icon animation step reaches 1.0.
        /// </summary>
        private int fullscreenBmpMode;
        /// <summary>
        /// Length in seconds of the 0-to-1 icon animation that SwitchPlayback starts.
        /// </summary>
        private const double fullscreenBmpDelay = 0.5;

        /// <summary>
        /// Converted once in the constructor to Pbgra32, and chosen by fullscreenBmpMode in
        /// UpdateFullscreenIcon.
        /// </summary>
        private BitmapSource PlayIcon;
        private BitmapSource PauseIcon;

        /// <summary>
        /// Device-pixel size of the letterboxed video, set by UpdateVideoPanelSize through the
        /// composition target's transform. For example, 960x540 DIPs at a 1.5 device scale gives
        /// 1440x810.
        /// </summary>
        private uint PixelSizeWidth;
        private uint PixelSizeHeight;

        /// <summary>
        /// Passed to Editor.RedrawD3DImage and replaced by its return value on each render pass.
        /// BeginRenderingScene resets it to -1 so a newly opened video starts without a previous
        /// draw time.
        /// </summary>
        private long i64LastDrawTime = -1;
        /// <summary>
        /// Keeps OnRendering subscribed to CompositionTarget.Rendering at most once.
        /// </summary>
        private bool renderAttached;

        /// <summary>
        /// Stays false unless UpdateVideoPanelSize gets as far as computing pixel sizes. When it is
        /// false, the Loaded handler retries sizing and refreshes the editor.
        /// </summary>
        private bool updateVideoPanelSizeSuccess;

        /// <summary>
        /// The UI's view of playback. OnVideoStart, OnVideoStop and OnVideoClose set it. HoldState
        /// and the seek task read it to decide whether playback resumes after a seek.
        /// </summary>
        private bool videoIsPlaying;
        /// <summary>
        /// When false, OnRendering returns without redrawing but stays subscribed, so setting it
        /// back to true resumes drawing on the next pass.
        /// </summary>
        public bool RenderingEnabled = true;
        /// <summary>
        /// Raised around slider changes made by code, such as frame updates and a new Maximum.
        /// While it is set, OnVideoSliderPosition neither updates the label nor seeks, and
        /// ValueChanged raises no VideoTime event, so the editor is not sent back to the frame it
        /// just showed.
        /// </summary>
        private bool disableSliderChangePosition;
        
        // for safe terminate play on gridVideoContainer_LayoutUpdated
        private long playFromSample;
        /// <summary>
        /// End of the loop range as an audio sample index, set by Play. -1 means no upper bound.
        /// When it is 0 or more, end of play jumps back to playFromSample instead of stopping, and
        /// frames past it trigger the same jump. ResetLoopPlayback restores 0 and -1.
        /// </summary>
        private long playToSample = -1;

        #region private vars for protection ONXXX events with hold/release
        /// <summary>
        /// READY means no hold is active. PLAY and PAUSE record what was happening when the first
        /// HoldState call took effect, so the last ReleaseState can resume playback or leave it
        /// paused.
        /// </summary>
        private const int CURRENT_STATE_READY = 0;
        private const int CURRENT_STATE_PLAY = 1;
        private const int CURRENT_STATE_PAUSE = -1;

        private int currentState = CURRENT_STATE_READY;
        /// <summary>
        /// Nesting depth of HoldState calls. Only the call that takes it from 1 to 0 restores the
        /// READY state.
        /// </summary>
        private int holdStateCount = 0;
        /// <summary>
        /// True while the background seek task in OnVideoSliderPosition runs. It keeps that task
        /// single, and HoldState waits for it to clear before stopping the editor.
        /// </summary>
        private bool inSeek = false;
        #endregion
        #region private vars for hiding Windows mouse cursor in fullscreen mode 
        /// <summary>
        /// Created on the first entry into fullscreen and reused afterwards. Its Elapsed handler
        /// polls the cursor every 100 ms.
        /// </summary>
        private System.Timers.Timer MouseMoveTimer;
        
        /// <summary>
        /// Height of gridPlay plus its top and bottom margins, captured on entering fullscreen. It
        /// defines the bottom strip of the screen where the toolbar is never auto-hidden.
        /// </summary>
        double toolbarHeight = 0;
        /// <summary>
        /// Both windows are created anew on each entry into fullscreen and closed on exit.
        /// </summary>
        Window fullscreenWnd;
        Window toolbarWnd;

        /// <summary>
        /// UpdateFullscreenIcon resets this to -1 whenever it is not in the icon branch.
        /// </summary>
        private int fbxEditorOverlayIndex = -1;
        /// <summary>
        /// Latest slider target, written on the UI thread and reread by the seek loop to detect
        /// moves made during a seek.
        /// </summary>
        double lastNewPos = -1;

        /// <summary>
        /// Time of the last cursor movement seen by the timer. Idle longer than 1500 ms outside the
        /// toolbar strip hides the cursor and toolbar.
        /// </summary>
        DateTime lastMove = DateTime.Now;

        /// <summary>
        /// Mirrors whether the Forms cursor is currently shown, so Show and Hide are only called on
        /// an actual change.
        /// </summary>
        bool winFormsCursorVisible = true;

        /// <summary>
        /// Intended toolbar visibility. The fade-out completion checks it so that a toolbar shown
        /// again mid-fade is not hidden.
        /// </summary>
        bool toolbarVisible = false;
        /// <summary>
        /// Seconds for a full opacity fade. Partial fades are scaled by the remaining distance.
        /// </summary>
        const double toolbarFadeDur = 0.3;

        /// <summary>
        /// Cursor position in screen pixels at the last poll, compared each tick to detect
        /// movement.
        /// </summary>
        Point lastPos = new Point(0, 0);
        #endregion

        #region DevMode DP
        /// <summary>
        /// Changing it only reapplies the windowed or fullscreen alignment through
        /// VisualModeChanged.
        /// </summary>
        public bool DevMode
        {
            get { return (bool)GetValue(DevModeProperty); }
            set { SetValue(DevModeProperty, value); }
        }

        public static readonly DependencyProperty DevModeProperty =
            DependencyProperty.Register("DevMode", typeof(bool), typeof(VideoPlayer), new PropertyMetadata(false, OnDevModeChanged));

        private static void OnDevModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            (sender as VideoPlayer).VisualModeChanged();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion
        #region VolumeLevel DP
        /// <summary>
        /// Each change is forwarded to Editor.MasterVolume and then raised as VolumeLevelChanged
        /// with the old and new values.
        /// </summary>
        public double VolumeLevel
        {
            get { return (double)GetValue(VolumeLevelProperty); }
            set { SetValue(VolumeLevelProperty, value); }
        }

        public static readonly DependencyProperty VolumeLevelProperty =
            DependencyProperty.Register("VolumeLevel", typeof(double), typeof(VideoPlayer),
            new PropertyMetadata(OnVolumeLevelChanged));

        /// <summary>
        /// Bubbling routed event raised from OnVolumeLevelChanged.
        /// </summary>
        public static readonly RoutedEvent VolumeLevelChangedEvent =
            EventManager.RegisterRoutedEvent("VolumeLevelChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<double>), typeof(VideoPlayer));

        public event RoutedPropertyChangedEventHandler<double> VolumeLevelChanged
        {
            add { AddHandler(VolumeLevelChangedEvent, value); }
            remove { RemoveHandler(VolumeLevelChangedEvent, value); }
        }

        private static void OnVolumeLevelChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            VideoPlayer videoPlayer = sender as VideoPlayer;
            // Applied before the event is raised, so handlers see the editor already at the new
            // level.
            videoPlayer.Editor.MasterVolume = (double)e.NewValue;
            RoutedPropertyChangedEventArgs<double> args = new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue, VolumeLevelChangedEvent);
            videoPlayer.RaiseEvent(args);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion
        #region FullscreenMode DP

        /// <summary>
        /// Setting it to true builds the fullscreen and toolbar windows, and setting it to false
        /// tears them down. SwitchFullscreen runs before VisualModeChanged, so the alignment is
        /// applied after the control has moved.
        /// </summary>
        public bool FullscreenMode
        {
            get { return (bool)GetValue(FullscreenModeProperty); }
            set { SetValue(FullscreenModeProperty, value); }
        }

        public static readonly DependencyProperty FullscreenModeProperty = DependencyProperty.Register("FullscreenMode", typeof(bool), typeof(VideoPlayer), new PropertyMetadata(false, OnFullscreenModeChanged));

        private static void OnFullscreenModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            VideoPlayer videoPlayer = sender as VideoPlayer;
            videoPlayer.SwitchFullscreen();
            videoPlayer.VisualModeChanged();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion
        #region ActionsEnabled DP
        public bool ActionsEnabled
        {
            get { return (bool)GetValue(ActionsEnabledProperty); }
            set { SetValue(ActionsEnabledProperty, value); }
        }

        public static readonly DependencyProperty ActionsEnabledProperty = DependencyProperty.Register("ActionsEnabled", typeof(bool), typeof(VideoPlayer), new PropertyMetadata(true));
        #endregion

        #region VideoState event
        /// <summary>
        /// Carries a VideoStateKind and a success flag. This control raises it with BeforePlay,
        /// Play, Stop, Complete, Opened, Closed and AfterSeek.
        /// </summary>
        public delegate void VideoStateEventHandler(object sender, VideoStateEventArgs e);
        public static readonly RoutedEvent VideoStateEvent = EventManager.RegisterRoutedEvent("VideoState", RoutingStrategy.Bubble, typeof(VideoStateEventHandler), typeof(VideoPlayer));

        public event VideoStateEventHandler VideoState
        {
            add { AddHandler(VideoStateEvent, value); }
            remove { RemoveHandler(VideoStateEvent, value); }
        }

        private void RaiseVideoStateEvent(VideoStateKind kind, bool result)
        {
            VideoStateEventArgs args = new VideoStateEventArgs(VideoStateEvent, kind, result);
            RaiseEvent(args);
        }
        #endregion
        #region VideoTime events
        /// <summary>
        /// Carries a time in seconds from Editor.GetSampleTime. It is raised for each displayed
        /// frame and for each slider change not made by code.
        /// </summary>
        public delegate void VideoTimeEventHandler(object sender, VideoTimeEventArgs e);
        public static readonly RoutedEvent VideoTimeEvent = EventManager.RegisterRoutedEvent("VideoTime", RoutingStrategy.Bubble, typeof(VideoTimeEventHandler), typeof(VideoPlayer));

        public event VideoTimeEventHandler VideoTime
        {
            add { AddHandler(VideoTimeEvent, value); }
            remove { RemoveHandler(VideoTimeEvent, value); }
        }

        private void RaiseVideoTimeEvent(double time)
        {
            VideoTimeEventArgs args = new VideoTimeEventArgs(VideoTimeEvent, time);
            RaiseEvent(args);
        }
        #endregion

        #region VideoWidth DP
        /// <summary>
        /// Copied from the editor by UpdateWidthHeight.
        /// </summary>
        public int VideoWidth
        {
            get { return (int)GetValue(VideoWidthProperty); }
            private set { SetValue(VideoWidthProperty, value); }
        }

        public static readonly DependencyProperty VideoWidthProperty = DependencyProperty.Register("VideoWidth", typeof(int), typeof(VideoPlayer));
        #endregion
        #region VideoHeight DP
        public int VideoHeight
        {
            get { return (int)GetValue(VideoHeightProperty); }
            private set { SetValue(VideoHeightProperty, value); }
        }

        public static readonly DependencyProperty VideoHeightProperty = DependencyProperty.Register("VideoHeight", typeof(int), typeof(VideoPlayer));
        #endregion
        #region VideoOriginX
        /// <summary>
        /// VideoOriginX and VideoOriginY are the top-left corner of the letterboxed video relative
        /// to this control, in DIPs. VideoScaleX and VideoScaleY are DIPs per video pixel. All four
        /// are set by UpdateVideoPanelSize.
        /// </summary>
        public double VideoOriginX
        {
            get { return (double)GetValue(VideoOriginXProperty); }
            private set { SetValue(VideoOriginXProperty, value); }
        }

        public static readonly DependencyProperty VideoOriginXProperty = DependencyProperty.Register("VideoOriginX", typeof(double), typeof(VideoPlayer));
        #endregion
        #region VideoOriginY
        public double VideoOriginY
        {
            get { return (double)GetValue(VideoOriginYProperty); }
            private set { SetValue(VideoOriginYProperty, value); }
        }

        public static readonly DependencyProperty VideoOriginYProperty = DependencyProperty.Register("VideoOriginY", typeof(double), typeof(VideoPlayer));
        #endregion
        #region VideoScaleX
        public double VideoScaleX
        {
            get { return (double)GetValue(VideoScaleXProperty); }
            private set { SetValue(VideoScaleXProperty, value); }
        }

        public static readonly DependencyProperty VideoScaleXProperty = DependencyProperty.Register("VideoScaleX", typeof(double), typeof(VideoPlayer));
        #endregion
        #region VideoScaleY
        public double VideoScaleY
        {
            get { return (double)GetValue(VideoScaleYProperty); }
            set { SetValue(VideoScaleYProperty, value); }
        }

        public static readonly DependencyProperty VideoScaleYProperty = DependencyProperty.Register("VideoScaleY", typeof(double), typeof(VideoPlayer));
        #endregion
        #region Repeat DP
        /// <summary>
        /// When true, end of play jumps back to playFromSample instead of stopping and raising
        /// Complete.
        /// </summary>
        public bool Repeat
        {
            get { return (bool)GetValue(RepeatProperty); }
            set { SetValue(RepeatProperty, value); }
        }

        public static readonly DependencyProperty RepeatProperty = DependencyProperty.Register("Repeat", typeof(bool), typeof(VideoPlayer));
        #endregion
        #region FullscreenBmpAnimateStep
        /// <summary>
        /// Animated from 0 to 1 over fullscreenBmpDelay by SwitchPlayback. Every change redraws
        /// through UpdateFullscreenIcon.
        /// </summary>
        private double FullscreenBmpAnimateStep
        {
            get { return (double)GetValue(FullscreenBmpAnimateStepProperty); }
            set { SetValue(FullscreenBmpAnimateStepProperty, value); }
        }

        public static readonly DependencyProperty FullscreenBmpAnimateStepProperty =
            DependencyProperty.Register("FullscreenBmpAnimateStep", typeof(double), typeof(VideoPlayer), new PropertyMetadata(OnFullscreenBmpAnimateStepChanged));

        private static void OnFullscreenBmpAnimateStepChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            VideoPlayer videoPlayer = sender as VideoPlayer;
            // A DoubleAnimation finishes holding exactly its To value of 1, so this exact
            // comparison marks the end and clears the icon mode.
            if ((double)e.NewValue == 1.0)
            {
                videoPlayer.fullscreenBmpMode = 0;
            }
            videoPlayer.UpdateFullscreenIcon();
        }
        #endregion

        /// <summary>
        /// Created in the constructor and disposed in the finalizer.
        /// </summary>
        public VideoEditorCore Editor
        {
            get; private set;
        }

        public double VideoDuration
        {
            get { return Editor.VideoDuration; }
        }

        public double VideoFPS
        {
            get { return Editor.VideoFPS; }
        }

        public Tuple<long, long> VideoFPSOrig
        {
            get { return Editor.VideoFPSOrig; }
        }

        /// <summary>
        /// The getter returns the editor's time in seconds. The setter converts seconds to a sample
        /// index. If the slider is not on that sample, setting its value triggers ValueChanged and
        /// the seek. If the slider is already there but the editor is elsewhere, ValueChanged would
        /// not fire, so the seek is started directly. Nothing happens when no video is open or both
        /// already match.
        /// </summary>
        public double Position
        {
            get { return Editor.Position; }
            set
            {
                if (Editor.IsOpened)
                {
                    long newSample = Editor.GetSampleByTime(value);
                    if (slVideoProgress.Value != newSample || Editor.CurrentSample != newSample)
                    {
                        if (slVideoProgress.Value != newSample)
                        {
                            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(),
                                "Set new Position via slider, sample {0}", newSample);
                            slVideoProgress.Value = newSample;
                        }
                        else
                        {
                            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(),
                                "Set new Position via OnVideoSliderPosition, sample {0}", newSample);
                            OnVideoSliderPosition();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only moves the slider. The seek itself follows from slVideoProgress_ValueChanged.
        /// </summary>
        public void Seek(double time)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(),
                string.Format("Enter time = {0}", time));
            long sample = Editor.GetSampleByTime(time);
            slVideoProgress.Value = sample;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public bool IsOpened
        {
            get; private set;
        }

        public bool IsPlaying
        {
            get
            {
                return videoIsPlaying;
            }
        }
        
        /// <summary>
        /// Binding in gridMain resolves against this control's own properties because of the
        /// DataContext set here.
        /// </summary>
        public VideoPlayer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitializeComponent();

            gridMain.DataContext = this;

            PlayIcon = ConvertBitmapToFBCoreFormat(new BitmapImage(new Uri("pack://application:,,,/FBEditorControls;Component/Images/FullscreenPlay.png", UriKind.RelativeOrAbsolute)));
            PauseIcon = ConvertBitmapToFBCoreFormat(new BitmapImage(new Uri("pack://application:,,,/FBEditorControls;Component/Images/FullscreenPause.png", UriKind.RelativeOrAbsolute)));
            
            IsOpened = false;
            Editor = new VideoEditorCore();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        ~VideoPlayer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Editor.Dispose();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Covers the case where sizing ran before layout gave the container a size. The retry
        /// happens only when a video is open and the earlier attempt failed.
        /// </summary>
        private void VideoPlayer_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (Editor.IsOpened && !updateVideoPanelSizeSuccess)
            {
                BBLog.Warning(System.Reflection.MethodBase.GetCurrentMethod(), "updateVideoPanelSizeSuccess false, update video panel and refresh video");
                UpdateVideoPanelSize();
                Editor.Refresh();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Availability of the front buffer changes when the D3D device is lost or restored, so the
        /// editor is asked to redraw.
        /// </summary>
        private void VideoImageSourceD3D_IsFrontBufferAvailableChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");

            Editor.Refresh();

            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Safe to call repeatedly: it resets the draw time each time but attaches the handler only
        /// once.
        /// </summary>
        private void BeginRenderingScene()
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");

            i64LastDrawTime = -1;
            if (!renderAttached)
            {
                CompositionTarget.Rendering += OnRendering;
                renderAttached = true;
            }

            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void StopRenderingScene()
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");

            if (renderAttached)
            {
                CompositionTarget.Rendering -= OnRendering;
                renderAttached = false;
            }
            // The image is cleared even when rendering was not attached, so CloseVideo always
            // leaves a blank surface.
            Editor.ClearD3DImage(VideoImageSourceD3D);

            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs once per WPF frame while attached.
        /// </summary>
        private void OnRendering(object sender, EventArgs e)
        {
            if (!RenderingEnabled)
            {
                return;
            }

            i64LastDrawTime = Editor.RedrawD3DImage(VideoImageSourceD3D, i64LastDrawTime);
        }

        /// <summary>
        /// Windowed mode keeps the video and toolbar left-aligned; fullscreen stretches both to the
        /// window.
        /// </summary>
        private void VisualModeChanged()
        {
            VideoImage.HorizontalAlignment = (!FullscreenMode ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Stretch);
            gridPlay.HorizontalAlignment = (!FullscreenMode ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Stretch);
        }

        /// <summary>
        /// Posts the handling to the dispatcher, so it runs on the UI thread after the callback
        /// returns.
        /// </summary>
        private void Editor_OnEndOfPlay(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(),
                        "Main part, repeat = {0}, IsPlaying - {1}",
                        Repeat, Editor.IsPlaying);

                    if (Repeat || playToSample >= 0)
                    {
                        // Setting Position seeks through the slider. Because videoIsPlaying is
                        // still true, the seek task calls Editor.Play again after the seek.
                        Position = Editor.GetSampleTime(playFromSample, false);
                    }
                    else
                    {
                        // OnVideoStop only updates the buttons and flag. The playhead is then
                        // moved to the end before Complete is raised.
                        OnVideoStop();
                        Position = VideoDuration;
                        RaiseVideoStateEvent(VideoStateKind.Complete, true);
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Main part exit");
                }));

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The time string is formatted on the calling thread. The UI update is posted at Send
        /// priority so it keeps up with playback.
        /// </summary>
        private void Editor_OnFrameDisplayed(object sender, FrameDisplayedEventArgs e)
        {
            string curPos = GetVideoPosition(e.i64AudioSampleIndex);
            
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    // Frames outside the loop range jump back to its start instead of updating the
                    // UI. With playFromSample 1000 and playToSample 2000, frames 999 to 2000 are
                    // accepted, while 998 or 2001 jump to 1000. With the defaults 0 and -1, no
                    // frame is rejected.
                    if (playFromSample >= 0 && e.i64AudioSampleIndex < playFromSample - 1 ||
                        playToSample >= 0 && e.i64AudioSampleIndex > playToSample)
                    {
                        Position = Editor.GetSampleTime(playFromSample, false);
                        return;
                    }
                    // Suppresses the seek that setting the slider would otherwise cause.
                    disableSliderChangePosition = true;

                    slVideoProgress.Value = e.i64AudioSampleIndex;

                    RaiseVideoTimeEvent(Editor.GetSampleTime(e.i64AudioSampleIndex, false));

                    lblTime.Text = curPos;
                    disableSliderChangePosition = false;
                }),
                DispatcherPriority.Send);
        }

        /// <summary>
        /// While a hold is active, the layout is recomputed but the editor is not refreshed.
        /// </summary>
        private void gridVideoContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool updateEditor = currentState == CURRENT_STATE_READY;

            UpdateVideoPanelSize(updateEditor);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The work runs on the dispatcher at Background priority, and the returned task completes
        /// once that work has finished. Any open video is closed first. On success, rendering
        /// starts, sizes and volume are taken from the editor, its callbacks are subscribed and the
        /// controls are enabled. On failure, the failure border is shown. In both cases the loading
        /// border is hidden and Opened is raised with the result.
        /// </summary>
        public async Task OpenVideo(string path, VideoPlayerOpenParams openParams)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            await Dispatcher.BeginInvoke(
                new Action(() =>
                {

                    BBLog.Info(MethodBase.GetCurrentMethod(), "OpenVideo in async part, Enter");

                    CloseVideo();

                    bool res = Editor.OpenVideo(path);

                    if (res)
                    {
                        BeginRenderingScene();
                        UpdateWidthHeight();
                        Editor.MasterVolume = volume.Value;
                        Editor.OnFrameDisplayed += Editor_OnFrameDisplayed;
                        Editor.OnEndOfPlay += Editor_OnEndOfPlay;
                        UpdateVideoProps();
                        OnVideoOpen();
                    }
                    else
                    {
                        // Calling CloseVideo again resets the UI. Closed is raised only if the
                        // editor reports an open video.
                        CloseVideo();
                        brdVideoFailedLoading.Visibility = System.Windows.Visibility.Visible;
                    }

                    // OnVideoClose makes the loading border visible, so it is hidden here after
                    // either outcome.
                    brdVideoLoading.Visibility = System.Windows.Visibility.Hidden;
                    RaiseVideoStateEvent(VideoStateKind.Opened, res);

                    BBLog.Info(MethodBase.GetCurrentMethod(), "OpenVideo in async part, Exit");
                }), DispatcherPriority.Background);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The container is made visible again because OnVideoClose leaves it hidden.
        /// </summary>
        public void UpdateWidthHeight()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            VideoWidth = Editor.VideoWidth;
            VideoHeight = Editor.VideoHeight;
            gridVideoContainer.Visibility = System.Windows.Visibility.Visible;
            UpdateVideoPanelSize();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// IsOpened is read before the editor closes, so Closed is raised only when something was
        /// actually open. With nothing open, the call still resets the UI.
        /// </summary>
        public void CloseVideo()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            StopRenderingScene();
            bool opened = Editor.IsOpened;
            Editor.CloseVideo();
            OnVideoClose();
            if (opened)
            {
                RaiseVideoStateEvent(VideoStateKind.Closed, true);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        // when change video render settings
        public async Task ReopenVideo()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The path is read before CloseVideo, and the video is then opened again with default
            // parameters.
            if (Editor.IsOpened)
            {
                string path = Editor.VideoPath;
                CloseVideo();
                await OpenVideo(path, new VideoPlayerOpenParams());
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Setting the slider to 0 goes through ValueChanged and so may start a seek to the first
        /// sample. SetVideoSpeed reapplies the speed stored in the speed button's Tag.
        /// </summary>
        private void OnVideoOpen()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            IsOpened = true;

            btnVideoPlay.Visibility = Visibility.Visible;
            btnVideoPause.Visibility = Visibility.Collapsed;

            btnVideoPlay.IsEnabled = true;
            btnVideoRewind.IsEnabled = true;
            btnVideoSpeedX.IsEnabled = true;
            btnFullscreenOn.IsEnabled = true;
            btnFullscreenOff.IsEnabled = true;
            slVideoProgress.IsEnabled = true;

            slVideoProgress.Value = 0;

            gridActions.IsEnabled = true;
            lblTime.Text = "";

            SetVideoSpeed();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Disables the playback controls, clears the labels, forces the state to READY and shows
        /// the loading border for the next open.
        /// </summary>
        private void OnVideoClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            IsOpened = false;

            btnVideoPlay.Visibility = Visibility.Visible;
            btnVideoPause.Visibility = Visibility.Collapsed;

            btnVideoPlay.IsEnabled = false;
            btnVideoRewind.IsEnabled = false;
            btnVideoSpeedX.IsEnabled = false;
            btnFullscreenOn.IsEnabled = false;
            btnFullscreenOff.IsEnabled = false;
            slVideoProgress.IsEnabled = false;

            slVideoProgress.Value = 0;
            lblTime.Text = "";
            lblTotalTime.Text = "";
            gridActions.IsEnabled = false;

            videoIsPlaying = false;

            currentState = CURRENT_STATE_READY;

            gridVideoContainer.Visibility = System.Windows.Visibility.Hidden;
            brdVideoFailedLoading.Visibility = System.Windows.Visibility.Hidden;
            brdVideoLoading.Visibility = System.Windows.Visibility.Visible;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Fits the video inside the container while keeping its aspect ratio. For a 1920x1080
        /// video (ratio 1.778) in a 1000x800 container (ratio 1.25), the video is wider, so its
        /// size is 1000x562.5 and it is offset by (800-562.5)/2 = 118.75 vertically. VideoScaleX is
        /// then 1000/1920, about 0.52. Any zero video or container dimension returns early with the
        /// success flag still false.
        /// </summary>
        public void UpdateVideoPanelSize(bool updateEditor = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), string.Format("Enter updateEditor {0}", updateEditor));

            double resudWidth = 0;
            double resudHeight = 0;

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
                else if (gridVideoContainer.ActualWidth == 0)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "gridVideoContainer.ActualWidth == 0");
                    return;
                }
                else if (gridVideoContainer.ActualHeight == 0)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "gridVideoContainer.ActualHeight == 0");
                    return;
                }

                double scaleProp = (double)Editor.VideoWidth / Editor.VideoHeight;

                double containerScaleProp = gridVideoContainer.ActualWidth / gridVideoContainer.ActualHeight;
                if (scaleProp > containerScaleProp)
                {
                    resudWidth = gridVideoContainer.ActualWidth;
                    resudHeight = gridVideoContainer.ActualWidth / scaleProp;
                }
                else
                {
                    resudHeight = gridVideoContainer.ActualHeight;
                    resudWidth = gridVideoContainer.ActualHeight * scaleProp;
                }

                // The centring offset is translated from container coordinates into this control's
                // coordinates, so the origin is relative to the VideoPlayer itself.
                Point gridContainerPoint = gridVideoContainer.TranslatePoint(
                    new Point(Math.Max(0, (gridVideoContainer.ActualWidth - resudWidth) / 2),
                    Math.Max(0, (gridVideoContainer.ActualHeight - resudHeight) / 2)), this);
                VideoOriginX = gridContainerPoint.X;
                VideoOriginY = gridContainerPoint.Y;
                VideoScaleX = (double)resudWidth / Editor.VideoWidth;
                VideoScaleY = (double)resudHeight / Editor.VideoHeight;

                PresentationSource source = PresentationSource.FromVisual(this);
                if (source == null)
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "PresentationSource.FromVisual(this) == null, try main window");
                }
                // The transform that is actually used comes from the main window's presentation
                // source.
                source = PresentationSource.FromVisual(Application.Current.MainWindow);
                if (source == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "PresentationSource.FromVisual(this) == null");
                }
                if (source != null && source.CompositionTarget == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "source.CompositionTarget == null");
                }
                if (source != null && source.CompositionTarget != null)
                {
                    System.Windows.Media.Matrix sizeTransform = source.CompositionTarget.TransformToDevice;
                    System.Windows.Size letterboxSizePx = (System.Windows.Size)sizeTransform.Transform(new System.Windows.Vector(resudWidth, resudHeight));
                    PixelSizeWidth = (uint)letterboxSizePx.Width;
                    PixelSizeHeight = (uint)letterboxSizePx.Height;
      
                    // updateEditor is false while held, so the editor is not refreshed during the
                    // hold.
                    if (updateEditor)
                    {
                        Editor.Refresh();
                    }
                    updateVideoPanelSizeSuccess = true;
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }
            
            // This is reached only after the try block completes or throws; an early return skips
            // it. The toolbar is at least as wide as the video and at least min(700, container
            // width). A container 1000 wide with a 533-wide video gives 700; a container 500 wide
            // with a 500-wide video gives 500.
            gridPlay .Width = Math.Max(Math.Min(700, gridVideoContainer .ActualWidth), resudWidth);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns an empty string when nothing is open. For the last sample, the second argument
        /// to GetSampleTime is true.
        /// </summary>
        private string GetVideoPosition(long sample)
        {
            if (!Editor.IsOpened)
            {
                return "";
            }

            return BBUtils.TimeToString(Editor.GetSampleTime(sample, sample == Editor.SamplesCount - 1), BBUtils.TimeRoundKind.Milliseconds, VideoDuration, false);
        }

        /// <summary>
        /// The slider's Maximum is changed under the suppress flag, because clamping its Value must
        /// not start a seek.
        /// </summary>
        public void UpdateVideoProps()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            disableSliderChangePosition = true;

            slVideoProgress.Maximum = Editor.SamplesCount - 1;

            disableSliderChangePosition = false;

            lblTotalTime.Text = BBUtils.TimeToString(VideoDuration, BBUtils.TimeRoundKind.Milliseconds, VideoDuration, false);

            string fpsstr;
            // Rates with a fractional part above 0.01 are shown with two decimals: 29.97 gives
            // "29.97" and 23.976 gives "23.98", while 25.0 gives "25".
            if (VideoFPS - (int)VideoFPS > 0.01)
            {
                fpsstr = VideoFPS.ToString("f2", CultureInfo.InvariantCulture);
            }
            else
            {
                fpsstr = VideoFPS.ToString("f0", CultureInfo.InvariantCulture);
            }

            string fps = string.Format(Properties.Resources.label_fps, fpsstr);
            string vsplit = Properties.Resources.label_divider;
            string resolution = vsplit + string.Format(Properties.Resources.label_resolution, Editor.VideoWidth, Editor.VideoHeight);

            lblVideoProps.Inlines.Clear();
            
            lblVideoProps.Inlines.Add(new Run(fps.ToUpper()) { FontWeight = FontWeights.Regular });
            lblVideoProps.Inlines.Add(new Run(resolution.ToUpper()) { FontWeight = FontWeights.Regular });

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #region Helpers 
        /// <summary>
        /// The scale grows from 0.75 to 1.0 as the animation step goes from 0 to 1; a step of 0.5
        /// gives 0.875. The widths and heights are half the letterbox pixel size and half the
        /// scaled icon size. When playback is paused, the editor is refreshed so the still frame is
        /// redrawn.
        /// </summary>
        private void UpdateFullscreenIcon()
        {
            double step = 0.75 + (FullscreenBmpAnimateStep) * 0.25;
            double invStep = FullscreenBmpAnimateStep;

            if (fullscreenBmpMode != 0 && FullscreenMode)
            {
                BitmapSource source = fullscreenBmpMode == 1 ? PlayIcon : PauseIcon;

                int width = (int)PixelSizeWidth / 2;
                int scaleWidth = (int)Math.Round(source.PixelWidth * step / 2);

                int height = (int)PixelSizeHeight / 2;
                int scaleHeight = (int)Math.Round(source.PixelHeight * step / 2);

            }
            else if (fbxEditorOverlayIndex != -1)
            {
                fbxEditorOverlayIndex = -1;
            }
            if (!IsPlaying)
            {
                Editor.Refresh();
            }
        }

        /// <summary>
        /// BeginInit and EndInit wrap the settings so the conversion to premultiplied 32-bit BGRA
        /// happens once, with both the source and the format set.
        /// </summary>
        private static BitmapSource ConvertBitmapToFBCoreFormat(BitmapSource srcBmp)
        {
            FormatConvertedBitmap convertedBmp = new FormatConvertedBitmap();

            convertedBmp.BeginInit();
            convertedBmp.Source = srcBmp;
            convertedBmp.DestinationFormat = PixelFormats.Pbgra32;
            convertedBmp.EndInit();

            return convertedBmp;
        }
        #endregion
        #region Video panel action events

        /// <summary>
        /// Only the buttons and the flag change here; the editor is started by the caller.
        /// </summary>
        private void OnVideoStart()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            btnVideoPlay.Visibility = Visibility.Collapsed;
            btnVideoPause.Visibility = Visibility.Visible;

            videoIsPlaying = true;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void OnVideoStop()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            btnVideoPlay.Visibility = Visibility.Visible;
            btnVideoPause.Visibility = Visibility.Collapsed;

            videoIsPlaying = false;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The play and pause buttons route straight to Play and Stop.
        /// </summary>
        private void btnVideoPlay_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            
            Play();
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnVideoPause_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            
            Stop();
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// OnVideoSliderPosition is always called and checks the suppress flag itself. The time
        /// event is raised only for changes not made by code.
        /// </summary>
        private void slVideoProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (disableSliderChangePosition == false)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Before OnVideoSliderPosition");
            }
            OnVideoSliderPosition();

            if (disableSliderChangePosition == false)
            {
                RaiseVideoTimeEvent(Editor.GetSampleTime((long)(slVideoProgress.Value), false));
            }
        }

        // without playFrom, playTo
        public void ResetLoopPlayback()
        {
            // Restores the same range that Play uses when called without arguments.
            playFromSample = 0;
            playToSample = -1;
        }

        #region Play/Stop

        // playFrom playTo in sec
        public void Play(double from = -1, double to = -1)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // -1 is the "not given" value for both ends. Times are converted to sample indices
            // through the editor.
            playFromSample = from == -1 ? 0 : Editor.GetSampleByTime(from);
            playToSample = to == -1 ? -1 : Editor.GetSampleByTime(to);

            // During a hold, only the range is stored and the editor is not started. BeforePlay is
            // raised even when Editor.Play then fails, in which case no Play event follows.
            if (currentState == CURRENT_STATE_READY)
            {
                RaiseVideoStateEvent(VideoStateKind.BeforePlay, true);

                if (Editor.Play(true))
                {
                    OnVideoStart();
                    RaiseVideoStateEvent(VideoStateKind.Play, true);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Stop()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // While held the editor was already stopped by HoldState; here the held state is set
            // to pause and the button state and events are updated.
            if (currentState == CURRENT_STATE_READY)
            {
                Editor.Stop();
            }
            else if (currentState == CURRENT_STATE_PLAY)
            {
                currentState = CURRENT_STATE_PAUSE;
            }

            // The UI update and the Stop event happen only if the UI considered the video playing.
            // A held PLAY state becomes PAUSE, so the final ReleaseState will not resume.
            if (videoIsPlaying)
            {
                OnVideoStop();
                RaiseVideoStateEvent(VideoStateKind.Stop, true);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region slVideoProgress work
        /// <summary>
        /// Assumes a 5-pixel inset on each side of the slider track. For a width of 210, a Maximum
        /// of 999 and x = 105: (100/200)*999 = 499.5, which rounds to 500. Results are clamped to
        /// the range 0 to Maximum, so a click left of the inset gives 0.
        /// </summary>
        private uint GetFrameFromPosition(double x)
        {
            double framePos = Math.Round((x - 5) / (slVideoProgress.ActualWidth - 10) * slVideoProgress.Maximum);
            return (uint)Math.Max(0, Math.Min(framePos, slVideoProgress.Maximum));
        }
        /// <summary>
        /// Inverse of GetFrameFromPosition. The division is in double because Maximum is a double.
        /// </summary>
        private double GetPositionFromFrame(uint frame)
        {
            return (frame / slVideoProgress.Maximum) * (slVideoProgress.ActualWidth - 10) + 5;
        }

        #endregion

        #region HoldState & ReleaseState
        /// <summary>
        /// Only the first hold changes state. It records PLAY or PAUSE, waits in 100 ms sleeps on
        /// the calling thread for any running seek task, and then stops the editor. Nested holds
        /// only increase the count.
        /// </summary>
        public void HoldState()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(),
                "Enter, holdStateCount = {0}",
                holdStateCount);

            if (currentState == CURRENT_STATE_READY)
            {
                currentState = videoIsPlaying ? CURRENT_STATE_PLAY : CURRENT_STATE_PAUSE;
                while (inSeek)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Wait for inSeek");
                    Thread.Sleep(100);
                }
                Editor.Stop();
            }

            holdStateCount++;
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The count is floored at 0, so extra releases do nothing. The release that reaches 0
        /// restores READY and seeks to the current slider value, passing whether the video was
        /// playing so the seek task resumes playback only in that case.
        /// </summary>
        public void ReleaseState(bool keepCount = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(),
                "Enter, holdStateCount = {0}",
                holdStateCount);

            holdStateCount = Math.Max(0, holdStateCount - 1);

            if (holdStateCount == 0)
            {
                if (currentState != CURRENT_STATE_READY)
                {
                    bool play = (currentState == CURRENT_STATE_PLAY);
                    currentState = CURRENT_STATE_READY;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Before OnVideoSliderPosition");
                    OnVideoSliderPosition(play);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        /// <summary>
        /// Capturing the mouse keeps drag moves arriving outside the slider. A click jumps straight
        /// to the frame under the pointer.
        /// </summary>
        private void slVideoProgress_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            slVideoProgress.CaptureMouse();

            if (Editor.IsOpened)
            {
                uint frame = GetFrameFromPosition(e.GetPosition(slVideoProgress).X);
                slVideoProgress.Value = frame;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void slVideoProgress_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            slVideoProgress.ReleaseMouseCapture();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Follows the pointer only while the mouse is captured, which means only during a drag
        /// started on the slider.
        /// </summary>
        private void slVideoProgress_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (Editor.IsOpened && slVideoProgress.IsMouseCaptured)
            {
                uint frame = GetFrameFromPosition(e.GetPosition(slVideoProgress).X);
                slVideoProgress.Value = frame;
            }
        }

        /// <summary>
        /// The label is updated for every move made by the user, even during a hold. A seek is
        /// requested only when not held and a video is open. At most one background task runs at a
        /// time: later moves just overwrite lastNewPos, and the running task loops until the target
        /// stops changing. Dragging 100 to 200 to 300 while 100 is still seeking makes the next
        /// pass seek 300 and skip 200.
        /// </summary>
        private void OnVideoSliderPosition(bool? play = null)
        {
            if (disableSliderChangePosition == false)
            {
                lblTime.Text = GetVideoPosition((uint)slVideoProgress.Value);
            }

            if (disableSliderChangePosition == false && currentState == CURRENT_STATE_READY && Editor.IsOpened)
            {
                lastNewPos = slVideoProgress.Value;
                if(!inSeek)
                {
                    inSeek = true;
                    Task.Run(() =>
                    {
                        try
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "OnVideoSliderPosition async code enter, videoIsPlaying = {0}",
                                videoIsPlaying);

                            bool playing = videoIsPlaying;
                            // A value passed by ReleaseState overrides the current playing flag.
                            if (play != null)
                            {
                                playing = (bool)play;
                            }

                            BBLog.Info(MethodBase.GetCurrentMethod(), "OnVideoSliderPosition playing = {0}", playing);
                            double curNewPos;
                            do
                            {
                                curNewPos = lastNewPos;
                                // Checked on each pass, so a hold taken between passes stops
                                // further seeks.
                                if (currentState == CURRENT_STATE_READY)
                                {
                                    BBLog.Info(MethodBase.GetCurrentMethod(), "OnVideoSliderPosition async code seek frame {0}",
                                        curNewPos);

                                    Editor.Seek((long)(curNewPos));
                                    // AfterSeek is posted to the UI thread, since this loop runs
                                    // on a pool thread.
                                    Dispatcher.BeginInvoke(
                                        new Action(() =>
                                        {
                                            RaiseVideoStateEvent(VideoStateKind.AfterSeek, true);
                                        }), DispatcherPriority.Background);

                                    // Playback resumes only after the last seek, when no newer
                                    // target arrived during it.
                                    if (lastNewPos == curNewPos && playing)
                                    {
                                        Editor.Play(false);
                                    }
                                }

                            } while (lastNewPos != curNewPos);
                            inSeek = false;

                            BBLog.Info(MethodBase.GetCurrentMethod(), "OnVideoSliderPosition async code exit");
                        }
                        catch (Exception e)
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "OnVideoSliderPosition async seek code exception");
                            BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                            // Cleared on failure so that later slider moves can start a new seek
                            // task.
                            inSeek = false;
                        }
                    });
                }
            }
        }
        #endregion
        #region Bottom panel action events

        private void btnVideoRewind_Click(object sender, RoutedEventArgs e)
        {
            // Goes back 5 seconds through the Position setter, so the slider and the editor move
            // together.
            Position -= 5;
        }
        
        private void btnVideoSpeed_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            double speedX = 1;
            double.TryParse(btnVideoSpeedX.Tag as string, out speedX);

            // Toggles the speed between 1 and 4. A Tag of "4" gives 1 and "1" gives 4. A missing
            // Tag fails to parse, leaves 0 and so becomes 4.
            speedX = speedX == 4 ? 1 : 4;

            btnVideoSpeedX.Tag = speedX.ToString();
            lblVideoSpeedX.Text = string.Format("{0}x", (int)speedX);

            SetVideoSpeed();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void SetVideoSpeed()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            double speedX = 1.0;
            // A hidden speed button means normal speed, whatever its Tag says.
            if (btnVideoSpeedX.Visibility == Visibility.Visible)
            {
                double.TryParse(btnVideoSpeedX.Tag as string, out speedX);
            }
            // The factor is numerator over denominator, so 4x is (4, 1).
            Editor.SpeedFactor = new Tuple<long, long>((long)speedX, 1);
            // Play(false) is called again while playing so the new factor takes effect at once.
            if(Editor.IsPlaying)
            {
                Editor.Play(false);
            }
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region Fullscreen events
        private void btnFullscreen_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
           
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Restarts the icon animation: clearing the old animation lets the local value of 0 take
        /// effect, then a new 0-to-1 animation runs. The icon is play (mode 1) when starting and
        /// pause (mode 2) when stopping. Nothing happens if the matching button is disabled.
        /// </summary>
        public void SwitchPlayback()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!IsPlaying && btnVideoPlay.IsEnabled)
            {
                BeginAnimation(FullscreenBmpAnimateStepProperty, null);
                fullscreenBmpMode = 1;
                FullscreenBmpAnimateStep = 0;
                DoubleAnimation anim = new DoubleAnimation(1, TimeSpan.FromSeconds(fullscreenBmpDelay));
                BeginAnimation(FullscreenBmpAnimateStepProperty, anim);
                
                btnVideoPlay_Click(null, null);
            }
            else if (IsPlaying && btnVideoPause.IsEnabled)
            {
                BeginAnimation(FullscreenBmpAnimateStepProperty, null);
                fullscreenBmpMode = 2;
                FullscreenBmpAnimateStep = 0;
                DoubleAnimation anim = new DoubleAnimation(1, TimeSpan.FromSeconds(fullscreenBmpDelay));
                BeginAnimation(FullscreenBmpAnimateStepProperty, anim);
                
                btnVideoPause_Click(null, null);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        
        #region Third-party fullscreen
        /// <summary>
        /// Entering fullscreen uses the screen of the main window. This control becomes the content
        /// of a borderless topmost maximized window, and gridPlay moves into a second transparent
        /// topmost window that starts at opacity 0. The main window is then hidden and the cursor
        /// timer starts. Leaving fullscreen reverses this and shows the main window again.
        /// </summary>
        private void SwitchFullscreen()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (FullscreenMode)
            {
                System.Windows.Forms.Screen scrn = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(Application.Current.MainWindow).Handle);
                
                toolbarHeight = gridPlay.ActualHeight + gridPlay.Margin.Top + gridPlay.Margin.Bottom;

                Window mainWnd = Application.Current.MainWindow;

                fullscreenWnd = new Window();
                fullscreenWnd.Title = FBUtils.FBConst.AppNameLong;
                fullscreenWnd.Left = scrn.Bounds.Left;
                fullscreenWnd.Top = scrn.Bounds.Top;
                fullscreenWnd.Content = this;
                fullscreenWnd.WindowStyle = WindowStyle.None;
                fullscreenWnd.WindowState = WindowState.Maximized;
                fullscreenWnd.ResizeMode = ResizeMode.NoResize;
                fullscreenWnd.Topmost = true;
                fullscreenWnd.Closing += FullscreenWnd_Closing;
                fullscreenWnd.PreviewKeyDown += FullscreenWnd_PreviewKeyDown;
                
                // gridPlay must leave gridMain before another window can take it as content.
                // Copying the DataContext keeps its bindings pointing at this control once it is
                // outside gridMain.
                gridMain.Children.Remove(gridPlay);
                gridPlay.DataContext = gridMain.DataContext;

                toolbarWnd = new Window();
                toolbarWnd.Title = FBUtils.FBConst.AppNameLong;
                toolbarWnd.Left = scrn.Bounds.Left; ;
                toolbarWnd.Top = scrn.Bounds.Top;
                toolbarWnd.Background = Brushes.Transparent;
                toolbarWnd.AllowsTransparency = true;
                toolbarWnd.Content = gridPlay;
                toolbarWnd.WindowStyle = WindowStyle.None;
                toolbarWnd.WindowState = WindowState.Maximized;
                toolbarWnd.ResizeMode = ResizeMode.NoResize;
                toolbarWnd.ShowInTaskbar = false;
                toolbarWnd.Topmost = true;
                toolbarWnd.Opacity = 0;

                // The extended style can only be changed once the native handle exists, which is
                // why this runs on Loaded. WS_EX_TRANSPARENT is ORed into the existing style bits.
                toolbarWnd.Loaded += (sender, e) =>
                {
                    WindowInteropHelper wndHlpr = new WindowInteropHelper(sender as Window);

                    int extStyle = BBUtils.GetWindowLong(wndHlpr.Handle, BBUtils.GetWindowLongFields.GWL_EXSTYLE).ToInt32();
                    extStyle |= (int)BBUtils.ExtendedWindowStyles.WS_EX_TRANSPARENT;
                    BBUtils.SetWindowLong(wndHlpr.Handle, BBUtils.GetWindowLongFields.GWL_EXSTYLE, (IntPtr)extStyle);
                };
                toolbarWnd.Closing += FullscreenWnd_Closing;
                toolbarWnd.PreviewKeyDown += FullscreenWnd_PreviewKeyDown;

                if(MouseMoveTimer==null)
                {
                    MouseMoveTimer = new System.Timers.Timer(100);
                    MouseMoveTimer.Elapsed += MouseMoveTimer_Elapsed;
                }
                
                toolbarVisible = false;
                fullscreenWnd.Show();
                mainWnd?.Hide();
                ShowFullscreenCursor(false);
                // Records a baseline position, so the first timer tick does not count as a mouse
                // movement.
                lastPos = new Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y);

                MouseMoveTimer.Start();
            }
            else
            {
                MouseMoveTimer.Stop();
                // The opacity animation is cleared first, so a pending fade-out cannot act on the
                // window being closed.
                toolbarWnd.BeginAnimation(OpacityProperty, null);
                // Both windows get null content before Close, which lets FullscreenWnd_Closing
                // allow the close.
                toolbarWnd.Content = null;
                toolbarWnd.Close();

                gridMain.Children.Add(gridPlay);
                gridPlay.DataContext = gridMain.DataContext;

                Application.Current.MainWindow?.Show();
                // The main window is brought to the foreground using its native handle after being
                // shown.
                BBUtils.win32SetForegroundWindow(new WindowInteropHelper(Application.Current.MainWindow).Handle);
                fullscreenWnd.Content = null;
                fullscreenWnd.Close();

                ShowFullscreenCursor(true);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Hiding happens only while FullscreenMode is set, and each call acts only on an actual
        /// change, so Show and Hide stay paired.
        /// </summary>
        private void ShowFullscreenCursor(bool show)
        {
            if (show && !winFormsCursorVisible) {
                BBLog.Info(MethodBase.GetCurrentMethod(), "show");
                 System.Windows.Forms.Cursor.Show();
                 winFormsCursorVisible = true;
            }
            if (!show && winFormsCursorVisible && FullscreenMode) {
                BBLog.Info(MethodBase.GetCurrentMethod(), "hide");
                System.Windows.Forms.Cursor.Hide();
                winFormsCursorVisible = false;
            }
        }

        /// <summary>
        /// Fade times are scaled by the distance left to travel. Fading in from an opacity of 0.4
        /// takes 0.6 * 0.3 = 0.18 s; fading out from 0.4 takes 0.12 s.
        /// </summary>
        private void ShowFullscreenToolbar(bool show)
        {
            if (show && !toolbarVisible)
            {
                double dur = (1 - toolbarWnd.Opacity) * toolbarFadeDur;
                DoubleAnimation anim = new DoubleAnimation(1, TimeSpan.FromSeconds(dur));
                toolbarWnd.BeginAnimation(Window.OpacityProperty, anim);
                toolbarWnd.Show();
                toolbarVisible = true;
            }
            if (!show && toolbarVisible)
            {
                double dur = (toolbarWnd.Opacity) * toolbarFadeDur;
                DoubleAnimation anim = new DoubleAnimation(0, TimeSpan.FromSeconds(dur));

                // Hides the window only if it was not shown again while fading out.
                anim.Completed += delegate
                {
                    if (!toolbarVisible)
                    {
                        toolbarWnd.Hide();
                    }
                };
                toolbarWnd.BeginAnimation(Window.OpacityProperty, anim);
                toolbarVisible = false;
            }
        }

        /// <summary>
        /// Elapsed runs on a pool thread, so the work is done synchronously on the dispatcher.
        /// While either fullscreen window is active, a moved cursor shows the cursor and toolbar
        /// and brings the toolbar window forward. A cursor resting for more than 1500 ms outside
        /// the bottom strip hides both. When neither window is active, both are hidden.
        /// </summary>
        private void MouseMoveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (fullscreenWnd.IsActive || toolbarWnd.IsActive)
                {
                    Point wndPoint = new Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y);
                    // The toolbar strip is computed in DIPs at the bottom of the fullscreen window
                    // and converted to pixels, so it can be compared with the Forms cursor
                    // position, which is in screen pixels.
                    Rect toolbarRectPix = BBUtils.WPFWindowToPixels(fullscreenWnd,
                        new Rect(0, fullscreenWnd.ActualHeight - toolbarHeight, fullscreenWnd.ActualWidth, toolbarHeight));
                    bool pointInToolbar = toolbarRectPix.Contains(wndPoint);
                    if (lastPos.X != wndPoint.X || lastPos.Y != wndPoint.Y)
                    {
                        ShowFullscreenCursor(true);
                        ShowFullscreenToolbar(true);

                        BBUtils.win32SetForegroundWindow(new WindowInteropHelper(toolbarWnd).Handle);
                        lastMove=  DateTime.Now;
                        lastPos = wndPoint;
                    }
                    else if ((DateTime.Now - lastMove).TotalMilliseconds > 1500 && !pointInToolbar )
                    {
                        ShowFullscreenCursor(false);
                        ShowFullscreenToolbar(false);
                    }
                }
                else
                {
                    ShowFullscreenCursor(false);
                    ShowFullscreenToolbar(false);
                }
            }));
        }

        private void FullscreenWnd_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space toggles playback in either fullscreen window.
            if(e.Key == Key.Space )
            {
                SwitchPlayback();
            }
        }

        /// <summary>
        /// A close request is cancelled while the window still has content, so only
        /// SwitchFullscreen, which clears the content first, actually closes the windows.
        /// </summary>
        private void FullscreenWnd_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if((sender as Window).Content != null)
            {
                e.Cancel = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                   
                }), DispatcherPriority.Background);

                return;
            }
        }

        #endregion

        private void OnVideoMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // In fullscreen, each press toggles playback. A double click delivers two presses,
            // with ClickCount 1 and then 2, so it toggles twice.
            if (e.ClickCount == 1 && FullscreenMode)
            {
                SwitchPlayback();
            }
            if (e.ClickCount == 2 && FullscreenMode)
            {
                SwitchPlayback();
            }
        }

        #endregion
    }
}
