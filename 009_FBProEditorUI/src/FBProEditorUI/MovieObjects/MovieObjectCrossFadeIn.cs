/*
 * Models the incoming half of a cross transition: a fixed-length, left-aligned transition segment
 * at the start of a clip. CreateNew builds the segment, records type, curve and template on it,
 * and wraps it in this class. One of the SetCross* methods then deletes existing siblings and
 * configures the effect parameters. Some also add a companion transition or a still image of the
 * previous clip's last frame. Depth placement depends on the transition type, and every length
 * change is copied into the MP4 audio sample length.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using FBEditorWrappersAndHelpers;
using FBThirdPartyToolkit;
using FBEditorCore;
using BBLogLibraryCore;
using System.Reflection;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObjectCrossFadeIn : MovieObjectTransition
    {
        /// <summary>
        /// For video, MP4 and push, siblings are placed first (for video: the companion transition,
        /// then the still image), and this object takes the next depth. Each assignment increments
        /// depth, so later objects get higher values. Color and any other type get no depth in this
        /// pass.
        /// </summary>
        protected override void UpdateBottomDepth(ref int depth)
        {
            switch (MOTransition.TransitionType)
            {
                case MOTransitionType.CrossVideo:
                    _Siblings.FirstOrDefault(x => x is MovieObjectTransition)?.UpdateDepth(ref depth);
                    _Siblings.FirstOrDefault(x => x is MovieObjectImage)?.UpdateDepth(ref depth);
                    Depth = depth++;
                    break;
                case MOTransitionType.CrossMP4:
                    _Siblings.FirstOrDefault(x => x is MovieObjectImage)?.UpdateDepth(ref depth);
                    Depth = depth++;
                    break;
                case MOTransitionType.CrossPush:
                    _Siblings.FirstOrDefault(x => x is MovieObjectImage)?.UpdateDepth(ref depth);
                    Depth = depth++;
                    break;
            }
        }

        protected override void UpdateTopDepth(ref int depth)
        {
            // Only the color type is placed in the top pass. Video, MP4 and push are placed in
            // UpdateBottomDepth.
            if (MOTransition.TransitionType == MOTransitionType.CrossColor)
            {
                UpdateDepthInternal(ref depth);
            }
        }


        protected override bool MoveResize(ResizeMode mode, bool searchForPlace, double pos, MovieObject selfObject, bool noSiblingInvalidate = false)
        {
            bool ret = base.MoveResize(mode, searchForPlace, pos, selfObject, noSiblingInvalidate);
            // The length properties are refreshed only when the base move or resize succeeds. A
            // rejected move leaves the stored MP4 sample length as it was.
            if (ret == true)
            {
                SetLengthToProps();
            }

            return ret;
        }

        private void SetLengthToProps()
        {
            // Only the MP4 type stores the sample count in the effect parameters. For every other
            // type this method does nothing.
            if (MOTransition.TransitionType == MOTransitionType.CrossMP4)
            {
                VideoEffectParameters.FadeInAudioSamplesLength = SamplesCount;
                UpdateVideoEffectParameters();
            }
        }

        public override void SetLength(double duration)
        {
            base.SetLength(duration);
            SetLengthToProps();
        }

        public void SetCrossMP4Fade(MovieObject prevObj, string mediaPath, bool keepAspectRatio)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Each SetCross* method clears existing siblings first, so switching type leaves no
            // companion transition or still image from a previous setup.
            foreach (var o in _Siblings)
            {
                o.Delete();
            }

            FBUtils.FBMediaItem mi = EditorCore.fbProjectSettings.AddMedia(mediaPath, false, false);
            // If the media cannot be added, the method logs and returns. The siblings are already
            // deleted at that point, and the effect parameters stay unchanged.
            if (mi == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed adding media");
                return;
            }

            string fileName = EditorCore.fbProjectSettings.GetMediaPathRelative(mi.FileName);

            VideoEffectParameters.TransitionVideo = fileName;
            // The incoming half plays the transition video from its 50 percent point to 100. The
            // outgoing half in MovieObjectCrossFadeOut plays 0 to 50, so together they cover the
            // whole video.
            VideoEffectParameters.FadeInTransitionVideoStart_0_100 = 50;
            VideoEffectParameters.FadeInTransitionVideoEnd_0_100 = 100;
            VideoEffectParameters.UseDestinationAspectRatioForVideoTransition = keepAspectRatio;

            SetLengthToProps();
            // The still image is taken from the previous clip's last frame.
            CreateStaticImage(prevObj, TFramePositionTypeCore.ftLastFrame);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void SetCrossColorFade(BBColor color)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            foreach (var o in _Siblings)
            {
                o.Delete();
            }
            


            // Ease cubic takes the 0.5 to 1 part of a 100-point OutCubic curve. The linear case
            // runs from 1 at the start to 0 at the end, the reverse of the outgoing half's 0 to 1.
            if (MOTransition.TransitionCurve == MOTransitionCurve.EaseCubic)
            {
                VideoEffectParameters.TransitionCurve = MovieObjectTransition.GetPartCurve(TEaseInOutCurve.GetCurve(TEaseInOutCurve.TCurveType.OutCubic, 100, true), 0.5, 1, true);
            }
            else
            {
                VideoEffectParameters.TransitionCurve = new Tuple<double, double>[] {
                        new Tuple<double, double>(0, 1),
                        new Tuple<double, double>(1, 0)};
            }
            VideoEffectParameters.ThroughColorBGRA = color.ARGB;
            UpdateVideoEffectParameters();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void SetCrossVideoFade(MovieObject prevObj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            foreach (var o in _Siblings)
            {
                o.Delete();
            }

            // Linear case: this object rises from 0.5 to 1, while the companion created below
            // falls from 0.5 to 0. At the start both are 0.5, where the outgoing half's pair ends.
            if (MOTransition.TransitionCurve == MOTransitionCurve.EaseCubic)
            {
                VideoEffectParameters.TransitionCurve = MovieObjectTransition.GetPartCurve(TEaseInOutCurve.GetCurve(TEaseInOutCurve.TCurveType.OutCubic, 100, false), 0.5, 1, false);
            }
            else
            {
                VideoEffectParameters.TransitionCurve = new Tuple<double, double>[] {
                        new Tuple<double, double>(0, 0.5),
                        new Tuple<double, double>(1, 1)};
            }
            UpdateVideoEffectParameters();

            // The companion is a plain CrossFade with the same start and length. As a sibling, it
            // is deleted by the next SetCross* call and placed by UpdateBottomDepth ahead of the
            // still image.
            MovieObjectTransition trans2 = CreateNew(moManager, TFBTransitionVideoEffectKindCore.CrossFade, StartSample, SamplesCount);
            AddSibling(trans2, true);
            if (MOTransition.TransitionCurve == MOTransitionCurve.EaseCubic)
            {
                trans2.VideoEffectParameters.TransitionCurve = MovieObjectTransition.GetPartCurve(TEaseInOutCurve.GetCurve(TEaseInOutCurve.TCurveType.OutCubic, 100, true), 0.5, 1, false);
            }
            else
            {
                trans2.VideoEffectParameters.TransitionCurve = new Tuple<double, double>[] {
                        new Tuple<double, double>(0, 0.5),
                        new Tuple<double, double>(1, 0)};
            }
            trans2.UpdateVideoEffectParameters();

            // Set image
            CreateStaticImage(prevObj, TFramePositionTypeCore.ftLastFrame);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void SetCrossVideoPush(MovieObject prevObj, TPushTransitionDirectionCore pushDirection)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            foreach (var o in _Siblings)
            {
                o.Delete();
            }


            // Push uses the same curve as the video fade's main transition and adds a direction.
            // No companion transition is created, only the still image.
            if (MOTransition.TransitionCurve == MOTransitionCurve.EaseCubic)
            {
                VideoEffectParameters.TransitionCurve = MovieObjectTransition.GetPartCurve(TEaseInOutCurve.GetCurve(TEaseInOutCurve.TCurveType.OutCubic, 100, false), 0.5, 1, false);
            }
            else
            {
                VideoEffectParameters.TransitionCurve = new Tuple<double, double>[] {
                        new Tuple<double, double>(0, 0.5),
                        new Tuple<double, double>(1, 1)};
            }
            VideoEffectParameters.PushTransitionDirection = pushDirection;
            UpdateVideoEffectParameters();

            // Set image
            CreateStaticImage(prevObj, TFramePositionTypeCore.ftLastFrame);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// Builds a plain transition segment, then wraps that same segment in a new object of this
        /// class. Template, subtype, fixed length, type and curve are saved with SaveMOBase before
        /// wrapping, so the new object reads them. It is created without a track.
        /// </summary>
        public static MovieObjectCrossFadeIn CreateNew(MOManager moManager, MOTransitionType transitionType,
            MOTransitionCurve transitionCurve,
            long startSample, long samplesCount, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            MovieObjectTransition mo = MovieObjectTransition.CreateNew(moManager, GetEffectKind(transitionType), startSample, samplesCount);
            mo.MOTransition.TemplateId = templateId;
            mo.MOBase.SubType = MovieObjectUISubType.CrossFadeIn;
            // The fixed length is the sample count converted to time. It is aligned left, while
            // both fade-out classes align right.
            mo.MOBase.FixedLength = moManager.EditorCore.GetSampleTime(samplesCount);
            mo.MOBase.FixedLengthAlignment = MovieObjectFixedLengthAlignment.Left;
            mo.MOTransition.TransitionType = transitionType;
            mo.MOTransition.TransitionCurve = transitionCurve;
            mo.SaveMOBase();

            MovieObjectCrossFadeIn moNew = new MovieObjectCrossFadeIn(moManager, null, mo.segment);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", moNew!=null);
            return moNew;
        }

        public MovieObjectCrossFadeIn(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
        {
        }
    }
}
