/*
 * Holds the main window's view-model state for webcam background effects and license limits, plus
 * a static download helper. The constructor wraps WebcamEffectItems in a filtered view that hides
 * the AddNew entry. It then fills the list with built-in effects, predefined background files, the
 * user images stored in settings and a trailing AddNew entry. The selected effect is not stored
 * here: the getter rebuilds it from the settings' VideoCaptureBackgroundType and image file name,
 * and the setter writes those settings and pushes the change to the main window and the webcam
 * preview. Adding and removing images keep the settings, the list and the selection in step.
 */
namespace FBProRecorderUI.Data
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;

    using PrideVex;
    using BBLogLibraryCore;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.Windows.Data;
    using System.Windows;
    using Microsoft.Win32;
    using FBProRecorderUI.Dialogs;
    using System.Reflection;
    using Properties;
    using FBUtils;
    using BBCustomControlsNew;
    using System.Windows.Controls;

    /// <summary>
    /// MainParams class
    /// </summary>
    public class MainParams : BBModelBase
    {
        MainWindow mainWindow = null;

        bool _DevMode = false;

        /// <summary>
        /// A change reassigns the view's filter, and assigning Filter on a ListCollectionView
        /// refreshes which items it shows.
        /// </summary>
        public bool DevMode
        {
            get 
            {
                return _DevMode;
            }
            set
            {
                if (SetProperty(ref _DevMode, value))
                {
                    UpdateWebcamEffectItemsNoAddFilter();
                }
            }
        }

        public static string InstallDir
        {
            get
            {
                return FBUtils.FBCommon.ExecutionFolderPath;
            }
        }

        public bool IsLimited
        {
            get
            {
                return FBUtils.FBCommon.IsLicenseLimited;
            }
        }

        public bool IsLimitedForScheduleRecording
        {
            get
            {
                return FBUtils.FBCommon.IsLicenseLimitedFor(FBUtils.FBCommon.FBLimitation.ScheduleRecording);
            }
        }

        public bool IsLimitedForRecordingTime
        {
            get
            {
                return FBUtils.FBCommon.IsLicenseLimitedFor(FBUtils.FBCommon.FBLimitation.RecordingTime);
            }
        }

        /// <summary>
        /// Holds every effect in display order. The AddNew entry is kept last so that new user
        /// images can be inserted before it.
        /// </summary>
        public ObservableCollection<FBWebcamEffectItem> WebcamEffectItems { get; private set; } = new ObservableCollection<FBWebcamEffectItem>();
        /// <summary>
        /// Shows the same items as WebcamEffectItems without the AddNew entry. It must exist before
        /// a filter is set, and the constructor creates it first for that reason.
        /// </summary>
        public ICollectionView WebcamEffectItemsNoAdd { get; private set; }

        /// <summary>
        /// Resolved on each access through the application's main window, so that window must be a
        /// MainWindow when this is read.
        /// </summary>
        RegionFrame regionFrame => (((App)Application.Current).MainWindow as MainWindow).regionFrame;

        private App app => (App)Application.Current;

        public static string PredefinedWebcamBackgroundsFolder
        {
            get
            {
                return Path.Combine(MainParams.InstallDir, "WebcamBackgrounds");
            }
        }

        /// <summary>
        /// Derived from settings on every read. Type 1 picks Blur, 5 picks Transparent, 3 picks the
        /// first Image or UserImage whose file name equals the stored file name, and any other
        /// value picks NoEffect. Returns null when no item matches, for example when the stored
        /// file name belongs to no listed image.
        /// </summary>
        public FBWebcamEffectItem SelectedWebcamEffect
        {
            get
            {
                switch (app.recorderSettings.VideoCaptureBackgroundType)
                {
                    case 1:
                        return WebcamEffectItems.FirstOrDefault(x => x.Kind == FBWebcamEffectKind.Blur);
                    case 5:
                        return WebcamEffectItems.FirstOrDefault(x => x.Kind == FBWebcamEffectKind.Transparent);
                    case 3:
                        // Only file names are compared. If a predefined image and a user image
                        // share a file name, both match and the earlier one wins, which is the
                        // predefined entry.
                        return WebcamEffectItems.FirstOrDefault(x => (x.Kind == FBWebcamEffectKind.Image ||
                             x.Kind == FBWebcamEffectKind.UserImage) && Path.GetFileName(x.BackgroundImageSource) == app.recorderSettings.VideoCaptureBackgroundImageFileName);
                    default:
                        return WebcamEffectItems.FirstOrDefault(x => x.Kind == FBWebcamEffectKind.NoEffect);
                }
            }
            // The change notification is raised only when UpdateSelectedWebcamEffect reports that
            // the settings changed.
            set
            {
                if (UpdateSelectedWebcamEffect(value))
                {
                    OnPropertyChanged(nameof(SelectedWebcamEffect));
                }
            }
        }

        /// <summary>
        /// Counts only UserImage items, so predefined images and built-in effects do not count
        /// toward the limit. At 29 or more, AddWebcamEffect opens no file dialog.
        /// </summary>
        public bool MaxWebcamEffectsReached
        {
            get
            {
                int imageCount = WebcamEffectItems.Count(x => x.Kind == FBWebcamEffectKind.UserImage);
                return imageCount >= 29;
            }
        }

        public FBVideoCaptureShape WebcamShape
        {
            get
            {
                return app.recorderSettings.VideoCaptureShape;
            }
            set
            {
                SetProperty(ref app.recorderSettings.VideoCaptureShape, value);
            }
        }

        public bool RegionSizeARLocked
        {
            get
            {
                return app.recorderSettings.RegionSizeARLocked;
            }
            set
            {
                SetProperty(ref app.recorderSettings.RegionSizeARLocked, value);
            }
        }

        public MainParams(MainWindow mainWindow)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            this.mainWindow = mainWindow;
            // The view wraps the live collection, so items added later by InitWebcamEffects and
            // AddWebcamEffect appear in it, filtered.
            WebcamEffectItemsNoAdd = new ListCollectionView(WebcamEffectItems);
            UpdateWebcamEffectItemsNoAddFilter();

            InitWebcamEffects();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void UpdateWebcamEffectItemsNoAddFilter()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            WebcamEffectItemsNoAdd.Filter = (obj) => {
                return (obj as FBWebcamEffectItem)?.Kind != FBWebcamEffectKind.AddNew;
            };

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        string[] PredefinedWebcamBackgrounds;

        void InitPredefinedWebcamBackgrounds()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Keeps only the file names of the install folder's background files.
            // Directory.EnumerateFiles throws if that folder does not exist, and the exception
            // would stop the constructor.
            PredefinedWebcamBackgrounds = Directory.EnumerateFiles(PredefinedWebcamBackgroundsFolder).Select<string, string>(x => Path.GetFileName(x)).ToArray();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Builds the list in a fixed order: NoEffect, Transparent, Blur, each predefined
        /// background that settings do not mark as disabled, each user image, then AddNew. NoEffect
        /// therefore sits at index 0, and that is the item RemoveWebcamEffect falls back to.
        /// </summary>
        void InitWebcamEffects()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitPredefinedWebcamBackgrounds();

            AddWebcamEffectInternal(FBWebcamEffectKind.NoEffect, null, "/Images/background_effect_noeffect_x2.png");
            AddWebcamEffectInternal(FBWebcamEffectKind.Transparent, null, "/Images/background_effect_remove_x2.png");
            AddWebcamEffectInternal(FBWebcamEffectKind.Blur, null, "/Images/background_effect_blur_x2.png");

            for (int i = 0; i < PredefinedWebcamBackgrounds.Length; i++)
            {
                if (!app.recorderSettings.VideoCaptureBackgroundPredfinedDisabled.Contains(PredefinedWebcamBackgrounds[i]))
                {
                    AddWebcamEffectInternal(FBWebcamEffectKind.Image, null, PredefinedWebcamBackgrounds[i]);
                }
            }

            // User images are stored in settings by name and turned into full paths here. Their
            // BackgroundImageSource is therefore a path, unlike predefined Image items, which keep
            // a bare file name.
            foreach (var image in app.recorderSettings.VideoCaptureBackgroundImages)
            {
                string imagePath = app.recorderSettings.GetVideoCaptureBackgroundImagePath(image);
                AddWebcamEffectInternal(FBWebcamEffectKind.UserImage, null, imagePath);
            }

            AddWebcamEffectInternal(FBWebcamEffectKind.AddNew);

            // The selection and the limit are derived from the list and the settings, so bindings
            // are told to read them again once the list is complete.
            OnPropertyChanged(nameof(SelectedWebcamEffect));
            OnPropertyChanged(nameof(MaxWebcamEffectsReached));

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Inserts a new item before beforeEl, or appends it when beforeEl is null or not in the
        /// list, and returns the new item. Example: with 10 items and beforeEl at index 9, the new
        /// item goes to index 9 and beforeEl moves to index 10.
        /// </summary>
        FBWebcamEffectItem AddWebcamEffectInternal(FBWebcamEffectKind kind, string label = null, string background = null, FBWebcamEffectItem beforeEl = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            int beforeElIndex = -1;

            if (beforeEl != null)
            {
                beforeElIndex = WebcamEffectItems.IndexOf(beforeEl);
            }

            if (beforeElIndex == -1)
            {
                beforeElIndex = WebcamEffectItems.Count;
            }

            var item = new FBWebcamEffectItem() { Kind = kind, Label = label, BackgroundImageSource = background };
            WebcamEffectItems.Insert(beforeElIndex,
                item);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return item;
        }

        /// <summary>
        /// License limits are read on demand, so after a license change only the notifications need
        /// raising for bindings to pick up the new values.
        /// </summary>
        public void OnLicenseUpdated()
        {
            OnPropertyChanged(nameof(IsLimitedForScheduleRecording));
            OnPropertyChanged(nameof(IsLimitedForRecordingTime));
        }
        /// <summary>
        /// Lets callers make bindings read the selection again after they change the settings it is
        /// derived from.
        /// </summary>
        public void SignalSelectedWebcamEffect()
        {
            OnPropertyChanged(nameof(SelectedWebcamEffect));
        }

        /// <summary>
        /// Updates webcam effect selection and return true is something has changed.
        /// </summary>
        bool UpdateSelectedWebcamEffect(FBWebcamEffectItem value)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            int effectType = app.recorderSettings.VideoCaptureBackgroundType;
            string imageFileName = app.recorderSettings.VideoCaptureBackgroundImageFileName;

            // Maps the chosen kind to the settings' numeric type: null or NoEffect to -1, Blur to
            // 1, Transparent to 5, and Image or UserImage to 3 together with the image's file
            // name. An AddNew item matches no branch, so both values keep their current settings
            // and nothing changes. Other kinds keep the stored file name, so picking Blur after an
            // image leaves that file name in settings.
            if (value == null || value.Kind == FBWebcamEffectKind.NoEffect)
            {
                effectType = -1;
            }
            else if (value.Kind == FBWebcamEffectKind.Blur)
            {
                effectType = 1;
            }
            else if (value.Kind == FBWebcamEffectKind.Transparent)
            {
                effectType = 5;
            }
            else if (value.Kind == FBWebcamEffectKind.Image || value.Kind == FBWebcamEffectKind.UserImage)
            {
                effectType = 3;
                imageFileName = Path.GetFileName(value.BackgroundImageSource);
            }

            bool changed = false;

            // Settings and the preview are touched only when the type or the file name differs, so
            // selecting the current effect again returns false.
            if (effectType != app.recorderSettings.VideoCaptureBackgroundType ||
                imageFileName != app.recorderSettings.VideoCaptureBackgroundImageFileName)
            {
                app.recorderSettings.VideoCaptureBackgroundType = effectType;
                app.recorderSettings.VideoCaptureBackgroundImageFileName = imageFileName;
                // For image backgrounds, the main window loads the newly named image and resizes
                // it to the preview's current format width and height.
                if (app.recorderSettings.VideoCaptureBackgroundType == 3)
                {
                    mainWindow.LoadWebcamBackgroundImage();
                    mainWindow.CheckAndResizeBackgroundImage(regionFrame.webcamPreviewControl.FormatWidth, regionFrame.webcamPreviewControl.FormatHeight);
                }

                // The stored -1 for no effect is not cast; the enum's default value is passed
                // instead. The values 1, 3 and 5 are cast directly.
                FBRecorderCore.TFBBackgroundTypesCore backgroundType = default(FBRecorderCore.TFBBackgroundTypesCore);
                if (app.recorderSettings.VideoCaptureBackgroundType != -1)
                {
                    backgroundType = (FBRecorderCore.TFBBackgroundTypesCore)app.recorderSettings.VideoCaptureBackgroundType;
                }
                regionFrame.webcamPreviewControl.ChangeBackgroundType(backgroundType);

                changed = true;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", changed);

            return changed;
        }

        /// <summary>
        /// Ignores null items and any kind other than Image or UserImage.
        /// </summary>
        public void RemoveWebcamEffect(FBWebcamEffectItem item)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (item?.Kind == FBWebcamEffectKind.Image || item?.Kind == FBWebcamEffectKind.UserImage)
            {
                // A predefined image is deleted from the download cache and recorded as disabled
                // in settings, so InitWebcamEffects skips it the next time the list is built. A
                // user image is removed from settings by its file name.
                if (item?.Kind == FBWebcamEffectKind.Image)
                {
                    BBUtils.TryDeleteFile(item.LocalImagePath);
                    app.recorderSettings.VideoCaptureBackgroundPredfinedDisabled.Add(item.BackgroundImageSource);
                }
                else
                {
                    app.recorderSettings.RemoveVideoCaptureBackgroundImage(Path.GetFileName(item.BackgroundImageSource));
                }

                // Must be computed before removal, because afterwards the getter can no longer
                // find the removed item and would return null.
                bool wasSelected = item == SelectedWebcamEffect;

                WebcamEffectItems.Remove(item);

                // Falls back to the first item, which is NoEffect as built by InitWebcamEffects.
                // This happens when the removed item was selected or when the selection no longer
                // resolves to any item.
                if (wasSelected || SelectedWebcamEffect == null)
                {
                    SelectedWebcamEffect = WebcamEffectItems[0];
                }

                OnPropertyChanged(nameof(SelectedWebcamEffect));
                OnPropertyChanged(nameof(MaxWebcamEffectsReached));
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Asks the user for an image file, registers it in settings, inserts a UserImage item
        /// before AddNew and selects it. Does nothing when the user-image limit is reached or the
        /// dialog is dismissed, and shows an error dialog when settings reject the file.
        /// </summary>
        public void AddWebcamEffect()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!MaxWebcamEffectsReached)
            {
                var openFileDialog = new OpenFileDialog();
                openFileDialog.Title = Resources.Select_image;
                openFileDialog.Filter = Resources.Dialog_image_filter;
                bool? dialogRes = openFileDialog.ShowDialog();

                if (dialogRes == true)
                {
                    if (app.recorderSettings.AddVideoCaptureBackgroundImage(openFileDialog.FileName))
                    {
                        var insertBeforeItem = WebcamEffectItems.FirstOrDefault(x => x.Kind == FBWebcamEffectKind.AddNew);
                        // The item's path is built from the first entry of the settings' image
                        // list after the add succeeds.
                        string imagePath = app.recorderSettings.GetVideoCaptureBackgroundImagePath(app.recorderSettings.VideoCaptureBackgroundImages[0]);
                        var newItem = AddWebcamEffectInternal(FBWebcamEffectKind.UserImage, null, imagePath, insertBeforeItem);
                        SelectedWebcamEffect = newItem;
                        OnPropertyChanged(nameof(MaxWebcamEffectsReached));
                    }
                    else
                    {
                        BBDialog.Show(Resources.Failed_loading_image, ((Window)mainWindow).Title);
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Downloads url to path. Returns true on success, false on failure, and null when url is
        /// null or empty or the user cancels the progress dialog. With showDialog set, the modal
        /// progress dialog decides the result; without it, the call waits for the downloader to
        /// finish.
        /// </summary>
        public static bool? DownloadMediaFromUrl(string url, string path, bool showDialog)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool? res = default(bool?);

            if (!string.IsNullOrEmpty(url))
            {
                BBProgressDialog dlg = null;
                if (showDialog)
                {
                    dlg = BBProgressDialog.Create(new BBProgressDialogOptions() { Caption = FBConst.AppNameFriendly, Text = FBProRecorderUI.Properties.Resources.Downloading_media_d, VisibilityDelay = TimeSpan.FromSeconds(1) });
                }

                bool downloadComplete = false;
                res = false;

                using (BBFileDownloader fileDownloader = new BBFileDownloader())
                {
                    // Progress updates are posted to the application dispatcher before they touch
                    // the dialog, and they are skipped when no dialog exists.
                    fileDownloader.Progress += (current, total, customData) => 
                    {
                        if (dlg != null)
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() => 
                            {
                                dlg.Maximum = total;
                                dlg.Progress = current;
                            }));
                        }
                    };

                    fileDownloader.Complete += (success, customData) => 
                    {
                        downloadComplete = success;
                        if (dlg != null)
                        {
                            // Closes the dialog with the download outcome, unless the dialog
                            // already has a result, for instance because the user closed it.
                            if (dlg.DialogResult == null)
                            {
                                dlg.DialogResult = success;
                            }
                        }
                    };

                    // If the download cannot start, res stays false and the failure is logged
                    // below.
                    if (fileDownloader.StartDownload(url, path))
                    {
                        res = true;

                        if (dlg != null)
                        {
                            // ShowDialog blocks until the Complete handler or the user sets a
                            // dialog result. Any result other than true counts as failure.
                            res = dlg.ShowDialog() == true;
                        }
                        else
                        {
                            fileDownloader.WaitDownloadFinish();
                            res = downloadComplete;
                        }

                        // On failure the download is cancelled. A cancelled dialog turns the
                        // result into null, so callers can tell a cancellation from a failure.
                        if (res == false)
                        {
                            if (dlg?.IsCancelled == true)
                            {
                                res = null;
                            }

                            fileDownloader.Cancel();
                        }
                    }

                    // Logs an error whenever the Complete handler did not report success,
                    // including when the download failed to start or the user cancelled.
                    if (!downloadComplete)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Failed downloading url: {0}", url);
                    }
                }
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "No download url");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);

            return res;
        }
    }
}
