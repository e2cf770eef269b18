// Stand-in for the device descriptions of the maker's capture engine (FBRecorderCore). Displays are the
// real screens; the webcam list is one stand-in webcam (no capture: its preview and track are blank).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace FBRecorderCore
{
    public class TDisplayAdapterOutputCore
    {
        public string sName;
        public string sFriendlyName;
        public bool bPrimary;

        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }
        public int Width { get { return Right - Left; } }
        public int Height { get { return Bottom - Top; } }

        public Int32Rect AsInt32Rect { get { return new Int32Rect(Left, Top, Width, Height); } }

        public override string ToString()
        {
            return sFriendlyName;
        }
    }

    public class TFBAudioDeviceDescriptionCore
    {
        public TFBAudioDeviceTypeCore FBAudioDeviceType;
        public string sDeviceId;
        public bool bDefault;
        public int i32AudioEndpointVolumeLevelPercents = 100;
        public List<TFBAudioFilterParametersCore> listFBAudioFilterParametersCore = new List<TFBAudioFilterParametersCore>();

        /// <summary>A copy with its own filter list, so filters added to it leave the enumerated device unchanged.</summary>
        public TFBAudioDeviceDescriptionCore Clone()
        {
            var copy = (TFBAudioDeviceDescriptionCore)MemberwiseClone();
            copy.listFBAudioFilterParametersCore = new List<TFBAudioFilterParametersCore>(listFBAudioFilterParametersCore);
            return copy;
        }

        public override string ToString()
        {
            return sDeviceId;
        }
    }

    public class TFBVideoCaptureDeviceFormatDescriptionCore
    {
        public int Width;
        public int Height;
        public string MF_MT_AM_FORMAT_TYPE;
        public string MF_MT_SUBTYPE;
        public string ImageType;
        public Tuple<long, long> MF_MT_FRAME_RATE;

        public int GetAMFormatOrder() { return 0; }
        public int GetSubtypeOrder() { return 0; }
        public int GetFPSOrder() { return 0; }

        public override string ToString()
        {
            return string.Format("{0}x{1} {2}", Width, Height, MF_MT_SUBTYPE);
        }
    }

    public class TFBVideoCaptureDeviceDescriptionCore
    {
        public string SymbolicName;
        public string FriendlyName;
        public TVideoCaptureProviderCore Provider;
        /// <summary>Formats per stream.</summary>
        public List<TFBVideoCaptureDeviceFormatDescriptionCore[]> Streams = new List<TFBVideoCaptureDeviceFormatDescriptionCore[]>();

        /// <summary>One stand-in webcam: one stream in 640x480 and 1280x720 at 30 frames per second.</summary>
        public static List<TFBVideoCaptureDeviceDescriptionCore> EnumerateVideoCaptureDevices()
        {
            var webcam = new TFBVideoCaptureDeviceDescriptionCore { SymbolicName = "stand-in-webcam", FriendlyName = "Stand-in webcam", Provider = TVideoCaptureProviderCore.XImageSource_ND };
            webcam.Streams.Add(new[]
            {
                new TFBVideoCaptureDeviceFormatDescriptionCore { Width = 640, Height = 480, MF_MT_SUBTYPE = "NV12", MF_MT_FRAME_RATE = new Tuple<long, long>(30, 1) },
                new TFBVideoCaptureDeviceFormatDescriptionCore { Width = 1280, Height = 720, MF_MT_SUBTYPE = "NV12", MF_MT_FRAME_RATE = new Tuple<long, long>(30, 1) }
            });
            return new List<TFBVideoCaptureDeviceDescriptionCore> { webcam };
        }

        public int StreamsCount { get { return Streams.Count; } }

        public TFBVideoCaptureDeviceFormatDescriptionCore[] EnumerateFormats(int i32StreamIndex) { return Streams[i32StreamIndex]; }
        public int FormatsCount(int i32StreamIndex) { return Streams[i32StreamIndex].Length; }
        public string FormatString(int i32StreamIndex, int i32FormatIndex) { return Streams[i32StreamIndex][i32FormatIndex].ToString(); }
        public int FormatWidth(int i32StreamIndex, int i32FormatIndex) { return Streams[i32StreamIndex][i32FormatIndex].Width; }
        public int FormatHeight(int i32StreamIndex, int i32FormatIndex) { return Streams[i32StreamIndex][i32FormatIndex].Height; }

        public override string ToString()
        {
            return FriendlyName;
        }
    }

    /// <summary>A webcam chosen for a recording or a preview: device, stream, format and its filters.</summary>
    public class TFBRecorderVideoCaptureDevice
    {
        public TFBVideoCaptureDeviceDescriptionCore pFBVideoCaptureDeviceDescriptionCore;
        public int i32StreamIndex;
        public int i32FormatIndex;
        public bool bLowLatency;
        public Tuple<long, long> rDesiredFPS;
        public int i32DrawAtX;
        public int i32DrawAtY;
        public int i32ScreenVideoTrackIndexToDrawOn;
        public List<TFBVideoFilterParametersCore> listFBVideoFilterParametersCore = new List<TFBVideoFilterParametersCore>();

        public TFBRecorderVideoCaptureDevice(TFBVideoCaptureDeviceDescriptionCore pFBVideoCaptureDeviceDescriptionCore, int i32StreamIndex, int i32FormatIndex, bool bLowLatency)
        {
            this.pFBVideoCaptureDeviceDescriptionCore = pFBVideoCaptureDeviceDescriptionCore;
            this.i32StreamIndex = i32StreamIndex;
            this.i32FormatIndex = i32FormatIndex;
            this.bLowLatency = bLowLatency;
        }
    }
}
