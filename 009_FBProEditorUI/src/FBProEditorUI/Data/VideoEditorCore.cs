/*
 * Drives a video editing session: it holds an editor core, that core's project, the project's top
 * scene and an audio/video player built on the scene, and it shows timeline values in seconds
 * while the player works in audio samples. Rendering work (refresh, seek, frame-rate change,
 * creating, resetting or releasing the refresh context, and frame capture) can be queued to one
 * background worker thread. That worker drains a concurrent queue and merges runs of operations of
 * the same type. The synchronous wrappers first call WaitForAsyncOpComplete, so they act on the
 * player only after queued work has drained. Both paths share the playback flags, the optional
 * refresh context and needFullRefresh, and lock(this) serialises playback, undo/redo, saving and
 * closing.
 */
using BBIPCManagerCore;
using BBLogLibraryCore;
using PrideVex;
using Emoji.Wpf;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBMediaInfoCore;
using FBProEditorUI.MovieObjects;
using FBThirdPartyToolkit;
using FBTypesCore;
using FBUtils;
using FBv5UtilitiesCore;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FBProEditorUI.Data
{
    public partial class VideoEditorCore : IDisposable
    {
        public delegate void ProgressEventHandler(int Progress, int Total);
        public ProgressEventHandler ProgressEvent { get; set; }

        /// <summary>
        /// Raised by SeekInternal after every non-silent seek, with the sample that was requested,
        /// not the clamped one.
        /// </summary>
        public delegate void AfterSeekEventHandler(long Sample);
        public AfterSeekEventHandler AfterSeekEvent { get; set; }

        /// <summary>
        /// Raised by SeekInternal just before every non-silent seek, including the temporary seeks
        /// made by GetImage and GetObjectImage.
        /// </summary>
        public delegate void BeforeSeekEventHandler(long Sample);
        public BeforeSeekEventHandler BeforeSeekEvent { get; set; }

        /// <summary>
        /// Its being non-null is what IsOpened reports. ReopenFBEditorCore reads the project from
        /// it, and CloseVideo disposes it and sets it to null.
        /// </summary>
        public TFBEditorCore FBEditorCore { get; private set; }

        #region MediaReaderProvider
        private TMediaReaderProviderCore _MediaReaderProvider = default;
        public TMediaReaderProviderCore MediaReaderProvider
        {
            // Only the backing field is returned, so the value reads back even while no editor
            // core exists.
            get
            {
                return _MediaReaderProvider;
            }
            // The value is always stored, but it is forwarded to the editor core only when a core
            // exists at the moment of assignment.
            set
            {
                _MediaReaderProvider = value;
                if (FBEditorCore != null)
                {
                    FBEditorCore.SetMediaReaderProvider(MediaReaderProvider);
                }
            }
        }
        #endregion

        #region GMUseSurfacePool
        private bool _GMUseSurfacePool = false;
        public bool GMUseSurfacePool
        {
            get
            {
                return _GMUseSurfacePool;
            }
            // Same pattern as MediaReaderProvider: the flag is always stored, and it reaches the
            // editor core only if one exists right now.
            set
            {
                _GMUseSurfacePool = value;
                if (FBEditorCore != null)
                {
                    FBEditorCore.SetGMUseSurfacePool(GMUseSurfacePool);
                }
            }
        }
        #endregion


        /// <summary>
        /// Project, scene and player form a chain: ReopenFBEditorCore takes the project from
        /// FBEditorCore.Project, takes the scene from its TopScene, and CreateAudioVideoPlayer
        /// builds the player on that scene.
        /// </summary>
        public TFBProjectCore FBProjectCore { get; private set; }
        public TFBSceneCore FBSceneCore { get; private set; }
        public TFBVideoAudioPlayerCore FBVideoAudioPlayerCore { get; private set; }
        public MOManager moManager { get; private set; }
        /// <summary>
        /// CloseVideo clears this list, so its contents last only as long as the open session.
        /// </summary>
        public List<TFBRFeatureCore> FBv5VideoImportUnsupportedFeatures { get; private set; } = new List<TFBRFeatureCore>();

        /// <summary>
        /// Defaults to AUTO; nothing in this class reads it back.
        /// </summary>
        public TFBGraphicsManagerTypeCore GraphicsManagerType { get; set; } = TFBGraphicsManagerTypeCore.AUTO;

        public bool IsOpened
        {
            // True from the moment FBEditorCore is assigned until CloseVideo sets it to null.
            get
            {
                return FBEditorCore != null;
            }
        }
        /// <summary>
        /// Get and set video duration in seconds.
        /// </summary>
        public double VideoDuration
        {
            // Converts the scene's total sample count to seconds; with no scene both GetSampleTime
            // and SamplesCount give 0.
            get
            {
                return GetSampleTime(SamplesCount);
            }
            // The new length is compared in samples, so only a change of at least one sample does
            // anything. Example at 48000 Hz: the current value is 480000 samples (10 s) and the
            // new value is 5 s, giving 240000 samples. If Position is 7 s, the player is first
            // sought synchronously to sample 240000, which SeekInternal clamps to the old
            // SamplesCount - 1, and then the duration is set. This seek runs without draining the
            // queue, while SetVideoDuration does drain it.
            set
            {
                long NewSamplesCount = GetSampleByTime(value);
                if (NewSamplesCount != SamplesCount)
                {
                    if (Position > value)
                    {
                        SeekInternal(NewSamplesCount);
                    }
                    SetVideoDuration(value);
                }
            }
        }

        /// <summary>
        /// Builds the movie-object manager against this editor. SeekInternal, CreateUndo and
        /// CloseVideo reach it through moManager.
        /// </summary>
        private void OpenManagers(MainWindow mainWindow, MainParams mainParams, MOManager.MOManagerInitMode moManagerInitMode)
        {
            moManager = new MOManager(this, mainWindow, mainParams, moManagerInitMode);
        }

        /// <summary>
        /// Floor for the project frame rate. SetVideoFPSOrigAsync replaces any rate below 24/1 with
        /// this value.
        /// </summary>
        private static readonly Tuple<long, long> DefaultProjectFPS = new Tuple<long, long>(24, 1);
        public static readonly double DefaultProjectAspectRatio = 16.0 / 9.0;
        public static readonly double EmptyProjectDuration = 0.0;

        public FBUtils.FBProjectSettings fbProjectSettings { get; private set; }

        /// <summary>
        /// EditorState and SegmentsManager come from this manager's current state, so they change
        /// when LoadState runs and read null while no manager exists.
        /// </summary>
        public FBUndoManager UndoManager { get; private set; }
        public FBEditorState EditorState
        {
            get
            {
                return UndoManager?.CurrentEditorState;
            }
        }
        /// <summary>
        /// Read again on every access, so a reference held across SaveState or LoadState can point
        /// at a state that is no longer current.
        /// </summary>
        public TSegmentsManager SegmentsManager
        {
            get
            {
                return UndoManager?.CurrentSegmentsManager;
            }
        }
        public bool CanUndo
        {
            get
            {
                return UndoManager?.CanUndo == true;
            }
        }
        public bool CanRedo
        {
            get
            {
                return UndoManager?.CanRedo == true;
            }
        }

        /// <summary>
        /// SaveProjectAs copies the folder that contains this file and reopens the file of the same
        /// name in the target folder.
        /// </summary>
        public string ProjectPath { get; private set; }

        #region Async operations
        /// <summary>
        /// Kind of each queued operation. AsyncOpExec merges adjacent operations of the same kind.
        /// Nothing has no case in its switch, so such an op would only run its callbacks.
        /// </summary>
        private enum AsyncOpType
        {
            Nothing = 0,
            Refresh,
            Seek,
            FPS,
            CreateRefreshContext,
            ReleaseRefreshContext,
            UpdateRefreshContext,
            GetImage
        };

        /// <summary>
        /// Base queued operation. BeforeOpCallback runs on the worker thread before the work and
        /// AfterOpCallback runs after it; both return values are ignored. AfterOpCallback receives
        /// the result, which is a BitmapSource or null for GetImage and null for every other type.
        /// </summary>
        private class AsyncOp
        {
            public AsyncOpType Type;
            public Func<bool> BeforeOpCallback;
            public Func<object, bool> AfterOpCallback;

            public AsyncOp(AsyncOpType type, Func<bool> beforeOpCallback, Func<object, bool> afterOpCallback)
            {
                Type = type;
                BeforeOpCallback = beforeOpCallback;
                AfterOpCallback = afterOpCallback;
            }
        }

        /// <summary>
        /// Seek request. Silent skips the seek events and the context redraw, and
        /// CheckCurrentSample skips the seek when the player already sits on Sample.
        /// </summary>
        private class AsyncOpSeek : AsyncOp
        {
            public long Sample;
            public bool Silent;
            public bool CheckCurrentSample;
            public AsyncOpSeek(long sample, Func<object, bool> afterOpCallback, bool silent, bool checkCurrentSample)
                : base(AsyncOpType.Seek, null, afterOpCallback)
            {
                Sample = sample;
                Silent = silent;
                CheckCurrentSample = checkCurrentSample;
            }
        }

        /// <summary>
        /// Frame-rate change, held as a numerator/denominator pair that is written straight to
        /// FBProjectCore.FPS.
        /// </summary>
        private class AsyncOpFPS : AsyncOp
        {
            public Tuple<long, long> FPS;
            public AsyncOpFPS(Tuple<long, long> fps, Func<object, bool> afterOpCallback)
                : base(AsyncOpType.FPS, null, afterOpCallback)
            {
                FPS = fps;
            }
        }

        /// <summary>
        /// Carries the arguments of GetImage, so the worker can call it unchanged. The base
        /// BeforeOpCallback is the caller's beforeCallback.
        /// </summary>
        private class AsyncOpGetImage : AsyncOp
        {
            public double Time;
            public bool RevertPosition;
            public bool MandatoryRefresh;
            public CancellationToken? CancelToken;
            public Func<bool> BeforeRevertCallback;

            public AsyncOpGetImage(double time, bool revertPosition, bool mandatoryRefresh, CancellationToken? cancelToken, Func<bool> beforeOpCallback, Func<bool> beforeRevertCallback, Func<object, bool> afterOpCallback)
                : base(AsyncOpType.GetImage, beforeOpCallback, afterOpCallback)
            {
                Time = time;
                RevertPosition = revertPosition;
                MandatoryRefresh = mandatoryRefresh;
                CancelToken = cancelToken;
                BeforeRevertCallback = beforeRevertCallback;
            }
        }

        /// <summary>
        /// Auto-reset wake signal for the worker, set by EnqueueAsyncOp, ResumeAsyncOps and
        /// Dispose. Several Sets before the worker wakes collapse into one wake, which is enough
        /// because the worker drains the whole queue each time.
        /// </summary>
        private AutoResetEvent eventAsyncOp = new AutoResetEvent(false);
        /// <summary>
        /// Set while the worker is blocked waiting and reset while it processes.
        /// WaitForAsyncOpComplete waits on this.
        /// </summary>
        private ManualResetEvent idleEventAsyncOp = new ManualResetEvent(true);
        private ConcurrentQueue<AsyncOp> queueAsyncOp = new ConcurrentQueue<AsyncOp>();
        private Thread threadAsyncOp;
        private bool disposed = false;
        /// <summary>
        /// When non-null, refreshes and non-silent seeks go through RefreshWithContext instead of a
        /// plain Refresh. It is created and released only by queued ops, by CloseVideo, or by being
        /// reset in place.
        /// </summary>
        private TVideoRefreshContextCore refreshContextCore;
        /// <summary>
        /// Set by SetNeedFullRefresh. A plain Refresh or a non-silent seek clears it, but a context
        /// refresh in RefreshInternal does not. While it is set, releasing the context through
        /// EnableRefreshContextAsync(false, true) also queues a refresh.
        /// </summary>
        private bool needFullRefresh = false;

        /// <summary>
        /// Volatile because the worker thread reads it while Dispose writes it from another thread.
        /// WaitForAsyncOpComplete also stops waiting once it is set.
        /// </summary>
        private volatile bool terminateAsyncOp = false;
        /// <summary>
        /// While true the worker stops dequeuing but leaves queued ops in place, and
        /// WaitForAsyncOpComplete returns after a single idle wait.
        /// </summary>
        private volatile bool pauseAsyncOps = false;
        /// <summary>
        /// When false, EnqueueAsyncOp drops ops without running their callbacks. CloseVideo clears
        /// it and leaves it cleared, while SaveProjectAs clears it and sets it back.
        /// </summary>
        private bool enableAsyncOps = true;
        /// <summary>
        /// True only while SeekInternal redraws through a cached context image. During that time
        /// RedrawD3DImage returns -1 instead of presenting a half-drawn frame.
        /// </summary>
        private bool disableRedraw = false;

        /// <summary>
        /// Last non-zero surface pointer seen by RedrawD3DImage. GetImage falls back to it when the
        /// player returns no surface.
        /// </summary>
        private IntPtr LastScenePtr = IntPtr.Zero;
        #endregion


        /// <summary>
        /// Dispose(false) does nothing beyond logging, so finalization neither closes the video nor
        /// stops the worker thread.
        /// </summary>
        ~VideoEditorCore()
        {
            try
            {
                Dispose(false);
            }
            catch // exception in Dispose during GC causes crash
            {

            }
        }

        /// <summary>
        /// The worker thread starts at construction, before any project is open, and runs until
        /// Dispose(true) sets terminateAsyncOp. As a background thread it does not keep the process
        /// alive.
        /// </summary>
        public VideoEditorCore()
        {
            this.threadAsyncOp = new Thread(new ThreadStart(this.AsyncOpExec));
            this.threadAsyncOp.IsBackground = true;
            this.threadAsyncOp.Start();
        }

        /// <summary>
        /// With disposing true, the video is closed first (that call drains the queue) and only
        /// then is the worker told to exit and woken. disposed becomes true only on that path, so a
        /// finalizer run never marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, disposing {0}", disposing);
            if (disposed)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, already disposed");
                return;
            }
            if (disposing)
            {
                // Free other state (managed objects).
                CloseVideo();
                terminateAsyncOp = true;
                eventAsyncOp.Set();
            }
            disposed |= disposing;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void Dispose()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public BBColor BackgroundColor
        {
            get
            {
                // The alpha byte is forced to opaque on read. For example, a stored FillColor of
                // 0x00336699 reads back as 0xFF336699, and with no scene the result is opaque
                // black.
                if (FBSceneCore != null)
                {
                    return BBColor.ColorFromARGB(FBSceneCore.FillColor | 0xFF000000); // the alpha component is ignored
                }
                else
                {
                    return BBColor.ColorFromString("#FF000000");
                }
            }
            set
            {
                // Alpha is forced to opaque on write as well, and the assignment is ignored when
                // no scene exists.
                if (FBSceneCore != null)
                {
                    FBSceneCore.FillColor = (uint)value.ARGB | 0xff000000u; // the alpha component is ignored
                }
            }
        }

        public void ClearBackgroundColor()
        {
            // Stores 0. The getter ORs in full alpha, so BackgroundColor then reads as opaque
            // black.
            if (FBSceneCore != null)
            {
                FBSceneCore.FillColor = 0; // the alpha component is ignored
            }
        }

        public int VideoWidth
        {
            // Returns 0 when no project is loaded. ChangeWidthHeight compares against this value.
            get
            {
                if (FBProjectCore != null)
                {
                    return FBProjectCore.Width;
                }
                return 0;
            }
        }

        public int VideoHeight
        {
            get
            {
                if (FBProjectCore != null)
                {
                    return FBProjectCore.Height;
                }
                return 0;
            }
        }

        /// <summary>
        /// Divides numerator by denominator, for example 30000/1001 gives about 29.97. With no
        /// project the result is 0.
        /// </summary>
        public double VideoFPS
        {
            get
            {
                if (FBProjectCore != null)
                {
                    return ((double)FBProjectCore.FPS.Item1) / ((double)FBProjectCore.FPS.Item2);
                }
                return 0;
            }
        }

        /// <summary>
        /// Scans AspectRatioList in order and returns the first entry whose Equals accepts the
        /// ratio, or null when none matches.
        /// </summary>
        public static VideoEditorAspectRatio GetPredefinedAspectRatio(double ratio)
        {
            foreach (var predefinedAspectRatio in AspectRatioList)
            {
                if (predefinedAspectRatio.Equals(ratio))
                    return predefinedAspectRatio;
            }
            return null;
        }

        /// <summary>
        /// Width divided by height in double arithmetic. A zero height gives Infinity, or NaN for
        /// 0/0, rather than an exception.
        /// </summary>
        public double AspectRatio
        {
            get
            {
                if (FBProjectCore != null)
                {
                    return ((double)FBProjectCore.Width) / ((double)FBProjectCore.Height);
                }
                return 0;
            }
        }

        /// <summary>
        /// Length of the top scene in audio samples, which is the unit every seek, position and
        /// duration in this class is built on.
        /// </summary>
        public long SamplesCount
        {
            get
            {
                if (FBSceneCore != null)
                {
                    return FBSceneCore.AudioSamplesNumber;
                }
                return 0;
            }
        }
        /// <summary>
        /// Seconds per sample. For a 48000 Hz scene this is 1/48000. A zero rate gives Infinity,
        /// because integer 1.0 / int promotes to double.
        /// </summary>
        public double SampleLength
        {
            get
            {
                if (FBSceneCore != null)
                {
                    return 1.0 / FBSceneCore.AudioSampleRate;
                }
                return 0;
            }
        }

        public long CurrentSample
        {
            // Once playback has reached its end, or a non-silent seek targeted a sample at or past
            // the end, this reports SamplesCount instead of asking the player.
            get
            {
                if (IsAtEndOfPlayback)
                {
                    return SamplesCount;
                }
                else if (FBVideoAudioPlayerCore != null)
                {
                    return FBVideoAudioPlayerCore.CurrentAudioSample;
                }
                else
                {
                    return 0;
                }
            }
        }
        public double Position
        {
            get
            {
                return GetSampleTime(CurrentSample);
            }
            // Asynchronous: the seek is only queued, so reading Position right after assigning it
            // can still return the old time. The assignment is ignored when no player exists.
            set
            {
                if (FBVideoAudioPlayerCore != null)
                {
                    long NewSample = GetSampleByTime(value);
                    SeekAsync(NewSample);
                }
            }
        }
        public double MasterVolume
        {
            // Reports 1.0 with no player. Assignments made while no player exists are discarded,
            // not stored for a later player.
            get
            {
                if (FBVideoAudioPlayerCore != null)
                {
                    return FBVideoAudioPlayerCore.MasterVolume;
                }
                else
                {
                    return 1.0;
                }
            }
            set
            {
                if (FBVideoAudioPlayerCore != null)
                {
                    FBVideoAudioPlayerCore.MasterVolume = value;
                }
            }
        }

        /// <summary>
        /// isPlaying stays true while paused. pausedPlay marks the paused part of a playback
        /// session, and IsAtEndOfPlayback makes CurrentSample report SamplesCount.
        /// </summary>
        private bool isPlaying = false;
        private bool pausedPlay = false;
        private bool IsAtEndOfPlayback = false;

        public bool IsPlaying
        {
            get
            {
                return isPlaying;
            }
        }

        public TVideoRefreshContextCore RefreshContext
        {
            get
            {
                return this.refreshContextCore;
            }
        }

        public bool IsPaused
        {
            get
            {
                return pausedPlay;
            }
        }

        public Tuple<long, long> SpeedFactor
        {
            // Speed is a numerator/denominator pair; without a player it reads as 1/1 and
            // assignments are dropped.
            get
            {
                if (FBVideoAudioPlayerCore != null)
                {
                    return FBVideoAudioPlayerCore.PlaySpeedFactor;
                }
                else
                {
                    return new Tuple<long, long>(1, 1);
                }
            }
            set
            {
                if (FBVideoAudioPlayerCore != null)
                {
                    FBVideoAudioPlayerCore.PlaySpeedFactor = value;
                }
            }
        }

        #region Async operation processing
        /// <summary>
        /// Worker loop. It waits for a wake signal and then repeatedly takes the oldest op together
        /// with every directly following op of the same type. All their before-callbacks run, then
        /// the work runs once with the parameters of the last op taken, and then all
        /// after-callbacks receive the same result. Example: three queued SeekAsync calls for 100,
        /// 200 and 300 produce one seek to 300 and three callbacks. Refresh ops are never merged
        /// and run one by one.
        /// </summary>
        private void AsyncOpExec()
        {
            BBLog.SetThreadName("EditorCore_async");
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            while (!terminateAsyncOp)
            {
                // Idle is announced before blocking and withdrawn right after waking, so
                // WaitForAsyncOpComplete blocks for as long as work is being processed.
                idleEventAsyncOp.Set();
                this.eventAsyncOp.WaitOne();
                idleEventAsyncOp.Reset();
                if (terminateAsyncOp)
                {
                    break;
                }

                // pauseAsyncOps is checked before each group, so a pause takes effect between
                // groups and the remaining ops stay queued for ResumeAsyncOps.
                while (!pauseAsyncOps && queueAsyncOp.TryDequeue(out AsyncOp op))
                {
                    if (terminateAsyncOp)
                    {
                        break;
                    }

                    // step 1: dequeue all ops of the same type; if op.Type == Refresh, we use only one (last)
                    List<AsyncOp> opList = new List<AsyncOp>();
                    opList.Add(op);
                    // Only the head of the queue is inspected, so an op of another type ends the
                    // run even when more ops of the first type follow it.
                    while (queueAsyncOp.TryPeek(out AsyncOp next) && (next.Type == op.Type))
                    {
                        if (op.Type == AsyncOpType.Refresh)
                        {
                            break;
                        }
                        else
                        {
                            // op is replaced by each merged op, which is why the switch below uses
                            // the last one's parameters.
                            queueAsyncOp.TryDequeue(out op);
                            opList.Add(op);
                        }
                    }

                    // step 2: actually perform this group of ops
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Operation: {0}", op.Type);
                    foreach (AsyncOp asyncOp in opList)
                    {
                        if (asyncOp.BeforeOpCallback != null)
                        {
                            asyncOp.BeforeOpCallback();
                        }
                    }
                    object res = null;
                    switch (op.Type)
                    {
                        case AsyncOpType.Refresh:
                            // The refresh is skipped for the whole playback session, including
                            // while paused, because isPlaying stays true; the callbacks still run
                            // with a null result.
                            if (!IsPlaying) // can't refresh when we're playing
                            {
                                RefreshInternal();
                            }
                            else
                            {
                                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Unable to execute async refresh during playback");
                            }
                            break;
                        case AsyncOpType.Seek:
                            AsyncOpSeek opSeek = op as AsyncOpSeek;
                            if (FBVideoAudioPlayerCore != null)
                            {
                                SeekInternal(opSeek.Sample, opSeek.Silent, opSeek.CheckCurrentSample);
                                // Playback is restarted after the seek unless it is paused.
                                if (IsPlaying && !IsPaused) // continue play after seek if we're playing
                                {
                                    FBVideoAudioPlayerCore.Play();
                                }
                            }
                            break;
                        case AsyncOpType.FPS:
                            AsyncOpFPS opFPS = op as AsyncOpFPS;
                            if (FBProjectCore != null)
                            {
                                FBProjectCore.FPS = opFPS.FPS;
                            }
                            break;
                        case AsyncOpType.CreateRefreshContext:
                            RefreshContextCreateInternal();
                            break;
                        case AsyncOpType.ReleaseRefreshContext:
                            RefreshContextReleaseInternal();
                            break;
                        case AsyncOpType.UpdateRefreshContext:
                            RefreshContextUpdateInternal();
                            break;
                        case AsyncOpType.GetImage:
                            AsyncOpGetImage opGetImage = op as AsyncOpGetImage;
                            // Runs the full GetImage path on the worker thread. Its bitmap, or
                            // null, becomes the result passed to every after-callback of the
                            // group.
                            res = GetImage(opGetImage.Time, opGetImage.RevertPosition, opGetImage.MandatoryRefresh, opGetImage.CancelToken, opGetImage.BeforeRevertCallback);
                            break;
                    }
                    foreach (AsyncOp asyncOp in opList)
                    {
                        if (asyncOp.AfterOpCallback != null)
                        {
                            asyncOp.AfterOpCallback(res);
                        }
                    }
                }
            }
            // Idle is signalled once more on exit, so a waiter does not stay blocked after
            // termination.
            idleEventAsyncOp.Set();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Adds an op and wakes the worker. While enableAsyncOps is false the op is discarded and
        /// neither of its callbacks ever runs.
        /// </summary>
        private void EnqueueAsyncOp(AsyncOp op)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (!enableAsyncOps)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, enableAsyncOps = false");
                return;
            }
            queueAsyncOp.Enqueue(op);
            eventAsyncOp.Set();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Blocks until the worker is idle with an empty queue. An enqueue may set the wake signal
        /// before the worker has reset the idle event, so the loop keeps checking until the queue
        /// is empty. It returns early while paused or terminating. Calling it from the worker
        /// thread would never return, because the idle event is reset while an op runs.
        /// </summary>
        public void WaitForAsyncOpComplete()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            do
            {
                idleEventAsyncOp.WaitOne();
            } while (!pauseAsyncOps && !queueAsyncOp.IsEmpty && !terminateAsyncOp);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Drains the queue before setting the flag, so ops enqueued afterwards wait in the queue
        /// until ResumeAsyncOps.
        /// </summary>
        public void PauseAsyncOps()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            WaitForAsyncOpComplete();
            pauseAsyncOps = true;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Clears the flag and wakes the worker, so ops that piled up during the pause are
        /// processed.
        /// </summary>
        public void ResumeAsyncOps()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            pauseAsyncOps = false;
            eventAsyncOp.Set();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        #endregion

        /// <summary>
        /// Raised from the player's callbacks through the handlers near the end of this class.
        /// </summary>
        public event EventHandler<FrameDisplayedEventArgs> OnFrameDisplayed;
        public event EventHandler OnEndOfPlay;
        public event EventHandler OnRecreateVideoAudioPlayer;

        #region Async-independent private functions
        /// <summary>
        /// Uses the refresh context when one exists. If the player reports the context as no longer
        /// valid, the context is reset first and then redrawn through it. Without a context a full
        /// Refresh runs and clears needFullRefresh. Nothing happens when there is no player.
        /// </summary>
        private void RefreshInternal()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (FBVideoAudioPlayerCore != null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), $"refreshContextCore {(refreshContextCore?.ToString() != null ? "exists" : "doesn't exist")}");
                if (refreshContextCore != null)
                {
                    if(!FBVideoAudioPlayerCore.IsRefreshContextValid(refreshContextCore))
                    {
                        BBLog.Warning(MethodInfo.GetCurrentMethod(), "refreshContextCore become invalid, reset it!");
                        refreshContextCore.Reset();
                    }
                    FBVideoAudioPlayerCore.RefreshWithContext(refreshContextCore);
                }
                else
                {
                    FBVideoAudioPlayerCore.Refresh();
                    needFullRefresh = false;
                }

            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Only resets an existing context; nothing is redrawn here.
        /// </summary>
        private void RefreshContextUpdateInternal()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (refreshContextCore != null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Reset refresh context");
                refreshContextCore.Reset();
            }
            else
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "No refresh context");
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Does nothing if a context already exists, so repeated create ops are harmless. A new
        /// context is reset before first use.
        /// </summary>
        private void RefreshContextCreateInternal()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (refreshContextCore == null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Create new refresh context");
                refreshContextCore = new TVideoRefreshContextCore();
                refreshContextCore.Reset();
            }
            else
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Refresh context already exists");
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Resets the context before dropping it. Later refreshes and seeks then take the plain,
        /// context-free path.
        /// </summary>
        private void RefreshContextReleaseInternal()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (refreshContextCore != null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Reset and release refresh context");
                refreshContextCore.Reset();
                refreshContextCore = null;
            }
            else
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "No refresh context");
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Public wrappers with async operations support
        /// <summary>
        /// Synchronous: it waits for the queue to drain and then refreshes on the calling thread.
        /// </summary>
        public void Refresh()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            WaitForAsyncOpComplete();
            RefreshInternal();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Queues a Refresh. The callback receives null, and the refresh is skipped if playback is
        /// active when it runs.
        /// </summary>
        public void RefreshAsync(Func<object, bool> callback = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            EnqueueAsyncOp(new AsyncOp(AsyncOpType.Refresh, null, callback));
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Waits for the queue so the duration does not change under a running op. It needs
        /// FBProjectCore to be set.
        /// </summary>
        private void SetVideoDuration(double duration)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, duration = {0}", duration);
            WaitForAsyncOpComplete();
            FBProjectCore.SetDuration(duration);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Seeks the player to a sample clamped to 0..SamplesCount-1. Example with SamplesCount
        /// 480000: 500000 seeks to 479999, yet IsAtEndOfPlayback becomes true so CurrentSample
        /// reports 480000, and -5 seeks to 0. With SamplesCount 0 the clamp gives -1. Silent seeks
        /// fire no events, do a plain Refresh and leave IsAtEndOfPlayback and needFullRefresh
        /// untouched. It returns the player's seek result, or false when skipped.
        /// </summary>
        private bool SeekInternal(long sample, bool silent = false, bool checkCurrentSample = false)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, sample: {0}, silent: {1}", sample, silent);
            bool res = false;
            if (FBVideoAudioPlayerCore != null)
            {
                // With checkCurrentSample set, a seek to the sample already shown does nothing and
                // returns false.
                if (!checkCurrentSample || (sample != CurrentSample))
                {
                    if (!silent)
                        BeforeSeekEvent?.Invoke(sample);

                    // This local shadows the field of the same name; it is copied into the field
                    // only for the duration of the context redraw.
                    bool disableRedraw = false;
                    if (!silent && refreshContextCore != null)
                        disableRedraw = moManager?.HasCachedContextImage() == true;
                    res = FBVideoAudioPlayerCore.SeekAudioSample(Math.Min(SamplesCount - 1, Math.Max(0, sample)), null, disableRedraw);
                    if (silent)
                    {
                        FBVideoAudioPlayerCore.Refresh();
                    }
                    else
                    {
                        if (refreshContextCore != null)
                        {
                            // While the field is set, RedrawD3DImage presents nothing. The cached
                            // image is drawn by moManager and then a normal context refresh runs.
                            this.disableRedraw = disableRedraw;
                            refreshContextCore.Reset();
                            FBVideoAudioPlayerCore.RefreshWithContext(refreshContextCore, disableRedraw);
                            if (disableRedraw)
                            {
                                moManager?.RedrawCachedContextImage();
                                FBVideoAudioPlayerCore.RefreshWithContext(refreshContextCore);
                            }
                            this.disableRedraw = false;
                        }
                        needFullRefresh = false;

                        // Uses the requested, unclamped sample, so seeking to SamplesCount or
                        // beyond marks the end of playback.
                        IsAtEndOfPlayback = sample >= SamplesCount;
                        AfterSeekEvent?.Invoke(sample);
                    }
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Synchronous seek on the calling thread after the queue has drained, always non-silent
        /// and without the same-sample check.
        /// </summary>
        public bool Seek(long sample)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, sample: {0}", sample);
            WaitForAsyncOpComplete();
            bool res = SeekInternal(sample);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Queued seek. Adjacent queued seeks are merged, so only the last target of a run is
        /// applied.
        /// </summary>
        public void SeekAsync(long sample, Func<object, bool> callback = null, bool silent = false, bool checkCurrentSample = false)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, sample: {0}", sample);
            EnqueueAsyncOp(new AsyncOpSeek(sample, callback, silent, checkCurrentSample));
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }


        public void SetVideoFPSOrigAsync(Tuple<long, long> FPS, Func<object, bool> callback = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, FPS: {0}/{1}", FPS.Item1, FPS.Item2);
            // Enforces a 24 fps minimum: 15/1 becomes 24/1, while 30000/1001 (about 29.97) is
            // kept.
            if ((double)FPS.Item1 / (double)FPS.Item2 < (double)DefaultProjectFPS.Item1 / (double)DefaultProjectFPS.Item2)
            {
                FPS = DefaultProjectFPS;
                BBLog.Info(MethodInfo.GetCurrentMethod(), "FPS less than 24, set it to 24");
            }
            EnqueueAsyncOp(new AsyncOpFPS(FPS, callback));
            // The context reset is queued after the FPS op, so it runs once the new rate is in
            // place. The callback is attached to the FPS op only.
            UpdateRefreshContextAsync();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void SetVideoFPSOrig(Tuple<long, long> FPS)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, FPS: {0}/{1}", FPS.Item1, FPS.Item2);
            // Queues the change and then waits for the queue. If async ops are disabled, both ops
            // are dropped and the wait returns at once.
            SetVideoFPSOrigAsync(FPS);
            WaitForAsyncOpComplete();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Queues creation or release of the refresh context. refresh is true for (true, true); for
        /// (false, true) it is true only while needFullRefresh is set; and it is always false when
        /// enableRefresh is false. A refresh queued after a release takes the plain path and clears
        /// needFullRefresh.
        /// </summary>
        private void EnableRefreshContextAsync(bool enable, bool enableRefresh)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter enable: {0}, enableRefresh: {1}", enable, enableRefresh);
            bool refresh = enableRefresh && (enable || needFullRefresh);
            EnqueueAsyncOp(new AsyncOp(enable ? AsyncOpType.CreateRefreshContext : AsyncOpType.ReleaseRefreshContext, null, null));
            if (refresh)
            {
                RefreshAsync();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void UpdateRefreshContextAsync(Func<object, bool> callback = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            EnqueueAsyncOp(new AsyncOp(AsyncOpType.UpdateRefreshContext, null, callback));
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Only sets the flag. It takes effect the next time the context is released with refresh
        /// enabled.
        /// </summary>
        public void SetNeedFullRefresh()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            needFullRefresh = true;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs on the calling thread without waiting for the queue. Only a context the player
        /// reports as invalid is reset and redrawn with redraw disabled. Every other case is just
        /// logged.
        /// </summary>
        public void UpdateRefreshContextIfNeeded()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (refreshContextCore != null && FBVideoAudioPlayerCore != null && !FBVideoAudioPlayerCore.IsRefreshContextValid(refreshContextCore))
            {
                refreshContextCore.Reset();
                FBVideoAudioPlayerCore.RefreshWithContext(refreshContextCore, true);
            }
            else if (refreshContextCore == null)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "refreshContextCore == null");
            }
            else if (FBVideoAudioPlayerCore == null)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "FBVideoAudioPlayerCore == null");
            }
            else
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "FBVideoAudioPlayerCore.IsRefreshContextValid returned true");
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Presents the player's current surface in a WPF D3DImage. It returns -1 when there is no
        /// player or while SeekInternal suppresses redraw. It returns the new frame timestamp when
        /// a new frame was bound, and otherwise the lastDrawTime passed in, which the caller hands
        /// back on the next call. The lock wait is capped at 5 seconds.
        /// </summary>
        public long RedrawD3DImage(System.Windows.Interop.D3DImage image, long lastDrawTime)
        {
            if (FBVideoAudioPlayerCore == null || disableRedraw)
                return -1;

            System.Drawing.Size sceneSize = default(System.Drawing.Size);
            ulong timestamp = 0;
            IntPtr ScenePtr = FBVideoAudioPlayerCore.GetD3D9SurfacePtr(ref sceneSize, ref timestamp);
            if (ScenePtr != IntPtr.Zero)
            {
                LastScenePtr = ScenePtr;
            }
            // The surface is rebound only for a frame whose timestamp differs from the last one
            // drawn, so repeated calls for an unchanged frame do no work.
            if (ScenePtr != IntPtr.Zero && (long)timestamp != lastDrawTime)
            {
                if (image.TryLock(new Duration(TimeSpan.FromSeconds(5))))
                {
                    try
                    {
                        image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, ScenePtr, true);
                        image.AddDirtyRect(new Int32Rect(0, 0, sceneSize.Width, sceneSize.Height));
                    }
                    catch (Exception ex)
                    {
                        BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                    }
                }
                else
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "image.TryLock timeout");
                }
                image.Unlock();
                return (long)timestamp;
            }
            if(!image.IsFrontBufferAvailable)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "image.IsFrontBufferAvailable = false");
            }

            return lastDrawTime;
        }

        /// <summary>
        /// Detaches the surface from the image by setting a null back buffer under the image's
        /// lock.
        /// </summary>
        public void ClearD3DImage(System.Windows.Interop.D3DImage image)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            image.Lock();
            image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
            image.Unlock();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Chooses between drawing into a WPF Image through TWPFVideoPlayer and presenting a D3D9
        /// surface.
        /// </summary>
        bool UseDrawModeWritableBitmap = false;
        System.Windows.Controls.Image drawImage;

        /// <summary>
        /// Acts only when the mode actually changes; the image argument is ignored otherwise. With
        /// a project open, the player is recreated (keeping its position) so that the new mode
        /// applies, and a refresh is queued.
        /// </summary>
        public void UpdateDrawMode(bool useWritableBitmap, System.Windows.Controls.Image image)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (UseDrawModeWritableBitmap != useWritableBitmap)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Update, useWritableBitmap: {0}", useWritableBitmap);
                UseDrawModeWritableBitmap = useWritableBitmap;
                drawImage = image;
                if (IsOpened)
                {
                    CreateAudioVideoPlayer();
                    RefreshAsync();
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Non-null only after a player was created in writable-bitmap mode. GetImage takes its
        /// capture path from whether this is set.
        /// </summary>
        TWPFVideoPlayer wpfVideoPlayer;

        private void DetachWPFVideoPlayer()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (wpfVideoPlayer != null)
            {
                wpfVideoPlayer.Detach(FBVideoAudioPlayerCore);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void AttachWPFVideoPlayer()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (wpfVideoPlayer != null)
            {
                wpfVideoPlayer.Attach(FBVideoAudioPlayerCore);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stops the player before detaching and disposing it, and clears both references. Nothing
        /// happens when no player exists.
        /// </summary>
        private void DisposePlayer()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (FBVideoAudioPlayerCore != null)
            {
                FBVideoAudioPlayerCore.Stop();
                DetachWPFVideoPlayer();
                wpfVideoPlayer = null;
                FBVideoAudioPlayerCore.Dispose();
                FBVideoAudioPlayerCore = null;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// Resets the playback flags and disposes the player, scene and project, but leaves
        /// FBEditorCore itself open.
        /// </summary>
        private void CloseFBEditorCore()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            pausedPlay = false;
            isPlaying = false;
            DisposePlayer();
            if (FBSceneCore != null)
            {
                FBSceneCore.Dispose();
            }
            FBSceneCore = null;
            if (FBProjectCore != null)
            {
                FBProjectCore.Dispose();
            }
            FBProjectCore = null;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Rebuilds project, scene and player from FBEditorCore. Because the old player is disposed
        /// first, CreateAudioVideoPlayer finds no position to restore and the new player starts at
        /// the beginning. On success a context creation is queued without a refresh. A null
        /// FBEditorCore throws NullReferenceException.
        /// </summary>
        private bool ReopenFBEditorCore(bool createAudioVideoPlayer = true)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool res = false;
            CloseFBEditorCore();
            FBProjectCore = FBEditorCore.Project;
            if (FBProjectCore != null)
            {
                FBSceneCore = FBProjectCore.TopScene;
                if (FBSceneCore != null)
                {
                    if (createAudioVideoPlayer)
                    {
                        if (CreateAudioVideoPlayer())
                        {
                            EnableRefreshContextAsync(true, false);
                            res = true;
                        }
                    }
                    else
                    {
                        res = true;
                    }
                }
                else
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed getting scene");
                }
            }
            else
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed getting project");
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with resut {0}", res);
            return res;
        }

        public bool CreateAudioVideoPlayer()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // A fresh player starts stopped, unpaused and not at the end.
            IsAtEndOfPlayback = false;
            pausedPlay = false;
            isPlaying = false;
            // This value is read before the player is disposed and sought back silently on the new
            // player, so a recreated player keeps its position.
            var currentSample = FBVideoAudioPlayerCore?.CurrentAudioSample;
            // Returns false and leaves FBVideoAudioPlayerCore null when the new player reports it
            // cannot be used.
            bool result = false;
            DisposePlayer();
            FBVideoAudioPlayerCore = new TFBVideoAudioPlayerCore(FBSceneCore, "");
            if (FBVideoAudioPlayerCore.CanUse())
            {
                if (UseDrawModeWritableBitmap)
                {
                    wpfVideoPlayer = new TWPFVideoPlayer(drawImage);
                    AttachWPFVideoPlayer();
                }
                // Player callbacks are routed to the handlers below, which raise this class's
                // events.
                FBVideoAudioPlayerCore.OnFrameDisplayed = this.FBVideoAudioPlayerCore_OnFrameDisplayed;
                FBVideoAudioPlayerCore.OnEndOfPlay = this.FBVideoAudioPlayerCore_OnEndOfPlay;
                FBVideoAudioPlayerCore.OnRecreateVideoAudioPlayerEvent = this.FBVideoAudioPlayerCore_OnRecreateVideoAudioPlayer;
                // A null sample (no previous player) or sample 0 compares as not greater than 0,
                // so no restoring seek happens.
                if (currentSample > 0)
                    SeekInternal(currentSample.Value, true);
                result = true;
            }
            else
            {
                FBVideoAudioPlayerCore = null;
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed creating FBVideoAudioPlayerCore");
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        public void CloseVideo()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Async ops are disabled and drained first, so no queued op touches the cores while
            // they are being torn down. Undo state and settings are saved before their owners are
            // released, and the editor core is disposed last.
            lock (this)
            {
                // Stays false after closing, so any later *Async call is silently dropped.
                enableAsyncOps = false;
                WaitForAsyncOpComplete();
                if (refreshContextCore != null)
                {
                    refreshContextCore.Reset();
                    refreshContextCore = null;
                }
                if (UndoManager != null)
                {
                    UndoManager.SaveEditorState(true);
                }
                if (fbProjectSettings != null)
                {
                    fbProjectSettings.Save();
                    fbProjectSettings.Dispose();
                }
                moManager?.Close();
                moManager = null;
                UndoManager = null;
                fbProjectSettings = null;
                CloseFBEditorCore();
                if (FBEditorCore != null)
                {
                    FBEditorCore.Dispose();
                }
                FBEditorCore = null;

                FBv5VideoImportUnsupportedFeatures.Clear();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the open project's folder into projectFolder, which is created and emptied first.
        /// With removeUndo the copy is opened in a second VideoEditorCore and its undo states are
        /// cleaned. That path reads Application.Current.MainWindow, which WPF allows only on the UI
        /// thread. With cleanup the Cache, Temp and Library subfolders of the copy are deleted.
        /// Only a Success result returns true.
        /// </summary>
        public bool SaveProjectAs(string projectFolder, bool cleanup, bool removeUndo, Func<int, int, bool> progressCallback = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if(!IsOpened)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, no project is opened");
                return false;
            }
            BBUtils.CreateHardLinkOrCopyFolderResult res = BBUtils.CreateHardLinkOrCopyFolderResult.Error;
            lock (this)
            {
                // Async ops stay disabled for the copy and are set back afterwards, also when the
                // copy throws, because the catch is inside the lock.
                enableAsyncOps = false;
                WaitForAsyncOpComplete();
                if (UndoManager != null)
                {
                    UndoManager.SaveEditorState(true);
                }
                if (fbProjectSettings != null)
                {
                    fbProjectSettings.Save();
                }
                BBUtils.TryCreateDirectory(projectFolder);
                BBUtils.TryEmptyDirectory(projectFolder);
                try
                {
                    res = BBUtils.CreateHardLinkOrCopyFolder(System.IO.Path.GetDirectoryName(ProjectPath), projectFolder, true, false, @"media\", progressCallback);
                    if (res == BBUtils.CreateHardLinkOrCopyFolderResult.Success)
                    {
                        if (removeUndo)
                        {
                            // The temporary editor starts its own worker thread, which is stopped
                            // when the using block disposes it.
                            using (VideoEditorCore Editor = new VideoEditorCore())
                            {
                                IntPtr hwnd = new WindowInteropHelper(Application.Current.MainWindow).EnsureHandle();
                                string fbrPath = System.IO.Path.Combine(projectFolder, System.IO.Path.GetFileName(ProjectPath));
                                if (Editor.OpenProject(fbrPath, Application.Current.MainWindow as MainWindow, (Application.Current.MainWindow as MainWindow)?.MainParams, hwnd, false) == OpenProjectResult.Success)
                                {
                                    Editor.UndoManager.CleanupStates();
                                }
                                else
                                {
                                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed opening project to remove undo points: {0}", fbrPath);
                                }
                            }
                        }
                        if (cleanup)
                        {
                            BBUtils.TryDeleteDirectory(System.IO.Path.Combine(projectFolder, "Cache"));
                            BBUtils.TryDeleteDirectory(System.IO.Path.Combine(projectFolder, "Temp"));
                            BBUtils.TryDeleteDirectory(System.IO.Path.Combine(projectFolder, "Library"));
                        }
                    }
                    else if (res == BBUtils.CreateHardLinkOrCopyFolderResult.Error)
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed copy project to: {0}", projectFolder);
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                }
                enableAsyncOps = true;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res == BBUtils.CreateHardLinkOrCopyFolderResult.Success;
        }

        public enum CreateProjectResult
        {
            Success,
            FailedSaveProject,
            FailedAddMedia
        }

        /// <summary>
        /// Independent of this editor's state: it writes new project settings to projectPath, adds
        /// the optional media on a thread-pool thread, and saves again. A null result from AddMedia
        /// gives FailedAddMedia, and a failed save gives FailedSaveProject.
        /// </summary>
        public async Task<CreateProjectResult> CreateProject(string projectPath, string mediaPath = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var res = CreateProjectResult.Success;
            FBProjectSettings fbProject = new FBProjectSettings();
            if (!fbProject.Save(projectPath))
            {
                res = CreateProjectResult.FailedSaveProject;
            }
            if (res == CreateProjectResult.Success)
            {
                if (mediaPath != null)
                {
                    if (await Task.Run(() => { return fbProject.AddMedia(mediaPath); }) == null)
                    {
                        res = CreateProjectResult.FailedAddMedia;
                    }
                }
                if (res == CreateProjectResult.Success)
                {
                    if (!fbProject.Save())
                    {
                        res = CreateProjectResult.FailedSaveProject;
                    }
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit with {res}");
            return res;
        }

        /// <summary>
        /// Records an undo point. The current editor state is flushed and saved together with the
        /// media in use. The then-current EditorState is refilled with tracks, media and cache
        /// lists from moManager and keeps the subtitle properties captured before the save.
        /// AspectRatioFromVideo is cleared when no video object remains. Editor and segment states
        /// are then saved, followed by the project settings. moManager must exist whenever
        /// UndoManager does.
        /// </summary>
        public bool CreateUndo(string undoInfo)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool result = false;
            lock (this)
            {
                if (UndoManager != null)
                {
                    UndoManager.SaveEditorState(true);
                    // Captured before SaveState, because EditorState is reread afterwards and the
                    // subtitle properties are carried over from this earlier object.
                    FBEditorState tempState = EditorState;
                    result = UndoManager.SaveState(undoInfo, moManager.GetMediaInUse());
                    if (result)
                    {
                        EditorState.Tracks.Clear();
                        EditorState.Tracks.AddRange(moManager.GetTracks());
                        EditorState.MediaInUse.Clear();
                        EditorState.MediaInUse.AddRange(moManager.GetMediaInUse().Select(x => { return new FBMediaInUseItem() { FileName = x }; }));
                        EditorState.CacheInUse.Clear();
                        EditorState.CacheInUse.AddRange(moManager.GetCacheInUse().Select(x => { return new FBCacheInUseItem() { FileName = x }; }));
                        if (!moManager.AllObjects.Any(x => { return x.MOType == TFBMovieObjectType.Video; }))
                        {
                            EditorState.AspectRatioFromVideo = false;
                        }
                        EditorState.SubtitlesPropsDict = tempState.SubtitlesPropsDict;
                        UndoManager.SaveEditorState(false);
                        SegmentsManager.CheckIntegrity();
                        UndoManager.SaveSegmentsState();
                    }
                }
                if (result && fbProjectSettings != null)
                {
                    result = fbProjectSettings.Save();
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit with {result}");
            return result;
        }

        /// <summary>
        /// Steps undo (true) one state back or redo (false) one state forward, or with null reloads
        /// the same index. The refresh context is released first and is recreated only by a
        /// successful ReopenFBEditorCore. A failed undo keeps stepping back until an index loads or
        /// the index drops below 0. Example: index 2 fails at 1 and at 0, reaches -1, and returns
        /// false.
        /// </summary>
        public bool UndoRedo(bool? undo)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter undo {undo}");
            bool res = false;
            lock (this)
            {
                EnableRefreshContextAsync(false, false);
                WaitForAsyncOpComplete();
                if (UndoManager != null)
                {
                    int NewStateIndex = UndoManager.CurrentStateIndex;
                    while (!res)
                    {
                        if (undo == true)
                        {
                            NewStateIndex--;
                        }
                        else if (undo == false)
                        {
                            NewStateIndex++;
                        }
                        if ((NewStateIndex >= 0) && (NewStateIndex < UndoManager.StatesCount))
                        {
                            // Before leaving the newest state, the live editor and segment state
                            // are written into it so a later redo returns to them.
                            if ((undo == true) && (UndoManager.CurrentStateIndex == UndoManager.StatesCount - 1))
                            {
                                UndoManager.SaveEditorState(false);
                                SegmentsManager.CheckIntegrity();
                                UndoManager.SaveSegmentsState();
                            }
                            res = UndoManager.LoadState(NewStateIndex);
                            if (res)
                            {
                                ReopenFBEditorCore();
                            }
                            else
                            {
                                BBLog.Error(MethodInfo.GetCurrentMethod(), "UndoManager failed load state");
                                if (undo == false)
                                {
                                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Redo failed, trying to load current state");
                                    // With undo null the index is left unchanged and LoadState is
                                    // tried again at that index.
                                    undo = null;
                                }
                                else
                                {
                                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Undo failed, trying to load previous state");
                                    undo = true;
                                }
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                if (res && fbProjectSettings != null)
                {
                    res = fbProjectSettings.Save();
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit with {res}");
            return res;
        }

        /// <summary>
        /// Switches the player to presenting into a native window and detaches the WPF player. The
        /// wpfVideoPlayer reference itself is kept.
        /// </summary>
        internal void SetDrawingWindow(IntPtr hwnd, Int32Rect? srcRect = null, Int32Rect? dstRect = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (FBVideoAudioPlayerCore != null)
            {
                FBVideoAudioPlayerCore.SetPlayerWindow(hwnd, srcRect, dstRect);
                DetachWPFVideoPlayer();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Starts playback if it is not already running. rewind restarts from 0 when the position
        /// is at or past the last sample. Example: with SamplesCount 480000 and CurrentSample
        /// 480000 after the end, play begins at 0. The refresh context is released (refreshing only
        /// if needFullRefresh), and a player that must be recreated is rebuilt and sought to the
        /// saved or rewound sample.
        /// </summary>
        public bool Play(bool rewind = true)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, rewind = {0}", rewind);
            bool res = false;
            lock (this)
            {
                if ((FBVideoAudioPlayerCore != null) && (FBSceneCore != null) && !IsPlaying)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Main part");

                    bool seek0 = rewind && (CurrentSample >= SamplesCount - 1);
                    EnableRefreshContextAsync(false, true);
                    WaitForAsyncOpComplete();
                    if (FBVideoAudioPlayerCore.MustBeRecreated())
                    {
                        long currentSample = CurrentSample;
                        CreateAudioVideoPlayer();
                        Seek(seek0 ? 0 : currentSample);
                    }
                    else if (seek0)
                    {
                        Seek(0);
                    }
                    pausedPlay = false;
                    // isPlaying reflects whether the player actually started.
                    res = isPlaying = FBVideoAudioPlayerCore.Play();
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Also ends a paused session, since isPlaying stays true while paused. Afterwards the
        /// refresh context is recreated and a refresh is queued.
        /// </summary>
        public bool Stop()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool res = false;
            lock (this)
            {
                if ((FBVideoAudioPlayerCore != null) && IsPlaying)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Main part");
                    WaitForAsyncOpComplete();
                    FBVideoAudioPlayerCore.Stop();
                    EnableRefreshContextAsync(true, true);
                    pausedPlay = false;
                    isPlaying = false;
                    res = true;
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }


        /// <summary>
        /// Stops the player but keeps isPlaying true, so the context stays released and queued
        /// Refresh ops are skipped until Resume or Stop.
        /// </summary>
        public bool Pause()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool res = false;
            lock (this)
            {
                if ((FBVideoAudioPlayerCore != null) && IsPlaying) // pause
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Main part");
                    WaitForAsyncOpComplete();
                    pausedPlay = true;
                    FBVideoAudioPlayerCore.Stop();
                    res = true;
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Restarts only a paused session; it returns false for a stopped one.
        /// </summary>
        public bool Resume()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool res = false;
            lock (this)
            {
                if ((FBVideoAudioPlayerCore != null) && IsPlaying && pausedPlay) // continue
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Main part");
                    WaitForAsyncOpComplete();
                    pausedPlay = false;
                    res = FBVideoAudioPlayerCore.Play();
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        private void FBVideoAudioPlayerCore_OnFrameDisplayed(long i64AudioSampleIndex)
        {
            this.OnFrameDisplayed(this, new FrameDisplayedEventArgs() { i64AudioSampleIndex = i64AudioSampleIndex });
        }

        /// <summary>
        /// The end flag is set before the event is raised, so handlers already see CurrentSample
        /// equal to SamplesCount.
        /// </summary>
        private void FBVideoAudioPlayerCore_OnEndOfPlay()
        {
            this.IsAtEndOfPlayback = true;
            this.OnEndOfPlay(this, new EventArgs());
        }

        private void FBVideoAudioPlayerCore_OnRecreateVideoAudioPlayer()
        {
            this.OnRecreateVideoAudioPlayer(this, new EventArgs());
        }

        /// <summary>
        /// Divides by the scene's sample rate. Example: sample 96000 at 48000 Hz gives 2.0 s. It
        /// returns 0 with no scene or a non-positive rate.
        /// </summary>
        public double GetSampleTime(long sample)
        {
            if (FBSceneCore == null)
            {
                return 0.0;
            }
            else
            {
                int SampleRate = FBSceneCore.AudioSampleRate;
                if (SampleRate > 0)
                {
                    return ((double)sample) / ((double)SampleRate);
                }
                return 0;
            }
        }

        /// <summary>
        /// Rounds up, so a time never maps to a sample before it. Example at 44100 Hz: 0.5 s gives
        /// 22050, and 0.00001 s gives 0.441, which becomes 1. A zero rate gives 0.
        /// </summary>
        public long GetSampleByTime(double time)
        {
            if (FBSceneCore == null)
            {
                return 0L;
            }
            else
            {
                return (long)Math.Ceiling(time * (double)FBSceneCore.AudioSampleRate);
            }
        }

        /// <summary>
        /// Order matters: GetPredefinedAspectRatio returns the first entry that matches.
        /// </summary>
        public static VideoEditorAspectRatio[] AspectRatioList = new VideoEditorAspectRatio[] {
            new VideoEditorAspectRatio(21.333333, 9.0,            2560, 1080),
            new VideoEditorAspectRatio(16.0, 9.0,            1280, 720),
            new VideoEditorAspectRatio(4.0, 3.0,             640, 480),
            new VideoEditorAspectRatio(1.0, 1.0,             640, 640),
            new VideoEditorAspectRatio(9.0, 16.0,             720, 1280) };

        /// <summary>
        /// Returns false and does nothing when the size is unchanged. Otherwise it drains the
        /// queue, resizes the project and recreates the player at its current position. With no
        /// project, VideoWidth and VideoHeight read 0, so any nonzero size throws
        /// NullReferenceException.
        /// </summary>
        public bool ChangeWidthHeight(int width, int height)
        {
            if ((width != VideoWidth) || (height != VideoHeight))
            {
                WaitForAsyncOpComplete();
                FBProjectCore.SetWidthAndHeight(width, height);
                // A new size needs a new player; the old player is discarded, its position kept.
                CreateAudioVideoPlayer();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Queues a capture. Adjacent GetImage requests are merged, so only the last request's time
        /// and flags are used, and every after-callback receives that one bitmap or null.
        /// </summary>
        public void GetImageAsync(double time, bool revertPosition, bool mandatoryRefresh, CancellationToken? cancelToken = null, Func<bool> beforeCallback = null, Func<bool> beforeRevertCallback = null, Func<object, bool> afterCallback = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            EnqueueAsyncOp(new AsyncOpGetImage(time, revertPosition, mandatoryRefresh, cancelToken, beforeCallback, beforeRevertCallback, afterCallback));
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Captures the frame at a time and returns a frozen BitmapSource or null. WPF drawing is
        /// switched off during the temporary seek, and the seek is non-silent, so the seek events
        /// fire. Cancellation is checked before the seek, after it and, on the D3D path, after the
        /// surface is fetched. With revertPosition set, the old sample is sought again once the
        /// capture is done.
        /// </summary>
        public BitmapSource GetImage(double time, bool revertPosition, bool mandatoryRefresh, CancellationToken? cancelToken = null, Func<bool> beforeRevertCallback = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (FBVideoAudioPlayerCore == null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with null, FBVideoAudioPlayerCore == null");
                return null;
            }

            if (cancelToken?.IsCancellationRequested == true)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with null, cancelled");
                return null;
            }

            BitmapSource res = null;
            long currentSample = CurrentSample;
            long newSample = GetSampleByTime(time);

            if (wpfVideoPlayer != null)
            {
                wpfVideoPlayer.DrawingEnabled = false;
            }

            if ((currentSample != newSample) || mandatoryRefresh)
            {
                SeekInternal(newSample);
            }
            else
            {
                // No seek happened, so there is nothing to go back to.
                revertPosition = false;
            }

            if (cancelToken?.IsCancellationRequested == true)
            {
                if (revertPosition)
                {
                    SeekInternal(currentSample);
                }

                if (wpfVideoPlayer != null)
                {
                    wpfVideoPlayer.DrawingEnabled = true;
                }

                return null;
            }

            if (wpfVideoPlayer != null)
            {
                try
                {
                    // The capture runs on the UI dispatcher with the caller's token. An exception,
                    // including cancellation, is logged and leaves res null.
                    Application.Current.Dispatcher.Invoke(() => { res = wpfVideoPlayer.GetCurrentImage(); }, DispatcherPriority.Normal, cancelToken == null ? CancellationToken.None : cancelToken.Value);
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                }
            }
            else
            {
                System.Drawing.Size sceneSize = System.Drawing.Size.Empty;
                ulong timestamp = 0;
                IntPtr ScenePtr = FBVideoAudioPlayerCore.GetD3D9SurfacePtr(ref sceneSize, ref timestamp);
                if (ScenePtr == IntPtr.Zero)
                {
                    // A zero pointer from the player falls back to the last surface RedrawD3DImage
                    // presented.
                    ScenePtr = LastScenePtr;
                }

                if (cancelToken?.IsCancellationRequested == true)
                {
                    if (revertPosition)
                    {
                        SeekInternal(currentSample);
                    }
                    return null;
                }

                if (ScenePtr != IntPtr.Zero)
                {
                    // The surface is wrapped in a temporary D3DImage and rendered into a 96 dpi
                    // Pbgra32 RenderTargetBitmap. Freeze makes the result usable from other
                    // threads, which matters when this runs on the worker.
                    D3DImage image = new D3DImage();
                    image.Lock();
                    try
                    {
                        image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, ScenePtr, true);
                        image.AddDirtyRect(new Int32Rect(0, 0, sceneSize.Width, sceneSize.Height));
                    }
                    catch (Exception ex)
                    {
                        BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                    }
                    image.Unlock();
                    try
                    {
                        var drawingVisual = new DrawingVisual();
                        using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                        {
                            drawingContext.DrawImage(image,
                                                     new Rect(0.0, 0.0, image.PixelWidth, image.PixelHeight));
                        }

                        var target = new RenderTargetBitmap(
                            image.PixelWidth,
                            image.PixelHeight,
                            96.0,
                            96.0,
                            PixelFormats.Pbgra32);
                        target.Render(drawingVisual);
                        target.Freeze();
                        res = target;
                    }
                    catch (Exception ex)
                    {
                        BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                    }
                }
                else if (ScenePtr == IntPtr.Zero)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "ScenePtr is null");
                }
            }

            // Runs after the capture and before the position is restored.
            if (beforeRevertCallback != null)
            {
                beforeRevertCallback();
            }
            if (revertPosition)
            {
                SeekInternal(currentSample);
            }

            if (wpfVideoPlayer != null)
            {
                wpfVideoPlayer.DrawingEnabled = true;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res != null);
            return res;
        }

        /// <summary>
        /// Captures one movie object's image at a time through the refresh context; with no player
        /// or no context it returns null. Async ops are paused for the whole call, so the worker
        /// cannot seek in between. The position is restored afterwards when a seek was needed.
        /// </summary>
        public BitmapSource GetObjectImage(double time, int movieObjectId)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (FBVideoAudioPlayerCore == null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with null, FBVideoAudioPlayerCore == null");
                return null;
            }

            if (RefreshContext == null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with null, RefreshContext == null");
                return null;
            }

            PauseAsyncOps();

            long currentSample = CurrentSample;
            long newSample = GetSampleByTime(time);

            if (wpfVideoPlayer != null)
            {
                wpfVideoPlayer.DrawingEnabled = false;
            }
            bool revert = true;
            if (currentSample != newSample)
            {
                SeekInternal(newSample);
            }
            else
            {
                revert = false;
            }

            // The image is taken from the context right after the seek, without an extra refresh.
            var res = RefreshContext.GetVisualObjectImage(movieObjectId);

            if (revert)
            {
                SeekInternal(currentSample);
            }

            if (wpfVideoPlayer != null)
            {
                wpfVideoPlayer.DrawingEnabled = true;
            }
            // Wakes the worker to process anything queued while the capture held it paused.
            ResumeAsyncOps();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res != null);
            return res;
        }
        #endregion
    }
}
