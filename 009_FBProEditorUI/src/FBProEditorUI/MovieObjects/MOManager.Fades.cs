/*
 * Rebuilds the manager's tracks from the editor state's saved track layout, exports that layout
 * again, and attaches fade and cross-fade transitions to movie objects as siblings. LoadTracks
 * creates one MovieObject per segment, then walks the saved tracks to give each object a track and
 * reattach its saved siblings recursively. Leftover subtitles and images go to the global list.
 * The fade methods share one pattern: convert the duration to samples, remove the fades or
 * cross-fades the new one would overlap, then create the transition at the object's start or end
 * and add it as a sibling. GetTracks and GetMovieObjects produce the same Id/SegmentId tree that
 * LoadTracks and ProcessSiblings read back.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Properties;
using FBThirdPartyToolkit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;

namespace FBProEditorUI.MovieObjects
{
    public partial class MOManager
    {
        /// <summary>
        /// Replaces all current track contents with objects built from GetAllSegments and arranged
        /// by EditorState.Tracks.
        /// </summary>
        private void LoadTracks()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Set before any track changes so depth recalculation is deferred; it is cleared and
            // UpdateObjectsDepth runs once after the rebuild.
            disableUpdateObjectsDepth = true;
            // Edit elements and their siblings are detached from their controls before the list is
            // cleared, so no control stays bound to an object from the previous layout; Union
            // drops an element that also appears as a sibling.
            foreach (var ed in EditElements.Union(EditElements.SelectMany(x => x.Siblings)))
                ed.RemoveControl();
            EditElements.Clear();
            ClearTracks();
            // Pool of freshly created objects; each is removed when a track item or sibling claims
            // it, so whatever remains at the end was referenced by no saved track.
            var list = new List<MovieObject>();
            // Segments missing either the movie object or its segment are logged and never reach
            // the pool.
            foreach (var fs in GetAllSegments())
                if (fs.CurrentMovieObject != null && fs.MovieObjectSegment != null)
                    list.Add(MovieObject.Create(this, null, fs));
                else
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed to create object id: {0}, segment id: {1}", fs.CurrentMovieObject?.Id, fs.MovieObjectSegment?.Id);
            // Tracks are walked from last to first and each new track is inserted at index 0, so
            // _Tracks ends in the saved order: for saved A, B, C, C is inserted, then B before it,
            // then A, giving A, B, C.
            for (var idx = EditorState.Tracks.Count - 1; idx >= 0; idx--)
            {
                var ft = EditorState.Tracks[idx];
                var mt = new MovieObjectTrack(this);
                _Tracks.Insert(0, mt);
                foreach (var item in ft.Items)
                {
                    // An object must match both Id and SegmentId, since the same id can appear in
                    // several segments.
                    var obj = list.FirstOrDefault(x => x.Id == item.Id && x.SegmentId == item.SegmentId);
                    // The fallback compares the saved id with BaseId, still requiring the same
                    // SegmentId.
                    if (obj == null)
                        // Load project after save by new version as old version
                        obj = list.FirstOrDefault(x => x.BaseId == item.Id && x.SegmentId == item.SegmentId);
                    if (obj != null)
                    {
                        // Taking the match out of the pool stops a second track item with the same
                        // ids from claiming it.
                        list.Remove(obj);
                        obj.MOTrack = mt;
                        ProcessSiblings(item, obj, list);
                    }
                    else
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Failed to find object id: {0}, segment id: {1}", item.Id, item.SegmentId);
                }
            }
            // Only subtitle and image leftovers are kept, as global objects; any other leftover
            // type is logged and kept in no list here.
            foreach (var item in list)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Found object not presented in tracks: {0}, {1}-{2}", item.MOType, item.StartTime, item.EndTime);
                if (item is MovieObjectSubtitle || item is MovieObjectImage)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Subtitle or image objects are added to GlobalObjects");
                    _GlobalObjects.Add(item);
                }
                else
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Found objects that are not attached to any track, ignore them");
            }
            // Project duration is checked once every object has been placed on a track or in the
            // global list.
            CheckProjectDuration();
            disableUpdateObjectsDepth = false;
            UpdateObjectsDepth();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Reattaches the saved sibling tree of item under obj, recursing into each sibling's own
        /// siblings so nested objects are rebuilt at any depth. Matching uses the same Id/SegmentId
        /// rule and BaseId fallback as LoadTracks and consumes entries from the shared pool.
        /// </summary>
        private void ProcessSiblings(FBUtils.FBMovieObject item, MovieObject obj, List<MovieObject> list)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            foreach (var sItem in item.Siblings)
            {
                var sObj = list.FirstOrDefault(x => x.Id == sItem.Id && x.SegmentId == sItem.SegmentId);
                if (sObj == null)
                    // Load project after save by new version as old version
                    sObj = list.FirstOrDefault(x => x.BaseId == sItem.Id && x.SegmentId == sItem.SegmentId);
                if (sObj != null)
                {
                    // The pool entry is removed only when AddSibling reports success, so a
                    // rejected sibling stays behind and is handled as a leftover by LoadTracks;
                    // recursion continues into it either way.
                    if (obj.AddSibling(sObj, false))
                        list.Remove(sObj);
                    ProcessSiblings(sItem, sObj, list);
                }
                else
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed to find object's sibling id: {0}, segment id: {1}", sItem.Id, sItem.SegmentId);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Resets the previously edited control to null, then clears the tracks.
        /// </summary>
        public void Close()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            UpdatePrevEditControl(null);
            ClearTracks();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs two passes over all objects. The first passes each object starting before zero to
        /// MoveResize with ResizeLeft and 0. The second has each object invalidate its siblings
        /// over its own start-end range. The clamping pass comes first, so the sibling pass sees
        /// the corrected start times.
        /// </summary>
        public void InvalidateMovieObjects()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            foreach (var obj in AllObjects)
                if (obj.StartTime < 0) //due to smooth movement we our no objects with start time less then 0
                    obj.MoveResize(MovieObject.ResizeMode.ResizeLeft, 0, false);
            foreach (var obj in AllObjects)
                obj.InvalidateSiblings(obj.StartTime, obj.EndTime);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Optionally smooths every cursor object, then refreshes properties and siblings of all
        /// objects.
        /// </summary>
        private void UpdateMovieObjectsProperties(MOManagerInitMode mode)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Smoothing runs only for a newly processed v5 project or initial video, only when the
            // auto-smooth setting is on, and only when VideoDuration is at most 900.
            if ((mode == MOManagerInitMode.ProcessFBv5Project || mode == MOManagerInitMode.ProcessInitialVideo) && app.editorSettings.AutoApplyCursorSmooth && EditorCore.VideoDuration <= 900)
            {
                // Smooth cursor by default
                BBProgressDialog.Create(new BBProgressDialogOptions() { Text = Resources.Cursor_smoothing, VisibilityDelay = TimeSpan.FromSeconds(3), InfiniteProgress = true, HideCancel = true }).ShowWithAsyncTask((d, prm) =>
                {
                    // The dialog shows an infinite bar without a cancel button and becomes visible
                    // only after three seconds; the task returns false after logging any
                    // exception, true otherwise.
                    try
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Before smooth cursor for all MovieObjectCursor objects");
                        // Each cursor object is smoothed with the MovieObjectCursor default
                        // parameters.
                        foreach (var curobj in GetAllObjects<MovieObjectCursor>())
                            curobj.SmoothCursor(MovieObjectCursor.defaultSmoothCursorTauIdleSecs, MovieObjectCursor.defaultSmoothCursorTauDragSecs, MovieObjectCursor.defaultSmoothCursorDragTimeoutSecs, MovieObjectCursor.defaultSmoothCursorEstimateTauIdleFromMousePointerFPS, MovieObjectCursor.defaultSmoothCursorTauNumerator);
                        BBLog.Info(MethodBase.GetCurrentMethod(), "After smooth cursor for all MovieObjectCursor objects");
                    }
                    catch (Exception ex)
                    {
                        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                        return false;
                    }
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Smooth cursor success");
                    return true;
                }, null);
            }
            // This refresh runs whether or not smoothing was attempted.
            foreach (var obj in AllObjects)
                obj.UpdatePropertiesAndSiblings();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Gives every video and audio object without a SourceFileName a name: first from the
        /// project's media list, otherwise a generated numbered label.
        /// </summary>
        private void UpdateSourceFilenames()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var vIdx = 0;
            var aIdx = 0;
            // Video and audio objects are combined, keeping only those whose SourceFileName is
            // null or empty.
            foreach (var obj in GetAllObjects<MovieObjectVideo>().Cast<MovieObject>().Union(GetAllObjects<MovieObjectAudio>()).Where(x => string.IsNullOrEmpty(x.MOBase.SourceFileName)))
            {
                // Only the file-name part of MediaName is compared with the media list's FileName,
                // so entries from different folders still match.
                var sourceFilename = EditorCore.fbProjectSettings.MediaList.FirstOrDefault(x => x.FileName == Path.GetFileName(obj.MediaName))?.SourceFileName;
                // Fallback labels are numbered per kind and the counters advance only on fallback:
                // three unnamed videos get the Video resource string, then that string plus 1,
                // then plus 2.
                if (string.IsNullOrEmpty(sourceFilename))
                    if (obj is MovieObjectVideo)
                    {
                        sourceFilename = Resources.Video + (vIdx == 0 ? "" : vIdx.ToString());
                        vIdx++;
                    }
                    else
                    {
                        sourceFilename = Resources.Audio + (aIdx == 0 ? "" : aIdx.ToString());
                        aIdx++;
                    }
                obj.MOBase.SourceFileName = sourceFilename;
                // Properties are refreshed after each name change.
                obj.UpdateProperties();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Removes the cross-fade spanning obj and the next object on its track: the out half on
        /// obj and the in half on its successor. Returns false and changes nothing when obj is null
        /// or has no cross-fade out, so callers can pass GetPrevObject or GetNextObject results
        /// directly.
        /// </summary>
        public bool DeleteCrossFade(MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var res = false;
            if (obj?.HasCrossFadeOut == true)
            {
                obj.DeleteCrossFadeOut();
                // The in half is deleted only when obj has a track and a next object; the method
                // still returns true if only the out half existed.
                var nextObj = obj.MOTrack?.GetNextObject(obj);
                if (nextObj != null)
                    nextObj.DeleteCrossFadeIn();
                res = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Makes room for a new fade-in of the given duration. Any existing fade-in is removed, and
        /// so is a fade-out that starts before StartTime + duration: for an object at 10..14 with a
        /// fade-out at 12.5 and duration 3, 13 &gt; 12.5, so the fade-out goes too.
        /// </summary>
        private void RemoveFadeIn(MovieObject obj, double duration)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (obj.HasFadeIn)
                obj.DeleteFadeIn();
            if (obj.HasFadeOut && obj.StartTime + duration > obj.FadeOut.StartTime)
                obj.DeleteFadeOut();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Mirror of RemoveFadeIn for the end. A fade-in is removed if it ends after EndTime -
        /// duration: for 10..14 with a fade-in ending at 11.5 and duration 3, 11 &lt; 11.5, so it
        /// is deleted.
        /// </summary>
        private void RemoveFadeOut(MovieObject obj, double duration)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (obj.HasFadeOut)
                obj.DeleteFadeOut();
            if (obj.HasFadeIn && obj.EndTime - duration < obj.FadeIn.EndTime)
                obj.DeleteFadeIn();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Clears the joint between obj and nextObj for a new cross-fade whose halves each last
        /// duration. It removes obj's fade-out, nextObj's fade-in, and any plain fades they would
        /// overlap. It also deletes the cross-fade at obj's far end if it reaches past EndTime -
        /// duration, and the one after nextObj if it starts before StartTime + duration.
        /// </summary>
        private void CrossFadeCheckProject(MovieObject obj, MovieObject nextObj, double duration)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            RemoveFadeOut(obj, duration);
            RemoveFadeIn(nextObj, duration);
            // obj.MOTrack is not null here because callers reach this only after GetNextObject
            // found nextObj through that track.
            if (obj.HasCrossFadeIn && obj.CrossFadeIn.EndTime > obj.EndTime - duration)
                DeleteCrossFade(obj.MOTrack.GetPrevObject(obj));
            if (nextObj.HasCrossFadeOut && nextObj.CrossFadeOut.StartTime < nextObj.StartTime + duration)
                DeleteCrossFade(nextObj);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Builds a two-sided colour transition across the joint of obj and the next object on its
        /// track. An existing cross-fade out of obj is removed first, even if the new one is then
        /// rejected. Returns false and creates nothing when the half duration converts to zero
        /// samples, there is no next object, either object is not visual, or AreObjectsJoint is
        /// false.
        /// </summary>
        public bool CreateCrossColorFade(MovieObject obj, BBColor color, double totalDuration, MOTransitionCurve transitionCurve, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            DeleteCrossFade(obj);
            var res = false;
            // totalDuration is split evenly between the two halves: a total of 2 gives 1 at the
            // end of obj and 1 at the start of nextObj.
            var duration = totalDuration / 2;
            var durationSMP = EditorCore.GetSampleByTime(duration);
            var nextObj = obj?.MOTrack?.GetNextObject(obj);
            if (durationSMP > 0 && obj != null && nextObj != null && obj.IsVisual && nextObj.IsVisual && obj.AreObjectsJoint(nextObj))
            {
                CrossFadeCheckProject(obj, nextObj, duration);
                ////////// video1
                var crossOut = MovieObjectCrossFadeOut.CreateNew(this, MOTransitionType.CrossColor, transitionCurve, Math.Max(0, obj.StartSample + obj.SamplesCount - durationSMP), durationSMP, templateId);
                crossOut.SetCrossColorFade(color);
                obj.AddSibling(crossOut, true);
                ////////// video2
                var crossIn = MovieObjectCrossFadeIn.CreateNew(this, MOTransitionType.CrossColor, transitionCurve, nextObj.StartSample, durationSMP, templateId);
                crossIn.SetCrossColorFade(color);
                nextObj.AddSibling(crossIn, true);
                res = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Same checks, cleanup and placement as CreateCrossColorFade, but both halves use the
        /// media at mediaPath, with keepAspectRatio passed through.
        /// </summary>
        public bool CreateCrossMP4Fade(MovieObject obj, string mediaPath, double totalDuration, MOTransitionCurve transitionCurve, bool keepAspectRatio, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            DeleteCrossFade(obj);
            var res = false;
            var duration = totalDuration / 2;
            var durationSMP = EditorCore.GetSampleByTime(duration);
            var nextObj = obj?.MOTrack?.GetNextObject(obj);
            if (durationSMP > 0 && obj != null && nextObj != null && obj.IsVisual && nextObj.IsVisual && obj.AreObjectsJoint(nextObj))
            {
                CrossFadeCheckProject(obj, nextObj, duration);
                ////////// video1
                var crossOut = MovieObjectCrossFadeOut.CreateNew(this, MOTransitionType.CrossMP4, transitionCurve, Math.Max(0, obj.StartSample + obj.SamplesCount - durationSMP), durationSMP, templateId);
                // The out half is given nextObj and the in half is given obj, so each half refers
                // to the clip across the joint.
                crossOut.SetCrossMP4Fade(nextObj, mediaPath, keepAspectRatio);
                obj.AddSibling(crossOut, true);
                ////////// video2
                var crossIn = MovieObjectCrossFadeIn.CreateNew(this, MOTransitionType.CrossMP4, transitionCurve, nextObj.StartSample, durationSMP, templateId);
                crossIn.SetCrossMP4Fade(obj, mediaPath, keepAspectRatio);
                nextObj.AddSibling(crossIn, true);
                res = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Same checks, cleanup and placement as the other cross transitions; each half is set up
        /// as a video cross-fade referencing the opposite clip.
        /// </summary>
        public bool CreateCrossVideoFade(MovieObject obj, double totalDuration, MOTransitionCurve transitionCurve, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            DeleteCrossFade(obj);
            var res = false;
            var duration = totalDuration / 2;
            var durationSMP = EditorCore.GetSampleByTime(duration);
            var nextObj = obj?.MOTrack?.GetNextObject(obj);
            if (durationSMP > 0 && obj != null && nextObj != null && obj.IsVisual && nextObj.IsVisual && obj.AreObjectsJoint(nextObj))
            {
                CrossFadeCheckProject(obj, nextObj, duration);
                ////////// video1
                var crossOut = MovieObjectCrossFadeOut.CreateNew(this, MOTransitionType.CrossVideo, transitionCurve, Math.Max(0, obj.StartSample + obj.SamplesCount - durationSMP), durationSMP, templateId);
                crossOut.SetCrossVideoFade(nextObj);
                obj.AddSibling(crossOut, true);
                ////////// video2
                var crossIn = MovieObjectCrossFadeIn.CreateNew(this, MOTransitionType.CrossVideo, transitionCurve, nextObj.StartSample, durationSMP, templateId);
                crossIn.SetCrossVideoFade(obj);
                nextObj.AddSibling(crossIn, true);
                res = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Same checks, cleanup and placement as the other cross transitions; both halves get the
        /// opposite clip and the same pushDirection.
        /// </summary>
        public bool CreateCrossVideoPush(MovieObject obj, FBEditorCore.TPushTransitionDirectionCore pushDirection, double totalDuration, MOTransitionCurve transitionCurve, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            DeleteCrossFade(obj);
            var res = false;
            var duration = totalDuration / 2;
            var durationSMP = EditorCore.GetSampleByTime(duration);
            var nextObj = obj?.MOTrack?.GetNextObject(obj);
            if (durationSMP > 0 && obj != null && nextObj != null && obj.IsVisual && nextObj.IsVisual && obj.AreObjectsJoint(nextObj))
            {
                CrossFadeCheckProject(obj, nextObj, duration);
                ////////// video1
                var crossOut = MovieObjectCrossFadeOut.CreateNew(this, MOTransitionType.CrossPush, transitionCurve, Math.Max(0, obj.StartSample + obj.SamplesCount - durationSMP), durationSMP, templateId);
                crossOut.SetCrossVideoPush(nextObj, pushDirection);
                obj.AddSibling(crossOut, true);
                ////////// video2
                var crossIn = MovieObjectCrossFadeIn.CreateNew(this, MOTransitionType.CrossPush, transitionCurve, nextObj.StartSample, durationSMP, templateId);
                crossIn.SetCrossVideoPush(obj, pushDirection);
                nextObj.AddSibling(crossIn, true);
                res = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Clears what a new single-sided fade at one end of obj would collide with. For a fade-in
        /// it removes the incoming cross-fade from the previous object, the old fade-in, any
        /// overlapping fade-out, and obj's cross-fade out if that starts before StartTime +
        /// duration. A fade-out mirrors this at the end.
        /// </summary>
        private void FadeCheckProject(MovieObject obj, bool isFadeIn, double duration)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (isFadeIn)
            {
                // With no track, GetPrevObject is never reached and DeleteCrossFade receives null,
                // which it ignores.
                DeleteCrossFade(obj.MOTrack?.GetPrevObject(obj));
                RemoveFadeIn(obj, duration);
                if (obj.HasCrossFadeOut && obj.CrossFadeOut.StartTime < obj.StartTime + duration)
                    DeleteCrossFade(obj);
            }
            else
            {
                DeleteCrossFade(obj);
                RemoveFadeOut(obj, duration);
                if (obj.HasCrossFadeIn && obj.CrossFadeIn.EndTime > obj.EndTime - duration)
                    DeleteCrossFade(obj.MOTrack.GetPrevObject(obj));
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Adds a single colour fade at obj's start when isFadeIn is true, otherwise at its end.
        /// Returns false without touching obj when duration converts to zero samples or obj is
        /// null; otherwise conflicting fades are removed before the new one is attached.
        /// </summary>
        public bool CreateColorFade(MovieObject obj, bool isFadeIn, BBColor color, double duration, MOTransitionCurve transitionCurve, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var res = false;
            var durationSMP = EditorCore.GetSampleByTime(duration);
            if (durationSMP > 0 && obj != null)
            {
                FadeCheckProject(obj, isFadeIn, duration);
                MovieObjectTransition transition;
                if (isFadeIn)
                {
                    transition = MovieObjectFadeIn.CreateNew(this, MOTransitionType.FadeColor, transitionCurve, obj.StartSample, durationSMP, templateId);
                    (transition as MovieObjectFadeIn).SetColorFade(color);
                }
                else
                {
                    // A fade-out uses the same end-minus-duration start, clamped at 0, as the
                    // cross-fade out halves.
                    transition = MovieObjectFadeOut.CreateNew(this, MOTransitionType.FadeColor, transitionCurve, Math.Max(0, obj.StartSample + obj.SamplesCount - durationSMP), durationSMP, templateId);
                    (transition as MovieObjectFadeOut).SetColorFade(color);
                }
                obj.AddSibling(transition, true);
                res = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Same flow as CreateColorFade, with the fade using the media at mediaPath and
        /// keepAspectRatio passed through.
        /// </summary>
        public bool CreateMP4Fade(MovieObject obj, bool isFadeIn, string mediaPath, double duration, MOTransitionCurve transitionCurve, bool keepAspectRatio, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var res = false;
            var durationSMP = EditorCore.GetSampleByTime(duration);
            if (durationSMP > 0 && obj != null)
            {
                FadeCheckProject(obj, isFadeIn, duration);
                MovieObjectTransition transition;
                if (isFadeIn)
                {
                    transition = MovieObjectFadeIn.CreateNew(this, MOTransitionType.FadeMP4, transitionCurve, obj.StartSample, durationSMP, templateId);
                    (transition as MovieObjectFadeIn).SetMP4Fade(mediaPath, keepAspectRatio);
                }
                else
                {
                    transition = MovieObjectFadeOut.CreateNew(this, MOTransitionType.FadeMP4, transitionCurve, Math.Max(0, obj.StartSample + obj.SamplesCount - durationSMP), durationSMP, templateId);
                    (transition as MovieObjectFadeOut).SetMP4Fade(mediaPath, keepAspectRatio);
                }
                obj.AddSibling(transition, true);
                res = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Same flow as CreateColorFade, with an opacity fade that needs no extra settings.
        /// </summary>
        public bool CreateOpacityFade(MovieObject obj, bool isFadeIn, double duration, MOTransitionCurve transitionCurve, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var res = false;
            var durationSMP = EditorCore.GetSampleByTime(duration);
            if (durationSMP > 0 && obj != null)
            {
                FadeCheckProject(obj, isFadeIn, duration);
                MovieObjectTransition transition;
                if (isFadeIn)
                {
                    transition = MovieObjectFadeIn.CreateNew(this, MOTransitionType.FadeOpacity, transitionCurve, obj.StartSample, durationSMP, templateId);
                    (transition as MovieObjectFadeIn).SetOpacityFade();
                }
                else
                {
                    transition = MovieObjectFadeOut.CreateNew(this, MOTransitionType.FadeOpacity, transitionCurve, Math.Max(0, obj.StartSample + obj.SamplesCount - durationSMP), durationSMP, templateId);
                    (transition as MovieObjectFadeOut).SetOpacityFade();
                }
                obj.AddSibling(transition, true);
                res = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Converts objects into the Id/SegmentId tree that LoadTracks and ProcessSiblings read,
        /// recursing into siblings. Select is lazy, so new FBMovieObject instances are built each
        /// time the result is enumerated.
        /// </summary>
        private IEnumerable<FBUtils.FBMovieObject> GetMovieObjects(IEnumerable<MovieObject> objs)
        {
            return objs.Select(x =>
            {
                var obj = new FBUtils.FBMovieObject();
                obj.Id = x.Id;
                obj.SegmentId = x.SegmentId;
                if (x.SiblingsCount > 0)
                    obj.Siblings.AddRange(GetMovieObjects(x.Siblings));
                return obj;
            });
        }

        /// <summary>
        /// Yields one FBTrack per entry in _Tracks, in the same order, which LoadTracks restores;
        /// being lazy, it reflects _Tracks when it is enumerated.
        /// </summary>
        public IEnumerable<FBUtils.FBTrack> GetTracks()
        {
            return _Tracks.Select(x =>
            {
                var track = new FBUtils.FBTrack();
                track.Items.AddRange(GetMovieObjects(x.Objects));
                return track;
            });
        }

        /// <summary>
        /// Keeps _Tracks in step with track contents. A track that gains an object is inserted at
        /// the front if not yet listed; a track left empty after a removal is dropped. Depth is
        /// recalculated on every call, and obj is not used here.
        /// </summary>
        internal void TrackChanged(MovieObjectTrack track, MovieObject obj = null, bool added = false)
        {
            if (added && !_Tracks.Contains(track))
                _Tracks.Insert(0, track);
            if (!added && track.ObjectsCount == 0)
            {
                var idx = _Tracks.IndexOf(track);
                if (idx >= 0)
                    _Tracks.RemoveAt(idx);
            }
            UpdateObjectsDepth();
        }

        /// <summary>
        /// Null is ignored; the object is deleted before it leaves the global list.
        /// </summary>
        internal void DeleteGlobalObject(MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (obj != null)
            {
                obj.Delete();
                _GlobalObjects.Remove(obj);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void AttachObjectToParent(MovieObject target, MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            target.AddSibling(obj, true);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Candidates are all objects plus the siblings of title objects, with Union removing
        /// duplicates. They are filtered to those visible at pos and ordered by descending Depth,
        /// so the topmost comes first.
        /// </summary>
        public IEnumerable<MovieObject> ObjectsAtTime(double pos)
        {
            return AllObjects
                .Union(AllObjects.Where(x => x is MovieObjectTitle).SelectMany(x => x.Siblings))
                .Where(x => x.IsVisibleAtTime(pos)).OrderByDescending(x => x.Depth);
        }

        /// <summary>
        /// Hit-tests from the top down and returns the first object whose visual properties contain
        /// pnt at time pos, or null if none does.
        /// </summary>
        public MovieObject ObjectAtPoint(double pos, Point pnt)
        {
            var objs = ObjectsAtTime(pos);
            if (objs != null)
                foreach (var obj in objs)
                {
                    //skip not visible objects
                    var edObj = EditElements.FirstOrDefault(x => x.Object == obj);
                    // A disabled or non-selectable object is still hit-tested when it is the one
                    // being edited.
                    if ((!obj.Enabled || !obj.IsVisualSelectable) && obj != edObj?.Object)
                        continue;
                    //processing
                    var transform = obj.GetVisualTransformAtTime(pos);
                    // For the edited object, the live control's PropsVis is tested instead of
                    // MOVisualBase, so the hit matches what the control shows; a missing control
                    // or property set counts as a miss.
                    var prop = (obj != edObj?.Object ? obj.MOVisualBase : (edObj?.Control as MOVisualBaseControl)?.PropsVis);
                    if ((prop?.Contains(pos, pnt, transform)) ?? false)
                        return obj;
                }
            return null;
        }
    }
}
