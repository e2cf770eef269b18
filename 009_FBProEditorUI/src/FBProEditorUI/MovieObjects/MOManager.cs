/*
 * Keeps the editor's movie objects, both those grouped into ordered tracks and the global ones
 * outside any track, and offers lookups, depth numbering and clearing over them. Media generators
 * are shared per generator type and media unique name and are reference-counted, so GetGenerator
 * calls must be paired with ReleaseGenerator. Construction stores the editor references, creates
 * both lists and runs Init, whose steps run in a fixed order starting with mode-specific
 * preprocessing. The initial-video preprocessing turns a recording's scene objects into
 * EditorState tracks, using the recording metadata to place webcam, microphone, PC audio and
 * cursor objects, then saves undo state.
 */
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBProEditorUI.Data;
using FBUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace FBProEditorUI.MovieObjects
{
    public partial class MOManager
    {
        /// <summary>
        /// Set only by the constructor; the properties below use null propagation, so they give
        /// null rather than throwing while EditorCore is null.
        /// </summary>
        public VideoEditorCore EditorCore { get; private set; }
        public FBUtils.FBEditorState EditorState => EditorCore?.EditorState;
        public TFBEditorCore FBEditorCore => EditorCore?.FBEditorCore;
        public TFBProjectCore FBProjectCore => EditorCore?.FBProjectCore;
        public TSegmentsManager SegmentsManager => EditorCore?.SegmentsManager;
        public TFBVideoAudioPlayerCore FBVideoAudioPlayerCore => EditorCore?.FBVideoAudioPlayerCore;

        /// <summary>
        /// Created in the constructor. UpdateObjectsDepth walks this list from the last track to
        /// the first.
        /// </summary>
        protected List<MovieObjectTrack> _Tracks;
        public IEnumerable<MovieObjectTrack> Tracks => _Tracks;
        public int TracksCount => _Tracks.Count;
        /// <summary>
        /// Out-of-range indexes give null instead of throwing; with three tracks, index 3 or -1
        /// returns null.
        /// </summary>
        public MovieObjectTrack GetTrack(int index)
        {
            if (index < 0 || index >= TracksCount)
                return null;

            return _Tracks[index];
        }
        /// <summary>
        /// Gives -1 when the track is not in the list.
        /// </summary>
        public int GetTrackIndex(MovieObjectTrack track)
        {
            return _Tracks.IndexOf(track);
        }
        
        protected List<MovieObject> _GlobalObjects;
        public IEnumerable<MovieObject> GlobalObjects => _GlobalObjects;

        /// <summary>
        /// Global objects come first, then every track's objects in track order; Union drops
        /// duplicates, so an object found twice is listed once.
        /// </summary>
        public IEnumerable<MovieObject> AllObjects => _GlobalObjects?.Union(_Tracks?.SelectMany(x => x.Objects));
        public IEnumerable<MovieObject> TracksObjects => _Tracks?.SelectMany(x => x.Objects);
        /// <summary>
        /// Lazy iterator. Top-level objects are skipped only when their exact runtime type is in
        /// exceptTypes, because GetType is compared and subclasses are not matched; each remaining
        /// object then yields its own GetAllObjects&lt;T&gt; results. A null exceptTypes excludes
        /// nothing.
        /// </summary>
        public IEnumerable<T> GetAllObjects<T>(IEnumerable<Type> exceptTypes = null) where T : MovieObject
        {
            if (exceptTypes == null)
                exceptTypes = new Type[] { };

            foreach(var obj in AllObjects.Where(x=>!exceptTypes.Contains(x.GetType())))
            {
                foreach (var result in obj.GetAllObjects<T>())
                    yield return result;
            }
        }

        /// <summary>
        /// With no objects both properties are false; IsAudioOnly needs at least one audio object
        /// and no visual object.
        /// </summary>
        public bool HasAudio => AllObjects.Any(x => x.HasAudioTrack);
        public bool IsAudioOnly => !AllObjects.Any(x => x.IsVisual) && HasAudio;
        
        /// <summary>
        /// For each generator type, maps a media unique name to the one generator instance shared
        /// by all objects using that media.
        /// </summary>
        protected Dictionary<Type, Dictionary<string, MediaGenerator>> generators = new Dictionary<Type, Dictionary<string, MediaGenerator>>();

        /// <summary>
        /// Creates the per-type dictionary the first time that type is requested, so callers always
        /// get a dictionary.
        /// </summary>
        private Dictionary<string, MediaGenerator> GetGeneratorsList<T>()
        {
            if (!generators.ContainsKey(typeof(T)))
                generators[typeof(T)] = new Dictionary<string, MediaGenerator>();
            return generators[typeof(T)];
        }
        /// <summary>
        /// Reuses the generator already registered under the object's MediaUniqueName, or creates
        /// one through a constructor taking (MOManager, MediaName, MediaTrackId); T must have such
        /// a constructor or Activator throws. Every call adds a reference for obj, even when the
        /// generator is reused.
        /// </summary>
        public T GetGenerator<T>(MovieObject obj) where T : MediaGenerator
        {
            var gens = GetGeneratorsList<T>();

            T gen;
            if (gens.ContainsKey(obj.MediaUniqueName))
                gen = gens[obj.MediaUniqueName] as T;
            else
            {
                gen = Activator.CreateInstance(typeof(T), this, obj.MediaName, obj.MediaTrackId) as T;
                gens[obj.MediaUniqueName] = gen;
            }

            gen.AddRef(obj);
            return gen;
        }
        /// <summary>
        /// T must be the same type used in GetGenerator, since it selects the dictionary. The entry
        /// is dropped only when RemoveRef returns true; an unknown media name does nothing.
        /// </summary>
        public void ReleaseGenerator<T>(MovieObject obj)
        {
            var gens = GetGeneratorsList<T>();
            if (gens.ContainsKey(obj.MediaUniqueName) && gens[obj.MediaUniqueName].RemoveRef(obj))
                gens.Remove(obj.MediaUniqueName);
        }

        private App app => (App)Application.Current;
        public MainWindow mainWindow { get; private set; }
        public MainParams MainParams { get; private set; }
        public List<EditObjectElement> EditElements { get; private set; } = new List<EditObjectElement>();
        private List<EditObjectElement> prevEditData = new List<EditObjectElement>();

        #region Init

        /// <summary>
        /// The lists are created before Init because Init's steps work on them.
        /// </summary>
        public MOManager(VideoEditorCore editorCore, MainWindow mainWindow, MainParams mainParams, MOManagerInitMode mode = MOManagerInitMode.Normal) 
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            EditorCore = editorCore;
            this.mainWindow = mainWindow;
            MainParams = mainParams;
            
            _Tracks = new List<MovieObjectTrack>();
            _GlobalObjects = new List<MovieObject>();

            Init(mode);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        ~MOManager()
        {
            Close();
        }

        /// <summary>
        /// The steps run in this order: mode-specific preprocessing of EditorState first, then
        /// loading, invalidation and property updates, source file names, and the size check.
        /// </summary>
        public void Init(MOManagerInitMode mode = MOManagerInitMode.Normal)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            PreprocessTracks(mode);
            LoadTracks();
            InvalidateMovieObjects();
            UpdateMovieObjectsProperties(mode);
            
            UpdateSourceFilenames();

            CheckMaxWidthHeight();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Set by ClearTracks for its whole run so that UpdateObjectsDepth returns at once while
        /// objects are being detached.
        /// </summary>
        private bool disableUpdateObjectsDepth;
        /// <summary>
        /// Valid indexes are 0 to TracksCount; List.Insert throws outside that range. Depths are
        /// renumbered because track order decides them.
        /// </summary>
        public MovieObjectTrack InsertNewTrack(int index)
        {
            var track = new MovieObjectTrack(this);
            _Tracks.Insert(index, track);

            UpdateObjectsDepth();

            return track;
        }

        /// <summary>
        /// Starting from StartDepth, each object advances currDepth through the ref parameter.
        /// Tracks are numbered from the last to the first and, within a track, by StartTime. Global
        /// objects are numbered after all track objects. With two tracks, track 1's objects are
        /// numbered first and track 0's objects follow them.
        /// </summary>
        public void UpdateObjectsDepth()
        {
            if (disableUpdateObjectsDepth)
                return;

            int currDepth = StartDepth;

            for (var i = TracksCount - 1; i >= 0; --i)
            {
                var ordered = _Tracks[i].Objects.OrderBy(x => x.StartTime);
                foreach (var obj in ordered)
                    obj.UpdateDepth(ref currDepth);
            }

            foreach (var obj in _GlobalObjects)
                obj.UpdateDepth(ref currDepth);
        }

        /// <summary>
        /// Takes a snapshot array before clearing so the lists are not changed during the loop.
        /// Each object stops cache generation, closes its cache and is detached from its track
        /// before both lists are emptied.
        /// </summary>
        public void ClearTracks()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            disableUpdateObjectsDepth = true;

            var objects = AllObjects?.ToArray();
            if (objects != null)
            {
                foreach (var o in objects)
                {
                    o.StopGenerateCache();
                    o.CloseCache();
                    o.MOTrack = null;
                }
            }

            _Tracks?.Clear();
            _GlobalObjects?.Clear();

            disableUpdateObjectsDepth = false;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Modes other than the two listed leave EditorState as it is.
        /// </summary>
        private void PreprocessTracks(MOManagerInitMode mode)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, mode: {0}", mode);

            switch (mode)
            {
                case MOManagerInitMode.ProcessInitialVideo:
                    PreprocessInitialVideo();
                    break;
                case MOManagerInitMode.ProcessFBv5Project:
                    PreprocessFBv5Project();
                    break;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Reads the media information through the editor's media reader provider; the metadata may
        /// be null, and the exit log records whether it was found.
        /// </summary>
        private FBMediaInfoCore.TFBMetaData GetMetaData(string mediaPath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, mediaPath: {0}", mediaPath);

            var media = FBMediaInfoCore.TFBMediaInformationCore.ReadMediaInformation(mediaPath, EditorCore.MediaReaderProvider);
            var result = media.GetFBMetaData();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result != null);

            return result;
        }

        /// <summary>
        /// Compared against the numeric value of an object's Type to choose the objects handed to
        /// PreprocessCursorTrack.
        /// </summary>
        private const int CursorObjectType = 135;

        private void PreprocessInitialVideo()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var movieObject = EditorCore.FBSceneCore.MovieObjects.FirstOrDefault(x =>
                x.Type == TFBMovieObjectType.Video ||
                x.Type == TFBMovieObjectType.Audio);

            // The metadata comes from the first file of the first video or audio object. When the
            // metadata has no webcam track IDs, webcamId is -1.
            var metadata = GetMetaData(EditorCore.fbProjectSettings.GetMediaPath(Path.GetFileName(movieObject.FilenamesRelative[0])));
            var webcamId = metadata?.WebCamTrackIds?.Length > 0 ? metadata.WebCamTrackIds[0] : -1;

            // Candidates for the main and webcam videos are video objects that are neither the
            // screen-under-webcam track nor the area-under-cursor track.
            var others = EditorCore.FBSceneCore.MovieObjects.Where(x =>
                x.Type == TFBMovieObjectType.Video &&
                    x.MediaTrackId != metadata?.ScreenUnderWebCamTrackId &&
                    x.MediaTrackId != metadata?.AreaUnderMouseCursorTrackId).ToArray();
            
            var mainVideoObj = others.FirstOrDefault(x => x.MediaTrackId != webcamId);
            var webcamObj = others.FirstOrDefault(x => x.MediaTrackId == webcamId);

            // True when a webcam video exists and no capture-track metadata entry is marked
            // invisible; it is also true when that list is missing.
            var hasEmptyWebCamTrackVisible = webcamObj != null && !(metadata?.VideoCaptureTrackMetadataCore?.Any(x => !x.Visible) ?? false);
            var createMainVisualObj = true;
            // Without a non-webcam video, the webcam video becomes the main video and no separate
            // main visual object is made.
            if (mainVideoObj == null)
            {
                mainVideoObj = webcamObj;
                webcamObj = null;
                createMainVisualObj = false;
            }
            var createWebCam = createMainVisualObj || hasEmptyWebCamTrackVisible;

            FBUtils.FBMovieObject webcamElem = null;
            // Every scene object except the main video, with webcam-track videos placed first.
            // webcamElem is therefore set before any audio is processed.
            var mainMedia = EditorCore.FBSceneCore.MovieObjects.Where(x => x.Id != (mainVideoObj?.Id ?? -1)).OrderBy(x => (x.Type == TFBMovieObjectType.Video && x.MediaTrackId == webcamId) ? 0 : 1).ToArray();
            var hasWebCamOtherTracks = mainMedia.Any(x => x.Type == TFBMovieObjectType.Audio && x.MediaTrackId == metadata?.AudioMicTrackId);
            var hasPCOtherTracks = mainMedia.Any(x => x.Type == TFBMovieObjectType.Audio && x.MediaTrackId == metadata?.AudioPCSoundsTrackId);

            if (mainVideoObj != null || mainMedia.Length > 0)
            {
                var videoTrackIndex = -1;
                var webcamTrackIndex = -1;
                FBUtils.FBMovieObject videoElem = null;

                // The main video becomes a track with one element per non-empty segment, inserted
                // at the front. videoTrackIndex stores Count - 1 at that moment, which is the
                // number of tracks after it; later tracks inserted before it keep that number
                // valid.
                if (mainVideoObj != null)
                {
                    if (mainVideoObj.MediaTrackId == webcamId)
                        PreprocessWebcamMetadata(mainVideoObj, metadata);

                    var track = new FBUtils.FBTrack();
                    foreach (var segment in mainVideoObj.Segments.Where(x => !x.Empty))
                    {
                        var elem = new FBUtils.FBMovieObject();
                        elem.Id = mainVideoObj.Id;
                        elem.SegmentId = segment.Id;
                        track.Items.Add(elem);
                    }
                    if (track.Items.Count > 0)
                    {
                        videoElem = track.Items[0];
                        EditorState.Tracks.Insert(0, track);

                        videoTrackIndex = EditorState.Tracks.Count - 1;
                        if (mainVideoObj.MediaTrackId == webcamId)
                            webcamTrackIndex = videoTrackIndex;
                    }
                }

                // Becomes true after the first object of CursorObjectType, so only that first one
                // joins the current element's siblings through the first clause below.
                var addedWebcam = false;
                foreach (var mediaObj in mainMedia)
                {
                    var isAudioMic = mediaObj.Type == TFBMovieObjectType.Audio && mediaObj.MediaTrackId == metadata?.AudioMicTrackId;
                    var isAudioPC = mediaObj.Type == TFBMovieObjectType.Audio && mediaObj.MediaTrackId == metadata?.AudioPCSoundsTrackId;
                    var isAudioText = mediaObj.Type == TFBMovieObjectType.Audio && !isAudioMic && !isAudioPC;
                    var isTextObj = (int)mediaObj.Type == CursorObjectType;
                    var isWebCamObj = mediaObj.Type == TFBMovieObjectType.Video && mediaObj.MediaTrackId == webcamId;
                    var isScreenUnderWebCamObj = mediaObj.Type == TFBMovieObjectType.Video && mediaObj.MediaTrackId == metadata?.ScreenUnderWebCamTrackId;
                    var isAreaUnderMouseCursorObj = mediaObj.Type == TFBMovieObjectType.Video && mediaObj.MediaTrackId == metadata?.AreaUnderMouseCursorTrackId;

                    // addNewElem decides whether this object's segments become siblings of curElem
                    // instead of a new track. When a webcam is used, microphone audio joins the
                    // webcam element when the webcam track is visible, and PC audio joins the main
                    // element when a main visual object exists or there is no microphone.
                    var addNewElem = (!addedWebcam && isTextObj) || isScreenUnderWebCamObj || isAreaUnderMouseCursorObj;
                    var curElem = videoElem;
                    if (createWebCam)
                    {
                        if (isAudioMic)
                        {
                            if (hasEmptyWebCamTrackVisible && webcamElem != null)
                            {
                                addNewElem = true;
                                curElem = webcamElem;
                            }
                            else if (!createMainVisualObj || !hasPCOtherTracks)
                                addNewElem = true;
                        }
                        if (isAudioPC)
                        {
                            if (createMainVisualObj || !hasWebCamOtherTracks)
                                addNewElem = true;
                        }
                        if (isAudioText)
                        {
                            if (hasEmptyWebCamTrackVisible || !hasWebCamOtherTracks)
                            {
                                if (!hasPCOtherTracks)
                                    addNewElem = true;
                            }
                        }
                    }

                    // Per-kind preprocessing of the scene object runs before its segment elements
                    // are built.
                    if (isTextObj)
                        PreprocessCursorTrack(mediaObj, metadata);
                    if (isWebCamObj)
                        PreprocessWebcamMetadata(mediaObj, metadata);
                    if (isAreaUnderMouseCursorObj)
                        PreprocessChildVideo(mediaObj, MovieObjectUISubType.VideoAreaUnderMouseCursor);
                    if (isScreenUnderWebCamObj)
                        PreprocessChildVideo(mediaObj, MovieObjectUISubType.VideoScreenUnderWebcam);

                    var elems = new List<FBUtils.FBMovieObject>();
                    foreach (var segment in mediaObj.Segments.Where(x => !x.Empty))
                    {
                        var elem = new FBUtils.FBMovieObject();
                        elem.Id = mediaObj.Id;
                        elem.SegmentId = segment.Id;
                        elems.Add(elem);
                    }

                    // Only the first element of the webcam video is kept, as the target for
                    // microphone audio.
                    if (isWebCamObj && elems.Count > 0)
                    {
                        webcamElem = elems[0];
                    }

                    // When there is no main video element, even objects marked for merging get
                    // their own track.
                    if (curElem != null && addNewElem)
                        curElem.Siblings.AddRange(elems);
                    else
                    {
                        // New tracks go to the front by default. Example: the main video is added
                        // to an empty list (Count 1, videoTrackIndex 0) and the webcam is inserted
                        // before it (Count 2, webcamTrackIndex 1); microphone audio then goes to
                        // index 2 - 1 = 1, between the webcam and the main video.
                        var index = 0;
                        if (isAudioMic || isAudioPC || isAudioText)
                        {
                            if (isAudioMic)
                            {
                                if (webcamTrackIndex >= 0)
                                    index = EditorState.Tracks.Count - webcamTrackIndex;
                                else if (videoTrackIndex >= 0)
                                    index = EditorState.Tracks.Count - videoTrackIndex;
                            }
                            else if (videoTrackIndex >= 0)
                                index = EditorState.Tracks.Count - videoTrackIndex;
                        }

                        var track = new FBUtils.FBTrack();
                        track.Items.AddRange(elems);

                        EditorState.Tracks.Insert(index, track);
                        // A webcam track that does not have exactly one element turns off
                        // hasEmptyWebCamTrackVisible, so later microphone audio no longer joins
                        // webcamElem.
                        if (isWebCamObj)
                        {
                            if (elems.Count != 1)
                                hasEmptyWebCamTrackVisible = false;
                            webcamTrackIndex = EditorState.Tracks.Count - 1;
                        }
                    }

                    addedWebcam |= isTextObj;
                }
            }

            // Undo state and editor state are saved even when no track was added.
            var desc = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod());
            EditorCore.UndoManager.SaveState(desc);

            EditorCore.UndoManager.SaveEditorState(false);
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// An MOCursor is built only when highlighting or click display is on. Each color is
        /// converted from ARGB and stored only for the feature that is enabled, and the same cursor
        /// settings are saved into every non-empty segment. Without metadata only a warning is
        /// logged.
        /// </summary>
        private void PreprocessCursorTrack(FBEditorCore.TFBMovieObjectCore obj, FBMediaInfoCore.TFBMetaData data)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (data != null)
            {
                if (data.EditorHighlightMouseCursor || data.EditorShowMouseCursorClicks)
                {
                    var mo = new MOCursor();
                    mo.ShowHighlight = data.EditorHighlightMouseCursor;
                    if (data.EditorHighlightMouseCursor)
                        mo.HighlightColorStored = FBThirdPartyToolkit.BBColor.ColorFromARGB(data.EditorHighlightMouseCursorColor).ToString();
                    mo.HightlightClicks = data.EditorShowMouseCursorClicks;
                    if (data.EditorShowMouseCursorClicks)
                        mo.ClicksColorStored = FBThirdPartyToolkit.BBColor.ColorFromARGB(data.EditorShowMouseCursorClicksColor).ToString();

                    foreach (var segment in obj.Segments.Where(x => !x.Empty))
                        MovieObject.SaveMOBase(segment, mo);
                }
            }
            else
                BBLog.Warning(MethodBase.GetCurrentMethod(), "No FB media data");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion
    }
}
