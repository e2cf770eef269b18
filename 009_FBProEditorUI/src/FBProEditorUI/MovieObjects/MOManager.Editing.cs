/*
 * Editing operations for movie objects on the timeline. It moves and shifts objects, and changes
 * their depth by putting them on freshly inserted tracks. It clones objects and copies them to and
 * pastes them from the system clipboard, freezes a video frame into an image, splits objects and
 * detaches or toggles audio. Placement goes through `MoveResize` and `InsertNewTrack`. Track index
 * 0 is the frontmost track, so a lower index means closer to the front. `CheckProjectDuration`
 * recomputes the project length from the objects' end times. `CreateMObjectControl` builds the
 * matching UI control for each object type and wires its actions to `EditControl_Action`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Newtonsoft.Json;
using FBProEditorUI.Data;
using FBUtils;
using FBTypesCore;
using FBEditorCore;
using System.Runtime.InteropServices;
using System.Windows.Input;
using BBLogLibraryCore;
using System.Windows.Interop;
using System.Reflection;
using FBEditorWrappersAndHelpers;

namespace FBProEditorUI.MovieObjects
{
    public partial class MOManager
    {
        #region Public

        /// <summary>
        /// Moves the object to the given track and time, and returns the result of `MoveResize`. It
        /// returns false without any change when `obj` is null or when the object does not allow
        /// move or resize.
        /// </summary>
        public bool MoveMovieObjectToTrack(MovieObject obj, MovieObjectTrack track, double position)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, id: {0}, segment id: {1}, type: {2}, position: {3}", obj?.Id, obj?.SegmentId, obj?.MOType, position);

            bool res = false;

            if (obj != null)
            {
                if (obj.IsMoveResizeAllowed())
                {
                    // With a track, the requested position is only a hint, and `FindPlaceToMove`
                    // picks a spot where the object's duration fits. With a null track the
                    // position is used unchanged and the object's track is cleared.
                    position = track != null ? track.FindPlaceToMove(obj, position, obj.Duration) : position;
                    BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Found position to move object to: {0}", position);
                    // The track is assigned before `MoveResize`, so the move is applied on the
                    // destination track.
                    obj.MOTrack = track;

                    // Move resize
                    res = obj.MoveResize(MovieObject.ResizeMode.Move, position);
                }
                else
                    BBLogLibraryCore.BBLog.Warning(MethodInfo.GetCurrentMethod(), "Move/resize isn't allowed for the object");
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);

            return res;
        }

        // Shift objs with specified offset, maintaing tracks order
        public bool ShiftMovieObjects(MovieObject[] objs, double shift)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, count: {0}, shift: {1}", objs?.Length, shift);

            bool res = false;

            if (objs != null)
            {
                // Objects are moved starting with the one furthest in the direction of the shift.
                // Each object then moves into space its neighbour has already left, which keeps
                // the order on a track. For example, with a shift of +2 and objects at 5 and 6,
                // the one at 6 goes to 8 first, then the one at 5 goes to 7.
                if (shift > 0)
                    objs = objs.OrderByDescending(x => x.StartTime).ToArray();
                else
                    objs = objs.OrderBy(x => x.StartTime).ToArray();
                foreach (MovieObject obj in objs)
                   res |= obj.MoveResize(MovieObject.ResizeMode.Move, obj.StartTime + shift, true);
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);

            return res;
        }

        // Get the index of a track to move the obj to
        private int GetAdjustMovieObjectDepthIndex(MovieObject obj, MovieObjectDepthAdjustType adj)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, id: {0}, segment id: {1}, type: {2}, adj: {3}", obj?.Id, obj?.SegmentId, obj?.MOType, adj);

            int ind = -1;

            if (obj?.MOTrack != null)
            {
                // Any adjust kind not listed in the switch keeps the current index. Callers then
                // treat the request as "nothing to do".
                ind = obj.MOTrack.Index;
                switch (adj)
                {
                    case MovieObjectDepthAdjustType.BringToFront:
                        ind = 0;
                        break;
                    case MovieObjectDepthAdjustType.BringForward:
                        // The result is clamped at 0, so `BringForward` on the front track gives
                        // the same index. `CanAdjustMovieObjectDepth` then reports false.
                        ind = Math.Max(ind - 1, 0);
                        break;
                    case MovieObjectDepthAdjustType.SendBackward:
                        ind = Math.Min(ind + 1, TracksCount - 1);
                        break;
                    case MovieObjectDepthAdjustType.SendToBack:
                        ind = TracksCount - 1;
                        break;
                }
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", ind);

            return ind;
        }

        /// <summary>
        /// True only when there is a target index and it differs from the object's current track
        /// index. For example, `SendToBack` on the last track returns false.
        /// </summary>
        public bool CanAdjustMovieObjectDepth(MovieObject obj, MovieObjectDepthAdjustType adj)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            int ind = GetAdjustMovieObjectDepthIndex(obj, adj);
            bool res = ind != -1 && ind != obj?.MOTrack?.Index;

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);

            return res;
        }

        /// <summary>
        /// Does not move the object into the existing track at the target index. It inserts a new
        /// track there and gives that track to the object, so no other object on the target track
        /// is disturbed.
        /// </summary>
        public bool AdjustMovieObjectDepth(MovieObject obj, MovieObjectDepthAdjustType adj)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            int ind = GetAdjustMovieObjectDepthIndex(obj, adj);
            bool res = ind != -1 && ind != obj?.MOTrack?.Index;

            if (res)
            {
                // For backward moves the insert point is shifted by one so the new track lands
                // behind the target track instead of in front of it. Example: object on track 1,
                // `SendBackward` gives 2, and inserting at 3 puts the new track after the track at
                // 2.
                if (adj == MovieObjectDepthAdjustType.SendBackward || adj == MovieObjectDepthAdjustType.SendToBack)
                    ind += 1;

                var track = InsertNewTrack(ind);
                obj.MOTrack = track;
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);

            return res;
        }

        /// <summary>
        /// The clone is placed on a new track inserted at the source object's track index, so the
        /// source must be on a track. Returns null when `obj` is null or cloning is not allowed.
        /// </summary>
        public MovieObject CloneMovieObject(MovieObject obj)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, id: {0}, segment id: {1}, type: {2}", obj?.Id, obj?.SegmentId, obj?.MOType);

            MovieObject newObj = null;

            if (obj != null)
            {
                if (obj.IsCloneAllowed())
                {
                    // Create a new track
                    MovieObjectTrack track = InsertNewTrack(obj.MOTrack.Index);

                    // Clone the object
                    newObj = obj.Clone(track);
                }
                else
                    BBLogLibraryCore.BBLog.Warning(MethodInfo.GetCurrentMethod(), "Clone isn't allowed for the object");
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", newObj != null);

            return newObj;
        }

        /// <summary>
        /// Null entries are dropped and objects that do not allow cloning are skipped with a
        /// warning. The clipboard is written only when at least one item produced data, so
        /// otherwise its previous contents stay. Returns whether anything was copied.
        /// </summary>
        public bool CopyMovieObjectsToClipboard(MovieObject[] objs)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            objs = objs.Where(x => x != null).ToArray();
            List<MovieObjectClipboardData> data = new List<MovieObjectClipboardData>();
            if (objs.Length > 0)
                foreach (MovieObject obj in objs)
                {
                    if (!obj.IsCloneAllowed())
                        BBLogLibraryCore.BBLog.Warning(MethodInfo.GetCurrentMethod(), "Clone isn't allowed for the object");
                    else
                    {
                        MovieObjectClipboardData md = obj.CreateClipboardData();
                        if (md != null)
                            data.Add(md);
                    }
                }

            if (data.Count > 0)
                Clipboard.SetData(MovieObjectClipboardData.DataType, data.ToArray());

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", data.Count > 0);

            return data.Count > 0;
        }

        /// <summary>
        /// Pastes everything in the clipboard so that the earliest item lands at the editor's
        /// current position. Returns the objects that were created; items that fail to paste are
        /// left out.
        /// </summary>
        public MovieObject[] PasteMovieObjectsFromClipboard()
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            List<MovieObject> res = new List<MovieObject>();

            // The auto stop/start queue is kept for the whole paste. If it cannot be used, only a
            // warning is logged and the paste continues.
            using (var asQueue = EditorCore?.FBSceneCore?.CreateAutoStopStartQueue())
            {
                if (asQueue != null && !asQueue.CanUse)
                    BBLogLibraryCore.BBLog.Warning(MethodInfo.GetCurrentMethod(), "CreateAutoStopStartQueue CanUse false");

                if (Clipboard.ContainsData(MovieObjectClipboardData.DataType))
                {
                    MovieObjectClipboardData[] data = Clipboard.GetData(MovieObjectClipboardData.DataType) as MovieObjectClipboardData[];
                    if (data != null)
                    {
                        // Min start time in the clipboard
                        double minTime = data.Min(x => x.StartTime);
                        // Groups are pasted from the highest original track index down. Each
                        // group's first item gets a new track inserted at 0, so groups from lower
                        // indexes end up in front of those pasted earlier, which keeps the
                        // original stacking. Example: groups from tracks 3 and 1 end up at 1 and
                        // 0.
                        foreach(var g in data.GroupBy(x => x.TrackIndex).OrderByDescending(x => x.Key))
                        {
                            // The first item of a group is passed a null track so that a new one
                            // is created. Later items in the group reuse the track of the last
                            // item that pasted successfully.
                            MovieObjectTrack track = null;
                            foreach (MovieObjectClipboardData dd in g)
                            {
                                var newItem = PasteMovieObjectFromClipboard(dd, EditorCore.Position + dd.StartTime - minTime, true, track);
                                if (newItem != null)
                                {
                                    res.Add(newItem);
                                    track = newItem.MOTrack;
                                }
                            }
                        }
                    }
                }
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, object pasted: {0}", res.Count);

            return res.ToArray();
        }

        /// <summary>
        /// Creates one object from clipboard data on `track`, or on a new front track when `track`
        /// is null. Returns null when the core data is empty or any of its media files is missing.
        /// The object is moved to `position`. For the first visual object in a project, the project
        /// frame size may be fitted to it.
        /// </summary>
        internal MovieObject PasteMovieObjectFromClipboard(MovieObjectClipboardData data, double position, bool adjustSizeIfNeeded, MovieObjectTrack track = null)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            MovieObject newObj = null;

            using (var asQueue = EditorCore?.FBSceneCore?.CreateAutoStopStartQueue())
            {
                if (asQueue != null && !asQueue.CanUse)
                    BBLogLibraryCore.BBLog.Warning(MethodInfo.GetCurrentMethod(), "CreateAutoStopStartQueue CanUse false");

                if (data.CoreData.Length > 0)
                {
                    // Check that source files are present before creating the object
                    if (!data.Media.Any(x => !File.Exists(x)))
                    {
                        // Need to update Technical Info?
                        bool needUpdateInfo = !this.AllObjects.Any(x => x.MOType == TFBMovieObjectType.Video);
                        bool needUpdateVideoFPS = !this.AllObjects.Any(x => x.IsVisual);

                        // Filter to exclude clipboard sibling objects with missing sources
                        data.Siblings = data.Siblings?.Where(x => x.CoreData.Length > 0 && !x.Media.Any(y => !File.Exists(y))).ToArray() ?? new MovieObjectClipboardData[] { };

                        // Copy missing media files
                        foreach (var media in data.Media.Union(data.Siblings.SelectMany(x => x.Media)))
                            if (!File.Exists(EditorCore.fbProjectSettings.GetMediaPath(System.IO.Path.GetFileName(media))))
                                EditorCore.fbProjectSettings.AddMedia(media, true);

                        if (track == null)
                            track = InsertNewTrack(0);
                        newObj = MovieObject.CreateFromClipboard(this, track, data);
                        if (newObj != null)
                        {
                            // The new object gets a fresh group id, so it is not grouped with the
                            // object it was copied from.
                            bool isTitle = newObj is MovieObjectTitle;

                            // Reset group ID
                            newObj.MOBase.GroupId = Guid.NewGuid();
                            newObj.UpdatePropertiesAndSiblings();
                            newObj.MoveResize(MovieObject.ResizeMode.Move, position);

                            if (newObj.IsVisual)
                            {
                                // The bounding box covers the base layout and every layout
                                // keyframe at its own time, so sizing accounts for the object's
                                // whole motion.
                                Rect bb = newObj.MOVisualBase.GetBoundingBox();
                                foreach (var x in newObj.Siblings.Where(x => x is MovieObjectLayoutKeyframe))
                                    bb.Union(newObj.MOVisualBase.GetBoundingBox(x.StartTime));

                                bool bbChanged = false;
                                int newWidth = (int)Math.Ceiling(bb.Width);
                                int newHeight = (int)Math.Ceiling(bb.Height);
                                int width = 0, height = 0;
                                // This runs only when the project had no visual objects before the
                                // paste. If the pasted object is a video, the aspect ratio is then
                                // taken from the video.
                                if (needUpdateVideoFPS)
                                {
                                    if (newObj is MovieObjectVideo)
                                        EditorState.AspectRatioFromVideo = true;

                                    if (adjustSizeIfNeeded)
                                    {
                                        // The project frame is sized to the rounded-up bounding
                                        // box. The base layout and all keyframe layouts are then
                                        // moved by the smallest origin, so the leftmost and
                                        // topmost point sits at (0, 0).
                                        width = (int)Math.Ceiling(bb.Width);
                                        height = (int)Math.Ceiling(bb.Height);

                                        // Offset all layouts for start point to be in (0, 0)
                                        var minX = newObj.MOVisualBase.Origin.X;
                                        var minY = newObj.MOVisualBase.Origin.Y;
                                        foreach (var x in newObj.Siblings.Where(x => x is MovieObjectLayoutKeyframe))
                                        {
                                            minX = Math.Min(minX, (x as MovieObjectLayoutKeyframe).MOLayoutKeyframe.Origin.X);
                                            minY = Math.Min(minY, (x as MovieObjectLayoutKeyframe).MOLayoutKeyframe.Origin.Y);
                                        }
                                        newObj.MOVisualBase.Offset(null, -minX, -minY);
                                        foreach (var x in newObj.Siblings.Where(x => x is MovieObjectLayoutKeyframe))
                                            newObj.MOVisualBase.Offset(x.StartTime, -minX, -minY);

                                        bbChanged = true;
                                    }
                                }
                                // `width` and `height` stay 0 unless the resizing branch above
                                // ran, so the frame size is changed only in that case.
                                if (width > 0 && height > 0)
                                {
                                    ChangeWidthHeight(width, height, true);
                                    // If the frame ended up smaller than the bounding box, every
                                    // layout is scaled by the smaller of the two ratios so the
                                    // whole object fits. Example: a 1920×1080 box in a 1280×720
                                    // frame scales by min(0.667, 0.667) = 0.667.
                                    if (EditorCore.VideoWidth < newWidth || EditorCore.VideoHeight < newHeight)
                                    {
                                        newObj.MOVisualBase.Scale(null, Math.Min(
                                            (double)EditorCore.VideoWidth / newWidth,
                                            (double)EditorCore.VideoHeight / newHeight));
                                        foreach (var kf in newObj.Siblings.Where(x => x is MovieObjectLayoutKeyframe))
                                            newObj.MOVisualBase.Scale(kf.StartTime, Math.Min(
                                                (double)EditorCore.VideoWidth / newWidth,
                                                (double)EditorCore.VideoHeight / newHeight));

                                        bbChanged = true;
                                    }
                                }
                                if (isTitle)
                                {
                                    (newObj as MovieObjectTitle).PlaceInitially();
                                    bbChanged = true;
                                }
                                // Properties are refreshed again only when offsetting, scaling or
                                // title placement changed the layout after the first update.
                                if (bbChanged)
                                    newObj.UpdatePropertiesAndSiblings();

                                // When the pasted video is the project's first, the original FPS
                                // is taken from its first media file. This happens only if that
                                // file reports a video track with a positive frame rate.
                                if (needUpdateInfo && newObj.MOType == TFBMovieObjectType.Video && data.Media.Length > 0)
                                {
                                    var info = FBMediaInfoCore.TFBMediaInformationCore.ReadMediaInformation(data.Media[0], EditorCore.MediaReaderProvider, null);
                                    if (info.VideoTracks.Length > 0 && info.VideoTracks[0].Video.dFPS > 0)
                                        EditorCore.SetVideoFPSOrig(info.VideoTracks[0].Video.tFPS);
                                }
                            }

                            newObj.InvalidateSiblings(newObj.StartTime, newObj.EndTime);
                        }
                        else // Failed to create the object
                            TrackChanged(track);
                    }
                }
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", newObj != null);

            return newObj;
        }

        /// <summary>
        /// Splits the object at `position` and covers the second part with a still image of its
        /// first frame. The image gets the same layout, zoom/pan, layout keyframe, subtitle text
        /// and cursor, and is placed on the same track. Returns true once the image has been
        /// created and placed. Each failed step is logged and leaves the result false.
        /// </summary>
        public bool FreezeFrame(MovieObject obj, double position)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, object type: {0}, position: {1}", obj?.MOType, position);

            bool res = false;

            if (obj != null)
            {
                MovieObject newObj = obj.Split(position);
                if (newObj != null)
                {
                    // The frame is captured at the start of the split-off part, which is the image
                    // that gets frozen.
                    BitmapSource bmp = EditorCore.GetObjectImage(newObj.StartTime, newObj.Id);
                    if (bmp != null)
                    {
                        MovieObjectImage res_img = MovieObjectImage.CreateNew(this, bmp, position, 5);
                        if (res_img != null)
                        {
                            // Copy image layout
                            res_img.MOVisualBase.Origin = newObj.MOVisualBase.Origin;
                            res_img.MOVisualBase.Size = newObj.MOVisualBase.Size;
                            res_img.MOVisualBase.CropRect = newObj.MOVisualBase.CropRect;
                            res_img.MOVisualBase.Angle = newObj.MOVisualBase.Angle;
                            res_img.MOVisualBase.FlipVert = newObj.MOVisualBase.FlipVert;
                            res_img.MOVisualBase.FlipHoriz = newObj.MOVisualBase.FlipHoriz;
                            res_img.MOVisualBase.Opacity = newObj.MOVisualBase.Opacity;
                            res_img.UpdateProperties();

                            // Copy zoom/pan
                            MovieObjectZoomPan mzp = newObj.Siblings.FirstOrDefault(x => x is MovieObjectZoomPan && x.StartSample == newObj.StartSample) as MovieObjectZoomPan;
                            if (mzp != null)
                            {
                                BBLog.Info(MethodInfo.GetCurrentMethod(), "ZoomPan exists, create one for the image");
                                var mzp_img = MovieObjectZoomPan.CreateNew(this, MOZoomPanMotionKind.Easing, newObj.StartTime, 0, res_img);
                                if (mzp_img != null)
                                {
                                    mzp_img.MOZoomPan.ZoomRect = mzp.MOZoomPan.ZoomRect;
                                    mzp_img.UpdateProperties();
                                }
                                else
                                    BBLogLibraryCore.BBLog.Warning(MethodInfo.GetCurrentMethod(), "Failed MovieObjectZoomPan.CreateNew");
                            }

                            // Copy layout keyframe
                            if (newObj.GetSibling(TFBMovieObjectType.LayoutKeyframe, MovieObjectUISubType.LayoutKeyframe, newObj.StartSample) is MovieObjectLayoutKeyframe mlk)
                            {
                                BBLog.Info(MethodInfo.GetCurrentMethod(), "LayoutKeyframe exists, create one for the image");
                                var newMlk = MovieObjectLayoutKeyframe.CreateNew(this, EditorCore, MOLayoutKeyframeMotionKind.Easing, newObj.StartTime, 0, res_img);
                                if (newMlk == null)
                                    BBLogLibraryCore.BBLog.Warning(MethodInfo.GetCurrentMethod(), "Failed MovieObjectLayoutKeyframe.CreateNew");
                            }

                            // Copy subtitles
                            foreach (var sub in newObj.Siblings.Where(x => x is MovieObjectSubtitle).Cast<MovieObjectSubtitle>())
                            {
                                // Offset into the subtitle stream in milliseconds. Example: a part
                                // starting at 12.5 s with subtitles starting at 10 s gives 2500.
                                // The matching item's interval includes its start but not its end.
                                long subPos = (long)((newObj.StartTime - sub.SubtitlesStartTime) * 1000);
                                var subItem = sub.AllItems.FirstOrDefault(x => subPos >= x.StartMs && subPos < x.EndMs);

                                if (subItem != null)
                                {
                                    // Builds a one-item SRT that shows the text shown at the
                                    // frozen moment for the image's whole duration. The subtitle
                                    // properties for that language must be in
                                    // `SubtitlesPropsDict`.
                                    FBSubtitlesHandler hnd = new FBSubtitlesHandler();
                                    hnd.Items.Add(new SRTItem(hnd)
                                    {
                                        StartTime = 0,
                                        EndTime = res_img.Duration,
                                        PlaintextLines = subItem.Text
                                    });
                                    FBSubtitlesProps props = EditorState.SubtitlesPropsDict[sub.Language];
                                    string str = hnd.GenerateSRT();
                                    MovieObjectSubtitle mos = MovieObjectSubtitle.CreateNew(this, str, sub.Language, res_img.StartTime, res_img.Duration, 0, 1, props);
                                    res_img.AddSibling(mos);
                                }
                            }

                            // Create cursor object if needed
                            MovieObjectCursor cursor = newObj.Siblings.FirstOrDefault(x => x is MovieObjectCursor) as MovieObjectCursor;
                            if (cursor != null)
                            {
                                BBLog.Info(MethodInfo.GetCurrentMethod(), "Cursor object exists, create one for the image");
                                // The cursor is copied only when static pointer data exists for
                                // the original cursor. The copy is stretched to the image's time
                                // span and given that data. The image is then marked as an
                                // image-with-cursor object.
                                var data = EditorCore.RefreshContext.GetStaticMousePointerData(cursor.Id);
                                if (data != null)
                                {
                                    cursor = cursor.CreateCopy();
                                    if (cursor != null)
                                    {
                                        cursor.MoveResize(MovieObject.ResizeMode.Move, res_img.StartTime);
                                        cursor.MoveResize(MovieObject.ResizeMode.ResizeRight, res_img.EndTime);
                                        cursor.segment.SetStaticMousePointerData(data);
                                        res_img.AddSibling(cursor);
                                        res_img.MovieObjectCore.SetVideoObjectType(TFBVideoObjectTypeCore.VO_ImageCursor);
                                    }
                                    else
                                        BBLog.Error(MethodInfo.GetCurrentMethod(), "cursor.CreateCopy returned null");
                                }
                                else
                                    BBLog.Error(MethodInfo.GetCurrentMethod(), "RefreshContext.GetStaticMousePointerData returned null");
                            }

                            // Put image on the same track
                            position = (obj.StartTime + obj.EndTime) / 2;
                            this.MoveMovieObjectToTrack(res_img, newObj.MOTrack, position);
                            res = true;
                        }
                        else
                            BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed MovieObjectImage.CreateNew");
                    }
                    else
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Bitmap from the newObj is null");
                }
                else
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Split returned null");
            }
            else
                BBLog.Error(MethodInfo.GetCurrentMethod(), "obj == null");

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);

            return res;
        }

        /// <summary>
        /// Wrapper around `Split` that logs the call. Returns null when `obj` is null or the split
        /// produced nothing.
        /// </summary>
        public MovieObject SplitMovieObject(MovieObject obj, double position)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, object type: {0}, position: {1}", obj?.MOType, position);

            MovieObject newObj = null;

            if (obj != null)
                newObj = obj.Split(position);
            else
                BBLog.Error(MethodInfo.GetCurrentMethod(), "obj == null");

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", newObj != null);

            return newObj;
        }

        /// <summary>
        /// Takes the object's audio sibling out of its sibling list and puts it on a new track
        /// inserted directly behind the object's track. Returns the detached audio, or null when
        /// `obj` is null or has no audio sibling.
        /// </summary>
        public MovieObject DetachAudio(MovieObject obj)
        {
            MovieObject audio = null;

            if (obj != null)
            {
                audio = obj.GetSibling(TFBMovieObjectType.Audio, null, null);
                if (audio != null)
                {
                    obj.RemoveSibling(audio);
                    audio.MOTrack = InsertNewTrack(obj.MOTrackIndex + 1);
                }
            }

            return audio;
        }

        /// <summary>
        /// Toggles one audio setting, either on the object itself if it is audio or on its audio
        /// sibling. Nothing happens when neither exists.
        /// </summary>
        public void SwitchAudioParameter(MovieObject obj, SwitchAudioParameterKind kind)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, parameter: {0}", kind);

            MovieObjectAudio audio = obj as MovieObjectAudio;
            if (audio == null)
                audio = obj.GetSibling(TFBMovieObjectType.Audio, null, null) as MovieObjectAudio;
            if (audio != null)
            {
                switch (kind)
                {
                    case SwitchAudioParameterKind.Mute:
                        audio.MOAudio.Muted = !audio.MOAudio.Muted;
                        break;
                    case SwitchAudioParameterKind.FadeIn:
                        audio.MOAudio.UseFadeIn = !audio.MOAudio.UseFadeIn;
                        // When a fade is switched on with a zero duration, the duration is set to
                        // 1 so the fade is not empty. A fade that already has a duration keeps it.
                        if (audio.MOAudio.UseFadeIn && audio.MOAudio.FadeInDuration == 0)
                            audio.MOAudio.FadeInDuration = 1;
                        break;
                    case SwitchAudioParameterKind.FadeOut:
                        audio.MOAudio.UseFadeOut = !audio.MOAudio.UseFadeOut;
                        if (audio.MOAudio.UseFadeOut && audio.MOAudio.FadeOutDuration == 0)
                            audio.MOAudio.FadeOutDuration = 1;
                        break;
                }
                audio.UpdateProperties();
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Internal

        /// <summary>
        /// Sets the project duration to the latest end time of the objects on tracks, with
        /// fallbacks for projects without track objects. When the value changes, subtitle objects
        /// are stretched to the new end, cache generation is stopped for all objects, and then the
        /// new duration is stored.
        /// </summary>
        internal void CheckProjectDuration()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // `DefaultIfEmpty(null)` lets `Max` run on an empty track list and give 0. Example:
            // objects ending at 8 and 14.2 give 14.2.
            double duration = this.TracksObjects.DefaultIfEmpty(null).Max(x => x?.EndTime ?? 0);
            // With only global objects the duration becomes `DefaultObjectDuration`. With no
            // objects at all it becomes `EmptyProjectDuration`, so the duration is never left at 0
            // by these fallbacks.
            if (duration == 0 && _GlobalObjects.Count > 0)
            {
                duration = DefaultObjectDuration;
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Only global objects in the project, set duration to DefaultObjectDuration");
            }
            if (duration == 0)
            {
                duration = VideoEditorCore.EmptyProjectDuration;
                BBLog.Info(MethodInfo.GetCurrentMethod(), "No objects in the project, Set duration to EmptyProjectDuration");
            }
            if (EditorCore.VideoDuration != duration)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Set duration to {0}", duration);
                foreach (var obj in this.AllObjects.Where(x => x is MovieObjectSubtitle))
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Resize global subtitle object");
                    obj.MoveResize(MovieObject.ResizeMode.ResizeRight, duration);
                }

                foreach (var obj in this.AllObjects)
                    obj.StopGenerateCache();

                EditorCore.VideoDuration = duration;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Picks the control class from the object's runtime type. `is` also matches subclasses, so
        /// the first matching check wins and the order of the checks matters. Unknown types return
        /// null and get no event wiring.
        /// </summary>
        private MOBaseControl CreateMObjectControl(MovieObject obj)
        {
            MOBaseControl obc = null;

            if (obj is MovieObjectVideo)
                obc = new MOVideoControl(obj);
            else if (obj is MovieObjectText)
                obc = new MOTextControl(obj);
            else if (obj is MovieObjectSvg)
                obc = new MOSvgControl(obj);
            else if (obj is MovieObjectEmoji)
                obc = new MOEmojiControl(obj);
            else if (obj is MovieObjectWpfShape)
                obc = new MOWpfShapeControl(obj);
            else if (obj is MovieObjectImage)
                obc = new MOImageControl(obj);
            else if (obj is MovieObjectBlur)
                obc = new MOBlurControl(obj);
            else if (obj is MovieObjectTransition)
                obc = new MOTransitionControl(obj);
            else if (obj is MovieObjectAudio)
                obc = new MOAudioControl(obj);
            else if (obj is MovieObjectCursor)
                obc = new MOCursorControl(obj);
            else if (obj is MovieObjectCursorZoom)
                obc = new MOCursorZoomControl(obj);
            else if (obj is MovieObjectZoomPan)
                obc = new MOZoomPanControl(obj);
            else if (obj is MovieObjectTitle)
                obc = new MOTitleControl(obj);
            else if (obj is MovieObjectLayoutKeyframe)
                obc = new MOLayoutKeyframeControl(obj);

            if (obc != null)
            {
                // The control's actions are routed to `EditControl_Action`, and its initial state
                // is set from the object's base properties.
                obc.Action += EditControl_Action;
                obc.SetProperties(obj.MOBase);
            }

            return obc;
        }

        #endregion
    }
}
