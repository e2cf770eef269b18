/*
 * Models a one-sided fade at the end of a clip, with no companion transition or still image.
 * CreateNew builds a right-aligned, fixed-length transition segment and wraps it in this class.
 * SetMP4Fade, SetOpacityFade or SetColorFade then configures the effect parameters. Color fades
 * are placed in the top depth pass and all other types in the bottom pass. For MP4 fades, the
 * fade-out audio sample length follows the sample count after moves, resizes and length changes.
 */
using System;
using System.Xml.Serialization;
using FBEditorWrappersAndHelpers;
using FBThirdPartyToolkit;
using FBUtils;
using BBLogLibraryCore;
using System.Reflection;
using FBEditorCore;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObjectFadeOut : MovieObjectTransition
    {
        protected override void UpdateBottomDepth(ref int depth)
        {
            // transitions are always at bottom by default
            if (MOTransition.TransitionType != MOTransitionType.FadeColor)
            {
                UpdateDepthInternal(ref depth);
            }
        }
        /// <summary>
        /// Together with UpdateBottomDepth, this puts each object in exactly one of the two passes,
        /// chosen by whether its type is FadeColor.
        /// </summary>
        protected override void UpdateTopDepth(ref int depth)
        {
            if (MOTransition.TransitionType == MOTransitionType.FadeColor)
            {
                UpdateDepthInternal(ref depth);
            }
        }

        protected override bool MoveResize(ResizeMode mode, bool searchForPlace, double pos, MovieObject selfObject, bool noSiblingInvalidate = false)
        {
            bool ret = base.MoveResize(mode, searchForPlace, pos, selfObject, noSiblingInvalidate);
            if (ret == true)
            {
                SetLengthToProps();
            }

            return ret;
        }

        private void SetLengthToProps()
        {
            // Only FadeMP4 writes, storing the sample count in FadeOutAudioSamplesLength.
            if (MOTransition.TransitionType == MOTransitionType.FadeMP4)
            {
                VideoEffectParameters.FadeOutAudioSamplesLength = SamplesCount;
                UpdateVideoEffectParameters();
            }
        }

        public override void SetLength(double duration)
        {
            base.SetLength(duration);
            SetLengthToProps();
        }

        public void SetMP4Fade(string mediaPath, bool keepAspectRatio)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBUtils.FBMediaItem mi = EditorCore.fbProjectSettings.AddMedia(mediaPath, false, false);

            // If the media cannot be added, the method logs the failure and changes nothing else.
            if (mi == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed adding media");
                return;
            }

            string fileName = EditorCore.fbProjectSettings.GetMediaPathRelative(mi.FileName);

            VideoEffectParameters.TransitionVideo = fileName;
            // The whole transition video, 0 to 100 percent, plays over this single fade.
            VideoEffectParameters.FadeOutTransitionVideoStart_0_100 = 0;
            VideoEffectParameters.FadeOutTransitionVideoEnd_0_100 = 100;
            VideoEffectParameters.UseDestinationAspectRatioForVideoTransition = keepAspectRatio;
            // This method calls UpdateVideoEffectParameters only through SetLengthToProps, which
            // runs it only when the type is FadeMP4.
            SetLengthToProps();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void SetOpacityFade()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Opacity uses the whole 100-point OutCubic curve, not part of it. The linear case
            // falls from 1 to 0.
            if (MOTransition.TransitionCurve == MOTransitionCurve.EaseCubic)
            {
                VideoEffectParameters.TransitionCurve = TEaseInOutCurve.GetCurve(TEaseInOutCurve.TCurveType.OutCubic, 100, true);
            }
            else
            {
                VideoEffectParameters.TransitionCurve = new Tuple<double, double>[] {
                        new Tuple<double, double>(0, 1),
                        new Tuple<double, double>(1, 0)};
            }
            UpdateVideoEffectParameters();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void SetColorFade( BBColor color)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Color fade runs the other way: 0 to 1 in the linear case, and false instead of true
            // as the curve flag.
            if (MOTransition.TransitionCurve == MOTransitionCurve.EaseCubic)
            {
                VideoEffectParameters.TransitionCurve = TEaseInOutCurve.GetCurve(TEaseInOutCurve.TCurveType.OutCubic, 100, false);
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


        /// <summary>
        /// Uses subtype FadeOut and right alignment. As in the cross classes, the settings are
        /// saved to the segment before it is wrapped in a new object without a track.
        /// </summary>
        public static MovieObjectFadeOut CreateNew(MOManager moManager, MOTransitionType  transitionType, MOTransitionCurve  transitionCurve, 
            long startSample, long samplesCount, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            MovieObjectTransition mo = MovieObjectTransition.CreateNew(moManager, GetEffectKind(transitionType), startSample, samplesCount);
            mo.MOTransition.TemplateId = templateId;
            mo.MOBase.SubType = MovieObjectUISubType.FadeOut;
            mo.MOBase.FixedLength = moManager.EditorCore.GetSampleTime(samplesCount);
            mo.MOBase.FixedLengthAlignment = MovieObjectFixedLengthAlignment.Right;
            mo.MOTransition.TransitionType = transitionType;
            mo.MOTransition.TransitionCurve = transitionCurve;
            mo.SaveMOBase();

            MovieObjectFadeOut moNew = new MovieObjectFadeOut(moManager, null, mo.segment);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", moNew != null);
            return moNew;
        }

        public MovieObjectFadeOut(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
        {
        }
    }
}
