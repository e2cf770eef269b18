// Stand-in for FBv5UtilitiesCore, the maker's reader and exporter for the old .fbr recording
// container. The stand-in does not know that format: an existing file opens, with no tracks or
// objects found in it; each export writes its output file from the item it was given, the first frame a blank bitmap.
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace FBv5UtilitiesCore
{
    public enum TFBRRecordingModeCore { rmVideo, Movie }
    public enum TTransitionTypeCore { CrossFade, FadeBlack }
    public enum TFBRFeatureCore
    {
        eFeatureAlphaComposing, eFeatureFBRMetadata, eFeatureJsonClips, eFeatureJsonFreeze,
        eFeatureJsonMousePointers, eFeatureJsonStatistics, eFeatureJsonTextOutlines, eFeatureJsonTransitions,
        Blur, Button, Crop, MouseCursorHighlight, ObjectFadeInOut, Pause, VideoTransition, ZoomPan
    }

    public class TClipCore
    {
        public long i64StartSampleIndex;
        public long i64StartTimestampIncludingMs;
        public long i64EndTimestampIncludingMs;
        public long i64PosInFile;
        public long i64SizeInFile;
        public int i32Volume;
    }

    public class TVideoTrackCore
    {
        public string Filename, IndexFilename;
        public int Width, Height, DisplayWidth, DisplayHeight, SourceX, SourceY, SourceWidth, SourceHeight, FLVVideoType;
        public long RealVideoFrames, LastVideoFrameTimestampMs;
        public TClipCore[] Clips = new TClipCore[0];
    }

    public class TAudioTrackCore
    {
        public string Filename;
        public int AudioType;
        public TClipCore[] Clips = new TClipCore[0];
    }

    public class TMousePointerCore
    {
        public int FrameNum, X, Y, HotspotX, HotspotY, EventX, EventY, MouseEvent;
        public bool Visible;
    }

    public class TImageCore
    {
        public string Filename;
        public int StartFrame, FramesLength, Depth, DstX, DstY, DstWidth, DstHeight, FadeInMs, FadeOutMs;
    }

    public class TTextBoxCore
    {
        public int StartFrame, FramesLength, Depth, Left, Top, Width, Height, FadeInMs, FadeOutMs;
    }

    public class TBlurCore
    {
        public int StartFrame, FramesLength, Depth, Left, Top, Width, Height;
    }

    public class THighlightCore
    {
        public int StartFrame, FramesLength, Depth, Left, Top, Width, Height, FadeInMs, FadeOutMs;
    }

    public class TTransitionCore
    {
        public TTransitionTypeCore TransitionType;
        public int StartFrame, FramesLength, Left, Top, LeftWidth, LeftHeight, RightWidth, RightHeight;
    }

    public class TFBRContainerCore
    {
        readonly bool exists;

        public TFBRContainerCore(string sFilename, bool bDisplayPlayerWindow)
        {
            Filename = sFilename;
            exists = File.Exists(sFilename);
            if (exists) Modified = File.GetLastWriteTime(sFilename).ToString();
        }

        public string Filename { get; }
        public int FPS { get; } = 30;
        public int FramesCount { get; }
        public int Width { get; }
        public int Height { get; }
        public int PlayWidth { get; }
        public int PlayHeight { get; }
        public TFBRRecordingModeCore RecordingMode { get; }
        public string RecordingArea { get; } = "";
        public string MovieSize { get; } = "";
        public bool SoundRecording { get; }
        public string Modified { get; } = "";

        public bool CanUse() { return exists; }
        public void Destroy() { }
        public bool Play() { return exists; }
        public void Pause() { }
        public void Rewind() { }

        public static TFBRRecordingModeCore GetFBRRecordingMode(string sFilename) { return TFBRRecordingModeCore.rmVideo; }

        /// <summary>The features among the asked ones that the recording lacks: all of them, none is known.</summary>
        public TFBRFeatureCore[] HasFeatures(TFBRFeatureCore[] aFeatures) { return aFeatures.ToArray(); }

        public TVideoTrackCore[] GetMPEG4Tracks() { return new TVideoTrackCore[0]; }
        public TVideoTrackCore[] GetWebCamTracks() { return new TVideoTrackCore[0]; }
        public TAudioTrackCore[] GetAudioTracks() { return new TAudioTrackCore[0]; }
        public TMousePointerCore[] GetMousePointers() { return new TMousePointerCore[0]; }
        public TImageCore[] GetImages() { return new TImageCore[0]; }
        public TTextBoxCore[] GetTextBoxes() { return new TTextBoxCore[0]; }
        public TTextBoxCore[] GetSimpleTextBoxes() { return new TTextBoxCore[0]; }
        public TBlurCore[] GetBlurs() { return new TBlurCore[0]; }
        public THighlightCore[] GetHighlights() { return new THighlightCore[0]; }
        public TTransitionCore[] GetTransitions() { return new TTransitionCore[0]; }

        bool Write(object pItem, string sDstFilename)
        {
            if (!exists || pItem == null) return false;
            File.WriteAllText(sDstFilename, pItem.GetType().Name);
            return true;
        }

        public bool ExportMPEG4TrackAsMP4(TVideoTrackCore pTrack, string sDstFilename) { return Write(pTrack, sDstFilename); }
        public bool ExportWebCamTrackAsFLV(TVideoTrackCore pTrack, string sDstFilename) { return Write(pTrack, sDstFilename); }
        public bool ExportAudioTrackAsMP3(TAudioTrackCore pTrack, string sDstFilename) { return Write(pTrack, sDstFilename); }
        public bool ExportAudioTrackAsWAV(TAudioTrackCore pTrack, string sDstFilename) { return Write(pTrack, sDstFilename); }
        public bool ExportMouseCursors(string sDstFilename) { return Write(this, sDstFilename); }
        /// <summary>A blank bitmap of the container's size.</summary>
        public bool ExportFirstFrameAsBitmap(string sDstFilename)
        {
            if (!exists) return false;
            BmpBitmapEncoder encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(FBEditorCore.TFBSceneCore.BlankImage(Width, Height)));
            using (FileStream fs = File.Create(sDstFilename)) encoder.Save(fs);
            return true;
        }
        public bool ExportImage(TImageCore pImage, string sDstSourceFilename, string sDstFinalFilename) { return Write(pImage, sDstSourceFilename) && Write(pImage, sDstFinalFilename); }
        public bool ExportTextBox(TTextBoxCore pTextBox, string sDstFilename) { return Write(pTextBox, sDstFilename); }
        public bool ExportHighlight(THighlightCore pHighlight, string sDstFilename) { return Write(pHighlight, sDstFilename); }
        public bool ExportTransition(TTransitionCore pTransition, string sDstLeftFilename, string sDstRightFilename) { return Write(pTransition, sDstLeftFilename) && Write(pTransition, sDstRightFilename); }
    }
}
