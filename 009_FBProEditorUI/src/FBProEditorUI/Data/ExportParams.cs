/*
 * Holds the export settings a user picks (container, size, encoders, quality, frame rate, audio)
 * as a bindable model and turns them into a core export parameter object. Encoder choices come
 * from two static arrays filled once by a background task started through Init; the constructor
 * waits for that task, so the arrays are ready before any encoder list is built. Changing
 * VideoFormat rebuilds both encoder lists and keeps the chosen encoder kind when the new list
 * offers it. SetSourceParams supplies the source size that sets the aspect ratio for widths, which
 * is 1:1 until then. GetParametersCore reads every setting, adjusts sizes through the scene,
 * temporarily resizes it and, under a limited license, adds a watermark overlay.
 */
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBThirdPartyToolkit;
using FBTypesCore;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace FBProEditorUI.Data
{
    /// <summary>
    /// The lowercased member name becomes the file extension in UniqueFilePath, and for every
    /// format but GIF the value itself is assigned to FFMPEGMuxer in GetParametersCore.
    /// </summary>
    public enum ExportParamsVideoFormat {

        MP4 = 2,
        MKV = 1,
        Webm = 4,
        GIF = 100,

    }

    public enum ExportParamsVideoEncoder {

        H264,
        H265,
        VP8,
        VP9,
        
    }

    /// <summary>
    /// Each value is the output height in pixels that VideoHeight returns; Custom is only a marker,
    /// and VideoHeight then returns CustomHeight instead of this number.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ExportParamsVideoResolution {

        [LocalizedDescription("Draft_480p", typeof(Properties.Resources))]
        Low = 480,

        [LocalizedDescription("Standard_720p", typeof(Properties.Resources))]
        HDReady = 720,

        [Description("HD (1080p)")]
        FHD = 1080,

        [Description("QHD (1440p)")]
        QHD = 1440,

        [Description("4K (2160p)")]
        UHD = 2160,

        [LocalizedDescription("Custom", typeof(Properties.Resources))]
        Custom = int.MaxValue,

    }

    /// <summary>
    /// Values are GIF heights in pixels; the frame rates named in the labels are applied separately
    /// by the switch in GetParametersCore.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ExportParamsGifVideoResolution {

        [LocalizedDescription("Low_360p_10fps", typeof(Properties.Resources))]
        Low = 360,

        [LocalizedDescription("Medium_480p_15fps", typeof(Properties.Resources))]
        Medium = 480,

        [LocalizedDescription("High_720p_20fps", typeof(Properties.Resources))]
        High = 720,

    }

    /// <summary>
    /// The value is passed unchanged as the encoder quality level, which the parameter name places
    /// on a 1 to 100 scale.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ExportParamsVideoQuality {

        [LocalizedDescription("Lower", typeof(Properties.Resources))]
        Lower = 10,

        [LocalizedDescription("Standard", typeof(Properties.Resources))]
        Standard = 20,

        [LocalizedDescription("Higher", typeof(Properties.Resources))]
        Higher = 30,

    }

    /// <summary>
    /// The value becomes the numerator of the frame rate with denominator 1, for example FPS_30
    /// gives 30/1; GIF exports ignore it.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ExportParamsVideoFPS {

        [LocalizedDescription("p_fps", typeof(Properties.Resources), 5)]
        FPS_5 = 5,

        [LocalizedDescription("p_fps", typeof(Properties.Resources), 10)]
        FPS_10 = 10,

        [LocalizedDescription("p_fps", typeof(Properties.Resources), 15)]
        FPS_15 = 15,

        [LocalizedDescription("p_fps", typeof(Properties.Resources), 24)]
        FPS_24 = 24,

        [LocalizedDescription("p_fps", typeof(Properties.Resources), 30)]
        FPS_30 = 30,

        [LocalizedDescription("p_fps", typeof(Properties.Resources), 60)]
        FPS_60 = 60,

    }

    public enum ExportParamsAudioEncoder {

        MP3,
        AAC,
        Vorbis,
        
    }

    /// <summary>
    /// The value is passed unchanged as the audio bitrate in Kbps.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ExportParamsAudioBitrate {

        [LocalizedDescription("p_Kbps", typeof(Properties.Resources), 96)]
        Bitrate_96 = 96,

        [LocalizedDescription("p_Kbps", typeof(Properties.Resources), 128)]
        Bitrate_128 = 128,

        [LocalizedDescription("p_Kbps", typeof(Properties.Resources), 192)]
        Bitrate_192 = 192,

        [LocalizedDescription("p_Kbps", typeof(Properties.Resources), 256)]
        Bitrate_256 = 256,

    }

    public class ExportParams : BBModelBase
    {

        /// <summary>
        /// Current application cast to App, or null when it is another type; used only to read the
        /// export folder.
        /// </summary>
        private App app
        {
            get { return Application.Current as App; }
        }

        private string _FileName;
        public string FileName
        {
            get { return _FileName; }
            set { SetProperty(ref _FileName, value); }
        }

        private string _Folder;
        public string Folder
        {
            get { return _Folder; }
            set { SetProperty(ref _Folder, value); }
        }

        /// <summary>
        /// Computed on first read and cached, so later changes to FileName, Folder or VideoFormat
        /// do not change it. It needs Folder to be set. It counts up until no file exists: if
        /// clip.mp4 and clip (1).mp4 exist, the result is clip (2).mp4.
        /// </summary>
        private string _UniqueFilePath;
        public string UniqueFilePath
        {
            get
            {
                if (_UniqueFilePath == null)
                {
                    string fileName = BBUtils.GetSafeFileName(FileName, false);
                    // Taking the enum name gives .mp4, .mkv, .webm or .gif after lowercasing.
                    string ext = $".{Enum.GetName(typeof(ExportParamsVideoFormat), VideoFormat)}";
                    ext = ext.ToLower();
                    int i = 0;
                    while (File.Exists(Path.Combine(Folder, fileName + (i > 0 ? $" ({i})" : "") + ext)))
                    {
                        ++i;
                    }
                    _UniqueFilePath = Path.Combine(Folder, fileName + (i > 0 ? $" ({i})" : "") + ext);
                }
                return _UniqueFilePath;
            }
        }

        private ExportParamsVideoFormat _VideoFormat;
        public ExportParamsVideoFormat VideoFormat
        {
            get { return _VideoFormat; }
            set
            {
                // SetProperty returns true only on a real change, so the lists are rebuilt only
                // then.
                if (SetProperty(ref _VideoFormat, value))
                {
                    // Clearing the cache makes the getter build the list for the new format; the
                    // same encoder kind is kept if listed, else the first item is taken. Switching
                    // MP4 with H265 to MKV keeps H265, while switching to Webm falls back to VP8;
                    // audio AAC likewise falls back to Vorbis.
                    _VideoEncodersList = null;
                    VideoEncoder = VideoEncodersList.FirstOrDefault(x => x.Encoder == VideoEncoder?.Encoder) ?? VideoEncodersList.FirstOrDefault();
                    OnPropertyChanged(nameof(VideoEncodersList));
                    _AudioEncodersList = null;
                    AudioEncoder = AudioEncodersList.FirstOrDefault(x => x.Encoder == AudioEncoder?.Encoder) ?? AudioEncodersList.FirstOrDefault();
                    OnPropertyChanged(nameof(AudioEncodersList));
                }
            }
        }

        private ExportParamsVideoResolution _VideoResolution;
        public ExportParamsVideoResolution VideoResolution
        {
            get { return _VideoResolution; }
            set { SetProperty(ref _VideoResolution, value); }
        }

        private ExportParamsGifVideoResolution _GifVideoResolution;
        public ExportParamsGifVideoResolution GifVideoResolution
        {
            get { return _GifVideoResolution; }
            set { SetProperty(ref _GifVideoResolution, value); }
        }

        /// <summary>
        /// Source frame size, stored as doubles so their ratio is not truncated; the default of 1
        /// gives a 1:1 ratio until SetSourceParams runs.
        /// </summary>
        private double videoWidth = 1;
        private double videoHeight = 1;

        /// <summary>
        /// Custom width applies only to non-GIF exports; otherwise width follows height times the
        /// source aspect ratio. For a 1920x1080 source at HDReady: 720 * 1.777... rounds to 1280.
        /// </summary>
        public int VideoWidth
        {
            get
            {
                if (VideoResolution == ExportParamsVideoResolution.Custom && VideoFormat != ExportParamsVideoFormat.GIF)
                {
                    return CustomWidth;
                }
                else
                {
                    // A GIF with VideoResolution set to Custom also lands here, since GIF size
                    // ignores the custom fields.
                    return (int)Math.Round(VideoHeight * videoAR);
                }
            }
        }

        public int VideoHeight
        {
            get
            {
                // GIF height always comes from GifVideoResolution, whatever VideoResolution holds.
                if (VideoFormat == ExportParamsVideoFormat.GIF)
                {
                    return (int)GifVideoResolution;
                }
                else
                {
                    if (VideoResolution == ExportParamsVideoResolution.Custom)
                    {
                        return CustomHeight;
                    }
                    else
                    {
                        return (int)VideoResolution;
                    }
                }
            }
        }

        private double videoAR
        {
            get { return videoWidth / videoHeight; }
        }

        private int _CustomWidth;
        public int CustomWidth
        {
            get { return _CustomWidth; }
            set
            {
                // Height follows width through the source ratio. The backing field is written
                // directly so the CustomHeight setter does not run and set width back. With a 16:9
                // source, width 1000 gives 562.5, which Math.Round's default to-even rounding
                // makes 562.
                if (SetProperty(ref _CustomWidth, value))
                {
                    _CustomHeight = (int)Math.Round(_CustomWidth / videoAR);
                    OnPropertyChanged(nameof(CustomHeight));
                }
            }
        }

        private int _CustomHeight;
        public int CustomHeight
        {
            get { return _CustomHeight; }
            set
            {
                // Mirror of the width setter: with a 16:9 source, height 720 gives width 1280.
                if (SetProperty(ref _CustomHeight, value))
                {
                    _CustomWidth = (int)Math.Round(_CustomHeight * videoAR);
                    OnPropertyChanged(nameof(CustomWidth));
                }
            }
        }

        /// <summary>
        /// Shared by all instances and filled by the init task, sorted so preferred hardware
        /// encoders come first.
        /// </summary>
        private static TVideoEncoderInfoCore[] videoEncoders;

        private ExportParamsVideoEncoderItem[] _VideoEncodersList;
        public ExportParamsVideoEncoderItem[] VideoEncodersList
        {
            get
            {
                // Each item takes the first matching encoder from the sorted array, so the
                // highest-ranked implementation wins; InfoCore stays null when no enumerated
                // encoder matches.
                if (_VideoEncodersList == null)
                {
                    // Webm offers VP8 and VP9; every other format, including GIF, offers H264 and
                    // H265.
                    if (VideoFormat == ExportParamsVideoFormat.Webm)
                    {
                        _VideoEncodersList = new ExportParamsVideoEncoderItem[]
                        {
                            new ExportParamsVideoEncoderItem()
                            {
                                Encoder = ExportParamsVideoEncoder.VP8,
                                InfoCore = videoEncoders.FirstOrDefault(x => x.IsVP8()),
                            },
                            new ExportParamsVideoEncoderItem()
                            {
                                Encoder = ExportParamsVideoEncoder.VP9,
                                InfoCore = videoEncoders.FirstOrDefault(x => x.IsVP9()),
                            },
                        };
                    }
                    else
                    {
                        _VideoEncodersList = new ExportParamsVideoEncoderItem[]
                        {
                            new ExportParamsVideoEncoderItem()
                            {
                                Encoder = ExportParamsVideoEncoder.H264,
                                InfoCore = videoEncoders.FirstOrDefault(x => x.IsH264()),
                            },
                            new ExportParamsVideoEncoderItem()
                            {
                                Encoder = ExportParamsVideoEncoder.H265,
                                InfoCore = videoEncoders.FirstOrDefault(x => x.IsH265()),
                            },
                        };
                    }
                }
                return _VideoEncodersList;
            }
        }

        private ExportParamsVideoEncoderItem _VideoEncoder;
        public ExportParamsVideoEncoderItem VideoEncoder
        {
            get { return _VideoEncoder; }
            set { SetProperty(ref _VideoEncoder, value); }
        }

        private ExportParamsVideoEncoder2Item[] _VideoEncoders2List;
        public ExportParamsVideoEncoder2Item[] VideoEncoders2List
        {
            get
            {
                if (_VideoEncoders2List == null)
                {
                    // Wraps every enumerated encoder in sorted order; unlike VideoEncodersList it
                    // is not reset when the format changes.
                    _VideoEncoders2List = videoEncoders.Select(x => new ExportParamsVideoEncoder2Item()
                    {
                        InfoCore = x,
                    }).ToArray();
                }
                return _VideoEncoders2List;
            }
        }

        private ExportParamsVideoEncoder2Item _VideoEncoder2;
        /// <summary>
        /// When set, this takes precedence over VideoEncoder in GetParametersCore.
        /// </summary>
        public ExportParamsVideoEncoder2Item VideoEncoder2
        {
            get { return _VideoEncoder2; }
            set { SetProperty(ref _VideoEncoder2, value); }
        }

        private ExportParamsVideoQuality _VideoQuality;
        public ExportParamsVideoQuality VideoQuality
        {
            get { return _VideoQuality; }
            set { SetProperty(ref _VideoQuality, value); }
        }

        private ExportParamsVideoFPS _VideoFPS;
        public ExportParamsVideoFPS VideoFPS
        {
            get { return _VideoFPS; }
            set { SetProperty(ref _VideoFPS, value); }
        }

        private bool _AudioAvailable;
        public bool AudioAvailable
        {
            get { return _AudioAvailable; }
            set { SetProperty(ref _AudioAvailable, value); }
        }

        /// <summary>
        /// Shared by all instances and filled by the init task, with names ending in _mf sorted
        /// last.
        /// </summary>
        private static TAudioEncoderInfoCore[] audioEncoders;

        private ExportParamsAudioEncoderItem[] _AudioEncodersList;
        public ExportParamsAudioEncoderItem[] AudioEncodersList
        {
            get
            {
                if (_AudioEncodersList == null)
                {
                    // Matching is by substring of the encoder name: Webm offers only a Vorbis
                    // entry, other formats MP3 and AAC.
                    if (VideoFormat == ExportParamsVideoFormat.Webm)
                    {
                        _AudioEncodersList = new ExportParamsAudioEncoderItem[]
                        {
                            new ExportParamsAudioEncoderItem()
                            {
                                Encoder = ExportParamsAudioEncoder.Vorbis,
                                InfoCore = audioEncoders.FirstOrDefault(x => x.sName.Contains("vorbis")),
                            },
                        };
                    }
                    else
                    {
                        _AudioEncodersList = new ExportParamsAudioEncoderItem[]
                        {
                            new ExportParamsAudioEncoderItem()
                            {
                                Encoder = ExportParamsAudioEncoder.MP3,
                                InfoCore = audioEncoders.FirstOrDefault(x => x.sName.Contains("mp3")),
                            },
                            new ExportParamsAudioEncoderItem()
                            {
                                Encoder = ExportParamsAudioEncoder.AAC,
                                InfoCore = audioEncoders.FirstOrDefault(x => x.sName.Contains("aac")),
                            },
                        };
                    }
                }
                return _AudioEncodersList;
            }
        }

        private ExportParamsAudioEncoderItem _AudioEncoder;
        public ExportParamsAudioEncoderItem AudioEncoder
        {
            get { return _AudioEncoder; }
            set { SetProperty(ref _AudioEncoder, value); }
        }

        private ExportParamsAudioBitrate _AudioBitrate;
        public ExportParamsAudioBitrate AudioBitrate
        {
            get { return _AudioBitrate; }
            set { SetProperty(ref _AudioBitrate, value); }
        }

        /// <summary>
        /// Rank by name suffix, lower sorting first: _nvenc 0, _amf 1, _qsv 2, _mf 3, _mf_fb 4,
        /// anything else last. A name ending in _mf_fb does not end in _mf, so it reaches the
        /// fourth check. All ranks are non-negative, so the subtracting comparator cannot overflow.
        /// </summary>
        private static int GetVideoEncoderOrder(TVideoEncoderInfoCore encoder)
        {
            if (encoder.sName.EndsWith("_nvenc"))
            {
                return 0;
            }
            if (encoder.sName.EndsWith("_amf"))
            {
                return 1;
            }
            if (encoder.sName.EndsWith("_qsv"))
            {
                return 2;
            }
            if (encoder.sName.EndsWith("_mf"))
            {
                return 3;
            }
            if (encoder.sName.EndsWith("_mf_fb"))
            {
                return 4;
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Names ending in _mf rank 1 and sort after all other audio encoders.
        /// </summary>
        private static int GetAudioEncoderOrder(TAudioEncoderInfoCore encoder)
        {
            if (encoder.sName.EndsWith("_mf"))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Created once per process and shared, so every instance reuses the same enumeration.
        /// </summary>
        private static Task initTask;
        private static void CreateInitTask()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (initTask != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, task already created");
                return;
            }
            // Each array is set to empty before its enumeration, so a thrown exception is logged
            // and leaves an empty array rather than null; audio and video failures are
            // independent.
            initTask = Task.Run(() =>
            {
                audioEncoders = new TAudioEncoderInfoCore[] { };
                try
                {
                    audioEncoders = TFBAudioEncoderParametersCore.EnumerateFFMPEGEncoders();
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
                videoEncoders = new TVideoEncoderInfoCore[] { };
                try
                {
                    videoEncoders = TFBVideoEncoderParametersCore.EnumerateFFMPEGEncoders(true);
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
                // Array.Sort is not stable, so encoders with equal rank may not keep their
                // enumeration order.
                Array.Sort(audioEncoders, (x, y) => GetAudioEncoderOrder(x) - GetAudioEncoderOrder(y));
                Array.Sort(videoEncoders, (x, y) => GetVideoEncoderOrder(x) - GetVideoEncoderOrder(y));
            });
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// With wait false the enumeration runs in the background so it can start early; with wait
        /// true the caller blocks until both arrays are filled and sorted.
        /// </summary>
        public static void Init(bool wait)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            CreateInitTask();
            if (wait)
            {
                initTask.Wait();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public ExportParams()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Waiting here makes sure the static arrays are filled before the VideoFormat setter
            // builds the encoder lists.
            Init(true);
            // The backing field starts at 0, which is not MP4, so this counts as a change and
            // triggers list building and encoder selection.
            VideoFormat = ExportParamsVideoFormat.MP4;
            VideoResolution = ExportParamsVideoResolution.FHD;
            GifVideoResolution = ExportParamsGifVideoResolution.Medium;
            // The source ratio is still 1:1 here, so CustomWidth also becomes 720 until
            // SetSourceParams supplies the real size.
            CustomHeight = 720;
            VideoQuality = ExportParamsVideoQuality.Standard;
            VideoFPS = ExportParamsVideoFPS.FPS_30;
            AudioEncoder = AudioEncodersList.FirstOrDefault();
            AudioBitrate = ExportParamsAudioBitrate.Bitrate_192;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Call this before reading sizes: it sets the folder from the editor's export path, the
        /// name, the source size that drives the aspect ratio, and whether an audio track may be
        /// added.
        /// </summary>
        public void SetSourceParams(string fileName, int videoWidth, int videoHeight, bool hasAudio)
        {
            Folder = app.editorSettings.ExportPath;
            FileName = fileName;
            // The ratio fields must be set before the custom sizes below, since their setters
            // derive one side from the new ratio.
            this.videoWidth = videoWidth;
            this.videoHeight = videoHeight;
            AudioAvailable = hasAudio;
            // Custom size starts at the source size. CustomWidth is also set, since the height
            // setter does not fire when CustomHeight was already this value.
            CustomHeight = videoHeight;
            CustomWidth = videoWidth;
        }

        /// <summary>
        /// Builds a single-track video export description; the scene is adjusted as a side effect,
        /// and pAllSizesAndPositionsCore returns the scene's sizes and positions read before its
        /// temporary resize.
        /// </summary>
        public TFBVideoAudioExportParametersCore GetParametersCore(TFBSceneCore FBSceneCore, out TAllSizesAndPositionsCore pAllSizesAndPositionsCore)
        {
            TFBVideoAudioExportParametersCore FBVideoAudioExportParametersCore = new TFBVideoAudioExportParametersCore();
            if (VideoFormat == ExportParamsVideoFormat.GIF)
            {
                FBVideoAudioExportParametersCore.FBVideoAudioExportType = TFBVideoAudioExportTypeCore.eFBVideoAudioExportToGIF;
            }
            else
            {
                FBVideoAudioExportParametersCore.FBVideoAudioExportType = TFBVideoAudioExportTypeCore.eFBVideoAudioExportFFMPEG;
                FBVideoAudioExportParametersCore.FFMPEGMuxer = VideoFormat;
            }
            FBVideoAudioExportParametersCore.i32VideoTracks = 1;
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters = new TFBVideoEncoderParametersCore[FBVideoAudioExportParametersCore.i32VideoTracks];
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters[0] = new TFBVideoEncoderParametersCore();
            // An explicit VideoEncoder2 choice overrides the per-format VideoEncoder.
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].EncoderInfo = VideoEncoder2 != null ? VideoEncoder2.InfoCore : VideoEncoder.InfoCore;
            int i32VideoWidth = VideoWidth;
            int i32VideoHeight = VideoHeight;
            // The scene may change both values; the encoder sizes and the watermark placement
            // below use the adjusted ones.
            FBSceneCore.FixDimensionsForExport(ref i32VideoWidth, ref i32VideoHeight);
            int i32CanvasWidth = 0;
            int i32CanvasHeight = 0;
            // Canvas dimensions are computed from the adjusted output size and used only for the
            // temporary scene resize.
            FBSceneCore.GetMaximumResonableDimensionsForHighestQuality(i32VideoWidth, i32VideoHeight, ref i32CanvasWidth, ref i32CanvasHeight);
            // Read before TemporaryResize, so it reflects the scene's sizes prior to that call.
            pAllSizesAndPositionsCore = FBSceneCore.GetAllSizesAndPositions();
            Tuple<long, long> tFPS = new Tuple<long, long>((int)VideoFPS, 1);
            // GIF frame rate follows the chosen GIF size instead of VideoFPS: Low 10, Medium 15,
            // High (the default branch) 20.
            if (VideoFormat == ExportParamsVideoFormat.GIF)
            {
                switch (GifVideoResolution)
                {
                    case ExportParamsGifVideoResolution.Low:
                        tFPS = new Tuple<long, long>(10, 1);
                        break;
                    case ExportParamsGifVideoResolution.Medium:
                        tFPS = new Tuple<long, long>(15, 1);
                        break;
                    default:
                        tFPS = new Tuple<long, long>(20, 1);
                        break;
                }
            }
            FBSceneCore.TemporaryResize(i32CanvasWidth, i32CanvasHeight, tFPS);
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].i32VideoWidth = i32VideoWidth;
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].i32VideoHeight = i32VideoHeight;
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].tFPS = tFPS;
            // Variable bitrate driven by the quality level, with a fixed GOP of 30 frames, 2
            // B-frames and 2 reference frames.
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].VideoBitrateQualityMode = TFBBitrateQualityModeCore.eFBBitrateQualityVBR;
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].i32QualityLevel_min_1_max_100 = (int)VideoQuality;
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].i32GOPSize = 30;
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].i32BFramesNum = 2;
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].i32RefFramesNum = 2;
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].bEnableCabac = true;
            FBVideoAudioExportParametersCore.FBVideoEncoderParameters[0].bLowLatency = false;
            // An audio track is added only when the source has audio and the output is not GIF;
            // otherwise the audio fields stay at their defaults.
            if (AudioAvailable && VideoFormat != ExportParamsVideoFormat.GIF)
            {
                FBVideoAudioExportParametersCore.i32AudioTracks = 1;
                FBVideoAudioExportParametersCore.FBAudioEncoderParameters = new TFBAudioEncoderParametersCore[FBVideoAudioExportParametersCore.i32AudioTracks];
                FBVideoAudioExportParametersCore.FBAudioEncoderParameters[0] = new TFBAudioEncoderParametersCore();
                FBVideoAudioExportParametersCore.FBAudioEncoderParameters[0].EncoderInfo = AudioEncoder.InfoCore;
                FBVideoAudioExportParametersCore.FBAudioEncoderParameters[0].i32AudioBitrateKbps = (int)AudioBitrate;
            }
            // Watermark spans 30% of the output width, keeps the image's aspect ratio, is centered
            // horizontally and ends 16 pixels above the bottom edge. At width 1280 the overlay is
            // 384 wide, from 448 to 832.
            if (FBUtils.FBCommon.IsLicenseLimited)
            {
                BitmapImage bitmapImage = new BitmapImage(new Uri("pack://application:,,,/Images/watermark.png"));
                int overlayWidth = (int)(i32VideoWidth * 0.3);
                int overlayHeight = (int)((bitmapImage.PixelHeight / (double)bitmapImage.PixelWidth) * overlayWidth);
                FBVideoAudioExportParametersCore.OverlayBitmap = bitmapImage;
                FBVideoAudioExportParametersCore.i32OverlayLeft = (i32VideoWidth - overlayWidth) / 2;
                FBVideoAudioExportParametersCore.i32OverlayRight = FBVideoAudioExportParametersCore.i32OverlayLeft + overlayWidth;
                FBVideoAudioExportParametersCore.i32OverlayBottom = i32VideoHeight - 16;
                FBVideoAudioExportParametersCore.i32OverlayTop = FBVideoAudioExportParametersCore.i32OverlayBottom - overlayHeight;
            }
            return FBVideoAudioExportParametersCore;
        }

    }
}
