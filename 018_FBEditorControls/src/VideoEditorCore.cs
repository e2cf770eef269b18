/*
 * Wraps the editor engine for a WPF front end. OpenVideo builds a chain of objects: TFBEditorCore,
 * then its Project, then the project's TopScene, then a TFBVideoAudioPlayerCore on that scene.
 * CloseVideo tears the chain down in reverse and saves editor and project state first. Playback
 * position, seeking and edit ranges are all counted in audio samples, and the time helpers convert
 * seconds to and from these samples with the scene's audio sample rate. Long edits and MP4 export
 * go through ExecuteCommand, which can run them behind a modal progress dialog. Members that swap
 * or use the shared engine objects take lock(this).
 */
using BBCustomControls;
using FBEditorCore;
using FBEditorControls.MovieObjects;
using FBMediaInfoCore;
using FBTypesCore;
using FBUtils;
using BBLogLibraryCore;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;


namespace FBEditorControls
{
    public class VideoEditorCore : IDisposable
    {
        /// <summary>
        /// Backing value for MediaReaderProvider. OpenVideo hands it to each newly created
        /// TFBEditorCore, so a value set while nothing is open still takes effect on the next open.
        /// </summary>
        TMediaReaderProviderCore MediaReaderProviderInternal = TMediaReaderProviderCore.TMediaReaderProviderBest;
        /// <summary>
        /// Created only when a project file is opened, and null for a plain media file. While it is
        /// null, CanUndo and CanRedo are false, CreateUndo and UndoRedo return false, and
        /// CloseVideo skips saving editor state.
        /// </summary>
        FBUndoManager undoManager;
        bool disposed;
        BBProgressDialog progressDlg = null;
        /// <summary>
        /// Last percentage that ProgressCallback reported. Events and dialog updates happen only
        /// when the percentage differs from this value.
        /// </summary>
        int progressLast = 0;
        /// <summary>
        /// Position, among the commands that report progress, of the one now running. The value is
        /// -1 until the first such command starts, and ExecuteCommand increments it.
        /// </summary>
        int CurrentTask = -1;
        /// <summary>
        /// Number of commands in the current ExecuteCommand call whose DoProgress is set.
        /// ProgressCallback divides by this value and falls back to 100% when it is zero.
        /// </summary>
        int TotalTask = 0;
        
        public delegate void ProgressEventHandler(int Progress, int Total);
        /// <summary>
        /// Raised by ProgressCallback with a percentage and a total of 100. In the dialog path it
        /// is raised from the worker thread that runs the command.
        /// </summary>
        public ProgressEventHandler ProgressEvent { get; set; } = null;       
        public TFBEditorCore FBEditorCore { get; private set; } = null;      
        /// <summary>
        /// The setter pushes the value to an open engine at once and also stores it for later
        /// opens.
        /// </summary>
        public TMediaReaderProviderCore MediaReaderProvider
        {
            get { return MediaReaderProviderInternal; }
            set
            {
                if (FBEditorCore != null)
                    FBEditorCore.SetMediaReaderProvider(value);
                MediaReaderProviderInternal = value;
            }
        }
        public TFBProjectCore FBProjectCore { get; private set; } = null;
        public TFBSceneCore FBSceneCore { get; private set; } = null;
        public TFBVideoAudioPlayerCore FBVideoAudioPlayerCore { get; private set; } = null;

        public MOManager moManager { get; private set; } = null;

        public bool IsOpened { get { return this.FBEditorCore != null; } }
        /// <summary>
        /// End time of the last sample, which equals SamplesCount divided by the sample rate. For
        /// example, 44100 samples at 44100 Hz gives (44099 + 1) / 44100 = 1.0 s. With zero samples
        /// the clamp in GetSampleTime gives -1, so the result is (-1 + 1) / rate = 0.
        /// </summary>
        public double VideoDuration { get { return this.GetSampleTime(this.SamplesCount - 1, true); } }
        /// <summary>
        /// Used only when OpenVideo has to create an empty project because a project file holds no
        /// loadable state and no media.
        /// </summary>
        public int iDefaultAudioChannels = 2;
        public int iDefaultAudioSampleRate = 44100;
        public FBProjectSettings fbProjectSettings { get; private set; } = null;
        /// <summary>
        /// Null when no project file is open.
        /// </summary>
        public FBEditorState EditorState { get { return undoManager?.CurrentEditorState; } }
        public bool CanUndo { get { return undoManager != null && undoManager.CanUndo; } }
        public bool CanRedo { get { return undoManager != null && undoManager.CanRedo; } }
        public string VideoPath { get; private set; } = null;
        public bool IsFBProject { get; private set; } = false;

        /// <summary>
        /// Read only in OpenVideo when the engine is constructed, so a change applies from the next
        /// open.
        /// </summary>
        public TFBGraphicsManagerTypeCore GraphicsManagerType { get; set; } = TFBGraphicsManagerTypeCore.TFBGMUseD3D;

        #region Destructors/Disposables
        public VideoEditorCore()
        {

        }

        /// <summary>
        /// The finalizer calls Dispose(false), which skips CloseVideo, so no managed objects are
        /// touched from the finalizer thread. Any exception is swallowed.
        /// </summary>
        ~VideoEditorCore()
        {
            try
            {
                Dispose(false);
            }
            catch { }
        }
        /// <summary>
        /// When disposing is true, the full CloseVideo teardown runs, including saving state. The
        /// disposed flag makes any second call only log and return.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, disposing {0}", disposing);
            if (disposed == false)
            {
                if (disposing == true)
                    CloseVideo();// Free other state (managed objects).
                disposed = true;
            }
            else
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, already disposed");
                return;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Suppresses the finalizer because the managed teardown has already run through
        /// Dispose(true).
        /// </summary>
        public void Dispose()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            Dispose(true);
            GC.SuppressFinalize(this);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        #endregion

        /// <summary>
        /// Frame size and frame rate come from the top scene, and each returns 0 when nothing is
        /// open.
        /// </summary>
        public int VideoWidth
        {
            get
            {
                if (FBSceneCore != null)
                    return FBSceneCore.Width;
                else
                    return 0;
            }
        }

        public int VideoHeight
        {
            get
            {
                if (FBSceneCore != null)
                    return FBSceneCore.Height;
                else
                    return 0;
            }
        }

        public double VideoFPS
        {
            get
            {
                // The frame rate is stored as a rational pair. For example, (30000, 1001) yields
                // about 29.97.
                if (FBSceneCore != null)
                    return (double) this.FBSceneCore.FPS.Item1 / (double)this.FBSceneCore.FPS.Item2;
                else
                    return 0;
            }
        }

        public Tuple<long, long> VideoFPSOrig
        {
            get
            {
                // When nothing is open, (0, 1) is returned, so a caller that divides gets 0
                // instead of dividing by zero.
                if (FBSceneCore != null)
                    return this.FBSceneCore.FPS;
                else
                    return new Tuple<long, long>(0, 1);
            }
        }

        /// <summary>
        /// The player's current audio sample index serves as the playhead.
        /// </summary>
        public long CurrentSample
        {
            get
            {
                if (FBVideoAudioPlayerCore != null)
                    return FBVideoAudioPlayerCore.CurrentAudioSample;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Position is in seconds. The setter converts through GetSampleByTime, which rounds up and
        /// clamps to [0, SamplesCount - 1], and it is ignored when no player exists.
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
                    long llSample = GetSampleByTime(value);
                    FBVideoAudioPlayerCore.SeekAudioSample(llSample);
                }
            }
        }

        public double MasterVolume
        {
            get
            {
                if (FBVideoAudioPlayerCore != null)
                    return FBVideoAudioPlayerCore.MasterVolume;
                else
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
                return FBVideoAudioPlayerCore != null && FBVideoAudioPlayerCore.IsPlaying;
            }
        }

        /// <summary>
        /// Playback speed as a rational pair. It reads (1, 1) with no player, and setting it
        /// without a player does nothing.
        /// </summary>
        public Tuple<long, long> SpeedFactor
        {
            get
            {
                if (FBVideoAudioPlayerCore != null)
                    return FBVideoAudioPlayerCore.PlaySpeedFactor;
                else
                    return new Tuple<long, long>(1, 1);
            }
            set
            {
                if (FBVideoAudioPlayerCore != null)
                    FBVideoAudioPlayerCore.PlaySpeedFactor = value;
            }
        }

        /// <summary>
        /// Both events are re-raised from the player callbacks, with this editor as sender.
        /// </summary>
        public event EventHandler<FrameDisplayedEventArgs> OnFrameDisplayed;
        public event EventHandler OnEndOfPlay;

        /// <summary>
        /// Runs under the lock so it cannot overlap with OpenVideo, CloseVideo or UndoRedo
        /// replacing the player.
        /// </summary>
        public void Refresh()
        {
            lock (this)
            {
                if (FBVideoAudioPlayerCore != null)
                {
                    FBVideoAudioPlayerCore.Refresh();
                }
            }
        }

        /// <summary>
        /// Copies the player's current Direct3D 9 surface into a WPF D3DImage. The caller passes
        /// back the timestamp it got last time, so an unchanged frame is skipped. The method
        /// returns -1 with no player. It returns lastDrawTime unchanged when the front buffer is
        /// unavailable, the surface is null or the frame is the same, and otherwise it returns the
        /// new frame's timestamp.
        /// </summary>
        public long RedrawD3DImage(D3DImage image, long lastDrawTime)
        {
            if (FBVideoAudioPlayerCore == null)
                return -1;

            if (image.IsFrontBufferAvailable)
            {
                System.Drawing.Size size = new System.Drawing.Size();
                ulong ullDrawTime = 0;
                // Fills the surface size and draw timestamp through the ref arguments.
                IntPtr scenePtr = FBVideoAudioPlayerCore.GetD3D9SurfacePtr(ref size, ref ullDrawTime);
                if ((scenePtr != IntPtr.Zero) && ((long)ullDrawTime != lastDrawTime))
                {
                    // Waits up to five seconds for the image lock and logs an error if the wait
                    // times out.
                    if (image.TryLock(new Duration(TimeSpan.FromSeconds(5))) == true)
                    {
                        try
                        {

                            // The final true is D3DImage's software-fallback flag.
                            image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, scenePtr, true);
                            // Marks the whole surface as changed so WPF recomposes the full frame.
                            image.AddDirtyRect(new Int32Rect(0, 0, size.Width, size.Height));
                        }
                        catch (Exception e)
                        {
                            BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                        }
                        // Unlock comes after the try/catch, so the image is released even when
                        // SetBackBuffer throws.
                        image.Unlock();
                    }
                    else
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "image.TryLock timeout");
                        image.Unlock();
                    }
                    // The new timestamp is returned even after a lock timeout, so the next call
                    // with that value does not try the same frame again.
                    return (long)ullDrawTime;
                }
                else
                if (scenePtr == IntPtr.Zero)
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "ScenePtr is null");
            }
            return lastDrawTime;
        }

        /// <summary>
        /// Detaches any surface by setting a null back buffer. It uses the blocking Lock rather
        /// than TryLock.
        /// </summary>
        public void ClearD3DImage(D3DImage image)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
                image.Lock();
                image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
                image.Unlock();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        #region Video functions
        /// <summary>
        /// Any open video is closed first; CloseVideo takes its own lock. For a project file, the
        /// method tries the saved current state and then every state from newest to oldest. If none
        /// loads, it builds a project from the earliest media item or an empty default project. For
        /// any other file, a project is created around that single file. On success the scene and
        /// player are built and MOManager is created. On failure everything is closed again.
        /// </summary>
        public bool OpenVideo(string path)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            this.CloseVideo();
            bool res = false;

            lock (this)
            {
                // The engine is given the main window's handle. EnsureHandle creates the handle if
                // the window has not been shown yet, so Application.Current.MainWindow must be
                // set.
                IntPtr Hwnd = new WindowInteropHelper(Application.Current.MainWindow).EnsureHandle();

                this.FBEditorCore = new TFBEditorCore(GraphicsManagerType, Hwnd);
                this.FBEditorCore.SetMediaReaderProvider(MediaReaderProvider);

                VideoPath = path;
                // Only the path's extension is lowercased before the comparison with
                // ProjectExtension.
                IsFBProject = Path.GetExtension(VideoPath).ToLower() == FBProjectSettings.ProjectExtension;
                if (IsFBProject)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Loading FB project");
                    // If loading returns null, res stays false and the open fails.
                    fbProjectSettings = FBProjectSettings.Load(VideoPath);
                    if (fbProjectSettings != null)
                    {
                        undoManager = new FBUndoManager(this);
                        // A negative CurrentState skips straight to the fallback loop below.
                        if (fbProjectSettings.CurrentState >= 0)
                            res = undoManager.LoadState(fbProjectSettings.CurrentState);
                        if (res == false)
                        {
                            BBLog.Error(MethodInfo.GetCurrentMethod(), string.Format("Failed loading state {0} from {1}", fbProjectSettings.CurrentState, fbProjectSettings.StateList.Count));
                            // Walks the states from newest to oldest and stops at the first one
                            // that loads. For example, with five states and current state 2
                            // failing, it tries 4, 3, 2, 1 and 0 in turn.
                            for (int i = fbProjectSettings.StateList.Count - 1; i >= 0; i--)
                            {
                                res = undoManager.LoadState(i);
                                if (res == true)
                                    break;
                                BBLog.Error(MethodInfo.GetCurrentMethod(), string.Format("Failed loading state {0} from {1}", i, fbProjectSettings.StateList.Count));
                            }
                        }
                        if (res == false && fbProjectSettings.MediaList.Count > 0)
                        {
                            BBLog.Info(MethodInfo.GetCurrentMethod(), "Creating a project with media file");
                            // Earliest by CreationTime. First() cannot throw here because the
                            // branch requires at least one media item.
                            FBMediaItem first = fbProjectSettings.MediaList.OrderBy(x => x.CreationTime).First();
                            res = FBEditorCore.CreateProject(fbProjectSettings.ProjectFolder, fbProjectSettings.GetMediaPathRelative(first.FileName));
                            // The new project becomes the first undo state, and only then is the
                            // media file recorded as in use in the editor state.
                            undoManager.SaveState();
                            undoManager.CurrentEditorState.MediaInUse.Add(new FBMediaInUseItem() { FileName = first.FileName });
                            undoManager.SaveEditorState();
                        }
                        else
                        if (res == false && fbProjectSettings.MediaList.Count == 0)
                        {
                            BBLog.Info(MethodInfo.GetCurrentMethod(), "Creating empty project with default parameters");
                            // Default project of 320x240 at 30/1 fps. The ceiling expression
                            // evaluates to 34.
                            res = FBEditorCore.CreateEmptyProject(fbProjectSettings.ProjectFolder, 320, 240, new Tuple<long, long>(30, 1), (long)Math.Ceiling(1000.0/30.0), iDefaultAudioChannels, iDefaultAudioSampleRate);
                            undoManager.SaveState();
                            undoManager.SaveEditorState();
                        }
                        else
                            res = true;
                    }
                }
                else
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Loading media file");
                    // For a plain media file, the project is rooted at the file's folder and is
                    // given the file name alone.
                    res = this.FBEditorCore.CreateProject(Path.GetDirectoryName(VideoPath), Path.GetFileName(VideoPath));
                }
                // Loading a state or creating a project only changes the engine, so the scene and
                // player wrappers are rebuilt here.
                if (res == true)
                    res = ReopenFBEditorCore();
                else
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed opening video");
            }
            // Managers are created after the lock is released, and only when everything above
            // succeeded.
            if (res == true)
                OpenManagers();
            else
                CloseVideo();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result {0}", res);
            return res;
        }

        /// <summary>
        /// Creates MOManager once per open. CloseVideo clears it, so the next open gets a fresh
        /// one.
        /// </summary>
        private void OpenManagers()
        {
            if (moManager == null)
                moManager = new MOManager(this);
        }
        /// <summary>
        /// Disposes player, scene and project in that order, so objects that depend on others go
        /// first. TFBEditorCore itself stays alive, which lets ReopenFBEditorCore rebuild on the
        /// same engine.
        /// </summary>
        private void CloseFBEditorCore()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (this.FBVideoAudioPlayerCore != null)
                this.FBVideoAudioPlayerCore.Dispose();
            this.FBVideoAudioPlayerCore = null;
            if (this.FBSceneCore != null)
                this.FBSceneCore.Dispose();
            this.FBSceneCore = null;
            if (this.FBProjectCore != null)
                this.FBProjectCore.Dispose();
            this.FBProjectCore = null;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Throws away the current wrappers and fetches Project and TopScene again, then creates a
        /// new player. OpenVideo calls it after opening and UndoRedo calls it after a state load,
        /// because the engine's project may have changed.
        /// </summary>
        private bool ReopenFBEditorCore()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool res = false;
            CloseFBEditorCore();
            this.FBProjectCore = this.FBEditorCore.Project;
            if (this.FBProjectCore != null)
            {
                FBSceneCore = this.FBProjectCore.TopScene;
                if (FBSceneCore != null)
                {
                    res = CreateAudioVideoPlayer();
                }
                else
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed getting scene");
            }
            else
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed getting project");
            BBLog.Info(MethodInfo.GetCurrentMethod(), string.Format("Exit with resut {0}", res));
            return res;
        }

        /// <summary>
        /// Any existing player is disposed before a new one is built on the current scene. Frame
        /// and end-of-play callbacks are hooked only when CanUse reports success. ChangeWidthHeight
        /// also calls this method, because the frame size changes.
        /// </summary>
        public bool CreateAudioVideoPlayer()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool res = false;
            if (FBVideoAudioPlayerCore != null)
            {
                this.FBVideoAudioPlayerCore.Dispose();
                this.FBVideoAudioPlayerCore = null;
            }
            this.FBVideoAudioPlayerCore = new TFBVideoAudioPlayerCore(FBSceneCore, "");
            if (this.FBVideoAudioPlayerCore.CanUse())
            {
                this.FBVideoAudioPlayerCore.OnFrameDisplayed = FBVideoAudioPlayerCore_OnFrameDisplayed;
                this.FBVideoAudioPlayerCore.OnEndOfPlay = FBVideoAudioPlayerCore_OnEndOfPlay;
                res = true;
            }
            else
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed creating FBVideoAudioPlayerCore");
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with %s", res ? "true" : "false");
            return res;
        }

        /// <summary>
        /// Every step checks for null, so the method can be called when nothing is open. OpenVideo
        /// calls it before opening and after a failed open, and Dispose(true) calls it as well.
        /// </summary>
        public void CloseVideo()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            lock (this)
            {
                if (undoManager != null)
                {
                    // Position is read while the player still exists. It must come before
                    // CloseFBEditorCore, because afterwards Position would read 0.
                    undoManager.CurrentEditorState.Position = this.Position;
                    undoManager.SaveEditorState();
                }
                if (fbProjectSettings != null)
                    fbProjectSettings.Save();
                moManager = null;
                undoManager = null;
                fbProjectSettings = null;
                IsFBProject = false;
                // The scene and player wrappers are disposed before the engine that owns their
                // project.
                CloseFBEditorCore();
                if (FBEditorCore != null)
                    FBEditorCore.Dispose();
                FBEditorCore = null;
            }
        
        BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// Writes a new project settings file at projectPath and optionally registers one media
        /// file. It does not open the project, and nothing currently open is touched; OpenVideo
        /// must be called afterwards. A null mediaPath counts as success, while AddMedia returning
        /// null counts as failure.
        /// </summary>
        public bool CreateProject(string projectPath, string mediaPath = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            FBProjectSettings fBProjectSettings = new FBProjectSettings();
            fBProjectSettings.Save(projectPath);
            bool res = mediaPath == null || (fBProjectSettings.AddMedia(mediaPath, true) != null);
            if (res == true)
                res = fBProjectSettings.Save();
            BBLog.Info(MethodInfo.GetCurrentMethod(), string.Format("Exit wit {0}", res));

            return res;
        }

        /// <summary>
        /// Takes an undo snapshot. The playhead goes into the editor state and the engine state is
        /// saved together with the media in use. On success the media list is copied into the
        /// editor state and the project settings are saved. Without an undo manager nothing happens
        /// and false is returned.
        /// </summary>
        public bool CreateUndo()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool res = false;
            lock (this)
            {
                if (undoManager != null)
                {
                    undoManager.CurrentEditorState.Position = this.Position;
                    undoManager.SaveEditorState();
                    res = undoManager.SaveState(moManager?.GetMediaInUse());
                    if (res)
                    {
                        // Each media file name from MOManager is stored as an FBMediaInUseItem, so
                        // the saved editor state lists the media this snapshot uses.
                        undoManager.CurrentEditorState.MediaInUse = moManager.GetMediaInUse().Select(x => new FBMediaInUseItem() { FileName = x }).ToList();
                        undoManager.SaveEditorState();
                    }
                }
                if (res == true && fbProjectSettings != null)
                    res = fbProjectSettings.Save();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), string.Format("Exit wit {0}", res));
            return res;
        }

        /// <summary>
        /// A true value steps back one state and a false value steps forward one. A null value
        /// leaves the index unchanged and reloads the current state. An index outside [0,
        /// StatesCount) does nothing and returns false; for example, undo at state 0 would target
        /// -1.
        /// </summary>
        public bool UndoRedo(bool? undo)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), string.Format("Enter undo {0}", undo));
            bool res = false;
            lock (this)
            {
                if (undoManager != null)
                {
                    int index = undoManager.CurrentStateIndex;
                    if (undo == true)
                        index--;
                    else
                    if (undo == false)
                        index++;
                    if (index >= 0 && index < undoManager.StatesCount)
                    {
                        // When undoing from the newest state, its editor state is saved first, so
                        // returning to it with redo restores the same editor settings.
                        if (undo == true && undoManager.CurrentStateIndex == undoManager.StatesCount - 1)
                            undoManager.SaveEditorState();                     
                        res = undoManager.LoadState(index);
                        // A loaded state replaces the engine's project, so the wrappers and player
                        // are rebuilt. The result of the rebuild does not change the return value.
                        if (res == true)
                            ReopenFBEditorCore();
                    }
                }
                if (res == true && fbProjectSettings != null)
                    res = fbProjectSettings.Save();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), string.Format("Exit wit {0}", res));
            return res;
        }

        /// <summary>
        /// Returns false if nothing is open or playback is already running. With rewind set and the
        /// playhead on or past the last sample, playback restarts from sample 0 instead of starting
        /// at the end.
        /// </summary>
        public bool Play(bool rewind = true)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, rewind = {0}", rewind);
            bool res = false;
            lock (this)
            {
                if (this.FBVideoAudioPlayerCore != null && this.FBSceneCore != null && !IsPlaying)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Main part");
                    if (rewind == true && CurrentSample >= (SamplesCount - 1))
                        FBVideoAudioPlayerCore.SeekAudioSample(0);
                    res = this.FBVideoAudioPlayerCore.Play();
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Returns true only when playback was running and was stopped.
        /// </summary>
        public bool Stop()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool res = false;
            lock (this)
            {
                if (this.FBVideoAudioPlayerCore != null && IsPlaying)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Main part");
                    this.FBVideoAudioPlayerCore.Stop();
                    res = true;
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Clamps the target into [0, SamplesCount - 1] before seeking. For example, -5 becomes 0,
        /// and 5000 on a 1000-sample scene becomes 999. Returns false with no player.
        /// </summary>
        public bool Seek(long sample)
        {
            lock (this)
            {
                if (this.FBVideoAudioPlayerCore != null)
                {
                    return this.FBVideoAudioPlayerCore.SeekAudioSample(Math.Min(SamplesCount-1, Math.Max(0, sample)));
                }
            }
            return false;
        }
        /// <summary>
        /// Wraps the sample index from the player callback in FrameDisplayedEventArgs.
        /// </summary>
        private void FBVideoAudioPlayerCore_OnFrameDisplayed(long i64AudioSampleIndex)
        {            
            FrameDisplayedEventArgs e = new FrameDisplayedEventArgs();
            e.i64AudioSampleIndex = i64AudioSampleIndex;
            OnFrameDisplayed?.Invoke(this, e);
        }

        private void FBVideoAudioPlayerCore_OnEndOfPlay()
        {
            OnEndOfPlay?.Invoke(this, new EventArgs());
        }
        #endregion

        #region Sane/Time functions
        /// <summary>
        /// Length of the top scene in audio samples. All time conversions in this class are based
        /// on this value.
        /// </summary>
        public long SamplesCount
        {
            get
            {
                if (FBSceneCore != null)
                    return FBSceneCore.AudioSamplesNumber;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Seconds per sample; at 44100 Hz this is about 22.7 microseconds.
        /// </summary>
        public double SampleLength
        {
            get
            {
                if (FBSceneCore != null)
                    return 1.0 / FBSceneCore.AudioSampleRate;
                else
                    return 0;
            }
        }
        /// <summary>
        /// Clamps the sample into [0, SamplesCount - 1] and divides by the sample rate. With
        /// addDuration set, one sample is added, which gives the end of that sample instead of its
        /// start. For example, sample 22050 at 44100 Hz gives 0.5 s, or 22051 / 44100 with
        /// addDuration. A sample rate of zero or less returns 0.
        /// </summary>
        public double GetSampleTime(long sample, bool addDuration = false)
        {
            if (FBSceneCore == null)
                return 0;
            sample = Math.Min(SamplesCount-1, Math.Max(0, sample));            
            int samplerate = FBSceneCore.AudioSampleRate;
            if (samplerate <= 0)
                return 0;
            return (sample + (addDuration == true ? 1 : 0)) / ((double)samplerate);
        }
        /// <summary>
        /// Rounds up to a whole sample and clamps to the scene. For example, 0.5 s at 44100 Hz
        /// gives 22050, and 0.50001 s gives 22050.44, which rounds up to 22051.
        /// </summary>
        public long GetSampleByTime(double time)
        {
            if (FBSceneCore == null)
                return 0;          
            long sample = (long)Math.Ceiling((time * FBSceneCore.AudioSampleRate));
            return Math.Max(0, Math.Min(sample, SamplesCount - 1));            
        }

        /// <summary>
        /// Same rounding as GetSampleByTime, but clamped only below at 0, so times past the end map
        /// to samples beyond SamplesCount.
        /// </summary>
        public long GetAnySampleByTime(double time)
        {
            if (FBSceneCore == null)
                return 0;
            long sample = (long)Math.Ceiling((time * FBSceneCore.AudioSampleRate));
            return Math.Max(0, sample);
        }
        #endregion

        #region Commands

        /// <summary>
        /// Stores the dialog in progressDlg, which ProgressCallback and ExecuteCommand both use.
        /// Maximum is 100 to match the percentages that ProgressCallback computes. Null caption or
        /// text becomes an empty string.
        /// </summary>
        void CreateProgressDialog(string Caption, string Text, bool Infinite)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter Caption = {0}", Caption);
                        
            progressDlg = BBCustomControls.BBProgressDialog.Create(
                    new BBCustomControls.BBProgressDialogOptions()
                    {
                        Text = Text != null ? Text : "",
                        Caption = Caption != null ? Caption : "",
                        Maximum = 100,
                        InfiniteProgress = Infinite,
                        HandleCancel = false
                    }
                );
            
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Converts one command's progress into an overall percentage: (CurrentTask + current /
        /// total) / TotalTask * 100. For example, with two progress commands, the second one
        /// (CurrentTask 1) halfway done gives (0.5 + 0.25) * 100 = 75. It reports 100 when
        /// TotalTask or total is zero. It returns false once the dialog's cancel token is set, but
        /// only on calls where the percentage changed.
        /// </summary>
        bool ProgressCallback(long current, long total)
        {            
            int progress = 100;
            if (TotalTask != 0 && total != 0)
            {
                double intask = (double)current / total / TotalTask;
                // Math.Max keeps the value at or above 0 when CurrentTask is still -1.
                progress = (int)((Math.Max(0, (double)(CurrentTask) / TotalTask + intask)) * 100);
            }
            if (progress != progressLast)
            {
                progressLast = progress;
                ProgressEvent?.Invoke(progress, 100);
                if (progressDlg != null)
                {
                    // The dialog is a UI object, so the update is marshalled to the UI thread.
                    // Invoke waits for the update before the cancellation check.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressDlg.Progress = progress;
                    }, DispatcherPriority.Background);
                    return !progressDlg.CancelToken.IsCancellationRequested;
                }
            }
            return true;
        }
        /// <summary>
        /// Runs the commands synchronously with no dialog.
        /// </summary>
        CommandResult ExecuteCommand(params CommandItem[] commands)
        {
            return ExecuteCommand(null, null, false, commands);
        }

        /// <summary>
        /// Runs the commands behind a progress dialog with the given caption and text.
        /// </summary>
        CommandResult ExecuteCommand(string title, string text, params CommandItem[] commands)
        {            
            return ExecuteCommand(title, text, true, commands);
        }

        /// <summary>
        /// Runs the commands in order and stops at the first failure. With a dialog, command 0 runs
        /// on the thread pool and the rest run in its continuation, both off the UI thread.
        /// Meanwhile ShowDialog blocks the caller in a modal loop until the continuation closes the
        /// dialog. The result is written inside the closure and read after ShowDialog returns. Any
        /// exception outside the commands is logged, and the method returns Failed.
        /// </summary>
        CommandResult ExecuteCommand(string title, string text, bool showDialog, params CommandItem[] commands)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, title {0}, showDialog {1}", title, showDialog);
            if (commands.Count() <= 0)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, no commands");
                return CommandResult.Failed;
            }
            try
            {
                progressDlg = null;
                CommandResult res = CommandResult.Failed;
                // For example, the flags [true, false, true] give CurrentTask values of 0, 0 and 1
                // as the commands run, and TotalTask is 2.
                CurrentTask = commands[0].DoProgress ? 0 : -1;
                TotalTask = commands.Where(x => x.DoProgress).Count();
                if (showDialog == true)
                {
                    // The progress bar is indeterminate when no command reports progress.
                    CreateProgressDialog(title, text, !commands.Any(x => x.DoProgress));
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "ExecuteCommand, before task 0");
                    Task.Run(() =>
                    {
                        try
                        {
                            return commands[0].Func();
                        }
                        catch (Exception e)
                        {
                            BBLog.Error(MethodInfo.GetCurrentMethod(), "ExecuteCommand, failed calling async task 0");
                            BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                        }
                        return false;
                    }
                    ).ContinueWith(task =>
                    {
                        // Exceptions are caught inside the task, so Result is always a bool here.
                        res = task.Result ? CommandResult.Success : CommandResult.Failed;
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "ExecuteCommand, after task 0 with res = {0}", res);
                        if (res == CommandResult.Success)
                            for (int i = 1; i < commands.Count(); i++)
                            {
                                if (commands[i].DoProgress)
                                    CurrentTask++;
                                BBLog.Info(MethodInfo.GetCurrentMethod(), "ExecuteCommand, before task {0}", i);
                                try
                                {
                                    res = commands[i].Func() ? CommandResult.Success : CommandResult.Failed;
                                    BBLog.Info(MethodInfo.GetCurrentMethod(), "ExecuteCommand, after task {0} with res = {1}", i, res);
                                }
                                catch (Exception e)
                                {
                                    res = CommandResult.Failed;
                                    BBLog.Error(MethodInfo.GetCurrentMethod(), "ExecuteCommand, failed calling async task {0}", i);
                                    BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                                }
                                if (res == CommandResult.Failed)
                                    break;
                            }

                        // A cancel request turns any outcome into Cancelled.
                        if (progressDlg.CancelToken.IsCancellationRequested)
                            res = CommandResult.Cancelled;
                        // The continuation is not on the UI thread, so the dialog is closed
                        // through the dispatcher.
                        Application.Current.Dispatcher.BeginInvoke(new System.Action(() => progressDlg.Close()), DispatcherPriority.Background);
                    }
                    );
                    // The modal loop keeps the dispatcher running, so the Invoke calls from
                    // ProgressCallback can be processed while the commands work.
                    progressDlg.ShowDialog();
                    // Cleared so that later ProgressCallback calls, such as those from the
                    // synchronous path, do not touch the closed dialog.
                    progressDlg = null;
                }
                else
                {
                    // In the synchronous path, exceptions from a command are not caught per
                    // command. They reach the outer catch, and the method returns Failed.
                    CurrentTask = -1;
                    for (int i = 0; i < commands.Count(); i++)
                    {
                        if (commands[i].DoProgress)
                            CurrentTask++;
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "ExecuteCommand, before task {0}", i);
                        res = commands[i].Func() ? CommandResult.Success : CommandResult.Failed;
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "ExecuteCommand, after task {0} with res = {1}", i, res);
                        if (res == CommandResult.Failed)
                            break;
                    }
                }
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with res = {0}", res);
                return res;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }
            BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false");
            return CommandResult.Failed;
        }

        /// <summary>
        /// Resizes the project and scales each TextImage and Video object's four corners by the
        /// same ratios, truncating to int. For example, going from 1920x1080 to 1280x720, the
        /// corner (960, 540) becomes (640, 360). The player is rebuilt and the view refreshed. This
        /// runs directly, without ExecuteCommand or an undo snapshot, and needs an open project.
        /// </summary>
        public CommandResult ChangeWidthHeight(int width, int height)
        {
            double relX = (double)width / FBProjectCore.Width;
            double relY = (double)height / FBProjectCore.Height;
            FBProjectCore.SetWidthAndHeight(width, height);
            foreach (TFBMovieObjectCore it in FBProjectCore.TopScene.MovieObjects)
            {
                if (it.Type == TFBMovieObjectType.TextImage || it.Type == TFBMovieObjectType.Video)
                {                    
                        it.LeftTop = new Point((int)(relX * it.LeftTop.X), (int)(relY * it.LeftTop.Y));
                        it.RightTop = new Point((int)(relX * it.RightTop.X), (int)(relY * it.RightTop.Y));
                        it.RightBottom = new Point((int)(relX * it.RightBottom.X), (int)(relY * it.RightBottom.Y));
                        it.LeftBottom = new Point((int)(relX * it.LeftBottom.X), (int)(relY * it.LeftBottom.Y));                   
                }
            }
            CreateAudioVideoPlayer();
            Refresh();
            return CommandResult.Success;

        }

        /// <summary>
        /// Rejects reversed ranges and converts both ends with GetSampleByTime; the end sample is
        /// included. For example, 1.0 s to 2.0 s at 44100 Hz gives start 44100 and a count of 88200
        /// - 44100 + 1 = 44101. The work runs behind an indeterminate progress dialog.
        /// </summary>
        public CommandResult Crop(double startPos, double endPos, int[] objectIds)
        {

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (startPos > endPos)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false, invalid selection");
                return CommandResult.Failed;
            }
            long llStartSample = GetSampleByTime(startPos);
            long sampleCount = GetSampleByTime(endPos) - llStartSample + 1;

            CommandResult res = ExecuteCommand(Properties.Resources.Crop, Properties.Resources.Processing_d,
                   new CommandItem() { DoProgress = false, Func = () =>
                   {
                       BBLog.Info(MethodInfo.GetCurrentMethod(), "Crop in async code before FBSceneCore.CropMoviePart {0}, {1}", llStartSample, sampleCount);
                       bool res = FBSceneCore.CropMoviePart(llStartSample, sampleCount, true, objectIds);
                       BBLog.Info(MethodInfo.GetCurrentMethod(), "Crop in async code after FBSceneCore.CropMoviePart with {0}", res);
                       if (!res)
                           BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed FBSceneCore.CropMoviePart");                   
                       return res;
                   }}
                    );
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Same range conversion as Crop, passed to DeleteMoviePart behind an indeterminate
        /// progress dialog.
        /// </summary>
        public CommandResult Delete(double startPos, double endPos, int[] objectIds)
        {

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (startPos > endPos)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false, invalid selection");
                return CommandResult.Failed;
            }
            long llStartSample = GetSampleByTime(startPos);
            long sampleCount = GetSampleByTime(endPos) - llStartSample + 1;
            CommandResult res = ExecuteCommand(Properties.Resources.Crop, Properties.Resources.Processing_d,
                   new CommandItem() { DoProgress = false, Func = () =>
                   {
                       BBLog.Info(MethodInfo.GetCurrentMethod(), "Delete in async code before FBSceneCore.DeleteMoviePart {0}, {1}", llStartSample, sampleCount);
                       bool res = FBSceneCore.DeleteMoviePart(llStartSample, sampleCount, true, objectIds);
                       BBLog.Info(MethodInfo.GetCurrentMethod(), "Delete in async code after FBSceneCore.DeleteMoviePart with {0}", res);
                       if (!res)
                           BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed FBSceneCore.DeleteMoviePart");
                       return res;
                   }}
                    );
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Same range conversion as Crop. The rational speed ratio is passed unchanged to
        /// ChangeSpeedOfMoviePart.
        /// </summary>
        public CommandResult ChangeSpeed(double startPos, double endPos, Tuple<long, long> ratio, int[] objectIds)
        {

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (startPos > endPos)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false, invalid selection");
                return CommandResult.Failed;
            }
            long llStartSample = GetSampleByTime(startPos);
            long sampleCount = GetSampleByTime(endPos) - llStartSample + 1;            
            CommandResult res = ExecuteCommand(Properties.Resources.Change_Speed, Properties.Resources.Processing_d,
                   new CommandItem() { DoProgress = false, Func = () =>
                   {
                       BBLog.Info(MethodInfo.GetCurrentMethod(), "ChangeSpeed in async code before FBSceneCore.ChangeSpeedOfMoviePart {0}, {1}", llStartSample, sampleCount);
                       bool res = FBSceneCore.ChangeSpeedOfMoviePart(llStartSample, sampleCount, ratio, true, objectIds);
                       BBLog.Info(MethodInfo.GetCurrentMethod(), "ChangeSpeed in async code after FBSceneCore.ChangeSpeedOfMoviePart with {0}", res);
                       if (!res)
                           BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed FBSceneCore.ChangeSpeedOfMoviePart");
                       return res;
                   }}
                    );
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }


        /// <summary>
        /// Needs a video encoder; the audio encoder is optional. The export runs as a
        /// progress-reporting command, so ProgressCallback drives a determinate bar. On any result
        /// other than Success, including Cancelled, a partly written file at path is deleted.
        /// </summary>
        public CommandResult ExportMP4(double startPos, double endPos, string path, VideoEditorExportMP4Options options)
        {

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (startPos > endPos)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false, invalid selection");
                return CommandResult.Failed;
            }
            if (options.videoEncoder == null)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false, invalid encoders");
                return CommandResult.Failed;
            }
            long llStartSample = GetSampleByTime(startPos);
            long sampleCount = GetSampleByTime(endPos) - llStartSample + 1;
            CommandResult res = ExecuteCommand(Properties.Resources.Exporting_to_MP4, Properties.Resources.Exporting_to_MP4,
                   new CommandItem() { DoProgress = true, Func = () =>
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "ExportMP4 in async code");
                    // The using block disposes the exporter even when Export throws.
                    using (TFBVideoAudioExporterCore pFBVideoAudioExporterCore = new TFBVideoAudioExporterCore(FBSceneCore))
                    {
                        TFBVideoAudioExportParametersCore pTFBVideoAudioExportParameters = new TFBVideoAudioExportParametersCore();
                        pTFBVideoAudioExportParameters.FBVideoAudioExportType = TFBVideoAudioExportTypeCore.expfile_MP4;
                        pTFBVideoAudioExportParameters.i32VideoTracks = 1;
                        // One video track, with size, frame rate and encoder taken from the
                        // options.
                        pTFBVideoAudioExportParameters.FBVideoEncoderParameters = new TFBVideoEncoderParametersCore[pTFBVideoAudioExportParameters.i32VideoTracks];
                        for (int i = 0; i < pTFBVideoAudioExportParameters.i32VideoTracks; i++)
                        {
                            pTFBVideoAudioExportParameters.FBVideoEncoderParameters[i] = new TFBVideoEncoderParametersCore();
                            pTFBVideoAudioExportParameters.FBVideoEncoderParameters[i].EncoderInfo = options.videoEncoder;
                            pTFBVideoAudioExportParameters.FBVideoEncoderParameters[i].i32VideoWidth = options.Width;
                            pTFBVideoAudioExportParameters.FBVideoEncoderParameters[i].i32VideoHeight = options.Height;
                            pTFBVideoAudioExportParameters.FBVideoEncoderParameters[i].tFPS = options.FPS;
                        }
                        // Audio track fields are filled only when an audio encoder is given.
                        if (options.audioEncoder != null)
                        {

                            pTFBVideoAudioExportParameters.i32AudioTracks = 1;
                            pTFBVideoAudioExportParameters.FBAudioEncoderParameters = new TFBAudioEncoderParametersCore[pTFBVideoAudioExportParameters.i32AudioTracks];

                            for (int i = 0; i < pTFBVideoAudioExportParameters.i32AudioTracks; i++)
                            {
                                pTFBVideoAudioExportParameters.FBAudioEncoderParameters[i] = new TFBAudioEncoderParametersCore();
                                pTFBVideoAudioExportParameters.FBAudioEncoderParameters[i].EncoderInfo = options.audioEncoder;
                            }
                        }
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "ExportMP4 in async code before pFBVideoAudioExporterCore.Export");
                        // The range is the same inclusive sample span as in Crop. ProgressCallback
                        // also returns false here once the user has cancelled in the dialog.
                        bool res = pFBVideoAudioExporterCore.Export(llStartSample, sampleCount, path,
                            pTFBVideoAudioExportParameters,
                            ProgressCallback
                               );

                        BBLog.Info(MethodInfo.GetCurrentMethod(), "ExportMP4 in async code after pFBVideoAudioExporterCore.Export with {0}", res);
                        if (!res)
                            BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed pFBVideoAudioExporterCore.Export");
                        return res;
                    }
                }
                   }
                    );
            if (res != CommandResult.Success)
            {
                // Deletion errors are ignored, so a locked file does not hide the export result.
                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch { }
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        #endregion
    }
}
