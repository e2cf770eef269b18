/*
 * Handles edit-form updates for movie objects, editor resolution changes, and the creation,
 * insertion, deletion and moving of timeline objects inside the MOManager partial class. Edit
 * controls raise actions that EditControl_Action routes to the edited object or to one of its
 * siblings; it copies control values into the object, redraws it on the timeline and asks
 * EditorCore for an async refresh. Resolution changes go through ChangeWidthHeight, which limits
 * the size through VideoEditorAspectRatio, can rescale visual objects, and sets a sticky
 * WidthHeightChanged flag that callers clear with ResetWidthHeightChanged. AddMediaTrack extends
 * the project duration, inserts segments through SegmentsManager and wraps the matching segments
 * in MovieObjects on a new track. The delete and move helpers wrap MovieObject operations with
 * logging, and ripple deletion also closes the gap on the track.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using FBProEditorUI.Data;
using FBUtils;
using BBLogLibraryCore;
using System.Windows.Media;

namespace FBProEditorUI.MovieObjects
{
    public partial class MOManager
    {
        #region Properties

        /// <summary>
        /// Controls on onject edit form call this member on any object property update
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EditControl_Action(object sender, MOBaseControlActionEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter action " +
                $"Kind: {e.Kind}, UpdateTimelineProps: {e.UpdateTimelineProps}, MandatoryUpdate: {e.MandatoryUpdate}");

            // Looks up the edit element that owns the event's object; FirstOrDefault gives null
            // when none matches, and the sibling search further down is then tried instead.
            EditObjectElement editData = EditElements.FirstOrDefault(x => x.Object == e.MovieObject);
            if (editData?.Object != null)
            {
                // Only an event raised by this element's own control is handled here; an event
                // from any other sender falls through to the sibling search, even when the object
                // matched.
                if (sender == editData?.Control)
                {
                    bool visualChanged;
                    double origSpeed;
                    double? origTransitionDuration;

                    switch (e.Kind)
                    {
                        // This is called when props GUI changes MovieObject's properties
                        case MOBaseControlActionKind.Changed:
                            // Speed and transition duration are captured before GetProperties
                            // writes the control values into MOBase, so the checks below can tell
                            // whether this edit changed them.
                            origSpeed = editData.Object.MOBase.Speed;
                            origTransitionDuration = (editData.Object.MOBase as MOTransition)?.TransitionDuration;
                            // The update path runs when GetProperties returns true or when the
                            // event sets MandatoryUpdate, which forces it even if GetProperties
                            // returned false; visualChanged comes back through the out parameter.
                            if (editData.Control.GetProperties(editData.Object.MOBase, out visualChanged) || e.MandatoryUpdate)
                            {
                                editData.Changed = true;
                                // VisualChanged is combined with |=, so once an edit sets it, it
                                // stays set for the element across later edits;
                                // HasCachedContextImage and RedrawCachedContextImage read it.
                                editData.VisualChanged |= visualChanged;

                                // While HoldChangeAction is set, only the timeline preview is
                                // redrawn; OrigProps, siblings, cached images and the engine are
                                // updated only in the else branch.
                                if (editData.HoldChangeAction)
                                {
                                    // Redraw the object on timeline if needed - this can be automatically adjust duration, etc...
                                    if (editData.Object.MOBase.Speed != origSpeed)
                                    {
                                        // The drawn duration scales inversely with speed against
                                        // the baseline in OrigProps: a 10 s object with baseline
                                        // speed 1 set to speed 2 is drawn as 10 * 1 / 2 = 5 s,
                                        // starting at the same StartTime.
                                        mainWindow.RedrawEditObjectOnTimelineWithPositionAndDuration(editData.Object, editData.Object.StartTime, editData.Object.Duration * editData.Control.OrigProps.Speed / editData.Object.MOBase.Speed);
                                    }
                                    else if (editData.Object is MovieObjectTransition && (editData.Object.MOBase as MOTransition)?.TransitionDuration != origTransitionDuration)
                                    {
                                        // After transition duration change - update transition start and duration
                                        double startTime = editData.Object.StartTime;
                                        // The new transition length is the starting point; when
                                        // the transition has a MovieObject parent, it is clamped
                                        // against that parent below.
                                        double duration = (editData.Object.MOBase as MOTransition).TransitionDuration;
                                        if (editData.Object.Parent is MovieObject prt)
                                        {
                                            if (editData.Object is MovieObjectFadeIn)
                                            {
                                                // A fade-in keeps its start time and cannot be
                                                // longer than the parent: a 5 s fade on a 3 s parent
                                                // is drawn as 3 s.
                                                duration = Math.Min(duration, prt.Duration);
                                            }
                                            else if (editData.Object is MovieObjectFadeOut)
                                            {
                                                duration = Math.Min(duration, prt.Duration);
                                                // A fade-out is anchored to the parent's end: a
                                                // parent ending at 20 s with a 3 s fade is drawn
                                                // from 17 s to 20 s.
                                                startTime = prt.EndTime - duration;
                                            }
                                            else if (editData.Object is MovieObjectCrossFadeOut)
                                            {
                                                // A cross-fade straddles the boundary, with half
                                                // before the parent's end (capped by the parent
                                                // duration) and half after it (capped by the next
                                                // object on the track, if any). Example: duration 2,
                                                // a 10 s parent ending at 30 s, a 0.5 s next object:
                                                // halves 1 and 0.5, start 29 s, drawn length 1.5 s.
                                                double duration1 = Math.Min(duration / 2, prt.Duration);
                                                double duration2 = duration / 2;
                                                if (prt.MOTrack?.GetNextObject(prt, null) is MovieObject nextObj)
                                                {
                                                    duration2 = Math.Min(duration2, nextObj.Duration);
                                                }
                                                startTime = prt.EndTime - duration1;
                                                duration = duration1 + duration2;
                                            }
                                        }
                                        mainWindow.RedrawEditObjectOnTimelineWithPositionAndDuration(editData.Object, startTime, duration);
                                    }
                                }
                                else
                                {
                                    // Once the change is not held, the current speed becomes the
                                    // new baseline in OrigProps, so later held redraws scale
                                    // relative to the committed value rather than the value the
                                    // form opened with.
                                    editData.Control.OrigProps.Speed = editData.Object.MOBase.Speed;

                                    // For transitions the committed transition duration is copied
                                    // into OrigProps too, so the next held edit compares against
                                    // it.
                                    if (editData.Object is MovieObjectTransition)
                                    {
                                        (editData.Control.OrigProps as MOTransition).TransitionDuration = (editData.Object as MovieObjectTransition).MOTransition.TransitionDuration;
                                    }

                                    // Each sibling's props receive the parent's updated MOBase, so
                                    // sibling forms reflect this change.
                                    foreach (var sibling in editData.Siblings)
                                    {
                                        sibling.Control.Props.UpdateParentPropertiesChanged(editData.Object.MOBase);
                                    }
                                    // On a visual change the cached context image is refreshed and
                                    // the object's crop rect and max crop rect are copied back
                                    // into the visual control's props, so the form shows the
                                    // values the object now holds.
                                    if (visualChanged)
                                    {
                                        editData.Object.UpdateCachedContextImage();
                                        (editData.Control as MOVisualBaseControl).PropsVis.CropRect = editData.Object.MOVisualBase.CropRect;
                                        (editData.Control as MOVisualBaseControl).PropsVis.MaxCropRect = editData.Object.MOVisualBase.MaxCropRect;
                                    }

                                    // The wait comes before UpdateProperties, and RefreshAsync is
                                    // the last step; keep this order when adding steps in between.
                                    EditorCore.WaitForAsyncOpComplete();
                                    editData.Object.UpdateProperties();
                                    if (e.UpdateTimelineProps)
                                    {
                                        // The second argument is false for transitions and true
                                        // for every other object type.
                                        mainWindow.SetVideoPropsOnTimeline(editData.Object, !(editData.Object is MovieObjectTransition));
                                    }
                                    if (e.RedrawObjectOnTimeline)
                                    {
                                        // Transitions recompute their length and are updated in
                                        // place with the false flag, while other objects get a
                                        // full RedrawEditObjectOnTimeline.
                                        if (editData.Object is MovieObjectTransition)
                                        {
                                            (editData.Object as MovieObjectTransition).UpdateLength();
                                            mainWindow.UpdateEditObjectOnTimeline(editData.Object, false);
                                        }
                                        else
                                        {
                                            mainWindow.RedrawEditObjectOnTimeline(editData.Object);
                                        }
                                    }
                                    // One async refresh with a null argument follows all property
                                    // and timeline updates for this edit.
                                    EditorCore.RefreshAsync(null);
                                }
                            }

                            break;

                        // This is called when MovieObject move over the screen interactively
                        case MOBaseControlActionKind.Moved:
                            // An interactive move of one object applies the same shift to every
                            // other edit element whose control is a MOVisualBaseControl, so
                            // objects edited together move as a group; the sender's own element
                            // and non-visual controls are skipped.
                            foreach (var sibling in EditElements.Where(x => x != editData && x.Control is MOVisualBaseControl))
                            {
                                (sibling.Control as MOVisualBaseControl).Move(e.MoveShift);
                            }
                            break;
                    }

                    // Returning here keeps an event handled by the main element from also reaching
                    // the sibling search below.
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
                    return;
                }
            }

            // Flattens the Siblings lists of all edit elements and takes the first sibling holding
            // the event's object; only Changed events are acted on for siblings, so Moved is
            // ignored here.
            editData = EditElements.SelectMany(x => x.Siblings).FirstOrDefault(x => x.Object == e.MovieObject);
            if (editData != null)
            {
                if (e.Kind == MOBaseControlActionKind.Changed)
                {
                    if (editData.Control.GetProperties(editData.Object.MOBase, out bool visualChanged) || e.MandatoryUpdate)
                    {
                        // Unlike the main element, a held sibling change does nothing at all, and
                        // Changed and VisualChanged are set only after the hold check rather than
                        // before it.
                        if (!editData.HoldChangeAction)
                        {
                            editData.Changed = true;
                            editData.VisualChanged |= visualChanged;

                            if (visualChanged)
                            {
                                // A sibling's visual change only refreshes its cached image; there
                                // is no crop-rect sync or timeline redraw for siblings.
                                editData.Object.UpdateCachedContextImage();
                            }

                            EditorCore.WaitForAsyncOpComplete();
                            editData.Object.UpdateProperties();

                            EditorCore.RefreshAsync(null);
                        }
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Flags that we need to re-draw thumbnails embedded into timeline time line - because of we have changes which affects the objects' appearance
        /// </summary>
        /// <returns></returns>
        public bool HasCachedContextImage()
        {
            // True only when some edit element both had a visual change and whose object reports a
            // cached context image; an empty EditElements gives false.
            return EditElements.Any(x => x.VisualChanged && x.Object.HasCachedContextImage());
        }

        /// <summary>
        /// Re-drwas embedded into timeline time line
        /// </summary>
        public void RedrawCachedContextImage()
        {
            // Redraws the cached image of every visually changed element; VisualChanged itself is
            // not reset here.
            foreach (var el in EditElements.Where(x => x.VisualChanged))
            {
                el.Object.RedrawCachedContextImage();
            }
        }
        #endregion Properties

        #region Main functionality
        /// <summary>
        /// Flags that we've changed width/height of the Editor
        /// </summary>
        public bool WidthHeightChanged { get; private set; }

        /// <summary>
        /// Reset flag that we've changed width/height of the Editor
        /// </summary>
        public void ResetWidthHeightChanged() => WidthHeightChanged = false;

        /// <summary>
        /// Changes the Editor's width and height
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="scaleObjects">Indicate to scale objects already in the timeline</param>
        /// <returns></returns>
        private bool ChangeWidthHeight(int width, int height, bool scaleObjects = false)
        {
            // Logs the requested size before it is limited below.
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter, width: {width}, height: {height}, " +
                $"scaleObjects: {scaleObjects}");

            // The requested size is limited by reference first, so the scale ratio and the engine
            // both see the limited values.
            VideoEditorAspectRatio.GetLimitedResolution(ref width, ref height);

            // Only width enters the ratio, and it is read before EditorCore.ChangeWidthHeight
            // runs: going from 1280 wide to 1920 gives 1920 / 1280 = 1.5.
            double scaleRatio = width / (double)EditorCore.VideoWidth;

            // Object scaling and the width/height notifications below run only when the engine
            // accepts the new size.
            bool bRes = EditorCore.ChangeWidthHeight(width, height);
            if (bRes)
            {
                if (scaleObjects)
                {
                    // Each visual object is scaled once for its base layout (null time) and once
                    // more at the start time of each layout keyframe sibling, so keyframed layouts
                    // keep their proportions.
                    foreach (var obj in AllObjects.Where(x => x.IsVisual))
                    {
                        obj.MOVisualBase.Scale(null, scaleRatio);
                        foreach (var sibling in obj.Siblings.Where(x => x is MovieObjectLayoutKeyframe))
                        {
                            obj.MOVisualBase.Scale(sibling.StartTime, scaleRatio);
                        }

                        // Background images are re-centred to fill the new frame after scaling
                        // instead of keeping the scaled placement.
                        if (obj is MovieObjectImage && (obj as MovieObjectImage).IsBackground)
                        {
                            obj.MOVisualBase.CenterAndFill();
                        }

                        // Pushes the scaled layout of the object and its siblings after all
                        // scaling steps are done.
                        obj.UpdatePropertiesAndSiblings();
                    }
                }

                // Every object, visual or not, is notified after a successful change, even when
                // scaleObjects is false.
                foreach (var obj in AllObjects)
                {
                    obj.OnWidthHeightChanged();
                }
            }

            // The |= keeps the flag set until ResetWidthHeightChanged is called; a failed change
            // does not clear an earlier success.
            WidthHeightChanged |= bRes;

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {bRes}");
            return bRes;
        }

        /// <summary>
        /// Check that current editor's width and height is max possible or need to be set
        /// </summary>
        private void CheckMaxWidthHeight()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Re-checks the engine's current size through the public overload.
            CheckMaxWidthHeight(EditorCore.VideoWidth, EditorCore.VideoHeight);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Check that editor's width and height is max possible or need to be set
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public void CheckMaxWidthHeight(int width, int height)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Resizes, with object scaling, when GetLimitedResolution returns true or the limited
            // size differs from the engine's; a size the limiter leaves alone and that equals the
            // current engine size changes nothing.
            if (VideoEditorAspectRatio.GetLimitedResolution(ref width, ref height)
                || width != EditorCore.VideoWidth || height != EditorCore.VideoHeight)
            {
                ChangeWidthHeight(width, height, true);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Add media file as media track at the specified position on timeline
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="duration"></param>
        /// <param name="mediaItem"></param>
        /// <param name="trackInfo"></param>
        /// <param name="subType"></param>
        /// <returns></returns>
        public MovieObject[] AddMediaTrack(double pos, double duration, FBMediaItem mediaItem, FBMediaInfoCore.TMediaTrackInfoCore trackInfo,
            FBMediaInfoCore.TFBMetaData metadata = null, MovieObjectUISubType? subType = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter pos: {pos}, duration: {duration}, " +
                $"fileName: {mediaItem.FileName}, trackType: {trackInfo.mttType}, subType: {subType}");

            var newObjects = new List<MovieObject>();

            // The media path is stored relative to the project settings before it reaches
            // SegmentsManager, and the position is converted to an engine sample index.
            var fileName = EditorCore.fbProjectSettings.GetMediaPathRelative(mediaItem.FileName);
            long sample = EditorCore.GetSampleByTime(pos);

            FBEditorWrappersAndHelpers.TSegment seg = null;
            bool bInserted = false;
            // Only video, audio and image track types are handled; any other type leaves bInserted
            // false, so an empty array is returned.
            switch (trackInfo.mttType)
            {
                case FBMediaInfoCore.TMediaTrackTypeCore.mttVideo:
                    // Recorder helper tracks are not inserted; seg stays null and no objects are
                    // created.
                    if (trackInfo.bIsAreaUnderMouseCursorInfo || trackInfo.bIsScreenUnderWebCamInfo || trackInfo.bIsWebCamMask)
                    {
                        // Skip
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Skip this track, it's one of the Recorder's inner track");
                    }
                    else if (trackInfo.IsMousePointer())
                    {
                        // The track length is a rational pair Item1 / Item2 in seconds: pos 5 with
                        // (9000, 1000) gives an end of 14 s, and the project is extended to it
                        // before insertion.
                        double dEndPosSecs = pos + (double)trackInfo.tTrackLengthSecs.Item1 / (double)trackInfo.tTrackLengthSecs.Item2;
                        CheckProjectDuration(dEndPosSecs);

                        FBEditorWrappersAndHelpers.TFBMousePointerSegment s = null;
                        bInserted = SegmentsManager.InsertMousePointerTrack(sample,
                            fileName, trackInfo.i32TrackIndex, ref s);
                        if (bInserted)
                        {
                            // Cursor preprocessing runs only after a successful insert, while seg
                            // is assigned in either case.
                            PreprocessCursorTrack(s.CurrentMovieObject, metadata);
                        }
                        seg = s;
                    }
                    else
                    {
                        double dEndPosSecs = pos + (double)trackInfo.tTrackLengthSecs.Item1 / (double)trackInfo.tTrackLengthSecs.Item2;
                        CheckProjectDuration(dEndPosSecs);

                        // Both flags are taken before the insert below, so they describe the
                        // project as it was before this track.
                        bool bIsFirstVideo = !AllObjects.Any(x => x.MOType == global::FBEditorCore.TFBMovieObjectType.Video);
                        bool bIsFirstVisual = !AllObjects.Any(x => x.IsVisual);
                        int width = 0, height = 0;
                        // The first visual object sets the project frame to the track's own size
                        // and marks the aspect ratio as taken from video.
                        if (bIsFirstVisual)
                        {
                            width = trackInfo.Video.i32Width;
                            height = trackInfo.Video.i32Height;
                            EditorState.AspectRatioFromVideo = true;
                        }
                        else
                        {
                            // Webcam, screen-under-webcam and area-under-cursor tracks never
                            // enlarge the project frame.
                            if (!trackInfo.bIsWebCam && !trackInfo.bIsScreenUnderWebCam && !trackInfo.bIsAreaUnderMouseCursor)
                            {
                                if (EditorCore.VideoWidth < trackInfo.Video.i32Width
                                    || EditorCore.VideoHeight < trackInfo.Video.i32Height)
                                {
                                    BBLog.Info(MethodBase.GetCurrentMethod(), $"EditorCore.VideoWidth " +
                                        $"{EditorCore.VideoWidth}, trackInfo.Video.i32Width: {trackInfo.Video.i32Width}, " +
                                        $"EditorCore.VideoHeight {EditorCore.VideoHeight}, " +
                                        $"trackInfo.Video.i32Height: {trackInfo.Video.i32Height}");
                                    // The frame grows to contain the track while keeping the
                                    // project aspect ratio. With ratio 16/9 and a 1440x1440 track:
                                    // 1440 * 1.778 = 2560 > 1440, so 2560x1440. With a 3840x1080
                                    // track: 1920 is not > 3840, so 3840x2160.
                                    if (trackInfo.Video.i32Height * EditorCore.AspectRatio > trackInfo.Video.i32Width)
                                    {
                                        width = (int)(trackInfo.Video.i32Height * EditorCore.AspectRatio);
                                        height = trackInfo.Video.i32Height;
                                    }
                                    else
                                    {
                                        width = trackInfo.Video.i32Width;
                                        height = (int)(trackInfo.Video.i32Width / EditorCore.AspectRatio);
                                    }
                                }
                            }
                        }

                        // width and height stay 0 when no growth is needed, so the frame is left
                        // as it is.
                        if (width > 0 && height > 0)
                        {
                            ChangeWidthHeight(width, height, true);
                        }

                        // The original FPS comes only from the first video track and only when its
                        // FPS is positive; dFPS is checked and tFPS is passed on.
                        if (bIsFirstVideo)
                        {
                            if (trackInfo.Video.dFPS > 0)
                            {
                                EditorCore.SetVideoFPSOrig(trackInfo.Video.tFPS);
                            }
                        }

                        FBEditorWrappersAndHelpers.TVideoSegment s = null;
                        // seg is assigned whether or not the insert succeeds; the webcam and
                        // child-video preprocessing below runs only on success.
                        bInserted = SegmentsManager.InsertVideoTrack(
                            sample, fileName, trackInfo.i32TrackIndex,
                            ref s);
                        seg = s;
                        if (bInserted)
                        {
                            if (trackInfo.bIsWebCam)
                            {
                                PreprocessWebcamMetadata(s.CurrentMovieObject, metadata);
                            }
                            if (trackInfo.bIsAreaUnderMouseCursor)
                            {
                                PreprocessChildVideo(s.CurrentMovieObject, MovieObjectUISubType.VideoAreaUnderMouseCursor);
                            }
                            if (trackInfo.bIsScreenUnderWebCam)
                            {
                                PreprocessChildVideo(s.CurrentMovieObject, MovieObjectUISubType.VideoScreenUnderWebcam);
                            }
                        }
                    }
                    break;

                case FBMediaInfoCore.TMediaTrackTypeCore.mttAudio:
                    {
                        double dEndPosSecs = pos + (double)trackInfo.tTrackLengthSecs.Item1 / (double)trackInfo.tTrackLengthSecs.Item2;
                        CheckProjectDuration(dEndPosSecs);

                        FBEditorWrappersAndHelpers.TAudioSegment s = null;
                        bInserted = SegmentsManager.InsertAudioTrack(sample,
                        fileName, trackInfo.i32TrackIndex, ref s);
                        seg = s;
                    }
                    break;

                case FBMediaInfoCore.TMediaTrackTypeCore.mttImage:
                    {
                        // Images have no track length, so the end comes from the duration
                        // argument, and the sample length is the difference of two GetSampleByTime
                        // results: pos 2 with duration 3 gives samples for 5 s minus samples for 2
                        // s.
                        double dEndPosSecs = pos + duration;
                        CheckProjectDuration(dEndPosSecs);


                        long lengthSample =
                            EditorCore.GetSampleByTime(dEndPosSecs) - sample;
                        FBEditorWrappersAndHelpers.TImageSegment s = null;
                        bInserted = SegmentsManager.InsertImageFile(sample,
                            lengthSample, fileName, ref s);
                        seg = s;
                    }
                    break;
            }

            // Every segment sharing the inserted segment's CurrentMovieObjectId becomes a
            // MovieObject, and all of them share one new MovieObjectTrack.
            if (bInserted && seg != null)
            {
                var moTrack = new MovieObjectTrack(this);

                var segs = GetAllSegments().Where(x => x.CurrentMovieObjectId == seg.CurrentMovieObjectId);
                foreach (var s in segs)
                {
                    var newObj = MovieObject.Create(this, moTrack, s);
                    if (newObj != null)
                    {
                        if (newObj.IsVisual)
                        {
                            if (!trackInfo.bIsWebCam
                                && !trackInfo.bIsScreenUnderWebCam
                                && !trackInfo.bIsAreaUnderMouseCursor)
                            {
                                // Ordinary visual media is centred and fitted; the recorder helper
                                // tracks keep the placement set during preprocessing.
                                newObj.MOVisualBase.CenterAndFit();
                            }
                        }

                        // A video counts as a GIF when its source file extension, lowercased, is
                        // .gif; such objects loop.
                        bool isGif = newObj.MOType == global::FBEditorCore.TFBMovieObjectType.Video
                            && System.IO.Path.GetExtension(mediaItem.SourceFileName).ToLower() == ".gif";
                        if (isGif)
                        {
                            newObj.MOBase.Loop = true;
                        }

                        // An explicit subType wins over the Gif subtype, which is applied only
                        // when none was passed.
                        if (subType.HasValue)
                        {
                            newObj.MOBase.SubType = subType.Value;
                        }
                        else if (isGif)
                        {
                            newObj.MOBase.SubType = MovieObjectUISubType.Gif;
                        }

                        newObj.MOBase.SourceFileName = mediaItem.SourceFileName;
                        newObj.UpdateProperties();
                    }
                    // Add runs even when Create returned null, so the returned array can hold null
                    // entries; the cursor filter below skips them.
                    newObjects.Add(newObj);
                }
            }

            // When the setting is on, each new cursor object is smoothed with the
            // MovieObjectCursor default parameters.
            if (app.editorSettings.AutoApplyCursorSmooth)
            {
                foreach (var obj in newObjects.Where(x => x is MovieObjectCursor))
                {
                    (obj as MovieObjectCursor).SmoothCursor(MovieObjectCursor.defaultSmoothCursorTauIdleSecs,
                        MovieObjectCursor.defaultSmoothCursorTauDragSecs,
                        MovieObjectCursor.defaultSmoothCursorDragTimeoutSecs,
                        MovieObjectCursor.defaultSmoothCursorEstimateTauIdleFromMousePointerFPS,
                        MovieObjectCursor.defaultSmoothCursorTauNumerator);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {newObjects.Count}");

            return newObjects.ToArray();
        }

        /// <summary>
        /// Stores global objects, which belongs to the whole project, not to any track
        /// </summary>
        /// <param name="obj"></param>
        public void AddGlobalObject(MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Global objects belong to no track; depths are recalculated after each addition.
            _GlobalObjects.Add(obj);
            UpdateObjectsDepth();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Creates a subtitle object starting at 0 and spanning the current video duration, or
        /// DefaultObjectDuration when the project is still empty; it is registered as a global
        /// object only when creation succeeds, and null is returned otherwise.
        /// </summary>
        public MovieObjectSubtitle InsertNewSubtitle(string subtitles, string language, FBSubtitlesProps props)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            double videoDuration = EditorCore.VideoDuration;
            if (videoDuration == 0)
            {
                videoDuration = DefaultObjectDuration;
            }

            var newObj = MovieObjectSubtitle.CreateNew(this, subtitles, language, 0, videoDuration, 0, 1, props);
            if (newObj != null)
            {
                AddGlobalObject(newObj);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {newObj != null}");

            return newObj;
        }

        /// <summary>
        /// Change project duration
        /// </summary>
        /// <param name="newDurationRequired"></param>
        public void CheckProjectDuration(double newDurationRequired)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter");

            // Duration only grows: a required length at or below the current one leaves everything
            // untouched, and thumbnail generation stops on all objects before the length changes.
            if (EditorCore.VideoDuration < newDurationRequired)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), $"Stop thumbnails generation for all objects");

                foreach (var obj in AllObjects)
                {
                    obj.StopGenerateCache();
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), $"EditorCore.VideoDuration {EditorCore.VideoDuration}, new length: {newDurationRequired}");
                EditorCore.VideoDuration = newDurationRequired;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Creates new text object, adds it to the project
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="duration"></param>
        /// <param name="textProps"></param>
        /// <param name="centerPoint"></param>
        /// <returns></returns>
        public MovieObjectText CreateText(double pos, double duration, MOText textProps, Point? centerPoint = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter pos: {pos}, duration: {duration}");

            // Creation is done entirely by MovieObjectText.CreateNew; this wrapper logs and
            // returns its result, which may be null, as do the other Create wrappers below.
            var newObj = MovieObjectText.CreateNew(this, pos, duration, textProps, centerPoint);

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {newObj != null}");

            return newObj;
        }

        /// <summary>
        /// Creates new SVG object, adds it to the project
        /// </summary>
        /// <param name="svg"></param>
        /// <param name="pos"></param>
        /// <param name="duration"></param>
        /// <param name="templateId"></param>
        /// <param name="centerPoint"></param>
        /// <returns></returns>
        public MovieObjectSvg CreateSvg(string svg, double pos, double duration, string templateId, bool fixedStrokeWidth,
            Color? overrideColor = null, Point? centerPoint = null, Size? size = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter pos: {pos}, duration: {duration}, " +
                $"fixedStrokeWidth: {fixedStrokeWidth}");

            // Color, centre and size overrides are passed through unchanged; when omitted they
            // arrive as null.
            var newObj = MovieObjectSvg.CreateNew(this, svg, pos, duration, templateId, fixedStrokeWidth,
                overrideColor, centerPoint, size);

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {newObj != null}");

            return newObj;
        }

        /// <summary>
        /// Creates new WPF shape object, adds it to the project
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="duration"></param>
        /// <param name="strokeColor"></param>
        /// <param name="centerPoint"></param>
        /// <returns></returns>
        public MovieObjectWpfShape CreateWpfShape(MOWpfShapeType type, double pos, double duration, Color? strokeColor = null, Point? centerPoint = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter pos: {pos}, duration: {duration}");

            // The shape type and optional stroke color go straight to
            // MovieObjectWpfShape.CreateNew.
            var newObj = MovieObjectWpfShape.CreateNew(this, type, pos, duration, strokeColor, centerPoint);

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {newObj != null}");

            return newObj;
        }

        /// <summary>
        /// Creates an emoji object through MovieObjectEmoji.CreateNew at the given position and
        /// duration, optionally centred at a point, and returns its result, which may be null.
        /// </summary>
        public MovieObjectEmoji CreateEmoji(string emoji, double pos, double duration, Point? centerPoint = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter pos: {pos}, duration: {duration}");

            var newObj = MovieObjectEmoji.CreateNew(this, emoji, pos, duration, centerPoint);

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {newObj != null}");

            return newObj;
        }

        /// <summary>
        /// Creates new blur object, adds it to the project
        /// </summary>
        /// <param name="blurKind"></param>
        /// <param name="pos"></param>
        /// <param name="duration"></param>
        /// <param name="centerPoint"></param>
        /// <returns></returns>
        public MovieObjectBlur CreateBlur(MOBlurKind blurKind, double pos, double duration, Point? centerPoint = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter blurKind: {blurKind}, pos: {pos}, duration: {duration}");

            var newObj = MovieObjectBlur.CreateNew(this, blurKind, pos, duration, centerPoint);

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {newObj != null}");

            return newObj;
        }

        /// <summary>
        /// Creates new cursor zoom object
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="duration"></param>
        /// <param name="parentObj"></param>
        /// <returns></returns>
        public MovieObjectCursorZoom CreateCursorZoom(double pos, double duration, MovieObject parentObj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter pos: {pos}, duration: {duration}");

            // The cursor zoom is created against the given parent object.
            var newObj = MovieObjectCursorZoom.CreateNew(this, pos, duration, parentObj);

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {newObj != null}");

            return newObj;
        }

        /// <summary>
        /// Creates new zoom-pan object
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="zoomInDuration">Time in seconds to *zoom in*, *zoom out* duration will be calculated to keep the same zoom rate as *zoom in* </param>
        /// <param name="parentObj"></param>
        /// <returns></returns>
        public MovieObjectZoomPan CreateZoomPan(double pos, double zoomInDuration, MovieObject parentObj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter pos: {pos}, zoomInDuration: {zoomInDuration}");

            // The motion kind is fixed to Easing; callers cannot choose another here.
            var newObj = MovieObjectZoomPan.CreateNew(this, MOZoomPanMotionKind.Easing, pos, zoomInDuration, parentObj);

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {newObj != null}");

            return newObj;
        }

        /// <summary>
        /// Creates new layout keyframe object
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="transitionDuration"></param>
        /// <param name="parentObj"></param>
        /// <returns></returns>
        public MovieObjectLayoutKeyframe CreateLayoutKeyframe(double pos, double transitionDuration, MovieObject parentObj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter pos: {pos}, transitionDuration: {transitionDuration}");

            // Unlike the other factories, the layout keyframe also receives EditorCore, with the
            // motion kind fixed to Easing.
            var newObj = MovieObjectLayoutKeyframe.CreateNew(
                this, EditorCore, MOLayoutKeyframeMotionKind.Easing, pos, transitionDuration, parentObj);

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {newObj != null}");

            return newObj;
        }

        /// <summary>
        /// Deletes object "normally", without ripple effect - only delete the object itself without affecting other objects
        /// It also deletes child objects, such as transitions
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool DeleteMovieObject(MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter, id: {obj.Id}, type: {obj.MOType}");
            bool bRes;
            // Fades and cross-fades are removed through their parent, so these branches need a
            // non-null Parent; a cross-fade goes through this manager's DeleteCrossFade and the
            // fades through the parent's own methods, while every other object deletes itself.
            if ((obj is MovieObjectCrossFadeOut))
            {
                bRes = DeleteCrossFade(obj.Parent);
            }
            else if ((obj is MovieObjectFadeIn))
            {
                bRes = obj.Parent.DeleteFadeIn();
            }
            else if ((obj is MovieObjectFadeOut))
            {
                bRes = obj.Parent.DeleteFadeOut();
            }
            else
            {
                bRes = obj.Delete();
            }

            // A failed delete is only logged; the result is still returned to the caller.
            if (!bRes)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), $"Failed obj.Delete");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {bRes}");
            return bRes;
        }

        /// <summary>
        /// Deletes object with ripple effect - also moves all objects next to the deleted one to close the gap after deletion
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool RippleDeleteMovieObject(MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter, id: {obj.Id}, type: {obj.MOType}");
            // Track, start and duration are captured before Delete so the gap can be closed from
            // values read before deletion.
            var track = obj.MOTrack;
            var objStartPos = obj.StartTime;
            var objDuration = obj.Duration;

            bool bRes = obj.Delete();
            if (bRes)
            {
                // Objects with no track, such as global objects, are deleted without any gap
                // closing.
                if (track != null)
                {
                    DeleteEmptySpace(track, objStartPos, objDuration);
                }
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), $"Failed obj.Delete");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {bRes}");
            return bRes;
        }

        /// <summary>
        /// Close the gap in the track
        /// </summary>
        /// <param name="track"></param>
        /// <param name="startTime"></param>
        /// <param name="duration"></param>
        /// <returns></returns>
        public bool DeleteEmptySpace(MovieObjectTrack track, double startTime, double duration)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter, startTime: {startTime}, duration: {duration}");

            bool bRes = true;

            // Objects starting strictly after startTime move left by duration, earliest first;
            // ToArray snapshots the list so the loop does not enumerate track.Objects while
            // objects move. Gap at 10 s of length 4: starts 15 and 20 become 11 and 16. The method
            // returns true in every case.
            foreach (var obj in track.Objects.Where(x => x.StartTime > startTime)
                .OrderBy(x => x.StartTime).ToArray())
            {
                obj.MoveResize(MovieObject.ResizeMode.Move, obj.StartTime - duration, false);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {bRes}");
            return bRes;
        }

        /// <summary>
        /// Changes object position or/and duration
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="mode"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public bool MoveResizeMovieObject(MovieObject obj, MovieObject.ResizeMode mode, double position)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter, id: {obj?.Id}, " +
                $"segment id: {obj?.SegmentId}, type: {obj?.MOType}, mode: {mode}, position: {position}");

            bool bRes = false;
            if (obj != null)
            {
                // A null object or one that may not be moved returns false; the disallowed case
                // also logs a warning.
                if (obj.IsMoveResizeAllowed())
                {
                    // The queue is null when EditorCore or FBSceneCore is null, and using accepts
                    // a null resource; it is disposed only after MoveResize returns.
                    using (var q = EditorCore?.FBSceneCore?.CreateAutoStopStartQueue()) // Stop recorders if needed
                    {
                        // CanUse false only logs a warning; the move still goes ahead.
                        if (q != null && !q.CanUse)
                        {
                            BBLog.Warning(MethodBase.GetCurrentMethod(), $"CreateAutoStopStartQueue CanUse false");
                        }
                        bRes = obj.MoveResize(mode, position, false);
                    }

                }
                else
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), $"Move/resize isn't allowed for the object");
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {bRes}");
            return bRes;
        }
        #endregion Main functionality
    }
}
