/*
 * Wraps an existing movie object and forwards nearly every property and operation to it, so the
 * wrapper can stand wherever a TFBMovieObjectCore is expected. Setters write straight into the
 * wrapped object, so changes made through the wrapper show on the original and on every other
 * reference to it. Segments is the one member built here rather than forwarded: each read returns
 * a new TMovieObjectSegmentsListWrapper that points back at this wrapper. The wrapped object is
 * set once in the constructor and never replaced.
 */
using FBEditorCore;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using BBLogLibraryCore;
using System.Reflection;
using FBv5UtilitiesCore;
using System.IO;
using FBTypesCore;
using System.Diagnostics.PerformanceData;
namespace FBEditorWrappersAndHelpers {
	public class TMovieObjectWrapper : TFBMovieObjectCore {
		/// <summary>
		/// Every forwarding member reads this field and none checks it for null, so a null passed
		/// to the constructor fails only when a member is first used.
		/// </summary>
		TFBMovieObjectCore pInitialMovieObject;

		/// <summary>
		/// Stores the reference without copying any state, so later changes made directly on the
		/// original are seen through the wrapper.
		/// </summary>
		public TMovieObjectWrapper( TFBMovieObjectCore pInitialMovieObject ) {
			using( AutoLog pAutoLog = new AutoLog( MethodInfo.GetCurrentMethod() ) ) {
				this.pInitialMovieObject = pInitialMovieObject;
			}
		}

		/// <summary>
		/// Type and Id have no setter here, so the wrapper cannot change an object's identity or
		/// kind.
		/// </summary>
		public override TFBMovieObjectType Type {
			get {
				return pInitialMovieObject.Type;
			}
		}

		public override int Id {
			get {
				return pInitialMovieObject.Id;
			}
		}

		/// <summary>
		/// Depth is passed through both ways with no range check in the wrapper.
		/// </summary>
		public override int Depth {
			get {
				return pInitialMovieObject.Depth;
			}
			set {
				pInitialMovieObject.Depth = value;
			}
		}

		/// <summary>
		/// Each corner is forwarded on its own, and nothing here checks that the four corners still
		/// form a rectangle; any such rule is left to the wrapped object.
		/// </summary>
		public override Point LeftTop {
			get {
				return pInitialMovieObject.LeftTop;
			}
			set {
				pInitialMovieObject.LeftTop = value;
			}
		}

		public override Point RightTop {
			get {
				return pInitialMovieObject.RightTop;
			}
			set {
				pInitialMovieObject.RightTop = value;
			}
		}

		public override Point RightBottom {
			get {
				return pInitialMovieObject.RightBottom;
			}
			set {
				pInitialMovieObject.RightBottom = value;
			}
		}

		public override Point LeftBottom {
			get {
				return pInitialMovieObject.LeftBottom;
			}
			set {
				pInitialMovieObject.LeftBottom = value;
			}
		}

		/// <summary>
		/// The crop corners follow the same rule as the placement corners: each is read and written
		/// separately on the wrapped object.
		/// </summary>
		public override Point LeftTopCrop {
			get {
				return pInitialMovieObject.LeftTopCrop;
			}
			set {
				pInitialMovieObject.LeftTopCrop = value;
			}
		}

		public override Point RightTopCrop {
			get {
				return pInitialMovieObject.RightTopCrop;
			}
			set {
				pInitialMovieObject.RightTopCrop = value;
			}
		}

		public override Point RightBottomCrop {
			get {
				return pInitialMovieObject.RightBottomCrop;
			}
			set {
				pInitialMovieObject.RightBottomCrop = value;
			}
		}

		public override Point LeftBottomCrop {
			get {
				return pInitialMovieObject.LeftBottomCrop;
			}
			set {
				pInitialMovieObject.LeftBottomCrop = value;
			}
		}

		public override bool Enabled {
			get {
				return pInitialMovieObject.Enabled;
			}
			set {
				pInitialMovieObject.Enabled = value;
			}
		}

		public override string ToString() {
			throw new Exception( "Not implemented yet" );
		}

		/// <summary>
		/// Length in scene audio samples, the unit the range methods below take for their start and
		/// length arguments.
		/// </summary>
		public override long RealLengthSceneAudioSamples {
			get {
				return pInitialMovieObject.RealLengthSceneAudioSamples;
			}
		}

		/// <summary>
		/// The stream is handed through as is; the wrapper neither copies nor rewinds it.
		/// </summary>
		public override Stream CustomData {
			get {
				return pInitialMovieObject.CustomData;
			}
			set {
				pInitialMovieObject.CustomData = value;
			}
		}

		public override BitmapSource CurrentImage {
			get {
				return pInitialMovieObject.CurrentImage;
			}
		}

		public override bool UpdateImageObject( string newImageFilenameRelative ) {
			return pInitialMovieObject.UpdateImageObject( newImageFilenameRelative );

		}

		public override string[] FilenamesRelative {
			get {
				return pInitialMovieObject.FilenamesRelative;
			}
		}

		/// <summary>
		/// This overload removes the whole object, while the one taking a start and length removes
		/// only that span of scene audio samples.
		/// </summary>
		public override bool Remove() {
			return pInitialMovieObject.Remove();
		}

		/// <summary>
		/// The span runs from i64FromSceneAudioSample for i64LengthSceneAudioSamples samples;
		/// bHideOrMute chooses between hiding or muting and the opposite.
		/// </summary>
		public override bool SetVisualAudibleState( long i64FromSceneAudioSample, long i64LengthSceneAudioSamples, bool bHideOrMute ) {
			return pInitialMovieObject.SetVisualAudibleState( i64FromSceneAudioSample, i64LengthSceneAudioSamples, bHideOrMute );
		}

		public override bool Remove( long i64FromSceneAudioSample, long i64LengthSceneAudioSamples ) {
			return pInitialMovieObject.Remove( i64FromSceneAudioSample, i64LengthSceneAudioSamples );
		}

		/// <summary>
		/// The bool result of every editing call comes straight from the wrapped object; the
		/// wrapper adds no checks of its own.
		/// </summary>
		public override bool Split( long i64AtSceneAudioSample, bool bResetStartSampleIndexToZero ) {
			return pInitialMovieObject.Split( i64AtSceneAudioSample, bResetStartSampleIndexToZero );
		}

		public override bool DuplicateBlock( long i64FromSceneAudioSample, long i64BlockLengthSceneAudioSamples, long i64NewLengthSceneAudioSamples ) {
			return pInitialMovieObject.DuplicateBlock( i64FromSceneAudioSample, i64BlockLengthSceneAudioSamples, i64NewLengthSceneAudioSamples );
		}

		public override bool InsertEmptySegment( long i64FromSceneAudioSample, long i64LengthSceneAudioSamples ) {
			return pInitialMovieObject.InsertEmptySegment( i64FromSceneAudioSample, i64LengthSceneAudioSamples );
		}

		/// <summary>
		/// Each read builds a new list wrapper, so two reads never return the same instance, and
		/// the list refers to this wrapper rather than to the inner object.
		/// </summary>
		public override TFBMovieObjectSegmentsList Segments {
			get {
				return new TMovieObjectSegmentsListWrapper( this );
			}
		}

		public override TThumbnailDescriptionCore GetThumbnail( long i64SceneAudioSample, long i64DistanceSceneAudioSamples ) {
			return pInitialMovieObject.GetThumbnail( i64SceneAudioSample, i64DistanceSceneAudioSamples );
		}

		/// <summary>
		/// The two CreateThumbnails overloads differ only in how the frequency is given, as a Tuple
		/// of two longs or as a double; both forward every argument unchanged.
		/// </summary>
		public override bool CreateThumbnails( long i64StartSceneAudioSample, long i64LengthSceneAudioSample, int i32Width, int i32Height, Tuple<long, long> tFrequencySecs, TGenerationAlgorithmCore GenerationAlgorithmCore, string sThumbnailsFilename, string sThumbnailsIndexFilename, TThumbnailProgressorEvent pThumbnailProgressorEvent ) {
			return pInitialMovieObject.CreateThumbnails( i64StartSceneAudioSample, i64LengthSceneAudioSample, i32Width, i32Height, tFrequencySecs, GenerationAlgorithmCore, sThumbnailsFilename, sThumbnailsIndexFilename, pThumbnailProgressorEvent );
		}

		public override bool CreateThumbnails( long i64StartSceneAudioSample, long i64LengthSceneAudioSample, int i32Width, int i32Height, double dFrequencySecs, TGenerationAlgorithmCore GenerationAlgorithmCore, string sThumbnailsFilename, string sThumbnailsIndexFilename, TThumbnailProgressorEvent pThumbnailProgressorEvent ) {
			return pInitialMovieObject.CreateThumbnails( i64StartSceneAudioSample, i64LengthSceneAudioSample, i32Width, i32Height, dFrequencySecs, GenerationAlgorithmCore, sThumbnailsFilename, sThumbnailsIndexFilename, pThumbnailProgressorEvent );
		}

		/// <summary>
		/// Points the wrapped object at existing thumbnail and index files instead of generating
		/// them.
		/// </summary>
		public override void SetThumbnailsFiles( string sThumbnailsFilename, string sThumbnailsIndexFilename ) {
			pInitialMovieObject.SetThumbnailsFiles( sThumbnailsFilename, sThumbnailsIndexFilename );
		}

		/// <summary>
		/// As with thumbnails, the waveform overloads differ only in the frequency type.
		/// </summary>
		public override bool CreateWaveForms( Tuple<long, long> tFrequencySecs, string sWaveFormsFilename, TProgressorEvent pProgressorEvent ) {
			return pInitialMovieObject.CreateWaveForms( tFrequencySecs, sWaveFormsFilename, pProgressorEvent );
		}

		public override bool CreateWaveForms( double dFrequencySecs, string sWaveFormsFilename, TProgressorEvent pProgressorEvent ) {
			return pInitialMovieObject.CreateWaveForms( dFrequencySecs, sWaveFormsFilename, pProgressorEvent );
		}

		public override void SetWaveFormsFile( string sWaveFormsFilename ) {
			pInitialMovieObject.SetWaveFormsFile( sWaveFormsFilename );
		}

		/// <summary>
		/// Both ref arguments are passed on by reference, so any values the wrapped object writes
		/// into them reach the caller.
		/// </summary>
		public override sbyte[] GetWaveForms( long i64StartSceneAudioSample, long i64LengthSceneAudioSample, ref Tuple<long, long> rFrequencyCoreSecs, ref byte ui8MaxAbsValueOfAllValues ) {
			return pInitialMovieObject.GetWaveForms( i64StartSceneAudioSample, i64LengthSceneAudioSample, ref rFrequencyCoreSecs, ref ui8MaxAbsValueOfAllValues );
		}

		public override TFBVideoObjectTypeCore VideoObjectType {
			get {
				return pInitialMovieObject.VideoObjectType;
			}
		}

		/// <summary>
		/// Source width and height are read-only here.
		/// </summary>
		public override int SourceWidth {
			get {
				return pInitialMovieObject.SourceWidth;
			}
		}

		public override int SourceHeight {
			get {
				return pInitialMovieObject.SourceHeight;
			}
		}
	}
}
