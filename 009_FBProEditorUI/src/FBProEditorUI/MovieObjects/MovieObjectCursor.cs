/*
 * Movie object for a mouse pointer segment on the timeline. It turns the MOCursor settings into
 * the segment's mouse pointer parameters and pushes them on construction and on every
 * UpdateProperties call. It also replaces its segment with a newly generated smoothed pointer
 * track in two ways: SmoothCursor, with explicit timing options and always starting from the
 * original raw track, or AutoSmoothCursor, directly from the current segment. Both write a new
 * media file, insert it as a segment, copy placement from the old segment, remove the old one and
 * refresh. CreateCopy duplicates the object with a cloned segment and cloned settings.
 */
using System;
using System.Linq;
using System.Reflection;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBThirdPartyToolkit;
using System.Collections.Generic;
using BBLogLibraryCore;

namespace FBProEditorUI.MovieObjects
{
    //Movie MOCursor, also refered to as MovieObject
    public class MovieObjectCursor : MovieObject
    {
        public override bool IsSpeedAllowed()
        {
            return true;
        }

        /// <summary>
        /// Default arguments that match SmoothCursor's parameter list; the values are in seconds
        /// except the flag and the numerator.
        /// </summary>
        public static readonly double defaultSmoothCursorTauIdleSecs = 0.120;
        public static readonly double defaultSmoothCursorTauDragSecs = 0.010;
        public static readonly double defaultSmoothCursorDragTimeoutSecs = 0.400;
        public static readonly bool defaultSmoothCursorEstimateTauIdleFromMousePointerFPS = true;
        public static readonly double defaultSmoothCursorTauNumerator = 2.0;

        public MOCursor MOCursor => MOBase as MOCursor;

        protected override Type GetObjectType()
        {
            return typeof(MOCursor);
        }

        protected TFBMousePointerSegment cursorSegment => segment as TFBMousePointerSegment;

        /// <summary>
        /// Read once from the segment and cached. If the segment returns nothing, a new default
        /// object is used. After SmoothCursor or AutoSmoothCursor swaps the segment, this cached
        /// object is reused and pushed to the new segment.
        /// </summary>
        protected TMousePointerParametersCore _CursorParameters;
        public TMousePointerParametersCore CursorParameters
        {
            get
            {
                if (_CursorParameters == null)
                    _CursorParameters = cursorSegment.GetMousePointerParameters();
                if (_CursorParameters == null)
                    _CursorParameters = new TMousePointerParametersCore();
                return _CursorParameters;
            }
        }

        /// <summary>
        /// Adds the raw track that smoothing started from, so the project keeps referring to that
        /// file after the segment now plays a generated one.
        /// </summary>
        protected override string[] GetMediaFiles()
        {
            var mediaFiles = base.GetMediaFiles();
            if (!string.IsNullOrEmpty(MOCursor.OriginalMouseTrack))
            {
                mediaFiles = mediaFiles.Union(new string[] { MOCursor.OriginalMouseTrack }).Distinct().ToArray();
            }
            return mediaFiles;
        }

        public MovieObjectCursor(MOManager moManager, MovieObjectTrack moTrack, TSegment segment)
          : base(moManager, moTrack, segment)
        {
            UpdateCursorParameters();
        }

        public override void UpdateProperties()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            base.UpdateProperties();
            UpdateCursorParameters();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void UpdateCursorParameters()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // With the defaults (ShowHighlight false, HightlightClicks true) this gives a
            // highlight size of 0 and a click duration of 0. Setting ShowHighlight true gives a
            // size of 64 and 250 ms of click highlight.
            CursorParameters.HighlightSize = MOCursor.ShowHighlight ? MOCursor.Size : 0;
            CursorParameters.HighlightColorBGRA = MOCursor.HighlightColor.ARGB;
            CursorParameters.MouseClickHighlightGap = 5;
            CursorParameters.MouseClickHighlightThickness = 5;
            CursorParameters.MouseClickHighlightDurationMs = (MOCursor.ShowHighlight && MOCursor.HightlightClicks) ? 250 : 0;
            CursorParameters.ClicksColorBGRA = MOCursor.ClicksColor.ARGB;
            CursorParameters.DrawPointer = true;
            CursorParameters.FrameDurationMs = 200;
            // The backing field is passed directly; the CursorParameters reads above have already
            // made it non-null.
            cursorSegment.UpdateMousePointerParameters(_CursorParameters);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns null if the segment clone fails. On success, the copy shares this object's
        /// manager and track, gets a cloned MOCursor (with its colour caches reset by
        /// MOCursor.Clone), and has its parameters pushed by UpdateProperties.
        /// </summary>
        public MovieObjectCursor CreateCopy()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            MovieObjectCursor result = null;
            TSegment newCursorSegment = null;
            if (cursorSegment.Clone(ref newCursorSegment))
            {
                result = new MovieObjectCursor(moManager, MOTrack, newCursorSegment);
                result.UpdateMOBase((this.MOCursor.Clone() as MOBase));
                result.UpdateProperties();
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, cursorSegment.Clone failed");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result != null);
            return result;
        }

        public bool SmoothCursor(double tauIdleSecs, double tauDragSecs, double dragTimeoutSecs, bool estimateTauIdleFromMousePointerFPS, double tauNumerator)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The output goes to a new file named with a random GUID under Media, so repeated runs
            // do not overwrite earlier results.
            var smoothOptions = new TMousePointerSmoothOptionsCore()
            {
                MousePointerFileRelative = $"Media\\{Guid.NewGuid()}.mp4",
                TauIdleSecs = tauIdleSecs,
                TauDragSecs = tauDragSecs,
                DragTimeoutSecs = dragTimeoutSecs,
                EstimateTauIdleFromMousePointerFPS = estimateTauIdleFromMousePointerFPS,
                TauNumerator = tauNumerator,
            };
            TFBMousePointerSegment originalMousePointerSegment = null;
            TFBMovieObjectCore originalMousePointerSegmentMovieObject = this.MovieObjectCore;
            //using a different cursor than segment's one
            if (!string.IsNullOrEmpty(MOCursor.OriginalMouseTrack))
            {
                if (!moManager.SegmentsManager.InsertMousePointerTrack(0, MOCursor.OriginalMouseTrack, MOCursor.OriginalMouseTrackId, ref originalMousePointerSegment))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with false, failed SegmentsManager.InsertMousePointerTrack on original mouse track");
                    return false;
                }
                originalMousePointerSegmentMovieObject = originalMousePointerSegment.CurrentMovieObject;
            }
            // This is the step that produces the file named in smoothOptions; the next step only
            // inserts that file as a track.
            bool success = originalMousePointerSegmentMovieObject.CreateSmoothedMousePointerMovements(smoothOptions);
            if (success)
            {
                TFBMousePointerSegment mousePointerSegment = null;
                success = moManager.SegmentsManager.InsertMousePointerTrack(0, smoothOptions.MousePointerFileRelative, 0, ref mousePointerSegment);
                if (success)
                {
                    EditorCore.fbProjectSettings.AddMediaRelative(smoothOptions.MousePointerFileRelative);
                    // Recorded only on the first successful run, using the pre-swap MediaName and
                    // MediaTrackId, so later runs keep pointing at the true raw track.
                    if (string.IsNullOrEmpty(MOCursor.OriginalMouseTrack))
                    {
                        //keep original track
                        MOCursor.OriginalMouseTrack = MediaName;
                        MOCursor.OriginalMouseTrackId = MediaTrackId;
                    }
                    // The new segment takes over the old one's depth, timeline start and length,
                    // and media offset before the old segment is removed. This keeps the cursor in
                    // the same place, and UpdateProperties then re-applies the settings to the new
                    // segment.
                    mousePointerSegment.Depth = Depth;
                    mousePointerSegment.SetStartAndLength(StartSample, SamplesCount);
                    mousePointerSegment.ShiftMediaStartPosition(StartMediaSample, false);
                    segment.Remove();
                    segment = mousePointerSegment;
                    UpdateProperties();
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed SegmentsManager.InsertMousePointerTrack");
                }
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed MovieObjectCore.CreateSmoothedMousePointerMovements");
            }
            //remove temp segment
            originalMousePointerSegment?.Remove();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", success);
            return success;
        }

        /// <summary>
        /// Smooths through the current segment itself, with no option set, no temporary segment and
        /// no OriginalMouseTrack bookkeeping. After it swaps the segment, a later SmoothCursor call
        /// without a recorded original would start from this smoothed track. The placement copy and
        /// swap match SmoothCursor.
        /// </summary>
        public bool AutoSmoothCursor()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            string mousePointerFileRelative = $"Media\\{Guid.NewGuid()}.mp4";
            bool success = segment.SmoothMousePointer(mousePointerFileRelative, true);
            if (success)
            {
                TFBMousePointerSegment mousePointerSegment = null;
                success = moManager.SegmentsManager.InsertMousePointerTrack(0, mousePointerFileRelative, 0, ref mousePointerSegment);
                if (success)
                {
                    EditorCore.fbProjectSettings.AddMediaRelative( mousePointerFileRelative);
                    mousePointerSegment.Depth = Depth;
                    mousePointerSegment.SetStartAndLength(StartSample, SamplesCount);
                    mousePointerSegment.ShiftMediaStartPosition(StartMediaSample, false);
                    segment.Remove();
                    segment = mousePointerSegment;
                    UpdateProperties();
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed SegmentsManager.InsertMousePointerTrack");
                }
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed segment.SmoothMousePointer");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", success);
            return success;
        }

    }
}
