// Stand-in for TFBMovieObjectCore of the maker's native video engine (FBEditorCore): one movie object
// on the scene with its segments, media files, effect/subtitle/mouse-pointer parameters. It keeps
// what it is given and answers from it; images are blank, wave forms are silence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FBEditorCore
{
    public partial class TFBMovieObjectCore
    {
        internal TFBSceneCore Scene;
        internal List<TFBMovieObjectSegment> SegmentsList = new List<TFBMovieObjectSegment>();
        internal TFBMovieObjectType ObjectType;
        internal int ObjectId;
        internal long MediaLength;
        internal int Width, Height;
        internal List<string> Files = new List<string>();
        internal int ParentId = -1;
        internal TFBVideoObjectTypeCore VideoType;
        internal TVideoObjectMediaTypeCore MediaType;
        internal object EffectParameters;
        internal TSubtitlesParametersCore SubtitlesParameters;
        internal List<TSubtitleCore> SubtitlesList = new List<TSubtitleCore>();
        internal string ThumbnailsFile, WaveFormsFile;
        internal Tuple<long, long> WaveFormsFrequency = new Tuple<long, long>(1, 100);
        internal byte[] Data;

        public TFBMovieObjectCore() { }

        internal TFBMovieObjectCore(TFBSceneCore pScene, TFBMovieObjectType type)
        {
            Scene = pScene;
            ObjectType = type;
            ObjectId = pScene.NextObjectId();
            Width = pScene.Width;
            Height = pScene.Height;
        }

        internal TFBMovieObjectSegment NewSegment(long from, long length, bool empty)
        {
            return new TFBMovieObjectSegment { Owner = this, Id = Scene.NextSegmentId(), From = from, Length = length, Empty = empty,
                LeftTop = new Point(0, 0), RightTop = new Point(Width, 0), RightBottom = new Point(Width, Height), LeftBottom = new Point(0, Height) };
        }

        internal void SortSegments()
        {
            List<TFBMovieObjectSegment> sorted = SegmentsList.OrderBy(s => s.From).ToList();
            SegmentsList.Clear();
            SegmentsList.AddRange(sorted);
        }

        TFBMovieObjectSegment Seg(int iSegmentId) { return SegmentsList.FirstOrDefault(s => s.Id == iSegmentId); }
        IEnumerable<TFBMovieObjectSegment> NonEmpty { get { return SegmentsList.Where(s => !s.Empty); } }

        public virtual TFBMovieObjectType Type { get { return ObjectType; } }
        public virtual int Id { get { return ObjectId; } }
        public virtual int Depth { get; set; }
        public virtual Point LeftTop { get; set; }
        public virtual Point RightTop { get; set; }
        public virtual Point RightBottom { get; set; }
        public virtual Point LeftBottom { get; set; }
        public virtual Point LeftTopCrop { get; set; }
        public virtual Point RightTopCrop { get; set; }
        public virtual Point RightBottomCrop { get; set; }
        public virtual Point LeftBottomCrop { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public virtual bool Loop { get; set; }
        /// <summary>The bytes are kept; every get hands out a new stream over them (empty when unset).</summary>
        public virtual Stream CustomData { get { return new MemoryStream(Data ?? new byte[0], false); } set { Data = TFBMovieObjectSegment.Bytes(value); } }
        public virtual int MediaTrackId { get; internal set; }
        public virtual int MediaTrackSequenceIndex { get; internal set; }
        public virtual TFBVideoObjectTypeCore VideoObjectType { get { return VideoType; } }
        public virtual int SourceWidth { get { return Width; } }
        public virtual int SourceHeight { get { return Height; } }
        public virtual bool IsMousePointer { get { return ObjectType == TFBMovieObjectType.CursorOverlay; } }
        public virtual bool IsScreenVideo { get { return ObjectType == TFBMovieObjectType.Video && VideoType == TFBVideoObjectTypeCore.VideoTrack; } }
        public virtual string[] FilenamesRelative { get { return Files.ToArray(); } }

        /// <summary>Ids of the scene's mouse-pointer objects that can go with this video.</summary>
        public virtual int[] MousePointerObjectIds { get { return Scene.Objects.Where(o => o.ObjectType == TFBMovieObjectType.CursorOverlay).Select(o => o.ObjectId).ToArray(); } }

        /// <summary>End of the last non-empty segment, or the media length when that is longer.</summary>
        public virtual long RealLengthSceneAudioSamples { get { return Math.Max(MediaLength, NonEmpty.Select(s => s.From + s.Length).DefaultIfEmpty(0).Max()); } }

        public virtual BitmapSource CurrentImage { get { return TFBSceneCore.BlankImage(Width, Height); } }

        public virtual TFBMovieObjectSegmentsList Segments { get { return new TFBMovieObjectSegmentsList(SegmentsList); } }

        public virtual void SetVideoObjectType(TFBVideoObjectTypeCore type) { VideoType = type; }
        public virtual void SetVideoObjectMediaType(TVideoObjectMediaTypeCore type) { MediaType = type; }
        public virtual int[] GetChildIds() { return Scene.Objects.Where(o => o.ParentId == ObjectId).Select(o => o.ObjectId).ToArray(); }
        public virtual bool AttachChild(int iChildId) { TFBMovieObjectCore c = Scene.GetMovieObjectById(iChildId); if (c == null || c == this) return false; c.ParentId = ObjectId; return true; }
        public virtual bool DetachChild(int iChildId) { TFBMovieObjectCore c = Scene.GetMovieObjectById(iChildId); if (c == null || c.ParentId != ObjectId) return false; c.ParentId = -1; return true; }
        public virtual bool HasSameMedia(TFBMovieObjectCore pOther) { return pOther != null && Files.SequenceEqual(pOther.Files, StringComparer.OrdinalIgnoreCase) && MediaTrackId == pOther.MediaTrackId; }
        public virtual bool HasMoreNonEmptySegmentsExcept(int iSegmentId) { return NonEmpty.Any(s => s.Id != iSegmentId); }
        public virtual void UpdateFiles() { }

        public virtual bool UpdateImageObject(string newImageFilenameRelative)
        {
            if (string.IsNullOrEmpty(newImageFilenameRelative)) return false;
            Files.Clear();
            Files.Add(newImageFilenameRelative);
            return true;
        }

        /// <summary>Removes this object from its scene.</summary>
        public virtual bool Remove() { return Scene.RemoveMovieObject(this); }

        /// <summary>Cuts the range out of the object's segments, leaving an empty gap.</summary>
        public virtual bool Remove(long i64FromSceneAudioSample, long i64LengthSceneAudioSamples)
        {
            foreach (TFBMovieObjectSegment s in RangeSegments(i64FromSceneAudioSample, i64LengthSceneAudioSamples)) s.Empty = true;
            JoinSubsequentEmptySegments();
            return true;
        }

        /// <summary>Hides (or mutes) the range, or shows it again.</summary>
        public virtual bool SetVisualAudibleState(long i64FromSceneAudioSample, long i64LengthSceneAudioSamples, bool bHideOrMute)
        {
            foreach (TFBMovieObjectSegment s in RangeSegments(i64FromSceneAudioSample, i64LengthSceneAudioSamples)) s.Enabled = !bHideOrMute;
            return true;
        }

        /// <summary>Splits at both ends of the range and returns the segments inside it.</summary>
        internal List<TFBMovieObjectSegment> RangeSegments(long from, long length)
        {
            Split(from, false);
            Split(from + length, false);
            return SegmentsList.Where(s => s.From >= from && s.From + s.Length <= from + length).ToList();
        }

        public virtual bool Split(long i64AtSceneAudioSample, bool bResetStartSampleIndexToZero)
        {
            TFBMovieObjectSegment s = SegmentsList.FirstOrDefault(x => x.From < i64AtSceneAudioSample && i64AtSceneAudioSample < x.From + x.Length);
            int iNewId = -1;
            return s != null && s.Split(i64AtSceneAudioSample, ref iNewId, bResetStartSampleIndexToZero);
        }

        /// <summary>Shifts everything from the position on by the length and puts an empty segment in the hole.</summary>
        public virtual bool InsertEmptySegment(long i64FromSceneAudioSample, long i64LengthSceneAudioSamples)
        {
            Split(i64FromSceneAudioSample, false);
            foreach (TFBMovieObjectSegment s in SegmentsList.Where(x => x.From >= i64FromSceneAudioSample)) s.From += i64LengthSceneAudioSamples;
            SegmentsList.Add(NewSegment(i64FromSceneAudioSample, i64LengthSceneAudioSamples, true));
            SortSegments();
            return true;
        }

        /// <summary>Repeats the block after itself until it covers the new length.</summary>
        public virtual bool DuplicateBlock(long i64FromSceneAudioSample, long i64BlockLengthSceneAudioSamples, long i64NewLengthSceneAudioSamples)
        {
            if (i64BlockLengthSceneAudioSamples <= 0 || i64NewLengthSceneAudioSamples < i64BlockLengthSceneAudioSamples) return false;
            List<TFBMovieObjectSegment> block = RangeSegments(i64FromSceneAudioSample, i64BlockLengthSceneAudioSamples);
            long added = i64NewLengthSceneAudioSamples - i64BlockLengthSceneAudioSamples;
            foreach (TFBMovieObjectSegment s in SegmentsList.Where(x => x.From >= i64FromSceneAudioSample + i64BlockLengthSceneAudioSamples)) s.From += added;
            for (long offset = i64BlockLengthSceneAudioSamples; offset < i64NewLengthSceneAudioSamples; offset += i64BlockLengthSceneAudioSamples)
                foreach (TFBMovieObjectSegment s in block)
                {
                    TFBMovieObjectSegment copy = s.CopyTo(this, Scene.NextSegmentId());
                    copy.From += offset;
                    copy.Length = Math.Min(copy.Length, i64FromSceneAudioSample + i64NewLengthSceneAudioSamples - copy.From);
                    if (copy.Length > 0) SegmentsList.Add(copy);
                }
            SortSegments();
            return true;
        }

        /// <summary>Merges neighbouring empty segments into one.</summary>
        public virtual void JoinSubsequentEmptySegments()
        {
            for (int i = SegmentsList.Count - 1; i > 0; i--)
            {
                TFBMovieObjectSegment a = SegmentsList[i - 1], b = SegmentsList[i];
                if (a.Empty && b.Empty && a.From + a.Length == b.From)
                {
                    a.Length += b.Length;
                    SegmentsList.RemoveAt(i);
                }
            }
        }

        /// <summary>Non-empty segments overlapping [start, end), except the given one (-1 excludes none).</summary>
        public virtual TSegmentIntersectionCore[] GetAllSegmentsIntersections(int iExceptSegmentId, Tuple<long, long> tStartSecs, Tuple<long, long> tEndSecs)
        {
            long rate = Scene.AudioSampleRate;
            long start = tStartSecs.Item1 * rate / tStartSecs.Item2, end = tEndSecs.Item1 * rate / tEndSecs.Item2;
            return NonEmpty.Where(s => s.Id != iExceptSegmentId && s.From < end && start < s.From + s.Length)
                .Select(s => new TSegmentIntersectionCore { SegmentId = s.Id, FromSceneAudioSample = s.From, LengthSceneAudioSamples = s.Length }).ToArray();
        }

        public virtual bool IsVisibleAtTimeUsingObjectsTimebase(int iSegmentId, double dTimeSecs)
        {
            TFBMovieObjectSegment s = Seg(iSegmentId);
            return s != null && !s.Empty && s.Enabled && s.StartIncludingAtSecsDouble <= dTimeSecs && dTimeSecs < s.EndExcludingAtSecsDouble;
        }

        public virtual bool SetSpeedRatioAndUpdateSegmentProperties(int iSegmentId, Tuple<long, long> tNewValue)
        {
            TFBMovieObjectSegment s = Seg(iSegmentId);
            if (s == null || tNewValue.Item1 <= 0 || tNewValue.Item2 <= 0) return false;
            long media = s.ToMedia(s.Length);
            s.SpeedRatio = tNewValue;
            s.Length = media * tNewValue.Item2 / tNewValue.Item1;
            return true;
        }

        #region Per-segment properties
        public virtual double GetSegmentVolumeById(int iSegmentId) { return Seg(iSegmentId)?.Volume ?? 0; }
        public virtual void SetSegmentVolumeById(int iSegmentId, double dValue) { TFBMovieObjectSegment s = Seg(iSegmentId); if (s != null) s.Volume = dValue; }
        public virtual double GetSegmentCornersRadiusById(int iSegmentId) { return Seg(iSegmentId)?.CornersRadius ?? 0; }
        public virtual void SetSegmentCornersRadiusById(int iSegmentId, double dValue) { TFBMovieObjectSegment s = Seg(iSegmentId); if (s != null) s.CornersRadius = dValue; }
        public virtual double GetSegmentCornersEdgeSoftnessById(int iSegmentId) { return Seg(iSegmentId)?.CornersSoftness ?? 0; }
        public virtual void SetSegmentCornersEdgeSoftnessById(int iSegmentId, double dValue) { TFBMovieObjectSegment s = Seg(iSegmentId); if (s != null) s.CornersSoftness = dValue; }

        public virtual bool SetOpacity(int iSegmentId, bool bEnabled, bool bMultiplyAlpha, double dOpacityValue_0_1)
        {
            TFBMovieObjectSegment s = Seg(iSegmentId);
            if (s == null) return false;
            s.OpacityEnabled = bEnabled; s.OpacityMultiplyAlpha = bMultiplyAlpha; s.Opacity = dOpacityValue_0_1;
            return true;
        }

        public virtual bool GetOpacity(int iSegmentId, ref bool bEnabled, ref bool bMultiplyAlpha, ref double dOpacityValue_0_1)
        {
            TFBMovieObjectSegment s = Seg(iSegmentId);
            if (s == null) return false;
            bEnabled = s.OpacityEnabled; bMultiplyAlpha = s.OpacityMultiplyAlpha; dOpacityValue_0_1 = s.Opacity;
            return true;
        }

        public virtual bool UpdateMousePointerParameters(int iSegmentId, TMousePointerParametersCore pParameters)
        {
            TFBMovieObjectSegment s = Seg(iSegmentId);
            if (s == null || pParameters == null) return false;
            s.MousePointerParameters = pParameters;
            return true;
        }

        public virtual TMousePointerParametersCore GetMousePointerParameters(int iSegmentId) { return Seg(iSegmentId)?.MousePointerParameters; }

        internal string GetScript(int iSegmentId, int iSlot, bool vars) { TFBMovieObjectSegment s = Seg(iSegmentId); return s != null && (vars ? s.ScriptUserVars : s.Scripts).TryGetValue(iSlot, out string v) ? v : ""; }
        internal bool SetScript(int iSegmentId, int iSlot, string sValue, bool vars) { TFBMovieObjectSegment s = Seg(iSegmentId); if (s == null) return false; (vars ? s.ScriptUserVars : s.Scripts)[iSlot] = sValue; return true; }
        internal bool GetScriptEnabled(int iSegmentId, int iSlot) { TFBMovieObjectSegment s = Seg(iSegmentId); return s != null && s.ScriptEnabled.TryGetValue(iSlot, out bool v) && v; }
        internal bool SetScriptEnabled(int iSegmentId, int iSlot, bool bValue) { TFBMovieObjectSegment s = Seg(iSegmentId); if (s == null) return false; s.ScriptEnabled[iSlot] = bValue; return true; }
        #endregion

        #region Effects
        public virtual bool UpdateVideoEffectParameters(TVideoEffectParametersCore pParameters) { return UpdateEffect(pParameters); }
        public virtual bool GetVideoEffectParameters(TVideoEffectParametersCore pParameters) { return GetEffect(pParameters); }
        public virtual TVideoEffectTypeCore GetVideoEffectType() { return (EffectParameters as TVideoEffectParametersCore)?.EffectType ?? default(TVideoEffectTypeCore); }
        public virtual bool UpdateAudioEffectParameters(TAudioEffectParametersCore pParameters) { return UpdateEffect(pParameters); }
        public virtual bool GetAudioEffectParameters(TAudioEffectParametersCore pParameters) { return GetEffect(pParameters); }
        public virtual TAudioEffectTypeCore GetAudioEffectType() { return (EffectParameters as TAudioEffectParametersCore)?.AudioEffectType ?? default(TAudioEffectTypeCore); }

        /// <summary>Keeps a copy of the parameters; the segment follows their position and length.</summary>
        bool UpdateEffect(TEffectParametersCore p)
        {
            if (p == null || (EffectParameters != null && EffectParameters.GetType() != p.GetType())) return false;
            EffectParameters = p.Copy();
            TFBMovieObjectSegment s = NonEmpty.FirstOrDefault();
            if (s != null) { s.From = p.PositionSceneAudioSampleIndex; s.Length = p.SceneAudioSamplesLength; }
            return true;
        }

        bool GetEffect(TEffectParametersCore p)
        {
            TEffectParametersCore mine = EffectParameters as TEffectParametersCore;
            if (p == null || mine == null || !p.GetType().IsAssignableFrom(mine.GetType())) return false;
            mine.CopyTo(p);
            TFBMovieObjectSegment s = NonEmpty.FirstOrDefault();
            if (s != null) { p.PositionSceneAudioSampleIndex = s.From; p.SceneAudioSamplesLength = s.Length; }
            return true;
        }
        #endregion

        #region Subtitles
        public virtual bool UpdateSubtitlesParameters(TSubtitlesParametersCore pParameters) { if (pParameters == null) return false; SubtitlesParameters = pParameters; return true; }
        public virtual TSubtitlesParametersCore GetSubtitlesParameters() { return SubtitlesParameters; }
        public virtual void ReplaceSubtitlesFilenameDontReload(string sNewFilenameRelative) { if (SubtitlesParameters != null) SubtitlesParameters.FilenameRelative = sNewFilenameRelative; }
        public virtual TSubtitleCore[] GetSubtitles(bool bIncludeEmptySubtitles) { return SubtitlesList.Where(s => bIncludeEmptySubtitles || !string.IsNullOrEmpty(s.Text)).OrderBy(s => s.StartMs).ToArray(); }
        public virtual bool DeleteSubtitle(int iUniqueId) { return SubtitlesList.RemoveAll(s => s.UniqueId == iUniqueId) > 0; }
        public virtual bool UpdateSubtitleText(int iUniqueId, string sText) { TSubtitleCore s = SubtitlesList.FirstOrDefault(x => x.UniqueId == iUniqueId); if (s == null) return false; s.Text = sText; return true; }

        public virtual bool UpdateSubtitleTime(int iUniqueId, long lStartTimeMs, long lEndTimeMs)
        {
            TSubtitleCore s = SubtitlesList.FirstOrDefault(x => x.UniqueId == iUniqueId);
            if (s == null || lEndTimeMs < lStartTimeMs) return false;
            s.StartMs = lStartTimeMs; s.EndMs = lEndTimeMs;
            return true;
        }

        public virtual bool InsertSubtitle(long lStartTimeMs, long lEndTimeMs, string sText, ref int iUniqueId)
        {
            if (lEndTimeMs < lStartTimeMs) return false;
            iUniqueId = SubtitlesList.Select(s => s.UniqueId).DefaultIfEmpty(0).Max() + 1;
            SubtitlesList.Add(new TSubtitleCore { UniqueId = iUniqueId, StartMs = lStartTimeMs, EndMs = lEndTimeMs, Text = sText });
            return true;
        }
        #endregion

        #region Blur and mouse pointer
        /// <summary>Nothing is detected in a blank picture, so there is nothing to follow.</summary>
        public virtual bool PreprocessSmartBlur(Tuple<long, long> tSearchBackwardTimeIntervalSecs, ref long i64StartDetectablePositionInSceneAudioSamples, ref long i64EndDetectablePositionInSceneAudioSamples,
            ref Rect FirstDetectableRect, ref Rect LastDetectableRect, ref BitmapSource pBlurImage)
        {
            return false;
        }

        public virtual bool CreateSmartBlurFromPreprocessedData(long i64StartDetectablePositionInSceneAudioSamples, long i64EndDetectablePositionInSceneAudioSamples,
            Rect FirstDetectableRect, Rect LastDetectableRect, Tuple<long, long> tStaticBlurLengthSecs, string sSmartBlurImageFilenameRelative)
        {
            if (i64EndDetectablePositionInSceneAudioSamples < i64StartDetectablePositionInSceneAudioSamples) return false;
            TFBMovieObjectCore blur = Scene.AddObject(TFBMovieObjectType.Blur, i64StartDetectablePositionInSceneAudioSamples,
                i64EndDetectablePositionInSceneAudioSamples - i64StartDetectablePositionInSceneAudioSamples + tStaticBlurLengthSecs.Item1 * Scene.AudioSampleRate / tStaticBlurLengthSecs.Item2);
            blur.Files.Add(sSmartBlurImageFilenameRelative);
            blur.ParentId = ObjectId;
            return true;
        }

        public virtual bool ShiftStaticBlurLeftEdge(long i64ShiftBySceneAudioSamples) { return ShiftEdge(i64ShiftBySceneAudioSamples, true); }
        public virtual bool ShiftStaticBlurRightEdge(long i64ShiftBySceneAudioSamples) { return ShiftEdge(i64ShiftBySceneAudioSamples, false); }

        bool ShiftEdge(long shift, bool left)
        {
            TFBMovieObjectSegment s = NonEmpty.FirstOrDefault();
            if (s == null || s.Length - (left ? shift : -shift) <= 0) return false;
            if (left) { s.From += shift; s.Length -= shift; } else s.Length += shift;
            return true;
        }

        public virtual bool CreateSmoothedMousePointerMovements(TMousePointerSmoothOptionsCore pOptions) { return pOptions != null && IsMousePointer; }

        /// <summary>The recorded mouse events of a mouse-pointer object; the stand-in keeps none.</summary>
        public virtual TMouseEventDataCore[] GetMouseEvents() { return new TMouseEventDataCore[0]; }
        #endregion

        #region Thumbnails and wave forms
        /// <summary>Writes one blank thumbnail (PNG) and its index for the object.</summary>
        public virtual bool CreateThumbnails(long i64StartSceneAudioSample, long i64LengthSceneAudioSample, int i32Width, int i32Height, Tuple<long, long> tFrequencySecs, TGenerationAlgorithmCore GenerationAlgorithmCore,
            string sThumbnailsFilename, string sThumbnailsIndexFilename, TThumbnailProgressorEvent pThumbnailProgressorEvent)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(TFBSceneCore.BlankImage(Math.Max(1, i32Width), Math.Max(1, i32Height))));
            using (FileStream fs = File.Create(sThumbnailsFilename)) encoder.Save(fs);
            File.WriteAllText(sThumbnailsIndexFilename, i64StartSceneAudioSample + " " + new FileInfo(sThumbnailsFilename).Length);
            SetThumbnailsFiles(sThumbnailsFilename, sThumbnailsIndexFilename);
            pThumbnailProgressorEvent?.Invoke(1, 1, i64StartSceneAudioSample, 0, (int)new FileInfo(sThumbnailsFilename).Length);
            return true;
        }

        public virtual bool CreateThumbnails(long i64StartSceneAudioSample, long i64LengthSceneAudioSample, int i32Width, int i32Height, double dFrequencySecs, TGenerationAlgorithmCore GenerationAlgorithmCore,
            string sThumbnailsFilename, string sThumbnailsIndexFilename, TThumbnailProgressorEvent pThumbnailProgressorEvent)
        {
            return CreateThumbnails(i64StartSceneAudioSample, i64LengthSceneAudioSample, i32Width, i32Height, new Tuple<long, long>((long)(dFrequencySecs * 1000), 1000), GenerationAlgorithmCore,
                sThumbnailsFilename, sThumbnailsIndexFilename, pThumbnailProgressorEvent);
        }

        public virtual void SetThumbnailsFiles(string sThumbnailsFilename, string sThumbnailsIndexFilename) { ThumbnailsFile = sThumbnailsFilename; }

        /// <summary>Every position shows the one blank thumbnail written by CreateThumbnails.</summary>
        public virtual TThumbnailDescriptionCore GetThumbnail(long i64SceneAudioSample, long i64DistanceSceneAudioSamples)
        {
            if (ThumbnailsFile == null || !File.Exists(ThumbnailsFile)) return null;
            return new TThumbnailDescriptionCore(i64SceneAudioSample, 0, (int)new FileInfo(ThumbnailsFile).Length);
        }

        /// <summary>Writes silence: one zero value per wave-form step over the object's length.</summary>
        public virtual bool CreateWaveForms(Tuple<long, long> tFrequencySecs, string sWaveFormsFilename, TProgressorEvent pProgressorEvent)
        {
            WaveFormsFrequency = tFrequencySecs;
            File.WriteAllBytes(sWaveFormsFilename, new byte[StepCount(RealLengthSceneAudioSamples)]);
            SetWaveFormsFile(sWaveFormsFilename);
            pProgressorEvent?.Invoke(1, 1);
            return true;
        }

        public virtual bool CreateWaveForms(double dFrequencySecs, string sWaveFormsFilename, TProgressorEvent pProgressorEvent)
        {
            return CreateWaveForms(new Tuple<long, long>((long)(dFrequencySecs * 1000), 1000), sWaveFormsFilename, pProgressorEvent);
        }

        public virtual void SetWaveFormsFile(string sWaveFormsFilename) { WaveFormsFile = sWaveFormsFilename; }

        long StepCount(long samples) { return WaveFormsFrequency.Item1 <= 0 ? 0 : samples * WaveFormsFrequency.Item2 / (WaveFormsFrequency.Item1 * Math.Max(1, (long)Scene.AudioSampleRate)); }

        /// <summary>Silence of the asked length, in wave-form steps.</summary>
        public virtual sbyte[] GetWaveForms(long i64StartSceneAudioSample, long i64LengthSceneAudioSample, ref Tuple<long, long> rFrequencyCoreSecs, ref byte ui8MaxAbsValueOfAllValues)
        {
            rFrequencyCoreSecs = WaveFormsFrequency;
            ui8MaxAbsValueOfAllValues = 0;
            return new sbyte[Math.Max(0, StepCount(i64LengthSceneAudioSample))];
        }
        #endregion
    }
}
