// Stand-in for the editor core, project and scene of the maker's native video engine (FBEditorCore).
// The scene keeps its movie objects and their segments and answers from them; inserted media is
// measured with FBMediaInfoCore; frames are blank images; states are saved with TFBSerializerCore.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FBMediaInfoCore;
using FBTypesCore;
using Newtonsoft.Json;

namespace FBEditorCore
{
    public delegate bool TProgressorEvent(long i64Current, long i64Total);

    public partial class TFBSceneCore : IDisposable
    {
        internal readonly List<TFBMovieObjectCore> Objects = new List<TFBMovieObjectCore>();
        int lastObjectId, lastSegmentId;
        readonly Dictionary<int, byte[]> staticMousePointerData = new Dictionary<int, byte[]>();
        Tuple<long, long> tempFPS;
        int tempWidth, tempHeight;

        internal TFBSceneCore(TFBProjectCore pProject) { FBProjectCore = pProject; }

        internal int NextObjectId() { return ++lastObjectId; }
        internal int NextSegmentId() { return ++lastSegmentId; }

        public TFBProjectCore FBProjectCore { get; }
        public int AudioSampleRate { get { return FBProjectCore.AudioSampleRate; } }
        public long AudioSamplesNumber { get { return FBProjectCore.AudioSamplesNumber; } }
        public Tuple<long, long> FPS { get { return tempFPS ?? FBProjectCore.FPS; } }
        public int Width { get { return tempWidth > 0 ? tempWidth : FBProjectCore.Width; } }
        public int Height { get { return tempHeight > 0 ? tempHeight : FBProjectCore.Height; } }
        public uint FillColor { get; set; } = 0xFF000000;
        public TFBMovieObjectsListCore MovieObjects { get { return new TFBMovieObjectsListCore(Objects); } }

        public void Dispose() { }

        /// <summary>A blank (transparent) image of the asked size.</summary>
        public static BitmapSource BlankImage(int i32Width, int i32Height)
        {
            i32Width = Math.Max(1, i32Width);
            i32Height = Math.Max(1, i32Height);
            BitmapSource bmp = BitmapSource.Create(i32Width, i32Height, 96, 96, PixelFormats.Bgra32, null, new byte[i32Width * i32Height * 4], i32Width * 4);
            bmp.Freeze();
            return bmp;
        }

        public TFBMovieObjectCore GetMovieObjectById(int iId) { return Objects.FirstOrDefault(o => o.Id == iId); }
        public int GetParentObjectId(int iObjectId) { return GetMovieObjectById(iObjectId)?.ParentId ?? -1; }

        /// <summary>Every child's parent exists.</summary>
        public bool CheckChildParentIntegrity() { return Objects.All(o => o.ParentId < 0 || GetMovieObjectById(o.ParentId) != null); }

        public bool RemoveMovieObject(TFBMovieObjectCore pObject)
        {
            if (pObject == null || !Objects.Remove(pObject)) return false;
            foreach (TFBMovieObjectCore o in Objects.Where(o => o.ParentId == pObject.Id)) o.ParentId = -1;
            return true;
        }

        /// <summary>Adds an object with one segment covering the range; the movie grows to hold it.</summary>
        internal TFBMovieObjectCore AddObject(TFBMovieObjectType type, long from, long length)
        {
            TFBMovieObjectCore o = new TFBMovieObjectCore(this, type);
            o.Depth = Objects.Count == 0 ? 0 : Objects.Max(x => x.Depth) + 1;
            if (from > 0) o.SegmentsList.Add(o.NewSegment(0, from, true));
            TFBMovieObjectSegment s = o.NewSegment(from, length, false);
            s.Depth = o.Depth;
            o.SegmentsList.Add(s);
            Objects.Add(o);
            FBProjectCore.AudioSamplesNumber = Math.Max(FBProjectCore.AudioSamplesNumber, from + length);
            return o;
        }

        string FullPath(string sRelative) { return Path.Combine(FBProjectCore.ProjectFolder ?? "", sRelative ?? ""); }

        TFBMovieObjectCore AddTrack(long pos, string rel, TMediaTrackInfoCore track, TFBMovieObjectType type)
        {
            long length = track.tTrackLengthSecs.Item1 * AudioSampleRate / Math.Max(1, track.tTrackLengthSecs.Item2);
            if (length <= 0) length = AudioSampleRate * 5L;
            TFBMovieObjectCore o = AddObject(type, pos, length);
            o.MediaLength = length;
            o.Files.Add(rel);
            o.MediaTrackId = track.i32TrackIndex;
            o.MediaTrackSequenceIndex = track.i32SequenceIndex;
            if (track.Video.i32Width > 0) { o.Width = track.Video.i32Width; o.Height = track.Video.i32Height; }
            return o;
        }

        TMediaTrackInfoCore Track(string rel, bool video, int index)
        {
            TFBMediaInformationCore info = TFBMediaInformationCore.ReadMediaInformation(FullPath(rel), TMediaReaderProviderCore.TMediaReaderProviderBest, null);
            TMediaTrackInfoCore[] tracks = info == null ? null : video ? info.VideoTracks : info.AudioTracks;
            return tracks == null ? null : tracks.FirstOrDefault(t => t.i32TrackIndex == index) ?? (index < tracks.Length && index >= 0 ? tracks[index] : null);
        }

        /// <summary>A recording's cursor track gives a mouse-pointer object, an image an image object, other video a video object.</summary>
        static TFBMovieObjectType VideoObjectType(TMediaTrackInfoCore t)
        {
            return t.IsMousePointer() ? TFBMovieObjectType.CursorOverlay : t.mttType == TMediaTrackTypeCore.mttImage ? TFBMovieObjectType.TextImage : TFBMovieObjectType.Video;
        }

        /// <summary>One object per video and audio track of the file (an image gives one image object).</summary>
        public bool InsertMediaFile(long i64PositionSceneAudioSampleIndex, string sMediaFilenameRelative, ref TFBMovieObjectCore[] aMovieObjects)
        {
            TFBMediaInformationCore info = TFBMediaInformationCore.ReadMediaInformation(FullPath(sMediaFilenameRelative), TMediaReaderProviderCore.TMediaReaderProviderBest, null);
            if (info == null || !info.CanUse) return false;
            List<TFBMovieObjectCore> list = new List<TFBMovieObjectCore>();
            foreach (TMediaTrackInfoCore t in info.VideoTracks)
                list.Add(AddTrack(i64PositionSceneAudioSampleIndex, sMediaFilenameRelative, t, VideoObjectType(t)));
            foreach (TMediaTrackInfoCore t in info.AudioTracks)
                list.Add(AddTrack(i64PositionSceneAudioSampleIndex, sMediaFilenameRelative, t, TFBMovieObjectType.Audio));
            aMovieObjects = list.ToArray();
            return list.Count > 0;
        }

        public bool InsertVideoTrack(long i64PositionSceneAudioSampleIndex, string sMediaFilenameRelative, int i32TrackIndex, ref TFBMovieObjectCore pMovieObject)
        {
            TMediaTrackInfoCore t = Track(sMediaFilenameRelative, true, i32TrackIndex);
            if (t == null) return false;
            pMovieObject = AddTrack(i64PositionSceneAudioSampleIndex, sMediaFilenameRelative, t, VideoObjectType(t));
            return true;
        }

        public bool InsertMousePointerTrack(long i64PositionSceneAudioSampleIndex, string sMediaFilenameRelative, int i32TrackIndex, ref TFBMovieObjectCore pMovieObject)
        {
            TMediaTrackInfoCore t = Track(sMediaFilenameRelative, true, i32TrackIndex);
            if (t == null) return false;
            pMovieObject = AddTrack(i64PositionSceneAudioSampleIndex, sMediaFilenameRelative, t, TFBMovieObjectType.CursorOverlay);
            return true;
        }

        public bool InsertAudioTrack(long i64PositionSceneAudioSampleIndex, string sMediaFilenameRelative, int i32TrackIndex, ref TFBMovieObjectCore pMovieObject)
        {
            TMediaTrackInfoCore t = Track(sMediaFilenameRelative, false, i32TrackIndex);
            if (t == null) return false;
            pMovieObject = AddTrack(i64PositionSceneAudioSampleIndex, sMediaFilenameRelative, t, TFBMovieObjectType.Audio);
            return true;
        }

        public bool InsertImageFile(long i64PositionSceneAudioSampleIndex, long i64SceneAudioSamplesLength, string sImageFilenameRelative, ref TFBMovieObjectCore pMovieObject)
        {
            if (i64SceneAudioSamplesLength <= 0) return false;
            TMediaTrackInfoCore t = Track(sImageFilenameRelative, true, 0);
            pMovieObject = AddObject(TFBMovieObjectType.TextImage, i64PositionSceneAudioSampleIndex, i64SceneAudioSamplesLength);
            pMovieObject.Files.Add(sImageFilenameRelative);
            if (t != null && t.Video.i32Width > 0) { pMovieObject.Width = t.Video.i32Width; pMovieObject.Height = t.Video.i32Height; }
            return true;
        }

        /// <summary>A mouse-pointer object showing the cursors file over the range.</summary>
        public bool InsertMousePointer(long i64PositionSceneAudioSampleIndex, long i64SceneAudioSamplesLength, string sMousePointerFilenameRelative, ref TFBMovieObjectCore pMovieObject)
        {
            if (i64SceneAudioSamplesLength <= 0) return false;
            pMovieObject = AddObject(TFBMovieObjectType.CursorOverlay, i64PositionSceneAudioSampleIndex, i64SceneAudioSamplesLength);
            pMovieObject.Files.Add(sMousePointerFilenameRelative);
            return true;
        }

        /// <summary>A visual object with no media, drawn by the caller (a filler object).</summary>
        public bool InsertDummyVisualObject(long i64PositionSceneAudioSampleIndex, long i64SceneAudioSamplesLength, ref TFBMovieObjectCore pMovieObject)
        {
            if (i64SceneAudioSamplesLength <= 0) return false;
            pMovieObject = AddObject(TFBMovieObjectType.Filler, i64PositionSceneAudioSampleIndex, i64SceneAudioSamplesLength);
            return true;
        }

        public bool InsertVideoEffect(TVideoEffectParametersCore pParameters, ref TFBMovieObjectCore pMovieObject)
        {
            if (pParameters == null || pParameters.SceneAudioSamplesLength <= 0) return false;
            TFBMovieObjectType type = pParameters is TTransitionVideoEffectParametersCore ? TFBMovieObjectType.Transition : pParameters is TZoomPanEffectParametersCore ? TFBMovieObjectType.ZoomPanEffect
                : pParameters is TMousePointerZoomEffectParametersCore ? TFBMovieObjectType.CursorZoom : pParameters is TBlurEffectParametersCore ? TFBMovieObjectType.Blur : TFBMovieObjectType.VideoEffect;
            pMovieObject = AddObject(type, pParameters.PositionSceneAudioSampleIndex, pParameters.SceneAudioSamplesLength);
            pMovieObject.EffectParameters = pParameters.Copy();
            return true;
        }

        public bool InsertAudioEffect(TAudioEffectParametersCore pParameters, ref TFBMovieObjectCore pMovieObject)
        {
            if (pParameters == null || pParameters.SceneAudioSamplesLength <= 0) return false;
            pMovieObject = AddObject(TFBMovieObjectType.AudioEffect, pParameters.PositionSceneAudioSampleIndex, pParameters.SceneAudioSamplesLength);
            pMovieObject.EffectParameters = pParameters.Copy();
            return true;
        }

        public bool InsertSubtitlesObject(TSubtitlesParametersCore pParameters, ref TFBMovieObjectCore pMovieObject)
        {
            if (pParameters == null || pParameters.SceneAudioSamplesLength <= 0) return false;
            pMovieObject = AddObject(TFBMovieObjectType.Subtitle, pParameters.PositionSceneAudioSampleIndex, pParameters.SceneAudioSamplesLength);
            pMovieObject.SubtitlesParameters = pParameters;
            if (!string.IsNullOrEmpty(pParameters.FilenameRelative)) pMovieObject.Files.Add(pParameters.FilenameRelative);
            if (File.Exists(FullPath(pParameters.FilenameRelative))) pMovieObject.SubtitlesList = ReadSrt(File.ReadAllText(FullPath(pParameters.FilenameRelative)));
            return true;
        }

        /// <summary>The items of an SRT text: blocks of a number, a "start --&gt; end" line and the text lines.</summary>
        static List<TSubtitleCore> ReadSrt(string sText)
        {
            List<TSubtitleCore> items = new List<TSubtitleCore>();
            foreach (string block in System.Text.RegularExpressions.Regex.Split(sText.Replace("\r", ""), @"\n\s*\n"))
            {
                string[] lines = block.Trim('\n').Split('\n');
                string[] time = lines.Length > 2 ? lines[1].Split(new[] { "-->" }, StringSplitOptions.None) : new string[0];
                if (time.Length == 2 && TimeSpan.TryParse(time[0].Trim().Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture, out TimeSpan start)
                    && TimeSpan.TryParse(time[1].Trim().Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture, out TimeSpan end))
                    items.Add(new TSubtitleCore { UniqueId = items.Count + 1, StartMs = (long)start.TotalMilliseconds, EndMs = (long)end.TotalMilliseconds, Text = string.Join(Environment.NewLine, lines.Skip(2)) });
            }
            return items;
        }

        /// <summary>A new object of the same media with no segments yet.</summary>
        TFBMovieObjectCore CloneEmpty(TFBMovieObjectCore o)
        {
            TFBMovieObjectCore c = new TFBMovieObjectCore(this, o.Type)
            {
                MediaLength = o.MediaLength, Width = o.Width, Height = o.Height, Files = new List<string>(o.Files), ParentId = o.ParentId,
                VideoType = o.VideoType, MediaType = o.MediaType, EffectParameters = (o.EffectParameters as TEffectParametersCore)?.Copy(),
                SubtitlesParameters = o.SubtitlesParameters == null ? null : JsonConvert.DeserializeObject<TSubtitlesParametersCore>(JsonConvert.SerializeObject(o.SubtitlesParameters)), SubtitlesList = o.SubtitlesList.Select(s => new TSubtitleCore { UniqueId = s.UniqueId, StartMs = s.StartMs, EndMs = s.EndMs, Text = s.Text }).ToList(),
                Depth = Objects.Max(x => x.Depth) + 1, Enabled = o.Enabled, Loop = o.Loop, Data = o.Data
            };
            c.MediaTrackId = o.MediaTrackId;
            c.MediaTrackSequenceIndex = o.MediaTrackSequenceIndex;
            Objects.Add(c);
            return c;
        }

        /// <summary>Puts the segment into the object, with empty segments filling the time before it.</summary>
        static void Place(TFBMovieObjectCore dst, TFBMovieObjectSegment s)
        {
            s.Owner = dst;
            dst.SegmentsList.Add(s);
            dst.SortSegments();
            if (dst.SegmentsList[0].From > 0) dst.SegmentsList.Insert(0, dst.NewSegment(0, dst.SegmentsList[0].From, true));
        }

        /// <summary>Takes the segment out of its object, leaving an empty segment in its place.</summary>
        static void TakeOut(TFBMovieObjectSegment s)
        {
            TFBMovieObjectCore o = s.Owner;
            o.SegmentsList[o.SegmentsList.IndexOf(s)] = o.NewSegment(s.From, s.Length, true);
            o.JoinSubsequentEmptySegments();
        }

        public bool CloneObjectAndMoveSegment(TFBMovieObjectCore pObject, int iSegmentId, bool bCloneRenderingOnly, ref TFBMovieObjectCore pNewMovieObject)
        {
            TFBMovieObjectSegment s = pObject?.Segments.GetById(iSegmentId);
            if (s == null) return false;
            pNewMovieObject = CloneEmpty(pObject);
            TakeOut(s);
            Place(pNewMovieObject, s);
            return true;
        }

        public bool CloneObjectAndCopySegment(TFBMovieObjectCore pObject, int iSegmentId, bool bDuplicateFiles, ref TFBMovieObjectCore pNewMovieObject, ref int iNewSegmentId)
        {
            TFBMovieObjectSegment s = pObject?.Segments.GetById(iSegmentId);
            if (s == null) return false;
            pNewMovieObject = CloneEmpty(pObject);
            TFBMovieObjectSegment copy = s.CopyTo(pNewMovieObject, NextSegmentId());
            Place(pNewMovieObject, copy);
            iNewSegmentId = copy.Id;
            return true;
        }

        public bool MoveSegment(int iSrcObjectId, int iSegmentId, int iDstObjectId)
        {
            TFBMovieObjectCore src = GetMovieObjectById(iSrcObjectId), dst = GetMovieObjectById(iDstObjectId);
            TFBMovieObjectSegment s = src?.Segments.GetById(iSegmentId);
            if (s == null || dst == null || src == dst) return false;
            TakeOut(s);
            foreach (TFBMovieObjectSegment gap in dst.SegmentsList.Where(x => x.Empty && x.From < s.From + s.Length && s.From < x.From + x.Length).ToList())
            {
                long end = gap.From + gap.Length;
                if (gap.From < s.From) { gap.Length = s.From - gap.From; if (end > s.From + s.Length) dst.SegmentsList.Add(dst.NewSegment(s.From + s.Length, end - s.From - s.Length, true)); }
                else if (end > s.From + s.Length) { gap.Length = end - s.From - s.Length; gap.From = s.From + s.Length; }
                else dst.SegmentsList.Remove(gap);
            }
            Place(dst, s);
            return true;
        }

        #region Object (de)serialization
        static void WritePoint(TFBSerializerCore w, string n, Point p) { w.WriteString(n, p.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ";" + p.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); }
        static Point ReadPoint(TFBDeserializerCore r, string n) { string s = ""; r.ReadString(n, ref s); string[] a = s.Split(';'); return a.Length == 2 ? new Point(double.Parse(a[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture)) : new Point(); }

        public bool SerializeObject(TFBMovieObjectCore pObject, TFBSerializerCore pWriter)
        {
            if (pObject == null || pWriter == null) return false;
            pWriter.WriteInt("Type", (int)pObject.Type);
            pWriter.WriteInt("Id", pObject.Id);
            pWriter.WriteInt("Depth", pObject.Depth);
            pWriter.WriteInt("Parent", pObject.ParentId);
            pWriter.WriteInt("Track", pObject.MediaTrackId);
            pWriter.WriteInt("Sequence", pObject.MediaTrackSequenceIndex);
            pWriter.WriteInt("Width", pObject.Width);
            pWriter.WriteInt("Height", pObject.Height);
            pWriter.WriteInt("VideoType", (int)pObject.VideoType);
            pWriter.WriteLong("MediaLength", pObject.MediaLength);
            pWriter.WriteString("Files", string.Join("\n", pObject.Files));
            pWriter.WriteInt("Enabled", pObject.Enabled ? 1 : 0);
            pWriter.WriteInt("Loop", pObject.Loop ? 1 : 0);
            pWriter.WriteString("Data", Convert.ToBase64String(pObject.Data ?? new byte[0]));
            pWriter.WriteString("EffectType", pObject.EffectParameters?.GetType().FullName);
            pWriter.WriteString("Effect", JsonConvert.SerializeObject(pObject.EffectParameters));
            pWriter.WriteString("SubtitlesParameters", JsonConvert.SerializeObject(pObject.SubtitlesParameters));
            pWriter.WriteString("Subtitles", JsonConvert.SerializeObject(pObject.SubtitlesList));
            TFBSerializerCore segs = pWriter.AddChild("Segments");
            segs.WriteInt("Count", pObject.SegmentsList.Count);
            for (int i = 0; i < pObject.SegmentsList.Count; i++)
            {
                TFBMovieObjectSegment s = pObject.SegmentsList[i];
                TFBSerializerCore w = segs.AddChild(i.ToString());
                w.WriteInt("Id", s.Id);
                w.WriteInt("Empty", s.Empty ? 1 : 0);
                w.WriteInt("Enabled", s.Enabled ? 1 : 0);
                w.WriteInt("Depth", s.Depth);
                w.WriteLong("From", s.From);
                w.WriteLong("Length", s.Length);
                w.WriteLong("MediaStart", s.MediaStart);
                w.WriteLong("Speed1", s.SpeedRatio.Item1);
                w.WriteLong("Speed2", s.SpeedRatio.Item2);
                WritePoint(w, "LT", s.LeftTop); WritePoint(w, "RT", s.RightTop); WritePoint(w, "RB", s.RightBottom); WritePoint(w, "LB", s.LeftBottom);
                WritePoint(w, "LTC", s.LeftTopCrop); WritePoint(w, "RTC", s.RightTopCrop); WritePoint(w, "RBC", s.RightBottomCrop); WritePoint(w, "LBC", s.LeftBottomCrop);
                w.WriteString("Data", Convert.ToBase64String(s.Data ?? new byte[0]));
                // Volume, corners, opacity, animation scripts and mouse-pointer parameters, read back by DeserializeObject.
                w.WriteString("Kept", JsonConvert.SerializeObject(new { s.Volume, s.CornersRadius, s.CornersSoftness, s.OpacityEnabled, s.OpacityMultiplyAlpha, s.Opacity, s.Scripts, s.ScriptUserVars, s.ScriptEnabled, s.MousePointerParameters }));
            }
            return true;
        }

        /// <summary>Adds a new object (new id) built from the serialized one; its segments keep their ids.</summary>
        public bool DeserializeObject(TFBDeserializerCore pReader, ref TFBMovieObjectCore pNewMovieObject)
        {
            if (pReader == null || !pReader.Exists("Segments")) return false;
            int type = 0, depth = 0, parent = -1, track = 0, seq = 0, w = 0, h = 0, vt = 0, count = 0;
            long mediaLength = 0;
            string files = "", data = "", effectType = "", effect = "null", subtitlesParameters = "null", subtitles = "[]";
            int objectEnabled = 1, loop = 0;
            pReader.ReadInt("Type", ref type); pReader.ReadInt("Depth", ref depth); pReader.ReadInt("Parent", ref parent);
            pReader.ReadInt("Track", ref track); pReader.ReadInt("Sequence", ref seq); pReader.ReadInt("Width", ref w); pReader.ReadInt("Height", ref h);
            pReader.ReadInt("VideoType", ref vt); pReader.ReadLong("MediaLength", ref mediaLength); pReader.ReadString("Files", ref files);
            pReader.ReadInt("Enabled", ref objectEnabled); pReader.ReadInt("Loop", ref loop); pReader.ReadString("Data", ref data); pReader.ReadString("EffectType", ref effectType);
            pReader.ReadString("Effect", ref effect); pReader.ReadString("SubtitlesParameters", ref subtitlesParameters); pReader.ReadString("Subtitles", ref subtitles);
            TFBMovieObjectCore o = new TFBMovieObjectCore(this, (TFBMovieObjectType)type) { Depth = depth, ParentId = parent, Width = w, Height = h, VideoType = (TFBVideoObjectTypeCore)vt, MediaLength = mediaLength,
                Enabled = objectEnabled != 0, Loop = loop != 0, Data = data == "" ? null : Convert.FromBase64String(data),
                EffectParameters = effectType == "" ? null : JsonConvert.DeserializeObject(effect, typeof(TEffectParametersCore).Assembly.GetType(effectType)),
                SubtitlesParameters = JsonConvert.DeserializeObject<TSubtitlesParametersCore>(subtitlesParameters), SubtitlesList = JsonConvert.DeserializeObject<List<TSubtitleCore>>(subtitles) };
            o.MediaTrackId = track;
            o.MediaTrackSequenceIndex = seq;
            o.Files.AddRange(files.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            TFBDeserializerCore segs = pReader.GetChild("Segments");
            segs.ReadInt("Count", ref count);
            for (int i = 0; i < count; i++)
            {
                TFBDeserializerCore r = segs.GetChild(i.ToString());
                int id = 0, empty = 0, enabled = 1, sdepth = 0;
                long from = 0, length = 0, mediaStart = 0, sp1 = 1, sp2 = 1;
                r.ReadInt("Id", ref id); r.ReadInt("Empty", ref empty); r.ReadInt("Enabled", ref enabled); r.ReadInt("Depth", ref sdepth);
                r.ReadLong("From", ref from); r.ReadLong("Length", ref length); r.ReadLong("MediaStart", ref mediaStart); r.ReadLong("Speed1", ref sp1); r.ReadLong("Speed2", ref sp2);
                TFBMovieObjectSegment s = o.NewSegment(from, length, empty != 0);
                s.Id = id; s.Enabled = enabled != 0; s.Depth = sdepth; s.MediaStart = mediaStart; s.SpeedRatio = new Tuple<long, long>(sp1, sp2);
                s.LeftTop = ReadPoint(r, "LT"); s.RightTop = ReadPoint(r, "RT"); s.RightBottom = ReadPoint(r, "RB"); s.LeftBottom = ReadPoint(r, "LB");
                s.LeftTopCrop = ReadPoint(r, "LTC"); s.RightTopCrop = ReadPoint(r, "RTC"); s.RightBottomCrop = ReadPoint(r, "RBC"); s.LeftBottomCrop = ReadPoint(r, "LBC");
                string sdata = "", kept = "";
                r.ReadString("Data", ref sdata); r.ReadString("Kept", ref kept);
                s.Data = sdata == "" ? null : Convert.FromBase64String(sdata);
                var k = JsonConvert.DeserializeAnonymousType(kept, new { s.Volume, s.CornersRadius, s.CornersSoftness, s.OpacityEnabled, s.OpacityMultiplyAlpha, s.Opacity, s.Scripts, s.ScriptUserVars, s.ScriptEnabled, s.MousePointerParameters });
                s.Volume = k.Volume; s.CornersRadius = k.CornersRadius; s.CornersSoftness = k.CornersSoftness; s.OpacityEnabled = k.OpacityEnabled; s.OpacityMultiplyAlpha = k.OpacityMultiplyAlpha; s.Opacity = k.Opacity;
                s.Scripts = k.Scripts; s.ScriptUserVars = k.ScriptUserVars; s.ScriptEnabled = k.ScriptEnabled; s.MousePointerParameters = k.MousePointerParameters;
                o.SegmentsList.Add(s);
                lastSegmentId = Math.Max(lastSegmentId, id);
            }
            Objects.Add(o);
            pNewMovieObject = o;
            return true;
        }

        /// <summary>The whole scene as bytes (objects keep their ids).</summary>
        internal byte[] SaveState()
        {
            TFBSerializerCore w = new TFBSerializerCore();
            w.WriteInt("Count", Objects.Count);
            for (int i = 0; i < Objects.Count; i++) SerializeObject(Objects[i], w.AddChild(i.ToString()));
            return w.AsBytes();
        }

        internal bool LoadState(byte[] aData)
        {
            TFBDeserializerCore r = new TFBDeserializerCore();
            int count = 0;
            if (!r.Init(aData) || !r.ReadInt("Count", ref count)) return false;
            Objects.Clear();
            for (int i = 0; i < count; i++)
            {
                TFBMovieObjectCore o = null;
                int id = 0;
                TFBDeserializerCore child = r.GetChild(i.ToString());
                if (!DeserializeObject(child, ref o)) return false;
                child.ReadInt("Id", ref id);
                o.ObjectId = id;
                lastObjectId = Math.Max(lastObjectId, id);
            }
            return true;
        }
        #endregion

        #region Frames and refresh context
        /// <summary>
        /// This stub ignores the offset and the position type and always gives a transparent image
        /// of the object's size, where the engine returns the media frame shown at that offset of
        /// the segment.
        /// </summary>
        public BitmapSource GetFrameImageFromMovieObjectSegment(int iObjectId, int iSegmentId, long i64OffsetInSegmentInSceneAudioSamples, TFramePositionTypeCore FramePositionTypeCore)
        {
            TFBMovieObjectCore o = GetMovieObjectById(iObjectId);
            return o?.Segments.GetById(iSegmentId) == null ? null : BlankImage(o.Width, o.Height);
        }

        public BitmapSource GetSourceImageRegion(int iObjectId, int iSegmentId, TVideoRefreshContextCore pVideoRefreshContextCore)
        {
            TFBMovieObjectCore o = GetMovieObjectById(iObjectId);
            return o?.Segments.GetById(iSegmentId) == null ? null : BlankImage(o.Width, o.Height);
        }

        public bool UpdateImageInRefreshContext(int iObjectId, int iSegmentId, BitmapSource pBitmap, TVideoRefreshContextCore pVideoRefreshContextCore)
        {
            if (GetMovieObjectById(iObjectId)?.Segments.GetById(iSegmentId) == null || pBitmap == null || pVideoRefreshContextCore == null) return false;
            pVideoRefreshContextCore.Images[iObjectId] = pBitmap;
            return true;
        }

        public bool IsRefreshContextValid(TVideoRefreshContextCore pVideoRefreshContextCore) { return pVideoRefreshContextCore != null && (pVideoRefreshContextCore.Scene == null || pVideoRefreshContextCore.Scene == this); }

        /// <summary>Pauses the scene's live sources while it is held; the stand-in has none to pause.</summary>
        public TAutoStopStartQueueCore CreateAutoStopStartQueue() { return new TAutoStopStartQueueCore(); }

        /// <summary>The corners of the object's segment showing at the position.</summary>
        public bool GetActualRegionForObjectAtSceneAudioSample(int iObjectId, long i64PositionSceneAudioSampleIndex, ref Point LeftTop, ref Point RightTop, ref Point RightBottom, ref Point LeftBottom)
        {
            TFBMovieObjectSegment s = GetMovieObjectById(iObjectId)?.SegmentsList.FirstOrDefault(x => !x.Empty && x.From <= i64PositionSceneAudioSampleIndex && i64PositionSceneAudioSampleIndex < x.From + x.Length);
            if (s == null) return false;
            LeftTop = s.LeftTop; RightTop = s.RightTop; RightBottom = s.RightBottom; LeftBottom = s.LeftBottom;
            return true;
        }

        public bool SetStaticMousePointerData(int iObjectId, byte[] aData) { if (GetMovieObjectById(iObjectId) == null) return false; staticMousePointerData[iObjectId] = aData; return true; }
        public bool ResetStaticMousePointerData(int iObjectId) { return staticMousePointerData.Remove(iObjectId); }
        internal byte[] GetStaticMousePointerData(int iObjectId) { return staticMousePointerData.TryGetValue(iObjectId, out byte[] d) ? d : null; }
        #endregion

        #region Animation scripts
        public string GetAnimationScript(int iObjectId, int iSegmentId, int iSlotId) { return GetMovieObjectById(iObjectId)?.GetScript(iSegmentId, iSlotId, false) ?? ""; }
        public bool SetAnimationScript(int iObjectId, int iSegmentId, int iSlotId, string sValue) { return GetMovieObjectById(iObjectId)?.SetScript(iSegmentId, iSlotId, sValue, false) ?? false; }
        public string GetAnimationScriptUserVars(int iObjectId, int iSegmentId, int iSlotId) { return GetMovieObjectById(iObjectId)?.GetScript(iSegmentId, iSlotId, true) ?? ""; }
        public bool SetAnimationScriptUserVars(int iObjectId, int iSegmentId, int iSlotId, string sValue) { return GetMovieObjectById(iObjectId)?.SetScript(iSegmentId, iSlotId, sValue, true) ?? false; }
        public bool GetAnimationScriptEnabled(int iObjectId, int iSegmentId, int iSlotId) { return GetMovieObjectById(iObjectId)?.GetScriptEnabled(iSegmentId, iSlotId) ?? false; }
        public bool SetAnimationScriptEnabled(int iObjectId, int iSegmentId, int iSlotId, bool bValue) { return GetMovieObjectById(iObjectId)?.SetScriptEnabled(iSegmentId, iSlotId, bValue) ?? false; }
        #endregion

        #region Export sizes
        /// <summary>Export sizes are made even and at least 2.</summary>
        public void FixDimensionsForExport(ref int i32Width, ref int i32Height)
        {
            i32Width = Math.Max(2, i32Width & ~1);
            i32Height = Math.Max(2, i32Height & ~1);
        }

        /// <summary>The scene is rendered at the export size (no zoom makes a larger one useful).</summary>
        public void GetMaximumResonableDimensionsForHighestQuality(int i32ExportWidth, int i32ExportHeight, ref int i32Width, ref int i32Height)
        {
            i32Width = i32ExportWidth;
            i32Height = i32ExportHeight;
        }

        public TAllSizesAndPositionsCore GetAllSizesAndPositions()
        {
            return new TAllSizesAndPositionsCore { Width = Width, Height = Height, FPS = FPS };
        }

        public void SetAllSizesAndPositions(TAllSizesAndPositionsCore pAll)
        {
            tempWidth = 0; tempHeight = 0; tempFPS = null;
            if (pAll != null) { FBProjectCore.SetWidthAndHeight(pAll.Width, pAll.Height); FBProjectCore.FPS = pAll.FPS; }
        }

        /// <summary>Renders at another size and rate until SetAllSizesAndPositions puts the saved ones back.</summary>
        public void TemporaryResize(int i32Width, int i32Height, Tuple<long, long> tFPS)
        {
            tempWidth = i32Width; tempHeight = i32Height; tempFPS = tFPS;
        }
        #endregion
    }

    public class TAutoStopStartQueueCore : IDisposable
    {
        public bool CanUse { get { return true; } }
        public void Dispose() { }
    }

    /// <summary>Sizes and positions of a scene, saved before a temporary resize.</summary>
    public class TAllSizesAndPositionsCore
    {
        internal int Width, Height;
        internal Tuple<long, long> FPS;
    }

    public class TFBProjectCore : IDisposable
    {
        internal TFBProjectCore(string sFolder, int i32Width, int i32Height, Tuple<long, long> tFPS, int i32AudioSampleRate)
        {
            ProjectFolder = sFolder;
            Width = i32Width;
            Height = i32Height;
            FPS = tFPS;
            AudioSampleRate = i32AudioSampleRate;
            TopScene = new TFBSceneCore(this);
        }

        public string ProjectFolder { get; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public Tuple<long, long> FPS { get; set; }
        public int AudioSampleRate { get; set; }
        public long AudioSamplesNumber { get; internal set; }
        public TFBSceneCore TopScene { get; }

        public void SetDuration(long i64DurationMs) { AudioSamplesNumber = i64DurationMs * AudioSampleRate / 1000; }
        public void SetDuration(double dDurationSecs) { AudioSamplesNumber = (long)Math.Round(dDurationSecs * AudioSampleRate); }
        public bool SetWidthAndHeight(int i32Width, int i32Height) { if (i32Width <= 0 || i32Height <= 0) return false; Width = i32Width; Height = i32Height; return true; }
        public void Dispose() { }
    }
}
