// Stand-in for FBTypesCore, the shared types of the maker's native video engine: graphics manager,
// capture and encoder kinds, encoder lists and parameters, export parameters, global errors, MP4 tools, state serializer.
// Plain data; encoders are listed as one software encoder each, no device is probed; the MP4 tools join and cut the
// stand-in's media descriptions.
using System;
using System.Linq;
using System.Windows.Media.Imaging;

namespace FBTypesCore
{
    public enum TFBGraphicsManagerTypeCore { AUTO, None, TFBGMUseGDI, TFBGMUseD3D, FBGraphicsManagerType_Direct3D10, DX11, d2d1Engine }

    public enum TFBCaptureModeCore { Disabled, FBCaptureMode_GDI, FBCaptureMode_DupAPI, DDAPIAndWinAPI }

    public enum TFBVideoEncoderTypeCore { notInited, CPU, D3DAcceleration, NvidiaNvenc, FBVideoEncoder_FFMPEG, MPEG4Part2, FBVideoEncoder_BadArgument, FBVideoEncoder_x264 }

    public enum TFBVideoAudioExportTypeCore { expfile_MP4, TFBVideoAudioExportTypeAAC, TFBVideoAudioExportTypeGif, FFMPEG_MUXER, FBVideoAudioExport_MP3, FBVideoAudioExport_FBR, expfile_AVI, expfile_MKV, expfile_WMV }

    public enum TFFMPEGMuxerCore { eMATROSKA_MUXER = 1, eMP4_MUXER = 2, eWEBM_MUXER = 4, eAVI_MUXER, eMP3_MUXER, eAAC_MUXER } // 004 ExportParams casts its format (MKV 1, MP4 2, Webm 4) to the muxer

    public enum TFBBitrateQualityModeCore { Bitrate, Quality, FBBitrateQualityMode_UnconstrainedVBR }

    public enum TFBGlobalErrorCore { fbgeExclusive, CaptureError, FBGlobalErrorCoreAccessDenied, FBGlobalErrorCoreFileNotFound, FBGlobalErrorCorePathNotFound, FBGlobalErrorCoreWin32 }

    public class TVideoEncoderInfoCore
    {
        public string sName;
        public bool bHardware;
        public TFBVideoEncoderTypeCore FBVideoEncoderType;
        public bool IsH264() { return sName.Contains("264"); }
        public bool IsH265() { return sName.Contains("265") || sName.Contains("hevc"); }
        public bool IsVP8() { return sName.Contains("vp8"); }
        public bool IsVP9() { return sName.Contains("vp9"); }
        public override string ToString() { return sName; }
    }

    public class TAudioEncoderInfoCore
    {
        public string sName;
        public override string ToString() { return sName; }
    }

    public class TFBVideoEncoderParametersCore
    {
        public TVideoEncoderInfoCore EncoderInfo;
        public int i32VideoWidth;
        public int i32VideoHeight;
        public Tuple<long, long> tFPS = new Tuple<long, long>(30, 1);
        public TFBBitrateQualityModeCore VideoBitrateQualityMode;
        public int i32VideoBitrateKbps;
        public int i32QualityLevel_min_1_max_100;
        public int i32GOPSize;
        public int i32BFramesNum;
        public int i32RefFramesNum;
        public bool bEnableCabac;
        public bool bLowLatency;
        public System.Collections.Generic.Dictionary<string, object> ExtendedParameters = new System.Collections.Generic.Dictionary<string, object>();

        public const string key_x264exe_path_core = "x264exe_path";

        /// <summary>The encoder of that type and name, else one of the same hardware kind, else the first (x264 exe encoders only when that exe exists).</summary>
        public static TVideoEncoderInfoCore GetPreferredH264EncoderFromArray(TVideoEncoderInfoCore[] aEncoders, TFBVideoEncoderTypeCore EncoderType, string sEncoderName, bool bHardware, bool bX264ExeExists)
        {
            TVideoEncoderInfoCore[] usable = aEncoders.Where(e => e.IsH264()).ToArray();
            return usable.FirstOrDefault(e => e.FBVideoEncoderType == EncoderType && e.sName == sEncoderName)
                ?? usable.FirstOrDefault(e => e.bHardware == bHardware) ?? usable.FirstOrDefault();
        }

        public static TVideoEncoderInfoCore[] EnumerateH264Encoders(bool bOnlyAvailable)
        {
            return new[] { new TVideoEncoderInfoCore { sName = "h264", FBVideoEncoderType = TFBVideoEncoderTypeCore.CPU } };
        }

        public static TVideoEncoderInfoCore[] EnumerateFFMPEGEncoders(bool bOnlyAvailable)
        {
            return new[] { new TVideoEncoderInfoCore { sName = "libx264", FBVideoEncoderType = TFBVideoEncoderTypeCore.FBVideoEncoder_FFMPEG } };
        }
    }

    public class TFBAudioEncoderParametersCore
    {
        public TAudioEncoderInfoCore EncoderInfo;
        public int i32AudioBitrateKbps;

        public static TAudioEncoderInfoCore[] EnumerateAACEncoders()
        {
            return new[] { new TAudioEncoderInfoCore { sName = "aac" } };
        }

        public static TAudioEncoderInfoCore[] EnumerateFFMPEGEncoders()
        {
            return new[] { new TAudioEncoderInfoCore { sName = "aac" }, new TAudioEncoderInfoCore { sName = "libmp3lame" } };
        }

        public static TAudioEncoderInfoCore[] EnumerateMP3Encoders()
        {
            return new[] { new TAudioEncoderInfoCore { sName = "libmp3lame" } };
        }
    }

    public class TFBVideoAudioExportParametersCore
    {
        public TFBVideoAudioExportTypeCore FBVideoAudioExportType;
        public TFFMPEGMuxerCore FFMPEGMuxer;
        public int i32VideoTracks;
        public int i32AudioTracks;
        public TFBVideoEncoderParametersCore[] FBVideoEncoderParameters;
        public TFBAudioEncoderParametersCore[] FBAudioEncoderParameters;
        public object OverlayBitmap; // the watermark (a BitmapSource); typed object so the class loads where WPF is absent (tests under Mono)
        public int i32OverlayLeft;
        public int i32OverlayTop;
        public int i32OverlayRight;
        public int i32OverlayBottom;
    }

    /// <summary>
    /// The engine's global data: errors raised since the last reset (the stand-in raises none) and the
    /// images shared with the renderer, kept by id.
    /// </summary>
    public class TFBGlobalDataCore
    {
        readonly System.Collections.Generic.Dictionary<int, BitmapSource> images = new System.Collections.Generic.Dictionary<int, BitmapSource>();
        int lastImageId;

        public bool DebugParametersViewerEnabled { get; set; }
        public void ResetGlobalErrors() { }
        public TFBGlobalErrorCore[] GetGlobalErrors() { return new TFBGlobalErrorCore[0]; }
        public int AddImage(BitmapSource pImage) { images[++lastImageId] = pImage; return lastImageId; }
        public bool ReplaceImage(int iId, BitmapSource pImage) { if (!images.ContainsKey(iId)) return false; images[iId] = pImage; return true; }
        public bool RemoveImage(int iId) { return images.Remove(iId); }
    }
}

namespace FBTypesCore
{
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    public delegate bool TMP4ToolsProgressorCallback(long i64Current, long i64Total);

    public class TMP4RecoverResultCore
    {
        public uint ui32VideoSamplesRecovered;
        public uint ui32AudioSamplesRecovered;
    }

    /// <summary>MP4 file tools. The stand-in does not parse MP4: outputs are written from the given inputs.</summary>
    public static class TFBMP4ToolsCore
    {
        static readonly HashSet<string> unplayable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsMP4VideoPlayable(string sFilename) { return File.Exists(sFilename) && !unplayable.Contains(Path.GetFullPath(sFilename)); }
        public static bool MakeMP4VideoPlayable(string sFilename) { return SetPlayable(sFilename, true); }
        public static bool MakeMP4VideoUnplayable(string sFilename) { return SetPlayable(sFilename, false); }

        static bool SetPlayable(string sFilename, bool bPlayable)
        {
            if (!File.Exists(sFilename)) return false;
            if (bPlayable) unplayable.Remove(Path.GetFullPath(sFilename)); else unplayable.Add(Path.GetFullPath(sFilename));
            return true;
        }

        /// <summary>Sources in the stand-in's media description: the destination describes them joined (lengths summed); other files:
        /// the destination is the first source (the stand-in cannot join MP4 streams).</summary>
        public static bool MergeMP4Files(IList<string> aFilenames, string sDstFilename, int i32Reserved, TMP4ToolsProgressorCallback pProgressor)
        {
            if (aFilenames == null || aFilenames.Count == 0 || !File.Exists(aFilenames[0])) return false;
            if (!WriteJoinedDescription(aFilenames, sDstFilename, 0, double.MaxValue)) File.Copy(aFilenames[0], sDstFilename, true);
            pProgressor?.Invoke(aFilenames.Count, aFilenames.Count);
            return true;
        }

        /// <summary>The media-information stand-in (in FBEditorCore, which references this assembly, so it is called by name) writes the
        /// description of the sources joined and cut; false when a source is not such a description.</summary>
        internal static bool WriteJoinedDescription(IList<string> aSources, string sDstFilename, double dFromSecs, double dLengthSecs)
        {
            MethodInfo m = Type.GetType("FBMediaInfoCore.TFBMediaInformationCore, FBEditorCore")?.GetMethod("WriteJoinedDescription", BindingFlags.NonPublic | BindingFlags.Static);
            return m != null && (bool)m.Invoke(null, new object[] { aSources, sDstFilename, dFromSecs, dLengthSecs });
        }

        public static bool ExtractAudioTrackWithFFMPEG(string sSrcFilename, int i32TrackSequenceId, long i64StartMs, long i64LengthMs, string sDstFilename, TMP4ToolsProgressorCallback pProgressor)
        {
            if (!File.Exists(sSrcFilename)) return false;
            File.Copy(sSrcFilename, sDstFilename, true);
            pProgressor?.Invoke(i64LengthMs, i64LengthMs);
            return true;
        }
    }

    /// <summary>Recovers an unfinished MP4: the stand-in copies it and reports no recovered samples.</summary>
    public static class TFBMP4RecoverCore
    {
        public static TMP4RecoverResultCore Recover(string sSrcFilename, string sDstFilename, bool bReserved, TMP4ToolsProgressorCallback pProgressor)
        {
            TMP4RecoverResultCore result = new TMP4RecoverResultCore();
            if (File.Exists(sSrcFilename)) File.Copy(sSrcFilename, sDstFilename, true);
            return result;
        }
    }

    /// <summary>Cuts a clip out of an MP4 without re-encoding: a source in the stand-in's media description gives the description of
    /// the clip; another file is copied whole.</summary>
    public static class TFBRawMP4ClipExporterCore
    {
        public static bool Trim(string sSrcFilename, string sDstFilename, double dFromSecs, double dDurationSecs, TMP4ToolsProgressorCallback pProgressor)
        {
            if (!File.Exists(sSrcFilename)) return false;
            if (!TFBMP4ToolsCore.WriteJoinedDescription(new[] { sSrcFilename }, sDstFilename, dFromSecs, dDurationSecs)) File.Copy(sSrcFilename, sDstFilename, true);
            pProgressor?.Invoke(1, 1);
            return true;
        }
    }

    /// <summary>
    /// Writes named values and named children into one block of bytes (the engine's state format).
    /// </summary>
    public class TFBSerializerCore
    {
        internal readonly Dictionary<string, object> members = new Dictionary<string, object>();

        public void Init(int i32InitialSize) { members.Clear(); }
        public bool WriteInt(string sName, int iValue) { members[sName] = iValue; return true; }
        public bool WriteLong(string sName, long iValue) { members[sName] = iValue; return true; }
        public bool WriteString(string sName, string sValue) { members[sName] = sValue ?? ""; return true; }
        public TFBSerializerCore AddChild(string sName) { TFBSerializerCore child = new TFBSerializerCore(); members[sName] = child; return child; }
        public bool SaveChild() { return true; }

        public byte[] AsBytes()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                Write(w);
                return ms.ToArray();
            }
        }

        void Write(BinaryWriter w)
        {
            w.Write(members.Count);
            foreach (KeyValuePair<string, object> kv in members)
            {
                w.Write(kv.Key);
                switch (kv.Value)
                {
                    case int i: w.Write((byte)0); w.Write(i); break;
                    case long l: w.Write((byte)1); w.Write(l); break;
                    case string s: w.Write((byte)2); w.Write(s); break;
                    case TFBSerializerCore c: w.Write((byte)4); c.Write(w); break;
                }
            }
        }
    }

    /// <summary>Reads back what TFBSerializerCore wrote.</summary>
    public class TFBDeserializerCore
    {
        Dictionary<string, object> members = new Dictionary<string, object>();

        public bool Init(byte[] aData)
        {
            if (aData == null) return false;
            try
            {
                using (BinaryReader r = new BinaryReader(new MemoryStream(aData)))
                    members = Read(r);
                return true;
            }
            catch (Exception) { return false; }
        }

        static Dictionary<string, object> Read(BinaryReader r)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string k = r.ReadString();
                switch (r.ReadByte())
                {
                    case 0: d[k] = r.ReadInt32(); break;
                    case 1: d[k] = r.ReadInt64(); break;
                    case 2: d[k] = r.ReadString(); break;
                    default: d[k] = new TFBDeserializerCore { members = Read(r) }; break;
                }
            }
            return d;
        }

        public void CreateMembersMap() { }
        public bool Exists(string sName) { return members.ContainsKey(sName); }
        public TFBDeserializerCore GetChild(string sName) { return members.TryGetValue(sName, out object o) ? o as TFBDeserializerCore : null; }
        public bool ReadInt(string sName, ref int iValue) { if (!(members.TryGetValue(sName, out object o) && o is int v)) return false; iValue = v; return true; }
        public bool ReadLong(string sName, ref long iValue) { if (!(members.TryGetValue(sName, out object o) && o is long v)) return false; iValue = v; return true; }
        public bool ReadString(string sName, ref string sValue) { if (!(members.TryGetValue(sName, out object o) && o is string v)) return false; sValue = v; return true; }
    }
}
