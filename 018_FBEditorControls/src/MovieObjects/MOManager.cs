/*
 * Keeps a list of MovieObject wrappers, one per core movie object of the current scene, and routes
 * adds, deletes, splits, segment moves and depth changes through it. LoadObjects rebuilds the list
 * from FBMovieObjectsList, and the mutating calls then refresh shared derived state: ResetCache
 * drops the per-sample visibility query, and RecalcTimelineLevels reassigns timeline rows. Hit
 * testing runs through ObjectsAtTime into ObjectAtPoint and picks the enabled object with the
 * highest Depth. Editing attaches one MOBaseControl to a panel at a time. StartEditObject disables
 * the object in its core while the overlay exists, and StopEditObject writes the corners back and
 * re-enables it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using BBLogLibraryCore;
using FBEditorCore;
using FBMediaInfoCore;
using FBUtils;

namespace FBEditorControls.MovieObjects
{
    public class MOManager
    {
        public VideoEditorCore EditorCore { get; private set; }
        /// <summary>
        /// These scene-level accessors return null instead of throwing when EditorCore is null, so
        /// each one can be read before a core is attached.
        /// </summary>
        public TFBEditorCore FBEditorCore { get { return (EditorCore == null ? null : EditorCore.FBEditorCore); } }
        public TFBProjectCore FBProjectCore { get { return (EditorCore == null ? null : EditorCore.FBProjectCore); } }
        public TFBSceneCore FBSceneCore { get { return (EditorCore == null ? null : EditorCore.FBSceneCore); } }
        public TFBVideoAudioPlayerCore FBVideoAudioPlayerCore { get { return (EditorCore == null ? null : EditorCore.FBVideoAudioPlayerCore); } }
        /// <summary>
        /// LoadObjects enumerates this list directly, so a scene core must exist whenever the list
        /// is loaded.
        /// </summary>
        public TFBMovieObjectsListCore FBMovieObjectsList { get { return (FBSceneCore == null ? null : FBSceneCore.MovieObjects); } }

        public List<MovieObject> Objects { get; private set; }
        /// <summary>
        /// Equals the number of objects after RecalcTimelineLevels, because every object gets a row
        /// of its own.
        /// </summary>
        public int TimelineLevels { get; private set; }
        
        /// <summary>
        /// Returns the live Objects list itself with no filtering, so callers see later adds and
        /// removes.
        /// </summary>
        public IEnumerable<MovieObject> ObjectsVisibleAtTimeline { get { return Objects; } }

        /// <summary>
        /// Next Depth value to give a newly added object. ChangeDepth renumbers all objects and
        /// leaves this at the object count, so a new object lands above every existing one.
        /// </summary>
        private int globalDepth = 0;

        /// <summary>
        /// Sample number of the last ObjectsAtTime query. Together with a null lastObjectsAtTime,
        /// the value -1 means nothing is cached.
        /// </summary>
        private long lastSample = -1;
        /// <summary>
        /// Holds a deferred LINQ query rather than a snapshot, so enumerating it re-reads Objects
        /// and visibility each time; only the sample key is cached.
        /// </summary>
        private IEnumerable<MovieObject> lastObjectsAtTime = null;

        public static readonly double DefaultObjectDuration = 3;
        
        /// <summary>
        /// The list is loaded straight away, so editorCore must already expose a scene with its
        /// movie-object list.
        /// </summary>
        public MOManager(VideoEditorCore editorCore)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            EditorCore = editorCore;
            Objects = new List<MovieObject>();
            LoadObjects();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void LoadObjects()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // The edit state is dropped first, because the edit overlay belongs to wrappers that
            // are about to be discarded. The control is detached from its parent, which is
            // expected to be a Panel.
            EditObject = null;
            if (EditControl != null)
            {
                (EditControl.Parent as Panel).Children.Remove(EditControl);
            }
            EditControl = null;
            Objects.Clear();
            // Wrappers are created in the order of the core list, which RecalcTimelineLevels then
            // reorders into rows.
            foreach (TFBMovieObjectCore obj in FBMovieObjectsList)
            {
                //voláme konštruktor MovieObject a vytvárame zoznam objektov.
                MovieObject mo = new MovieObject(this, obj);
                //ukladáme zoznam.
                Objects.Add(mo);
            }
            RecalcTimelineLevels();
            RecalcObjectDepth();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Empties only the wrapper list. The scene's core objects, TimelineLevels and any edit in
        /// progress are left as they are.
        /// </summary>
        public void ClearObjects()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            Objects.Clear();
            ResetCache();
            globalDepth = 0;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public IEnumerable<MovieObject> ObjectsAtTime(double pos)
        {
            // Time is mapped to a sample first, so all positions inside the same sample share one
            // cached query.
            long sample = EditorCore.GetSampleByTime(pos);
            if (lastObjectsAtTime == null || sample != lastSample)
            {
                // Ordered topmost first: visible objects with depths 0, 2 and 1 come out in the
                // order 2, 1, 0.
                lastObjectsAtTime = Objects.Where(x => x.IsVisibleAtSample(sample)).OrderByDescending(x => x.moCore.Depth);
                lastSample = sample;
            }
            return lastObjectsAtTime;
        }
        
        /// <summary>
        /// Returns the topmost enabled visual object whose shape contains pnt at time pos, and sets
        /// segment from GetSegmentByTime. When nothing matches, it returns null and segment stays
        /// -1.
        /// </summary>
        public MovieObject ObjectAtPoint(double pos, Point pnt, out int segment)
        {
            segment = -1;
            var objs = ObjectsAtTime(pos);
            if (objs != null)
            {
                foreach (MovieObject mo in objs)
                {
                    // Objects under edit have Enabled set to false, so the overlay's own object is
                    // skipped here.
                    if (mo.moCore.Enabled && mo.moVisualBase != null && mo.moVisualBase.Contains(pnt))
                    {
                        segment = mo.GetSegmentByTime(pos);
                        return mo;
                    }
                }
            }
            return null;
        }

        public MOBaseControl CreateMObjectControl(MOVisualBase obj)
        {
            MOBaseControl mo = null;
            // Only Video and TextImage get an edit control; any other type yields null, which
            // StartEditObject reports as a failure.
            switch (obj.MOType)
            {
                case TFBMovieObjectType.Video:
                    mo = new MOVideoControl();
                    break;
                case TFBMovieObjectType.TextImage:
                    mo = new MOImageControl();
                    break;
            }
            if (mo != null)
            {
                // The control takes the visual's properties first and then applies its defaults.
                mo.SetProperties(obj);
                mo.UpdateDefaultSettings();
            }
            return mo;
        }

        /// <summary>
        /// Grows the project's duration and, for video and images, its frame size until the new
        /// media fits. It then inserts the media into the scene core and wraps the result. An
        /// unknown track type, or a failed insert, returns null and leaves Objects unchanged.
        /// </summary>
        public MovieObject AddMediaTrack(double pos, double duration, FBMediaItem mediaItem,
                                              TMediaTrackInfoCore trackInfo, int trackIndex)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), string.Format("Enter pos: {0}, duration: {1}, fileName: {2}, trackType: {3}, trackIndex: {4}",
                pos, duration, mediaItem.FileName, trackInfo.mttType, trackIndex));
            MovieObject ret = null;

            string rpath = EditorCore.fbProjectSettings.GetMediaPathRelative(mediaItem.FileName);
            long smpl = EditorCore.GetSampleByTime(pos);
            TFBMovieObjectCore mo = null;
            bool success = false;
            switch (trackInfo.mttType)
            {
                case TMediaTrackTypeCore.mttVideo:
                    // The track length is a rational number of seconds, Item1 over Item2. For
                    // example, at pos 10 a length of 900/30 gives an end of 40; if VideoDuration
                    // is 35, the duration is set to 40000 ms.
                    double posVideo = pos + ((double)trackInfo.tTrackLengthSecs.Item1 / trackInfo.tTrackLengthSecs.Item2);
                    if (EditorCore.VideoDuration < posVideo)
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), string.Format("EditorCore.VideoDuration {0}, pos + video track length: {1}",
                            EditorCore.VideoDuration, posVideo));
                        FBProjectCore.SetDuration((long)(1000 * posVideo));
                    }
                    if (EditorCore.VideoWidth < trackInfo.Video.i32Width ||
                        EditorCore.VideoHeight < trackInfo.Video.i32Height)
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), string.Format("EditorCore.VideoWidth {0}, trackInfo.Video.i32Width: {1}, EditorCore.VideoHeight {2}, trackInfo.Video.i32Height: {3}",
                        EditorCore.VideoWidth, trackInfo.Video.i32Width, EditorCore.VideoHeight, trackInfo.Video.i32Height));
                        // The size grows per axis: a 1920x800 project and a 1280x1080 track give
                        // 1920x1080. A project is never shrunk here.
                        int w = Math.Max(EditorCore.VideoWidth, trackInfo.Video.i32Width);
                        int h = Math.Max(EditorCore.VideoHeight, trackInfo.Video.i32Height);
                        FBProjectCore.SetWidthAndHeight(w, h);
                    }
                    success = FBSceneCore.InsertVideoTrack(smpl, rpath, trackIndex, ref mo);
                    break;

                case TMediaTrackTypeCore.mttAudio:
                    // Audio only extends the duration; the frame size is not touched.
                    double posAudio = pos + ((double)trackInfo.tTrackLengthSecs.Item1 / trackInfo.tTrackLengthSecs.Item2);
                    if (EditorCore.VideoDuration < posAudio)
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), string.Format("EditorCore.VideoDuration {0}, pos + video track length: {1}",
                                                                               EditorCore.VideoDuration, posAudio));
                        FBProjectCore.SetDuration((long)(1000 * posAudio));
                    }
                    success = FBSceneCore.InsertAudioTrack(smpl, rpath, trackIndex, ref mo);
                    break;

                case TMediaTrackTypeCore.mttImage:
                    // A still image has no length of its own, so its end comes from the duration
                    // the caller passes in.
                    double posImage = pos + duration;
                    if (EditorCore.VideoDuration < posImage)
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), string.Format("EditorCore.VideoDuration {0}, pos + video track length: {1}",
                            EditorCore.VideoDuration, posImage));
                        FBProjectCore.SetDuration((long)(1000 * posImage));
                    }
                    long ll;
                    if (EditorCore.VideoWidth < trackInfo.Video.i32Width ||
                        EditorCore.VideoHeight < trackInfo.Video.i32Height)
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), string.Format("EditorCore.VideoWidth {0}, trackInfo.Video.i32Width: {1}, EditorCore.VideoHeight {2}, trackInfo.Video.i32Height: {3}",
                       EditorCore.VideoWidth, trackInfo.Video.i32Width, EditorCore.VideoHeight, trackInfo.Video.i32Height));
                        int w = Math.Max(EditorCore.VideoWidth, trackInfo.Video.i32Width);
                        int h = Math.Max(EditorCore.VideoHeight, trackInfo.Video.i32Height);
                        FBProjectCore.SetWidthAndHeight(w, h);
                    }
                    var sample2 = EditorCore.GetAnySampleByTime(posImage);
                    // The image's length in samples is the end sample minus the start sample, both
                    // derived from seconds through EditorCore.
                    ll = sample2 - smpl;
                    success = FBSceneCore.InsertImageFile(smpl, ll, rpath, ref mo);
                    break;
            }
            if (success && mo != null)
            {
                ret = new MovieObject(this, mo);
                // The next global depth places the new object above all existing ones.
                ret.moCore.Depth = globalDepth++;
                Objects.Add(ret);
                // The cached visibility query and the row layout must both be rebuilt, because the
                // new object may be visible at the cached sample.
                ResetCache();
                RecalcTimelineLevels();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), string.Format("Exit with {0}", ret != null));
            return ret;
        }

        /// <summary>
        /// The core deletion runs first, and the wrapper is removed only when it succeeds, so
        /// Objects keeps matching the scene. On failure the list is untouched and false is
        /// returned.
        /// </summary>
        public bool DeleteMovieObject(MovieObject obj)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool ok = obj.Delete();
            if (ok)
            {
                Objects.Remove(obj);
                RecalcObjectDepth();
                RecalcTimelineLevels();
                ResetCache();
            }
            else
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed obj.Delete");
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", ok);
            return ok;
        }

        /// <summary>
        /// The segment is marked empty instead of being removed, so the object stays in Objects and
        /// its timeline row is unchanged. Only the cache is reset.
        /// </summary>
        public bool DeleteMovieObjectSegment(MovieObject obj, int segmentId)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool ok = obj.SetSegmentEmpty(obj.GetSegmentIndexById(segmentId), true);
            if (ok)
            {
                ResetCache();
            }
            else
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed obj.SetSegmentEmpty");
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", ok);
            return ok;
        }

        /// <summary>
        /// segmentId is converted to an index before the call. A null obj changes nothing and
        /// returns false.
        /// </summary>
        public bool SetMOSegmentPositionAndDuration(MovieObject obj, int segmentId, double position, double duration, bool changeMediaPosition)
        {
            bool ret = false;
            if (obj != null)
            {
                obj.SetSegmentPositionAndDuration(obj.GetSegmentIndexById(segmentId), position, duration, changeMediaPosition);
                ret = true;
                if (ret)
                {
                    ResetCache();
                    RecalcTimelineLevels();
                }
            }
            return ret;
        }
        
        /// <summary>
        /// The cache and the timeline rows are refreshed only when the split reports success.
        /// </summary>
        public bool SplitMovieObject(MovieObject obj, double position)
        {
            bool ret = false;
            if (obj != null)
            {
                ret = obj.Split(position);
                if (ret)
                {
                    ResetCache();
                    RecalcTimelineLevels();
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Sorts Video objects first with key 0, fbmotFBStitchImages with key 1 and all other types
        /// by their enum value, then breaks ties by Id. Each object's row is its position in that
        /// order; for example, two Video objects with Ids 7 and 3 get rows 0 and 1 for Ids 3 and 7.
        /// </summary>
        public void RecalcTimelineLevels()
        {
            var items = Objects.OrderBy(x => x.MOType == TFBMovieObjectType.Video ? 0 :
                                            (x.MOType == TFBMovieObjectType.fbmotFBStitchImages ? 1 : (int)x.MOType)).
                                ThenBy(x => x.Id).ToArray();
            for (int i = 0; i < items.Count(); i++) items[i].TimelineLevel = i;
            TimelineLevels = items.Count();            
        }

        #region Clip Resizing
        /// <summary>
        /// Drops only the visibility query; the next ObjectsAtTime call builds it again for its
        /// sample.
        /// </summary>
        public void ResetCache()
        {
            lastObjectsAtTime = null;
        }
        #endregion

        #region Edit Objects

        /// <summary>
        /// EditObject and EditControl are set together in StartEditObject and cleared together in
        /// StopEditObject and LoadObjects.
        /// </summary>
        public MovieObject EditObject { get; private set; }
        public MOBaseControl EditControl { get; private set; }

        /// <summary>
        /// Calling this again with the object already being edited returns true and keeps the
        /// current overlay. Otherwise any current edit is ended without saving, so pending overlay
        /// changes are discarded. A non-visual object returns true with nothing opened.
        /// </summary>
        public bool StartEditObject(MovieObject obj, Panel parent)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (EditObject == obj && obj != null)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, EditObject == obj");
                return true;
            }
            StopEditObject(false);
            if (obj == null)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, obj == null");
                return false;
            }
            if (!obj.IsVisual)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with true, not a visual object");
                return true;
            }
            EditControl = CreateMObjectControl(obj.moVisualBase);
            if (EditControl != null)
            {
                // The control is removed later through its Parent, so it has to stay a direct
                // child of a Panel.
                parent.Children.Add(EditControl);
                EditObject = obj;
                // The core object is disabled while the overlay stands in for it, and the editor
                // is refreshed so the change is drawn.
                EditObject.moCore.Enabled = false;
                EditorCore.Refresh();
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with true");
                return true;
            }
            BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false, failed creating UI object");
            return false;
        }

        /// <summary>
        /// When save is true and the control reports properties back, the visual's four corners are
        /// copied into the core and custom props are updated; in that case the final Refresh is
        /// skipped. The object is then re-enabled and the overlay is detached.
        /// </summary>
        public bool StopEditObject(bool save = true)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, save {0}", save);
            bool refresh = true;
            bool ok = true;
            if (EditControl != null && EditObject != null)
            {
                bool changes;
                if (save && EditControl.GetProperties(EditObject.moVisualBase, out changes))
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Save changes");
                    Point p1, p2, p3, p4;
                    // The corners come back as p1 to p4 and map to LeftTop, RightTop, RightBottom
                    // and LeftBottom, in that order.
                    EditObject.moVisualBase.GetRect(out p1, out p2, out p3, out p4);
                    EditObject.moCore.LeftTop = p1;
                    EditObject.moCore.RightTop = p2;
                    EditObject.moCore.RightBottom = p3;
                    EditObject.moCore.LeftBottom = p4;
                    EditObject.UpdateCustomProps();
                    refresh = false;
                }
            }
            if (EditObject != null)
            {
                EditObject.moCore.Enabled = true;
                EditObject = null;
            }
            else
            {
                // With no object under edit there is nothing to redraw.
                refresh = false;
            }
            if (EditControl != null)
            {
                (EditControl.Parent as Panel).Children.Remove(EditControl);
                EditControl = null;
            }
            if (refresh)
            {
                EditorCore.Refresh();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", ok);
            return ok;
        }

        public bool HasEditObjectChanged()
        {
            bool changes;
            // False when no edit is open. The changes output is not used.
            return (EditControl != null && EditControl.HasChanged(EditObject.moVisualBase, out changes));
        }
        #endregion

        #region Depth Management

        /// <summary>
        /// Only visual objects visible at the current sample count, ordered by ascending depth. The
        /// forward modes need obj not to be the topmost of them, and the backward modes need it not
        /// to be the lowest. An object that is not visible now gives false.
        /// </summary>
        public bool CanChangeDepth(MovieObject obj, ChangeDepthMode mode)
        {
            long curSample = EditorCore.CurrentSample;
            var items = Objects.Where(x => x.IsVisual && x.IsVisibleAtSample(curSample)).OrderBy(x => x.moCore.Depth);
            //ak nie je vybrany nejaky objekt ktoremu by sa menila hlbka v kurentnom case
            if (items.Count() == 0 || items.FirstOrDefault(x => x == obj) == null)
            {
                return false;
            }
            if (mode == ChangeDepthMode.BringForward || mode == ChangeDepthMode.BringToFront)
            {
                return (items.Last() != obj);
            }
            else
            {
                return (items.First() != obj);
            }
        }

        /// <summary>
        /// A neighbour target is chosen among the objects visible now, and obj is then moved to the
        /// target's slot in the full depth order. With depths A0 B1 C2 D3 and A, C and D visible,
        /// moving D backward targets C and gives A B D C. Moving A forward also targets C and gives
        /// B C A D.
        /// </summary>
        public void ChangeDepth(MovieObject obj, ChangeDepthMode mode)
        {
            long curSample = EditorCore.CurrentSample;

            var items = Objects.Where(x => x.IsVisual && x.IsVisibleAtSample(curSample)).OrderBy(x => x.moCore.Depth).ToList();
            int oldIndex = items.IndexOf(obj);
            if (oldIndex == -1)
                return;
            MovieObject target = null;
            switch (mode)
            {
                case ChangeDepthMode.SendToBack:
                    if (oldIndex > 0)
                        target = items[0];
                    break;
                case ChangeDepthMode.SendBackward:
                    if (oldIndex > 0)
                        target = items[oldIndex - 1];
                    break;
                case ChangeDepthMode.BringToFront:
                    if (oldIndex < items.Count - 1)
                        target = items[items.Count - 1];
                    break;
                case ChangeDepthMode.BringForward:
                    if (oldIndex < items.Count - 1)
                        target = items[oldIndex + 1];
                    break;
            }
            if (target == null)
                return;
            items = Objects.OrderBy(x => x.moCore.Depth).ToList();
            oldIndex = items.IndexOf(obj);
            // newIndex is taken before the removal: moving up, the removal shifts the target down
            // one place, so obj lands just above it; moving down, obj lands just below it.
            int newIndex = items.IndexOf(target);
            items.Remove(obj);
            items.Insert(newIndex, obj);
            // All objects are renumbered from 0 to n-1, which also removes gaps and duplicate
            // depths.
            globalDepth = 0;
            foreach (var item in items)
            {
                item.moCore.Depth = globalDepth++;
            }
            ResetCache();
        }

        private void RecalcObjectDepth()
        {
        }

        #endregion
        #region Query Methods

        public MovieObject GetObjectById(int objectId)
        {
            // Returns the first object with that Id, or null if there is none.
            return Objects.FirstOrDefault(x => x.Id == objectId);
        }

        //Vrati zoznam blokov(media) ktore su pouzite
        public List<string> GetMediaInUse()
        {
            //distinct vrati unikatne hodnoty
            return FBEditorCore.FilenamesRelative.Distinct().Select(x => System.IO.Path.GetFileName(x)).ToList();
        }
        #endregion
    }
}
