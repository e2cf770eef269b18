/*
 * Wraps one engine timeline segment (TSegment) as an editable object. Its settings are an MOBase
 * read lazily from JSON in segment.CustomData and written back by SaveMOBase. UpdateProperties
 * pushes those settings into the segment: corners, crop, opacity, speed, fades and animation
 * scripts. A top-level object sits on a MovieObjectTrack, while child objects (the _Siblings list)
 * have Parent set and no track; they are moved, resized, split, cloned, copied and deleted
 * together with their parent. Any change to the tree or to track membership is followed by
 * moManager.UpdateObjectsDepth, which assigns depths through UpdateDepth. The static Create
 * factory picks the subclass from the segment's engine type and the SubType stored in its JSON.
 */
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObject
    {
        /// <summary>
        /// Default row height for this type on the timeline; GetImageThumbHeight starts from
        /// GetTrackHeight() minus 4.
        /// </summary>
        public static readonly double TrackHeight = 28;
        /// <summary>
        /// Null for child objects and for global objects; only changed through the MOTrack setter
        /// so the track's own object list stays in step.
        /// </summary>
        protected MovieObjectTrack _MOTrack;
        /// <summary>
        /// Cache filled on first read of the MOBase property, either from stored JSON or as a new
        /// default; replaced wholesale by UpdateMOBase.
        /// </summary>
        private MOBase _moBase;

        /// <summary>
        /// Child objects owned by this one; AddSibling sets each child's Parent to this object and
        /// clears its MOTrack, so children are positioned relative to the parent rather than by a
        /// track.
        /// </summary>
        protected List<MovieObject> _Siblings = new List<MovieObject>();

        /// <summary>
        /// Cached thumbnail, built on demand by ImageThumbSource and dropped by
        /// ResetImageThumbnail.
        /// </summary>
        protected System.Windows.Media.Imaging.BitmapSource _ImageThumbSource;
        /// <summary>
        /// Values of zero or below mean "not computed yet"; the ImageThumbAspectRatio getter
        /// recomputes while the value stays at or below zero.
        /// </summary>
        protected double _ImageThumbAspectRatio = -1;

        /// <summary>
        /// Base defaults read back by GetVisibleAtTimeline, GetAllowFadeAsDragDrop and
        /// GetHasTimelineImageThumb.
        /// </summary>
        public static readonly bool VisibleAtTimeline = false;
        public static readonly bool AllowFadeAsDragDrop = false;
        public static readonly bool HasTimelineImageThumb = false;

        /// <summary>
        /// Current WPF application object cast to App; null if the running application is not an
        /// App.
        /// </summary>
        protected App app
        {
            get { return System.Windows.Application.Current as App; }
        }

        /// <summary>
        /// Instance form of the row height, so subclasses can return their own static value.
        /// </summary>
        public virtual double GetTrackHeight()
        {
            return TrackHeight;
        }

        /// <summary>
        /// Static variant used when only the engine type and UI subtype are known. TextImage with
        /// the Text subtype uses the text row height; any other TextImage subtype, Svg included,
        /// uses the image row height. Audio and every type not listed fall back to the base height.
        /// </summary>
        public static double GetTrackHeightByType(TFBMovieObjectType moType, MovieObjectUISubType moSubType)
        {
            switch (moType)
            {
                case TFBMovieObjectType.Video:
                    return MovieObjectVideo.TrackHeight;

                case TFBMovieObjectType.TextImage:
                    if (moSubType == MovieObjectUISubType.Text)
                    {
                        return MovieObjectText.TrackHeight;
                    }
                    else if (moSubType == MovieObjectUISubType.Svg)
                    {
                        return MovieObjectImage.TrackHeight;
                    }

                    return MovieObjectImage.TrackHeight;

                case TFBMovieObjectType.Blur:
                    return MovieObjectBlur.TrackHeight;

                case TFBMovieObjectType.Audio:
                    return TrackHeight;
            }

            return TrackHeight;
        }

        /// <summary>
        /// Decides whether two engine types may share one track: equal types, a zero value on
        /// either side, or a Video/TextImage pair in either order. Example: Video with TextImage
        /// gives true, Video with Audio gives false.
        /// </summary>
        public static bool AreObjectTypesAllowedOnSameTrack(TFBMovieObjectType moType1, TFBMovieObjectType moType2)
        {
            if (moType1 == moType2 || moType1 == 0 || moType2 == 0 ||
                (moType1 == TFBMovieObjectType.Video && moType2 == TFBMovieObjectType.TextImage) ||
                (moType2 == TFBMovieObjectType.Video && moType1 == TFBMovieObjectType.TextImage))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sort key used by UpdateDepthInternal to order children; 0 when MOBase cannot be
        /// obtained.
        /// </summary>
        public virtual int GetDepthOrder()
        {
            return MOBase?.DepthOrder ?? 0;
        }

        public virtual bool GetVisibleAtTimeline()
        {
            return VisibleAtTimeline;
        }

        public virtual bool GetAllowFadeAsDragDrop()
        {
            return AllowFadeAsDragDrop;
        }

        /// <summary>
        /// Base objects cannot be flipped; subclasses override to allow it.
        /// </summary>
        public virtual bool GetAllowFlip()
        {
            return false;
        }

        /// <summary>
        /// Lets a subclass accept a dragged object of the given type and optional subtype as a
        /// custom drop; the base accepts none.
        /// </summary>
        public virtual bool IsCustomDropObjectAllowed(TFBMovieObjectType moType, MovieObjectUISubType? moSubType = null)
        {
            return false;
        }

        /// <summary>
        /// Checked by the public MoveResize before any move or resize; the internal overload does
        /// not check it.
        /// </summary>
        public virtual bool IsMoveResizeAllowed()
        {
            return true;
        }

        public virtual bool IsCloneAllowed()
        {
            return true;
        }

        /// <summary>
        /// Gates both UpdateSpeed and UpdateSiblingsSpeed; the base object has no speed control.
        /// </summary>
        public virtual bool IsSpeedAllowed()
        {
            return false;
        }

        /// <summary>
        /// Checked first in Split; when false, Split returns null and the caller in Split's child
        /// loop treats the child as unsplit.
        /// </summary>
        public virtual bool IsSplitAllowed()
        {
            return true;
        }

        /// <summary>
        /// Set once by the constructor; nearly every operation reaches the editor core and the
        /// depth update through it.
        /// </summary>
        public MOManager moManager { get; protected set; }
        public TSegment segment { get; protected set; }
        /// <summary>
        /// Reads through moManager on every access, so it needs moManager to be set.
        /// </summary>
        internal FBProEditorUI.Data.VideoEditorCore EditorCore { get { return moManager.EditorCore; } }

        /// <summary>
        /// Set by AddSibling and cleared by RemoveSibling and by Split when a child moves to the
        /// new half.
        /// </summary>
        public MovieObject Parent { get; private set; }
        public int SiblingsCount { get { return _Siblings.Count; } }
        public IEnumerable<MovieObject> Siblings { get { return _Siblings; } }
        /// <summary>
        /// This object followed by every descendant, depth first; Union drops repeats using default
        /// equality.
        /// </summary>
        public IEnumerable<MovieObject> AllObjects { get { return new MovieObject[] { this }.Union(Siblings.SelectMany(x => x.AllObjects)); } }

        /// <summary>
        /// Fade-out child tied to the UseFadeOut property flag (transition type
        /// ObjectPropFadeInOut); DeleteObjectPropFadeOut removes it.
        /// </summary>
        private MovieObjectFadeOut ObjectPropFadeOut { get { return _Siblings.FirstOrDefault(x => x is MovieObjectFadeOut && (x as MovieObjectFadeOut).MOTransition.TransitionType == MOTransitionType.ObjectPropFadeInOut) as MovieObjectFadeOut; } }
        /// <summary>
        /// Fade-in child tied to the UseFadeIn property flag; DeleteObjectPropFadeIn removes it.
        /// </summary>
        private MovieObjectFadeIn ObjectPropFadeIn { get { return _Siblings.FirstOrDefault(x => x is MovieObjectFadeIn && (x as MovieObjectFadeIn).MOTransition.TransitionType == MOTransitionType.ObjectPropFadeInOut) as MovieObjectFadeIn; } }
        /// <summary>
        /// Fade-out child of any other transition type; only the first such child is returned.
        /// </summary>
        public MovieObjectFadeOut FadeOut { get { return _Siblings.FirstOrDefault(x => x is MovieObjectFadeOut && !((x as MovieObjectFadeOut).MOTransition.TransitionType == MOTransitionType.ObjectPropFadeInOut)) as MovieObjectFadeOut; } }
        public MovieObjectFadeIn FadeIn { get { return _Siblings.FirstOrDefault(x => x is MovieObjectFadeIn && !((x as MovieObjectFadeIn).MOTransition.TransitionType == MOTransitionType.ObjectPropFadeInOut)) as MovieObjectFadeIn; } }
        /// <summary>
        /// Both flags ignore property-driven fades, since FadeIn and FadeOut exclude the
        /// ObjectPropFadeInOut type.
        /// </summary>
        public bool HasFadeOut { get { return FadeOut != null; } }
        public bool HasFadeIn { get { return FadeIn != null; } }

        /// <summary>
        /// Cross-fade halves are looked up by type alone; InvalidateTransition keeps each half only
        /// while the neighbour on the track holds the matching half.
        /// </summary>
        public MovieObjectCrossFadeOut CrossFadeOut { get { return _Siblings.FirstOrDefault(x => x is MovieObjectCrossFadeOut) as MovieObjectCrossFadeOut; } }
        public MovieObjectCrossFadeIn CrossFadeIn { get { return _Siblings.FirstOrDefault(x => x is MovieObjectCrossFadeIn) as MovieObjectCrossFadeIn; } }
        public bool HasCrossFadeOut { get { return CrossFadeOut != null; } }
        public bool HasCrossFadeIn { get { return CrossFadeIn != null; } }

        /// <summary>
        /// Tests the four edge windows: plain fade-in and cross-fade-in at the start, plain
        /// fade-out and cross-fade-out at the end. A missing fade turns its sum into a null
        /// nullable, and any comparison with null is false, so that window never matches. Example:
        /// StartTime 10 with a 2 s FadeIn matches positions from 10 up to, but not including, 12.
        /// </summary>
        public bool HasFadeAtPosition(double position)
        {
            if ((position >= StartTime && position < StartTime + FadeIn?.Duration) ||
                (position >= EndTime - FadeOut?.Duration && position < EndTime) ||
                (position >= StartTime && position < StartTime + CrossFadeIn?.Duration) ||
                (position >= EndTime - CrossFadeOut?.Duration && position < EndTime))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Audio fade children created by UpdateAudioEffects for the UseFadeIn and UseFadeOut flags
        /// of MOAudio; other audio effect types are not returned here.
        /// </summary>
        public MovieObjectAudioFadeOut AudioFadeOut { get { return _Siblings.FirstOrDefault(x => x is MovieObjectAudioFadeOut && (x as MovieObjectAudioFadeOut).MOAudioEffect.EffectType == MOAudioEffectType.ObjectPropFadeInOut) as MovieObjectAudioFadeOut; } }
        public MovieObjectAudioFadeIn AudioFadeIn { get { return _Siblings.FirstOrDefault(x => x is MovieObjectAudioFadeIn && (x as MovieObjectAudioFadeIn).MOAudioEffect.EffectType == MOAudioEffectType.ObjectPropFadeInOut) as MovieObjectAudioFadeIn; } }
        public bool HasAudioFadeOut { get { return AudioFadeOut != null; } }
        public bool HasAudioFadeIn { get { return AudioFadeIn != null; } }

        /// <summary>
        /// Effect-like objects: transitions, cursor zooms, zoom-pans and layout keyframes.
        /// </summary>
        public bool IsEffect { get { return this is MovieObjectTransition || this is MovieObjectCursorZoom || this is MovieObjectZoomPan || this is MovieObjectLayoutKeyframe; } }
        /// <summary>
        /// The engine object currently held by the segment; null when there is no segment.
        /// </summary>
        public TFBMovieObjectCore MovieObjectCore { get { return segment?.CurrentMovieObject; } }
        public string[] MediaFiles { get { return GetMediaFiles(); } }
        /// <summary>
        /// Media names relative to the project, taken from the engine object; an empty array when
        /// there is no segment or engine object.
        /// </summary>
        protected virtual string[] GetMediaFiles()
        {
            return segment?.CurrentMovieObject?.FilenamesRelative ?? new string[0];
        }

        /// <summary>
        /// First media name, or null when there are none.
        /// </summary>
        public string MediaName { get { return MediaFiles.FirstOrDefault(); } }
        /// <summary>
        /// Resolves only the file-name part of MediaName through the project settings, so any
        /// folder in the stored relative name is ignored.
        /// </summary>
        public string MediaFullPath { get { return EditorCore.fbProjectSettings.GetMediaPath(System.IO.Path.GetFileName(MediaName)); } }
        /// <summary>
        /// -1 when no segment or engine object exists.
        /// </summary>
        public int MediaTrackId { get { return segment?.CurrentMovieObject?.MediaTrackId ?? -1; } }
        public int MediaTrackSequenceId { get { return segment?.CurrentMovieObject?.MediaTrackSequenceIndex ?? -1; } }
        public string MediaUniqueName { get { return GetMediaUniqueName(MediaName, MediaTrackId); } }
        /// <summary>
        /// Builds a key from the file name without extension and the track id. Example: "clip.mp4"
        /// with id 3 gives "clip_3".
        /// </summary>
        public static string GetMediaUniqueName(string name, int id) { return string.Format("{0}_{1}", System.IO.Path.GetFileNameWithoutExtension(name), id); }

        /// <summary>
        /// Assigning a different track removes the object from the old track's list, adds it to the
        /// new one and recomputes all depths; assigning the current track again does nothing. The
        /// constructor goes through this setter, so it runs for every new object.
        /// </summary>
        public MovieObjectTrack MOTrack
        {
            get { return _MOTrack; }
            set
            {
                if (value != _MOTrack)
                {
                    _MOTrack?.RemoveObject(this);
                    _MOTrack = value;
                    _MOTrack?.AddObject(this);
                    moManager.UpdateObjectsDepth();
                }
            }
        }

        /// <summary>
        /// Walks up the parent chain to the nearest ancestor that sits on a track. Example: a fade
        /// child of a clip on track 2 reports 2; a root with no track, or a chain with none, gives
        /// -1.
        /// </summary>
        public int MOTrackIndex
        {
            get
            {
                MovieObject obj = this;
                while (obj != null && obj.MOTrack == null)
                {
                    obj = obj.Parent;
                }
                return obj?.MOTrack?.Index ?? -1;
            }
        }

        /// <summary>
        /// True whenever the object has no track, which also holds for every child, since
        /// AddSibling clears the child's track.
        /// </summary>
        public bool IsGlobal
        {
            get { return _MOTrack == null; }
        }

        /// <summary>
        /// No header text in the base class; subclasses may supply one.
        /// </summary>
        public virtual string GetTimelineHeaderText()
        {
            return null;
        }

        /// <summary>
        /// Reading this may trigger the lazy load in MOBase.
        /// </summary>
        public string SourceFileName
        {
            get { return MOBase.SourceFileName; }
        }

        /// <summary>
        /// File name without extension, e.g. "intro.png" becomes "intro".
        /// </summary>
        public string Title
        {
            get { return System.IO.Path.GetFileNameWithoutExtension(MOBase.SourceFileName); }
        }

        /// <summary>
        /// Entry point for the depth pass; the shared counter is passed by reference so each object
        /// in the whole tree receives the next number.
        /// </summary>
        internal void UpdateDepth(ref int depth)
        {
            UpdateDepthInternal(ref depth);
        }

        /// <summary>
        /// Children are visited in GetDepthOrder order twice: first through UpdateBottomDepth,
        /// before this object takes its own number, then through UpdateTopDepth afterwards. In the
        /// base class the bottom hook recurses and the top hook does nothing, so base children get
        /// lower numbers than their parent. Example: counter at 5 and two leaf children gives
        /// children 5 and 6, parent 7, counter left at 8.
        /// </summary>
        protected virtual void UpdateDepthInternal(ref int depth)
        {
            foreach (var moSibling in _Siblings.OrderBy(x => x.GetDepthOrder()))
            {
                moSibling.UpdateBottomDepth(ref depth);
            }
            Depth = depth++;
            foreach (var moSibling in _Siblings.OrderBy(x => x.GetDepthOrder()))
            {
                moSibling.UpdateTopDepth(ref depth);
            }
        }

        /// <summary>
        /// Default places the child (and its own subtree) below the parent; subclasses can override
        /// this and UpdateTopDepth to place themselves above.
        /// </summary>
        protected virtual void UpdateBottomDepth(ref int depth)
        {
            UpdateDepthInternal(ref depth);
        }

        /// <summary>
        /// No-op in the base, so base children never take a number after their parent.
        /// </summary>
        protected virtual void UpdateTopDepth(ref int depth)
        {

        }

        /// <summary>
        /// Ids are -1 when the segment is missing, as after Delete.
        /// </summary>
        public int Id { get { return segment?.CurrentMovieObjectId ?? -1; } }
        public int BaseId { get { return segment?.BaseMovieObjectId ?? -1; } }
        public int SegmentId { get { return segment?.Id ?? -1; } }
        /// <summary>
        /// Depth lives on the segment; writes are dropped silently when there is no segment.
        /// </summary>
        public int Depth
        {
            get { return segment?.Depth ?? -1; }
            protected set
            {
                if (segment != null)
                {
                    segment.Depth = value;
                }
            }
        }

        /// <summary>
        /// Setting the flag applies it to this segment and, recursively, to every descendant.
        /// Without a segment the getter reports true.
        /// </summary>
        public bool Enabled
        {
            get { return segment?.Enabled ?? true; }
            set
            {
                if(segment!=null)
                {
                    segment.Enabled = value;
                }
                foreach(MovieObject moSibling in _Siblings)
                {
                    moSibling.Enabled = value;
                }
            }
        }

        /// <summary>
        /// None when there is no segment or engine object; many checks below go through this value.
        /// </summary>
        public TFBMovieObjectType MOType
        {
            get { return segment?.CurrentMovieObject?.Type ?? TFBMovieObjectType.None; }
        }

        /// <summary>
        /// Concrete MOBase subclass used both to deserialize the stored JSON and to create a
        /// default instance; subclasses return their own property class.
        /// </summary>
        protected virtual Type GetObjectType()
        {
            return typeof(MOBase);
        }

        /// <summary>
        /// Types whose timing maps onto source media; for them GetMediaLimits asks the segment and
        /// MoveResize shifts the media start when the start sample changes.
        /// </summary>
        public bool HasMediaTrack
        {
            get { return MOType == TFBMovieObjectType.Video || MOType == TFBMovieObjectType.Audio || MOType == TFBMovieObjectType.Subtitle || MOType == TFBMovieObjectType.CursorOverlay; }
        }

        /// <summary>
        /// Types with a pixel source; Scale, the crop rectangles and the thumbnail aspect ratio
        /// depend on it.
        /// </summary>
        public bool HasVisualMedia
        {
            get { return MOType == TFBMovieObjectType.Video || MOType == TFBMovieObjectType.TextImage; }
        }

        /// <summary>
        /// Visual includes title groups; geometry is only pushed for visual objects that are not
        /// groups.
        /// </summary>
        public bool IsVisual
        {
            get { return MOType == TFBMovieObjectType.Video || MOType == TFBMovieObjectType.TextImage || MOType == TFBMovieObjectType.Blur || IsVisualGroup; }
        }

        /// <summary>
        /// A Filler whose stored SubType is Title acts as a visual group; reading SubType may load
        /// MOBase.
        /// </summary>
        public bool IsVisualGroup
        {
            get { return MOType == TFBMovieObjectType.Filler && this.MOBase.SubType == MovieObjectUISubType.Title; }
        }

        /// <summary>
        /// Excludes groups and Background subtypes from visual selection.
        /// </summary>
        public bool IsVisualSelectable
        {
            get { return IsVisual && !IsVisualGroup && !(this.MOBase.SubType == MovieObjectUISubType.Background); }
        }

        /// <summary>
        /// Null for non-visual objects, and also when MOBase is not an MOVisualBase.
        /// </summary>
        public MOVisualBase MOVisualBase
        {
            get { return IsVisual ? MOBase as MOVisualBase : null; }
        }

        /// <summary>
        /// Null unless MOBase is an MOAudio.
        /// </summary>
        public MOAudio MOAudio
        {
            get { return MOBase as MOAudio; }
        }


        /// <summary>
        /// Timing exists in two forms: audio-sample positions and seconds; all are 0 without a
        /// segment.
        /// </summary>
        public long StartSample
        {
            get { return segment?.FromSceneAudioSample ?? 0; }
        }
        public long SamplesCount
        {
            get { return segment?.LengthSceneAudioSamples ?? 0; }
        }
        public double StartTime
        {
            get { return segment?.StartIncludingAtSecsDouble ?? 0; }
        }
        public double EndTime
        {
            get { return segment?.EndExcludingAtSecsDouble ?? 0; }
        }
        /// <summary>
        /// Derived in seconds, so it follows StartTime and EndTime.
        /// </summary>
        public double Duration
        {
            get { return EndTime - StartTime; }
        }

        /// <summary>
        /// A length of one sample counts as zero, because the resize paths clamp segment length to
        /// at least 1 sample.
        /// </summary>
        public bool IsDurationZero { get { return SamplesCount <= 1; } }

        /// <summary>
        /// Compares the other object's near edge with this object's edges: if it starts earlier,
        /// its end (start plus count) is used, otherwise its start. Example: this at 1000 with 500
        /// samples, other at 400 with 598 samples, gives 998, which is 2 samples from 1000 and so
        /// counts as joint.
        /// </summary>
        public bool AreObjectsJoint(MovieObject mo)
        {
            long startSample = mo.StartSample + (mo.StartSample < StartSample ? mo.SamplesCount : 0);
            return AreObjectsJoint(startSample);
        }

        /// <summary>
        /// Converts seconds to a sample through the editor core before the sample test.
        /// </summary>
        public bool AreObjectsJoint(double pos)
        {
            return AreObjectsJoint(EditorCore.GetSampleByTime(pos));
        }

        /// <summary>
        /// Joint when the sample lies within 8 samples of either edge. Example: start 1000, count
        /// 500, sample 1505: the distance to the end 1500 is 5, below 8, so true.
        /// </summary>
        public bool AreObjectsJoint(long samplePos)
        {
            return Math.Min(Math.Abs(StartSample + SamplesCount - samplePos), Math.Abs(StartSample - samplePos)) < 8;
        }

        /// <summary>
        /// Offset into the source media where this object starts playing.
        /// </summary>
        public long StartMediaSample
        {
            get { return segment?.StartObjectSampleIndexInSceneAudioSamples ?? 0; }
        }

        public double StartMediaTime
        {
            get { return segment?.StartObjectSampleSecsDouble ?? 0; }
        }

        /// <summary>
        /// Defaults mean "no limit": sample 0 and length long.MaxValue. Media-backed objects
        /// without a fixed length take their limits from the segment. Non-media objects with a Flex
        /// fixed length are limited to the window that starts FixedLengthShift seconds before
        /// StartTime and lasts FixedLength. Example: StartTime 5, shift 1, FixedLength 4 gives the
        /// samples for 4 s and a length equal to the samples for 4 s. All other combinations keep
        /// the defaults.
        /// </summary>
        internal virtual void GetMediaLimits(out long sample, out long sampleLength, out double minDuration)
        {
            sample = 0;
            sampleLength = long.MaxValue;
            minDuration = 0;
            if (HasMediaTrack && !this.MOBase.HasFixedLength)
            {
                segment?.GetMediaLimits(ref sample, ref sampleLength, true);
                return;
            }
            else if(!HasMediaTrack && this.MOBase.HasFixedLength && this.MOBase.FixedLengthAlignment == MovieObjectFixedLengthAlignment.Flex)
            {
                sample = EditorCore.GetSampleByTime(StartTime - this.MOBase.FixedLengthShift);
                sampleLength = EditorCore.GetSampleByTime(this.MOBase.FixedLength);
            }
        }

        /// <summary>
        /// Children are kept inside the parent's span; roots are bounded by 0 and double.MaxValue.
        /// </summary>
        protected virtual double GetLeftLimitTime()
        {
            if(Parent == null)
            {
                return 0;
            }
            return Parent.StartTime;
        }
        public double LeftLimitTime
        {
            get { return GetLeftLimitTime(); }
        }
        protected virtual double GetRightLimitTime()
        {
            if (Parent == null)
            {
                return double.MaxValue;
            }
            return Parent.EndTime;
        }
        public double RightLimitTime
        {
            get { return GetRightLimitTime(); }
        }

        /// <summary>
        /// Half-open interval: the start is included, the end is not.
        /// </summary>
        public bool IsAtTime(double time)
        {
            return time >= StartTime && time < EndTime;
        }

        /// <summary>
        /// Asks the engine first; the extra closed-range check also accepts a time equal to the
        /// project end when the object reaches it, which the half-open check would miss. Returns
        /// false, with an error log, when the segment or editor core is missing.
        /// </summary>
        public bool IsVisibleAtTime(double time)
        {
            if(segment == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "segment == null, return false");
                return false;
            }
            if(EditorCore == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "EditorCore == null, return false");
                return false;
            }

            return segment.IsVisibleAtTimeUsingObjectsTimebase(time) || (time >= StartTime && time <= EndTime && time == EditorCore.VideoDuration);
        }

        /// <summary>
        /// True if this object or any descendant is Video.
        /// </summary>
        public bool HasVideoTrack { get { return MOType == TFBMovieObjectType.Video || _Siblings.Any(x => x.HasVideoTrack); } }

        public bool HasAudioTrack { get { return MOType == TFBMovieObjectType.Audio || _Siblings.Any(x => x.HasAudioTrack); } }

        /// <summary>
        /// Pixel size of the source; 0 when unknown, which Scale and the aspect ratio divide by.
        /// </summary>
        public int MediaWidth { get { return segment?.CurrentMovieObject?.SourceWidth ?? 0; } }
        public int MediaHeight { get { return segment?.CurrentMovieObject?.SourceHeight ?? 0; } }
        /// <summary>
        /// Lazy loader. With a segment, the stored UTF-8 JSON is deserialized as GetObjectType();
        /// on success the object is given its Owner and refreshed. If nothing was loaded, a default
        /// instance of the same type is created and SetDefault is called. Both failures are logged
        /// instead of thrown, so callers can still get null. Nothing is persisted here;
        /// UpdateProperties and the other writers call SaveMOBase.
        /// </summary>
        public MOBase MOBase
        {
            get
            {
                if (_moBase == null && segment != null)
                {
                    try
                    {
                        using(System.IO.StreamReader sr = new System.IO.StreamReader(segment.CustomData, Encoding.UTF8, false))
                        {
                            string jsonString = sr.ReadToEnd();
                            _moBase = JsonConvert.DeserializeObject(jsonString, GetObjectType()) as MOBase;
                        }
                        if(_moBase != null)
                        {
                            _moBase.Owner = this;
                            _moBase.UpdateProperties();
                        }
                    }
                    catch(Exception ex)
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed loading object from storage");
                        BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                    }
                }
                if (_moBase == null && GetObjectType() != null)
                {
                    try
                    {
                        _moBase = Activator.CreateInstance(GetObjectType()) as MOBase;
                        _moBase.Owner = this;
                        _moBase.SetDefault();
                    }
                    catch(Exception ex)
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed creating new default object");
                        BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                    }
                }
                return _moBase;
            }
        }

        /// <summary>
        /// Swaps in a new property object and takes ownership of it; the segment JSON keeps the old
        /// state until SaveMOBase runs.
        /// </summary>
        public void UpdateMOBase(MOBase newMOBase)
        {
            _moBase = newMOBase;
            _moBase.Owner = this;
        }

        /// <summary>
        /// Axis-aligned rectangle from the segment's LeftTop and RightBottom corners only; an empty
        /// Rect when there is no segment.
        /// </summary>
        public Rect GetBoundingBox()
        {
            if(segment != null)
            {
                return new Rect(segment.LeftTop, segment.RightBottom);
            }
            return new Rect();
        }

        /// <summary>
        /// IsVisual is tested first, so a null moVisualBase is not dereferenced for non-visual
        /// objects.
        /// </summary>
        private bool HasAnimationScriptInternal(MOVisualBase moVisualBase, AnimationKind animationKind)
        {
            return IsVisual && !string.IsNullOrEmpty(moVisualBase.GetAnimationScriptCodeByKind(animationKind));
        }

        public bool HasAnimationInScript { get { return HasAnimationScriptInternal(MOVisualBase, AnimationKind.In); } }
        public bool HasAnimationOutScript { get { return HasAnimationScriptInternal(MOVisualBase, AnimationKind.Out); } }
        public bool HasAnimationFreeScript { get { return HasAnimationScriptInternal(MOVisualBase, AnimationKind.Free); } }

        /// <summary>
        /// With checkEditMode, the props held by the open edit control are used when present, so
        /// uncommitted edits count; otherwise the stored props are used. An In script covers
        /// [StartTime, StartTime + InDuration) and an Out script covers [EndTime - OutDuration,
        /// EndTime). Example: StartTime 0 with a 1.5 s In script matches position 1.2 but not 1.5.
        /// </summary>
        public bool HasAnimationScriptAtPosition(double position, bool checkEditMode)
        {
            MOVisualBase moVisualBase = (checkEditMode ? moManager.GetEditDataFromObject(this)?.Control?.Props as MOVisualBase : null) ?? MOVisualBase;
            return (HasAnimationScriptInternal(moVisualBase, AnimationKind.In) && position >= StartTime && position < StartTime + moVisualBase.AnimationInScriptDuration) ||
                (HasAnimationScriptInternal(moVisualBase, AnimationKind.Out) && position >= EndTime - moVisualBase.AnimationOutScriptDuration && position < EndTime);
        }

        /// <summary>
        /// In and Out map to the SceneEvent and SceneEvent1 script slots used in UpdateProperties;
        /// Free maps to the free slot filled by UpdateLayoutKeyframesAnimation.
        /// </summary>
        public enum AnimationKind
        {
            In, Out, Free = 5
        }

        /// <summary>
        /// Pushes stored settings into the engine segment. Order matters: geometry first, then
        /// speed (which can change the segment length), then child speeds, then effects (which
        /// clamp fade durations to the current Duration and choose the In/Out script items), then
        /// the scripts those effects selected, then SaveMOBase so any values corrected above are
        /// stored. The parent is notified even when there is no segment.
        /// </summary>
        public virtual void UpdateProperties()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if(segment != null)
            {
                // Title groups have no rectangle of their own, so they are skipped.
                if(IsVisual && !IsVisualGroup)
                {
                    Point leftTop, rightTop, rightBottom, leftBottom;

                    // Null asks for the layout without a keyframe time, in contrast to the
                    // keyframe times passed in UpdateLayoutKeyframesAnimation.
                    MOVisualBase.GetRect(null, out leftTop, out rightTop, out rightBottom, out leftBottom);
                    
                    segment.LeftTop = leftTop;
                    segment.RightTop = rightTop;
                    segment.RightBottom = rightBottom;
                    segment.LeftBottom = leftBottom;
                    // Crop corners exist only for Video and TextImage.
                    if (HasVisualMedia)
                    {
                        MOVisualBase.GetCropRect(null, out leftTop, out rightTop, out rightBottom, out leftBottom);

                        segment.LeftTopCrop = leftTop;
                        segment.RightTopCrop = rightTop;
                        segment.RightBottomCrop = rightBottom;
                        segment.LeftBottomCrop = leftBottom;
                    }

                    // The opacity flag is on only below full opacity.
                    segment.SetOpacity(MOVisualBase.Opacity < 1, true, MOVisualBase.Opacity);
                }

                // UpdateSpeed can change the segment length, so effects are recalculated after it.
                UpdateSpeed();
                UpdateSiblingsSpeed();
                UpdateEffects();

                if (IsVisual)
                {
                    // The In script goes to the SceneEvent slot together with its user variables,
                    // built by the script item from the In duration (true marks the In direction).
                    if (HasAnimationInScript)
                    {
                        segment.SetAnimationScript((int)TFBAnimationScriptMode.eAnimationScript_SceneEvent, MOVisualBase.AnimationInScriptCode);
                        Dictionary<string, double> predefinedVars = new Dictionary<string, double>();
                        MOVisualBase.AnimationInScriptItem.UpdatePredefinedVars(predefinedVars, MOVisualBase.AnimationInScriptDuration, true);
                        segment.SetAnimationScriptUserVars((int)TFBAnimationScriptMode.eAnimationScript_SceneEvent, predefinedVars);
                    }
                    else
                    {
                        // Without an In script the slot is emptied and switched off; enabling an
                        // existing script is left to UpdateVisualEffects and
                        // EnableAnimationScripts.
                        segment.SetAnimationScript((int)TFBAnimationScriptMode.eAnimationScript_SceneEvent, "");
                        segment.SetAnimationScriptEnabled((int)TFBAnimationScriptMode.eAnimationScript_SceneEvent, false);
                    }
                    // Same as above for the Out script in the SceneEvent1 slot, with false marking
                    // the Out direction.
                    if (HasAnimationOutScript)
                    {
                        segment.SetAnimationScript((int)TFBAnimationScriptMode.eAnimationScript_SceneEvent1, MOVisualBase.AnimationOutScriptCode);
                        Dictionary<string, double> predefinedVars = new Dictionary<string, double>();
                        MOVisualBase.AnimationOutScriptItem.UpdatePredefinedVars(predefinedVars, MOVisualBase.AnimationOutScriptDuration, false);
                        segment.SetAnimationScriptUserVars((int)TFBAnimationScriptMode.eAnimationScript_SceneEvent1, predefinedVars);
                    }
                    else
                    {
                        segment.SetAnimationScript((int)TFBAnimationScriptMode.eAnimationScript_SceneEvent1, "");
                        segment.SetAnimationScriptEnabled((int)TFBAnimationScriptMode.eAnimationScript_SceneEvent1, false);
                    }
                }

                // Writes the possibly corrected settings back as JSON.
                SaveMOBase();
            }

            // Lets the parent react; the base parent rebuilds its keyframe animation when the
            // changed child is a layout keyframe.
            Parent?.NotifySiblingUpdated(this);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Fixed 8 decimals with the invariant culture, so the script always gets a '.' separator
        /// whatever the locale. Example: 1.5 becomes "1.50000000".
        /// </summary>
        private static string ToScriptValue(double value)
        {
            return value.ToString("F8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the free animation script from the layout keyframe children. The rectangle (and
        /// crop) without a keyframe time is the starting "previous" state; keyframes are walked in
        /// start order, and each one whose corners differ from the previous state emits a block.
        /// Blocks are prepended, so the final text runs from the latest keyframe to the earliest,
        /// followed by one final ":exit" label. A keyframe identical to the previous state emits
        /// nothing and does not advance the previous state.
        /// </summary>
        protected void UpdateLayoutKeyframesAnimation()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (IsVisual)
            {
                Point prevLeftTop, prevRightTop, prevRightBottom, prevLeftBottom;
                // Crop values stay at (0,0) for objects without visual media, so they never differ
                // and never add crop lines.
                Point prevLeftTopCrop = new Point(), prevRightTopCrop = new Point(), prevRightBottomCrop = new Point(), prevLeftBottomCrop = new Point();
                MOVisualBase.GetRect(null, out prevLeftTop, out prevRightTop, out prevRightBottom, out prevLeftBottom);
                if (HasVisualMedia)
                {
                    MOVisualBase.GetCropRect(null, out prevLeftTopCrop, out prevRightTopCrop, out prevRightBottomCrop, out prevLeftBottomCrop);
                }

                StringBuilder animationScriptBuilder = new StringBuilder();
                int index = 0;
                foreach (MovieObjectLayoutKeyframe layoutKeyframe in Siblings.Where(x => x is MovieObjectLayoutKeyframe).OrderBy(x => x.StartTime).Cast<MovieObjectLayoutKeyframe>())
                {
                    Point leftTop, rightTop, rightBottom, leftBottom;
                    Point leftTopCrop = new Point(), rightTopCrop = new Point(), rightBottomCrop = new Point(), leftBottomCrop = new Point();
                    // Corners and crop that the object should have at this keyframe's start.
                    MOVisualBase.GetRect(layoutKeyframe.StartTime, out leftTop, out rightTop, out rightBottom, out leftBottom);
                    if (HasVisualMedia)
                    {
                        MOVisualBase.GetCropRect(layoutKeyframe.StartTime, out leftTopCrop, out rightTopCrop, out rightBottomCrop, out leftBottomCrop);
                    }

                    if (leftTop != prevLeftTop || rightTop != prevRightTop || rightBottom != prevRightBottom || leftBottom != prevLeftBottom ||
                        leftTopCrop != prevLeftTopCrop || rightTopCrop != prevRightTopCrop || rightBottomCrop != prevRightBottomCrop || leftBottomCrop != prevLeftBottomCrop)
                    {
                        // Block start is measured from the object's own StartTime. Example: object
                        // at 10 s, keyframe at 12 s gives 2.
                        double startTime = layoutKeyframe.StartTime - StartTime;
                        double transitionDuration = layoutKeyframe.MOLayoutKeyframe.TransitionDuration;

                        // Block head: before its start time the block jumps to its own
                        // ":exit{index}" label at the end of the block and falls through to the
                        // next, earlier keyframe's block; otherwise it first sets the corners to
                        // this keyframe's target values.
                        string animationScript = string.Format("\r\nif [CurrentTime < {0}] exit{1}\r\n\r\nLeftTopX = {2}\r\nLeftTopY = {3}\r\nRightTopX = {4}\r\nRightTopY = {5}\r\nRightBottomX = {6}\r\nRightBottomY = {7}\r\nLeftBottomX = {8}\r\nLeftBottomY = {9}",
                            startTime.ToString(CultureInfo.InvariantCulture), index,
                            ToScriptValue(leftTop.X), ToScriptValue(leftTop.Y), ToScriptValue(rightTop.X), ToScriptValue(rightTop.Y),
                            ToScriptValue(rightBottom.X), ToScriptValue(rightBottom.Y), ToScriptValue(leftBottom.X), ToScriptValue(leftBottom.Y));
                        if (HasVisualMedia)
                        {
                            // Crop targets are set the same way, only for objects with visual
                            // media.
                            animationScript += "\r\nCropLeftTopX = " + ToScriptValue(leftTopCrop.X) +
                                "\r\nCropLeftTopY = " + ToScriptValue(leftTopCrop.Y) +
                                "\r\nCropRightTopX = " + ToScriptValue(rightTopCrop.X) +
                                "\r\nCropRightTopY = " + ToScriptValue(rightTopCrop.Y) +
                                "\r\nCropRightBottomX = " + ToScriptValue(rightBottomCrop.X) +
                                "\r\nCropRightBottomY = " + ToScriptValue(rightBottomCrop.Y) +
                                "\r\nCropLeftBottomX = " + ToScriptValue(leftBottomCrop.X) +
                                "\r\nCropLeftBottomY = " + ToScriptValue(leftBottomCrop.Y);
                        }

                        // Once the transition time has passed, the block jumps to the final
                        // ":exit" and leaves the target values set above; inside the transition it
                        // records, per corner, the start value (previous state) and the distance
                        // to the target.
                        animationScript += "\r\nif [CurrentTime - " + ToScriptValue(startTime) + " >= " + ToScriptValue(transitionDuration) + "] exit\r\n#perform the animation\r\n                                    " +
                            "\r\n_dShiftByPixelsLTX = LeftTopX - " + ToScriptValue(prevLeftTop.X) +
                            "\r\n_dStartPositionLTX = " + ToScriptValue(prevLeftTop.X) +
                            "\r\n_dShiftByPixelsLTY = LeftTopY - " + ToScriptValue(prevLeftTop.Y) +
                            "\r\n_dStartPositionLTY = " + ToScriptValue(prevLeftTop.Y) +
                            "\r\n                                    " +
                            "\r\n_dShiftByPixelsRTX = RightTopX - " + ToScriptValue(prevRightTop.X) +
                            "\r\n_dStartPositionRTX = " + ToScriptValue(prevRightTop.X) +
                            "\r\n_dShiftByPixelsRTY = RightTopY - " + ToScriptValue(prevRightTop.Y) +
                            "\r\n_dStartPositionRTY = " + ToScriptValue(prevRightTop.Y) +
                            "\r\n                                    " +
                            "\r\n_dShiftByPixelsRBX = RightBottomX - " + ToScriptValue(prevRightBottom.X) +
                            "\r\n_dStartPositionRBX = " + ToScriptValue(prevRightBottom.X) +
                            "\r\n_dShiftByPixelsRBY = RightBottomY - " + ToScriptValue(prevRightBottom.Y) +
                            "\r\n_dStartPositionRBY = " + ToScriptValue(prevRightBottom.Y) +
                            "\r\n                                    " +
                            "\r\n_dShiftByPixelsLBX = LeftBottomX - " + ToScriptValue(prevLeftBottom.X) +
                            "\r\n_dStartPositionLBX = " + ToScriptValue(prevLeftBottom.X) +
                            "\r\n_dShiftByPixelsLBY = LeftBottomY - " + ToScriptValue(prevLeftBottom.Y) +
                            "\r\n_dStartPositionLBY = " + ToScriptValue(prevLeftBottom.Y);

                        if (HasVisualMedia)
                        {
                            animationScript += "\r\n_dShiftByPixelsCLTX = CropLeftTopX - " + ToScriptValue(prevLeftTopCrop.X) +
                                "\r\n_dStartPositionCLTX = " + ToScriptValue(prevLeftTopCrop.X) +
                                "\r\n_dShiftByPixelsCLTY = CropLeftTopY - " + ToScriptValue(prevLeftTopCrop.Y) +
                                "\r\n_dStartPositionCLTY = " + ToScriptValue(prevLeftTopCrop.Y) +
                                "\r\n                                    " +
                                "\r\n_dShiftByPixelsCRTX = CropRightTopX - " + ToScriptValue(prevRightTopCrop.X) +
                                "\r\n_dStartPositionCRTX = " + ToScriptValue(prevRightTopCrop.X) +
                                "\r\n_dShiftByPixelsCRTY = CropRightTopY - " + ToScriptValue(prevRightTopCrop.Y) +
                                "\r\n_dStartPositionCRTY = " + ToScriptValue(prevRightTopCrop.Y) +
                                "\r\n                                    " +
                                "\r\n_dShiftByPixelsCRBX = CropRightBottomX - " + ToScriptValue(prevRightBottomCrop.X) +
                                "\r\n_dStartPositionCRBX = " + ToScriptValue(prevRightBottomCrop.X) +
                                "\r\n_dShiftByPixelsCRBY = CropRightBottomY - " + ToScriptValue(prevRightBottomCrop.Y) +
                                "\r\n_dStartPositionCRBY = " + ToScriptValue(prevRightBottomCrop.Y) +
                                "\r\n                                    " +
                                "\r\n_dShiftByPixelsCLBX = CropLeftBottomX - " + ToScriptValue(prevLeftBottomCrop.X) +
                                "\r\n_dStartPositionCLBX = " + ToScriptValue(prevLeftBottomCrop.X) +
                                "\r\n_dShiftByPixelsCLBY = CropLeftBottomY - " + ToScriptValue(prevLeftBottomCrop.Y) +
                                "\r\n_dStartPositionCLBY = " + ToScriptValue(prevLeftBottomCrop.Y);
                        }

                        // Ease-out cubic: with progress p = elapsed / transitionDuration, factor =
                        // 1 - (1 - p)^3. Example: transition 1 s, elapsed 0.5 s gives p 0.5 and
                        // factor 0.875, so each corner is 87.5% of the way from the previous value
                        // to the target.
                        animationScript += "        \r\n#easy out cubic: 1 - (1 - x)^3" +
                            "\r\n_dEasyOutCubic_1_x = 1.0 - (CurrentTime - " + ToScriptValue(startTime) + ") / " + ToScriptValue(transitionDuration) +
                            "\r\n_dEasyOutCubic = 1 - _dEasyOutCubic_1_x * _dEasyOutCubic_1_x * _dEasyOutCubic_1_x" +
                            "\r\n" +
                            "\r\nLeftTopX = _dStartPositionLTX + _dShiftByPixelsLTX * _dEasyOutCubic" +
                            "\r\nLeftTopY = _dStartPositionLTY + _dShiftByPixelsLTY * _dEasyOutCubic" +
                            "\r\nRightTopX = _dStartPositionRTX + _dShiftByPixelsRTX * _dEasyOutCubic" +
                            "\r\nRightTopY = _dStartPositionRTY + _dShiftByPixelsRTY * _dEasyOutCubic" +
                            "\r\nRightBottomX = _dStartPositionRBX + _dShiftByPixelsRBX * _dEasyOutCubic" +
                            "\r\nRightBottomY = _dStartPositionRBY + _dShiftByPixelsRBY * _dEasyOutCubic" +
                            "\r\nLeftBottomX = _dStartPositionLBX + _dShiftByPixelsLBX * _dEasyOutCubic" +
                            "\r\nLeftBottomY = _dStartPositionLBY + _dShiftByPixelsLBY * _dEasyOutCubic";

                        if (HasVisualMedia)
                        {
                            animationScript += "\r\nCropLeftTopX = _dStartPositionCLTX + _dShiftByPixelsCLTX * _dEasyOutCubic" +
                                "\r\nCropLeftTopY = _dStartPositionCLTY + _dShiftByPixelsCLTY * _dEasyOutCubic" +
                                "\r\nCropRightTopX = _dStartPositionCRTX + _dShiftByPixelsCRTX * _dEasyOutCubic" +
                                "\r\nCropRightTopY = _dStartPositionCRTY + _dShiftByPixelsCRTY * _dEasyOutCubic" +
                                "\r\nCropRightBottomX = _dStartPositionCRBX + _dShiftByPixelsCRBX * _dEasyOutCubic" +
                                "\r\nCropRightBottomY = _dStartPositionCRBY + _dShiftByPixelsCRBY * _dEasyOutCubic" +
                                "\r\nCropLeftBottomX = _dStartPositionCLBX + _dShiftByPixelsCLBX * _dEasyOutCubic" +
                                "\r\nCropLeftBottomY = _dStartPositionCLBY + _dShiftByPixelsCLBY * _dEasyOutCubic";
                        }

                        // The unconditional jump stops the earlier blocks from overwriting the
                        // values; the label after it is where this block's skip lands.
                        animationScript += string.Format("\r\nif [1 == 1] exit\r\n\r\n:exit{0}", index);
                        // Prepending puts later keyframes first, so at any time the first block
                        // whose start has passed wins. Example: keyframes at relative 2 s and 5 s;
                        // at time 3 the 5 s block skips to ":exit1", the 2 s block applies and
                        // then jumps to ":exit".
                        animationScriptBuilder.Insert(0, animationScript);
                        index++;

                        // The next block animates from this keyframe's values.
                        prevLeftTop = leftTop;
                        prevRightTop = rightTop;
                        prevRightBottom = rightBottom;
                        prevLeftBottom = leftBottom;
                        prevLeftTopCrop = leftTopCrop;
                        prevRightTopCrop = rightTopCrop;
                        prevRightBottomCrop = rightBottomCrop;
                        prevLeftBottomCrop = leftBottomCrop;
                    }
                }

                string animationFreeScript = "";
                // With no emitted blocks the free script stays empty and the slot is disabled
                // below.
                if (animationScriptBuilder.Length > 0)
                {
                    animationScriptBuilder.Append("\r\n:exit");
                    animationFreeScript = animationScriptBuilder.ToString();
                }
                // Stored in the properties before testing, since HasAnimationFreeScript reads it
                // back from there.
                MOVisualBase.AnimationFreeScriptCode = animationFreeScript;
                if (HasAnimationFreeScript)
                {
                    segment.SetAnimationScript((int)TFBAnimationScriptMode.eAnimationScript_Free, MOVisualBase.AnimationFreeScriptCode);
                    segment.SetAnimationScriptEnabled((int)TFBAnimationScriptMode.eAnimationScript_Free, true);
                }
                else
                {
                    segment.SetAnimationScript((int)TFBAnimationScriptMode.eAnimationScript_Free, "");
                    segment.SetAnimationScriptEnabled((int)TFBAnimationScriptMode.eAnimationScript_Free, false);
                }

                // Persists the regenerated script in the object's JSON.
                SaveMOBase();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Hook called by a child's UpdateProperties; the base class reacts only to layout keyframe
        /// children.
        /// </summary>
        protected virtual void NotifySiblingUpdated(MovieObject sibling)
        {
            if (sibling is MovieObjectLayoutKeyframe)
            {
                UpdateLayoutKeyframesAnimation();
            }
        }

        /// <summary>
        /// Smallest speed at which the content still fits before the next obstacle. The speed ratio
        /// pair is Item2 / Item1, so Duration * currentSpeed is the content length at speed 1.
        /// Example: Duration 4 s at speed 2 is 8 s of content; with StartTime 10 and nextEdge 16
        /// there are 6 s, giving 8 / 6 ≈ 1.33. Returns 0 without a track or segment.
        /// </summary>
        public double GetMinSpeed()
        {
            if(MOTrack == null || segment == null)
            {
                return 0;
            }
            double currSpeed = (double)segment.SpeedRatio.Item2 / (double)segment.SpeedRatio.Item1;

            double requiredDuration = Duration * currSpeed;
            double leftLimit, rightLimit, nextEdge, minDuration;
            MOTrack.GetObjectMovementEdges(this, out leftLimit, out rightLimit, out nextEdge, out minDuration, true);
            double availableDuration = (nextEdge - StartTime);
            return requiredDuration / availableDuration;
        }

        /// <summary>
        /// Applies MOBase.Speed to the segment when it differs from the current ratio by more than
        /// 1e-6. For objects on a track it first checks whether the slower speed lengthens the
        /// object and, if so, asks moManager to extend the project to the new end. Cache generation
        /// is stopped before the segment changes.
        /// </summary>
        private void UpdateSpeed()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (!IsSpeedAllowed())
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, Speed is not allowed");
                return;
            }
            double currSpeed = (double)segment.SpeedRatio.Item2 / (double)segment.SpeedRatio.Item1;
            if (Math.Abs(MOBase.Speed - currSpeed) <= 0.000001)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, Speed didn't change");
                return;
            }

            if (MOTrack != null)
            {
                double currDuration = (double)segment.SpeedRatio.Item2 / (double)segment.SpeedRatio.Item1;

                double requiredDuration = Duration * currDuration;
                double leftLimit, rightLimit, nextEdge, minDuration;
                MOTrack.GetObjectMovementEdges(this, out leftLimit, out rightLimit, out nextEdge, out minDuration, true);
                double availableDuration = Math.Min(requiredDuration / MOBase.Speed, nextEdge);
                if (availableDuration > Duration)
                {
                    moManager.CheckProjectDuration(StartTime + Math.Min(availableDuration, nextEdge));
                }
            }

            StopGenerateCache();

            // The ratio is stored as (100, speed × 100) with the product truncated to a whole
            // number, so only two decimals survive; the effective speed is read back and written
            // to MOBase if it differs. Example: 1.234 becomes (100, 123), and MOBase.Speed becomes
            // 1.23.
            Tuple<long, long> currVal = new Tuple<long, long>(100, (long)(MOBase.Speed * 100));
            segment.SetSpeedRatioAndUpdateSegmentProperties(currVal);
            currSpeed = (double)segment.SpeedRatio.Item2 / (double)segment.SpeedRatio.Item1;
            if (Math.Abs(MOBase.Speed - currSpeed) > 0.000001)
            {
                MOBase.Speed = currSpeed;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs only when this object allows speed. Speed-capable children take this object's speed
        /// and refresh themselves; subtitle, cursor zoom, zoom-pan and layout keyframe children are
        /// re-timed through their own UpdateSpeed.
        /// </summary>
        private void UpdateSiblingsSpeed()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (!IsSpeedAllowed())
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Speed is not allowed");
                return;
            }

            foreach(MovieObject moSibling in Siblings.Where(x=> x.IsSpeedAllowed()))
            {
                if(Math.Abs(moSibling.MOBase.Speed - MOBase.Speed) > 0.000001)
                {
                    moSibling.MOBase.Speed = MOBase.Speed;
                    moSibling.UpdateProperties();
                }
            }

            bool needRefreshAssStyles = false;
            foreach (MovieObject moSibling in Siblings.Where(x => x is MovieObjectSubtitle))
            {
                // The |= keeps a single true from any subtitle so the subtitle data is
                // re-initialised once after the loop.
                needRefreshAssStyles |= (moSibling as MovieObjectSubtitle).UpdateSpeed(MOBase.Speed, true);
            }
            if(needRefreshAssStyles)
            {
                moManager.mainWindow?.SubtitlesData?.Init();
            }

            foreach (MovieObject moSibling in Siblings.Where(x => x is MovieObjectCursorZoom))
            {
                (moSibling as MovieObjectCursorZoom).UpdateSpeed(MOBase.Speed);
            }

            foreach (MovieObject moSibling in Siblings.Where(x => x is MovieObjectZoomPan))
            {
                (moSibling as MovieObjectZoomPan).UpdateSpeed(MOBase.Speed);
            }

            foreach (MovieObject moSibling in Siblings.Where(x => x is MovieObjectLayoutKeyframe))
            {
                (moSibling as MovieObjectLayoutKeyframe).UpdateSpeed(MOBase.Speed);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Depth-first refresh: this object's UpdateProperties runs before any child's.
        /// </summary>
        public virtual void UpdatePropertiesAndSiblings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            UpdateProperties();

            foreach(var moSibling in Siblings)
            {
                moSibling.UpdatePropertiesAndSiblings();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Saves the cached _moBase field, not the MOBase getter, so nothing is written if the
        /// properties were never loaded.
        /// </summary>
        public void SaveMOBase()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            SaveMOBase(segment.MovieObjectSegment, _moBase);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// A null moBase leaves CustomData unchanged; otherwise the JSON is stored as UTF-8 bytes
        /// in a new MemoryStream, the format the MOBase getter reads back.
        /// </summary>
        public static void SaveMOBase(TFBMovieObjectSegment segment, MOBase moBase)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (moBase != null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Has object to save");
                string jsonString = JsonConvert.SerializeObject(moBase);
                byte[] value = Encoding.UTF8.GetBytes(jsonString);
                segment.CustomData = new System.IO.MemoryStream(value);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Move keeps the length; ResizeLeft moves the start with the end fixed; ResizeRight moves
        /// the end with the start fixed.
        /// </summary>
        public enum ResizeMode
        {
            None, Move, ResizeLeft, ResizeRight
        }

        /// <summary>
        /// Context-image hooks are empty in the base class; subclasses with cached images override
        /// them.
        /// </summary>
        public virtual void UpdateCachedContextImage()
        {

        }

        public virtual bool HasCachedContextImage()
        {
            return false;
        }

        public virtual void RedrawCachedContextImage()
        {

        }

        /// <summary>
        /// Ratio of the on-screen box size to the source pixel size. Example: a 1920-pixel-wide
        /// source shown 960 wide gives X 0.5. Returns (1,1) unless the object is visual, has visual
        /// media and has a segment.
        /// </summary>
        public Point Scale
        {
            get
            {
                if(segment != null && IsVisual && HasVisualMedia)
                {
                    return new Point((segment.RightBottom.X - segment.LeftTop.X) / MediaWidth, (segment.RightBottom.Y - segment.LeftTop.Y) / MediaHeight);
                }
                return new Point(1, 1);
            }
        }

        /// <summary>
        /// Each In/Out slot is enabled only when asked and its script exists; the free slot is not
        /// touched.
        /// </summary>
        public void EnableAnimationScripts(bool enable)
        {
            segment.SetAnimationScriptEnabled((int)TFBAnimationScriptMode.eAnimationScript_SceneEvent, enable && HasAnimationInScript);
            segment.SetAnimationScriptEnabled((int)TFBAnimationScriptMode.eAnimationScript_SceneEvent1, enable && HasAnimationOutScript);
        }

        /// <summary>
        /// For visual non-group objects the In/Out scripts are switched off and a refresh is
        /// requested; StopEdit switches them back on.
        /// </summary>
        public virtual void StartEdit()
        {
            if (IsVisual && !IsVisualGroup)
            {
                EnableAnimationScripts(false);
                EditorCore.RefreshAsync();
            }
        }

        /// <summary>
        /// With save, the settings are pushed before the scripts are re-enabled. A full refresh is
        /// requested when saving or whenever any script exists. The base class never handles the
        /// edit control itself, so willHandleEditControl is false.
        /// </summary>
        public virtual void StopEdit(bool save, bool visualChanged, out bool willHandleEditControl)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, save: {0}, visualChanged: {1}", save, visualChanged);

            willHandleEditControl = false;
            if (save)
            {
                UpdateProperties();
            }

            if (IsVisual && !IsVisualGroup)
            {
                EnableAnimationScripts(true);
                EditorCore.RefreshAsync();
            }

            if (save || HasAnimationInScript || HasAnimationOutScript || HasAnimationFreeScript)
            {
                EditorCore.SetNeedFullRefresh();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public virtual bool GetHasTimelineImageThumb()
        {
            return HasTimelineImageThumb;
        }

        /// <summary>
        /// Width/height of the source for visual media; -1 otherwise.
        /// </summary>
        protected virtual double GetImageThumbAspectRatio()
        {
            if (IsVisual && HasVisualMedia)
            {
                return (double)(MediaWidth) / MediaHeight;
            }
            return -1;
        }

        public double ImageThumbAspectRatio
        {
            get
            {
                if (_ImageThumbAspectRatio <= 0)
                {
                    _ImageThumbAspectRatio = GetImageThumbAspectRatio();
                }
                return _ImageThumbAspectRatio;
            }
        }

        /// <summary>
        /// Width follows from the height, which may already have been enlarged to meet the minimum
        /// width.
        /// </summary>
        protected virtual double GetImageThumbWidth()
        {
            return ImageThumbHeight * ImageThumbAspectRatio;
        }
        public double ImageThumbWidth
        {
            get { return GetImageThumbWidth(); }
        }

        /// <summary>
        /// Minimum thumbnail width; GetImageThumbHeight grows the height to reach it.
        /// </summary>
        protected virtual double GetMinImageThumbWidth()
        {
            return 40;
        }

        /// <summary>
        /// Starts from the row height minus 4; if that gives a width under the minimum, the height
        /// is scaled up so the width equals the minimum. Example: row 28 gives height 24; aspect
        /// 1.0 gives width 24 &lt; 40, so height becomes 40. With aspect 16/9 the width is about
        /// 42.7 and the height stays 24.
        /// </summary>
        protected virtual double GetImageThumbHeight()
        {
            double ImageThumbHeight = GetTrackHeight() - 4;
            double ImageThumbWidth = ImageThumbHeight * ImageThumbAspectRatio;
            if (ImageThumbWidth < GetMinImageThumbWidth())
            {
                ImageThumbHeight *= GetMinImageThumbWidth() / ImageThumbWidth;
            }
            return ImageThumbHeight;
        }
        public double ImageThumbHeight
        {
            get { return GetImageThumbHeight(); }
        }

        /// <summary>
        /// Loads the media file at MediaFullPath in one go and, only when the thumbnail is narrower
        /// than the image, scales it down uniformly; images are never enlarged. Example: a
        /// 1920-wide image and a 42.7-wide thumbnail give a scale of about 0.022. The result is
        /// frozen, which lets WPF use it from other threads.
        /// </summary>
        protected virtual System.Windows.Media.Imaging.BitmapSource GetImageThumbSource()
        {
            System.Windows.Media.Imaging.BitmapSource imageSource;
            System.Windows.Media.Imaging.BitmapImage bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; //Make sure image is loaded at one time
            bi.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache; //Force not caching this image so that pulling the actual image is not locked
            bi.UriSource = new Uri(MediaFullPath);
            bi.EndInit();

            imageSource = bi;
            double newWidth = ImageThumbWidth;
            double relativeChange = newWidth / bi.Width;
            if (relativeChange < 1)
            {
                imageSource = new System.Windows.Media.Imaging.TransformedBitmap(bi, new System.Windows.Media.ScaleTransform(relativeChange, relativeChange));
            }
            imageSource?.Freeze();
            return imageSource;
        }

        /// <summary>
        /// Built once and reused until ResetImageThumbnail clears it.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource ImageThumbSource
        {
            get
            {
                if (_ImageThumbSource == null)
                {
                    _ImageThumbSource = GetImageThumbSource();
                }
                return _ImageThumbSource;
            }
        }

        /// <summary>
        /// Clears both cached values so the next read recomputes the aspect ratio and reloads the
        /// image.
        /// </summary>
        protected virtual void ResetImageThumbnail()
        {
            _ImageThumbAspectRatio = -1;
            _ImageThumbSource = null;
        }

        /// <summary>
        /// Splits at pos, which must lie strictly inside (StartTime, EndTime); this object keeps
        /// the left part and the returned object, on the same track, holds the right part. Returns
        /// null when splitting is not allowed, there is no segment, pos is out of range or the
        /// engine split fails.
        /// </summary>
        public virtual MovieObject Split(double pos)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (!IsSplitAllowed())
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, split isn't allowed");
                return null;
            }

            StopGenerateCache();
            MovieObject newObj = null;
            if (segment != null && pos > StartTime && pos < EndTime)
            {
                long samplePos = EditorCore.GetSampleByTime(pos);
                TSegment newSegment = null;
                if (segment.Split(samplePos, ref newSegment, false))
                {
                    // The engine split does not carry the enabled flag over here, so it is copied.
                    newSegment.Enabled = this.segment.Enabled;
                    newObj = Create(moManager, MOTrack, newSegment);
                    // Keeps property fades at the outer ends: the left part loses its fade-out and
                    // the right part its fade-in.
                    if(IsVisual)
                    {
                        DeleteObjectPropFadeOut();
                        newObj.MOVisualBase.UseFadeIn = false;
                    }
                    // The right part gets its own group id.
                    newObj.MOBase.GroupId = Guid.NewGuid();

                    // Iterates over a copy, because children are removed from _Siblings inside the
                    // loop.
                    foreach (MovieObject moSibling in _Siblings.ToArray())
                    {
                        if (moSibling.MOBase.HasFixedLength)
                        {
                            switch (moSibling.MOBase.FixedLengthAlignment)
                            {
                                // Left-aligned fixed children stay with the left part and are cut
                                // at pos if they extend past it.
                                case MovieObjectFixedLengthAlignment.Left:
                                    if (moSibling.EndTime > pos)
                                    {
                                        moSibling.MoveResize(ResizeMode.ResizeRight, pos);
                                    }
                                    break;

                                // Right-aligned fixed children move to the right part and are
                                // trimmed to start at pos if they began earlier.
                                case MovieObjectFixedLengthAlignment.Right:
                                    _Siblings.Remove(moSibling);
                                    moSibling.Parent = null;
                                    newObj.AddSibling(moSibling);
                                    if (moSibling.StartTime < pos)
                                    {
                                        moSibling.MoveResize(ResizeMode.ResizeLeft, pos);
                                    }
                                    break;

                                // Flex children that start before pos stay and are cut at pos;
                                // those starting at or after pos move whole.
                                case MovieObjectFixedLengthAlignment.Flex:
                                    if (moSibling.StartTime < pos)
                                    {
                                        if (moSibling.EndTime > pos)
                                        {
                                            moSibling.MoveResize(ResizeMode.ResizeRight, pos);
                                        }
                                    }
                                    else
                                    {
                                        _Siblings.Remove(moSibling);
                                        moSibling.Parent = null;
                                        newObj.AddSibling(moSibling);
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // Other children are split recursively. A child that cannot be split
                            // (pos outside it) but starts at or after pos moves whole. Example:
                            // parent 0–10 split at 4: child 2–6 becomes 2–4 (stays) and 4–6
                            // (moves), child 7–9 moves, child 1–3 stays.
                            MovieObject newObjSibling = moSibling.Split(pos);
                            if (newObjSibling == null && moSibling.StartTime >= pos)
                            {
                                _Siblings.Remove(moSibling);
                                moSibling.Parent = null;
                                newObjSibling = moSibling;
                            }
                            if (newObjSibling != null)
                            {
                                newObj.AddSibling(newObjSibling);
                            }
                        }
                    }

                    // Both halves push their settings, then depths are recomputed for the new
                    // objects.
                    UpdateProperties();
                    newObj.UpdateProperties();
                    moManager.UpdateObjectsDepth();
                }
                else
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed splitting object: pos: {0}, StartTime: {1}, EndTime: {2}", pos, StartTime, EndTime);
                }
            }
            else if (segment == null)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed splitting object: segment is null");
            }
            else
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Failed splitting object, position is out of object's range: pos: {0}, StartTime: {1}, EndTime: {2}", pos, StartTime, EndTime);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter with {0}", newObj != null);
            return newObj;
        }

        public bool IsDeleted { get; private set; }
        /// <summary>
        /// Marks the object deleted, closes caches in the whole subtree and removes it from its
        /// parent's list; the Parent property itself is left as is. With a segment, all children
        /// are deleted recursively and the engine segment is removed. Clearing MOTrack last removes
        /// it from its track and recomputes depths. Returns true in every case.
        /// </summary>
        public virtual bool Delete()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            IsDeleted = true;
            CloseCache();
            bool rv = true;
            if (Parent != null)
            {
                Parent._Siblings.Remove(this);
            }

            if (segment != null)
            {

                foreach (MovieObject moSibling in _Siblings.ToArray())
                {
                    moSibling.Delete();
                }
                _Siblings.Clear();
                segment.Remove();
                segment = null;
            }
            MOTrack = null;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", rv);
            return rv;
        }

        /// <summary>
        /// Public entry: refuses when the subclass forbids moving or resizing, otherwise searches
        /// for a free place on the track, with this object as the source of the move.
        /// </summary>
        public bool MoveResize(ResizeMode mode, double pos, bool noSiblingInvalidate = false)
        {
            if (!IsMoveResizeAllowed())
            {
                return false;
            }
            return MoveResize(mode, true, pos, this, noSiblingInvalidate);
        }
        /// <summary>
        /// sourceObj is the object the user moved; it is excluded from collision checks throughout
        /// a chain of pushed objects, so they never collide with it. Children are called with
        /// themselves as sourceObj and searchForPlace false.
        /// </summary>
        protected virtual bool MoveResize(ResizeMode mode, bool searchForPlace, double pos, MovieObject sourceObj, bool noSiblingInvalidate = false)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter mode = {0}, searchForPlace: {1}, pos = {2}", mode, searchForPlace, pos);
            if (segment == null)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, segment == null");
                return false;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Object id: {0}, segment id: {1}, type: {2}, {3}-{4}, has parent: {5}", Id, SegmentId, MOType, StartTime, EndTime, Parent != null);
            // Background cache work is stopped before the segment changes.
            StopGenerateCache();
            bool rv = false;
            if (mode == ResizeMode.Move)
            {
                // Move target is clamped to [0, twice the project duration].
                pos = Math.Min(Math.Max(pos, 0), EditorCore.VideoDuration * 2);
                double extraDuration = 0;
                // Children skip collision handling entirely; their placement follows the parent.
                rv = Parent != null;
                while (!rv)
                {
                    MovieObject nextObj;
                    if (searchForPlace)
                    {
                        // The track suggests a free start for the duration plus any gap added so
                        // far; the first other object in the new range is the one to push.
                        pos = MOTrack?.FindPlaceToMove(this, pos, Duration + extraDuration) ?? pos;
                        nextObj = MOTrack?.GetObjectsByTimeRange(pos, pos + Duration + extraDuration)
                            .Where(x=> x != this && x != sourceObj)
                            .OrderBy(x => x.StartTime).FirstOrDefault();
                    }
                    else
                    {
                        // While pushing, only the next object on the track matters, and only when
                        // it overlaps the new range.
                        nextObj = MOTrack?.GetNextObject(this, sourceObj);
                        if (nextObj != null && nextObj.StartTime >= pos + Duration + extraDuration)
                        {
                            nextObj = null;
                        }
                    }

                    if (nextObj != null)
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Found next object at {0}, move it", nextObj.StartTime);
                        // Pushes the blocking object to start at this object's new end,
                        // recursively, carrying the same sourceObj.
                        nextObj.MoveResize(ResizeMode.Move, false, pos + Duration + extraDuration, sourceObj);
                    }
                    
                    // Rechecks overlap after the push.
                    MovieObject intersectedObj = MOTrack?.GetObjectsByTimeRange(pos, pos + Duration).FirstOrDefault(x => x != this && x != sourceObj);
                    if (intersectedObj == null)
                    {
                        rv = true;
                    }
                    else
                    {
                        BBLog.Warning(MethodInfo.GetCurrentMethod(), "Still has intersection");

                        // If the pushed object still overlaps, one more sample of gap is added and
                        // the loop retries.
                        if (intersectedObj == nextObj)
                        {
                            extraDuration += EditorCore.GetSampleTime(1);
                            BBLog.Warning(MethodInfo.GetCurrentMethod(), "Try to move objects a bit further, extraDuration: {0}", extraDuration);
                        }
                        else if(!searchForPlace)
                        {
                            BBLog.Warning(MethodInfo.GetCurrentMethod(), "Problem with some previous segment: {0}-{1}, we have to use FindPlaceToMove", intersectedObj.StartTime, intersectedObj.EndTime);
                            searchForPlace = true;
                        }
                        else
                        {
                            BBLog.Error(MethodInfo.GetCurrentMethod(), "Problem with some previous segment: {0}-{1}", intersectedObj.StartTime, intersectedObj.EndTime);
                            break;
                        }
                    }
                }

                if (rv)
                {
                    double prevTime = StartTime;
                    
                    // Start snapped to a sample and the length kept in samples; the end time is
                    // used to grow the project if needed.
                    long sample = EditorCore.GetSampleByTime(pos);
                    double time = EditorCore.GetSampleTime(sample + SamplesCount);
                    moManager.CheckProjectDuration(time);
                    // Transitions are checked against the new edges before the segment moves; Move
                    // mode skips effect clipping.
                    if (!noSiblingInvalidate)
                    {
                        InvalidateSiblings(pos, time, mode);
                    }
                    segment.SetStartAndLength(sample, SamplesCount);

                    // Children keep their offset from the parent's old start. Example: parent
                    // moved from 10 to 20, child at 12 goes to 22.
                    foreach (MovieObject moSibling in _Siblings.ToArray())
                    {
                        double diff = moSibling.StartTime - prevTime;
                        moSibling.MoveResize(mode, false, pos + diff, moSibling);
                    }
                }
            }
            else
            {
                double leftLimit, rightLimit, nextEdge, minDuration;
                // Edges come from the track for roots and from the static helper for trackless
                // objects such as children.
                if (MOTrack != null)
                {
                    MOTrack.GetObjectMovementEdges(this, out leftLimit, out rightLimit, out nextEdge, out minDuration, false);
                }
                else
                {
                    MovieObjectTrack.GetObjectMovementEdges(moManager, this, out leftLimit, out rightLimit, out nextEdge, out minDuration);
                }

                switch (mode)
                {
                    case ResizeMode.ResizeLeft:
                        // The new start is kept within [leftLimit, rightLimit] and at least
                        // minDuration before the fixed end.
                        pos = Math.Max(leftLimit, Math.Min(rightLimit, Math.Min(EndTime - minDuration, pos)));
                        double newDuration = EndTime - pos;
                        // Fixed-length objects keep at most min(parent or project duration,
                        // FixedLength). Right alignment pins the end to the parent's end (or the
                        // project end). Flex cannot start before its window start t0 = StartTime -
                        // FixedLengthShift, ends no later than min(parent end, t1), and stores the
                        // new shift. Example: StartTime 5, shift 1, FixedLength 6, parent ending
                        // after 10, dragged to 3: pos becomes 4, length 6 and shift 0.
                        if(this.MOBase.HasFixedLength)
                        {
                            double length = Math.Min(Parent?.Duration ?? EditorCore.VideoDuration, this.MOBase.FixedLength);
                            switch (this.MOBase.FixedLengthAlignment)
                            {
                                case MovieObjectFixedLengthAlignment.Right:
                                    pos = (Parent?.EndTime ?? EditorCore.VideoDuration) - length;
                                    break;

                                case MovieObjectFixedLengthAlignment.Flex:
                                    double t0 = StartTime - this.MOBase.FixedLengthShift;
                                    double t1 = t0 + this.MOBase.FixedLength;
                                    pos = Math.Max(pos, t0);
                                    length = Math.Min(Parent?.EndTime ?? double.MaxValue, t1) - pos;

                                    double newDiff = pos- t0;
                                    if(this.MOBase.FixedLengthShift != newDiff)
                                    {
                                        this.MOBase.FixedLengthShift = newDiff;
                                        SaveMOBase();
                                    }
                                    break;
                            }
                            newDuration = length;
                        }
                        long sample = EditorCore.GetSampleByTime(pos);
                        long length_ = EditorCore.GetSampleByTime(newDuration);
                        // Applied when the sample start or length changed, and also whenever
                        // StartTime is negative.
                        if (sample != StartSample || length_ != SamplesCount || StartTime < 0)
                        {
                            if (!noSiblingInvalidate)
                            {
                                InvalidateSiblings(pos, pos + newDuration, mode);
                            }
                            long diff = sample - StartSample;
                            // Length is clamped to at least one sample.
                            segment.SetStartAndLength(sample, Math.Max(length_, 1));
                            if (HasMediaTrack)
                            {
                                if (diff != 0)
                                {
                                    // Media start moves by the same number of samples as the
                                    // timeline start, so trimming the head skips the same amount
                                    // of source. Example: start moved 480 samples right, media
                                    // start advanced 480 samples.
                                    segment.ShiftMediaStartPosition(diff, true);
                                }
                            }
                            rv = true;
                        }

                        if (rv)
                        {
                            foreach (MovieObject moSibling in _Siblings.ToArray())
                            {
                                // Free-aligned children are trimmed only if the new start passes
                                // them; other children follow pos, and fixed-length ones also get
                                // their end set to pos + newDuration.
                                if(moSibling.MOBase.FixedLengthAlignment == MovieObjectFixedLengthAlignment.Free)
                                {
                                    moSibling.MoveResize(mode, false, Math.Max(moSibling.StartTime, pos), moSibling);
                                }
                                else
                                {
                                    moSibling.MoveResize(mode, false, pos, moSibling);
                                    if (moSibling.MOBase.HasFixedLength)
                                    {
                                        moSibling.MoveResize(ResizeMode.ResizeRight, false, pos + newDuration, moSibling);
                                    }
                                }
                            }
                        }
                        
                        break;

                    case ResizeMode.ResizeRight:
                        // The new end is kept at or before nextEdge and at least minDuration after
                        // the start.
                        pos = Math.Max(Math.Min(pos, nextEdge), StartTime + minDuration);
                        {
                            long sample1 = StartSample;
                            double time2 = pos - StartTime;
                            // Left alignment pins the end to the parent start plus the allowed
                            // length. Flex ends no later than t1 = t0 + FixedLength; if that
                            // leaves a negative length, the start also moves to pos and the shift
                            // is recomputed from it.
                            if (this.MOBase.HasFixedLength)
                            {
                                double length = Math.Min(Parent?.Duration ?? EditorCore.VideoDuration, this.MOBase.FixedLength);
                                switch (this.MOBase.FixedLengthAlignment)
                                {
                                    case MovieObjectFixedLengthAlignment.Left:
                                        pos = (Parent?.StartTime ?? 0) + length;
                                        break;

                                    case MovieObjectFixedLengthAlignment.Flex:
                                        double t0 = StartTime - this.MOBase.FixedLengthShift;
                                        double t1 = t0 + this.MOBase.FixedLength;
                                        pos = Math.Min(pos, t1);
                                        length = pos - StartTime;

                                        double newDiff = StartTime - t0;
                                        if (length < 0)
                                        {
                                            sample1 = EditorCore.GetSampleByTime(pos);
                                            newDiff = pos - t0;
                                        }
                                        if (this.MOBase.FixedLengthShift != newDiff)
                                        {
                                            this.MOBase.FixedLengthShift = newDiff;
                                            SaveMOBase();
                                        }
                                        break;
                                }
                                time2 = length;
                            }
                            // time2 is the new length in seconds and sample2 the same in samples.
                            long sample2 = EditorCore.GetSampleByTime(time2);
                            if (sample1 != StartSample || sample2 != SamplesCount)
                            {
                                // pos is snapped to the sample-exact end so children follow the
                                // same end.
                                double newEndTime = EditorCore.GetSampleTime(sample1 + sample2);
                                pos = newEndTime;
                                moManager.CheckProjectDuration(newEndTime);
                                if (!noSiblingInvalidate)
                                {
                                    InvalidateSiblings(StartTime, newEndTime, mode);
                                }
                                long diff = sample1 - StartSample;
                                segment.SetStartAndLength(sample1, Math.Max(sample2, 1));
                                if (HasMediaTrack)
                                {
                                    if (diff != 0)
                                    {
                                        // The media start shifts only when the start sample moved,
                                        // which here happens only in the Flex negative-length
                                        // case.
                                        segment.ShiftMediaStartPosition(diff, true);
                                    }
                                }
                                rv = true;
                            }

                            if (rv)
                            {
                                foreach (MovieObject moSibling in _Siblings.ToArray())
                                {
                                    // Free-aligned children are trimmed only if the new end cuts
                                    // them; other children follow pos, and fixed-length ones also
                                    // get their start set to pos - time2.
                                    if (moSibling.MOBase.FixedLengthAlignment == MovieObjectFixedLengthAlignment.Free)
                                    {
                                        moSibling.MoveResize(mode, false, Math.Min(moSibling.EndTime, pos), moSibling);
                                    }
                                    else
                                    {
                                        moSibling.MoveResize(mode, false, pos, moSibling);
                                        if (moSibling.MOBase.HasFixedLength)
                                        {
                                            moSibling.MoveResize(ResizeMode.ResizeLeft, false, pos - time2, moSibling);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", rv);
            return rv;
        }

        /// <summary>
        /// The base class only forwards to children; subclasses that hold caches extend it.
        /// </summary>
        public virtual void CloseCache()
        {
            foreach(MovieObject moSibling in _Siblings)
            {
                moSibling.CloseCache();
            }
        }

        public virtual void StopGenerateCache()
        {
            foreach (MovieObject moSibling in _Siblings)
            {
                moSibling.StopGenerateCache();
            }
        }

        /// <summary>
        /// Base objects add no files of their own; child lists are merged without repeats.
        /// </summary>
        public virtual IEnumerable<string> GetCacheFiles()
        {
            return Siblings.SelectMany(x => x.GetCacheFiles()).Distinct();
        }

        /// <summary>
        /// Matches children of the given type, optionally with the given SubType and containing
        /// timePos in their half-open span, and returns the match with the latest start, or null
        /// when nothing matches.
        /// </summary>
        public MovieObject GetSibling(TFBMovieObjectType type, MovieObjectUISubType? subType = null, double? timePos = null)
        {
            return _Siblings.Where(x =>
            {
                if (x.MOType == type)
                {
                    if (subType != null && x.MOBase.SubType != subType)
                    {
                        return false;
                    }
                    if (timePos != null && (timePos < x.StartTime || timePos >= x.EndTime))
                    {
                        return false;
                    }
                    return true;
                }
                return false;
            }).OrderBy(x => x.StartTime).LastOrDefault();
        }

        /// <summary>
        /// Fits a fixed-length child to this parent. Its length is first set to min(parent
        /// duration, FixedLength) by moving its end; then Left alignment moves it to the parent's
        /// start and Right alignment to the parent's end. Example: parent 0–10, child 2–4 with
        /// FixedLength 3 and Right alignment becomes 2–5, then 7–10. Other alignments keep their
        /// position.
        /// </summary>
        public void AlignSiblingWithFixedLength(MovieObject sibling)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (sibling.MOBase.HasFixedLength)
            {
                if (sibling.Duration != sibling.MOBase.FixedLength || sibling.Duration > Duration)
                {
                    sibling.MoveResize(ResizeMode.ResizeRight, sibling.StartTime + Math.Min(Duration, sibling.MOBase.FixedLength));
                }
                switch (sibling.MOBase.FixedLengthAlignment)
                {
                    case MovieObjectFixedLengthAlignment.Left:
                        if (sibling.StartTime != StartTime)
                        {
                            sibling.MoveResize(ResizeMode.Move, StartTime);
                        }
                        break;

                    case MovieObjectFixedLengthAlignment.Right:
                        if (sibling.EndTime != EndTime)
                        {
                            sibling.MoveResize(ResizeMode.Move, EndTime - sibling.Duration);
                        }
                        break;
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Null or already-present children are ignored, yet true is still returned. Parent is set
        /// before MOTrack is cleared, so the depth update triggered by the track change already
        /// sees the link. Non-fixed children are only cut at the parent's end; their start is not
        /// checked. CreateFromClipboard passes updateProperties false.
        /// </summary>
        public bool AddSibling(MovieObject sibling, bool updateProperties = true)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool rv = true;
            if (sibling != null && !_Siblings.Contains(sibling))
            {
                _Siblings.Add(sibling);
                sibling.Parent = this;
                sibling.MOTrack = null;
                if(sibling.MOBase.HasFixedLength)
                {
                    AlignSiblingWithFixedLength(sibling);
                }                
                else if(sibling.EndTime > EndTime)
                {
                    sibling.MoveResize(ResizeMode.ResizeRight, EndTime);
                }
                if (updateProperties)
                {
                    sibling.UpdateProperties();
                }

                moManager.UpdateObjectsDepth();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", rv);
            return rv;
        }

        /// <summary>
        /// Detaches without giving the child a track, so the caller must place it on a track or
        /// delete it. Returns true even when the child was not present.
        /// </summary>
        public bool RemoveSibling(MovieObject sibling)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool rv = true;
            if (_Siblings.Contains(sibling))
            {
                _Siblings.Remove(sibling);
                sibling.Parent = null;
                moManager.UpdateObjectsDepth();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", rv);
            return rv;
        }

        /// <summary>
        /// Visual objects get visual fades and cross-fades; Audio objects get audio fade children;
        /// every other type gets none.
        /// </summary>
        private void UpdateEffects()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (IsVisual)
            {
                UpdateVisualEffects();
            }
            else if (MOType == TFBMovieObjectType.Audio)
            {
                UpdateAudioEffects();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void UpdateVisualEffects()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            //correct FadeIn/Out durations if needed
            if(MOVisualBase.UseFadeIn && MOVisualBase.FadeInDuration > 0)
            {
                MOVisualBase.FadeInDuration = Math.Min(MOVisualBase.FadeInDuration, Duration);
            }
            if (MOVisualBase.UseFadeOut && MOVisualBase.FadeOutDuration > 0)
            {
                MOVisualBase.FadeOutDuration = Math.Min(MOVisualBase.FadeOutDuration, Duration);
            }
            if (MOVisualBase.UseFadeIn && MOVisualBase.FadeInDuration > 0 && MOVisualBase.UseFadeOut && MOVisualBase.FadeOutDuration > 0 && StartTime + MOVisualBase.FadeInDuration > EndTime - MOVisualBase.FadeOutDuration)
            {
                double dd = StartTime + MOVisualBase.FadeInDuration - EndTime + MOVisualBase.FadeOutDuration;
                MOVisualBase.FadeInDuration -= dd / 2;
                MOVisualBase.FadeOutDuration -= dd / 2;
            }
            bool needAddFadeIn = MOVisualBase.UseFadeIn && MOVisualBase.FadeInDuration > 0;
            bool needAddFadeOut = MOVisualBase.UseFadeOut && MOVisualBase.FadeOutDuration > 0;

            // A visual fade-in becomes the In animation script named "Fade" with the fade
            // duration. DeleteObjectPropFadeIn also clears UseFadeIn and saves, so the flag is
            // consumed here and the script carries the fade afterwards.
            if (needAddFadeIn)
            {
                DeleteObjectPropFadeIn();
                if (IsVisual)
                {
                    MOVisualBase.AnimationInScriptItem = moManager.MainParams.AnimationScriptLibrary.GetScriptByName("Fade");
                    MOVisualBase.AnimationInScriptDuration = MOVisualBase.FadeInDuration;
                    segment.SetAnimationScriptEnabled((int)TFBAnimationScriptMode.eAnimationScript_SceneEvent, HasAnimationInScript);
                }
            }

            // Same as above for the fade-out in the Out slot.
            if (needAddFadeOut)
            {
                DeleteObjectPropFadeOut();
                if (IsVisual)
                {
                    MOVisualBase.AnimationOutScriptItem = moManager.MainParams.AnimationScriptLibrary.GetScriptByName("Fade");
                    MOVisualBase.AnimationOutScriptDuration = MOVisualBase.FadeOutDuration;
                    segment.SetAnimationScriptEnabled((int)TFBAnimationScriptMode.eAnimationScript_SceneEvent1, HasAnimationOutScript);
                }
            }

            // Cross-fade halves on neighbours take this object's image properties, so each half
            // stays in step with the object beside it.
            if (HasCrossFadeOut)
            {
                MovieObject nextObj = MOTrack?.GetNextObject(this);
                nextObj?.CrossFadeIn?.UpdateImageProps(this);
            }
            if(HasCrossFadeIn)
            {
                MovieObject prevObj = MOTrack?.GetPrevObject(this);
                prevObj?.CrossFadeOut?.UpdateImageProps(this);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Audio fades are child audio-effect objects rather than scripts. Durations are clamped
        /// and overlaps halved as for visual fades. Missing fade children are created at the start
        /// (fade-in) or ending at the object's end (fade-out), and their lengths are reset on every
        /// call; unneeded ones are deleted. A flag left on with a zero duration is switched off and
        /// saved. Depths are recomputed once if any child was added or removed.
        /// </summary>
        private void UpdateAudioEffects()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            bool objectsChanged = false;

            //correct FadeIn/Out durations if needed
            if (MOAudio.UseFadeIn && MOAudio.FadeInDuration > 0)
            {
                MOAudio.FadeInDuration = Math.Min(MOAudio.FadeInDuration, Duration);
            }
            if (MOAudio.UseFadeOut && MOAudio.FadeOutDuration > 0)
            {
                MOAudio.FadeOutDuration = Math.Min(MOAudio.FadeOutDuration, Duration);
            }
            if (MOAudio.UseFadeIn && MOAudio.FadeInDuration > 0 && MOAudio.UseFadeOut && MOAudio.FadeOutDuration > 0 && StartTime + MOAudio.FadeInDuration > EndTime - MOAudio.FadeOutDuration)
            {
                double dd = StartTime + MOAudio.FadeInDuration - EndTime + MOAudio.FadeOutDuration;
                MOAudio.FadeInDuration -= dd / 2;
                MOAudio.FadeOutDuration -= dd / 2;
            }
            var destFadeInObj = AudioFadeIn;
            var destFadeOutObj = AudioFadeOut;

            bool needAddFadeIn = MOAudio.UseFadeIn && MOAudio.FadeInDuration > 0;
            bool needAddFadeOut = MOAudio.UseFadeOut && MOAudio.FadeOutDuration > 0;

            if (needAddFadeIn)
            {
                if (destFadeInObj == null)
                {
                    long sample = EditorCore.GetSampleByTime(MOAudio.FadeInDuration);
                    // The fade-in child starts at the object's first sample and lasts
                    // FadeInDuration.
                    destFadeInObj = MovieObjectAudioFadeIn.CreateNew(moManager, MOAudioEffectType.ObjectPropFadeInOut, StartSample, sample);
                    if (destFadeInObj != null)
                    {
                        destFadeInObj.Enabled = Enabled;
                        // Added straight to the list rather than through AddSibling, so no
                        // alignment, property push or per-item depth update happens here; the
                        // single depth update comes at the end.
                        _Siblings.Add(destFadeInObj);
                        destFadeInObj.Parent = this;
                        objectsChanged = true;
                    }
                }
                destFadeInObj?.SetLength(MOAudio.FadeInDuration);
            }
            else if (destFadeInObj != null)
            {
                destFadeInObj.Delete();
                objectsChanged = true;
            }

            if (needAddFadeOut)
            {
                long sample = EditorCore.GetSampleByTime(MOAudio.FadeOutDuration);
                if (destFadeOutObj == null)
                {
                    // The fade-out child ends at the object's end; the start is floored at sample
                    // 0.
                    destFadeOutObj = MovieObjectAudioFadeOut.CreateNew(moManager, MOAudioEffectType.ObjectPropFadeInOut, Math.Max(0, StartSample + SamplesCount - sample), sample);
                    if (destFadeOutObj != null)
                    {
                        destFadeOutObj.Enabled = Enabled;
                        _Siblings.Add(destFadeOutObj);
                        destFadeOutObj.Parent = this;
                        objectsChanged = true;
                    }
                }
                destFadeOutObj?.SetLength(MOAudio.FadeOutDuration);
            }
            else if (destFadeOutObj != null)
            {
                destFadeOutObj.Delete();
                objectsChanged = true;
            }

            if ((!needAddFadeIn && MOAudio.UseFadeIn) || (!needAddFadeOut && MOAudio.UseFadeOut))
            {
                MOAudio.UseFadeIn = needAddFadeIn;
                MOAudio.UseFadeOut = needAddFadeOut;
                SaveMOBase();
            }

            if (objectsChanged)
            {
                moManager.UpdateObjectsDepth();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Clears the visual UseFadeIn flag (saving it) and deletes the property fade-in child if
        /// there is one. Returns true only when a child was deleted, not when only the flag
        /// changed.
        /// </summary>
        public bool DeleteObjectPropFadeIn()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (IsVisual && MOVisualBase.UseFadeIn)
            {
                MOVisualBase.UseFadeIn = false;
                SaveMOBase();
            }
            var destObj = ObjectPropFadeIn;
            if(destObj != null)
            {
                destObj.Delete();
                moManager.UpdateObjectsDepth();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", destObj != null);
            return destObj != null;
        }

        /// <summary>
        /// Fade-out counterpart of DeleteObjectPropFadeIn, with the same return rule.
        /// </summary>
        public bool DeleteObjectPropFadeOut()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (IsVisual && MOVisualBase.UseFadeOut)
            {
                MOVisualBase.UseFadeOut = false;
                SaveMOBase();
            }
            var destObj = ObjectPropFadeOut;
            if (destObj != null)
            {
                destObj.Delete();
                moManager.UpdateObjectsDepth();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", destObj != null);
            return destObj != null;
        }

        /// <summary>
        /// Removes only the plain fade-in child, not a property fade; true when one existed.
        /// </summary>
        public bool DeleteFadeIn()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var destObj = FadeIn;
            if(destObj != null)
            {
                destObj.Delete();
                moManager.UpdateObjectsDepth();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", destObj != null);
            return destObj != null;
        }

        public bool DeleteFadeOut()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var destObj = FadeOut;
            if (destObj != null)
            {
                destObj.Delete();
                moManager.UpdateObjectsDepth();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", destObj != null);
            return destObj != null;
        }

        /// <summary>
        /// Removes this half only; callers such as InvalidateTransition remove the neighbour's half
        /// themselves.
        /// </summary>
        public bool DeleteCrossFadeIn()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var destObj = CrossFadeIn;
            if (destObj != null)
            {
                destObj.Delete();
                moManager.UpdateObjectsDepth();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", destObj != null);
            return destObj != null;
        }

        public bool DeleteCrossFadeOut()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var destObj = CrossFadeOut;
            if (destObj != null)
            {
                destObj.Delete();
                moManager.UpdateObjectsDepth();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", destObj != null);
            return destObj != null;
        }

        /// <summary>
        /// Called with the new edges before the segment changes. Transitions are always rechecked;
        /// effect children are clipped only on resizes, since a move shifts children with the
        /// object.
        /// </summary>
        public virtual void InvalidateSiblings(double newStartTime, double newEndTime, ResizeMode? mode = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            InvalidateTransition(newStartTime, newEndTime);
            if(mode != ResizeMode.Move)
            {
                InvalidateEffectObjects(newStartTime, newEndTime);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Applies precedence rules against the new span. A cross-fade half survives only while the
        /// neighbour still joins within 8 samples and holds the matching half; otherwise both
        /// halves go. A cross-fade-in removes a plain fade-in, and a visual plain fade-in that
        /// would overlap a cross-fade-out is removed too; the same holds on the out side. Property
        /// fades then give way at any end already taken by a cross-fade or fade object, and where
        /// both property fades would overlap, the fade-out is dropped.
        /// </summary>
        public void InvalidateTransition(double newStartTime, double newEndTime)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (HasCrossFadeIn)
            {
                MovieObject prevObj = MOTrack.GetPrevObject(this);
                if (prevObj == null || !prevObj.AreObjectsJoint(newStartTime) || !prevObj.HasCrossFadeOut)
                {
                    DeleteCrossFadeIn();
                    prevObj?.DeleteCrossFadeOut();
                }
            }
            if (HasCrossFadeOut)
            {
                MovieObject nextObj = MOTrack.GetNextObject(this);
                if (nextObj == null || !nextObj.AreObjectsJoint(newEndTime) || !nextObj.HasCrossFadeIn)
                {
                    DeleteCrossFadeOut();
                    nextObj?.DeleteCrossFadeIn();
                }
            }

            if (HasCrossFadeIn || HasCrossFadeOut)
            {
                if (HasFadeIn)
                {
                    if (HasCrossFadeIn || (HasCrossFadeOut && IsVisual && (newStartTime + FadeIn.Duration > newEndTime - CrossFadeOut.Duration)))
                    {
                        DeleteFadeIn();
                    }
                }
                if (HasFadeOut)
                {
                    if (HasCrossFadeOut || (HasCrossFadeIn && IsVisual && (newEndTime - MOVisualBase.FadeOutDuration < newStartTime + CrossFadeIn.Duration)))
                    {
                        DeleteFadeOut();
                    }
                }
            }

            if (HasCrossFadeIn || HasCrossFadeOut)
            {
                bool needFadeIn = HasCrossFadeIn || (HasCrossFadeOut && IsVisual && (newStartTime + MOVisualBase.FadeInDuration > newEndTime - CrossFadeOut.Duration));
                bool needFadeOut = HasCrossFadeOut || (HasCrossFadeIn && IsVisual && (newEndTime - MOVisualBase.FadeOutDuration < newStartTime + CrossFadeIn.Duration));
                if ((MOVisualBase?.UseFadeIn ?? false) && needFadeIn || (MOVisualBase?.UseFadeOut ?? false) && needFadeOut)
                {
                    if (needFadeIn)
                    {
                        DeleteObjectPropFadeIn();
                    }

                    if (needFadeOut)
                    {
                        DeleteObjectPropFadeOut();
                    }
                }
            }

            if (HasFadeIn || HasFadeOut)
            {
                bool needFadeIn = HasFadeIn || (HasFadeOut && IsVisual && (newStartTime + MOVisualBase.FadeInDuration > newEndTime - FadeOut.Duration));
                bool needFadeOut = HasFadeOut || (HasFadeIn && IsVisual && (newEndTime - MOVisualBase.FadeOutDuration < newStartTime + FadeIn.Duration));
                if ((MOVisualBase?.UseFadeIn ?? false) && needFadeIn || (MOVisualBase?.UseFadeOut ?? false) && needFadeOut)
                {
                    if (needFadeIn)
                    {
                        DeleteObjectPropFadeIn();
                    }

                    if (needFadeOut)
                    {
                        DeleteObjectPropFadeOut();
                    }
                }
            }

            if (IsVisual && (MOVisualBase.UseFadeIn && MOVisualBase.UseFadeOut && newStartTime + MOVisualBase.FadeInDuration > newEndTime - MOVisualBase.FadeOutDuration))
            {
                DeleteObjectPropFadeOut();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Fixed-length transition children reserve room at the edges: Left ones raise the lower
        /// bound to newStartTime + FixedLength, and Right ones lower the upper bound. Each effect
        /// child is then clipped to those bounds and deleted if nothing remains. Example: new span
        /// 0–10 with a 1 s Left transition: an effect at 0.5–0.8 is deleted and one at 0.5–3
        /// becomes 1–3.
        /// </summary>
        public void InvalidateEffectObjects(double newStartTime, double newEndTime)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            double leftLimit = newStartTime, rightLimit = newEndTime;
            foreach(MovieObjectTransition moTransition in _Siblings.Where(x=> x is MovieObjectTransition).Cast<MovieObjectTransition>())
            {
                if(moTransition.MOBase.HasFixedLength)
                {
                    if(moTransition.MOBase.FixedLengthAlignment == MovieObjectFixedLengthAlignment.Left)
                    {
                        leftLimit = Math.Max(leftLimit, newStartTime + moTransition.MOBase.FixedLength);
                    }
                    else if (moTransition.MOBase.FixedLengthAlignment == MovieObjectFixedLengthAlignment.Right)
                    {
                        rightLimit = Math.Min(rightLimit, newEndTime - moTransition.MOBase.FixedLength);
                    }
                }
            }
            foreach (MovieObjectEffectBase effect in _Siblings.Where(x => x is MovieObjectEffectBase).Cast<MovieObjectEffectBase>().ToArray())
            {
                double newEffectStartTime = Math.Max(effect.StartTime, leftLimit), newEffectEndTime = Math.Min(effect.EndTime, rightLimit);
                if(newEffectStartTime >= newEffectEndTime)
                {
                    effect.Delete();
                    continue;
                }
                
                if (newEffectStartTime != effect.StartTime)
                {
                    effect.MoveResize(ResizeMode.ResizeLeft, newEffectStartTime);
                }
                if (newEffectEndTime != effect.EndTime)
                {
                    effect.MoveResize(ResizeMode.ResizeRight, newEffectEndTime);
                }
            }

            // Zoom-pans are made contiguous in start order: each previous one ends where the next
            // starts, the last one ends at EndTime, and any zoom-in time longer than its item is
            // cut to fit.
            MovieObjectZoomPan[] zoomPans = _Siblings.Where(x => x is MovieObjectZoomPan).OrderBy(x => x.StartTime).Cast<MovieObjectZoomPan>().ToArray();
            for (int i = 0; i < zoomPans.Length; i++)
            {
                if (i > 0 && zoomPans[i].StartTime != zoomPans[i - 1].EndTime)
                {
                    zoomPans[i - 1].MoveResize(ResizeMode.ResizeRight, zoomPans[i].StartTime);
                }
                if (i == zoomPans.Length - 1 && zoomPans[i].EndTime != EndTime)
                {
                    zoomPans[i].MoveResize(ResizeMode.ResizeRight, EndTime);
                }
                if (zoomPans[i].MOZoomPan.ZoomInDuration > zoomPans[i].Duration)
                {
                    zoomPans[i].SetZoomInDuration(zoomPans[i].Duration);
                }
            }

            // Layout keyframes get the same chaining, with their transition time cut to the
            // keyframe's length.
            MovieObjectLayoutKeyframe[] layoutKeyframes = _Siblings.Where(x => x is MovieObjectLayoutKeyframe).OrderBy(x => x.StartTime).Cast<MovieObjectLayoutKeyframe>().ToArray();
            for (int i = 0; i < layoutKeyframes.Length; i++)
            {
                if (i > 0 && layoutKeyframes[i].StartTime != layoutKeyframes[i - 1].EndTime)
                {
                    layoutKeyframes[i - 1].MoveResize(ResizeMode.ResizeRight, layoutKeyframes[i].StartTime);
                }
                if (i == layoutKeyframes.Length - 1 && layoutKeyframes[i].EndTime != EndTime)
                {
                    layoutKeyframes[i].MoveResize(ResizeMode.ResizeRight, EndTime);
                }
                if (layoutKeyframes[i].MOLayoutKeyframe.TransitionDuration > layoutKeyframes[i].Duration)
                {
                    layoutKeyframes[i].SetTransitionDuration(layoutKeyframes[i].Duration);
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Clones the engine segment onto moTrack with a new group id; each child is cloned without
        /// a track and attached through AddSibling, which fits it and pushes its settings. Returns
        /// null without a segment or when the engine clone fails.
        /// </summary>
        public virtual MovieObject Clone(MovieObjectTrack moTrack)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            MovieObject newObj = null;
            if (segment != null)
            {
                TSegment newSegment = null;
                if (segment.Clone(ref newSegment))
                {
                    newObj = Create(moManager, moTrack, newSegment);
                    newObj.MOBase.GroupId = Guid.NewGuid();

                    foreach (MovieObject moSibling in _Siblings)
                    {
                        newObj.AddSibling(moSibling.Clone(null));
                    }

                    newObj.UpdateProperties();
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", newObj != null);
            return newObj;
        }

        /// <summary>
        /// Captures the engine bytes plus track index, times, project path, absolute media paths
        /// and the children's data, recursively; children that yield no data are left out. Returns
        /// null without a segment or when copying fails.
        /// </summary>
        public MovieObjectClipboardData CreateClipboardData()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            MovieObjectClipboardData rv = null;
            if (segment != null)
            {
                byte[] data = null;
                if(segment.CopyAsBytes(ref data))
                {
                    rv = new MovieObjectClipboardData();
                    rv.TrackIndex = MOTrackIndex;
                    rv.StartTime = StartTime;
                    rv.EndTime = EndTime;
                    rv.ProjectPath = EditorCore.ProjectPath;
                    rv.CoreData = data;
                    rv.Media = MediaFiles.Select(x => EditorCore.fbProjectSettings.GetMediaPath(System.IO.Path.GetFileName(x))).ToArray();
                    rv.Siblings = Siblings.Select(x => x.CreateClipboardData()).Where(x => x != null).ToArray();
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", rv != null);
            return rv;
        }

        /// <summary>
        /// The project is grown to the stored end time before insertion. Child links carried inside
        /// the engine bytes are detached, and the children are rebuilt from data.Siblings instead,
        /// each without a track and attached without a property push.
        /// </summary>
        public static MovieObject CreateFromClipboard(MOManager moManager, MovieObjectTrack moTrack, MovieObjectClipboardData data, MovieObject parent = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            MovieObject rv = null;
            TSegment segment = null;
            moManager.CheckProjectDuration(data.EndTime);
            if(moManager.SegmentsManager.InsertSegmentFromBytes(data.CoreData, ref segment))
            {
                foreach (int childId in segment.CurrentMovieObject.GetChildIds())
                {
                    segment.CurrentMovieObject.DetachChild(childId);
                }

                rv = MovieObject.Create(moManager, moTrack, segment);

                foreach (MovieObjectClipboardData childData in data.Siblings)
                {
                    rv.AddSibling(CreateFromClipboard(moManager, null, childData, rv), false);
                }
            }
            
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", rv != null);
            return rv;
        }

        /// <summary>
        /// Reads the stored JSON as plain MOBase only for its SubType; None when the JSON yields no
        /// object. There is no try/catch here, so a read or parse error reaches Create's caller.
        /// </summary>
        private static MovieObjectUISubType GetStoredSubType(TSegment segment)
        {
            using (System.IO.StreamReader sr = new System.IO.StreamReader(segment.CustomData, Encoding.UTF8, false))
            {
                string jsonString = sr.ReadToEnd();
                MovieObjectUISubType rv = JsonConvert.DeserializeObject<MOBase>(jsonString)?.SubType ?? MovieObjectUISubType.None;
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Object SubType: {0}", rv);
                return rv;
            }
        }

        /// <summary>
        /// Depth-first collection of this object and descendants of type T, with repeats removed by
        /// Union.
        /// </summary>
        public IEnumerable<T> GetAllObjects<T>() where T : MovieObject
        {
            IEnumerable<T> rv = new T[0];
            if(this is T)
            {
                rv = rv.Union(new T[] { this as T });
            }
            foreach (MovieObject moSibling in Siblings)
            {
                rv = rv.Union(moSibling.GetAllObjects<T>());
            }
            return rv;
        }

        /// <summary>
        /// Actual corners at the given time as reported by the engine. A negative sample or an
        /// engine failure logs an error and returns false with all points at (0,0).
        /// </summary>
        private bool GetVisualPositionAtTime(double time, out Point leftTop, out Point rightTop, out Point rightBottom, out Point leftBottom)
        {
            bool rv = false;
            leftTop = new Point();
            rightTop = new Point();
            rightBottom = new Point();
            leftBottom = new Point();
            long sampleIndex = EditorCore.GetSampleByTime(time);
            if (sampleIndex >= 0)
            {
                try
                {
                    rv = segment.GetActualRegionForObjectAtSceneAudioSample(sampleIndex, ref leftTop, ref rightTop, ref rightBottom, ref leftBottom);
                    if(!rv)
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "GetActualRegionForObjectAtSceneAudioSample failed");
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                }
            }
            else
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "No sample at time: {0}", time);
            }
            return rv;
        }

        /// <summary>
        /// Un-rotates the actual corners about their centre by MOVisualBase.Angle, compares the box
        /// with MOVisualBase.Size to get the scale, and undoes that scale about the video centre to
        /// find the unscaled top-left. The result translates by that point minus Origin, then
        /// scales about the video centre. Example: Size 100×50 shown 200×100 gives scale 2; in a
        /// 1920×1080 video the scale centre is (960, 540). Non-visual objects, groups and failed
        /// lookups get the identity transform.
        /// </summary>
        public Transform GetVisualTransformAtTime(double time)
        {
            Point leftTop, rightTop, rightBottom, leftBottom;
            if (IsVisual && !IsVisualGroup && GetVisualPositionAtTime(time, out leftTop, out rightTop, out rightBottom, out leftBottom))
            {
                RotateTransform rotator = new RotateTransform(-MOVisualBase.Angle, (leftTop.X + rightBottom.X) / 2, (leftTop.Y + rightBottom.Y) / 2);
                leftTop = rotator.Transform(leftTop);
                rightBottom = rotator.Transform(rightBottom);
                double scaleX = (rightBottom.X - leftTop.X) / MOVisualBase.Size.Width, scaleY = (rightBottom.Y - leftTop.Y) / MOVisualBase.Size.Height;

                int dx = EditorCore.VideoWidth / 2, dy = EditorCore.VideoHeight / 2;
                ScaleTransform ct = new ScaleTransform(1 / scaleX, 1 / scaleY, dx, dy);
                leftTop = ct.Transform(leftTop);

                double dx0 = (leftTop.X - MOVisualBase.Origin.X), dy0 = (leftTop.Y - MOVisualBase.Origin.Y);
                TransformGroup g = new TransformGroup()
                {
                    Children = {  new TranslateTransform(dx0, dy0),
                            new ScaleTransform(scaleX, scaleY, dx, dy)
                        }
                };

                g.Freeze();
                return g;
            }
            return Transform.Identity;
        }

        /// <summary>
        /// Empty hook for subclasses that react to size changes.
        /// </summary>
        public virtual void OnWidthHeightChanged()
        {

        }

        /// <summary>
        /// Factory choosing the subclass from the segment's engine type; TextImage, Transition,
        /// AudioEffect and Filler also read the stored SubType from the JSON. Unlisted types and
        /// subtypes fall back to a generic class: image, transition, audio effect or the base
        /// MovieObject.
        /// </summary>
        public static MovieObject Create(MOManager moManager, MovieObjectTrack moTrack, TSegment segment)
        {
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Object type: {0}, segment: {1}-{2}", segment.CurrentMovieObject.Type, segment.FromSceneAudioSample, segment.LengthSceneAudioSamples);
                switch (segment.CurrentMovieObject.Type)
                {
                    case TFBMovieObjectType.Video:
                        return new MovieObjectVideo(moManager, moTrack, segment);

                    case TFBMovieObjectType.Audio:
                        return new MovieObjectAudio(moManager, moTrack, segment);

                    case TFBMovieObjectType.TextImage:
                        switch(GetStoredSubType(segment))
                        {
                            case MovieObjectUISubType.Text:
                                return new MovieObjectText(moManager, moTrack, segment);

                            case MovieObjectUISubType.Svg:
                                return new MovieObjectSvg(moManager, moTrack, segment);

                            case MovieObjectUISubType.Emoji:
                                return new MovieObjectEmoji(moManager, moTrack, segment);

                            case MovieObjectUISubType.WPFShape:
                                return new MovieObjectWpfShape(moManager, moTrack, segment);

                            default:
                                return new MovieObjectImage(moManager, moTrack, segment);
                        }

                    case TFBMovieObjectType.Transition:
                        switch(GetStoredSubType(segment))
                        {
                            case MovieObjectUISubType.FadeIn:
                                return new MovieObjectFadeIn(moManager, moTrack, segment);

                            case MovieObjectUISubType.FadeOut:
                                return new MovieObjectFadeOut(moManager, moTrack, segment);

                            case MovieObjectUISubType.CrossFadeIn:
                                return new MovieObjectCrossFadeIn(moManager, moTrack, segment);

                            case MovieObjectUISubType.CrossFadeOut:
                                return new MovieObjectCrossFadeOut(moManager, moTrack, segment);

                            default:
                                return new MovieObjectTransition(moManager, moTrack, segment);
                        }

                    case TFBMovieObjectType.AudioEffect:
                        switch (GetStoredSubType(segment))
                        {
                            case MovieObjectUISubType.FadeIn:
                                return new MovieObjectAudioFadeIn(moManager, moTrack, segment);

                            case MovieObjectUISubType.FadeOut:
                                return new MovieObjectAudioFadeOut(moManager, moTrack, segment);

                            default:
                                return new MovieObjectAudioEffect(moManager, moTrack, segment);
                        }

                    case TFBMovieObjectType.Subtitle:
                        return new MovieObjectSubtitle(moManager, moTrack, segment);

                    case TFBMovieObjectType.Blur:
                        return new MovieObjectBlur(moManager, moTrack, segment);

                    case TFBMovieObjectType.CursorOverlay:
                        return new MovieObjectCursor(moManager, moTrack, segment);

                    case TFBMovieObjectType.CursorZoom:
                        return new MovieObjectCursorZoom(moManager, moTrack, segment);

                    case TFBMovieObjectType.ZoomPanEffect:
                        return new MovieObjectZoomPan(moManager, moTrack, segment);

                    case TFBMovieObjectType.Filler:
                        switch (GetStoredSubType(segment))
                        {
                            case MovieObjectUISubType.Title:
                                return new MovieObjectTitle(moManager, moTrack, segment);

                            case MovieObjectUISubType.LayoutKeyframe:
                                return new MovieObjectLayoutKeyframe(moManager, moTrack, segment);

                            default:
                                return new MovieObject(moManager, moTrack, segment);
                        }

                    default:
                        return new MovieObject(moManager, moTrack, segment);
                }
            }
        }

        /// <summary>
        /// Log form, e.g. "MovieObjectVideo: 0-5, depth: 3, id: 7, sid: 9".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}-{2}, depth: {3}, id: {4}, sid: {5}", GetType().Name, StartTime, EndTime, Depth, Id, SegmentId);
        }

        /// <summary>
        /// Appends every child's detailed string in parentheses, recursively.
        /// </summary>
        public string ToDetailedString()
        {
            return ToString() + (_Siblings.Count > 0 ? (" (" + string.Join(", ", _Siblings.Select(x => x.ToDetailedString())) + ")") : "");
        }

        /// <summary>
        /// moManager and segment are set before MOTrack, because the MOTrack setter calls
        /// moManager.UpdateObjectsDepth.
        /// </summary>
        public MovieObject(MOManager moManager, MovieObjectTrack moTrack, TSegment segment)
        {
            this.moManager = moManager;
            this.segment = segment;
            MOTrack = moTrack;
            IsDeleted = false;
        }
    }
}
