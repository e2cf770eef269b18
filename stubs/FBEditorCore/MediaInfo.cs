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
        public bool bIsWebCam, bIsWebCamMask, bIsScreenUnderWebCam, bIsScreenUnderWebCamInfo, bIsAreaUnderMouseCursor, bIsAreaUnderMouseCursorInfo;
        internal bool bIsMousePointer;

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

    /// <summary>The recorder's metadata stored in a recording; files the stand-in reads carry none.</summary>
    public class TFBMetaData
    {
        public bool CanUse { get { return false; } }
        public int[] WebCamTrackIds = new int[0];
        public int ScreenUnderWebCamTrackId = -1, AreaUnderMouseCursorTrackId = -1, AudioMicTrackId = -1, AudioPCSoundsTrackId = -1;
        public bool EditorHighlightMouseCursor, EditorShowMouseCursorClicks;
        public uint EditorHighlightMouseCursorColor, EditorShowMouseCursorClicksColor;
        public TVideoCaptureTrackMetadataCore[] VideoCaptureTrackMetadataCore = new TVideoCaptureTrackMetadataCore[0];
        public bool[] CustomBool = new bool[0];
        public bool GetCustomMovieDataBool(int i32Index, ref bool bValue) { return false; }
    }

    public class TFBMediaInformationCore : IDisposable
    {
        const string DescriptionHeader = "FBEditorCore stand-in media";

        public bool CanUse { get; private set; }
        public TMediaTrackInfoCore[] VideoTracks { get; private set; } = new TMediaTrackInfoCore[0];
        public TMediaTrackInfoCore[] AudioTracks { get; private set; } = new TMediaTrackInfoCore[0];
        public bool IsScreenRecording() { return false; }
        public TFBMetaData GetFBMetaData() { return new TFBMetaData(); }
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

        /// <summary>Writes a media file as the stand-in's exporter does: a description of what it holds.</summary>
        public static void WriteMediaDescription(string sFilename, double dLengthSecs, int i32Width, int i32Height, Tuple<long, long> tFPS, int i32AudioSampleRate)
        {
            File.WriteAllLines(sFilename, new[]
            {
                DescriptionHeader,
                string.Format(CultureInfo.InvariantCulture, "length={0:R}", dLengthSecs),
                string.Format(CultureInfo.InvariantCulture, "video={0}x{1}@{2}/{3}", i32Width, i32Height, tFPS.Item1, tFPS.Item2),
                string.Format(CultureInfo.InvariantCulture, "audio={0}", i32AudioSampleRate)
            });
        }

        bool ReadDescription(string sFilename)
        {
            try
            {
                using (StreamReader r = new StreamReader(sFilename))
                {
                    if (r.ReadLine() != DescriptionHeader) return false;
                    Dictionary<string, string> d = new Dictionary<string, string>();
                    for (string line; (line = r.ReadLine()) != null;) { int i = line.IndexOf('='); if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1); }
                    double secs = double.Parse(d["length"], CultureInfo.InvariantCulture);
                    string[] v = d["video"].Split('x', '@', '/');
                    int w = int.Parse(v[0]), h = int.Parse(v[1]), rate = int.Parse(d["audio"]);
                    if (w > 0) VideoTracks = new[] { VideoTrack(0, secs, w, h, new Tuple<long, long>(long.Parse(v[2]), long.Parse(v[3])), false) };
                    if (rate > 0) AudioTracks = new[] { AudioTrack(VideoTracks.Length, secs, rate) };
                    CanUse = true;
                    return true;
                }
            }
            catch (Exception) { return false; }
        }
    }
}
