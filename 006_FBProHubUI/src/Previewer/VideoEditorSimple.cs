/*
 * Previews a single video file through an editor core. Opening wraps the file in a temporary
 * project, and that project's top scene drives a video/audio player. The class exposes the
 * project's size, frame rate and tracks, along with play, stop, seek, refresh, aspect-ratio and
 * frame-capture operations. Positions are audio sample indices of the scene, converted to and from
 * seconds with its sample rate. Seeks and refreshes can be queued to a background worker that
 * merges consecutive seeks, and the synchronous operations first wait for that worker to drain.
 * The player is rebuilt, keeping its position, whenever the draw mode, the project size or the
 * player itself requires it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Threading;
using System.IO;
using System.Management;
using System.Reflection;

using PrideVex;
using FBUtils;
using BBLogLibraryCore;
using FBMediaInfoCore;
using FBThirdPartyToolkit;
using FBEditorCore;
using FBEditorWrappersAndHelpers;

namespace FBProHubUI.Previewer
{
    /// <summary>
    /// Holds the editor core, project, scene and player for one previewed file at a time; Dispose
    /// closes the video and ends the worker thread.
    /// </summary>
    public class VideoEditorSimple : IDisposable
    {
        /// <summary>
        /// OpenVideo reads the graphics manager type from this object's editorSettings.
        /// </summary>
        public App app => Application.Current as App;

        /// <summary>
        /// The four cores form a chain: the editor core yields the project, whose top scene feeds
        /// the player. All are null until OpenVideo succeeds and are cleared by CloseVideo;
        /// IsOpened checks only the editor core.
        /// </summary>
        public TFBEditorCore FBEditorCore { get; private set; }
        public TFBProjectCore FBProjectCore { get; private set; }
        public TFBSceneCore FBSceneCore { get; private set; }
        public TFBVideoAudioPlayerCore FBVideoAudioPlayerCore { get; private set; }

        public bool IsOpened => FBEditorCore != null;

        /// <summary>
        /// End time of the last sample: with 48000 samples at 48000 Hz, sample 47999 plus one
        /// sample gives 1.0 s. With no samples, the clamp in GetSampleTime leaves -1, and adding
        /// one gives 0.
        /// </summary>
        public double VideoDuration => GetSampleTime(SamplesCount - 1, true);
        public string VideoPath { get; private set; }
        public string ProjectPath { get; private set; }

        /// <summary>
        /// Worker that runs queued seeks and refreshes; started by the constructor and told to exit
        /// by Dispose.
        /// </summary>
        Thread threadAsyncOp = null;
        /// <summary>
        /// Auto-reset signal that wakes the worker after an enqueue or a termination request.
        /// </summary>
        AutoResetEvent eventAsyncOp = new AutoResetEvent(false);
        /// <summary>
        /// Set while the worker waits and reset while it processes; it starts signaled, so waiting
        /// before any work returns at once.
        /// </summary>
        ManualResetEvent idleEventAsyncOp = new ManualResetEvent(true);
        /// <summary>
        /// Pending operations in arrival order; only the worker thread removes entries.
        /// </summary>
        ConcurrentQueue<AsyncOp> queueAsyncOp = new ConcurrentQueue<AsyncOp>();

        /// <summary>
        /// The worker merges adjacent Seek entries but runs each Refresh on its own.
        /// </summary>
        enum AsyncOpType
        {
            Nothing,
            Refresh,
            Seek
        }

        /// <summary>
        /// Queued operation whose optional callback is invoked by the worker after the operation,
        /// or the merged batch it joined, has run.
        /// </summary>
        class AsyncOp
        {
            public AsyncOpType Type;
            public Func<bool> Callback;

            public AsyncOp(AsyncOpType type, Func<bool> callback)
            {
                Type = type;
                Callback = callback;
            }
        }

        /// <summary>
        /// Seek request whose target sample is clamped only when SeekInternal executes it.
        /// </summary>
        class AsyncOpSeek : AsyncOp
        {
            public long Sample;

            public AsyncOpSeek(long sample, Func<bool> callback) : base(AsyncOpType.Seek, callback)
            {
                Sample = sample;
            }
        }

        /// <summary>
        /// Filled from the file's custom boolean metadata by PreprocessVideo, which clears it
        /// first.
        /// </summary>
        public HashSet<FBProFeatures> FBFeaturesSet { get; private set; } = new HashSet<FBProFeatures>();

        public VideoEditorSimple()
        {
            // A background thread does not keep the process alive if Dispose is never called.
            threadAsyncOp = new Thread(AsyncOpExec);
            threadAsyncOp.IsBackground = true;
            threadAsyncOp.Start();
        }

        /// <summary>
        /// Dispose(false) from here only marks the object disposed; the video is not closed and the
        /// worker is not signalled.
        /// </summary>
        ~VideoEditorSimple()
        {
            // Finalizer calls Dispose(false)  
            try
            {
                Dispose(false);
            }
            catch { }
        }

        private bool disposed = false;
        /// <summary>
        /// Volatile because the disposing thread writes it while the worker loop and
        /// WaitForAsyncOpComplete poll it.
        /// </summary>
        private volatile bool terminateAsyncOp = false;

        protected virtual void Dispose(bool disposing)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, disposing {0}", disposing);

            // Repeated calls stop here, so CloseVideo and the worker shutdown run at most once.
            if (disposed)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, already disposed");
                return;
            }

            if (disposing)
            {
                // Closing first waits for queued work while the worker still runs; only afterwards
                // is the worker told to exit and woken from its wait.
                CloseVideo();

                terminateAsyncOp = true;
                eventAsyncOp.Set();
            }

            disposed = true;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Dispose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Dispose(true);
            // Prevents the finalizer from calling Dispose(false) later.
            GC.SuppressFinalize(this);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public int VideoWidth
        {
            get
            {
                if (FBProjectCore != null)
                    return FBProjectCore.Width;

                return 0;
            }
        }

        public int VideoHeight
        {
            get
            {
                if (FBProjectCore != null)
                    return FBProjectCore.Height;

                return 0;
            }
        }

        /// <summary>
        /// Frame rate stored as numerator and denominator; for example 30000/1001 gives about
        /// 29.97.
        /// </summary>
        public double VideoFPS
        {
            get
            {
                if (FBProjectCore != null)
                    return ((double)FBProjectCore.FPS.Item1 / FBProjectCore.FPS.Item2);

                return 0.0;
            }
        }

        /// <summary>
        /// The 0/1 default keeps a caller's division defined while no video is open.
        /// </summary>
        public Tuple<long, long> VideoFPSOrig
        {
            get
            {
                if (FBProjectCore != null)
                    return FBProjectCore.FPS;

                return new Tuple<long, long>(0, 1);
            }
        }

        public double AspectRatio
        {
            get
            {
                if (FBProjectCore != null)
                    return ((double)FBProjectCore.Width / FBProjectCore.Height);

                return 0.0;
            }
        }

        /// <summary>
        /// False whenever no enabled video track exists, since GetOriginalAspectRatio then fails;
        /// needs an open video because that method reads the scene directly.
        /// </summary>
        public bool IsOriginalAspectRatio
        {
            get
            {
                double originalRatio;
                return (GetOriginalAspectRatio(out originalRatio) && (VideoEditorAspectRatio.AreRatiosEqual(AspectRatio, originalRatio)));
            }
        }

        /// <summary>
        /// Position is tracked in audio samples, not frames.
        /// </summary>
        public long CurrentSample
        {
            get
            {
                if (FBVideoAudioPlayerCore != null)
                    return FBVideoAudioPlayerCore.CurrentAudioSample;

                return 0;
            }
        }

        public int AudioTracksCount
        {
            get
            {
                // The null-conditional yields null without a scene, and GetValueOrDefault turns
                // that into 0.
                return (FBSceneCore?.MovieObjects.Count(x => x.Type == TFBMovieObjectType.Audio)).GetValueOrDefault();
            }
        }

        public bool HasAudio => AudioTracksCount > 0;

        public int MousePointerTracksCount
        {
            get
            {
                return (FBSceneCore?.MovieObjects.Count(x => x.Type == TFBMovieObjectType.CursorOverlay)).GetValueOrDefault();
            }
        }

        public bool HasMousePointer => MousePointerTracksCount > 0;

        /// <summary>
        /// The getter converts the player's current sample to seconds. The setter only queues a
        /// seek, so reading Position right after setting it can return the old value until the
        /// worker runs.
        /// </summary>
        public double Position
        {
            get
            {
                return GetSampleTime(CurrentSample);
            }

            set
            {
                if (FBVideoAudioPlayerCore != null)
                {
                    long sample = GetSampleByTime(value);
                    SeekAsync(sample);
                }
            }

        }

        public double MasterVolume
        {
            get
            {
                if (FBVideoAudioPlayerCore != null)
                    return FBVideoAudioPlayerCore.MasterVolume;

                // Without a player, full volume is reported and writes are ignored.
                return 1;
            }

            set
            {
                if (FBVideoAudioPlayerCore != null)
                    FBVideoAudioPlayerCore.MasterVolume = value;
            }
        }

        public bool IsPlaying
        {
            get
            {
                return (FBVideoAudioPlayerCore != null && FBVideoAudioPlayerCore.IsPlaying);
            }
        }

        public long SamplesCount
        {
            get
            {
                if (FBSceneCore != null)
                    return FBSceneCore.AudioSamplesNumber;

                return 0;
            }
        }

        /// <summary>
        /// Length of one audio sample in seconds, e.g. 1/48000 at 48 kHz.
        /// </summary>
        public double SampleLength
        {
            get
            {
                if (FBSceneCore != null)
                    return (1.0 / FBSceneCore.AudioSampleRate);

                return 0;
            }
        }

        /// <summary>
        /// Worker loop: it marks itself idle, sleeps until signalled, then drains the queue.
        /// Consecutive seeks are collapsed so only the newest target is sought, and a burst of
        /// seeks does not step through every intermediate position.
        /// </summary>
        void AsyncOpExec()
        {
            BBLog.SetThreadName("VideoEditorSimple_async");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            while (!terminateAsyncOp)
            {
                // Setting idle before waiting and resetting it right after waking makes
                // WaitForAsyncOpComplete block for exactly the time work is processed.
                idleEventAsyncOp.Set();
                eventAsyncOp.WaitOne();
                idleEventAsyncOp.Reset();

                if (terminateAsyncOp)
                    break;

                // Several enqueues may have set the auto-reset event only once, so the whole queue
                // is drained per wake-up.
                while (queueAsyncOp.TryDequeue(out AsyncOp item))
                {
                    if (terminateAsyncOp)
                        break;

                    var opList = new List<AsyncOp>() { item };
                    AsyncOp next;

                    // Each following entry of the same type replaces item and joins opList. For
                    // queued seeks to 100, 200 and 300, item ends at 300, one seek is made and all
                    // three callbacks fire. A Refresh breaks out at once, so it is never merged.
                    while (queueAsyncOp.TryPeek(out next) && (next.Type == item.Type))
                    {
                        if (item.Type == AsyncOpType.Refresh)
                            break;

                        queueAsyncOp.TryDequeue(out item);
                        opList.Add(item);
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Operation: {0}", item.Type);

                    switch (item.Type)
                    {
                        case AsyncOpType.Refresh:
                            // A refresh is skipped during playback, but its callback still fires
                            // below.
                            if (!IsPlaying)
                                RefreshInternal();
                            else
                                BBLog.Warning(MethodBase.GetCurrentMethod(), "Unable to execute async refresh during playback");
                            break;

                        case AsyncOpType.Seek:
                            AsyncOpSeek opSeek = item as AsyncOpSeek;
                            if (FBVideoAudioPlayerCore != null)
                            {
                                // The playing state is captured before the seek and playback is
                                // resumed afterwards, so a seek during playback keeps playing from
                                // the new sample.
                                var isPlaying = IsPlaying;
                                SeekInternal(opSeek.Sample);
                                if (isPlaying)
                                    FBVideoAudioPlayerCore.Play();
                            }
                            break;
                    }

                    // Callbacks run on the worker thread while idle is reset. They must therefore
                    // not call Refresh, Seek, Play, Stop or CloseVideo, which wait for that flag.
                    foreach (AsyncOp op in opList)
                        op.Callback?.Invoke();
                }
            }

            // Set on exit so any thread blocked in WaitForAsyncOpComplete is released.
            idleEventAsyncOp.Set();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void EnqueueAsyncOp(AsyncOp op)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            queueAsyncOp.Enqueue(op);
            // Enqueuing before signalling ensures the woken worker finds the entry.
            eventAsyncOp.Set();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Blocks until the worker is idle with an empty queue, or is terminating. The queue check
        /// covers the gap after an enqueue while the worker is still marked idle. The idle wait
        /// covers the last item, which has already left the queue while it is being processed.
        /// </summary>
        public void WaitForAsyncOpComplete()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            do
            {
                idleEventAsyncOp.WaitOne();
            }
            while (!queueAsyncOp.IsEmpty && !terminateAsyncOp);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void RefreshInternal()
        {
            if (FBVideoAudioPlayerCore != null)
                FBVideoAudioPlayerCore.Refresh();
        }

        /// <summary>
        /// Synchronous refresh on the caller's thread, after all queued work has finished.
        /// </summary>
        public void Refresh()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            WaitForAsyncOpComplete();
            RefreshInternal();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Queues a refresh; the worker drops it if playback is running when it gets there.
        /// </summary>
        public void RefreshAsync(Func<bool> callback = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            EnqueueAsyncOp(new AsyncOp(AsyncOpType.Refresh, callback));

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Clamps the target into the scene's sample range: for 1000 samples, -5 becomes 0 and 2000
        /// becomes 999. Returns false without a player.
        /// </summary>
        private bool SeekInternal(long sample)
        {
            bool result = false;
            if (FBVideoAudioPlayerCore != null)
                result = FBVideoAudioPlayerCore.SeekAudioSample(Math.Min(SamplesCount - 1, Math.Max(0, sample)));

            return result;
        }

        /// <summary>
        /// Waiting first stops an older queued seek from overriding this one afterwards.
        /// </summary>
        public bool Seek(long sample)
        {
            WaitForAsyncOpComplete();
            return SeekInternal(sample);
        }

        /// <summary>
        /// Returns at once; the seek, and resumed playback if it was playing, happen on the worker.
        /// </summary>
        public void SeekAsync(long sample, Func<bool> callback = null)
        {
            EnqueueAsyncOp(new AsyncOpSeek(sample, callback));
        }

        /// <summary>
        /// Raised from the player's frame callback with the audio sample index of the displayed
        /// frame.
        /// </summary>
        public event EventHandler<FrameDisplayedEventArgs> OnFrameDisplayed;
        public event EventHandler OnEndOfPlay;


        /// <summary>
        /// Routes rendering to a native window with optional source and destination rectangles. The
        /// WPF player is detached, so frames stop being pushed into the Image. Has no effect before
        /// a video is opened.
        /// </summary>
        internal void SetDrawingWindow(IntPtr hwnd,
            Int32Rect? srcRect = null,
            Int32Rect? dstRect = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (FBVideoAudioPlayerCore != null)
            {
                FBVideoAudioPlayerCore.SetPlayerWindow(hwnd, srcRect, dstRect);
                DetachWPFVideoPlayer();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Closes any previous video and builds an editor core with the app's graphics manager type
        /// and the FFMPEG reader. It creates a project for the file in a temp directory, then takes
        /// the project, scene and player from it. On any failing step, everything is closed again
        /// and false is returned.
        /// </summary>
        public bool OpenVideo(string path, IntPtr focusWnd)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}", path);

            CloseVideo();

            bool openOk = false;

            lock (this)
            {
                BBLog.InfoV(MethodBase.GetCurrentMethod(), "After lock");

                FBEditorCore = new TFBEditorCore(app.editorSettings.GraphicsManagerType, focusWnd);
                FBEditorCore.SetMediaReaderProvider(TMediaReaderProviderCore.TMediaReaderProviderFFMPEG);
                // CloseVideo deletes this directory, so it only holds the current preview project.
                ProjectPath = BBUtils.GetTempDirectory(FBConst.AppNameLongNS + "_PreviewerProject");
                if (BBUtils.TryCreateDirectory(ProjectPath))
                {
                    VideoPath = path;
                    openOk = FBEditorCore.CreateProjectForExternalVideoFile(ProjectPath, VideoPath);
                    if (openOk)
                    {
                        // Fetches the project, scene and player from the editor core; metadata
                        // preprocessing runs only when that succeeds.
                        openOk = ReopenFBEditorCore();
                        if (openOk)
                            PreprocessVideo();
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Failed opening video");
                    }

                    // In writable-bitmap mode the first frame is drawn into the Image at once.
                    // This also runs after a failure, where it does nothing without a player.
                    if (UseDrawModeWritableBitmap)
                        Refresh();
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed creating temporary project directory {0}", ProjectPath);
                }
            }

            // Releases whatever earlier steps created, including the temp directory.
            if (!openOk)
                CloseVideo();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result {0}", openOk);

            return openOk;
        }

        void DeleteTempProject()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // ProjectPath is null before the first open; Directory.Exists returns false for null,
            // so nothing is deleted.
            if (Directory.Exists(ProjectPath))
                BBUtils.TryDeleteDirectory(ProjectPath);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// When true, frames go through a TWPFVideoPlayer into drawImage instead of a native
        /// window.
        /// </summary>
        bool UseDrawModeWritableBitmap = false;
        Image drawImage;
        TWPFVideoPlayer wpfVideoPlayer = null;

        /// <summary>
        /// Acts only when the mode actually changes, and stores the image only then. With a video
        /// open, the player is rebuilt so the WPF player is attached or dropped, then refreshed to
        /// show the current frame.
        /// </summary>
        public void UpdateDrawMode(bool useWritableBitmap, Image image)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (UseDrawModeWritableBitmap != useWritableBitmap)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Update, useWritableBitmap: {0}", useWritableBitmap);

                UseDrawModeWritableBitmap = useWritableBitmap;
                drawImage = image;

                if (IsOpened)
                {
                    CreateAudioVideoPlayer();
                    Refresh();
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void DetachWPFVideoPlayer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (wpfVideoPlayer != null)
                wpfVideoPlayer.Detach(FBVideoAudioPlayerCore);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void AttachWPFVideoPlayer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (wpfVideoPlayer != null)
                wpfVideoPlayer.Attach(FBVideoAudioPlayerCore);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Releases in dependency order: the player first, since it is built on the scene, then the
        /// scene, then the project. The editor core stays alive so ReopenFBEditorCore can fetch a
        /// project from it.
        /// </summary>
        void CloseFBEditorCore()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            DisposePlayer();

            if (FBSceneCore != null)
                FBSceneCore.Dispose();
            FBSceneCore = null;

            if (FBProjectCore != null)
                FBProjectCore.Dispose();
            FBProjectCore = null;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        bool ReopenFBEditorCore()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool result = false;

            CloseFBEditorCore();

            // A missing project or top scene fails the open and is logged.
            FBProjectCore = FBEditorCore.Project;
            if (FBProjectCore != null)
            {
                FBSceneCore = FBProjectCore.TopScene;

                if (FBSceneCore != null)
                    result = CreateAudioVideoPlayer();
                else
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed getting scene");
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed getting project");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with resut {result}");
            return result;
        }

        /// <summary>
        /// Stops playback and detaches the WPF player before disposing the native player, so the
        /// WPF player no longer refers to it.
        /// </summary>
        private void DisposePlayer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (FBVideoAudioPlayerCore != null)
            {
                FBVideoAudioPlayerCore.Stop();
                DetachWPFVideoPlayer();
                wpfVideoPlayer = null;
                FBVideoAudioPlayerCore.Dispose();
                FBVideoAudioPlayerCore = null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Rebuilds the player on the current scene after opening, draw-mode changes, size changes
        /// and recreate requests from the player. The current sample is read before the old player
        /// is disposed and sought on the new one; a position of 0 skips the seek.
        /// </summary>
        public bool CreateAudioVideoPlayer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            long currentSample = FBVideoAudioPlayerCore?.CurrentAudioSample ?? 0;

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

                // Handlers are attached only when CanUse succeeds; otherwise the method returns
                // false.
                FBVideoAudioPlayerCore.OnFrameDisplayed = FBVideoAudioPlayerCore_OnFrameDisplayed;
                FBVideoAudioPlayerCore.OnEndOfPlay = FBVideoAudioPlayerCore_OnEndOfPlay;
                FBVideoAudioPlayerCore.OnRecreateVideoAudioPlayerEvent =
                    FBVideoAudioPlayerCore_OnRecreateVideoAudioPlayer;

                if (currentSample > 0)
                    SeekInternal(currentSample);

                result = true;
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed creating FBVideoAudioPlayerCore");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);

            return result;
        }

        /// <summary>
        /// Waits for queued operations, then releases player, scene, project and editor core and
        /// deletes the temp project. Each step checks for null, so it can run when nothing is open.
        /// </summary>
        public void CloseVideo()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            lock (this)
            {
                WaitForAsyncOpComplete();
                CloseFBEditorCore();

                if (FBEditorCore != null)
                    FBEditorCore.Dispose();

                FBEditorCore = null;

                DeleteTempProject();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Adapts the scene for simple preview using the file's metadata. When more than one video
        /// track exists, tracks listed as webcam, screen-under-webcam or area-under-cursor are
        /// disabled. FBFeaturesSet is then rebuilt from the custom boolean fields.
        /// </summary>
        void PreprocessVideo()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var metaData = GetMetaData(VideoPath);

            // Remove webcam track in simple mode if there are more than 1 video tracks
            int countOfVideoTracks = FBSceneCore.MovieObjects.Count(x => x.Type == TFBMovieObjectType.Video);
            // The count is taken once before the loop, so disabling tracks does not change the
            // condition. The loop visits every movie object, not only video ones.
            foreach (var videoTrack in FBSceneCore.MovieObjects)
            {
                if (countOfVideoTracks > 1)
                {
                    // Try to reliably identify the webcam track.
                    if ((metaData?.WebCamTrackIds?.Contains(videoTrack.MediaTrackId) == true)
                        || (metaData?.ScreenUnderWebCamTrackId == videoTrack.MediaTrackId)
                        || (metaData?.AreaUnderMouseCursorTrackId == videoTrack.MediaTrackId))
                        videoTrack.Enabled = false;
                }
            }

            FBFeaturesSet.Clear();

            // Read custom bool fields
            var customFields = metaData?.CustomBool;
            if (customFields != null)
            {
                // Each enum value's integer is used as the custom field index; values read as
                // false are not added. Without metadata or custom fields the set stays empty.
                foreach (var item in Enum.GetValues(typeof(FBUtils.FBProFeatures)).Cast<FBUtils.FBProFeatures>())
                {
                    bool isEnabled = false;
                    metaData.GetCustomMovieDataBool((int)item, ref isEnabled);
                    if (isEnabled)
                        FBFeaturesSet.Add(item);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Reads media information with the FFMPEG provider and extracts its embedded metadata;
        /// callers accept a null result.
        /// </summary>
        private TFBMetaData GetMetaData(string mediaPath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, mediaPath: {0}", mediaPath);

            var metaData = TFBMediaInformationCore.ReadMediaInformation(mediaPath, TMediaReaderProviderCore.TMediaReaderProviderFFMPEG)
                .GetFBMetaData();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", metaData != null);

            return metaData;
        }

        /// <summary>
        /// Does nothing and returns false without a player or scene, or while already playing. With
        /// rewind, playback from the last sample, e.g. 999 of 1000, restarts at 0. A player that
        /// must be recreated is rebuilt first and moved to the old sample or to 0.
        /// </summary>
        public bool Play(bool rewind = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, rewind = {0}", rewind);

            bool result = false;

            lock (this)
            {
                if ((FBVideoAudioPlayerCore != null) && (FBSceneCore != null) && !IsPlaying)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Main part");

                    WaitForAsyncOpComplete();

                    bool shouldRewind = rewind && (CurrentSample >= SamplesCount - 1);
                    // The sample is read before CreateAudioVideoPlayer and sought afterwards, so a
                    // rewind can override the position restored by CreateAudioVideoPlayer.
                    if (FBVideoAudioPlayerCore.MustBeRecreated())
                    {
                        long previousCurrentSample = CurrentSample;
                        CreateAudioVideoPlayer();
                        Seek(shouldRewind ? 0 : previousCurrentSample);
                    }
                    else if (shouldRewind)
                    {
                        Seek(0);
                    }

                    result = FBVideoAudioPlayerCore.Play();
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {result}");

            return result;
        }

        /// <summary>
        /// Acts only while playing. Pending work is finished first, so a seek in progress cannot
        /// resume playback after the stop.
        /// </summary>
        public bool Stop()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool result = false;

            lock (this)
            {
                if ((FBVideoAudioPlayerCore != null) && IsPlaying)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Main part");

                    WaitForAsyncOpComplete();

                    FBVideoAudioPlayerCore.Stop();
                    result = true;
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {result}");

            return result;
        }

        /// <summary>
        /// Forwards the player's frame callback to subscribers of OnFrameDisplayed.
        /// </summary>
        private void FBVideoAudioPlayerCore_OnFrameDisplayed(long i64AudioSampleIndex)
        {
            OnFrameDisplayed(this, new FrameDisplayedEventArgs()
            {
                i64AudioSampleIndex = i64AudioSampleIndex
            });
        }

        private void FBVideoAudioPlayerCore_OnEndOfPlay()
        {
            OnEndOfPlay(this, new EventArgs());
        }

        /// <summary>
        /// The player requests its own rebuild; recreation keeps the current sample.
        /// </summary>
        private void FBVideoAudioPlayerCore_OnRecreateVideoAudioPlayer()
        {
            CreateAudioVideoPlayer();
        }

        /// <summary>
        /// Converts a clamped sample index to seconds; addDuration adds one sample to give its end.
        /// At 48000 Hz, sample 23999 is 0.49998 s, or 0.5 s with addDuration. Returns 0 without a
        /// scene or with a non-positive rate.
        /// </summary>
        public double GetSampleTime(long sample, bool addDuration = false)
        {
            if (FBSceneCore == null)
                return 0.0;

            sample = Math.Min(SamplesCount - 1, Math.Max(0, sample));

            int sampleRate = FBSceneCore.AudioSampleRate;
            if (sampleRate <= 0)
                return 0.0;

            return (double)(sample + (addDuration ? 1 : 0)) / sampleRate;
        }

        public long GetSampleByTime(double time)
        {
            if (FBSceneCore == null)
                return 0;

            // Rounds up, so a time between samples maps to the later one: 0.5 s at 44100 Hz is
            // 22050, and 0.50001 s gives 22051. The result is clamped to the last sample, and to 0
            // for an empty scene.
            var sample = (long)Math.Ceiling(time * FBSceneCore.AudioSampleRate);
            return Math.Max(0, Math.Min(sample, SamplesCount - 1));
        }


        /// <summary>
        /// Uses the first enabled video track's source size, so tracks disabled by PreprocessVideo
        /// are ignored. Returns false with 0 when no enabled track exists.
        /// </summary>
        public bool GetOriginalAspectRatio(out double aspectRatio)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            aspectRatio = 0;
            var firstActiveVideoTrack = FBSceneCore.MovieObjects.FirstOrDefault(x => x.Type == TFBMovieObjectType.Video && x.Enabled);

            if (firstActiveVideoTrack != null)
            {
                aspectRatio = (double)firstActiveVideoTrack.SourceWidth / firstActiveVideoTrack.SourceHeight;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {firstActiveVideoTrack != null}, ratio: {aspectRatio}");
            return (firstActiveVideoTrack != null);
        }

        /// <summary>
        /// Expands the canvas to the target ratio and centres every enabled video track in it. For
        /// 1920x1080 and ratio 1.0, the height becomes 1920 and tracks move down by 420. For ratio
        /// 2.0, the width becomes 2160 and tracks move right by 120.
        /// </summary>
        private bool SetAspectRatioAndFitVisual(double aspectRatio)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, aspectRatio: {0}", aspectRatio);

            bool changed = false;

            var firstActiveVideoTrack = FBSceneCore.MovieObjects.FirstOrDefault(x => x.Type == TFBMovieObjectType.Video && x.Enabled);

            if (firstActiveVideoTrack != null)
            {
                int initialWidth = firstActiveVideoTrack.SourceWidth;
                int initialHeight = firstActiveVideoTrack.SourceHeight;

                int finalWidth = initialWidth;
                int finalHeight = initialHeight;

                // A wider target grows the width from the height; otherwise the height grows from
                // the width, so neither dimension shrinks.
                if (aspectRatio > initialWidth / (double)initialHeight)
                    finalWidth = (int)(finalHeight * aspectRatio);
                else
                    finalHeight = (int)(finalWidth / aspectRatio);

                var deltaX = (finalWidth - initialWidth) / 2.0;
                var deltaY = (finalHeight - initialHeight) / 2.0;

                // Offset the position of every video track so that they're aligned evenly within the expanded border.
                foreach (var item in FBSceneCore.MovieObjects.Where(x => x.Type == TFBMovieObjectType.Video && x.Enabled))
                {
                    // Each track keeps its own source size but shares the offset computed from the
                    // first track.
                    item.LeftTop = new Point(deltaX, deltaY);
                    item.RightTop = new Point(item.SourceWidth + deltaX, deltaY);
                    item.RightBottom = new Point(item.SourceWidth + deltaX, item.SourceHeight + deltaY);
                    item.LeftBottom = new Point(deltaX, item.SourceHeight + deltaY);
                }

                // Returns false when the computed size equals the current project size.
                changed = ChangeWidthHeight(finalWidth, finalHeight);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", changed);
            return changed;
        }

        /// <summary>
        /// Stops playback, then applies the ratio unless it is not positive or already matches
        /// AspectRatio under VideoEditorAspectRatio.AreRatiosEqual. Returns whether the project
        /// size changed.
        /// </summary>
        public bool SetAspectRatio(double aspectRatio, bool isOriginal)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, aspectRatio: {0}, isOriginal: {1}", aspectRatio, isOriginal);

            Stop();

            var changed = false;
            if ((aspectRatio > 0) && !VideoEditorAspectRatio.AreRatiosEqual(aspectRatio, AspectRatio))
                changed = SetAspectRatioAndFitVisual(aspectRatio);

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {changed}");
            return changed;
        }

        /// <summary>
        /// A new project size needs a new player, which CreateAudioVideoPlayer builds while keeping
        /// the position.
        /// </summary>
        private bool ChangeWidthHeight(int width, int height)
        {
            if ((width != VideoWidth) || (height != VideoHeight))
            {
                FBProjectCore.SetWidthAndHeight(width, height);
                CreateAudioVideoPlayer();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Seeks directly to the time, bypassing the queue, and grabs that frame on the UI
        /// dispatcher. With revertPosition it then seeks back. In WPF mode, on-screen drawing is
        /// paused meanwhile so the temporary seek stays hidden. Returns null without a player or on
        /// cancellation.
        /// </summary>
        public BitmapSource GetImage(double time, bool revertPosition, bool mandatoryRefresh, CancellationToken? cancelToken = null, Func<bool> beforeRevertCallback = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (FBVideoAudioPlayerCore == null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with null, FBVideoAudioPlayerCore == null");
                return null;
            }

            if (cancelToken != null)
                if (cancelToken.Value.IsCancellationRequested)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with null, cancelled");
                    return null;
                }

            const bool useWPFVideoPlayer = true;

            // WPF mode reads the frame from the WPF player; otherwise the native player is told to
            // keep its last presented frame for retrieval.
            bool wpfVideoPlayerMode = (useWPFVideoPlayer && (wpfVideoPlayer != null));

            BitmapSource res = null;

            long oldCurrentSample = CurrentSample;
            long newCurrentSample = GetSampleByTime(time);

            if (wpfVideoPlayerMode)
            {
                wpfVideoPlayer.DrawingEnabled = false;
            }
            else
            {
                // Thumb image stops rendering after thumb drag operation without this call
                FBVideoAudioPlayerCore.SetKeepLastPresentedFrameForSetPlayerWindow(true);
            }

            // When the target equals the current sample and no refresh is forced, no seek is made
            // and nothing needs restoring.
            if (oldCurrentSample != newCurrentSample || mandatoryRefresh)
            {
                SeekInternal(newCurrentSample);
            }
            else
            {
                if (!wpfVideoPlayerMode)
                    FBVideoAudioPlayerCore.Refresh();

                // No revert required
                revertPosition = false;
            }

            // Cancellation after the seek undoes the same state changes as the normal exit before
            // returning null.
            if (cancelToken != null)
                if (cancelToken.Value.IsCancellationRequested)
                {
                    if (!wpfVideoPlayerMode)
                        FBVideoAudioPlayerCore.SetKeepLastPresentedFrameForSetPlayerWindow(false);

                    if (revertPosition)
                        SeekInternal(oldCurrentSample);

                    if (wpfVideoPlayerMode)
                        wpfVideoPlayer.DrawingEnabled = true;

                    return null;
                }

            try
            {
                // The frame is fetched on the UI thread, and freezing the copy lets any thread use
                // it. Exceptions, including a cancelled dispatcher call, are logged and res is
                // returned as it stands.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (wpfVideoPlayerMode)
                    {
                        res = wpfVideoPlayer.GetCurrentImage();
                    }
                    else
                    {
                        res = FBVideoAudioPlayerCore.GetLastPresentedFrameForSetPlayerWindow();
                    }

                    res = BitmapFrame.Create(res);
                    res.Freeze();
                }, System.Windows.Threading.DispatcherPriority.Normal, cancelToken ?? CancellationToken.None);
            }
            catch (Exception err)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), err);
            }

            // Runs while the player still shows the captured frame, before the position is
            // restored.
            beforeRevertCallback?.Invoke();

            if (!wpfVideoPlayerMode)
                FBVideoAudioPlayerCore.SetKeepLastPresentedFrameForSetPlayerWindow(false);

            if (revertPosition)
                SeekInternal(oldCurrentSample);

            if (wpfVideoPlayerMode)
                wpfVideoPlayer.DrawingEnabled = true;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res != null);
            return res;
        }
    }
}
