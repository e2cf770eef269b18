/*
 * Represents a video segment on the timeline. It supplies the timeline settings, decides which
 * dragged objects it accepts, and sets its depth from its subtype. A thumbnail generator is taken
 * from the manager when the object is built; it serves thumbnails and cache files and is released
 * when the cache is closed. UpdateProperties pushes loop and corner settings into the segment
 * before the base update runs. InvalidateSiblings keeps the core object's child list in step with
 * its video siblings.
 */
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObjectVideo : MovieObject
    {
        public static readonly double TrackHeight = 56;
        public static readonly bool VisibleAtTimeline = true;
        public static readonly bool AllowFadeAsDragDrop = true;

        public override double GetTrackHeight()
        {
            return TrackHeight;
        }

        public override bool GetVisibleAtTimeline()
        {
            return VisibleAtTimeline;
        }

        public override bool GetAllowFadeAsDragDrop()
        {
            return AllowFadeAsDragDrop;
        }

        public override bool GetAllowFlip()
        {
            return true;
        }

        /// <summary>
        /// VideoEffect and Transition drops are accepted only when a VideoEffect sibling already
        /// exists, and property drops only when a property sibling exists. Text images are always
        /// accepted, paths only as layout keyframes, and every other type is refused.
        /// </summary>
        public override bool IsCustomDropObjectAllowed(TFBMovieObjectType moType, MovieObjectUISubType? moSubType = default(MovieObjectUISubType?))
        {
            switch (moType)
            {
                case TFBMovieObjectType.VideoEffect:
                case TFBMovieObjectType.Transition:
                    return Siblings.Any(x => x.MOType == TFBMovieObjectType.VideoEffect);

                case TFBMovieObjectType.motProperty:
                    return Siblings.Any(x => x.MOType == TFBMovieObjectType.motProperty);

                case TFBMovieObjectType.TextImage:
                    return true;

                case TFBMovieObjectType.motPath:
                    return moSubType == MovieObjectUISubType.LayoutKeyframe;

                default:
                    return false;
            }
        }

        public override bool IsSpeedAllowed()
        {
            return true;
        }

        /// <summary>
        /// The webcam-underlay and cursor-area subtypes get fixed depths 1 and 2. Other subtypes,
        /// or a missing MOVideo, use the base order.
        /// </summary>
        public override int GetDepthOrder()
        {
            switch (MOVideo?.SubType)
            {
                case MovieObjectUISubType.VideoScreenUnderWebcam:
                    return 1;
                case MovieObjectUISubType.VideoAreaUnderMouseCursor:
                    return 2;
                default:
                    return base.GetDepthOrder();
            }
        }

        /// <summary>
        /// A top-level video, whose parent is not a video, takes its depth in the bottom pass, and
        /// a video nested under another video takes it in the top pass, so each video is ordered in
        /// exactly one pass.
        /// </summary>
        protected override void UpdateBottomDepth(ref int depth)
        {
            if (!(Parent is MovieObjectVideo))
                UpdateDepthInternal(ref depth);
        }

        protected override void UpdateTopDepth(ref int depth)
        {
            if (Parent is MovieObjectVideo)
                UpdateDepthInternal(ref depth);
        }

        public new MOVideo MOVideo
        {
            get { return MOBase as MOVideo; }
        }

        /// <summary>
        /// Set in the constructor and used by StopGenerateCache, GetCacheFiles and GetThumb.
        /// CloseCache releases it through the manager but leaves this field set.
        /// </summary>
        protected Data.ThumbGenerator thumbGenerator;
        public Data.ThumbGenerator ThumbGenerator
        {
            get { return thumbGenerator; }
        }

        public override void CloseCache()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            base.CloseCache();
            moManager.ReleaseGenerator<Data.ThumbGenerator>(this);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void StopGenerateCache()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            base.StopGenerateCache();
            thumbGenerator.StopGenerateCache();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override IEnumerable<string> GetCacheFiles()
        {
            return base.GetCacheFiles().Union(thumbGenerator.GetCacheFiles()).Distinct();
        }

        public BitmapSource GetThumb(long sample, long prevSample)
        {
            return thumbGenerator.GetThumb(segment, sample, prevSample);
        }

        protected override Type GetObjectType()
        {
            return typeof(MOVideo);
        }

        /// <summary>
        /// The corner radius is the fraction times half the shorter side. For example, at 200×100
        /// with 0.5, the radius is 0.5 × 100 / 2 = 25. Edge softness is 1 whenever there is any
        /// radius. Segment values are set before base.UpdateProperties runs.
        /// </summary>
        public override void UpdateProperties()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (segment != null)
            {
                segment.Loop = MOBase.Loop;

                double minSize = Math.Min(MOVideo.Size.Width, MOVideo.Size.Height);
                segment.CornersRadius = MOVideo.CornerRadiusNum * minSize / 2;

                segment.CornersEdgeSoftness_0_1 = MOVideo.CornerRadiusNum > 0 ? 1d : 0d;
            }
            base.UpdateProperties();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// After the base update, the core child list is reconciled. The ids that should remain are
        /// the current children that are still video objects in the scene, plus the ids of all
        /// video siblings. Children outside that set are detached, and missing ones are attached.
        /// For example, children {A, B}, where A is no longer a scene video, plus a video sibling
        /// C, result in A being detached and C attached.
        /// </summary>
        public override void InvalidateSiblings(double newStartTime, double newEndTime, ResizeMode? mode = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            base.InvalidateSiblings(newStartTime, newEndTime, mode);

            //remove childs without sibling and add sibling without childs
            var childIds = MovieObjectCore.GetChildIds();
            var actualIds = EditorCore.FBSceneCore.MovieObjects.Where(x => x.Type == TFBMovieObjectType.Video && childIds.Contains(x.Id)).Select(x => x.Id);
            actualIds = actualIds.Union(Siblings.Where(x => x.MOType == TFBMovieObjectType.Video).Select(x => x.Id)).ToArray().Distinct();

            //remove
            foreach (var id in childIds.Where(x => !actualIds.Contains(x)))
                MovieObjectCore.DetachChild(id);

            //add
            foreach (var id in actualIds.Where(x => !childIds.Contains(x)))
                MovieObjectCore.AttachChild(id);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public MovieObjectVideo(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
        {
            thumbGenerator = moManager.GetGenerator<Data.ThumbGenerator>(this);
        }
    }
}
