/*
 * Shows a live webcam preview in a WPF control and opens and closes the capture device on a
 * background thread. Public methods such as StartPreview, RestartPreview, StopPreview and
 * DisposeWebcamExec only write the requested PreviewState and set previewEvent. WebcamExec then
 * wakes, carries out that state, raises the bubbling PreviewStateChanged event on the UI thread,
 * resets previewEvent and blocks again. A set previewEvent therefore means work is pending, and
 * WaitForStateComplete polls for that. Frames reach imgWebcam through a TWPFVideoPlayer attached
 * either to the control's own capture preview or to the main window's recorder.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using BBLogLibraryCore;
using FBTypesCore;
using FBRecorderWrappersAndHelpers;
using FBRecorderCore;
using System;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.Reflection;
using PrideVex;
using FBUtils;
using System.Windows.Media;
using System.Windows.Threading;

namespace FBProRecorderUI
{

    /// <summary>
    /// Interaction logic for WebcamPreviewControl.xaml
    /// </summary>
    public partial class WebcamPreviewControl : UserControl
    {
        private App app = (App)Application.Current;
        private MainWindow mainWindow;
        /// <summary>
        /// The control's own capture preview, created and torn down only by WebcamExec; null when
        /// none is open or when frames come from the main window's recorder instead.
        /// </summary>
        private TVideoCaptureDevicePreview pVideoCaptureDevicePreview = null;
        bool _UseWebcamBackgroundTransparent = false;
        Thread mainThread = null;
        /// <summary>
        /// Set while a requested state is pending or being processed and reset by WebcamExec once
        /// it is idle, so a set event means busy rather than done.
        /// </summary>
        private ManualResetEvent previewEvent = new ManualResetEvent(false);
        /// <summary>
        /// 640 by 480 until the first capture device creation, which overwrites both from its out
        /// parameters.
        /// </summary>
        public int FormatWidth { get; private set; }
        public int FormatHeight { get; private set; }
        /// <summary>
        /// Set by StopPreview; when true, the Release step leaves the no-webcam overlay and the
        /// background as they are.
        /// </summary>
        private bool ReleaseButKeepDrawing = false;
        private TWPFVideoPlayer pVideoPlayer = null;
        /// <summary>
        /// Background from XAML, captured in the constructor so UpdateWebcamBackground can restore
        /// it.
        /// </summary>
        private System.Windows.Media.Brush gridMainBackground;
        /// <summary>
        /// Window handle handed in by StartPreview or RestartPreview and passed to the capture
        /// preview that the worker thread creates.
        /// </summary>
        private IntPtr curD3dWnd = IntPtr.Zero;

        public static readonly DependencyProperty TransparentWebcamBackgroundModeProperty =
            DependencyProperty.Register(nameof(TransparentWebcamBackgroundMode),
                                        typeof(bool),
                                        typeof(WebcamPreviewControl),
                                        new PropertyMetadata(false, OnTransparentWebcamBackgroundMode));
        public bool TransparentWebcamBackgroundMode
        {
            get
            {
                return (bool)GetValue(TransparentWebcamBackgroundModeProperty);
            }
            set
            {
                SetValue(TransparentWebcamBackgroundModeProperty, value);
            }
        }
        private static void OnTransparentWebcamBackgroundMode(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The property is registered with this control as owner, so d is the control whose
            // value changed; any change reapplies the background.
            var pThis = d as WebcamPreviewControl;
            pThis.UpdateWebcamBackground();
        }


        private bool UseWebcamBackgroundTransparent
        {
            get
            {
                return _UseWebcamBackgroundTransparent;
            }
            set
            {
                // Only a real change calls UpdateWebcamBackground, and that touches gridMain, so
                // setters must run on the UI thread, which is why WebcamExec goes through
                // Dispatcher.Invoke.
                if (_UseWebcamBackgroundTransparent != value)
                {
                    _UseWebcamBackgroundTransparent = value;
                    UpdateWebcamBackground();
                }
            }
        }

        public class PreviewStateChangedEventArgs : RoutedEventArgs
        {
            public WebcamPreviewState State { get; private set; }

            public PreviewStateChangedEventArgs(RoutedEvent id, WebcamPreviewState state)
                : base(id)
            {
                State = state;
            }
        }

        public delegate void PreviewStateChangedHandler(object sender, PreviewStateChangedEventArgs e);

        public static readonly RoutedEvent PreviewStateChangedEvent
            = EventManager.RegisterRoutedEvent(nameof(PreviewStateChanged),
                                               RoutingStrategy.Bubble,
                                               typeof(PreviewStateChangedHandler),
                                               typeof(WebcamPreviewControl));
        public event PreviewStateChangedHandler PreviewStateChanged
        {
            add { AddHandler(PreviewStateChangedEvent, value); }
            remove { RemoveHandler(PreviewStateChangedEvent, value); }
        }

        /// <summary>
        /// Called only from WebcamExec via Dispatcher.BeginInvoke, so handlers run on the UI
        /// thread; bubbling lets ancestor elements listen.
        /// </summary>
        void RaisePreviewStateChangedEvent(WebcamPreviewState state)
        {
            PreviewStateChangedEventArgs args =
                new PreviewStateChangedEventArgs(PreviewStateChangedEvent, state);
            RaiseEvent(args); // Raise a routed event.
        }

        public WebcamPreviewState PreviewState { get; private set; }


        public WebcamPreviewControl()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitializeComponent();
            mainWindow = Application.Current.MainWindow as MainWindow;

            FormatWidth = 640;
            FormatHeight = 480;

            gridMainBackground = gridMain.Background;
            pVideoPlayer = new TWPFVideoPlayer(imgWebcam);

            // Unknown must be in place before the thread starts, so its first loop pass finds
            // nothing to do and blocks on previewEvent.
            PreviewState = WebcamPreviewState.Unknown;
            mainThread = new Thread(this.WebcamExec);
            // A background thread does not keep the process alive if Dispose is never requested.
            mainThread.IsBackground = true;
            mainThread.Start();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        ~WebcamPreviewControl()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Runs only when a preview was ever requested and not yet disposed; it polls on the
            // finalizer thread rather than through the dispatcher.
            if (PreviewState != WebcamPreviewState.Dispose &&
                PreviewState != WebcamPreviewState.Unknown)
            {
                DisposeWebcamExec();
                WaitForStateComplete(false);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void UpdateWebcamBackground()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Transparent mode picks the FBBrushForTransparency resource brush when
            // TransparentWebcamBackgroundMode is on and a plain transparent brush otherwise;
            // turning it off restores the saved XAML brush.
            if (UseWebcamBackgroundTransparent)
            {
                gridMain.Background = TransparentWebcamBackgroundMode ?
                    Application.Current.Resources["FBBrushForTransparency"] as System.Windows.Media.Brush :
                    System.Windows.Media.Brushes.Transparent;
            }
            else
            {
                gridMain.Background = gridMainBackground;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void ChangeBackgroundType(TFBBackgroundTypesCore background)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // With no own preview, for example when frames come from the main window's recorder,
            // the call does nothing.
            if (pVideoCaptureDevicePreview != null)
            {
                pVideoCaptureDevicePreview.ChangeBackgroundType(background);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void ChangeFlipType(TFBFlipTypesCore flip)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (pVideoCaptureDevicePreview != null)
            {
                pVideoCaptureDevicePreview.ChangeFlipType(flip);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void DisposeWebcamExec()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The worker sees Dispose, releases everything, disposes the player and ends its loop;
            // WaitForStateComplete returns once the worker has reset previewEvent.
            PreviewState = WebcamPreviewState.Dispose;
            previewEvent.Set();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void WebcamExec()
        {
            BBLog.SetThreadName("WPC_main");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // curState is the state last processed. The loop blocks only when it matches
            // PreviewState, so a request made during processing is picked up at once without
            // waiting.
            WebcamPreviewState curState = WebcamPreviewState.Unknown;
            do
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), $"curState: {curState}, PreviewState: {PreviewState}");
                if (curState == PreviewState)
                {
                    if (curState != WebcamPreviewState.Unknown)
                    {
                        // Dispatched asynchronously so the worker never waits for handlers;
                        // Unknown is never reported.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            RaisePreviewStateChangedEvent(curState);
                        }));
                    }
                    previewEvent.Reset();
                    // If a request was written to PreviewState between the comparison and Reset,
                    // the event is set again so WaitOne returns at once.
                    if (curState != PreviewState)
                        previewEvent.Set();
                    previewEvent.WaitOne();
                }
                curState = PreviewState;
                // Reset is processed as a release followed by an init, then turned into Init. The
                // next pass sees Init, finds the preview already open and reports Init, so
                // listeners get Init rather than Reset.
                if (PreviewState == WebcamPreviewState.Reset)
                    PreviewState = WebcamPreviewState.Init;
                BBLog.Info(MethodBase.GetCurrentMethod(), $"Process state: {curState}");

                if (curState == WebcamPreviewState.Release ||
                    curState == WebcamPreviewState.Reset ||
                    curState == WebcamPreviewState.Dispose)
                {
                    try
                    {
                        // Dispose and Reset always hide the overlay and turn the transparent
                        // background off; Release skips this when StopPreview asked to keep
                        // drawing.
                        if (curState != WebcamPreviewState.Release ||
                            !ReleaseButKeepDrawing)
                        {
                            // Invoke blocks the worker until the UI thread has run this update.
                            Dispatcher.Invoke(() =>
                            {
                                gridNoWebcamOverlay.Visibility = Visibility.Collapsed;
                                UseWebcamBackgroundTransparent = false;
                            });
                        }

                        if (pVideoCaptureDevicePreview != null)
                        {
                            pVideoPlayer.Detach(pVideoCaptureDevicePreview);
                            // The field is cleared before Stop and Dispose, so later
                            // ChangeBackgroundType or ChangeFlipType calls find null rather than a
                            // preview being torn down.
                            var tmp = pVideoCaptureDevicePreview;
                            pVideoCaptureDevicePreview = null;
                            tmp.Stop();
                            tmp.Dispose();
                        }
                        else
                        {
                            // With no own preview, the player may be attached to the main window's
                            // recorder from InitFromCoreWebcam, so that link is dropped instead.
                            pVideoPlayer.Detach(mainWindow.pFBRecorder);
                        }

                        // The player is disposed only on Dispose; Release and Reset keep it for a
                        // later attach.
                        if (curState == WebcamPreviewState.Dispose)
                            pVideoPlayer.Dispose();
                    }
                    catch (Exception e)
                    {
                        BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                    }
                }

                if (curState == WebcamPreviewState.Init ||
                    curState == WebcamPreviewState.Reset)
                {
                    // An already open preview makes Init do nothing, which the pass after Reset
                    // relies on.
                    if (pVideoCaptureDevicePreview == null)
                    {
                        try
                        {
                            int w = FormatWidth, h = FormatHeight;
                            // Returns the device and its format size through w and h; the size is
                            // stored even when no device comes back.
                            var pFBRecorderVideoCaptureDevice = mainWindow.CreateCaptureDeviceWithFilter(0, true, out w, out h);
                            FormatWidth = w; FormatHeight = h;
                            if (pFBRecorderVideoCaptureDevice != null)
                            {
                                app.crashStat.BeginState(FBApplication.Recorder, FBState.WebcamInit);
                                // Clears earlier errors so that ProcessErrors judges only this
                                // attempt.
                                mainWindow.pFBGlobalData.ResetGlobalErrors();

                                pVideoCaptureDevicePreview = new TVideoCaptureDevicePreview(TCaptureDevicePreviewMode.FBProDevice,
                                                                                    curD3dWnd,
                                                                                    app.recorderSettings.PreferredD3DEngine,
                                                                                    pFBRecorderVideoCaptureDevice,
                                                                                    mainWindow.pFBGlobalData);

                                var canUse = pVideoCaptureDevicePreview.CanUse();
                                // Start runs only when CanUse succeeded; the crashStat bracket
                                // covers creation, the check and the start.
                                var canStart = canUse && pVideoCaptureDevicePreview.Start();
                                app.crashStat.EndState(FBApplication.Recorder, FBState.WebcamInit);

                                if (!canUse)
                                {
                                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, unable to preview selected video capture");
                                }
                                else if (!canStart)
                                {
                                    BBLog.Error(MethodBase.GetCurrentMethod(), $"Exit, unable to start preview");
                                }

                                // On failure the preview is dropped and PreviewState stays Init,
                                // so the next pass reports Init while ProcessErrors shows the
                                // overlay if a capture error was recorded.
                                if (!canUse || !canStart)
                                {
                                    pVideoCaptureDevicePreview.Dispose();
                                    pVideoCaptureDevicePreview = null;

                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        ProcessErrors();
                                    }));
                                }
                                else
                                {
                                    pVideoPlayer.Attach(pVideoCaptureDevicePreview);
                                    Dispatcher.Invoke(() =>
                                    {
                                        UseWebcamBackgroundTransparent = true;
                                    });
                                }

                            }
                            else
                            {
                                // Example: StartPreview with no device sets Init, this line
                                // switches it to Release, the next pass runs the release steps,
                                // and listeners get Release instead of Init. For Reset,
                                // PreviewState already reads Init here, so the same happens.
                                if (PreviewState == WebcamPreviewState.Init)
                                    PreviewState = WebcamPreviewState.Release;
                                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed creating capture device");
                            }

                        }
                        catch (Exception e)
                        {
                            BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                        }
                    }
                }

                // Frames come from the main window's recorder instead of an own device; this is
                // skipped while an own preview is open.
                if (curState == WebcamPreviewState.InitFromCoreWebcam &&
                    pVideoCaptureDevicePreview == null)
                {
                    try
                    {
                        pVideoPlayer.Attach(mainWindow.pFBRecorder);
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            ProcessErrors();
                        }));
                    }
                    catch (Exception e)
                    {
                        BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                    }
                }

                if (curState == WebcamPreviewState.DetachPlayer &&
                    pVideoCaptureDevicePreview == null)
                {
                    try
                    {
                        pVideoPlayer.Detach(mainWindow.pFBRecorder);
                    }
                    catch (Exception e)
                    {
                        BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                    }
                }

            } while (curState != WebcamPreviewState.Dispose);

            // After Dispose the event is cleared so WaitForStateComplete callers see the work as
            // finished; no PreviewStateChanged is raised for Dispose.
            previewEvent.Reset();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void StartPreview(IntPtr d3dWnd)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            curD3dWnd = d3dWnd;
            PreviewState = WebcamPreviewState.Init;
            previewEvent.Set();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void RestartPreview(IntPtr d3dWnd)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            curD3dWnd = d3dWnd;
            PreviewState = WebcamPreviewState.Reset;
            previewEvent.Set();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void StartPreviewFromCoreWebcam()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Set here on the caller's thread, which must be the UI thread, before the worker
            // attaches the recorder's frames.
            UseWebcamBackgroundTransparent = true;
            PreviewState = WebcamPreviewState.InitFromCoreWebcam;
            previewEvent.Set();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void DetachPreviewFromCoreWebcam()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            PreviewState = WebcamPreviewState.DetachPlayer;
            previewEvent.Set();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void WaitForStateComplete(bool viaDispatcher = true, TimeSpan? timeout = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter, timeout: {timeout}");

            // WaitOne(0) tests without blocking; a reset event means the worker is idle, so there
            // is nothing to wait for.
            if (!previewEvent.WaitOne(0))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
                return; //already done
            }

            var start = DateTime.Now;
            if (viaDispatcher)
            {
                // Polls every 10 ms until the worker resets previewEvent or the timeout elapses;
                // with no timeout it waits indefinitely. Example: a 2 s timeout on a stalled
                // worker gives about 200 polls, then the warning below.
                PrideVex.BBUtils.ExecuteViaDispatcher(new Func<bool>(delegate
                {
                    while (previewEvent.WaitOne(0) &&
                           (!timeout.HasValue || DateTime.Now - start < timeout.Value))
                    {
                        Thread.Sleep(10);
                    }
                    return true;
                }));
            }
            else
            {
                // The same poll, run directly on the calling thread, as the finalizer does.
                while (previewEvent.WaitOne(0) &&
                       (!timeout.HasValue || DateTime.Now - start < timeout.Value))
                {
                    Thread.Sleep(10);
                }
            }

            if (timeout.HasValue &&
                DateTime.Now - start >= timeout.Value)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Timeout!!!");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void StopPreview(bool keepDrawing = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            ReleaseButKeepDrawing = keepDrawing;
            PreviewState = WebcamPreviewState.Release;
            previewEvent.Set();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void ProcessErrors()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // A capture error shows the overlay and turns transparency off; without one, a visible
            // overlay is hidden and transparency restored. Each branch acts only when visibility
            // actually changes, so repeated calls change nothing.
            if (mainWindow.pFBGlobalData.GetGlobalErrors().Any(x => x == TFBGlobalErrorCore.CaptureError))
            {
                if (gridNoWebcamOverlay.Visibility != Visibility.Visible)
                {
                    gridNoWebcamOverlay.Visibility = Visibility.Visible;
                    UseWebcamBackgroundTransparent = false;
                }
            }
            else
            {
                if (gridNoWebcamOverlay.Visibility == Visibility.Visible)
                {
                    //remove message
                    gridNoWebcamOverlay.Visibility = Visibility.Collapsed;
                    UseWebcamBackgroundTransparent = true;
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
