/*
 * Holds the settings for one audio or video export, builds the export engine's parameters from
 * them, and runs the export over a sample range. The supported audio and video encoders are
 * enumerated once, on a background task, into static arrays that every instance shares; the
 * constructor blocks on that task before it sets defaults that read the arrays. The expected order
 * of calls is the constructor, then SetSourceParams for the destination and source size, then
 * Export. Export turns the time range into samples and calls GetParametersCore, which temporarily
 * resizes the scene. It then runs the exporter with ProgressCallback and puts the scene's saved
 * sizes back in a finally block.
 */
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBTypesCore;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace FBProCommon.Data {
    public class ExportParams : BBModelBase {
        /// <summary>
        /// These settings are fixed by the constructor, except that SetSourceParams clears
        /// AddWatermark for audio-only exports; GetParametersCore reads them when it builds the
        /// engine parameters.
        /// </summary>
        bool AddWatermark;
        bool EnableFastExport;
        double ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan;
        /// <summary>
        /// startPos and endPos are in seconds, since GetSampleByTime multiplies them by the sample
        /// rate; an endPos of 0 or less means the export runs to the end of the scene.
        /// </summary>
        double startPos;
        double endPos;
        TFBSceneCore FBSceneCore;
        TFBVideoAudioPlayerCore FBVideoAudioPlayerCore;
        string SourceMediaPath;
        bool SourceMediaIsAudio;

        public string FileName { get => _FileName; set => SetProperty(ref _FileName, value); }
        string _FileName;

        public string Folder { get => _Folder; set => SetProperty(ref _Folder, value); }
        string _Folder;

        /// <summary>
        /// This is the lowercased enum name with a leading dot, for example MP3 gives ".mp3". In
        /// audio-only mode it comes from the selected audio encoder, so AudioEncoder must be
        /// non-null there; otherwise it comes from the container format.
        /// </summary>
        public string FileExtension {
            get {
                if (ExportAudioOnly) {
                    return $".{ Enum.GetName(typeof(ExportParamsAudioEncoder), AudioEncoder.Encoder) }".ToLower();
                }

                return $".{ Enum.GetName(typeof(ExportParamsVideoFormat), VideoFormat) }".ToLower();
            }
        }
        /// <summary>
        /// The path is computed on the first read and then cached, so later changes to FileName,
        /// Folder or the format do not change it. When "clip.mp4" and "clip (1).mp4" already exist,
        /// the loop stops at i = 2 and gives "clip (2).mp4".
        /// </summary>
        public string UniqueFilePath {
            get {
                if(_UniqueFilePath == null) {
                    var fileName = BBUtils.GetSafeFileName(FileName, false);
                    var i = 0;

                    while (File.Exists(Path.Combine(Folder, fileName + (i > 0 ? $" ({i})" : "") + FileExtension))) {
                        i++;
                    }

                    _UniqueFilePath = Path.Combine(Folder, fileName + (i > 0 ? $" ({i})" : "") + FileExtension);
                }

                return _UniqueFilePath;
            }
        }
        string _UniqueFilePath = null;

        /// <summary>
        /// A format change drops both cached encoder lists so they are rebuilt for the new
        /// container. The same codec stays selected if the new list has it; otherwise the first
        /// entry is chosen, so going to Webm from H264 selects VP8. The list notifications are
        /// raised after the new selection is made.
        /// </summary>
        public ExportParamsVideoFormat VideoFormat { get => _VideoFormat; set {
            if (SetProperty(ref _VideoFormat, value)) {
                _VideoEncodersList = null;
                VideoEncoder =
                    VideoEncodersList.FirstOrDefault(x => x.Encoder == VideoEncoder?.Encoder) ??
                    VideoEncodersList.FirstOrDefault();
                OnPropertyChanged("VideoEncodersList");

                _AudioEncodersList = null;
                AudioEncoder =
                    AudioEncodersList.FirstOrDefault(x => x.Encoder == AudioEncoder?.Encoder) ??
                    AudioEncodersList.FirstOrDefault();
                OnPropertyChanged("AudioEncodersList");
            }
        } } ExportParamsVideoFormat _VideoFormat;
        
        public ExportParamsVideoResolution VideoResolution { get => _VideoResolution; set => SetProperty(ref _VideoResolution, value); } ExportParamsVideoResolution _VideoResolution;
        public ExportParamsGifVideoResolution GifVideoResolution { get => _GifVideoResolution; set => SetProperty(ref _GifVideoResolution, value); } ExportParamsGifVideoResolution _GifVideoResolution;

        /// <summary>
        /// These hold the source size from SetSourceParams. They start at 1 so that videoAR is 1:1,
        /// and the divisions below have a value, before any source is known.
        /// </summary>
        double videoWidth = 1;
        double videoHeight = 1;
        double videoAR => videoWidth / videoHeight;

        /// <summary>
        /// Outside custom, non-GIF mode, the width follows the height and the source aspect ratio.
        /// A 1280x720 source at a height of 1080 gives round(1080 * 1.7778) = 1920.
        /// </summary>
        public int VideoWidth => VideoResolution == ExportParamsVideoResolution.Custom && VideoFormat != ExportParamsVideoFormat.GIF ? CustomWidth : (int)Math.Round(VideoHeight * videoAR);
        /// <summary>
        /// For GIF, the integer value of GifVideoResolution is the height and VideoResolution is
        /// ignored. Otherwise the height is either the custom height or the integer value of
        /// VideoResolution.
        /// </summary>
        public int VideoHeight => VideoFormat == ExportParamsVideoFormat.GIF  ? (int) GifVideoResolution :
            (VideoResolution == ExportParamsVideoResolution.Custom ? CustomHeight : ((int) VideoResolution));

        /// <summary>
        /// Setting either custom dimension recomputes the other through its backing field, so the
        /// two setters do not call each other, and the source aspect ratio stays locked. With a
        /// 16:9 source, a width of 1000 gives Math.Round(562.5) = 562, because the default rounding
        /// goes to even. Nothing happens when the value is unchanged.
        /// </summary>
        public int CustomWidth { get => _CustomWidth; set {
            if (SetProperty(ref _CustomWidth, value)) {
                _CustomHeight = (int)Math.Round(_CustomWidth / videoAR);
                OnPropertyChanged("CustomHeight");
            }
        } } int _CustomWidth;
        /// <summary>
        /// This is the reverse of the width setter: with a 16:9 source, a height of 720 gives a
        /// width of round(720 * 1.7778) = 1280.
        /// </summary>
        public int CustomHeight { get => _CustomHeight; set {
            if (SetProperty(ref _CustomHeight, value)) {
                _CustomWidth = (int)Math.Round(_CustomHeight * videoAR);
                OnPropertyChanged("CustomWidth");
            }
        } } int _CustomHeight;

        /// <summary>
        /// The list is built lazily and always has the same two codecs for the current container.
        /// Each entry gets the first matching encoder from the sorted static array, so the lowest
        /// GetVideoEncoderOrder wins; when nothing matches, InfoCore is null and IsAvailable is
        /// false. The static array must already be filled by Init.
        /// </summary>
        public ExportParamsVideoEncoderItem[] VideoEncodersList {
            get {
                if(_VideoEncodersList == null) {
                    if (VideoFormat == ExportParamsVideoFormat.Webm) {
                        _VideoEncodersList = new ExportParamsVideoEncoderItem[] {
                            new ExportParamsVideoEncoderItem() { Encoder = ExportParamsVideoEncoder.VP8, InfoCore = videoEncoders.FirstOrDefault(x => x.IsVP8()) },
                            new ExportParamsVideoEncoderItem() { Encoder = ExportParamsVideoEncoder.VP9, InfoCore = videoEncoders.FirstOrDefault(x => x.IsVP9()) },
                        };
                    } else {
                        _VideoEncodersList = new ExportParamsVideoEncoderItem[] {
                            new ExportParamsVideoEncoderItem() { Encoder = ExportParamsVideoEncoder.H264, InfoCore = videoEncoders.FirstOrDefault(x => x.IsH264()) },
                            new ExportParamsVideoEncoderItem() { Encoder = ExportParamsVideoEncoder.H265, InfoCore = videoEncoders.FirstOrDefault(x => x.IsH265()) },
                        };
                    }
                }

                return _VideoEncodersList;
            }
        }
        ExportParamsVideoEncoderItem[] _VideoEncodersList;
        public ExportParamsVideoEncoderItem VideoEncoder { get => _VideoEncoder; set => SetProperty(ref _VideoEncoder, value); } ExportParamsVideoEncoderItem _VideoEncoder;

        /// <summary>
        /// This list has one entry per enumerated encoder, in the sorted order. It is built once
        /// and, unlike VideoEncodersList, is not reset when the format changes.
        /// </summary>
        public ExportParamsVideoEncoder2Item[] VideoEncoders2List {
            get {
                if (_VideoEncoders2List == null) {
                    _VideoEncoders2List = videoEncoders.Select(x => new ExportParamsVideoEncoder2Item() { InfoCore = x }).ToArray();
                }

                return _VideoEncoders2List;
            }
        }
        ExportParamsVideoEncoder2Item[] _VideoEncoders2List;
        /// <summary>
        /// When this is non-null, GetParametersCore uses its encoder instead of VideoEncoder's.
        /// </summary>
        public ExportParamsVideoEncoder2Item VideoEncoder2 { get => _VideoEncoder2; set => SetProperty(ref _VideoEncoder2, value); } ExportParamsVideoEncoder2Item _VideoEncoder2;

        public ExportParamsVideoQuality VideoQuality { get => _VideoQuality; set => SetProperty(ref _VideoQuality, value); } ExportParamsVideoQuality _VideoQuality;
        public ExportParamsVideoFPS VideoFPS { get => _VideoFPS; set => SetProperty(ref _VideoFPS, value); } ExportParamsVideoFPS _VideoFPS;

        public bool AudioAvailable { get => _AudioAvailable; set => SetProperty(ref _AudioAvailable, value); } bool _AudioAvailable;
        public bool ExportAudioOnly { get => _IsAudioOnly; set => SetProperty(ref _IsAudioOnly, value); } bool _IsAudioOnly;

        /// <summary>
        /// The encoders are matched by substring of their names. Because the array puts names
        /// ending in "_mf" last, an encoder without that suffix is preferred when both match. Webm
        /// offers only Vorbis.
        /// </summary>
        public ExportParamsAudioEncoderItem[] AudioEncodersList {
            get {
                if (_AudioEncodersList == null) {
                    if (VideoFormat == ExportParamsVideoFormat.Webm) {
                        _AudioEncodersList = new ExportParamsAudioEncoderItem[] {
                            new ExportParamsAudioEncoderItem() { Encoder = ExportParamsAudioEncoder.Vorbis, InfoCore = audioEncoders.FirstOrDefault(x => x.sName.Contains("vorbis")) },
                        };
                    } else {
                        _AudioEncodersList = new ExportParamsAudioEncoderItem[] {
                            new ExportParamsAudioEncoderItem() { Encoder = ExportParamsAudioEncoder.MP3, InfoCore = audioEncoders.FirstOrDefault(x => x.sName.Contains("mp3")) },
                            new ExportParamsAudioEncoderItem() { Encoder = ExportParamsAudioEncoder.AAC, InfoCore = audioEncoders.FirstOrDefault(x => x.sName.Contains("aac")) },
                        };
                    }
                }

                return _AudioEncodersList;
            }
        }
        ExportParamsAudioEncoderItem[] _AudioEncodersList;
        public ExportParamsAudioEncoderItem AudioEncoder { get => _AudioEncoder; set => SetProperty(ref _AudioEncoder, value); } ExportParamsAudioEncoderItem _AudioEncoder;
        public ExportParamsAudioBitrate AudioBitrate { get => _AudioBitrate; set => SetProperty(ref _AudioBitrate, value); } ExportParamsAudioBitrate _AudioBitrate;

        /// <summary>
        /// This gives the sort key for the video encoder array, with lower values first. The key is
        /// the name suffix, and any other suffix goes last as int.MaxValue. Keys are only 0 to 4 or
        /// int.MaxValue, so the subtraction used as the comparer cannot overflow.
        /// </summary>
        static int GetVideoEncoderOrder(TVideoEncoderInfoCore encoder) {
            if (encoder.sName.EndsWith("_nvenc")) {
                return 0;
            }
            if (encoder.sName.EndsWith("_amf")) {
                return 1;
            }
            if (encoder.sName.EndsWith("_qsv")) {
                return 2;
            }
            if (encoder.sName.EndsWith("_mf")) {
                return 3;
            }
            if (encoder.sName.EndsWith("_mf_fb")) {
                return 4;
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Audio encoders whose names end in "_mf" sort after all the others.
        /// </summary>
        static int GetAudioEncoderOrder(TAudioEncoderInfoCore encoder) {
            if (encoder.sName.EndsWith("_mf")) {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// These arrays are static, so every instance shares them. They are null until initTask has
        /// run.
        /// </summary>
        static TVideoEncoderInfoCore[] videoEncoders;
        static TAudioEncoderInfoCore[] audioEncoders;

        static Task initTask;

        /// <summary>
        /// The method returns early once the task exists, so enumeration runs only once. Inside the
        /// task, each array is set to empty before its own try, so a failed enumeration leaves an
        /// empty list rather than null, and an audio failure does not stop the video enumeration.
        /// </summary>
        static void CreateInitTask() {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if(initTask != null) {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, task already created");
                return;
            }

            initTask = Task.Run(() => {
                audioEncoders = new TAudioEncoderInfoCore[0];
                try {
                    audioEncoders = TFBAudioEncoderParametersCore.EnumerateFFMPEGEncoders();
                } catch (Exception ex) {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                }


                videoEncoders = new TVideoEncoderInfoCore[0];
                try {
                    videoEncoders = TFBVideoEncoderParametersCore.EnumerateFFMPEGEncoders(true);
                } catch (Exception ex) {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                }

                // Array.Sort is not stable, so encoders with equal keys may not keep their
                // enumeration order.
                Array.Sort(audioEncoders, (x, y) => GetAudioEncoderOrder(x) - GetAudioEncoderOrder(y));
                Array.Sort(videoEncoders, (x, y) => GetVideoEncoderOrder(x) - GetVideoEncoderOrder(y));
            });

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// With wait set to false, this only starts the enumeration; anything that reads the
        /// encoder lists must wait for it first, as the constructor does.
        /// </summary>
        public static void Init(bool wait) {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            CreateInitTask();

            if(wait) {
                initTask.Wait();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// These accessors return 0 when the player or scene is null, so the sample arithmetic
        /// below still gives a value.
        /// </summary>
        long CurrentSample {
            get {
                if (FBVideoAudioPlayerCore != null) { // Isn't supposed to be null, but crashes do happen
                    return FBVideoAudioPlayerCore.CurrentAudioSample;
                } else {
                    return 0;
                }
            }
        }
        long SamplesCount {
            get {
                if (FBSceneCore != null) { // Isn't supposed to be null, but crashes do happen
                    return FBSceneCore.AudioSamplesNumber;
                } else {
                    return 0;
                }
            }
        }
        double SampleLength {
            get {
                if (FBSceneCore != null) { // Isn't supposed to be null, but crashes do happen
                    return 1.0 / FBSceneCore.AudioSampleRate;
                } else {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The sample is the time times the rate, rounded up and clamped to 0 through SamplesCount
        /// - 1. At 48000 Hz, 1.00001 s gives ceil(48000.48) = 48001. With zero samples, Min gives
        /// -1 and Max lifts it to 0.
        /// </summary>
        long GetSampleByTime(double time) {
            if (FBSceneCore == null) { // Isn't supposed to be null, but crashes do happen
                return 0;
            }

            long sample = (long)Math.Ceiling(time * FBSceneCore.AudioSampleRate);

            return Math.Max(0, Math.Min(sample, SamplesCount - 1));
        }

        /// <summary>
        /// The sample count is divided by the rate, so 96000 samples at 48000 Hz gives 2.0 s. A
        /// rate of zero or less returns 0 and so avoids dividing by zero.
        /// </summary>
        public double GetSampleTime(long sample) {
            if (FBSceneCore == null) { // Isn't supposed to be null, but crashes do happen
                return 0;
            }

            int rate = FBSceneCore.AudioSampleRate;
            if (rate <= 0) {
                return 0;
            }

            return (double) sample / rate;
        }

        double Position {
            get {
                return GetSampleTime(CurrentSample);
            }

            set {
                if (FBVideoAudioPlayerCore != null) { // Isn't supposed to be null, but crashes do happen
                    long sample = GetSampleByTime(value);

                    SeekInternal(sample);
                }
            }
        }

        /// <summary>
        /// The duration is in seconds. With endPos set it is endPos - startPos; otherwise it is the
        /// whole scene, and startPos is ignored.
        /// </summary>
        public double ExportDuration {
            get {
                if (endPos > 0) {
                    return endPos - startPos;
                }
                return GetSampleTime(SamplesCount);
            }
        }

        bool SeekInternal(long sample) {
            bool ok = false;

            if (FBVideoAudioPlayerCore != null) { // Isn't supposed to be null, but crashes do happen
                ok = FBVideoAudioPlayerCore.SeekAudioSample(Math.Min(SamplesCount - 1, Math.Max(0, sample)), null, false);
            }

            return ok;
        }

        public ExportParams(bool addWatermark, bool enableFastExport, double exportVideoMasterTrackImageSizeMultiplierForHQZoomPan, TFBSceneCore fbSceneCore, TFBVideoAudioPlayerCore fbVideoAudioPlayerCore, double startPos, double endPos) {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter addWatermark: {0}, enableFastExport: {1}, exportVideoMasterTrackImageSizeMultiplierForHQZoomPan: {2}, startPos: {3}, endPos: {4}",
                addWatermark, enableFastExport, exportVideoMasterTrackImageSizeMultiplierForHQZoomPan, startPos, endPos);

            AddWatermark = addWatermark;
            EnableFastExport = enableFastExport;
            ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan = exportVideoMasterTrackImageSizeMultiplierForHQZoomPan;
            FBSceneCore = fbSceneCore;
            FBVideoAudioPlayerCore = fbVideoAudioPlayerCore;
            this.startPos = startPos;
            this.endPos = endPos;

            // This blocks until the encoders are enumerated, because the VideoFormat setter and
            // AudioEncodersList below read the static arrays.
            Init(true);

            VideoFormat = ExportParamsVideoFormat.MP4;
            VideoResolution = ExportParamsVideoResolution.FHD;
            GifVideoResolution = ExportParamsGifVideoResolution.Medium;
            // At this point the aspect ratio is still the initial 1:1, so CustomWidth also becomes
            // 720; SetSourceParams recomputes both once the source size is known.
            CustomHeight = 720;
            VideoQuality = ExportParamsVideoQuality.Standard;
            VideoFPS = ExportParamsVideoFPS.FPS_30;

            AudioEncoder = AudioEncodersList.FirstOrDefault();
            AudioBitrate = ExportParamsAudioBitrate.Bitrate_192;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The whole scene: no start or end position.
        /// </summary>
        public ExportParams(bool addWatermark, bool enableFastExport, double exportVideoMasterTrackImageSizeMultiplierForHQZoomPan, TFBSceneCore fbSceneCore, TFBVideoAudioPlayerCore fbVideoAudioPlayerCore)
            : this(addWatermark, enableFastExport, exportVideoMasterTrackImageSizeMultiplierForHQZoomPan, fbSceneCore, fbVideoAudioPlayerCore, 0, 0) {
        }

        public void SetSourceParams(string exportFolder, string sourceMediaPath, bool sourceMediaIsAudio, string fileName, int videoWidth, int videoHeight, bool hasAudio, bool exportAudioOnly = false) {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter videoWidth: {0}, videoHeight: {1}, hasAudio: {2}, exportAudioOnly: {3}",
                videoWidth, videoHeight, hasAudio, exportAudioOnly);

            Folder = exportFolder;
            SourceMediaPath = sourceMediaPath;
            SourceMediaIsAudio = sourceMediaIsAudio;
            FileName = fileName;
            this.videoWidth = videoWidth;
            this.videoHeight = videoHeight;
            AudioAvailable = hasAudio;
            ExportAudioOnly = exportAudioOnly;

            // The flag stays cleared for this instance, even if ExportAudioOnly is later set back
            // to false.
            if (ExportAudioOnly) {
                AddWatermark = false;
            }

            // Set after the source size is stored so the custom width follows the real aspect
            // ratio. CustomWidth is also set, since the height setter does not fire when
            // CustomHeight was already this value.
            CustomHeight = videoHeight;
            CustomWidth = videoWidth;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// This builds the engine parameters. For video, it also resizes the scene in place and
        /// returns the scene's earlier sizes through the out parameter so the caller can restore
        /// them. The out value is null on the audio-only path and when an exception is thrown
        /// before the snapshot is taken.
        /// </summary>
        TFBVideoAudioExportParametersCore GetParametersCore(out TAllSizesAndPositionsCore pAllSizesAndPositionsCore) {
            pAllSizesAndPositionsCore = null;

            TFBVideoAudioExportParametersCore flFBVideoAudioExportParametersCore = new TFBVideoAudioExportParametersCore();

            flFBVideoAudioExportParametersCore.FBVideoAudioExportType = TFBVideoAudioExportTypeCore.FFMPEG_MUXER;

            if (ExportAudioOnly) {
                // Every audio encoder other than MP3, including Vorbis, gets the AAC muxer here.
                switch (AudioEncoder.Encoder) {
                    case ExportParamsAudioEncoder.MP3:
                        flFBVideoAudioExportParametersCore.FFMPEGMuxer = TFFMPEGMuxerCore.eMP3_MUXER;
                        break;
                    case ExportParamsAudioEncoder.AAC:
                    default:
                        flFBVideoAudioExportParametersCore.FFMPEGMuxer = TFFMPEGMuxerCore.eAAC_MUXER;
                        break;
                }

                flFBVideoAudioExportParametersCore.i32AudioTracks = 1;

                flFBVideoAudioExportParametersCore.FBAudioEncoderParameters = new TFBAudioEncoderParametersCore[flFBVideoAudioExportParametersCore.i32AudioTracks];
                flFBVideoAudioExportParametersCore.FBAudioEncoderParameters[0] = new TFBAudioEncoderParametersCore();
                flFBVideoAudioExportParametersCore.FBAudioEncoderParameters[0].EncoderInfo = AudioEncoder.InfoCore;
                flFBVideoAudioExportParametersCore.FBAudioEncoderParameters[0].i32AudioBitrateKbps = (int)AudioBitrate;
            } else {
                if (VideoFormat == ExportParamsVideoFormat.GIF) {
                    flFBVideoAudioExportParametersCore.FBVideoAudioExportType = TFBVideoAudioExportTypeCore.TFBVideoAudioExportTypeGif;
                } else {
                
                    // The container enum is cast straight to the engine's muxer enum, so their
                    // integer values have to line up.
                    flFBVideoAudioExportParametersCore.FFMPEGMuxer = (TFFMPEGMuxerCore)VideoFormat;
                }

                flFBVideoAudioExportParametersCore.i32VideoTracks = 1;

                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters = new TFBVideoEncoderParametersCore[flFBVideoAudioExportParametersCore.i32VideoTracks];
                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters[0] = new TFBVideoEncoderParametersCore();
                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].EncoderInfo = VideoEncoder2 != null ? VideoEncoder2.InfoCore : VideoEncoder.InfoCore;

                int i32ExportWidth = VideoWidth;
                int i32ExportHeight = VideoHeight;

                // The scene may change these dimensions. The changed values are the ones that are
                // encoded and that place the watermark.
                FBSceneCore.FixDimensionsForExport(ref i32ExportWidth, ref i32ExportHeight);

                int i32PasteImageW = 0;
                int i32PasteImageH = 0;

                // These paste-image sizes are used only for the scene's temporary resize and not
                // as the encoded frame size.
                FBSceneCore.GetMaximumResonableDimensionsForHighestQuality(i32ExportWidth, i32ExportHeight, ref i32PasteImageW, ref i32PasteImageH);

                // The snapshot is taken before TemporaryResize, so restoring it in Export undoes
                // that resize.
                pAllSizesAndPositionsCore = FBSceneCore.GetAllSizesAndPositions();

                // The frame rate is the rational VideoFPS/1. For GIF it is replaced by 10, 15 or
                // 20 fps by resolution, and any value other than Low or Medium gets 20.
                Tuple<long, long> tFPS = new Tuple<long, long>((long)VideoFPS, 1);

                if (VideoFormat == ExportParamsVideoFormat.GIF) {
                    switch (GifVideoResolution) {
                        case ExportParamsGifVideoResolution.Low:
                            tFPS = new Tuple<long, long>(10, 1);
                            break;
                        case ExportParamsGifVideoResolution.Medium:
                            tFPS = new Tuple<long, long>(15, 1);
                            break;
                        case ExportParamsGifVideoResolution.High:
                        default:
                            tFPS = new Tuple<long, long>(20, 1);
                            break;
                    }
                }

                FBSceneCore.TemporaryResize(i32PasteImageW, i32PasteImageH, tFPS);

                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].i32VideoWidth = i32ExportWidth;
                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].i32VideoHeight = i32ExportHeight;
                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].tFPS = tFPS;
                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].VideoBitrateQualityMode = TFBBitrateQualityModeCore.Quality;
                // The quality enum's integer value is passed as the level, which the field name
                // gives as 1 to 100.
                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].i32QualityLevel_min_1_max_100 = (int) VideoQuality;
                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].i32GOPSize = 30;
                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].i32BFramesNum = 2;
                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].i32RefFramesNum = 2;
                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].bEnableCabac = true;
                flFBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].bLowLatency = false;

                // An audio track is added only when the source has audio and the output is not a
                // GIF.
                if (AudioAvailable && VideoFormat != ExportParamsVideoFormat.GIF) {
                    flFBVideoAudioExportParametersCore.i32AudioTracks = 1;

                    flFBVideoAudioExportParametersCore.FBAudioEncoderParameters = new TFBAudioEncoderParametersCore[flFBVideoAudioExportParametersCore.i32AudioTracks];
                    flFBVideoAudioExportParametersCore.FBAudioEncoderParameters[0] = new TFBAudioEncoderParametersCore();
                    flFBVideoAudioExportParametersCore.FBAudioEncoderParameters[0].EncoderInfo = AudioEncoder.InfoCore;
                    flFBVideoAudioExportParametersCore.FBAudioEncoderParameters[0].i32AudioBitrateKbps = (int)AudioBitrate;
                }

                if (AddWatermark) {
                    SetWatermark(flFBVideoAudioExportParametersCore, i32ExportWidth, i32ExportHeight);
                }
            }

            return flFBVideoAudioExportParametersCore;
        }

        /// <summary>
        /// Kept apart so that building the parameters loads no WPF type unless there is a watermark.
        /// </summary>
        void SetWatermark(TFBVideoAudioExportParametersCore flFBVideoAudioExportParametersCore, int i32ExportWidth, int i32ExportHeight) {
                {
                    var img = new BitmapImage(new Uri("pack://application:,,,/FBProCommon;Component/Images/watermark.png", UriKind.RelativeOrAbsolute));
                    // The watermark is 30% of the frame width, and its height keeps the image's
                    // own aspect ratio. For a 1920x1080 export and a 400x100 image, this gives
                    // 576x144, with left 672, right 1248, bottom 1064 (16 px up from the bottom
                    // edge) and top 920.
                    int additionalWidth = (int)(i32ExportWidth * 0.3);
                    int additionalHeight = (int)(((double)img.PixelHeight / img.PixelWidth) * additionalWidth);

                    flFBVideoAudioExportParametersCore.OverlayBitmap = img;
                    flFBVideoAudioExportParametersCore.i32OverlayLeft = (i32ExportWidth - additionalWidth) / 2;
                    flFBVideoAudioExportParametersCore.i32OverlayRight = flFBVideoAudioExportParametersCore.i32OverlayLeft + additionalWidth;
                    flFBVideoAudioExportParametersCore.i32OverlayBottom = i32ExportHeight - 16;
                    flFBVideoAudioExportParametersCore.i32OverlayTop = flFBVideoAudioExportParametersCore.i32OverlayBottom - additionalHeight;
                }
        }

        /// <summary>
        /// Export stores the token here so that ProgressCallback can check it during the run.
        /// </summary>
        CancellationToken? cancellationToken = null;

        /// <summary>
        /// Exports the range from startPos to endPos (to the end of the scene when endPos is 0) into path
        /// through the engine, raising ProgressEvent; false when the engine fails or the token cancels it.
        /// The scene gets back the sizes GetParametersCore changed.
        /// </summary>
        public bool Export(string path, CancellationToken cancellationToken) {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter path: {0}", path);

            this.cancellationToken = cancellationToken;
            bool res = false;
            TAllSizesAndPositionsCore allSizesAndPositions = null;
            try {
                // The times become sample indices. Without endPos, the end is SamplesCount, one
                // past the last index, which GetSampleByTime would clamp to. At 48 kHz, a range of
                // 1 s to 3 s gives 48000 and 144000, so the length is 96000 samples.
                long startSample = GetSampleByTime(startPos);
                long endSample = endPos > 0 ? GetSampleByTime(endPos) : SamplesCount;
                var parameters = GetParametersCore(out allSizesAndPositions);

                using (var exporter = new TFBVideoAudioExporterCore(FBSceneCore)) {
                    res = exporter.Export(startSample, endSample - startSample, path, parameters, ProgressCallback);
                }
            } catch (Exception ex) {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
            } finally {
                // The scene's sizes are restored even when the export throws.
                if (allSizesAndPositions != null) {
                    FBSceneCore.SetAllSizesAndPositions(allSizesAndPositions);
                }
            }

            // A cancelled run reports false even if the engine itself returned true.
            res = res && !cancellationToken.IsCancellationRequested;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

        public class ProgressEventArgs {
            public long Current { get; set; }
            public long Total { get; set; }

            public ProgressEventArgs(long current, long total) {
                Current = current;
                Total = total;
            }
        }

        public event ProgressEventHandler ProgressEvent;

        protected virtual void RaiseProgressEvent(long current, long total) {
            ProgressEventArgs e = new ProgressEventArgs(current, total);

            ProgressEvent?.Invoke(this, e);
        }

        /// <summary>
        /// The callback returns false, without raising the event, once cancellation has been
        /// requested. Otherwise it forwards the engine's counts to ProgressEvent and returns true.
        /// </summary>
        bool ProgressCallback(long current, long total) {
            if(cancellationToken?.IsCancellationRequested == true) {
                return false;
            }

            RaiseProgressEvent(current, total);

            return true;
        }
    }
}
