/*
 * Fade-in transition object whose behavior depends on MOTransition.TransitionType. A FadeColor
 * fade takes its depth in the top pass, and every other kind takes it in the bottom pass. For
 * FadeMP4, the audio fade-in length in the effect parameters is copied from SamplesCount after
 * each successful move or resize and after SetLength. SetMP4Fade, SetOpacityFade and SetColorFade
 * each fill in the effect parameters for one fade style. CreateNew builds a transition through the
 * base factory, stamps fade-in metadata, saves it, and wraps the segment in a new
 * MovieObjectFadeIn.
 */
using System;
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBThirdPartyToolkit;

namespace FBProEditorUI.MovieObjects
{
	public class MovieObjectFadeIn : MovieObjectTransition
	{
		//////////////////////////////////////////////////////////////////////
		public MovieObjectFadeIn(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
		{
		}

		protected override void UpdateBottomDepth(ref int depth)
		{
			// Color fades are skipped here and placed by UpdateTopDepth instead, so each fade kind
			// gets its depth in exactly one pass.
			if (MOTransition.TransitionType != MOTransitionType.FadeColor)
			{
				UpdateDepthInternal(ref depth);
			}
		}

		protected override void UpdateTopDepth(ref int depth)
		{
			if (MOTransition.TransitionType == MOTransitionType.FadeColor)
			{
				UpdateDepthInternal(ref depth);
			}
		}
		
		protected override bool MoveResize(ResizeMode mode, bool searchForPlace, double pos, MovieObject selfObject, bool noSiblingInvalidate = false)
		{
			var ret = base.MoveResize(mode, searchForPlace, pos, selfObject, noSiblingInvalidate);
			// Only a move or resize that succeeded updates the stored fade length.
			if (ret)
			{
				SetLengthToProps();
			}
			return ret;
		}

		//////////////////////////////////////////////////////////////////////

		private void SetLengthToProps()
		{
			// Only MP4 fades carry an audio fade length; other kinds leave the effect parameters
			// untouched here.
			if (MOTransition.TransitionType == MOTransitionType.FadeMP4)
			{
				VideoEffectParameters.FadeInAudioSamplesLength = SamplesCount;
				UpdateVideoEffectParameters();
			}
		}
		
		//////////////////////////////////////////////////////////////////////
		
		public override void SetLength(double duration)
		{
			// The copy runs after the base call, so it picks up whatever SamplesCount the base
			// length change left.
			base.SetLength(duration);
			SetLengthToProps();
		}
		
		//////////////////////////////////////////////////////////////////////

		public void SetMP4Fade(string mediaPath, bool keepAspectRatio)
		{
			BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
			
			//Add video file to project
			var mediaItem = EditorCore.fbProjectSettings.AddMedia(mediaPath);
			// When the file can't be added, nothing is logged beyond the error and the transition
			// parameters stay as they were.
			if (mediaItem == null)
			{
				BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Failed adding media");
				return;
			}

			//Get relative media path
			var mediaPathRel = EditorCore.fbProjectSettings.GetMediaPathRelative(mediaItem.FileName);

			//Set transition properties
			VideoEffectParameters.TransitionVideo = mediaPathRel;
			// Plays the whole transition video, from 0 to 100 percent.
			VideoEffectParameters.FadeInTransitionVideoStart_0_100 = 0;
			VideoEffectParameters.FadeInTransitionVideoEnd_0_100 = 100;
			VideoEffectParameters.UseDestinationAspectRatioForVideoTransition = keepAspectRatio;
			
			//Update length
			SetLengthToProps();
			
			BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
		}

		public void SetOpacityFade()
		{
			BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

			//Set transition properties
			if (MOTransition.TransitionCurve == MOTransitionCurve.EaseCubic)
			{
				// An eased fade uses a 100-point InCubic curve; any other curve choice gets a
				// straight line from (0,0) to (1,1).
				VideoEffectParameters.TransitionCurve = TEaseInOutCurve.GetCurve(TEaseInOutCurve.TCurveType.InCubic, 100);
			}
			else
			{
				VideoEffectParameters.TransitionCurve = new[] { new Tuple<double, double>(0, 0), new Tuple<double, double>(1, 1) };
			}
			UpdateVideoEffectParameters();

			BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
		}

		public void SetColorFade(BBColor color)
		{
			BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

			//Set transition properties
			if (MOTransition.TransitionCurve == MOTransitionCurve.EaseCubic)
			{
				// Makes the same curve choice as the opacity fade, but with the extra flag set.
				// The linear case runs from 1 down to 0, the reverse of the opacity line.
				VideoEffectParameters.TransitionCurve = TEaseInOutCurve.GetCurve(TEaseInOutCurve.TCurveType.InCubic, 100, true);
			}
			else
			{
				VideoEffectParameters.TransitionCurve = new[] { new Tuple<double, double>(0, 1), new Tuple<double, double>(1, 0) };
			}
			
			VideoEffectParameters.ThroughColorBGRA = color.ARGB;
			
			UpdateVideoEffectParameters();

			BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
		}

		//////////////////////////////////////////////////////////////////////

		public static new MovieObjectFadeIn CreateNew(MOManager moManager, MOTransitionType transitionType, MOTransitionCurve transitionCurve, long startSample, long samplesCount, string templateId)
		{
			BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

			//Create effect with FixedLength base properties
			var obj = CreateNew(moManager, GetEffectKind(transitionType), startSample, samplesCount) as MovieObjectTransition;
			obj.MOTransition.TemplateId = templateId;
			obj.MOBase.SubType = MovieObjectUISubType.FadeIn;
			// The fixed length is the sample count converted to time, aligned left.
			obj.MOBase.FixedLength = moManager.EditorCore.GetSampleTime(samplesCount);
			obj.MOBase.FixedLengthAlignment = MovieObjectFixedLengthAlignment.Left;

			//Set transition properties
			obj.MOTransition.TransitionType = transitionType;
			obj.MOTransition.TransitionCurve = transitionCurve;
			// The base is saved before the segment is wrapped in a new MovieObjectFadeIn, which is
			// created with no track.
			obj.SaveMOBase();

			var ret = new MovieObjectFadeIn(moManager, null, obj.segment);
			BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", ret != null);
			return ret;
		}
	}
}
