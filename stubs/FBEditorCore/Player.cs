// Stand-in for the editor core object, player, exporter, audio player and refresh context of the
// maker's native video engine (FBEditorCore). The player keeps a position and moves it in real time
// while playing, reporting each frame; frames are blank. The exporter writes its output file from
// what it was given (saying whether an overlay was drawn). Nothing is decoded or rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using FBMediaInfoCore;
using FBTypesCore;

namespace FBEditorCore
{
    public delegate bool TThumbnailProgressorEvent(long i64Current, long i64Total, long i64ThumbnailTimestampSceneAudioSample, long i64ThumbnailPosition, int i32ThumbnailSize);
    public delegate void TAudioPlayerProgressorEvent(double dPlaybackTimeSecs, bool bEOF);
    public delegate void TNewFrameReady(TVideoPacketManaged pVideoPacket);
    public delegate void TFrameDisplayedEvent(long i64AudioSampleIndex);
    public delegate void TEndOfPlayEvent();
    public delegate void TRecreateVideoAudioPlayerEvent();

    public class TFBEditorCore : IDisposable
    {
        const string StateMagic = "FBEditorCoreState";
        static bool useSurfacePool;
        TMediaReaderProviderCore mediaReaderProvider;

        public TFBEditorCore(TFBGraphicsManagerTypeCore GraphicsManagerType, IntPtr hwnd) { }

        public TFBProjectCore Project { get; private set; }
        public TProgressorEvent OnProgressEvent { get; set; }
        public bool CanUse() { return true; }
        public void Dispose() { CloseProject(); }
        public void CloseProject() { Project = null; }
        public void SetMediaReaderProvider(TMediaReaderProviderCore provider) { mediaReaderProvider = provider; }
        public void SetGMUseSurfacePool(bool bValue) { useSurfacePool = bValue; }
        public bool GetGMUseSurfacePool() { return useSurfacePool; }
        public static void GenerateException() { throw new SEHException("Generated exception"); }

        /// <summary>Every media file the project's objects use, relative to the project folder.</summary>
        public string[] FilenamesRelative { get { return Project == null ? new string[0] : Project.TopScene.Objects.SelectMany(o => o.Files).Distinct().ToArray(); } }

        /// <summary>A project sized after the media file's first video track, holding that file.</summary>
        public bool CreateProject(string sProjectFolder, string sMediaFilenameRelative)
        {
            TMediaTrackInfoCore video = null;
            if (sMediaFilenameRelative != null)
            {
                TFBMediaInformationCore info = TFBMediaInformationCore.ReadMediaInformation(Path.Combine(sProjectFolder, sMediaFilenameRelative), mediaReaderProvider, null);
                if (info == null || !info.CanUse) return false;
                video = info.VideoTracks.FirstOrDefault();
            }
            Project = new TFBProjectCore(sProjectFolder, video?.Video.i32Width > 0 ? video.Video.i32Width : 1280, video?.Video.i32Height > 0 ? video.Video.i32Height : 720,
                video?.Video.tFPS ?? new Tuple<long, long>(30, 1), 48000);
            TFBMovieObjectCore[] objects = null;
            return sMediaFilenameRelative == null || Project.TopScene.InsertMediaFile(0, sMediaFilenameRelative, ref objects);
        }

        public bool CreateEmptyProject(string sProjectFolder, int i32Width, int i32Height, Tuple<long, long> tFPS, long i64FrameDurationMs, int i32AudioChannels, int i32AudioSampleRate)
        {
            if (i32Width <= 0 || i32Height <= 0 || i32AudioSampleRate <= 0) return false;
            Project = new TFBProjectCore(sProjectFolder, i32Width, i32Height, tFPS, i32AudioSampleRate);
            return true;
        }

        /// <summary>A project sized after the external video, showing it; the video stays where it is.</summary>
        public bool CreateProjectForExternalVideoFile(string sProjectFolder, string sVideoFilename)
        {
            return CreateProject(sProjectFolder, Path.GetFullPath(sVideoFilename));
        }

        /// <summary>Writes the project (sizes, duration, scene) and the caller's data to the state file.</summary>
        public bool SaveState(string sStateFilename, Stream pCustomData = null)
        {
            if (Project == null) return false;
            byte[] custom = new byte[0];
            if (pCustomData != null) { pCustomData.Position = 0; custom = new BinaryReader(pCustomData).ReadBytes((int)pCustomData.Length); }
            using (BinaryWriter w = new BinaryWriter(File.Create(sStateFilename)))
            {
                w.Write(StateMagic);
                w.Write(custom.Length); w.Write(custom);
                w.Write(Project.Width); w.Write(Project.Height); w.Write(Project.FPS.Item1); w.Write(Project.FPS.Item2);
                w.Write(Project.AudioSampleRate); w.Write(Project.AudioSamplesNumber);
                byte[] scene = Project.TopScene.SaveState();
                w.Write(scene.Length); w.Write(scene);
            }
            return true;
        }

        /// <summary>Reads the length of the caller's data saved in the state file, and the data into the stream.</summary>
        public static bool GetStateInfo(string sStateFilename, Stream pCustomData, out int i32CustomDataLength)
        {
            i32CustomDataLength = 0;
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(sStateFilename)))
                {
                    if (r.ReadString() != StateMagic) return false;
                    byte[] custom = r.ReadBytes(i32CustomDataLength = r.ReadInt32());
                    if (pCustomData != null) { pCustomData.SetLength(0); pCustomData.Write(custom, 0, custom.Length); pCustomData.Position = 0; }
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        public bool LoadState(string sProjectFolder, string sStateFilename, Stream pCustomData = null)
        {
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(sStateFilename)))
                {
                    if (r.ReadString() != StateMagic) return false;
                    byte[] custom = r.ReadBytes(r.ReadInt32());
                    int w = r.ReadInt32(), h = r.ReadInt32();
                    Tuple<long, long> fps = new Tuple<long, long>(r.ReadInt64(), r.ReadInt64());
                    TFBProjectCore project = new TFBProjectCore(sProjectFolder, w, h, fps, r.ReadInt32());
                    project.AudioSamplesNumber = r.ReadInt64();
                    if (!project.TopScene.LoadState(r.ReadBytes(r.ReadInt32()))) return false;
                    if (pCustomData != null) { pCustomData.SetLength(0); pCustomData.Write(custom, 0, custom.Length); pCustomData.Position = 0; }
                    Project = project;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Checks that the script text is there; the stand-in has no script compiler, the bytecode is the text.</summary>
        public bool CompileAnimationScript(string sCode, ref int iErrorLine, ref int iErrorColumn, ref byte[] aByteCode, ref string sDisassembled, ref string sError)
        {
            if (string.IsNullOrWhiteSpace(sCode)) { iErrorLine = 1; iErrorColumn = 1; sError = "Empty script"; return false; }
            aByteCode = System.Text.Encoding.UTF8.GetBytes(sCode);
            sDisassembled = sCode;
            sError = "";
            return true;
        }

        /// <summary>Writes the MP4 as a media description (the stand-in does not transcode): a video track and the PNG track
        /// after it, both of the GIF's size and length; a frame delay of 0 plays as 100 ms, as browsers do.</summary>
        public static bool ConvertGifToMp4WithPngTrack(string sGifFilename, string sMp4Filename, TProgressorEvent pProgressor, int i32FPS)
        {
            TMediaTrackInfoCore gif = TFBMediaInformationCore.ReadMediaInformation(sGifFilename, TMediaReaderProviderCore.TMediaReaderProviderBest)?.VideoTracks.FirstOrDefault();
            if (gif == null) return false;
            double secs;
            using (FileStream fs = File.OpenRead(sGifFilename))
                secs = new GifBitmapDecoder(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames.Select(f => f.Metadata as BitmapMetadata)
                    .Sum(m => m != null && m.ContainsQuery("/grctlext/Delay") && Convert.ToInt32(m.GetQuery("/grctlext/Delay")) > 0 ? Convert.ToInt32(m.GetQuery("/grctlext/Delay")) / 100.0 : 0.1);
            TMediaDescriptionTrackCore track = new TMediaDescriptionTrackCore { Width = gif.Video.i32Width, Height = gif.Video.i32Height, FPS = new Tuple<long, long>(Math.Max(1, i32FPS), 1) };
            TFBMediaInformationCore.WriteMediaDescription(sMp4Filename, secs, new[] { track, track });
            pProgressor?.Invoke(1, 1);
            return true;
        }
    }

    /// <summary>A decoded frame handed to a WPF player window; the stand-in's frames are blank.</summary>
    public class TVideoPacketManaged : IDisposable
    {
        public TVideoPacketManaged(int i32Width, int i32Height) { Width = i32Width; Height = i32Height; }
        public int Width { get; }
        public int Height { get; }
        public void Dispose() { }
    }

    /// <summary>What the last refresh drew: per object images and static mouse-pointer data.</summary>
    public class TVideoRefreshContextCore
    {
        internal Dictionary<int, BitmapSource> Images = new Dictionary<int, BitmapSource>();
        internal TFBSceneCore Scene;

        public WriteableBitmap GetVisualObjectImage(int iObjectId)
        {
            if (Images.TryGetValue(iObjectId, out BitmapSource bmp)) return new WriteableBitmap(bmp);
            TFBMovieObjectCore o = Scene?.GetMovieObjectById(iObjectId);
            return o == null ? null : new WriteableBitmap(TFBSceneCore.BlankImage(o.Width, o.Height));
        }

        public byte[] GetStaticMousePointerData(int iObjectId) { return Scene?.GetStaticMousePointerData(iObjectId); }
        public void Reset() { Images.Clear(); Scene = null; }
    }

    public class TFBVideoAudioPlayerCore : IDisposable
    {
        readonly TFBSceneCore scene;
        Timer timer;
        DateTime playStart;
        long playFrom;
        TNewFrameReady wpfCallback;
        bool keepLastFrame;

        public TFBVideoAudioPlayerCore(TFBSceneCore pScene, string sReserved) { scene = pScene; }

        public TFrameDisplayedEvent OnFrameDisplayed { get; set; }
        public TEndOfPlayEvent OnEndOfPlay { get; set; }
        public TRecreateVideoAudioPlayerEvent OnRecreateVideoAudioPlayerEvent { get; set; }
        public long CurrentAudioSample { get; private set; }
        public bool IsPlaying { get { return timer != null; } }
        public double MasterVolume { get; set; } = 1.0;
        public Tuple<long, long> PlaySpeedFactor { get; set; } = new Tuple<long, long>(1, 1);
        public bool CanUse() { return scene != null; }
        public bool MustBeRecreated() { return false; }
        public void Dispose() { Stop(); }

        /// <summary>Moves the position in real time (times the speed factor), one frame at a time, up to the end of the scene.</summary>
        public bool Play()
        {
            if (IsPlaying) return true;
            playStart = DateTime.UtcNow;
            playFrom = CurrentAudioSample;
            double fps = scene.FPS.Item1 / (double)Math.Max(1, scene.FPS.Item2);
            timer = new Timer(_ => Tick(), null, 0, (int)Math.Max(1, 1000 / Math.Max(1, fps)));
            return true;
        }

        void Tick()
        {
            long pos = playFrom + (long)((DateTime.UtcNow - playStart).TotalSeconds * PlaySpeedFactor.Item1 / PlaySpeedFactor.Item2 * scene.AudioSampleRate);
            bool end = pos >= scene.AudioSamplesNumber;
            CurrentAudioSample = Math.Min(pos, Math.Max(0, scene.AudioSamplesNumber));
            Present();
            OnFrameDisplayed?.Invoke(CurrentAudioSample);
            if (end) { Stop(); OnEndOfPlay?.Invoke(); }
        }

        public bool Stop()
        {
            Timer t = Interlocked.Exchange(ref timer, null);
            t?.Dispose();
            return true;
        }

        public bool SeekAudioSample(long i64AudioSample, TVideoRefreshContextCore pVideoRefreshContextCore = null, bool bDisableRedraw = false)
        {
            if (i64AudioSample < 0) return false;
            CurrentAudioSample = i64AudioSample;
            playFrom = i64AudioSample;
            playStart = DateTime.UtcNow;
            if (pVideoRefreshContextCore != null) pVideoRefreshContextCore.Scene = scene;
            if (!bDisableRedraw) Present();
            return true;
        }

        public bool Refresh() { Present(); return true; }

        public TVideoRefreshContextCore RefreshWithContext(TVideoRefreshContextCore pVideoRefreshContextCore, bool bDisableRedraw = false)
        {
            if (pVideoRefreshContextCore == null) pVideoRefreshContextCore = new TVideoRefreshContextCore();
            pVideoRefreshContextCore.Scene = scene;
            if (!bDisableRedraw) Present();
            return pVideoRefreshContextCore;
        }

        public bool UpdateScene() { Present(); return true; }
        public bool IsRefreshContextValid(TVideoRefreshContextCore pVideoRefreshContextCore) { return pVideoRefreshContextCore != null && (pVideoRefreshContextCore.Scene == null || pVideoRefreshContextCore.Scene == scene); }

        void Present() { wpfCallback?.Invoke(new TVideoPacketManaged(scene.Width, scene.Height)); }

        public void SetWPFPlayerWindowCallback(TNewFrameReady pCallback) { wpfCallback = pCallback; }

        /// <summary>Fills the caller's buffer with the (blank) frame.</summary>
        public bool GetDataForWPFPlayerWindow(TVideoPacketManaged pPacket, IntPtr pBuffer, int i32Stride, int i32Width, int i32Height)
        {
            if (pPacket == null || pBuffer == IntPtr.Zero) return false;
            byte[] row = new byte[Math.Min(i32Stride, i32Width * 4)];
            for (int y = 0; y < i32Height; y++) Marshal.Copy(row, 0, pBuffer + y * i32Stride, row.Length);
            return true;
        }

        /// <summary>No Direct3D surface: the caller gets none and keeps its last image.</summary>
        public IntPtr GetD3D9SurfacePtr(ref System.Drawing.Size size, ref ulong ullDrawTime)
        {
            size = new System.Drawing.Size(scene.Width, scene.Height);
            return IntPtr.Zero;
        }

        public void SetPlayerWindow(IntPtr hwnd, Int32Rect? srcRect, Int32Rect? dstRect) { }
        public void SetKeepLastPresentedFrameForSetPlayerWindow(bool bKeep) { keepLastFrame = bKeep; }
        public BitmapSource GetLastPresentedFrameForSetPlayerWindow() { return keepLastFrame ? TFBSceneCore.BlankImage(scene.Width, scene.Height) : null; }
    }

    /// <summary>Writes the export's output file from the export parameters and the scene range.</summary>
    public class TFBVideoAudioExporterCore : IDisposable
    {
        readonly TFBSceneCore scene;

        public TFBVideoAudioExporterCore(TFBSceneCore pScene) { scene = pScene; }
        public void Dispose() { }

        public bool Export(long i64StartSceneAudioSample, long i64LengthSceneAudioSamples, string sFilename, TFBVideoAudioExportParametersCore pParameters, TProgressorEvent pProgressor)
        {
            if (scene == null || pParameters == null || i64LengthSceneAudioSamples <= 0 || string.IsNullOrEmpty(sFilename)) return false;
            TFBVideoEncoderParametersCore v = pParameters.i32VideoTracks > 0 ? pParameters.FBVideoEncoderParameters?[0] : null;
            if (pProgressor != null && !pProgressor(0, i64LengthSceneAudioSamples)) return false;
            TFBMediaInformationCore.WriteMediaDescription(sFilename, (double)i64LengthSceneAudioSamples / scene.AudioSampleRate,
                v == null ? 0 : (v.i32VideoWidth > 0 ? v.i32VideoWidth : scene.Width), v == null ? 0 : (v.i32VideoHeight > 0 ? v.i32VideoHeight : scene.Height),
                v?.tFPS ?? scene.FPS, pParameters.i32AudioTracks > 0 ? scene.AudioSampleRate : 0, pParameters.OverlayBitmap != null);
            pProgressor?.Invoke(i64LengthSceneAudioSamples, i64LengthSceneAudioSamples);
            return true;
        }
    }

    /// <summary>Plays an audio stream on a device; the stand-in has no devices, so it cannot be used.</summary>
    public class TAudioPlayer : IDisposable
    {
        bool started, paused;

        public TAudioPlayer(string sPlaybackDeviceId, string sURL, int i32MaxPacketsInQueue, TAudioPlayerProgressorEvent pProgressor) { }
        public bool CanUse() { return false; }
        public bool Start() { return false; }
        public bool Stop() { started = false; return true; }
        public bool IsStarted() { return started; }
        public bool Pause() { return paused; }
        public void Pause(bool bPause) { paused = bPause; }
        public void Dispose() { Stop(); }
    }
}
