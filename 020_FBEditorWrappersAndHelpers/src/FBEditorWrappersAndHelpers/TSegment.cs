using System;
using System.Windows;

using BBLogLibraryCore;

using FBEditorCore;
using FBTypesCore;

using System.IO;
using System.Windows.Controls;
using System.Collections.Generic;

namespace FBEditorWrappersAndHelpers
{
	///TSegment is the abstraction of a depth based segment of a movie object. 
	///It has necessary methods and properties that calls the appropriate methods 
	///from the FBEditorCore library so that all internal algorithms working with a
	///segment remain in the FBEditorCore library and are not exposed here. 
	///This library is the middle layer between the FBUIControlsCWPFCore library and the FBEditorCore
	public partial class TSegment
	{
		public enum TSegmentType
		{
			Unknown = 0,
			Video = 1,
			Audio = 2,
			Image = 3,
			FBMousePointer = 4,
			Effect = 5,
			Subtitles = 6
		};

		/// <summary>
		/// The segment stores only ids, never object references; every property below resolves the
		/// movie objects through the scene on each access, so a removed or replaced object is seen
		/// at once.
		/// </summary>
		protected TSegmentsManager pSegmentsManager = null;
		/// <summary>
		/// -1 marks an id that has not been assigned; SetState overwrites all three ids in place.
		/// </summary>
		protected int iID = -1;
		protected int iBaseMovieObjectId = -1;
		protected int iCurrentMovieObjectId = -1;

		public TSegment(
			TSegmentsManager  pSegmentsManager,
			int iID,
			int iBaseMovieObjectId,
			int iCurrentMovieObjectId
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				this.pSegmentsManager = pSegmentsManager;
				this.iID = iID;
				this.iBaseMovieObjectId = iBaseMovieObjectId;
				this.iCurrentMovieObjectId = iCurrentMovieObjectId;
			}
		}

		/// <summary>
		/// Maps the core movie object type onto the coarser segment type. Several core types share
		/// one segment type: both image variants and the filler map to Image, and every effect kind, including
		/// smart blur, maps to Effect. Any core type not listed here yields Unknown, so a new core
		/// type must be added here to be recognised.
		/// </summary>
		static public TSegment.TSegmentType GetMovieObjectType(TFBMovieObjectCore pMovieObject)
		{
			switch(pMovieObject.Type)
			{
                // the improtant part, how to find out the segment type
                case TFBMovieObjectType.Video:
					return TSegment.TSegmentType.Video;
				case TFBMovieObjectType.TextImage:
				case TFBMovieObjectType.BitmapImage:
				case TFBMovieObjectType.Filler:
					return TSegment.TSegmentType.Image;
				case TFBMovieObjectType.Audio:
					return TSegment.TSegmentType.Audio;
				case TFBMovieObjectType.CursorOverlay:
					return TSegment.TSegmentType.FBMousePointer;
				case TFBMovieObjectType.VideoEffect:
				case TFBMovieObjectType.AudioEffect:
				case TFBMovieObjectType.Transition:
				case TFBMovieObjectType.ZoomPanEffect:
				case TFBMovieObjectType.CursorZoom:
                case TFBMovieObjectType.Blur:
					return TSegment.TSegmentType.Effect;
                case TFBMovieObjectType.Subtitle:
                    return TSegment.TSegmentType.Subtitles;
                default:
					return TSegment.TSegmentType.Unknown;
			}
		}

		//Gets the type (TSegment.TSegmentType) corresponding to TFBMovieObjectCore.Type
		public TSegment.TSegmentType SegmentType
		{
			get
			{
				// The base object can be missing once its id no longer resolves in the scene;
				// Unknown is returned then instead of throwing.
				if (BaseMovieObject == null) return TSegment.TSegmentType.Unknown;
				return GetMovieObjectType(BaseMovieObject);
			}
		}

		//Get the TSegmentsManager object that this segment belongs to
		public TSegmentsManager SegmentsManager
		{
			get
			{
				return pSegmentsManager;
			}
		}

		//Get the unique segment ID object that identifies this segment on the scene
		public int Id
		{
			get{
				return iID;
			}
		}

		//Returns the corresponding movie object
		public TFBMovieObjectCore BaseMovieObject
		{
			get{
				// Looked up by id on every call, so this can return null if the scene holds no
				// object with that id.
				return pSegmentsManager.pFBSceneCore.GetMovieObjectById(iBaseMovieObjectId);
			}
		}

		//Returns the corresponding movie object
		public TFBMovieObjectCore CurrentMovieObject
		{
			get{
				// The current object may differ from the base object after ReplaceCurrentObject;
				// segment data, opacity, volume and subtitles are all read from this one.
				return pSegmentsManager.pFBSceneCore.GetMovieObjectById(iCurrentMovieObjectId);
			}
		}

		public int BaseMovieObjectId
		{
			get{
				return iBaseMovieObjectId;
			}
		}

		public int CurrentMovieObjectId
		{
			get{
				return iCurrentMovieObjectId;
			}
		}

		//Generates a serialized per layer segments block
		internal bool GetState(TFBSerializerCore pWriter)
		{
			// Writes the three ids in a fixed order and stops at the first failed write; SaveChild
			// runs only after all three succeed. The order and key names must match SetState.
			bool res = false;
			if(!pWriter.WriteInt("iID", iID)){
				BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "pWriter.WriteInt iID error");
			} else
			if(!pWriter.WriteInt("iBaseMovieObjectId", iBaseMovieObjectId)){
				BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "pWriter.WriteInt iBaseMovieObjectId error");
			} else
			if(!pWriter.WriteInt("iCurrentMovieObjectId", iCurrentMovieObjectId)){
				BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "pWriter.WriteInt iCurrentMovieObjectId error");
			} else
			if(!pWriter.SaveChild()){
				BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "pWriter.SaveChild error");
			} else
			{
				res = true;
			}
			return res;
		}

		//Sets the des serializer block state 
		internal bool SetState(TFBDeserializerCore pReader)
		{
			bool res = false;
			// The members map is built before any read so each ReadInt can find its value by name.
			// Reads stop at the first failure, which can leave earlier ids already overwritten and
			// later ones unchanged.
			pReader.CreateMembersMap();
			if(!pReader.ReadInt("iID", ref iID)){
				BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "pReader.ReadInt iID error");
			} else
			if(!pReader.ReadInt("iBaseMovieObjectId", ref iBaseMovieObjectId)){
				BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "pReader.ReadInt iBaseMovieObjectId error");
			} else
			if(!pReader.ReadInt("iCurrentMovieObjectId", ref iCurrentMovieObjectId)){
				BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "pReader.ReadInt iCurrentMovieObjectId error");
			} else
			{
				res = true;
			}
			return res;
		}

        #region Segment basic

        ///Splits the existing segment at given time and returns a new segment as a result. The left 
        ///half of the old segment is preserved but the right half is removed and a new segment is 
        ///created that has the equivalent start time and media position as the old one. The new
        ///segment contents begins exactly at the same frame where the old one ended. The difference
        ///between both segments is their contents otherwise both have equivalent properties.
        ///@param[in] i64AtSceneAudioSample - the position at which the split will be made
        ///@param[out] pNewSegment - stores the newly generated instance of a new segment to this pointer
        ///@return - true if succeeded false otherwise
        public bool Split(
			long i64AtSceneAudioSample,
			ref TSegment pNewSegment,
			bool bResetStartSampleIndexToZero
		)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.Split(this, i64AtSceneAudioSample, ref pNewSegment, bResetStartSampleIndexToZero);
			}
		}

        //Removes the segment from the scene.
        //@return - true if succeeded false otherwise
        public bool Remove()
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				return pSegmentsManager.Remove(this);
			}
		}

        //Returns the string representation of the TSegment default object. 
        //Contains debu info its usually used only for debuging purposes.
        public override string ToString()
		{
			// Debug text only. Every member here resolves through the scene, and Depth and the
			// start and end times read MovieObjectSegment without a null check, so this can throw
			// once the segment no longer exists.
			return String.Format(
				"id {0}, depth {1}, base mo id {2} d {3}, BaseMovieObject {4},  cur mo id {5} d {6}, {7}, start {8:0.00} secs, end {9:0.00} secs",
				iID,
				Depth,
				iBaseMovieObjectId,
				BaseMovieObject?.Depth,
				BaseMovieObject==null?"null":"not null",
				iCurrentMovieObjectId,
				CurrentMovieObject?.Depth,
				SegmentType.ToString(),
				StartIncludingAtSecsDouble,
				EndExcludingAtSecsDouble
			);
		}

        #endregion

        #region Segment properties

		//Returns the relative position of the segment inside the non trimmed media starting at 'from' position
		//This selects the active region of media to process. Cutting the beginning of the movie selects
		//this property will all other segment properties derive their logic.
        public long FromSceneAudioSample
		{
			get{
				// Like most properties below, this dereferences MovieObjectSegment directly and
				// throws if the segment has left its current movie object; call Exists first when
				// that is possible.
				return MovieObjectSegment.FromSceneAudioSample;
			}
		}

        //Returns the length of the active region of media (was tweaked by left/right crop ui control)
        public long LengthSceneAudioSamples
		{
			get{
				return MovieObjectSegment.LengthSceneAudioSamples;
			}
		}

        //Uses sceneaudiosample
		//This property returns the start of the segment. When the segment is split into two then this property
		//returns the time at which the insertion happened.
		//First is media time start. This points to original media, disregards selected boundaries of the media 
		//(from and length - disregards cropping)
		//Second is image timestamp.
        public Tuple<long,long> StartIncludingAtSecs
		{
			get{
				return MovieObjectSegment.StartIncludingAtSecs;
			}
		}

        //Returns the time at which this segment ends. The segment is normally drawn between
        //StartExcludingAtSecs and EndExcludingAtSecs.
        //First is image time end, second is media time end
        public Tuple<long, long> EndExcludingAtSecs
		{
			get{
				return MovieObjectSegment.EndExcludingAtSecs;
			}
		}

        //Returns the time at which this segment begins but in double format. This is recommended over StartIncludingAtSecs
		//because it allows a lot simepler model of processing. Because the clock is in miliseconds and the audio for example
		//can operate at 48khz timebase there is no chance in the current C# framework to represent all 48000 possible audio floating
		//positions with the Tuple<Int64, Int64> data type that only allows values with 1000 timebase probably. 
		public double StartIncludingAtSecsDouble
		{
			get
			{
				return MovieObjectSegment.StartIncludingAtSecsDouble;
			}
		}

        //Returns the time at which this segment ends. The segment is normally drawn between
        //StartExcludingAtSecs and EndExcludingAtSecs but in double format. This is recommended over EndExcludingAtSecs
		//because it allows a lot simepler model of processing. Because the clock is in miliseconds and the audio for example
		//can operate at 48khz timebase there is no chance in the current C# framework to represent all 48000 possible audio floating
		//positions with the Tuple<Int64, Int64> data type that only allows values with 1000 timebase probably. 
		public double EndExcludingAtSecsDouble
		{
			get
			{
				return MovieObjectSegment.EndExcludingAtSecsDouble;
			}
		}

        ///Returns the inner movie object derived segment. Inside the segment data structure
        ///the per image clocks effect properties are saved. This is an auto generated properties
        ///from the drawing object in UI.
		public TFBMovieObjectSegment MovieObjectSegment
		{
			get{
				// Segments are looked up by this segment's id inside the current movie object, not
				// the base one. Null is returned when the current object or its segment list is
				// missing.
				TFBMovieObjectSegmentsList pSegments = CurrentMovieObject?.Segments;
				return pSegments == null ? null : pSegments.GetById(iID);
			}
		}

        /// <summary>
		/// This property returns the left top position of the segment on the scene
		/// This property sets the left top position of the segment on the scene
        ///</summary>
        public Point LeftTop
		{
			get{ return MovieObjectSegment.LeftTop; }
			set{ MovieObjectSegment.LeftTop = value; }
		}

        //This property returns the right top position of the segment on the scene
        //This property sets the right top position of the segment on the scene
        public Point RightTop
		{
			get{ return MovieObjectSegment.RightTop; }
			set{ MovieObjectSegment.RightTop = value; }
		}

        //This property returns the right bottom position of the segment on the scene
        //This property sets the right bottom position of the segment on the scene
        public Point RightBottom
		{
			get{ return MovieObjectSegment.RightBottom; }
			set{ MovieObjectSegment.RightBottom = value; }
		}

        //This property returns the left bottom position of the segment on the scene
        //This property sets the left bottom position of the segment on the scene
		public Point LeftBottom
		{
			get{ return MovieObjectSegment.LeftBottom; }
			set{ MovieObjectSegment.LeftBottom = value; }
		}

        //This property returns the left top position of the segment on the scene after cropping
        //This property sets the left top position of the segment on the scene after cropping
        ///This property adds an optional segment left top cropping. To mask a part of the rendered output
        ///in the way similar to the Enabling and Disabling but this time only for a portion. Similar properties exist
        ///for right top, bottom right and bottom left.
        public Point LeftTopCrop
		{
			get{ return MovieObjectSegment.LeftTopCrop; }
			set{ MovieObjectSegment.LeftTopCrop = value; }
		}

        //This property returns the right top position of the segment on the scene after cropping
        //This property sets the right top position of the segment on the scene after cropping
        public Point RightTopCrop
		{
			get{ return MovieObjectSegment.RightTopCrop; }
			set{ MovieObjectSegment.RightTopCrop = value; }
		}

        //This property returns the right bottom position of the segment on the scene after cropping
        //This property sets the right bottom position of the segment on the scene after cropping
        public Point RightBottomCrop
		{
			get{ return MovieObjectSegment.RightBottomCrop; }
			set{ MovieObjectSegment.RightBottomCrop = value; }
		}

        //This property returns the left bottom position of the segment on the scene after cropping
        //This property sets the left bottom position of the segment on the scene after cropping
        public Point LeftBottomCrop
		{
			get{ return MovieObjectSegment.LeftBottomCrop; }
			set{ MovieObjectSegment.LeftBottomCrop = value; }
		}

		///Returns whether the segment is enabled or not. If it is not enabled then its trimmed off from rendering
		///in the imaging algorithms.
		public bool Enabled
		{
			get{ return MovieObjectSegment.Enabled; }
			set{ MovieObjectSegment.Enabled = value; }
		}

		//Gets or sets the custom data associated with the segment
		public Stream CustomData
		{
			get{
				return MovieObjectSegment.CustomData;
			}
			set{
				MovieObjectSegment.CustomData = value;
			}
		}
		
		//Gets or sets and layer based depth (z order)
		public int Depth
		{
			get{
				return MovieObjectSegment.Depth;
			}
			set{
				MovieObjectSegment.Depth = value;
			}
		}

        //In some rare cases you might want to start playing until a sample that was
        //was cut off by the cutting a side of a segment. For example. You have a segment of 48000 length of an audio and
        //you cut off its right side length until sample 1000. Then another value 'i64ShiftMediaStartPositionBySceneAudioSamples' 
        //allows you to shift the whole media all forward until the 'i64ShiftMediaStartPositionBySceneAudioSamples'. This way the
        //playing starts at 1000+1

		///[in]i64ShiftValueInSceneAudioSamples - a shift value that sets the new position
		///where the media will be set to start from
		///[in] boolean to indicate if the speed ratio should be applied
		///@return - true if succeeded false otherwise
		public bool ShiftMediaStartPosition(long i64ShiftValueInSceneAudioSamples, bool bApplySpeedRatio)
		{
			BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "i64ShiftValueInSceneAudioSamples {0}, bApplySpeedRatio {1}", i64ShiftValueInSceneAudioSamples, bApplySpeedRatio);

			if(bApplySpeedRatio){
				// Scales the shift by SpeedRatio.Item2 / Item1, multiplying before dividing so
				// integer division loses less. With ratio (2,1) a shift of 1000 stays 1000*1/2 =
				// 500. Item1 must not be zero, and a very large shift times Item2 can overflow a
				// long.
				i64ShiftValueInSceneAudioSamples = (i64ShiftValueInSceneAudioSamples * MovieObjectSegment.SpeedRatio.Item2)/MovieObjectSegment.SpeedRatio.Item1;
			}
			BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "i64ShiftValueInSceneAudioSamples {0}", i64ShiftValueInSceneAudioSamples);

			return MovieObjectSegment.ShiftMediaStartPosition(i64ShiftValueInSceneAudioSamples);
		}

		///Changes a new media play position, regardless of the current media play position. The old FBEditorCore
		///API unfortunetly provided only the method for shifting it. This method will do calculations to set a new available
		///media start position and add it to the scene.
		///@param[in]i64NewPositionInSceneAudioSamples - what will be the position of the media to put scene at
		///@return - true if succeeded false otherwise
		public bool ChangeMediaStartPosition(long i64NewPositionInSceneAudioSamples)
		{
			return MovieObjectSegment.ChangeMediaStartPosition(i64NewPositionInSceneAudioSamples);
		}

        //Gets and sets the media speed ratio pair that represents the speed of the media playing.
        ///Returns the speed ratio which is a pair that specifies at what speed the media is to be played back.
        ///@return - the tuple value that specifies the per speed increment as fraction.
        ///This type is normally used to accurately calculate the speed of the playback in case of audio.
        public Tuple<long, long> SpeedRatio
		{
			get{
				return MovieObjectSegment.SpeedRatio;
			}
			set{
				MovieObjectSegment.SpeedRatio = value;
			}
		}

        public void SetSpeedRatioAndUpdateSegmentProperties(Tuple<long, long> tNewValue)
        {
            using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                // Routed through the movie object by id rather than the SpeedRatio setter, so
                // dependent segment properties are recalculated along with the ratio.
                CurrentMovieObject.SetSpeedRatioAndUpdateSegmentProperties(this.Id, tNewValue);
            }
        }

        //Gets the start sample index for the underlying movie timestamps. This should be used in history processing.
        //The value is specified in the underlying media timestamps, and NOT scene timestamps.
        public long StartObjectSampleIndex
		{
			get{
				return MovieObjectSegment.StartObjectSampleIndex;
			}
		}

        //Gets secs start sample for the underlying movie timestamps. This should be used in history processing. This
        //value may be translated to UI CurrentPosition property.
        //The value is specified in the underlying media timestamps, and NOT scene timestamps.
        public Tuple<long, long> StartObjectSampleSecs
		{
			get{
				return MovieObjectSegment.StartObjectSampleSecs;
			}
		}

        public double StartObjectSampleSecsDouble
        {
            get{
                return MovieObjectSegment.StartObjectSampleSecsDouble;
            }
        }

		public long StartObjectSampleIndexInSceneAudioSamples
		{
			get
			{
				return MovieObjectSegment.StartObjectSampleIndexInSceneAudioSamples;
			}
		}

        //Returns whether the segment is empty or not.
        public bool Empty
		{
			get{
				return MovieObjectSegment.Empty;
			}
		}

		//This method returns a thumbnail from the applicable segment.
		//[in]i64SceneAudioSample is a clock based position at which the thumbmail will be extracted (scene clock).
		//[in]i64DistanceSceneAudioSample represents a distance in samples within the period the next thumbnail can be taken.
		//if the audio frequency where this class has been applied is e.x. 44100 and it represent the one second time where
		//the audio frequency after conversion to a new frequency is converted to 400Hz and the i64DistanceSceneAudioSample has been
		//sent at 44100/1000ms*1000ms where the 1000ms represent the distance in miliseconds. A 1000ms distance in miliseconds calculates
		//a reasonable pressentation of thumbnails by extracting the thumbnail from time x and all time x positions are 1 second apart.
		//This may not be sufficient enough when cutting a smaller video because there are not enough thumbmails extracted and
		//will cut the first and the final chunk. For this kind of cases a full smaller timescale may be calculated as a interval between
		//two valid & known points like start & the end time. For example when the video is 5 seconds long i64DistanceSceneAudioSample is calculated
		//from the ratio of the time period in samples and the idea way to calculate the thumbmails may be dividing the 5 seconds with 5 seconds.
		//This would mean that the distance will equal 1 second and the time when we extract the thumbnail will equal 0 when calling the method.
		//Note that during each call the thumbmail's caller may specify a next i64SceneAudioSample time offset so additional desision logic
		//like calculating time differences may be done at the calling algorithm.
		//[return]the thumbnail object. Use this thumbmail for one time draw only of the indicated position. Dont't hold this object because
		//it may take large memory space on the device.
		public TThumbnailDescriptionCore GetThumbnail(long i64SceneAudioSample, long i64DistanceSceneAudioSamples)
		{
			return MovieObjectSegment.GetThumbnail(i64SceneAudioSample, i64DistanceSceneAudioSamples);
		}

        //returns the wave type of data as an array of bytes. returns also the frequency core and values 
        //with which has been acquired.
        //The returned wave form is ALREADY SCALED TO THE SCENE CLOCK BASE TIME! USE FREQCS and FREQVALUE to calculate the FINAL POSITION OF THE 
        //absolute position for a valid media point.
        public sbyte[] GetWaveForms(
			long i64StartSceneAudioSample,
			long i64LengthSceneAudioSample,
			ref Tuple<long, long> rFrequencyCoreSecs,
			ref byte ui8MaxAbsValueOfAllValues
		)
		{
			return MovieObjectSegment.GetWaveForms(
				i64StartSceneAudioSample,
				i64LengthSceneAudioSample,
				ref rFrequencyCoreSecs,
				ref ui8MaxAbsValueOfAllValues
			);
		}

        ///Sets a new start and length in scene audio samples. This is an arbitrary logic method that is provided here in this shared library
		///mainly because its a complex calculation and good to reuse in other projects.
		///@param[in] i64StartInSceneAudioSamples - the new start of the segment on the scene
		///@param[in] i64LengthInSceneAudioSamples - the new length of the segment on the scene
		public void SetStartAndLength(
			long i64StartInSceneAudioSamples,
			long i64LengthInSceneAudioSamples
		)
		{
			pSegmentsManager.SetStartAndLength(this, i64StartInSceneAudioSamples, i64LengthInSceneAudioSamples);
		}

        //BE CAREFULL, this call changes media completely this segment points to base and current objects of different media!
        internal void ReplaceCurrentObject(TFBMovieObjectCore pNewObject)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				// The log line dereferences both the base and the current object, so both ids must
				// still resolve before the current id is replaced.
				BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "TSegment {0}, base mo {1}, current mo {2}, new mo {3}",
					Id, BaseMovieObject.Id, CurrentMovieObject.Id, pNewObject.Id);
				// Only the current id changes; the base id stays, so the segment can point at two
				// different media from here on.
				iCurrentMovieObjectId = pNewObject.Id;
			}
		}

        internal void ReplaceCurrentObject(int iNewCurrentObjectId)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				// Same rule as the overload above: both existing objects must resolve for the log
				// call to succeed.
				BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "TSegment {0}, base mo {1}, current mo {2}, new mo {3}",
					Id, BaseMovieObject.Id, CurrentMovieObject.Id, iNewCurrentObjectId);
				iCurrentMovieObjectId = iNewCurrentObjectId;
			}
		}

		internal void ReplaceBaseMovieObjectIdIfEqual(int iBaseMovieObjectId, int iNewBaseMovieObjectId)
		{
			// Conditional replace, so the same call can be sent to many segments and changes only
			// those tied to the old base id.
			if(this.iBaseMovieObjectId == iBaseMovieObjectId)
			{
				this.iBaseMovieObjectId = iNewBaseMovieObjectId;
				BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "iBaseMovieObjectId {0} replaced with {1}", iBaseMovieObjectId, iNewBaseMovieObjectId);
			}
		}

		internal void CopyVisualProperties(TSegment pSegmentCopyFrom)
		{
			using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod())){
				BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "TSegment {0}, copy from {1}",
					Id, pSegmentCopyFrom.Id);
				// Both segments must still exist in their current movie objects, or the
				// dereference throws.
				MovieObjectSegment.CopyVisualProperties(pSegmentCopyFrom.MovieObjectSegment);
			}
		}

        #endregion

        //Returns whether the segment still exists inside its current movie object.
        public bool Exists()
		{
            // The only check here that does not throw when the segment is gone; it reflects the
            // current movie object only.
            if (MovieObjectSegment == null) return false;
			return true;
		}
    }
}
