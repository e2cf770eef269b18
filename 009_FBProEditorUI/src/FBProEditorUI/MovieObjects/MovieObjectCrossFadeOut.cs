/*
 * Models the outgoing half of a cross transition: a fixed-length, right-aligned transition segment
 * at the end of a clip. It mirrors the incoming class. CreateNew builds and wraps the segment, and
 * each SetCross* method deletes existing siblings and sets the first half of a curve or video
 * range. The video, MP4 and push setters also take a still image of the next clip's first frame.
 * UpdateLength pushes this transition's duration onto the next clip's incoming half, keeping both
 * halves the same length. Per-type depth placement complements the incoming class.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using FBEditorWrappersAndHelpers;
using FBUtils;
using FBEditorCore;
using FBThirdPartyToolkit;
using BBLogLibraryCore;
using System.Reflection;
using FBProEditorUI.Data;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObjectCrossFadeOut : MovieObjectTransition
    {
        protected override void UpdateBottomDepth(ref int depth)
        {
            // Only the video type is placed in the bottom pass. MP4, color and push are placed in
            // UpdateTopDepth.
            if (MOTransition.TransitionType == MOTransitionType.CrossVideo)
            {
                Depth = depth++;
            }
        }

        protected override void UpdateTopDepth(ref int depth)
        {
            // Video places its companion transition and then the still image, since this object
            // already took a bottom depth. MP4 places itself, then the image. Push places itself
            // through UpdateDepthInternal, then the image. Depth is passed by reference, so each
            // placement sees the value left by the one before.
            switch (MOTransition.TransitionType)
            {
                case MOTransitionType.CrossVideo:
                    _Siblings.FirstOrDefault(x => x is MovieObjectTransition)?.UpdateDepth(ref depth);
                    _Siblings.FirstOrDefault(x => x is MovieObjectImage)?.UpdateDepth(ref depth);
                    break;
                case MOTransitionType.CrossMP4:
                    Depth = depth++;
                    _Siblings.FirstOrDefault(x => x is MovieObjectImage)?.UpdateDepth(ref depth);
                    break;
                case MOTransitionType.CrossColor:
                    UpdateDepthInternal(ref depth);
                    break;
                case MOTransitionType.CrossPush:
                    UpdateDepthInternal(ref depth);
                    _Siblings.FirstOrDefault(x => x is MovieObjectImage)?.UpdateDepth(ref depth);
                    break;
            }
        }
        public override void UpdateLength()
        {
            base.UpdateLength();
            // Finds the clip after this transition's parent on the same track. If that clip has an
            // incoming half, its length is set to this transition's duration. Parent and its track
            // are used without a null check here, so both must be set.
            MovieObject nextObj = Parent.MOTrack.GetNextObject(Parent, null);
            if (nextObj?.HasCrossFadeIn == true)
                nextObj.CrossFadeIn.SetLength(MOTransition.TransitionDuration);
        }

        protected override bool MoveResize(ResizeMode mode, bool searchForPlace, double pos, MovieObject selfObject, bool noSiblingInvalidate = false)
        {
            bool ret = base.MoveResize(mode, searchForPlace, pos, selfObject, noSiblingInvalidate);
            // As in the incoming class, the MP4 sample length is refreshed only after a successful
            // move or resize.
            if (ret == true)
            {
                SetLengthToProps();
            }
           
            return ret;
        }

        private void SetLengthToProps()
        {
            if (MOTransition.TransitionType == MOTransitionType.CrossMP4)
            {
                // Only the MP4 type writes, storing the sample count in FadeInAudioSamplesLength,
                // the same field the incoming class uses.
                VideoEffectParameters.FadeInAudioSamplesLength = SamplesCount;
                UpdateVideoEffectParameters();
            }
        }

        public override void SetLength(double duration)
        {
            base.SetLength(duration);
            SetLengthToProps();
        }

        public void SetCrossMP4Fade(MovieObject nextObj, string mediaPath, bool keepAspectRatio)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            foreach (var o in _Siblings)
            {
                o.Delete();
            }

            FBUtils.FBMediaItem mi = EditorCore.fbProjectSettings.AddMedia(mediaPath, false, false);
            // If the media cannot be added, the method logs and returns after the siblings are
            // already deleted, and the effect parameters stay unchanged.
            if (mi == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed adding media");
                return;
            }

            string fileName = EditorCore.fbProjectSettings.GetMediaPathRelative(mi.FileName);

            VideoEffectParameters.TransitionVideo = fileName;
            // The outgoing half plays the transition video from 0 to 50 percent, and the incoming
            // half continues from 50 to 100.
            VideoEffectParameters.FadeInTransitionVideoStart_0_100 = 0;
            VideoEffectParameters.FadeInTransitionVideoEnd_0_100 = 50;
            SetLengthToProps();
            // The still image is taken from the next clip's first frame.
            CreateStaticImage(nextObj, TFramePositionTypeCore.ftFirstFrame);
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void SetCrossColorFade(BBColor color)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            foreach (var o in _Siblings)
            {
                o.Delete();
            }

            // Ease cubic takes the 0 to 0.5 part of the OutCubic curve. The linear case rises from
            // 0 to 1, the reverse of the incoming half's 1 to 0.
            if (MOTransition.TransitionCurve == MOTransitionCurve.EaseCubic)
            {
                VideoEffectParameters.TransitionCurve = MovieObjectTransition.GetPartCurve(TEaseInOutCurve.GetCurve(TEaseInOutCurve.TCurveType.OutCubic, 100, false), 0, 0.5, true);
            }
            else
            {
                VideoEffectParameters.TransitionCurve = new Tuple<double, double>[] {
                        new Tuple<double, double>(0, 0),
                        new Tuple<double, double>(1, 1)};
            }
            VideoEffectParameters.ThroughColorBGRA = color.ARGB;
            UpdateVideoEffectParameters();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void SetCrossVideoFade(MovieObject nextObj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            foreach (var o in _Siblings)
            {
                o.Delete();
            }

            // Linear case: this object falls from 1 to 0.5, and the companion created below rises
            // from 0 to 0.5. Both end at 0.5, the value at which the incoming half's pair starts.
            if (MOTransition.TransitionCurve == MOTransitionCurve.EaseCubic)
            {
                VideoEffectParameters.TransitionCurve = MovieObjectTransition.GetPartCurve(TEaseInOutCurve.GetCurve(TEaseInOutCurve.TCurveType.OutCubic, 100, true), 0, 0.5, false);
            }
            else
            {
                VideoEffectParameters.TransitionCurve = new Tuple<double, double>[] {
                        new Tuple<double, double>(0, 1),
                        new Tuple<double, double>(1, 0.5)};
            }
            UpdateVideoEffectParameters();
            // The companion is a plain CrossFade with the same start and length. As a sibling,
            // UpdateTopDepth places it and the next SetCross* call deletes it.
            MovieObjectTransition trans2 = CreateNew(moManager, TFBTransitionVideoEffectKindCore.CrossFade, StartSample, SamplesCount);
            AddSibling(trans2, true);
            if (MOTransition.TransitionCurve == MOTransitionCurve.EaseCubic)
            {
                trans2.VideoEffectParameters.TransitionCurve = MovieObjectTransition.GetPartCurve(TEaseInOutCurve.GetCurve(TEaseInOutCurve.TCurveType.OutCubic, 100, false), 0, 0.5, false);
            }
            else
            {
                trans2.VideoEffectParameters.TransitionCurve = new Tuple<double, double>[] {
                        new Tuple<double, double>(0, 0),
                        new Tuple<double, double>(1, 0.5)};
            }
            trans2.UpdateVideoEffectParameters();

            // Set image
            CreateStaticImage(nextObj, TFramePositionTypeCore.ftFirstFrame);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void SetCrossVideoPush(MovieObject nextObj, TPushTransitionDirectionCore pushDirection)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            foreach (var o in _Siblings)
            {
                o.Delete();
            }

            if (MOTransition.TransitionCurve == MOTransitionCurve.EaseCubic)
            {
                // Push uses the same 0 to 0.5 shape as the video fade's companion and stores the
                // direction. No companion is created.
                VideoEffectParameters.TransitionCurve = MovieObjectTransition.GetPartCurve(TEaseInOutCurve.GetCurve(TEaseInOutCurve.TCurveType.OutCubic, 100, false), 0, 0.5, false);
            }
            else
            {
                VideoEffectParameters.TransitionCurve = new Tuple<double, double>[] {
                        new Tuple<double, double>(0, 0),
                        new Tuple<double, double>(1, 0.5)};
            }
            VideoEffectParameters.PushTransitionDirection = pushDirection;
            UpdateVideoEffectParameters();

            // Set image
            CreateStaticImage(nextObj, TFramePositionTypeCore.ftFirstFrame);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns the duration of the incoming half on the clip after the parent. Each link
        /// (parent, track, next clip, incoming half) is null-checked, and 0.0 is returned when any
        /// of them is missing.
        /// </summary>
        public double GetRelatedCrossFadeInDuration()
        {
            MovieObject baseMO = Parent;
            MovieObject rightMo = baseMO?.MOTrack?.GetNextObject(baseMO, null);
            return rightMo?.CrossFadeIn?.Duration ?? 0.0;
        }

        /// <summary>
        /// Same steps as the incoming class's CreateNew, but with subtype CrossFadeOut and right
        /// alignment of the fixed length. The result is wrapped without a track.
        /// </summary>
        public static MovieObjectCrossFadeOut CreateNew(MOManager moManager, MOTransitionType transitionType,
            MOTransitionCurve transitionCurve,
            long startSample, long samplesCount, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            MovieObjectTransition mo = MovieObjectTransition.CreateNew(moManager, GetEffectKind(transitionType), startSample, samplesCount);
            mo.MOTransition.TemplateId = templateId;
            mo.MOBase.SubType = MovieObjectUISubType.CrossFadeOut;
            mo.MOBase.FixedLength = moManager.EditorCore.GetSampleTime(samplesCount);
            mo.MOBase.FixedLengthAlignment = MovieObjectFixedLengthAlignment.Right;
            mo.MOTransition.TransitionType = transitionType;
            mo.MOTransition.TransitionCurve = transitionCurve;
            mo.SaveMOBase();

            MovieObjectCrossFadeOut moNew = new MovieObjectCrossFadeOut(moManager, null, mo.segment);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", moNew != null);
            return moNew;
        }

        public MovieObjectCrossFadeOut(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
        {
        }
    }
}
