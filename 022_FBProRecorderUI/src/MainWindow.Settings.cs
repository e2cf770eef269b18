/*
 * Syncs the main window's capture controls with the stored recorder settings: screen area,
 * microphone, system audio and webcam. LoadSettings normalizes the stored values, then runs one
 * loader per source; each loader picks a menu entry, writes the choice back into
 * app.recorderSettings, checks exactly that entry and refreshes the source's label. Toggle and
 * menu click handlers write the new state into the settings first and then rerun the matching
 * loader, so the loaders stay the single place where a choice is checked against the devices
 * present. ShowSettings runs the modal settings dialog with hotkeys unregistered, and keeps it in
 * currentSettingsDialog so the Closing handler can reach it.
 */
using FBEditorCore;
using FBRecorderCore;
using NorvoFenNew;
using FBThirdPartyToolkit.MahApps;
using FBTypesCore;
using FBUtils;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

using BBLogLibraryCore;
using BBAudioCore;
using FBProRecorderUI.Data;
using FBProRecorderUI.Properties;

namespace FBProRecorderUI
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Reconciles the webcam background effect with the stored background type after the video
        /// capture settings are loaded.
        /// </summary>
        private void UpdateWebcamBackgroundImage()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The effect is cleared only when the image fails to load while the
            // remove-background-image mode is set; in every other case, including a failed load
            // under another mode, the current effect is signalled again so listeners refresh.
            if (!LoadWebcamBackgroundImage() && app.recorderSettings.VideoCaptureBackgroundType == (int)TFBBackgroundTypesCore.FBRemoveBackgroundImage)
            {
                MainParams.SelectedWebcamEffect = null;
            }
            else
            {
                MainParams.SignalSelectedWebcamEffect();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Entry point that normalizes stored values and then loads every source in turn; the
        /// webcam background is handled last, after the capture device has been resolved.
        /// </summary>
        void LoadSettings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Clamps the trimming length into 1..60 minutes, so a stored 0 becomes 1 and a stored
            // 90 becomes 60.
            app.recorderSettings.AutoTrimmingMinutes = Math.Min(60, Math.Max(1, app.recorderSettings.AutoTrimmingMinutes));

            // A value of -1 means no background type is set and is left alone; any other value
            // outside AllowedBackgroundEffects drops the selected effect.
            if (app.recorderSettings.VideoCaptureBackgroundType != -1 && !AllowedBackgroundEffects.Contains((TFBBackgroundTypesCore)app.recorderSettings.VideoCaptureBackgroundType))
            {
                MainParams.SelectedWebcamEffect = null;
            }

            LoadScreenVideoSettings();
            LoadAudioMicSettings();
            LoadAudioPCSettings();
            LoadVideoCaptureSettings();
            UpdateWebcamBackgroundImage();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Resolves the screen-capture part of the settings: the area mode, the encoder list, the
        /// target display, the graphics engine, the capture mode and the frame rate.
        /// </summary>
        void LoadScreenVideoSettings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Window and Unused area modes are not restored at load time; both fall back to a
            // custom region.
            if (app.recorderSettings.RecordingAreaMode == FBRecordingAreaMode.Window || app.recorderSettings.RecordingAreaMode == FBRecordingAreaMode.Unused)
            {
                app.recorderSettings.RecordingAreaMode = FBRecordingAreaMode.CustomSize;
            }

            // The H.264 encoder list is enumerated once and then cached in the field for later
            // calls.
            if (videoEncoders == null)
            {
                videoEncoders = TFBVideoEncoderParametersCore.EnumerateH264Encoders(true);
            }

            // Only an unset display is filled in, and only when adapters exist: the primary output
            // is preferred, otherwise the first one in the list. This runs before the selection,
            // title and region calls below.
            if (app.recorderSettings.RecordingDisplay == null)
            {
                if (displayAdaptersList.Length > 0)
                {
                    TDisplayAdapterOutputCore primaryDisplayAdapterOuptutCore = displayAdaptersList.FirstOrDefault(x => x.bPrimary);
                    if (primaryDisplayAdapterOuptutCore != null)
                    {
                        app.recorderSettings.RecordingDisplay = primaryDisplayAdapterOuptutCore.sName;
                    }
                    else
                    {
                        app.recorderSettings.RecordingDisplay = displayAdaptersList[0].sName;
                    }
                }
            }
            SetFullscreenSelection();
            UpdateScreenTitle();
            regionFrame.SetSelectionRect(GetRecordingAreaRect());

            // Engine choice falls through in order: DX11 when D3D11 is supported, then the d2d1
            // engine if its features are reported as supported, otherwise None.
            if (bD3D11Supported)
            {
                app.recorderSettings.PreferredD3DEngine = TFBGraphicsManagerTypeCore.DX11;
            }
            else if (TFBRecorderCore.AreFeaturesOfGraphicsEngineSupported(TFBGraphicsManagerTypeCore.d2d1Engine))
            {
                app.recorderSettings.PreferredD3DEngine = TFBGraphicsManagerTypeCore.d2d1Engine;
            }
            else
            {
                app.recorderSettings.PreferredD3DEngine = TFBGraphicsManagerTypeCore.None;
            }

            // Duplication API capture is tied to D3D11 support alone, independent of the engine
            // chosen above; without it GDI capture is used.
            app.recorderSettings.ScreenCaptureMode = bD3D11Supported ? TFBCaptureModeCore.FBCaptureMode_DupAPI : TFBCaptureModeCore.FBCaptureMode_GDI;

            BBLog.Info(MethodInfo.GetCurrentMethod(), $"PreferredD3DEngine: {app.recorderSettings.PreferredD3DEngine}, ScreenCaptureMode: {app.recorderSettings.ScreenCaptureMode}");

            // A zero frame rate is treated as unset and replaced with 30.
            if (app.recorderSettings.FPS == 0)
            {
                app.recorderSettings.FPS = 30;
            }

            tbScreenCaptureEnabled.IsChecked = app.recorderSettings.ScreenCaptureEnabled;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Sets the screen label and both screen icons from the area mode. The region and window
        /// labels fall back to the no-screen text while screen capture is off.
        /// </summary>
        void UpdateScreenTitle()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            switch (app.recorderSettings.RecordingAreaMode)
            {
                case FBRecordingAreaMode.CustomSize:
                    {
                        lblScreenResolution.Text = app.recorderSettings.ScreenCaptureEnabled ? Properties.Resources.Region : Properties.Resources.No_Screen_2;
                        iconScreenResolution.Kind = FBPackIconKind.SelectionDrag;
                        iconNoScreenResolution.Kind = FBPackIconKind.SelectionDrag;
                        break;
                    }
                case FBRecordingAreaMode.Window:
                    {
                        lblScreenResolution.Text = app.recorderSettings.ScreenCaptureEnabled ? Properties.Resources.Window : Properties.Resources.No_Screen_2;
                        iconScreenResolution.Kind = FBPackIconKind.WindowAlt;
                        iconNoScreenResolution.Kind = FBPackIconKind.WindowAlt;
                        break;
                    }
                // Full screen keeps its label whether or not capture is enabled, and it is the
                // only mode whose two icons differ.
                default:
                    {
                        lblScreenResolution.Text = Properties.Resources.Full_screen;
                        iconScreenResolution.Kind = FBPackIconKind.Monitor;
                        iconNoScreenResolution.Kind = FBPackIconKind.MonitorRemove;
                        break;
                    }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Chooses the checked microphone menu entry and writes the choice back into the settings.
        /// </summary>
        void LoadAudioMicSettings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Matches the stored endpoint id against entries whose header is an audio device
            // description; while the mic is disabled this never matches.
            MenuItem selectedItem = menuSoundSrcMic.Items.OfType<object>().Where(x => x is MenuItem).Cast<MenuItem>().FirstOrDefault(x => app.recorderSettings.AudioMicEnabled && x.Header is TFBAudioDeviceDescriptionCore && (x.Header as TFBAudioDeviceDescriptionCore).sDeviceId == app.recorderSettings.AudioMicEndpoint);

            // When the mic is enabled but the stored device is gone, the first entry is taken and
            // its id and ASIO flag are stored. For example, a saved id that no longer appears in
            // the menu switches the mic to the first listed device.
            if (app.recorderSettings.AudioMicEnabled && menuSoundSrcMic.Items.Count > 0 && selectedItem == null)
            {
                selectedItem = menuSoundSrcMic.Items[0] as MenuItem;
                app.recorderSettings.AudioMicEndpoint = (selectedItem.Header as TFBAudioDeviceDescriptionCore).sDeviceId;
                app.recorderSettings.AudioMicIsASIO = (selectedItem.Header as TFBAudioDeviceDescriptionCore).FBAudioDeviceType == TFBAudioDeviceTypeCore.FBASIO;
            }

            // Reached when the mic is disabled or the menu is empty: the last entry is checked and
            // the mic is switched off, so the toggle below stays unchecked.
            if (selectedItem == null)
            {
                selectedItem = menuSoundSrcMic.Items.Count > 0 ? menuSoundSrcMic.Items[menuSoundSrcMic.Items.Count - 1] as MenuItem : null;
                app.recorderSettings.AudioMicEnabled = false;
            }

            // Leaves exactly one entry checked, since the title and save methods both read the
            // first checked entry.
            foreach (MenuItem item in menuSoundSrcMic.Items.OfType<object>().Where(x => x is MenuItem).Cast<MenuItem>())
            {
                item.IsChecked = (item == selectedItem);
            }

            tbAudioMicEnabled.IsChecked = app.recorderSettings.AudioMicEnabled;

            UpdateSoundSrcMic();

            UpdateSoundSrcMicTitle();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Reverse of LoadAudioMicSettings: reads the checked menu entry back into the settings.
        /// </summary>
        void SaveAudioMicSettings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            MenuItem selectedItem = menuSoundSrcMic.Items.OfType<object>().Where(x => x is MenuItem).Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);

            // Only an entry carrying an audio device description enables the mic; any other
            // checked entry, or none at all, disables it.
            if (selectedItem != null && (selectedItem.Header is TFBAudioDeviceDescriptionCore))
            {
                app.recorderSettings.AudioMicEndpoint = (selectedItem.Header as TFBAudioDeviceDescriptionCore).sDeviceId;
                app.recorderSettings.AudioMicIsASIO = (selectedItem.Header as TFBAudioDeviceDescriptionCore).FBAudioDeviceType == TFBAudioDeviceTypeCore.FBASIO;
                app.recorderSettings.AudioMicEnabled = true;
            }
            else
            {
                app.recorderSettings.AudioMicEnabled = false;
            }

            tbAudioMicEnabled.IsChecked = app.recorderSettings.AudioMicEnabled;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// The label shows the checked entry's header text whatever the enabled flag is, and the
        /// no-microphone text only when nothing is checked or the header is null.
        /// </summary>
        void UpdateSoundSrcMicTitle()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, mic is enabled: {0}", app.recorderSettings.AudioMicEnabled);

            MenuItem selectedItem = menuSoundSrcMic.Items.OfType<object>().Where(x => x is MenuItem).Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, found selected item: {0}", selectedItem != null);

            lblSoundSrcMic.Text = selectedItem?.Header?.ToString() ?? Properties.Resources.No_microphone;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// System audio has a single usable source: the first menu entry is used whenever the
        /// feature is on.
        /// </summary>
        void LoadAudioPCSettings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Forces the feature off when its toggle is disabled or the license limits PC audio,
            // before any entry is picked.
            if (!tbAudioPCEnabled.IsEnabled || FBCommon.IsLicenseLimitedFor(FBCommon.FBLimitation.PCAudio))
            {
                app.recorderSettings.AudioPCEnabled = false;
            }

            MenuItem selectedItem = null;
            if (app.recorderSettings.AudioPCEnabled && menuSoundSrcPC.Items.Count > 0)
            {
                selectedItem = menuSoundSrcPC.Items[0] as MenuItem;
            }

            // With the feature off or the menu empty, the last entry is checked and the flag is
            // cleared.
            if (selectedItem == null)
            {
                selectedItem = menuSoundSrcPC.Items.Count > 0 ? menuSoundSrcPC.Items[menuSoundSrcPC.Items.Count - 1] as MenuItem : null;
                app.recorderSettings.AudioPCEnabled = false;
            }

            foreach (MenuItem item in menuSoundSrcPC.Items.OfType<object>().Where(x => x is MenuItem).Cast<MenuItem>())
            {
                item.IsChecked = (item == selectedItem);
            }

            tbAudioPCEnabled.IsChecked = app.recorderSettings.AudioPCEnabled;

            // The endpoint and volume are reset to an empty string and 100 on every load,
            // whichever entry was picked.
            app.recorderSettings.AudioPCEndpoint = "";
            app.recorderSettings.AudioPCVolumePercents = 100;

            UpdateSoundSrcPC();

            UpdateSoundSrcPCTitle();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// PC audio counts as enabled only when the checked entry is the first one; checking any
        /// other entry turns it off.
        /// </summary>
        void SaveAudioPCSettings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            MenuItem selectedItem = menuSoundSrcPC.Items.OfType<object>().Where(x => x is MenuItem).Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);

            if (selectedItem != null && selectedItem == menuSoundSrcPC.Items[0])
            {
                app.recorderSettings.AudioPCEnabled = true;
            }
            else
            {
                app.recorderSettings.AudioPCEnabled = false;
            }

            tbAudioPCEnabled.IsChecked = app.recorderSettings.AudioPCEnabled;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        void UpdateSoundSrcPCTitle()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, pc audio is enabled: {0}", app.recorderSettings.AudioPCEnabled);

            MenuItem selectedItem = menuSoundSrcPC.Items.OfType<object>().Where(x => x is MenuItem).Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, found selected item: {0}", selectedItem != null);

            // Unlike the mic title, this label also requires the enabled flag, so a checked entry
            // still shows the no-system-audio text while the feature is off.
            lblSoundSrcPC.Text = selectedItem != null && app.recorderSettings.AudioPCEnabled ? selectedItem.Header.ToString() : Properties.Resources.No_system_audio;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Chooses the webcam menu entry from the stored symbolic name, with the same first-entry
        /// and last-entry fallbacks as the microphone loader.
        /// </summary>
        void LoadVideoCaptureSettings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // When the webcam is off, the menu checks and the toggle are left untouched and no
            // title update runs.
            if (!app.recorderSettings.VideoCaptureEnabled)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, webcam capture is off");
                return;
            }

            MenuItem selectedItem = menuVideoCapture.Items.OfType<object>().Where(x => x is MenuItem).Cast<MenuItem>().FirstOrDefault(x => app.recorderSettings.VideoCaptureEnabled && x.Header is TFBVideoCaptureDeviceDescriptionCore && (x.Header as TFBVideoCaptureDeviceDescriptionCore).SymbolicName == app.recorderSettings.VideoCaptureDevice);

            // A stored device that is no longer listed is replaced by the first entry, and its
            // symbolic name is saved.
            if (app.recorderSettings.VideoCaptureEnabled && menuVideoCapture.Items.Count > 0 && selectedItem == null)
            {
                selectedItem = menuVideoCapture.Items[0] as MenuItem;
                app.recorderSettings.VideoCaptureDevice = (selectedItem.Header as TFBVideoCaptureDeviceDescriptionCore).SymbolicName;
            }

            // An empty menu leaves nothing to select, so webcam capture is switched off.
            if (selectedItem == null)
            {
                selectedItem = menuVideoCapture.Items.Count > 0 ? menuVideoCapture.Items[menuVideoCapture.Items.Count - 1] as MenuItem : null;
                app.recorderSettings.VideoCaptureEnabled = false;
            }

            foreach (MenuItem item in menuVideoCapture.Items.OfType<object>().Where(x => x is MenuItem).Cast<MenuItem>())
            {
                item.IsChecked = (item == selectedItem);
            }

            tbVideoCaptureEnabled.IsChecked = app.recorderSettings.VideoCaptureEnabled;

            UpdateWebcamTitle();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Shows the checked webcam entry's header text, or the no-camera text when nothing is
        /// checked.
        /// </summary>
        void UpdateWebcamTitle()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, webcam is enabled: {0}", app.recorderSettings.VideoCaptureEnabled);

            MenuItem selectedItem = menuVideoCapture.Items.OfType<object>().Where(x => x is MenuItem).Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, found selected item: {0}", selectedItem != null);

            lblVideoCapture.Text = selectedItem?.Header?.ToString() ?? Properties.Resources.No_camera;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Computes the bounding rectangle of all display outputs in virtual-screen coordinates.
        /// </summary>
        Int32Rect GetCoverage(TDisplayAdapterOutputCore[] Outputs)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // During the loop Width and Height hold the largest Right and Bottom seen, not sizes;
            // they become sizes only after the subtraction below.
            Int32Rect result = new Int32Rect(Int32.MaxValue, Int32.MaxValue, Int32.MinValue, Int32.MinValue);
            foreach (TDisplayAdapterOutputCore item in Outputs)
            {
                result.X = Math.Min(result.X, item.Left);
                result.Y = Math.Min(result.Y, item.Top);
                result.Width = Math.Max(result.Width, item.Right);
                result.Height = Math.Max(result.Height, item.Bottom);
            }
            // Example: outputs spanning 0..1920 by 0..1080 and 1920..3200 by 0..1024 give X 0, Y
            // 0, a largest right of 3200 and a largest bottom of 1080, so the result is 3200 by
            // 1080.
            result.Width = result.Width - result.X;
            result.Height = result.Height - result.Y;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);

            return result;
        }
        /// <summary>
        /// Runs the settings dialog modally and reports how it was closed through
        /// settingsCloseMode. Settings are saved and the UI refreshed only when the dialog returns
        /// true.
        /// </summary>
        public void ShowSettings(Window owner, int tabIndex, SettingsDialogTabOption tabOption, out OnSettingCloseMode settingsCloseMode)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Hotkeys stay unregistered while the dialog is open and are registered again after it
            // closes.
            UnregisterHotkeys();

            // The device is captured before the dialog opens, so a change made inside the dialog
            // can be detected afterwards.
            string prevDevice = app.recorderSettings.VideoCaptureDevice;

            // The field holds the dialog so that CurrentSettingsDialog_Closing can inspect it; it
            // is cleared once the dialog is done.
            currentSettingsDialog = new SettingsDialog(owner);

            currentSettingsDialog.LoadSettings();

            currentSettingsDialog.tabControl.SelectedIndex = tabIndex;

            if (tabOption == SettingsDialogTabOption.SendReport)
            {
                currentSettingsDialog.tbReportProblem.IsChecked = true;
            }

            currentSettingsDialog.Closing += CurrentSettingsDialog_Closing;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Before SettingsDialog show");
            app.crashStat.BeginState(FBApplication.Recorder, FBState.SettingsWindowActive);

            if (currentSettingsDialog.ShowDialog() == true)
            {
                // The webcam menu is reloaded only when the dialog changed the capture device.
                if (prevDevice != app.recorderSettings.VideoCaptureDevice)
                {
                    LoadVideoCaptureSettings();
                }

                app.recorderSettings.Save(false);
                app.commonSettings.Save(false);

                UpdateUISettings();
            }

            app.crashStat.EndState(FBApplication.Recorder, FBState.SettingsWindowActive);

            // The close mode is read whether or not the dialog returned true.
            settingsCloseMode = currentSettingsDialog.closeMode;
            UpdateSoundSrcMic();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "After SettingsDialog show, closeMode: {0}", currentSettingsDialog.closeMode);

            RegisterHotkeys();
            currentSettingsDialog = null;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stops the settings dialog from closing while the main window is not visible and nothing
        /// was changed. The main UI is shown instead, and the dialog is then closed with a true
        /// result.
        /// </summary>
        private void CurrentSettingsDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (currentSettingsDialog?.Owner == this && Visibility != Visibility.Visible && currentSettingsDialog.closeMode == OnSettingCloseMode.NoChanges)
            {
                e.Cancel = true;
                this.ShowMainUI(true);
                // Setting DialogResult is deferred until this handler returns. It closes the modal
                // dialog again and runs this handler a second time, with the same check applied.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // The field may already be null by the time the deferred call runs, so it is
                    // checked again.
                    if (currentSettingsDialog != null)
                    {
                        currentSettingsDialog.DialogResult = true;
                    }
                }));
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Hides the region frame and the main UI, drops topmost while the settings dialog is open,
        /// and lets the application act on how the dialog closed.
        /// </summary>
        void ShowSettingsUI(int tabIndex = 0, SettingsDialogTabOption tabOption = SettingsDialogTabOption.None)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            regionFrame.SetVisible(false);

            Topmost = false;

            ShowMainUI(false);

            ShowSettings(this, tabIndex, tabOption, out OnSettingCloseMode settingsCloseMode);

            // The topmost flag and the region frame come back only when ProcessOnSettingsClose
            // returns false.
            if (!app.ProcessOnSettingsClose(settingsCloseMode))
            {
                Topmost = true;
                regionFrame.SetVisible(true);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Opens the settings dialog on its help tab with the problem-report form shown, as the
        /// "send report" link of an error dialog asks; hideMainUI hides the main window first.
        /// </summary>
        void SendReport(bool hideMainUI)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, hideMainUI {0}", hideMainUI);

            if (hideMainUI)
                ShowMainUI(false);

            // The help tab index comes from the view model, and the send-report option makes
            // ShowSettings check the report-problem toggle.
            ShowSettings(this, MainWindowViewModel.AboutAndHelpActiveTab.Help, SettingsDialogTabOption.SendReport, out OnSettingCloseMode settingsCloseMode);
            app.ProcessOnSettingsClose(settingsCloseMode);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Checks only the clicked webcam entry and routes the change through the webcam toggle's
        /// click handler.
        /// </summary>
        void VideoCaptureDeviceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            foreach (MenuItem item in menuVideoCapture.Items.OfType<object>().Where(x => x is MenuItem).Cast<MenuItem>())
            {
                item.IsChecked = (item == sender);
            }
            TFBVideoCaptureDeviceDescriptionCore selectedVideoCaptureDevice = (sender as MenuItem).Header as TFBVideoCaptureDeviceDescriptionCore;

            // A clicked entry without a device description only unchecks the toggle; a real device
            // is stored and the running preview is stopped, so the next preview starts with the
            // new device.
            if (selectedVideoCaptureDevice != null)
            {
                app.recorderSettings.VideoCaptureDevice = selectedVideoCaptureDevice.SymbolicName;

                regionFrame.StopWebcamPreview(false, false, false);
            }

            tbVideoCaptureEnabled.IsChecked = selectedVideoCaptureDevice != null;
            // The handler is called directly with null arguments, which it does not read, so
            // selecting a device applies the same steps as clicking the toggle.
            tbVideoCaptureEnabled_Click(null, null);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Refreshes the general UI, then reapplies the webcam size mode.
        /// </summary>
        void UpdateScreenCaptureUI()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            UpdateUI();
            SetWebcamSizeMode();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// The toggle's state becomes the stored flag, and the loader then checks it against the
        /// devices present and may turn it back off.
        /// </summary>
        void tbAudioMicEnabled_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            app.recorderSettings.AudioMicEnabled = tbAudioMicEnabled.IsChecked.Value;

            LoadAudioMicSettings();

            UpdateUI();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Same pattern for system audio; the loader may turn the flag off again because of the
        /// license limit or an empty menu.
        /// </summary>
        void tbAudioPCEnabled_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            app.recorderSettings.AudioPCEnabled = tbAudioPCEnabled.IsChecked.Value;

            LoadAudioPCSettings();

            UpdateUI();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// The device list is filled on first use, only when the webcam is being turned on, before
        /// the webcam UI is updated.
        /// </summary>
        void tbVideoCaptureEnabled_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (tbVideoCaptureEnabled.IsChecked == true && videoCaptureDevices == null)
            {
                UpdateVideoCaptureDevicesList(false);
            }
            UpdateVideoCaptureUI();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Clicking the webcam area fills the device list on first use and then opens the popup if
        /// it is enabled.
        /// </summary>
        void borderVideoCaptureEnabled_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (videoCaptureDevices == null)
            {
                UpdateVideoCaptureDevicesList(false);
            }
            if (popupVideoCaptureEnabled.IsEnabled)
            {
                popupVideoCaptureEnabled.IsChecked = true;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Applies the webcam toggle: stores its state, resolves the device, and then starts or
        /// stops the preview.
        /// </summary>
        void UpdateVideoCaptureUI()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            app.recorderSettings.VideoCaptureEnabled = tbVideoCaptureEnabled.IsChecked.Value;

            LoadVideoCaptureSettings();

            // Branches on the flag after LoadVideoCaptureSettings, so a webcam that was switched
            // on with no listed device gets its preview stopped rather than started.
            if (app.recorderSettings.VideoCaptureEnabled)
            {
                StartWebcamPreview(false);
            }
            else
            {
                regionFrame.StopWebcamPreview(false, false, false);
            }

            UpdateWebcamTitle();
            UpdateUI();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Stores the screen capture toggle and refreshes the screen title, whose region and window
        /// labels depend on it.
        /// </summary>
        void tbScreenCaptureEnabled_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            app.recorderSettings.ScreenCaptureEnabled = tbScreenCaptureEnabled.IsChecked.Value;

            UpdateScreenTitle();
            UpdateUI();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
