/*
 * Handles the recorder main window's region selection, showing and hiding of the main UI and tray
 * icon, global hotkeys, the images the recorder core draws (webcam background, cursor highlight,
 * click rings), closing, recording stats and the scheduled tasks dialog. Most methods read or
 * write app.recorderSettings and then refresh the UI or the region frame. Images go to
 * pFBGlobalData and come back as integer ids held in fields, where -1 or null means not added yet,
 * so later calls replace or remove images rather than adding duplicates. mainUIVisible is written
 * by ShowAllMainUI and read by ShowMainUI, so the window can only appear when the whole main UI is
 * marked visible. Hotkey registration state lives in hotkeysRegistered, and the hotkey handler
 * casts ids back to the same Hotkeys enum they were registered with.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProRecorderUI.Data;
using FBRecorderCore;
using FBRecorderWrappersAndHelpers;
using FBThirdPartyToolkit.MahApps;
using FBUtils;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Shell;

namespace FBProRecorderUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// 
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Stores the dragged rectangle and then looks for a display adapter whose bounds match it.
        /// A match outside Window mode is recorded as Fullscreen on that display. Example:
        /// selecting 0,0,1920,1080 in region mode when an adapter sits at 0,0 with size 1920x1080
        /// gives Fullscreen with that adapter's sName; with no match RecordingDisplay becomes null.
        /// </summary>
        internal void RegionFrame_SelectionChanged(object sender, RegionFrame.SelectionChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, newRect: {0}", e.NewRect);
            app.recorderSettings.RegionRect = e.NewRect;
            // All four values must be equal, so a selection one pixel off any adapter edge stays a
            // region and gets no display name.
            var displayInfo = displayAdaptersList.Where(x => x.Left == e.NewRect.X && x.Top == e.NewRect.Y && x.Width == e.NewRect.Width && x.Height == e.NewRect.Height).FirstOrDefault();
            app.recorderSettings.RecordingDisplay = displayInfo?.sName;

            app.recorderSettings.RecordingAreaMode = e.Mode;
            //Differ Different screens and Primary screen
            if (displayInfo != null && e.Mode != FBRecordingAreaMode.Window)
            {
                app.recorderSettings.RecordingAreaMode = FBRecordingAreaMode.Fullscreen;
            }
            UpdateScreenTitle();
            if (!app.recorderSettings.VideoCaptureEnabled)
            {
                // A zero rectangle stands for "no webcam overlay" whenever webcam capture is
                // turned off.
                app.recorderSettings.VideoCaptureRect = new Rect(0, 0, 0, 0);
            }

            regionFrame.CheckWebcamLocation();
            UpdateUI();

            // The frame is set again after UpdateUI because GetRecordingAreaRect can return a
            // rectangle different from the one the user dragged.
            regionFrame.SetSelectionRect(GetRecordingAreaRect()); //Could be different due to AR
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void ShowAllMainUI(bool show, bool doRefresh = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, show {0}", show);

            // Set first because ShowMainUI, called below, reads this flag to decide visibility.
            mainUIVisible = show;
            if (show)
            {
                // Keeps the refresh request only when the window was minimized; this must run
                // before WindowState is reset on the next line.
                doRefresh &= (WindowState == WindowState.Minimized);
                WindowState = WindowState.Normal;
                ShowMainUI(true);
                // The webcam preview is started only when idle, because a running recording
                // already owns the capture.
                if (!IsRecording && app.recorderSettings.VideoCaptureEnabled)
                {
                    StartWebcamPreview(false);
                }
                regionFrame.SetVisible(true);

                BBUtils.ShowWindow(new WindowInteropHelper(this).Handle, 1u);

                if (trayIcon != null)
                {
                    trayIcon.Visible = true;
                }
            }
            else
            {
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                }
                regionFrame.SetVisible(false);
                // While recording, hiding the UI keeps the webcam preview running so the capture
                // is not cut off.
                if (!IsRecording)
                {
                    regionFrame.StopWebcamPreview(false, false);
                }
                ShowMainUI(false);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void ShowMainUI(bool show)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, show {0}", show);

            // Showing needs both the request and mainUIVisible, so a caller like the scheduled
            // tasks dialog cannot bring the window back after ShowAllMainUI(false) has hidden
            // everything.
            Visibility = show && mainUIVisible ? Visibility.Visible : Visibility.Hidden;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Drops list entries whose video file and project file are both gone and returns true if
        /// any were dropped. An entry with either file still on disk is kept.
        /// </summary>
        private bool ClearRecordingListAndCheckNewRecording()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool ret = false;
            for(int i = 0; i < app.recordsList.Files.Count; )
            {
                if (!File.Exists(app.recordsList.Files[i].Path) && !File.Exists(app.recordsList.Files[i].ProjectPath)) //If both files are deleted
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "File and project don't exist: {0}, project: {1}", app.recordsList.Files[i].Path, app.recordsList.Files[i].ProjectPath);
                    app.recordsList.Remove(app.recordsList.Files[i].Id);
                    ret = true;
                }
                else
                {
                    // The index advances only for kept entries. The loop relies on Remove taking
                    // the entry out of Files, so the next entry moves into slot i and is checked
                    // on the next pass.
                    i++;
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", ret);
            return ret;
        }

        internal void UpdateRecordsList()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Clear deleted idems
            if (ClearRecordingListAndCheckNewRecording())
            {
                // Saves only when something was removed, so an unchanged list is not rewritten.
                app.recordsList.Save(false);
            }

            //Update current record
            var curRecordInfoNew = app.recordsList.Files.FirstOrDefault(x => x.Id == curRecordInfo?.Id);
            if (curRecordInfoNew != null)
            {
                curRecordInfo = curRecordInfoNew;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnVideos_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Foreground permission is granted to the hub before the Activate message is posted,
            // then the recorder UI hides itself.
            FBCommon.IPCClientAllowSetForegroundWindow(app.ipcManager, FBConst.IPCHubName);
            app.ipcManager.PostObject((int)FBIPCMessageTypes.Activate, null, FBConst.IPCHubName);

            ShowAllMainUI(false);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #region Hotkeys
        /// <summary>
        /// Registers one global hotkey for each non-empty gesture string in the settings. An empty
        /// setting leaves that action without a hotkey. The flag makes a second call a logged no-op
        /// until UnregisterHotkeys runs.
        /// </summary>
        private void RegisterHotkeys()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (hotkeysRegistered)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, already registered");
                return;
            }
            // Set before the registrations, so the flag reads true even if some settings were
            // empty and nothing was registered for them.
            hotkeysRegistered = true;
            if (!String.IsNullOrEmpty(app.recorderSettings.HotkeyStartStop))
            {
                wndProcUtil.RegisterHotkey((int)Hotkeys.StartStop, BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeyStartStop));
            }
            if (!String.IsNullOrEmpty(app.recorderSettings.HotkeyPauseResume))
            {
                wndProcUtil.RegisterHotkey((int)Hotkeys.PauseResume, BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeyPauseResume));
            }
            if (!String.IsNullOrEmpty(app.recorderSettings.HotkeyRestart))
            {
                wndProcUtil.RegisterHotkey((int)Hotkeys.Restart, BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeyRestart));
            }
            if (!String.IsNullOrEmpty(app.recorderSettings.HotkeyDiscard))
            {
                wndProcUtil.RegisterHotkey((int)Hotkeys.Discard, BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeyDiscard));
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UnregisterHotkeys()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!hotkeysRegistered)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, already unregistered");
                return;
            }
            // All four ids are released whether or not each one was registered, since empty
            // settings were skipped during registration.
            hotkeysRegistered = false;
            wndProcUtil.UnregisterHotkey((int)Hotkeys.StartStop);
            wndProcUtil.UnregisterHotkey((int)Hotkeys.PauseResume);
            wndProcUtil.UnregisterHotkey((int)Hotkeys.Restart);
            wndProcUtil.UnregisterHotkey((int)Hotkeys.Discard);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Maps a pressed hotkey id back to its action. Every action except starting needs a
        /// recording in progress, and presses with no matching state are ignored.
        /// </summary>
        private void WndProcUtil_HotkeyPressed(object sender, HotkeyEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, id: {0}", e.Id);
            // Reentrancy guard: a press that arrives while an earlier one is still being handled
            // is dropped, not queued.
            if (processingHotkey)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, processing other hotkey");
                return;
            }
            processingHotkey = true;
            try
            {
                Hotkeys hotkey = (Hotkeys)e.Id;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Hotkey: {0}", hotkey);
                switch (hotkey)
                {
                    case Hotkeys.StartStop:
                        // Stopping has no further condition. Starting goes through
                        // CanStartRecording and then the start button handler, so hotkey and
                        // button share one start path.
                        if (pFBRecorder.IsRecording())
                        {
                            StopRecordingUI(false, false, true);
                        }
                        else if (CanStartRecording())
                        {
                            btnStartRecording_Click(null, null);
                        }
                        break;
                    case Hotkeys.PauseResume:
                        if (pFBRecorder.IsRecording())
                        {
                            // Toggles on the recorder's current pause state, so one key both
                            // pauses and resumes.
                            if (pFBRecorder.IsRecordingPaused())
                            {
                                ResumeRecording();
                            }
                            else
                            {
                                PauseRecording();
                            }
                        }
                        break;
                    case Hotkeys.Restart:
                        if (pFBRecorder.IsRecording())
                        {
                            RestartRecordingUI(true);
                        }
                        break;
                    case Hotkeys.Discard:
                        if (pFBRecorder.IsRecording())
                        {
                            DiscardRecordingUI(true);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            // Cleared after the catch, so an action that throws does not block every later hotkey.
            processingHotkey = false;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        /// <summary>
        /// Takes the pixel rectangle covering the display adapters and converts it to WPF units
        /// using the monitor the window is on.
        /// </summary>
        public Rect GetDesktopRectInWpf()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var curScreen = CurrentMonitor;
            Int32Rect desktopRect = GetDesktopRect();
            var ret = BBUtils.PixelsToWPF(curScreen, new Rect(desktopRect.X, desktopRect.Y, desktopRect.Width, desktopRect.Height));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
            return ret;
        }

        public Int32Rect GetDesktopRect()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Coverage is computed from displayAdaptersList, the same list
            // RegionFrame_SelectionChanged matches selections against.
            var ret = GetCoverage(displayAdaptersList);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
            return ret;
        }

        #region Video capture stuff
        /// <summary>
        /// Sends the webcam background image to the recorder core. It returns true only when the
        /// selected effect supplies a background. Otherwise it sends a 128x128 Bgr32 image from a
        /// zero-filled buffer: stride 128*4 = 512 bytes, 65536 bytes in all.
        /// </summary>
        internal bool LoadWebcamBackgroundImage()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BitmapSource bitmap = MainParams.SelectedWebcamEffect?.BackgroundImage;
            bool bitmapLoaded = (bitmap != null);
            if (bitmap == null)
            {
                int width = 128;
                int height = 128;
                int stride = width * 4;
                byte[] pixels = new byte[height * stride];
                bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, stride);
            }
            // The first call adds the image and keeps the id; later calls replace the image under
            // that id, so the core keeps referring to one slot.
            if (webcamBackgroundId == -1)
            {
                webcamBackgroundId = pFBGlobalData.AddImage(bitmap);
            }
            else
            {
                pFBGlobalData.ReplaceImage(webcamBackgroundId, bitmap);
            }
            // The unscaled source is kept so CheckAndResizeBackgroundImage can always scale from
            // it and not from an earlier crop.
            lastWebcamBackgroundImage = bitmap;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bitmapLoaded);
            return bitmapLoaded;
        }

        internal void UpdateCursorHighlightImage()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Skips redrawing when an image is already registered and the stored color matches the
            // setting.
            if (cursorHighlightId != -1
                && CurrentCursorHighlightColor == app.recorderSettings.HighlightCursorColor)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, color wasn't changed");
                return;
            }

            var bm = new System.Drawing.Bitmap(CursorHighlightSize, CursorHighlightSize);
            using (var g = System.Drawing.Graphics.FromImage(bm))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The color setting is parsed as an HTML color string, for example "#FF0000", and
                // fills a circle CursorHighlightSize pixels across on a transparent bitmap.
                var col = System.Drawing.ColorTranslator.FromHtml(app.recorderSettings.HighlightCursorColor);
                g.FillEllipse(new System.Drawing.SolidBrush(col), new System.Drawing.Rectangle(0, 0, CursorHighlightSize, CursorHighlightSize));
            }
            var bmGlow = bm;
            var imageCursorHighlight = BBUtils.BitmapImageFromDrawingBitmap(bmGlow);
            if (cursorHighlightId == -1)
            {
                cursorHighlightId = pFBGlobalData.AddImage(imageCursorHighlight);
            }
            else
            {
                pFBGlobalData.ReplaceImage(cursorHighlightId, imageCursorHighlight);
            }

            // Recorded only after the image is sent, so an exception above leaves the old color
            // and the next call tries again.
            CurrentCursorHighlightColor = app.recorderSettings.HighlightCursorColor;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Builds the ring image shown on mouse clicks. It keeps its own copy of the highlight
        /// color in CurrentCursorHighlightColor2, separate from the cursor highlight's, so each
        /// image set knows when it is stale. Unlike the cursor highlight, old images are removed
        /// and new ids added, not replaced.
        /// </summary>
        private void UpdateMouseClickHighlightImage()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (mouseClickHighlightIds != null
                && CurrentCursorHighlightColor2 == app.recorderSettings.HighlightCursorColor
                && CurrentCursorClicksColor == app.recorderSettings.CursorClicksColor)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, color wasn't changed");
                return;
            }
            if (mouseClickHighlightIds != null)
            {
                foreach (var id in mouseClickHighlightIds)
                {
                    pFBGlobalData.RemoveImage(id);
                }
            }

            // Example with CursorHighlightSize 30: the bitmap is 50x50, the middle circle of 40
            // starts at offset 5 and the inner circle of 30 at offset 10. This leaves a 5-pixel
            // outer ring, a 5-pixel transparent gap and a filled inner disc.
            var itemsToDraw = new MouseClickItem[]
            {
                new MouseClickItem() { InnerSize = CursorHighlightSize, MiddleSize = CursorHighlightSize + 10, OuterSize = CursorHighlightSize + 20, InnerColor = app.recorderSettings.HighlightCursorColor, OuterColor = app.recorderSettings.CursorClicksColor },
            };

            mouseClickHighlightIds = new List<int>();
            foreach (var item in itemsToDraw)
            {
                {
                    var bm = new System.Drawing.Bitmap(item.OuterSize, item.OuterSize);
                    using (var g = System.Drawing.Graphics.FromImage(bm))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        var col = System.Drawing.ColorTranslator.FromHtml(item.OuterColor);
                        g.FillEllipse(new System.Drawing.SolidBrush(col), new System.Drawing.Rectangle(0, 0, item.OuterSize, item.OuterSize));
                        // SourceCopy makes the transparent fill overwrite the outer color and
                        // clear the gap; under SourceOver a transparent brush would leave the
                        // pixels unchanged.
                        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        g.FillEllipse(new System.Drawing.SolidBrush(System.Drawing.Color.Transparent), new System.Drawing.Rectangle((item.OuterSize - item.MiddleSize) / 2, (item.OuterSize - item.MiddleSize) / 2, item.MiddleSize, item.MiddleSize));
                        // Switched back so the inner disc blends with antialiasing instead of
                        // copying its edge pixels.
                        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                        col = System.Drawing.ColorTranslator.FromHtml(item.InnerColor);
                        g.FillEllipse(new System.Drawing.SolidBrush(col), new System.Drawing.Rectangle((item.OuterSize - item.InnerSize) / 2, (item.OuterSize - item.InnerSize) / 2, item.InnerSize, item.InnerSize));
                    }
                    BitmapSource glowImage = BBUtils.BitmapImageFromDrawingBitmap(bm);

                    mouseClickHighlightIds.Add(pFBGlobalData.AddImage(glowImage));
                }
            }
            CurrentCursorHighlightColor2 = app.recorderSettings.HighlightCursorColor;
            CurrentCursorClicksColor = app.recorderSettings.CursorClicksColor;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        // Ensures that the background image has the same size as the recording area.
        internal void CheckAndResizeBackgroundImage(int targetWidth, int targetHeight)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Does nothing until LoadWebcamBackgroundImage has registered an image, and nothing
            // when the stored source already has the target size.
            if (webcamBackgroundId != -1 && lastWebcamBackgroundImage != null)
            {
                if (lastWebcamBackgroundImage.PixelWidth != targetWidth || lastWebcamBackgroundImage.PixelHeight != targetHeight)
                {
                    // Scales by the larger ratio so the image covers the target, then crops the
                    // centre. Example: 128x128 to 1920x1080 gives max(15, 8.4375) = 15, so
                    // 1920x1920, cropped from y = (1920-1080)/2 = 420.
                    double scaleFactor = Math.Max((double)targetWidth / lastWebcamBackgroundImage.PixelWidth, (double)targetHeight / lastWebcamBackgroundImage.PixelHeight);
                    TransformedBitmap transformedBitmap = new TransformedBitmap(
                    lastWebcamBackgroundImage,
                    new ScaleTransform(scaleFactor, scaleFactor));

                    CroppedBitmap croppedBitmap = new CroppedBitmap(
                        transformedBitmap,
                        new Int32Rect(
                            Math.Max(0, (transformedBitmap.PixelWidth - targetWidth) / 2),
                            Math.Max(0, (transformedBitmap.PixelHeight - targetHeight) / 2),
                            targetWidth, targetHeight)
                    );

                    // Only the core's copy is replaced; lastWebcamBackgroundImage still holds the
                    // source.
                    pFBGlobalData.ReplaceImage(webcamBackgroundId, croppedBitmap);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        private void TrayIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A left click behaves like the tray show command. A right click opens the WPF context
            // menu at the cursor.
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                trayShowFlashBack_Click(null, null);
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                var p = BBUtils.GetMousePosition();
                contextMenuTrayIcon.HorizontalOffset = p.X;
                contextMenuTrayIcon.VerticalOffset = p.Y;
                contextMenuTrayIcon.IsOpen = true;
                IntPtr hrec = IntPtr.Zero;
                var hwndSource = (HwndSource)PresentationSource.FromVisual(contextMenuTrayIcon);
                if(hwndSource != null)
                {
                    hrec = hwndSource.Handle;
                }
                // The menu's popup window is made the foreground window through its native handle;
                // the handle stays zero when the menu has no presentation source.
                BBUtils.win32SetForegroundWindow(hrec);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Checks run in priority order: content not rendered yet, a dialog open, a recording
        /// running, hidden to tray, visible, and finally hidden by other means. Only the first
        /// branch that matches acts.
        /// </summary>
        internal void trayShowFlashBack_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!contentRendered) // Dirty rect: RecorderCore crashes if BBSendMessage is used before application is rendered
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, not yet started");
                return;
            }

            if (BBDialogBase.IsDialogShown)
            {
                BBDialogBase.HighlightTopmostDialog();
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, dialog shown");
                return; //Just highlight dialog
            }
            else if(pFBRecorder.IsRecording())
            {
                // While recording, only the side panel is restored; the main window stays hidden.
                if (sidePanel != null && sidePanel.WindowState == WindowState.Minimized)
                {
                    sidePanel.WindowState = WindowState.Normal;
                }
            }
            else if (hiddenToTray)
            {
                // Coming back from the tray asks ShowAllMainUI for a refresh, which it keeps only
                // if the window was minimized.
                ShowAllMainUI(true, true);
            }
            else if (Visibility == Visibility.Visible)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                ShowAllMainUI(true);
            }
            // Not reached on the early returns, so the tray-hidden state survives a click that
            // only highlighted a dialog.
            hiddenToTray = false;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void ExitApplication()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Dirty: Closing app when record, settings and window all accessible
            closeMode = FBCloseMode.Silent;
            if (currentSettingsDialog != null)
            {
                // An open settings dialog is closed first, and this method queues itself on the
                // dispatcher to try again. The window's Close runs on a later pass once
                // currentSettingsDialog is null.
                currentSettingsDialog.DialogResult = true;
                this.Dispatcher.BeginInvoke(new Action(() => ExitApplication()));
            }
            else
            {
                Close();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns whether the window may close. An open dialog blocks closing and is highlighted.
        /// In Normal close mode, when the editor activated this app and is still connected, the
        /// window hides and activates the editor instead of closing.
        /// </summary>
        internal bool CanClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Once closing has begun, every later check passes, so the close sequence is not
            // interrupted.
            if (this.windowClosing)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true, windowClosing");
                return true;
            }

            if (BBDialogBase.IsDialogShown)
            {
                BBDialogBase.HighlightTopmostDialog();
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, dialog shown");
                return false; //Just highlight dialog
            }
            else if (closeMode == FBCloseMode.Normal
                && app.ActivatedFromApp == FBConst.IPCEditorName
                && app.ipcManager.HasClientOfName(FBConst.IPCEditorName))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, hide application");
                ShowAllMainUI(false);
                app.ipcManager.Post((int)FBIPCMessageTypes.Activate, null, FBConst.IPCEditorName);
                return false;
            }
            else
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true");
                return true;
            }
        }

        public void OnNotifyClicked()
        {
        }

        /// <summary>
        /// Sends statistics for a finished recording, then asks for the stats to be processed at
        /// once. Duration goes from seconds to milliseconds, for example 12.345 becomes 12345, and
        /// creation time is sent as UTC.
        /// </summary>
        private void CreateMovieStat(FBRecordInfo recInfo, bool stopOnTimeLimit)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FB_UpdateMovieStat updateMovieStatMsg = new FB_UpdateMovieStat(recInfo.Id)
            {
                Duration = (long)(recInfo.Duration * 1000),
                Width = recInfo.Width,
                Height = recInfo.Height,
                HasWebcam = app.recorderSettings.VideoCaptureEnabled,
                HasScreen = app.recorderSettings.ScreenCaptureEnabled,
                HasAudioMic = app.recorderSettings.AudioMicEnabled,
                HasAudioPC = app.recorderSettings.AudioPCEnabled,
                RecordMode = (int)app.recorderSettings.RecordingAreaMode,
                IsEncoderHardware = app.recorderSettings.IsVideoEncoderHardware,
                EncoderType = (int)app.recorderSettings.LastVideoEncoderType,
                EncoderName = app.recorderSettings.VideoEncoderName,
                TimeLimitReached = stopOnTimeLimit,
                CreationTime = recInfo.CreationTime.ToUniversalTime()
            };
            // File size is filled in only when the file exists and can be read. A failure is
            // logged and the size stays at its default.
            if (File.Exists(recInfo.Path))
            {
                try
                {
                    var fileInfo = new FileInfo(recInfo.Path);
                    updateMovieStatMsg.FileSize = fileInfo.Length;
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }

            app.fbStats.UpdateMovieStat(updateMovieStatMsg);
            app.ipcManager.Post((int)FBIPCMessageTypes.ForceProcessStat, null, true);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void trayStartRecording_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // While recording, the start button handler is called without the CanStartRecording
            // check.
            if(pFBRecorder.IsRecording() || CanStartRecording())
            {
                btnStartRecording_Click(null, null);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void UpdateLicenseState()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Setup is redone only for a loaded window that is not closing and not recording.
            // Settings are loaded after the setups and before the UI settings update, then open
            // dialogs and MainParams are told.
            if (!windowClosing && IsLoaded && !IsRecording)
            {
                SetupScreenVideo();
                SetupAudio();
                SetupVideoCapture();
                SetupUI();
                LoadSettings();
                UpdateUISettings();
                currentSettingsDialog?.OnLicenseUpdated();
                MainParams.OnLicenseUpdated();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void brdUpgradeNote_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            FBCommon.GoToUpgradeLink("fbex7recwin");
        }

        private void MetroWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Crash statistics mark the record window state as active for exactly as long as the
            // window is visible.
            if (IsVisible)
            {
                app.crashStat.BeginState(FBApplication.Recorder, FBState.RecordWindowActive);
            }
            else
            {
                app.crashStat.EndState(FBApplication.Recorder, FBState.RecordWindowActive);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void TextBlockUpgradeVideoQuality_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            FBCommon.GoToUpgradeLink("fbex7vidquality");
        }

        private void TextBlockUpgradePCAudioLimit_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            FBCommon.GoToUpgradeLink("fbex7pcaudio");
        }

        private void btnUpgradePCAudio_Click(object sender, RoutedEventArgs e)
        {
            popupUpgradePCAudio.IsOpen = true;
        }

        private void btnUpgradeVideoQuality_Click(object sender, RoutedEventArgs e)
        {
            popupUpgradeVideoQuality.IsOpen = true;
        }

        /// <summary>
        /// These return null when the scheduled tasks dialog is not open.
        /// </summary>
        public ScheduledTasksDialog CurrentScheduledTasksDialog { get { return scheduledTasksDialog; } }
        public FBScheduledTask CurrentScheduledTaskEdit { get { return scheduledTasksDialog?.CurrentScheduledTaskEdit; } }
        public ScheduledTaskDialog CurrentScheduledTaskDialog { get { return scheduledTasksDialog?.CurrentScheduledTaskDialog; } }
        public FBScheduledTask ScheduledTaskRecording { get { return scheduledTaskRecording; } }

        /// <summary>
        /// Opens the scheduled tasks dialog once and hides the main UI and region frame while it is
        /// open. The main window stays hidden until the dialog's Closing handler shows it again.
        /// </summary>
        private void btnScheduledTasks_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (scheduledTasksDialog != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, already shown");
                return;
            }

            Scheduler.CheckTasks();

            scheduledTasksDialog = new ScheduledTasksDialog(this);
            scheduledTasksDialog.Closing += new System.ComponentModel.CancelEventHandler((snd, evt) =>
            {
                // The first close is cancelled while the main window is hidden. It saves settings,
                // rechecks tasks and shows the main UI, then closes the dialog again on the
                // dispatcher; by then the window is visible and the close goes through.
                if (Visibility != Visibility.Visible)
                {
                    evt.Cancel = true;
                    app.recorderSettings.Save(false);
                    Scheduler.CheckTasks();
                    ShowMainUI(true);
                    regionFrame.SetVisible(true);
                    this.Dispatcher.BeginInvoke(new Action(() => { scheduledTasksDialog.Close(); })); //Dirty: app crash when task list is larger than screen and saving record and closing
                }
            });
            scheduledTasksDialog.Closed += new EventHandler((snd, evt) =>
            {
                // Clearing the field lets the button open a new dialog later and makes the
                // properties above return null.
                scheduledTasksDialog = null;
            });
            scheduledTasksDialog.Show();
            ShowMainUI(false);
            regionFrame.SetVisible(false);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
