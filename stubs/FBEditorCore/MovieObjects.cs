// Stand-in for the movie objects of the maker's native video engine (FBEditorCore): a movie object
// is one piece of media or one effect placed on the scene, cut into segments along the timeline.
// Positions and lengths are in scene audio samples. The stand-in keeps what it is given and answers
// from it; it renders nothing. Members are virtual because the wrappers library subclasses them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace FBEditorCore
{
    public enum TFBMovieObjectType
    {
        None, Video, Audio, TextImage, BitmapImage, CursorOverlay = 135, VideoEffect, AudioEffect, Blur, Subtitle,
        Title, Fade, Transition, ZoomPanEffect, CursorZoom, LayoutKeyframe, WpfTextbox, Filler,
        Drawing, Visual, BitmapVideo, fbmtHighlight, fbmtZoomAndFollow, motProperty, motPath,
        MIX_ENF_IMAGE_TRIM_BG, fbmotFBStitchImages, MO_SubType, movSlideCore
    }

    public enum TFBVideoObjectTypeCore { VideoTrack, MonitorImage, FBVideoObjectMonitor, VO_ImageCursor }

    public enum TVideoObjectMediaTypeCore { HasVideoAndAudio, HasVideoNoAudio }

    public enum TGenerationAlgorithmCore { ImageSequence, GENERATIONALGORITHM_CORE_AVERAGE }

    public enum TFramePositionTypeCore { ftFirstFrame, ftLastFrame }

    public class TSegmentIntersectionCore
    {
        public int SegmentId;
        public long FromSceneAudioSample;
        public long LengthSceneAudioSamples;
    }

    public class TThumbnailDescriptionCore
    {
        public long i64Position;
        public int i32Size;
        public long i64TimestampSceneAudioSample;

        public TThumbnailDescriptionCore(long i64TimestampSceneAudioSample, long i64Position, int i32Size)
        {
            this.i64Position = i64Position;
            this.i32Size = i32Size;
            this.i64TimestampSceneAudioSample = i64TimestampSceneAudioSample;
        }
    }

    public enum TMouseEventCore
    {
        MEVENT_MOVE, MEVENT_BUTTONLEFTDOWN, MEVENT_BUTTONLEFTUP, MEVENT_BUTTONRIGHTDOWN, MEVENT_BUTTONRIGHTUP,
        MEVENT_BUTTONRIGHTDBLCLICK, MEVENT_WHEELDOWN, MEVENT_WHEELUP, MEVENT_WHEELDBLCLICK
    }

    /// <summary>One recorded mouse event of a mouse-pointer object.</summary>
    public class TMouseEventDataCore
    {
        public double X;
        public double Y;
        public double SampleTimeSecs;
        public TMouseEventCore MouseEvent;
    }

    /// <summary>One segment of a movie object: a stretch of the scene showing a stretch of the media.</summary>
    public class TFBMovieObjectSegment
    {
        internal TFBMovieObjectCore Owner;
        internal long From;
        internal long Length;
        internal long MediaStart;
        internal double Volume = 1.0;
        internal double CornersRadius;
        internal double CornersSoftness;
        internal bool OpacityEnabled;
        internal bool OpacityMultiplyAlpha;
        internal double Opacity = 1.0;
        internal Dictionary<int, string> Scripts = new Dictionary<int, string>();
        internal Dictionary<int, string> ScriptUserVars = new Dictionary<int, string>();
        internal Dictionary<int, bool> ScriptEnabled = new Dictionary<int, bool>();
        internal TMousePointerParametersCore MousePointerParameters = new TMousePointerParametersCore();
        internal byte[] Data;

        public TFBMovieObjectSegment() { }

        public virtual int Id { get; internal set; }
        public virtual bool Empty { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public virtual int Depth { get; set; }
        /// <summary>The bytes are kept; every get hands out a new stream over them (empty when unset).</summary>
        public virtual Stream CustomData { get { return new MemoryStream(Data ?? new byte[0], false); } set { Data = Bytes(value); } }
        public virtual Point LeftTop { get; set; }
        public virtual Point RightTop { get; set; }
        public virtual Point RightBottom { get; set; }
        public virtual Point LeftBottom { get; set; }
        public virtual Point LeftTopCrop { get; set; }
        public virtual Point RightTopCrop { get; set; }
        public virtual Point RightBottomCrop { get; set; }
        public virtual Point LeftBottomCrop { get; set; }
        public virtual Tuple<long, long> SpeedRatio { get; set; } = new Tuple<long, long>(1, 1);

        long Rate { get { return Owner?.Scene?.AudioSampleRate ?? 48000; } }
        public virtual int CurrentMovieObjectId { get { return Owner?.Id ?? -1; } }
        public virtual long FromSceneAudioSample { get { return From; } }
        public virtual long LengthSceneAudioSamples { get { return Length; } }
        public virtual Tuple<long, long> StartIncludingAtSecs { get { return new Tuple<long, long>(From, Rate); } }
        public virtual Tuple<long, long> EndExcludingAtSecs { get { return new Tuple<long, long>(From + Length, Rate); } }
        public virtual double StartIncludingAtSecsDouble { get { return (double)From / Rate; } }
        public virtual double EndExcludingAtSecsDouble { get { return (double)(From + Length) / Rate; } }
        public virtual long StartObjectSampleIndex { get { return MediaStart; } set { MediaStart = value; } }
        public virtual long StartObjectSampleIndexInSceneAudioSamples { get { return MediaStart; } }
        public virtual Tuple<long, long> StartObjectSampleSecs { get { return new Tuple<long, long>(MediaStart, Rate); } }
        public virtual double StartObjectSampleSecsDouble { get { return (double)MediaStart / Rate; } }

        /// <summary>All the stream's bytes, from its start; null for no stream.</summary>
        internal static byte[] Bytes(Stream s)
        {
            if (s == null) return null;
            if (s.CanSeek) s.Position = 0;
            MemoryStream ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>Media played per scene sample: SpeedRatio Item1 / Item2.</summary>
        internal long ToMedia(long i64SceneSamples) { return i64SceneSamples * SpeedRatio.Item1 / SpeedRatio.Item2; }

        /// <summary>Cuts this segment at the position; the right part becomes a new segment right after it.</summary>
        public virtual bool Split(long i64AtSceneAudioSample, ref int iNewSegmentId, bool bResetStartSampleIndexToZero)
        {
            if (i64AtSceneAudioSample <= From || i64AtSceneAudioSample >= From + Length) return false;
            TFBMovieObjectSegment right = CopyTo(Owner, Owner.Scene.NextSegmentId());
            right.From = i64AtSceneAudioSample;
            right.Length = From + Length - i64AtSceneAudioSample;
            right.MediaStart = bResetStartSampleIndexToZero ? 0 : MediaStart + ToMedia(i64AtSceneAudioSample - From);
            Length = i64AtSceneAudioSample - From;
            Owner.SegmentsList.Insert(Owner.SegmentsList.IndexOf(this) + 1, right);
            iNewSegmentId = right.Id;
            return true;
        }

        /// <summary>Takes the segment off the scene, leaving an empty gap in its object.</summary>
        public virtual bool Remove()
        {
            if (Empty) return false;
            Empty = true;
            return true;
        }

        public virtual bool SetStartAndLength(long i64StartInSceneAudioSamples, long i64LengthInSceneAudioSamples)
        {
            From = i64StartInSceneAudioSamples;
            Length = i64LengthInSceneAudioSamples;
            Owner.SortSegments();
            return true;
        }

        public virtual bool ShiftMediaStartPosition(long i64ShiftValueInSceneAudioSamples)
        {
            MediaStart = Math.Max(0, MediaStart + i64ShiftValueInSceneAudioSamples);
            return true;
        }

        public virtual bool ChangeMediaStartPosition(long i64NewPositionInSceneAudioSamples)
        {
            MediaStart = Math.Max(0, i64NewPositionInSceneAudioSamples);
            return true;
        }

        /// <summary>Where the whole source media would start on the scene, and its length on the scene.</summary>
        public virtual bool GetMediaLimits(ref long i64StartOfSourceMediaOnTheSceneInSceneAudioSamples, ref long i64LengthOfSourceMediaOnTheSceneInSceneAudioSamples, bool bApplySpeedRatio)
        {
            long mediaLength = Owner.MediaLength > 0 ? Owner.MediaLength : Length;
            long start = MediaStart, length = mediaLength;
            if (bApplySpeedRatio && SpeedRatio.Item1 != 0)
            {
                start = start * SpeedRatio.Item2 / SpeedRatio.Item1;
                length = length * SpeedRatio.Item2 / SpeedRatio.Item1;
            }
            i64StartOfSourceMediaOnTheSceneInSceneAudioSamples = From - start;
            i64LengthOfSourceMediaOnTheSceneInSceneAudioSamples = length;
            return true;
        }

        public bool GetMediaLimits(out long i64StartOfSourceMediaOnTheSceneInSceneAudioSamples, out long i64LengthOfSourceMediaOnTheSceneInSceneAudioSamples)
        {
            i64StartOfSourceMediaOnTheSceneInSceneAudioSamples = i64LengthOfSourceMediaOnTheSceneInSceneAudioSamples = 0;
            return GetMediaLimits(ref i64StartOfSourceMediaOnTheSceneInSceneAudioSamples, ref i64LengthOfSourceMediaOnTheSceneInSceneAudioSamples, true);
        }

        public virtual void CopyVisualProperties(TFBMovieObjectSegment pFrom)
        {
            Enabled = pFrom.Enabled; Depth = pFrom.Depth;
            LeftTop = pFrom.LeftTop; RightTop = pFrom.RightTop; RightBottom = pFrom.RightBottom; LeftBottom = pFrom.LeftBottom;
            LeftTopCrop = pFrom.LeftTopCrop; RightTopCrop = pFrom.RightTopCrop; RightBottomCrop = pFrom.RightBottomCrop; LeftBottomCrop = pFrom.LeftBottomCrop;
            Volume = pFrom.Volume; CornersRadius = pFrom.CornersRadius; CornersSoftness = pFrom.CornersSoftness;
            OpacityEnabled = pFrom.OpacityEnabled; OpacityMultiplyAlpha = pFrom.OpacityMultiplyAlpha; Opacity = pFrom.Opacity;
        }

        /// <summary>Gives the segment a fresh scene-wide id and returns it.</summary>
        public virtual int GenerateNewId()
        {
            Id = Owner.Scene.NextSegmentId();
            return Id;
        }

        public virtual TThumbnailDescriptionCore GetThumbnail(long i64SceneAudioSample, long i64DistanceSceneAudioSamples)
        {
            return Owner.GetThumbnail(i64SceneAudioSample, i64DistanceSceneAudioSamples);
        }

        public virtual sbyte[] GetWaveForms(long i64StartSceneAudioSample, long i64LengthSceneAudioSample, ref Tuple<long, long> rFrequencyCoreSecs, ref byte ui8MaxAbsValueOfAllValues)
        {
            return Owner.GetWaveForms(i64StartSceneAudioSample, i64LengthSceneAudioSample, ref rFrequencyCoreSecs, ref ui8MaxAbsValueOfAllValues);
        }

        internal TFBMovieObjectSegment CopyTo(TFBMovieObjectCore pOwner, int iId)
        {
            TFBMovieObjectSegment s = (TFBMovieObjectSegment)MemberwiseClone();
            s.Owner = pOwner;
            s.Id = iId;
            s.Scripts = new Dictionary<int, string>(Scripts);
            s.ScriptUserVars = new Dictionary<int, string>(ScriptUserVars);
            s.ScriptEnabled = new Dictionary<int, bool>(ScriptEnabled);
            return s;
        }
    }

    /// <summary>The segments of one movie object, ordered along the timeline.</summary>
    public class TFBMovieObjectSegmentsList : IEnumerable<TFBMovieObjectSegment>
    {
        readonly List<TFBMovieObjectSegment> list;

        public TFBMovieObjectSegmentsList() { list = new List<TFBMovieObjectSegment>(); }
        internal TFBMovieObjectSegmentsList(List<TFBMovieObjectSegment> list) { this.list = list; }

        public virtual int Count { get { return list.Count; } }
        public virtual TFBMovieObjectSegment this[int index] { get { return list[index]; } }
        public virtual TFBMovieObjectSegment GetById(int iId) { return list.FirstOrDefault(s => s.Id == iId); }
        public virtual int GetIndexById(int iId) { return list.FindIndex(s => s.Id == iId); }
        public virtual IEnumerator<TFBMovieObjectSegment> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>The movie objects of a scene.</summary>
    public class TFBMovieObjectsListCore : IEnumerable<TFBMovieObjectCore>
    {
        readonly List<TFBMovieObjectCore> list;

        public TFBMovieObjectsListCore() { list = new List<TFBMovieObjectCore>(); }
        internal TFBMovieObjectsListCore(List<TFBMovieObjectCore> list) { this.list = list; }

        public virtual int Count { get { return list.Count; } }
        public virtual TFBMovieObjectCore this[int index] { get { return list[index]; } }
        public virtual int[] IDs { get { return list.Select(o => o.Id).ToArray(); } }
        public virtual IEnumerator<TFBMovieObjectCore> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
