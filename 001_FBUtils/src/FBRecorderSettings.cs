/*
 * Holds recorder options (screen region, encoder, audio endpoints, webcam capture, hotkeys,
 * scheduled tasks and trimming), with Reset writing every default and also creating the webcam
 * background folder and a default recordings folder on disk. Custom webcam background images are
 * stored as GUID-named ".dat" files in a "WebcamBackground" folder under the custom data path, and
 * VideoCaptureBackgroundImages holds their names, newest first. AddVideoCaptureBackgroundImage
 * links or copies a file into that folder, then CheckWebcamBackgroundImages trims the list to a
 * cap and deletes folder files that are not listed. RemoveVideoCaptureBackgroundImage drops one
 * name and its file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using PrideVex;
using BBLogLibraryCore;
using FBTypesCore;

namespace FBUtils
{
    [Serializable]
    public class FBRecorderSettings : FBSettings
    {
        /// <summary>
        /// Base cap on kept custom background images; each disabled predefined entry raises it by
        /// one.
        /// </summary>
        public const int MaxVideoCaptureBackgroundImages = 29;

        public string Version;

        public bool ScreenCaptureEnabled;
        public TFBCaptureModeCore ScreenCaptureMode;
        public System.Windows.Int32Rect RegionRect;
        public bool SnapRegionDragging;

        public TFBVideoEncoderTypeCore VideoEncoderType;
        public string VideoEncoderName;
        public bool IsVideoEncoderHardware;
        public int FPS;
        public bool RecordMouseCursor;
        public bool RecordMouseCursorAsTrack;
        public bool HighlightMouseClicks;
        public bool HighlightMouseCursor;
        public TFBGraphicsManagerTypeCore PreferredD3DEngine;
        public bool ScreenCaptureTrackPerMonitor;

        public int VideoEncoderQuality;

        public bool AudioMicEnabled;
        public string AudioMicEndpoint;
        public int AudioMicVolumeGainPercents;
        public bool AudioMicIsASIO;
        public bool AudioMicRemoveNoise;
        public int AudioAsioVolumePercents;

        public bool AudioPCEnabled;
        public string AudioPCEndpoint;
        public int AudioPCVolumePercents;
        public bool MixAudioEndpoints;

        public bool VideoCaptureEnabled;
        public string VideoCaptureDevice;
        public int VideoCaptureStream;
        public int VideoCaptureFormat;
        public Rect VideoCaptureRect;
        public bool VideoCaptureTrackPerDevice;
        public bool VideoCaptureFlipImageHorz;
        public bool VideoCaptureFlipImageVert;
        public int VideoCaptureBackgroundType;
        /// <summary>
        /// Custom background file names, newest at index 0, since additions are inserted at the
        /// front.
        /// </summary>
        public List<string> VideoCaptureBackgroundImages;
        /// <summary>
        /// Each false entry lifts the custom image cap above MaxVideoCaptureBackgroundImages by
        /// one.
        /// </summary>
        public List<bool> VideoCaptureBackgroundPredfinedEnable;
        public string VideoCaptureBackgroundImageFileName;
        public bool VideoCaptureEnableHD;

        public bool WriteRecoveryInfo;

        public FBRecordingAreaMode RecordingAreaMode;
        public string RecordingDisplay;
        public string SavePath;

        public FBWebcamSizeMode WebcamSizeMode;

        public string HotkeyStartStop;
        public string HotkeyPauseResume;
        public string HotkeyRestart;
        public string HotkeyDiscard;
        public string HotkeySwitchWebcamFullscreen;

        public bool ShowCountdown;

        public List<FBScheduledTask> ScheduledTasks;

        public bool AutoTrimmingEnabled;
        public int AutoTrimmingMinutes;
        public bool HideToolbarFullscreen;
        public bool ShowRecordNotification;

        public bool DebugParametersViewerEnabled;

        private string GetBaseDefaultPath()
        {
            // SpecialFolderOption.Create creates the folder when it is absent; the existence check
            // catches a path that still cannot be used and falls back to the Personal (Documents)
            // folder.
            string BaseSavePath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create);
            if (!Directory.Exists(BaseSavePath))
            {
                BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Failed accessing MyVideos folder: {0}", BaseSavePath);
                BaseSavePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
                // A failed fallback is only logged; the subfolder below is still appended to that
                // path.
                if (!Directory.Exists(BaseSavePath))
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Failed accessing MyDocuments folder: {0}", BaseSavePath);
            }

            // The fixed subfolder name is appended to whichever base folder was chosen.
            BaseSavePath = Path.Combine(BaseSavePath, "Flashback Express");
            if (!Directory.Exists(BaseSavePath))
            {
                BBUtils.TryCreateDirectory(BaseSavePath);
            }

            return BaseSavePath;
        }

        private void SetDefaultSavePath()
        {
            string BaseSavePath = GetBaseDefaultPath();
            // SavePath becomes "Recordings" under the base folder, and that folder is created if
            // it is missing.
            this.SavePath = Path.Combine(BaseSavePath, "Recordings");
            if (!Directory.Exists(this.SavePath))
            {
                BBUtils.TryCreateDirectory(this.SavePath);
            }
        }

        private void CheckWebcamBackgroundImages()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // Computes the cap on kept custom images; e.g. with 3 predefined entries set false,
            // PredefinedCount becomes 29 + 3 = 32.
            int PredefinedCount = MaxVideoCaptureBackgroundImages;
            for (int i = 0; i < VideoCaptureBackgroundPredfinedEnable.Count; ++i)
            {
                if (!VideoCaptureBackgroundPredfinedEnable[i])
                {
                    PredefinedCount++;
                }
            }

            // check if custom files exist
            int CustomCounter = PredefinedCount;
            // After RemoveAt, the i-- revisits the same index, which now holds the next entry. An
            // entry is dropped if its index reaches the cap or its file is missing, so with a cap
            // of 32 and 35 names whose files all exist, the last 3 (oldest) are removed.
            for (int i = 0; i < this.VideoCaptureBackgroundImages.Count; ++i)
            {
                if (i >= CustomCounter ||
                    !File.Exists(Path.Combine(FBSettings.GetCustomDataPath(), "WebcamBackground", this.VideoCaptureBackgroundImages[i])))
                {
                    this.VideoCaptureBackgroundImages.RemoveAt(i);
                    i--;
                }
            }

            // remove unused files
            foreach (var filePath in Directory.EnumerateFiles(
                Path.Combine(FBSettings.GetCustomDataPath(), "WebcamBackground")))
            {
                // Any file in the folder whose name is no longer listed is deleted, including the
                // files of entries just trimmed by the cap.
                if (!VideoCaptureBackgroundImages.Contains(Path.GetFileName(filePath)))
                {
                    BBUtils.TryDeleteFile(filePath);
                }
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        public FBRecorderSettings()
        {
            try
            {
                // Reset also touches the disk: it creates the background folder and the default
                // save folder.
                Reset();
            }
            catch (Exception)
            {
                // On failure the partly built object goes to Dispose(true) and the original
                // exception is rethrown.
                Dispose(true);
                throw;
            }
        }

        public void Reset()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            this.ScreenCaptureEnabled = true;
            this.RecordingAreaMode = FBRecordingAreaMode.Fullscreen;
            this.RecordingDisplay = null;
            this.RegionRect.X = 0;
            this.RegionRect.Y = 0;
            this.RegionRect.Width = 0;
            this.RegionRect.Height = 0;
            this.SnapRegionDragging = false;

            this.VideoEncoderType = TFBVideoEncoderTypeCore.NvidiaNvenc;
            this.VideoEncoderName = "";
            this.IsVideoEncoderHardware = true;
            this.FPS = 0;
            this.ScreenCaptureMode = TFBCaptureModeCore.DDAPIAndWinAPI;
            this.RecordMouseCursor = true;
            this.RecordMouseCursorAsTrack = false;
            this.HighlightMouseClicks = false;
            this.HighlightMouseCursor = false;
            this.PreferredD3DEngine = TFBGraphicsManagerTypeCore.DX11;
            this.ScreenCaptureTrackPerMonitor = false;

            this.VideoEncoderQuality = 100;

            this.AudioMicEnabled = true;
            this.AudioMicEndpoint = "";
            this.AudioMicVolumeGainPercents = 0;
            this.AudioMicIsASIO = false;
            this.AudioMicRemoveNoise = true;
            this.AudioAsioVolumePercents = 100;

            this.AudioPCEnabled = false;
            this.AudioPCEndpoint = "";
            this.AudioPCVolumePercents = 100;
            this.MixAudioEndpoints = true;

            this.VideoCaptureEnabled = false;
            this.VideoCaptureDevice = "";
            this.VideoCaptureStream = 0;// PIN_CATEGORY_PREVIEW
            this.VideoCaptureFormat = -1;//default
            this.VideoCaptureRect = new Rect(0, 0, 0, 0);
            this.VideoCaptureTrackPerDevice = false;
            this.VideoCaptureFlipImageHorz = false;
            this.VideoCaptureFlipImageVert = false;
            this.VideoCaptureBackgroundType = -1;
            // Reset replaces both background lists with new empty ones, but files already in the
            // background folder stay until CheckWebcamBackgroundImages next runs and deletes them
            // as unlisted.
            this.VideoCaptureBackgroundImages = new List<string>();
            this.VideoCaptureBackgroundPredfinedEnable = new List<bool>();
            this.VideoCaptureBackgroundImageFileName = "";
            this.VideoCaptureEnableHD = false;

            this.WriteRecoveryInfo = true;

            this.WebcamSizeMode = FBWebcamSizeMode.Small;
            this.HotkeyStartStop = "CTRL+VK_F12";
            this.HotkeyPauseResume = "CTRL+VK_F11";
            this.HotkeyRestart = "CTRL+VK_F10";
            this.HotkeyDiscard = "CTRL+VK_F9";
            this.HotkeySwitchWebcamFullscreen = "CTRL+VK_F8";

            this.ShowCountdown = true;

            this.ScheduledTasks = new List<FBScheduledTask>();
            this.AutoTrimmingEnabled = false;
            this.AutoTrimmingMinutes = 5;
            this.HideToolbarFullscreen = false;
            this.ShowRecordNotification = true;

            this.DebugParametersViewerEnabled = false;

            // Creating the folder here gives the later enumeration and file copies an existing
            // target.
            BBUtils.TryCreateDirectory(Path.Combine(FBSettings.GetCustomDataPath(), "WebcamBackground"));

            SetDefaultSavePath();

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        public string GetVideoCaptureBackgroundImagePath(string fileName)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // Builds the path from the name alone and does not check that the file exists.
            string FileFullPath =
                Path.Combine(FBSettings.GetCustomDataPath(),
                "WebcamBackground",
                fileName);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(),
                        "Exit with result: {0}", FileFullPath);

            return FileFullPath;
        }

        public void RemoveVideoCaptureBackgroundImage(string fileName)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // Clears the current selection when it names the image being removed, so the selection
            // never refers to a deleted file.
            if (fileName == VideoCaptureBackgroundImageFileName)
            {
                VideoCaptureBackgroundImageFileName = "";
            }

            // Remove drops the first matching name and does nothing if the name is absent; the
            // file delete is attempted either way.
            VideoCaptureBackgroundImages.Remove(fileName);
            BBUtils.TryDeleteFile(GetVideoCaptureBackgroundImagePath(fileName));

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        public bool AddVideoCaptureBackgroundImage(string path)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            bool result = false;
            bool hardLinkCreated = false;
            // Loading into a BitmapImage first means a file that is not a readable image, or a
            // path that Uri rejects (such as a relative one), throws and is caught, leaving result
            // false.
            try
            {
                //test if we can load it
                BitmapImage bi = new BitmapImage(new Uri(path));
                //make custom name with ".dat" extension
                string newName = Guid.NewGuid().ToString() + ".dat";

                //filename
                string newPath = GetVideoCaptureBackgroundImagePath(newName);

                // The file is hard-linked where possible and copied otherwise; the new name goes
                // to the front of the list only when this succeeds.
                result = BBUtils.CreateHardLinkOrCopyFile(path, newPath, ref hardLinkCreated);
                if (result)
                {
                    VideoCaptureBackgroundImages.Insert(0, newName);
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

            // Trimming runs only after a successful add, so adding past the cap pushes out the
            // oldest entries and deletes their files.
            if (result)
            {
                CheckWebcamBackgroundImages();
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with result: {0}", result);
            return result;
        }
    }
}
