using System;
using System.Windows;
using System.Windows.Media.Imaging;

using BBLogLibraryCore;

using FBEditorCore;
using FBTypesCore;

using System.Windows.Controls;
using System.Collections.Generic;

namespace FBEditorWrappersAndHelpers
{
    public partial class TSegment
    {
        #region General

        ///Clone and copies the segment with a different ID, but with all other new riddles.
        ///The clone is used as an undo/redo function object at the moment or when copying a segment
        ///for another multiselection purposes.
        ///
        ///This call copies the segment and generates a new segment id out of it. Segments are in the same layer
        ///with all its riddles. It can for example be used to copy segment that represents an audio effect
        ///so that it can be placed onto another subset of audio in the same movie.
        ///@param[out] pNewSegment - result if succeeded
		///@return - false if failed
        public bool Clone(ref TSegment pNewSegment)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				bool bCloneRenderingOnly = false;

				// Subtitles segments are cloned with rendering data only. Every other type gets a
				// full clone.
				if(SegmentType == TSegmentType.Subtitles)
				{
					bCloneRenderingOnly = true;
				}

				return pSegmentsManager.CloneSegment(this, bCloneRenderingOnly, ref pNewSegment);
			}
		}

		public bool CopyAsBytes(ref Byte[] pData)
            {
            using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
                return pSegmentsManager.CopySegmentAsBytes(this, ref pData);
            }
		}

		internal void SetNewId(
			int iNewId
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				// Only the in-memory id changes. MovieObjectSegment looks segments up by this id,
				// so the new id must already exist in the current movie object, or the segment
				// will read as missing.
				iID = iNewId;
			}
		}

        #endregion

        #region Image segments

        ///This method replaces the current underlying movie object with another image file. This is
        ///used when a new image segment is dragged over an existing one and replace visbility option is active (default at UI level, always resets 
        ///all effects to default values). The method deletes all riddles related to the
        ///image, creates a new movie object with the provided file and reinserts the new segments with riddles to
        ///the scene. This effectively pefrorms the same (more or less) like the delete and insert process would do
        ///but creates a transition effect by reinserting the segment on the exact same position with the same layer id.
        ///@param[in] sNewMediaFilenameRelative - the new image file, relative path
        ///@return - true if succeeded false otherwise
        public bool ReplaceImageFile(string sNewMediaFilenameRelative)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.ReplaceImageFile(this, sNewMediaFilenameRelative);
			}
		}

		/// <summary>
		/// Updates the segment image from the given bitmap within the given video refresh context.
		/// </summary>
        public bool UpdateImageInRefreshContext(
			BitmapSource pBitmap,
			TVideoRefreshContextCore pVideoRefreshContextCore
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.UpdateImageInRefreshContext(
					this,
					pBitmap,
					pVideoRefreshContextCore
				);
			}
		}


        #endregion

        #region Effects

        public bool UpdateVideoEffectParameters(
			TVideoEffectParametersCore pVideoEffectParameters
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.UpdateVideoEffectParameters(
					this,
					pVideoEffectParameters
				);
			}
		}

		public bool GetVideoEffectParameters(
			TVideoEffectParametersCore pVideoEffectParameters
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.GetVideoEffectParameters(
					this,
					pVideoEffectParameters
				);
			}
		}

		public TVideoEffectTypeCore GetVideoEffectType()
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.GetVideoEffectType(this);
			}
		}

		public bool UpdateAudioEffectParameters(
			TAudioEffectParametersCore pAudioEffectParameters
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.UpdateAudioEffectParameters(
					this,
					pAudioEffectParameters
				);
			}
		}

		public bool GetAudioEffectParameters(
			TAudioEffectParametersCore pAudioEffectParameters
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.GetAudioEffectParameters(
					this,
					pAudioEffectParameters
				);
			}
		}

		public TAudioEffectTypeCore GetAudioEffectType()
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.GetAudioEffectType(this);
			}
		}


        /// <summary>
        /// Builds a placeholder of the matching subclass with all ids at 0, for example as a target
        /// for SetState. Unknown, or any type not listed, throws instead of returning null.
        /// </summary>
        public static TSegment CreateEmpty(TSegmentsManager pSegmentsManager, TSegmentType SegmentType)
        {
            switch (SegmentType)
            {
                case TSegmentType.Video:
                return new TVideoSegment(pSegmentsManager, 0, 0, 0);

                case TSegmentType.Audio:
                return new TAudioSegment(pSegmentsManager, 0, 0, 0);

                case TSegmentType.Image:
                return new TImageSegment(pSegmentsManager, 0, 0, 0);

                case TSegmentType.FBMousePointer:
                return new TFBMousePointerSegment(pSegmentsManager, 0, 0, 0);

                case TSegmentType.Effect:
                    return new TEffectSegment(pSegmentsManager, 0, 0, 0);
                case TSegmentType.Subtitles:
                    return new TSubtitlesSegment(pSegmentsManager, 0, 0, 0);
            }

            throw new TNotImplementedException(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("SegmentType {0} is not supported", SegmentType));
        }

        public BitmapSource GetFrameImageFromMovieObjectSegment(long i64OffsetInSegmentInSceneAudioSamples, TFramePositionTypeCore FramePositionTypeCore)
        {
            using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
                return pSegmentsManager.GetFrameImageFromMovieObjectSegment(this, i64OffsetInSegmentInSceneAudioSamples, FramePositionTypeCore);
            }
        }

        public bool IsVisibleAtTimeUsingObjectsTimebase(double dTimeSecs)
        {
            // Time is in the movie object's own timebase, not the scene clock.
            return CurrentMovieObject.IsVisibleAtTimeUsingObjectsTimebase(Id, dTimeSecs);
        }

        #endregion

        #region Text

        public bool UpdateSubtitlesParameters(
			TSubtitlesParametersCore pSubtitlesParametersCore
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.UpdateSubtitlesParameters(
					this,
					pSubtitlesParametersCore
				);
			}
		}

		public TSubtitlesParametersCore GetSubtitlesParameters()
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.GetSubtitlesParameters(this);
			}
		}

		public void ReplaceSubtitlesFilenameDontReload(
			string sNewFilenameRelative
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				 pSegmentsManager.ReplaceSubtitlesFilenameDontReload(
					this,
					sNewFilenameRelative
				);
			}
		}

		public TSubtitleCore[] GetSubtitles(
			bool bIncludeEmptySubtitles
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				// Reads every subtitle of the current movie object, not just those within this
				// segment's range.
				return CurrentMovieObject.GetSubtitles(
					bIncludeEmptySubtitles
				);
			}
		}

		public bool DeleteSubtitle(int iUniqueId)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return CurrentMovieObject.DeleteSubtitle(iUniqueId);
			}
		}

		public bool UpdateSubtitleText(
			int iUniqueId,
			string sText
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return CurrentMovieObject.UpdateSubtitleText(iUniqueId, sText);
			}
		}

		public bool UpdateSubtitleTime(
			int iUniqueId,
			long lStartTimeMs,
			long lEndTimeMs
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return CurrentMovieObject.UpdateSubtitleTime(iUniqueId, lStartTimeMs, lEndTimeMs);
			}
		}

		public bool InsertSubtitle(
			long lStartTimeMs,
			long lEndTimeMs,
			string sText,
			ref int iUniqueId
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return CurrentMovieObject.InsertSubtitle(lStartTimeMs, lEndTimeMs, sText, ref iUniqueId);
			}
		}

		#endregion

        #region Segment drawing object properties

        public void SetOpacity(bool bEnabled, bool bMultiplyAlpha, double dOpacityValue_0_1)
        {
            using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
                // A failure is only logged; the caller gets no result to act on.
                if(!CurrentMovieObject.SetOpacity(Id, bEnabled, bMultiplyAlpha, dOpacityValue_0_1)){
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "CurrentMovieObject.SetOpacity error");
                }
            }
        }

        public bool GetOpacity(ref bool bEnabled, ref bool bMultiplyAlpha, ref double dOpacityValue_0_1)
        {
            using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
                // The ref values are valid only when this returns true; failures are also logged.
                bool res = CurrentMovieObject.GetOpacity(Id, ref bEnabled, ref bMultiplyAlpha, ref dOpacityValue_0_1);
                if(!res){
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "CurrentMovieObject.GetOpacity error");
                }
                return res;
            }
        }

		/// <summary>
		/// The name suggests a 0 to 2 range; any range check happens in the movie object, not here.
		/// </summary>
		public double Volume_0_2
		{
			get{
				return CurrentMovieObject.GetSegmentVolumeById(Id);
			}
			set{
				// Volume is stored per segment id in the current movie object, so segments sharing
				// one object keep separate volumes.
				CurrentMovieObject.SetSegmentVolumeById(Id, value);
			}
		}

		#endregion

        #region Mouse pointer

        public bool UpdateMousePointerParameters(
			TMousePointerParametersCore pMousePointerParametersCore
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.UpdateMousePointerParameters(
					this,
					pMousePointerParametersCore
				);
			}
		}

		public TMousePointerParametersCore GetMousePointerParameters()
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.GetMousePointerParameters(this);
			}
		}

		public bool IsScreenVideo
		{
			get{
				return CurrentMovieObject.IsScreenVideo;
			}
		}

		public bool IsMousePointer
		{
			get{
				return CurrentMovieObject.IsMousePointer;
			}
		}

		public int[] PossibleMousePointerObjectIds
		{
			get{
				return CurrentMovieObject.MousePointerObjectIds;
			}
		}

		public TSegment[] PossibleMousePointerSegments
		{
			get{
				// Resolves the mouse pointer ids of the current object to segments, so it reflects
				// the current media and not the base media.
				return pSegmentsManager.GetMousePointerSegmentsForMovieObjects(PossibleMousePointerObjectIds);
			}
		}

		public bool Loop
		{
			get{
				// Loop is a property of the whole current movie object, so it affects every
				// segment that shares that object.
				return CurrentMovieObject.Loop;
			}
			set{
				CurrentMovieObject.Loop = value;
			}
		}

		public BitmapSource GetSourceImageRegion(TVideoRefreshContextCore pVideoRefreshContextCore)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.GetSourceImageRegion(this, pVideoRefreshContextCore);
			}
		}

		public bool PreprocessSmartBlur(
			Tuple<long, long> tSearchBackwardTimeIntervalSecs,
			ref long i64StartDetectablePositionInSceneAudioSamples,
			ref long i64EndDetectablePositionInSceneAudioSamples,
			ref Rect FirstDetectableRect,
			ref Rect LastDetectableRect,
			ref BitmapSource pBlurImage
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				// The ref outputs from this call are the inputs expected by
				// CreateSmartBlurFromPreprocessedData, so the two are normally called in that
				// order.
				return CurrentMovieObject.PreprocessSmartBlur(
					tSearchBackwardTimeIntervalSecs,
					ref i64StartDetectablePositionInSceneAudioSamples,
					ref i64EndDetectablePositionInSceneAudioSamples,
					ref FirstDetectableRect,
					ref LastDetectableRect,
					ref pBlurImage
				);
			}
		}

		public bool CreateSmartBlurFromPreprocessedData(
			long i64StartDetectablePositionInSceneAudioSamples,
			long i64EndDetectablePositionInSceneAudioSamples,
			Rect FirstDetectableRect,
			Rect LastDetectableRect,
			Tuple<long, long> tStaticBlurLengthSecs,
			string sSmartBlurImageFilenameRelative
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return CurrentMovieObject.CreateSmartBlurFromPreprocessedData(
					i64StartDetectablePositionInSceneAudioSamples,
					i64EndDetectablePositionInSceneAudioSamples,
					FirstDetectableRect,
					LastDetectableRect,
					tStaticBlurLengthSecs,
					sSmartBlurImageFilenameRelative
				);
			}
		}

        public bool ShiftStaticBlurLeftEdge(
			long i64ShiftBySceneAudioSamples
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return CurrentMovieObject.ShiftStaticBlurLeftEdge(
					i64ShiftBySceneAudioSamples
				);
			}
		}

		public bool ShiftStaticBlurRightEdge(
			long i64ShiftBySceneAudioSamples
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return CurrentMovieObject.ShiftStaticBlurRightEdge(
					i64ShiftBySceneAudioSamples
				);
			}
		}

		public double CornersRadius
		{
			get
			{
				// Corner radius and softness are stored per segment id in the current movie
				// object.
				return CurrentMovieObject.GetSegmentCornersRadiusById(Id);
			}
			set
			{
				CurrentMovieObject.SetSegmentCornersRadiusById(Id, value);
			}
		}

		public double CornersEdgeSoftness_0_1
		{
			get
			{
				return CurrentMovieObject.GetSegmentCornersEdgeSoftnessById(Id);
			}
			set
			{
				CurrentMovieObject.SetSegmentCornersEdgeSoftnessById(Id, value);
			}
		}

        //Stores the 4 corner points of the region where the object is on the scene at the given position.
        //The method is read only and does not move anything.
        public bool GetActualRegionForObjectAtSceneAudioSample(
			long i64PositionSceneAudioSampleIndex,
			ref Point LeftTop,
			ref Point RightTop,
			ref Point RightBottom,
			ref Point LeftBottom
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				// Queries by the current object id, so the region returned is that of the media
				// now attached, not of the base object.
				return pSegmentsManager.pFBSceneCore.GetActualRegionForObjectAtSceneAudioSample(
					CurrentMovieObjectId,
					i64PositionSceneAudioSampleIndex,
					ref LeftTop,
					ref RightTop,
					ref RightBottom,
					ref LeftBottom
				);
			}
		}

        #endregion

        #region Others

        //Calculates the media limits on the scene so that the actual underlying media can be cut off based on the trimming on sides.
		///Allows the client to query the relative media position of the segment in time.
		///The method will return an absolute underlying media start position and the length of the media on the scene
		///in timestamps equal to the scene timestamps.
		///Speed ratio is taken into account if bApplySpeedRatio is set.
		///@param[out]i64StartOfSourceMediaOnTheSceneInSceneAudioSamples - if succeeded stores the start position of the source media on the scene
		///@param[out]i64LengthOfSourceMediaOnTheSceneInSceneAudioSamples -  if succeeded stores the length of the source media on the scene
		///@return - true if succeeded false otherwise
		public bool GetMediaLimits(
			ref long i64StartOfSourceMediaOnTheSceneInSceneAudioSamples,
			ref long i64LengthOfSourceMediaOnTheSceneInSceneAudioSamples,
			bool bApplySpeedRatio
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.GetMediaLimits(
					this,
					ref i64StartOfSourceMediaOnTheSceneInSceneAudioSamples,
					ref i64LengthOfSourceMediaOnTheSceneInSceneAudioSamples,
					bApplySpeedRatio
				);
			}
		}

		public int ParentObjectId
		{
			get{
				// Computed by the manager on each read, not cached here.
				return pSegmentsManager.GetSegmentParentObjectId(this);
			}
		}

		public string GetAnimationScript(
			int iSlotId
		)
		{
			return pSegmentsManager.GetAnimationScript(this, iSlotId);
		}

		public bool SetAnimationScript(
			int iSlotId,
			string sValue
		)
		{
			return pSegmentsManager.SetAnimationScript(this, iSlotId, sValue);
		}

		public Dictionary<string, double> GetAnimationScriptUserVars(
			int iSlotId
		)
		{
			return pSegmentsManager.GetAnimationScriptUserVars(this, iSlotId);
		}

		public bool SetAnimationScriptUserVars(
			int iSlotId,
			Dictionary<string, double> dictValue
		)
		{
			return pSegmentsManager.SetAnimationScriptUserVars(this, iSlotId, dictValue);
		}

		public bool GetAnimationScriptEnabled(
			int iSlotId
		)
		{
			return pSegmentsManager.GetAnimationScriptEnabled(this, iSlotId);
		}

		public bool SetAnimationScriptEnabled(
			int iSlotId,
			bool bValue
		)
		{
			return pSegmentsManager.SetAnimationScriptEnabled(this, iSlotId, bValue);
		}

		public bool SetStaticMousePointerData(
			byte [] aStaticMousePointerData
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.SetStaticMousePointerData(this, aStaticMousePointerData);
			}
		}

		public bool ResetStaticMousePointerData()
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.ResetStaticMousePointerData(this);
			}
		}

		public bool SmoothMousePointer(	string sMousePointerFileRelative, bool bLimitTrajectory)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
                // Options are rebuilt on every call. The smoothing version is fixed to
                // VERSION_ONE, and the segment id limits the work to this segment inside the
                // current movie object.
                TMousePointerSmoothOptionsCore pNewSmoothnessOptions = new TMousePointerSmoothOptionsCore();
                pNewSmoothnessOptions.MousePointerFileRelative = sMousePointerFileRelative;
                pNewSmoothnessOptions.MousePointerSmoothVersion = TMousePointerSmoothVersionCore.VERSION_ONE;
                pNewSmoothnessOptions.SegmentId = this.Id;
                pNewSmoothnessOptions.LimitTrajectory = bLimitTrajectory;
                return CurrentMovieObject.CreateSmoothedMousePointerMovements(pNewSmoothnessOptions);
			}
		}

		#endregion
    }
}
