/*
 * Holds the screen recorder's saved options and the scheduled-recording entries among them.
 * FBRecorderSettings is filled with defaults by Reset and stored as RecorderSettings.json through
 * the base settings class. After Load it is fixed up: a notice flag for upgrades from older
 * versions, the current version stamp, a fallback save folder and a cleanup of webcam background
 * images. Those images are GUID-named .dat files in a WebcamBackground folder under the custom
 * data path. The code keeps VideoCaptureBackgroundImages and that folder in step, deleting files
 * that no entry names and dropping entries that have no file or lie past the size cap.
 * FBScheduledTask is a cloneable record of one scheduled capture with its own defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

using PrideVex;
using BBLogLibraryCore;
using System.Windows.Media.Imaging;
using FBTypesCore;

namespace FBUtils
{
    [Serializable]
    public class FBScheduledTask : ICloneable
    {
        /// <summary>
        /// A new value is made for each new task. Clone copies it, so a clone carries the same Id
        /// as its source.
        /// </summary>
        public Guid Id;

        public bool IsEnabled;

        public string Name;

        public DateTime StartTime;

        public DateTime EndTime;

        public bool UseDuration;

        public FBScheduledTaskRepeat Repeat;

        public FBRecordingAreaMode RecordingAreaMode;

        public string RecordingDisplay;

        public Int32Rect RegionRect;

        public bool AudioMicEnabled;

        public bool AudioPCEnabled;

        public FBScheduledTaskEnd FinishAction;

        public FBScheduledTaskError LastError;

        public FBScheduledTaskStatus Status;

        /// <summary>
        /// A new task is set ten minutes ahead with a ten-minute span: created at 12:00, it starts
        /// at 12:10 and ends at 12:20. It starts enabled and active, with no repeat, no finish
        /// action and no error.
        /// </summary>
        public FBScheduledTask() {
            this.Id = Guid.NewGuid();
            this.IsEnabled = true;
            this.StartTime = DateTime.Now.AddMinutes(10);
            this.EndTime = this.StartTime.AddMinutes(10);
            this.UseDuration = false;
            this.Repeat = FBScheduledTaskRepeat.None;
            this.FinishAction = FBScheduledTaskEnd.Nothing;
            this.LastError = FBScheduledTaskError.None;
            this.Status = FBScheduledTaskStatus.Active;
        }

        /// <summary>
        /// Shallow member-wise copy. Reference fields would be shared, while value fields such as
        /// Id, the times and RegionRect are duplicated.
        /// </summary>
        public virtual Object Clone()
        {
            return base.MemberwiseClone();
        }
    }


    [Serializable]
    public class FBRecorderSettings : FBSettings
    {
        /// <summary>
        /// Base cap for the background image list. CheckWebcamBackgroundImages adds the number of
        /// disabled predefined backgrounds to it.
        /// </summary>
        public const int MaxVideoCaptureBackgroundImages = 29;

        public bool                ScreenCaptureEnabled;

        public TFBCaptureModeCore  ScreenCaptureMode;

        public Int32Rect           RegionRect;

        public bool                RegionSizeARLocked;

        public bool                SnapRegionDragging;

        public TFBVideoEncoderTypeCore  VideoEncoderType;

        public string              VideoEncoderName;

        public bool                IsVideoEncoderHardware;

        public int                 FPS;

        public TFBGraphicsManagerTypeCore PreferredD3DEngine;

        public bool                ScreenCaptureTrackPerMonitor;

        public int                 VideoEncoderQuality;

        public  bool               UseVideoEncoderHardware;


        //
        // Microphone recording parameters
        //

        /// <summary>
        /// Use microphone
        /// </summary>
        public bool                AudioMicEnabled;

        /// <summary>
        /// Audio endpoitn - microphone
        /// </summary> 
        public string              AudioMicEndpoint;

        public int                 AudioMicVolumeGainPercents;

        /// <summary>
        /// Microphone is asio
        /// </summary>
        public bool                AudioMicIsASIO;

        public bool                AudioMicRemoveNoise;

        /// <summary>
        /// For choosed asio endpoint
        /// </summary>
        public Int32               AudioAsioVolumePercents;


        // 
        // Recording PC-sound(Wasapi) parameters
        //

        /// <summary>
        /// Use PC audio
        /// </summary>
        public bool                AudioPCEnabled;

        /// <summary>
        /// PC audio device endpoint
        /// </summary>
        public string              AudioPCEndpoint;

        public int                 AudioPCVolumePercents;

        /// <summary>
        /// Mix devices, e.g. microphone and speakers into a single stream
        /// </summary>
        public bool                MixAudioEndpoints;


        // 
        // Recording webcam stream capture 
        //

        public bool                VideoCaptureEnabled;

        public bool                VideoCaptureTrackPerDevice;

        /// <summary>
        /// Flip webcam stream horizontally
        /// </summary>
        public bool                VideoCaptureFlipImageHorz;

        /// <summary>
        /// Flip webcam stream vertically
        /// </summary>
        public bool                VideoCaptureFlipImageVert;

        public string              VideoCaptureDevice;

        public int                 VideoCaptureStream;

        public int                 VideoCaptureFormat;

        public Rect                VideoCaptureRect;

        public int                 VideoCaptureBackgroundType;

        /// <summary>
        /// File names, not paths, of images in the WebcamBackground folder. Newest entries come
        /// first, because additions are inserted at the front.
        /// </summary>
        public List<string>        VideoCaptureBackgroundImages;

        /// <summary>
        /// Predefined webcam material backgrounds disabled by user (non-transparent webcam section).
        /// </summary>
        public HashSet<string>     VideoCaptureBackgroundPredfinedDisabled;

        // for current recording in future
        public string              VideoCaptureBackgroundImageFileName;

        public bool                VideoCaptureEnableHD;

        public FBVideoCaptureShape  VideoCaptureShape;

        public bool                WriteRecoveryInfo;

        public FBRecordingAreaMode RecordingAreaMode;

        /// <summary>
        /// Значение имеет только если RecordingAreaMode == FBRecordingAreaMode.FBRecordingAreaMode.Display
        /// </summary>
        public string              RecordingDisplay;


        public string              SavePath;

        public string              HotkeyStartStop;

        public string              HotkeyPauseResume;

        public string              HotkeyRestart;

        public string              HotkeyDiscard;

        public bool                ShowCountdown;

        public List<FBScheduledTask> ScheduledTasks;

        public bool                AutoTrimmingEnabled;

        public int                 AutoTrimmingMinutes;

        public bool                HideToolbarFullscreen;

        public bool                ShowRecordNotification;

        public bool                DebugParametersViewerEnabled;

        public bool                MultiTrackCursor;

        public bool                RecordMouseCursor;

        public bool                ShowHighlightCursor;

        public string              HighlightCursorColor;

        public bool                ShowCursorClicks;

        public string              CursorClicksColor;

        // Use casced duplication api with sync-fallback
        public bool                UseDuplicationAPIFallbackSync;

        // use custom surface pool for d3d
        public bool                GMUseSurfacePool;

        public bool                ShowWebcamTransparentTooltip;

        public bool                LastGDIFallbackUsed;

        public TFBVideoEncoderTypeCore LastVideoEncoderType;

        public bool UseMpeg4Part2Encoder;

        public bool PrecheckMousePositionForDuplicationAPI;

        public bool FFMpegDebugLogEnabled;

        /// <summary>
        /// Chooses the recordings root: the user's Videos folder, or Documents when Videos is
        /// unavailable. It then adds an application subfolder, makes the path absolute with
        /// GetFullPath and creates it if absent. If both special folders fail, it only logs and
        /// carries on with the path it has.
        /// </summary>
        private string GetBaseDefaultPath()
        {
            var MyVideosPath = System.Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create);

            if( !Directory.Exists(MyVideosPath) )
            {
                BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Failed accessing MyVideos folder: {0}", MyVideosPath);

                MyVideosPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
                if( !Directory.Exists(MyVideosPath) ) { BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Failed accessing MyDocuments folder: {0}", MyVideosPath); }
            }

            MyVideosPath = Path.Combine(MyVideosPath, "Flashback Express 7");
            MyVideosPath = Path.GetFullPath(MyVideosPath);
            
            if( !Directory.Exists(MyVideosPath) ) { BBUtils.TryCreateDirectory(MyVideosPath); }

            return MyVideosPath;
        }

        /// <summary>
        /// Sets SavePath to a Recordings subfolder of that root and creates it when missing. Reset
        /// uses it, and so does Load when the stored folder no longer exists.
        /// </summary>
        private void SetDefaultSavePath()
        {
            var MyVideosPath = Path.Combine(GetBaseDefaultPath(), "Recordings");

            this.SavePath = MyVideosPath;

            if( !Directory.Exists(MyVideosPath) ) { BBUtils.TryCreateDirectory(this.SavePath); }
        }

        /// <summary>
        /// Two passes keep the list and the folder consistent. First, entries whose file is gone or
        /// whose index reaches the cap are removed. The cap is MaxVideoCaptureBackgroundImages plus
        /// the count of disabled predefined backgrounds, so with 2 disabled it is 31 and indices 31
        /// and up are dropped. Second, any file in the folder that no remaining entry names is
        /// deleted. The folder must exist, because enumerating a missing directory throws.
        /// </summary>
        private void CheckWebcamBackgroundImages()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // removing missing files..

            int MaxBackGroundImageIndex = this.VideoCaptureBackgroundPredfinedDisabled.Count + FBRecorderSettings.MaxVideoCaptureBackgroundImages;

            for( int i = 0; i < this.VideoCaptureBackgroundImages.Count; i++ )
            {
                if( i >= MaxBackGroundImageIndex || !File.Exists(Path.Combine(FBProjectSettings.GetCustomDataPath(), "WebcamBackground", this.VideoCaptureBackgroundImages[i])) )
                {
                    this.VideoCaptureBackgroundImages.RemoveAt(i);
                    // Steps back so the entry that shifted into slot i after RemoveAt is checked
                    // too.
                    i--;
                }
            }

            // removing unused files..

            foreach(var FilePath in Directory.EnumerateFiles(Path.Combine(FBProjectSettings.GetCustomDataPath(), "WebcamBackground")))
            {
                // Compares by file name only, matching how entries are stored.
                if( !this.VideoCaptureBackgroundImages.Contains(Path.GetFileName(FilePath)) )
                {
                    BBUtils.TryDeleteFile(FilePath);
                }
            }

            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Reset supplies every default. If it fails, the base resources are released and the
        /// exception is rethrown.
        /// </summary>
        public FBRecorderSettings()
        {
            try
            {
                    this.Reset();
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Restores all defaults in place and replaces the background list, the disabled set and
        /// the scheduled task list with new empty ones. It also creates the WebcamBackground folder
        /// and resets SavePath to the default Recordings folder, so calling it touches the file
        /// system.
        /// </summary>
        public void Reset()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            this.ScreenCaptureEnabled                  = true;
            this.RecordingAreaMode                     = FBRecordingAreaMode.Fullscreen;
            this.RecordingDisplay                      = null;
            this.RegionRect.X                          = 0;
            this.RegionRect.Y                          = 0;
            this.RegionRect.Width                      = 0;
            this.RegionRect.Height                     = 0;
            this.RegionSizeARLocked                    = false;
            this.SnapRegionDragging                    = false;
            this.VideoEncoderType                      = TFBVideoEncoderTypeCore.D3DAcceleration;
            this.VideoEncoderName                      = "";
            this.IsVideoEncoderHardware                = true;
            this.UseVideoEncoderHardware               = true;
            this.FPS                                   = 0;
            this.ScreenCaptureMode                     = TFBCaptureModeCore.Disabled;
            this.PreferredD3DEngine                    = TFBGraphicsManagerTypeCore.None;
            this.ScreenCaptureTrackPerMonitor          = false;
            this.VideoEncoderQuality                   = 100;

            // Wasapi
            this.AudioMicEnabled                       = true;
            this.AudioMicEndpoint                      = "";
            this.AudioMicVolumeGainPercents            = 0;
            this.AudioMicIsASIO                        = false;
            this.AudioMicRemoveNoise                   = true;
            this.AudioAsioVolumePercents               = 100;

            // Wasapi
            this.AudioPCEnabled                        = false;
            this.AudioPCEndpoint                       = "";
            this.AudioPCVolumePercents                 = 100;
            this.MixAudioEndpoints                     = false;

            // Webcam
            this.VideoCaptureEnabled                   = false;
            this.VideoCaptureDevice                    = "";
            this.VideoCaptureStream                    = 0;
            this.VideoCaptureFormat                    = -1;
            this.VideoCaptureRect                      = new Rect(0,0,0,0);
            this.VideoCaptureTrackPerDevice            = true;
            this.VideoCaptureFlipImageHorz             = false;
            this.VideoCaptureFlipImageVert             = false;
            this.VideoCaptureBackgroundType            = -1;
            this.VideoCaptureBackgroundImages          = new List<string>();
            this.VideoCaptureBackgroundPredfinedDisabled = new HashSet<string>();
            this.VideoCaptureBackgroundImageFileName   = "";
            this.VideoCaptureEnableHD                  = false;
            this.VideoCaptureShape                     = FBVideoCaptureShape.RoundCorners;


            this.WriteRecoveryInfo                     = true;

            this.HotkeyStartStop                       = "CTRL+VK_F12";
            this.HotkeyPauseResume                     = "CTRL+VK_F11";
            this.HotkeyRestart                         = "CTRL+VK_F10";
            this.HotkeyDiscard                         = "CTRL+VK_F9";

            this.ShowCountdown                         = true;
            this.ScheduledTasks                        = new List<FBScheduledTask>();
            this.AutoTrimmingEnabled                   = false;
            this.AutoTrimmingMinutes                   = 5;

            this.HideToolbarFullscreen                 = false;
            this.ShowRecordNotification                = true;
            this.DebugParametersViewerEnabled          = false;

            this.RecordMouseCursor                     = true;
            this.MultiTrackCursor                      = true;
            this.ShowHighlightCursor                   = false;
            this.HighlightCursorColor                  = "#B2FFEE56";
            this.ShowCursorClicks                      = false;
            this.CursorClicksColor                     = "#B2FFEE56";

            this.ShowWebcamTransparentTooltip          = true;

            this.LastGDIFallbackUsed                   = false;
            this.LastVideoEncoderType                  = TFBVideoEncoderTypeCore.CPU;
            this.UseDuplicationAPIFallbackSync         = true;

            this.GMUseSurfacePool                      = false;
            this.UseMpeg4Part2Encoder                  = false;
            this.PrecheckMousePositionForDuplicationAPI   = false;
            this.FFMpegDebugLogEnabled                 = false;

            // Creates the folder that CheckWebcamBackgroundImages enumerates and the image helpers
            // write into.
            BBUtils.TryCreateDirectory(Path.Combine(FBProjectSettings.GetCustomDataPath(), "WebcamBackground"));

            this.SetDefaultSavePath();

            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Hides the base Save behind a fixed file name, RecorderSettings.json, and passes
        /// checkLoad through to the base writer.
        /// </summary>
        public new void Save(bool checkLoad = true)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            this.Save("RecorderSettings.json", this, null, checkLoad);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Loads RecorderSettings.json through the base loader, then applies fixes in order. The
        /// upgrade check reads PreviousVersion before Version is restamped with the running
        /// application's version. The save folder and background images are checked last, so they
        /// work on the loaded values.
        /// </summary>
        public static FBRecorderSettings Load()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            FBRecorderSettings Settings = (FBRecorderSettings)FBSettings.Load("RecorderSettings.json", typeof(FBRecorderSettings), null);

			// v6.10 introduces new feature record floating toolbar. Need to show notification
			if (Settings.PreviousVersion != null && !Settings.PreviousVersion.Equals(""))
			{
				System.Version lastVersion = new System.Version(Settings.PreviousVersion);
				System.Version vDefault = new System.Version("1.0.0.0");
				System.Version v6100 = new System.Version("6.10.0.424");
				if (lastVersion != vDefault && lastVersion < v6100)
				{
					Settings.ShowRecordNotification = true;
				}
			}

            // Stamped after the comparison, so the check above sees the version read from the
            // file.
            Settings.Version = BBUtils.GetApplicationVersion();

            // A stored folder that no longer exists falls back to the default Recordings folder.
            if (!Directory.Exists(Settings.SavePath))
                Settings.SetDefaultSavePath();

            Settings.CheckWebcamBackgroundImages();

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
            return Settings;
        }

        /// <summary>
        /// Maps a stored entry name to its full path in the WebcamBackground folder under the
        /// custom data path. It does not check that the file exists.
        /// </summary>
        public string GetVideoCaptureBackgroundImagePath(string fileName)
        {
            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            var res = Path.Combine(FBProjectSettings.GetCustomDataPath(), "WebcamBackground", fileName);

            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(), "Exit with result: {0}", res);
            return res;
        }

        /// <summary>
        /// Clears the current selection first when it names this file, then drops the entry and
        /// deletes the file. A name not in the list still leads to a delete attempt on that path.
        /// </summary>
        public void RemoveVideoCaptureBackgroundImage(string fileName)
        {
            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            if( fileName == this.VideoCaptureBackgroundImageFileName ) { this.VideoCaptureBackgroundImageFileName = ""; }
            this.VideoCaptureBackgroundImages.Remove(fileName);
            BBUtils.TryDeleteFile(GetVideoCaptureBackgroundImagePath(fileName));

            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Adds an image as a new GUID-named .dat entry and returns true on success. Decoding the
        /// source as a BitmapImage first rejects files that cannot be loaded as images. That
        /// exception, and any thrown while linking or copying, is logged and gives false. Success
        /// triggers a cleanup pass that enforces the cap. Because the new entry is at the front,
        /// with the cap at 29 and a full list, the oldest entry at index 29 is removed and its file
        /// deleted.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool AddVideoCaptureBackgroundImage(string path)
        {
            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            
            bool Rtn = false;

            // Passed by ref to the link helper; its value is not read afterwards.
            bool Rename = false;

            try
            {
                // проверяем корректность картинки
                new BitmapImage(new Uri(path));

                // первоначальный трюк - перемещаем вверх, чтобы был быстрый доступ к только что добавленному изображению
                var dataFile = Guid.NewGuid().ToString() + ".dat";
                // The name is unique for each call, so an image added twice gets two separate
                // entries and files.
                var imagePath = this.GetVideoCaptureBackgroundImagePath(dataFile);

                // сохраняем копию исходного файла в settings
                Rtn = BBUtils.CreateHardLinkOrCopyFile(path, imagePath, ref Rename);

                // если такой трюк с файлом сработал - добавляем запись в список изображений
                if( Rtn )
                { this.VideoCaptureBackgroundImages.Insert(0, dataFile); }
            }
            catch(Exception e)
            {
                BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), e); }

            if( Rtn )
            {
                // на всякий случай - проверяем так ли на самом деле с файлами что написано в файле
                CheckWebcamBackgroundImages();
            }

            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(), "Exit with result: {0}", Rtn ); return Rtn;
        }
    }
}
