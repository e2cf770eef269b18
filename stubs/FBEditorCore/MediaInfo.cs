// Stand-in for FBMediaInfoCore, the media information reader of the maker's native video engine.
// Track lengths and sizes are read with TagLibSharp where it knows the file (MP4, MP3, WAV, images);
// a file the stand-in's own exporter wrote is read from the description it holds. Frames are blank.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using FBEditorCore;

namespace FBMediaInfoCore
{
    public enum TMediaReaderProviderCore { TMediaReaderProviderBest, TMediaReaderProviderFFMPEG, TMediaReaderProviderFFMPEGSTDLIB, MediaReaderProviderFBP, prvLibVlc }
    public enum TMediaTrackTypeCore { mttVideo, mttAudio, mttImage, mttTypeMedia }
    public enum TMediaTrackFormatCore { mtfUnknown, mtfGIF, TMediaTrackFormatBitmap }
    public enum TVideoCaptureShapeCore { Rectangle, Circle, Oval, RectangleWithRoundCorners }

    public delegate bool TMediaInformationProgressorEvent(int i32CurrentTrack, int i32TotalTracks, long i64SamplesRead, long i64SamplesTotal);

    public class TVideoMediaStreamInformationCore
    {
        public int i32Width;
        public int i32Height;
        public double dFPS;
        public Tuple<long, long> tFPS;
    }

    public class TMediaTrackInfoCore
    {
        public TMediaTrackTypeCore mttType;
        public TMediaTrackFormatCore mtfFormat;
        public int i32TrackIndex;
        public int i32SequenceIndex;
        public Tuple<long, long> tTrackLengthSecs = new Tuple<long, long>(0, 1);
        public long i64SamplesNumber;
        public TVideoMediaStreamInformationCore Video = new TVideoMediaStreamInformationCore();
        public bool bIsWebCam, bIsMic, bIsPCSounds, bIsWebCamMask, bIsScreenUnderWebCam, bIsScreenUnderWebCamInfo, bIsAreaUnderMouseCursor, bIsAreaUnderMouseCursorInfo;
        internal bool bIsMousePointer, bIsScreen;

        public bool IsMousePointer() { return bIsMousePointer; }
        public bool IsScreenOrWebCamVideo() { return mttType == TMediaTrackTypeCore.mttVideo && !bIsMousePointer; }
    }

    public class TVideoCaptureTrackMetadataCore
    {
        public int TrackIndex;
        public long TimestampMs;
        public TVideoCaptureShapeCore Shape;
        public double Left, Top, Width, Height, Radius;
        public bool Visible;
    }

    /// <summary>The recorder's metadata stored in a recording: which track is which; files without roles carry none.</summary>
    public class TFBMetaData
    {
        public bool CanUse { get; internal set; }
        public int[] WebCamTrackIds = new int[0];
        public int ScreenUnderWebCamTrackId = -1, AreaUnderMouseCursorTrackId = -1, AudioMicTrackId = -1, AudioPCSoundsTrackId = -1;
        public bool EditorHighlightMouseCursor, EditorShowMouseCursorClicks;
        public uint EditorHighlightMouseCursorColor, EditorShowMouseCursorClicksColor;
        public TVideoCaptureTrackMetadataCore[] VideoCaptureTrackMetadataCore = new TVideoCaptureTrackMetadataCore[0];
        public bool[] CustomBool = new bool[0];
        public bool GetCustomMovieDataBool(int i32Index, ref bool bValue) { if (i32Index < 0 || i32Index >= CustomBool.Length) return false; bValue = CustomBool[i32Index]; return true; }
    }

    /// <summary>One track of a media description that the stand-ins write: video when Width &gt; 0, else audio;
    /// Role is "" or one of screen, webcam, cursor, mic, system; LengthSecs &lt; 0 takes the description's length.</summary>
    public class TMediaDescriptionTrackCore
    {
        public int Width, Height, SampleRate;
        public Tuple<long, long> FPS = new Tuple<long, long>(30, 1);
        public string Role = "";
        public double LengthSecs = -1;
    }

    public class TFBMediaInformationCore : IDisposable
    {
        const string DescriptionHeader = "FBEditorCore stand-in media";

        public bool CanUse { get; private set; }
        public TMediaTrackInfoCore[] VideoTracks { get; private set; } = new TMediaTrackInfoCore[0];
        public TMediaTrackInfoCore[] AudioTracks { get; private set; } = new TMediaTrackInfoCore[0];
        /// <summary>Set when the file is a description: the overlay (watermark) it was exported with, if any.</summary>
        public bool HasOverlay { get; private set; }
        TFBMetaData metaData = new TFBMetaData();
        List<TMediaDescriptionTrackCore> described; // the tracks of a description, as written
        double describedLength;
        public bool IsScreenRecording() { return VideoTracks.Any(x => x.bIsScreen); }
        public TFBMetaData GetFBMetaData() { return metaData; }
        public void Dispose() { }

        /// <summary>Null when the file does not exist; CanUse false when nothing in it could be read.</summary>
        public static TFBMediaInformationCore ReadMediaInformation(string sFilename, TMediaReaderProviderCore provider, TMediaInformationProgressorEvent pProgressor = null)
        {
            if (!File.Exists(sFilename)) return null;
            TFBMediaInformationCore info = new TFBMediaInformationCore();
            if (!info.ReadDescription(sFilename)) info.ReadWithTagLib(sFilename);
            pProgressor?.Invoke(1, 1, 1, 1);
            return info;
        }

        /// <summary>A blank frame of the track's size, scaled to the asked percent.</summary>
        public static BitmapSource GetVideoFrame(string sFilename, int i32TrackIndex, double dTimeSecs, int i32SizePercent)
        {
            TMediaTrackInfoCore t = ReadMediaInformation(sFilename, TMediaReaderProviderCore.TMediaReaderProviderBest)?.VideoTracks.FirstOrDefault(x => x.i32TrackIndex == i32TrackIndex);
            if (t == null) return null;
            return TFBSceneCore.BlankImage(t.Video.i32Width * Math.Max(1, i32SizePercent) / 100, t.Video.i32Height * Math.Max(1, i32SizePercent) / 100);
        }

        static TMediaTrackInfoCore VideoTrack(int index, double secs, int w, int h, Tuple<long, long> fps, bool image)
        {
            double dfps = fps.Item1 / (double)Math.Max(1, fps.Item2);
            return new TMediaTrackInfoCore
            {
                mttType = image ? TMediaTrackTypeCore.mttImage : TMediaTrackTypeCore.mttVideo, i32TrackIndex = index, i32SequenceIndex = index,
                tTrackLengthSecs = new Tuple<long, long>((long)Math.Round(secs * 1000), 1000), i64SamplesNumber = image ? 1 : (long)Math.Round(secs * dfps),
                Video = new TVideoMediaStreamInformationCore { i32Width = w, i32Height = h, dFPS = image ? 0 : dfps, tFPS = fps }
            };
        }

        static TMediaTrackInfoCore AudioTrack(int index, double secs, int rate)
        {
            return new TMediaTrackInfoCore
            {
                mttType = TMediaTrackTypeCore.mttAudio, i32TrackIndex = index, i32SequenceIndex = index,
                tTrackLengthSecs = new Tuple<long, long>((long)Math.Round(secs * 1000), 1000), i64SamplesNumber = (long)Math.Round(secs * rate)
            };
        }

        void ReadWithTagLib(string sFilename)
        {
            try
            {
                using (TagLib.File f = TagLib.File.Create(sFilename))
                {
                    TagLib.Properties p = f.Properties;
                    double secs = p.Duration.TotalSeconds;
                    bool image = (p.MediaTypes & TagLib.MediaTypes.Photo) != 0;
                    if (p.PhotoWidth > 0 || p.VideoWidth > 0)
                        VideoTracks = new[] { VideoTrack(0, secs, image ? p.PhotoWidth : p.VideoWidth, image ? p.PhotoHeight : p.VideoHeight, new Tuple<long, long>(30, 1), image) };
                    if (VideoTracks.Length == 1 && Path.GetExtension(sFilename).Equals(".gif", StringComparison.OrdinalIgnoreCase)) VideoTracks[0].mtfFormat = TMediaTrackFormatCore.mtfGIF;
                    if (p.AudioSampleRate > 0)
                        AudioTracks = new[] { AudioTrack(VideoTracks.Length, secs, p.AudioSampleRate) };
                    CanUse = VideoTracks.Length + AudioTracks.Length > 0;
                }
            }
            catch (Exception) { CanUse = false; }
        }

        /// <summary>Writes a media file as the stand-in's exporter does: one video track (when the width is not 0) and one audio track (when the rate is not 0).</summary>
        public static void WriteMediaDescription(string sFilename, double dLengthSecs, int i32Width, int i32Height, Tuple<long, long> tFPS, int i32AudioSampleRate, bool bOverlay = false)
        {
            List<TMediaDescriptionTrackCore> tracks = new List<TMediaDescriptionTrackCore>();
            if (i32Width > 0) tracks.Add(new TMediaDescriptionTrackCore { Width = i32Width, Height = i32Height, FPS = tFPS });
            if (i32AudioSampleRate > 0) tracks.Add(new TMediaDescriptionTrackCore { SampleRate = i32AudioSampleRate });
            WriteMediaDescription(sFilename, dLengthSecs, tracks, bOverlay: bOverlay);
        }

        /// <summary>Writes a media description: its length, its tracks in index order with their roles, the webcam
        /// placements, cursor settings and custom movie data (CustomBool) of a recording, and whether an overlay was drawn.</summary>
        public static void WriteMediaDescription(string sFilename, double dLengthSecs, IEnumerable<TMediaDescriptionTrackCore> tracks,
            IEnumerable<TVideoCaptureTrackMetadataCore> webcamMetadata = null, TFBMetaData cursorSettings = null, bool bOverlay = false)
        {
            List<string> lines = new List<string> { DescriptionHeader, string.Format(CultureInfo.InvariantCulture, "length={0:R}", dLengthSecs) };
            foreach (TMediaDescriptionTrackCore t in tracks)
                lines.Add(string.Format(CultureInfo.InvariantCulture, t.Width > 0 ? "track=video {0}x{1}@{2}/{3} {4:R} {5}" : "track=audio {6} {4:R} {5}",
                    t.Width, t.Height, t.FPS.Item1, t.FPS.Item2, t.LengthSecs < 0 ? dLengthSecs : t.LengthSecs, t.Role, t.SampleRate));
            foreach (TVideoCaptureTrackMetadataCore m in webcamMetadata ?? new TVideoCaptureTrackMetadataCore[0])
                lines.Add(string.Format(CultureInfo.InvariantCulture, "webcam={0} {1} {2:R} {3:R} {4:R} {5:R} {6:R} {7} {8}",
                    m.TrackIndex, m.TimestampMs, m.Left, m.Top, m.Width, m.Height, m.Radius, m.Shape, m.Visible));
            if (cursorSettings != null)
                lines.Add(string.Format(CultureInfo.InvariantCulture, "cursor={0} {1} {2} {3}", cursorSettings.EditorHighlightMouseCursor,
                    cursorSettings.EditorHighlightMouseCursorColor, cursorSettings.EditorShowMouseCursorClicks, cursorSettings.EditorShowMouseCursorClicksColor));
            if (cursorSettings?.CustomBool.Length > 0) lines.Add("custom=" + string.Join(" ", cursorSettings.CustomBool));
            if (bOverlay) lines.Add("overlay=True");
            File.WriteAllLines(sFilename, lines);
        }

        bool ReadDescription(string sFilename)
        {
            try
            {
                using (StreamReader r = new StreamReader(sFilename))
                {
                    if (r.ReadLine() != DescriptionHeader) return false;
                    List<TMediaTrackInfoCore> video = new List<TMediaTrackInfoCore>(), audio = new List<TMediaTrackInfoCore>();
                    List<TVideoCaptureTrackMetadataCore> webcam = new List<TVideoCaptureTrackMetadataCore>();
                    described = new List<TMediaDescriptionTrackCore>();
                    int index = 0;
                    for (string line; (line = r.ReadLine()) != null;)
                    {
                        int i = line.IndexOf('=');
                        if (i <= 0) continue;
                        string key = line.Substring(0, i);
                        string[] v = line.Substring(i + 1).Split(' ');
                        if (key == "track" && v[0] == "video")
                        {
                            string[] size = v[1].Split('x', '@', '/');
                            TMediaTrackInfoCore t = VideoTrack(index, Double(v[2]), int.Parse(size[0]), int.Parse(size[1]), new Tuple<long, long>(long.Parse(size[2]), long.Parse(size[3])), false);
                            t.bIsScreen = v[3] == "screen";
                            t.bIsWebCam = v[3] == "webcam";
                            t.bIsMousePointer = v[3] == "cursor";
                            described.Add(new TMediaDescriptionTrackCore { Width = t.Video.i32Width, Height = t.Video.i32Height, FPS = t.Video.tFPS, Role = v[3], LengthSecs = Double(v[2]) });
                            Role(v[3], index);
                            video.Add(t);
                            index++;
                        }
                        else if (key == "track")
                        {
                            TMediaTrackInfoCore t = AudioTrack(index, Double(v[2]), int.Parse(v[1]));
                            t.bIsMic = v[3] == "mic";
                            t.bIsPCSounds = v[3] == "system";
                            audio.Add(t);
                            described.Add(new TMediaDescriptionTrackCore { SampleRate = int.Parse(v[1]), Role = v[3], LengthSecs = Double(v[2]) });
                            Role(v[3], index);
                            index++;
                        }
                        else if (key == "length")
                            describedLength = Double(v[0]);
                        else if (key == "webcam")
                            webcam.Add(new TVideoCaptureTrackMetadataCore
                            {
                                TrackIndex = int.Parse(v[0]), TimestampMs = long.Parse(v[1]), Left = Double(v[2]), Top = Double(v[3]), Width = Double(v[4]), Height = Double(v[5]),
                                Radius = Double(v[6]), Shape = (TVideoCaptureShapeCore)Enum.Parse(typeof(TVideoCaptureShapeCore), v[7]), Visible = bool.Parse(v[8])
                            });
                        else if (key == "cursor")
                        {
                            metaData.EditorHighlightMouseCursor = bool.Parse(v[0]);
                            metaData.EditorHighlightMouseCursorColor = uint.Parse(v[1]);
                            metaData.EditorShowMouseCursorClicks = bool.Parse(v[2]);
                            metaData.EditorShowMouseCursorClicksColor = uint.Parse(v[3]);
                        }
                        else if (key == "custom")
                            metaData.CustomBool = v.Select(bool.Parse).ToArray();
                        else if (key == "overlay")
                            HasOverlay = bool.Parse(v[0]);
                    }
                    VideoTracks = video.ToArray();
                    AudioTracks = audio.ToArray();
                    metaData.VideoCaptureTrackMetadataCore = webcam.ToArray();
                    CanUse = true;
                    return true;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>For FBTypesCore's MP4 tools, which call it by name (this assembly references theirs): writes the description of the
        /// parts played one after another, cut to dLengthSecs from dFromSecs, with the first part's tracks and recording data; each
        /// length (the description's and each track's) is the sum of the parts' so cut, and the webcam placements move with their part
        /// and the cut (one from before the cut holds from its start, those past its end are dropped). False when a part is not a description.</summary>
        static bool WriteJoinedDescription(IList<string> aParts, string sDstFilename, double dFromSecs, double dLengthSecs)
        {
            TFBMediaInformationCore[] parts = aParts.Select(p => ReadMediaInformation(p, TMediaReaderProviderCore.TMediaReaderProviderBest)).ToArray();
            if (parts.Length == 0 || parts.Any(p => p?.described == null)) return false;
            Func<Func<TFBMediaInformationCore, double>, double> cut = length => Math.Max(0, Math.Min(parts.Sum(length) - dFromSecs, dLengthSecs));
            List<TMediaDescriptionTrackCore> tracks = parts[0].described;
            for (int i = 0; i < tracks.Count; i++) tracks[i].LengthSecs = cut(p => i < p.described.Count ? p.described[i].LengthSecs : 0);
            List<TVideoCaptureTrackMetadataCore> placements = new List<TVideoCaptureTrackMetadataCore>();
            double dPartStartSecs = -dFromSecs;
            foreach (TFBMediaInformationCore p in parts)
            {
                foreach (TVideoCaptureTrackMetadataCore m in p.metaData.VideoCaptureTrackMetadataCore)
                    if ((m.TimestampMs = Math.Max(0, m.TimestampMs + (long)(dPartStartSecs * 1000))) < dLengthSecs * 1000) placements.Add(m);
                dPartStartSecs += p.describedLength;
            }
            placements = placements.GroupBy(m => new { m.TrackIndex, m.TimestampMs }).Select(g => g.Last()).ToList();
            WriteMediaDescription(sDstFilename, cut(p => p.describedLength), tracks, placements, parts[0].metaData, parts[0].HasOverlay);
            return true;
        }

        static double Double(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>Records a track's role in the recording's metadata; a file with any role is a recording.</summary>
        void Role(string role, int index)
        {
            if (role == "webcam") metaData.WebCamTrackIds = metaData.WebCamTrackIds.Concat(new[] { index }).ToArray();
            else if (role == "mic") metaData.AudioMicTrackId = index;
            else if (role == "system") metaData.AudioPCSoundsTrackId = index;
            if (role != "") metaData.CanUse = true;
        }
    }
}
