/*
 * Event handlers behind the editor's main window: library browsing, search boxes, export and
 * upload menus, visual alignment and flip tools, and inline subtitle editing. Most handlers read
 * and write shared state in MainParams, moManager and EditorCore, and leave the real work to other
 * objects. Each export and upload command follows the same order: require editing mode, stop
 * playback, pass a licence prompt where one applies, build ExportParams, wait for pending async
 * work, then show a dialog. Search boxes use a restart-on-keypress timer so a search runs once the
 * user pauses, and Enter runs it at once.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProCommon.Data;
using FBProCommon.Dialogs;
using FBProEditorUI.Data;
using FBProEditorUI.Dialogs;
using FBProEditorUI.MovieObjects;
using FBThirdPartyToolkit.MahApps;
using FBUtils;

namespace FBProEditorUI
{
    /// <summary>
    /// MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private void Music_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //Select a music category
            var category = (sender as FrameworkElement).DataContext as MusicCategory;
            // A click on a tile whose DataContext is not a MusicCategory assigns null here, which
            // clears the selected category.
            MainParams.MusicLibrary.SelectedCategory = category;
        }

        private void MetroWindow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // This is a Preview handler, so it sees every left-button release in the window before
            // child controls do. Unless the release lands on a MusicTrack item, the track preview
            // stops. A source that is not a FrameworkElement makes the null-conditional yield
            // null, the type test fails, and playback stops.
            if (!((e.OriginalSource as FrameworkElement)?.DataContext is MusicTrack)) MainParams.MusicLibrary.StopPlay();
        }

        private void MetroWindow_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            //Mouse back click
            if (e.ChangedButton == MouseButton.XButton1)
            {
                //If we are in a music or graphics category, return to top levels
                if (MainParams.SelectedToolPanel == FBToolPanelItem.Audio && MainParams.MusicLibrary.SelectedCategory != null) 
                {
                    // The mouse "back" button leaves an open category and returns to the list of
                    // categories. Only one tool panel is selected at a time, so at most one of
                    // these two branches applies.
                    MainParams.MusicLibrary.SelectedCategory = null;
                    // Marking the event handled stops the back click from routing further once it
                    // has been used to leave a category.
                    e.Handled = true;
                }
                // This is the same back navigation for the graphics library, checked independently
                // of the audio case.
                if (MainParams.SelectedToolPanel == FBToolPanelItem.Graphics && MainParams.GraphicsLibrary.SelectedCategory != null) 
                {
                    MainParams.GraphicsLibrary.SelectedCategory = null;
                    e.Handled = true;
                }
            }
        }

        private void edtPexelsVideoSearch_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter bypasses the typing delay by calling the tick handler directly. The null
            // sender and args are not used by the tick path.
            if (e.Key == Key.Return)
            {
                //Call search now
                TimerPexelsVideo_Tick(null, null);
                e.Handled = true;
            }
        }

        private void edtPexelsPhotoSearch_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter bypasses the typing delay by calling the tick handler directly.
            if (e.Key == Key.Return)
            {
                //Call search now
                TimerPexelsPhoto_Tick(null, null);
                e.Handled = true;
            }
        }

        private void svVideo_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Shift plus wheel scrolls the timeline horizontally instead of leaving the wheel to
            // the default vertical handling.
            if (BBUtils.IsShift)
            {
                //SHIFT pressed, scroll faster
                ((ScrollViewer)sender).ScrollToHorizontalOffset(((ScrollViewer)sender).HorizontalOffset - Math.Sign(e.Delta) * 48);
                e.Handled = true;
            }
        }

        private void svVideo_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scrolling changes which part of the view is visible, so the player is told to
            // recompute its layout. A null videoPlayer is skipped.
            videoPlayer?.OnSizeChanged();
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Projects with audio only skip the format popup and go straight to the audio export.
            if (moManager?.IsAudioOnly ?? false) miExportAudioOnly_Click(null, null);
            else if (DateTime.Now - popupExportClosedTime > TimeSpan.FromSeconds(toolbarFadeDur)) popupExport.IsOpen = true;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void popupExport_Opened(object sender, EventArgs e)
        {
            // The audio-only item is enabled only when the project has audio. A null moManager
            // leaves it disabled.
            miExportAudioOnly.IsEnabled = moManager?.HasAudio ?? false;
        }

        private void popupExport_Closed(object sender, EventArgs e)
        {
            // The close time is recorded for the reopen delay checked in btnExport_Click.
            popupExportClosedTime = DateTime.Now;
        }

		private void miExport_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Outside editing mode the command does nothing beyond logging.
            if (IsEditing)
            {
                // Playback is stopped before export so the player does not run while the project
                // is being read.
                videoPlayer.Stop();

                if (FBCommon.IsLicenseLimited)
                {
                    // Limited licences must pass the upgrade dialog. A false result ends the
                    // command before any export setup.
                    if (!UpgradeDialog.Show(this, () => { FBCommon.GoToUpgradeLink("fbex7export"); return true; }))
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, upgrade dialog cancelled");
                        return;
                    }
                }

                // The licence flag, a settings multiplier and the scene and player cores go into
                // the parameter object that the dialog and Export share.
                ExportParams exportParams = new ExportParams(FBCommon.IsLicenseLimited, false, app.commonSettings.ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan, EditorCore.FBSceneCore, EditorCore.FBVideoAudioPlayerCore);
                // The destination folder, the project title as the name, the current video size
                // and whether audio exists are the starting values the dialog can change.
                exportParams.SetSourceParams(app.editorSettings.ExportPath, null, false, MainParams.ProjectTitle, EditorCore.VideoWidth, EditorCore.VideoHeight, EditorCore.moManager.HasAudio);

                // Pending async editor work is finished before the dialog reads the project state.
                EditorCore.WaitForAsyncOpComplete();

                // Because of short-circuit evaluation, Export runs only when the dialog is
                // confirmed.
                if (ExportDialog.Show(this, MainParams.DevMode, exportParams) && Export(exportParams) == CommandResult.Success)
                {
                    // The usage statistic is counted only after a successful export.
                    app.fbStats.AddUsageStat(UsageStatAction.MP4Export, "", 1);

                    // OK here is the "open file location" button. It opens the folder of
                    // UniqueFilePath, the path the export actually used.
                    if (BBDialog.Show(new BBDialogOptions()
                    {
                        Owner = this,
                        Icon = BBMessageBoxIcon.Success,
                        Text = Properties.Resources.Export_complete,
                        Caption = Properties.Resources.Export,
                        Buttons = BBMessageBoxButtons.OKCancel,
                        Button1Name = Properties.Resources.Open_file_location,
                        Button2Name = Properties.Resources.Close
                    }) == BBDialogResult.OK) BBUtils.OpenFileFolder(exportParams.UniqueFilePath);
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void miExportAudioOnly_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // This follows miExport_Click but has no licence prompt and records no usage
            // statistic.
            if (IsEditing)
            {
                videoPlayer.Stop();

                ExportParams exportParams = new ExportParams(FBCommon.IsLicenseLimited, false, app.commonSettings.ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan, EditorCore.FBSceneCore, EditorCore.FBVideoAudioPlayerCore);
                // The extra trailing true on SetSourceParams is the only setup difference from the
                // video export. The audio dialog below is shown instead of ExportDialog.
                exportParams.SetSourceParams(app.editorSettings.ExportPath, null, false, MainParams.ProjectTitle, EditorCore.VideoWidth, EditorCore.VideoHeight, EditorCore.moManager.HasAudio, true);

                EditorCore.WaitForAsyncOpComplete();

                // Export runs only when the audio dialog returns true.
                if (ExportAudioDialog.Show(this, MainParams.DevMode, exportParams) && Export(exportParams) == CommandResult.Success)
                {
                    if (BBDialog.Show(new BBDialogOptions()
                    {
                        Owner = this,
                        Icon = BBMessageBoxIcon.Success,
                        Text = Properties.Resources.Export_complete,
                        Caption = Properties.Resources.Export,
                        Buttons = BBMessageBoxButtons.OKCancel,
                        Button1Name = Properties.Resources.Open_file_location,
                        Button2Name = Properties.Resources.Close
                    }) == BBDialogResult.OK) BBUtils.OpenFileFolder(exportParams.UniqueFilePath);
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void miYouTube_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // This uses the same preparation as miExport_Click, including the licence gate.
            if (IsEditing)
            {
                videoPlayer.Stop();

                if (FBCommon.IsLicenseLimited)
                {
                    if (!UpgradeDialog.Show(this, () => { FBCommon.GoToUpgradeLink("fbex7export"); return true; }))
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, upgrade dialog cancelled");
                        return;
                    }
                }

                ExportParams exportParams = new ExportParams(FBCommon.IsLicenseLimited, false, app.commonSettings.ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan, EditorCore.FBSceneCore, EditorCore.FBVideoAudioPlayerCore);
                exportParams.SetSourceParams(app.editorSettings.ExportPath, null, false, MainParams.ProjectTitle, EditorCore.VideoWidth, EditorCore.VideoHeight, EditorCore.moManager.HasAudio);

                // Async work is finished first because the dialog receives the live scene and
                // player cores inside exportParams.
                EditorCore.WaitForAsyncOpComplete();

                // The parameters go to the upload dialog rather than to Export here, so whatever
                // exporting happens is done by that dialog.
                new UploadYoutubeDialog(this, MainParams.ProjectTitle, app.secureSettings, exportParams).ShowDialog();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void miGoogleDrive_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // This uses the same preparation sequence as the YouTube upload.
            if (IsEditing)
            {
                videoPlayer.Stop();

                if (FBCommon.IsLicenseLimited)
                {
                    if (!UpgradeDialog.Show(this, () => { FBCommon.GoToUpgradeLink("fbex7export"); return true; }))
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, upgrade dialog cancelled");
                        return;
                    }
                }

                ExportParams exportParams = new ExportParams(FBCommon.IsLicenseLimited, false, app.commonSettings.ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan, EditorCore.FBSceneCore, EditorCore.FBVideoAudioPlayerCore);
                exportParams.SetSourceParams(app.editorSettings.ExportPath, null, false, MainParams.ProjectTitle, EditorCore.VideoWidth, EditorCore.VideoHeight, EditorCore.moManager.HasAudio);

                EditorCore.WaitForAsyncOpComplete();

                // The modal dialog gets the title, the secure settings and the prepared
                // parameters, and this handler waits for it to close.
                new UploadGoogleDriveDialog(this, MainParams.ProjectTitle, app.secureSettings, exportParams).ShowDialog();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void miFBCUpload_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // This uses the same preparation sequence as the other upload commands.
            if (IsEditing)
            {
                videoPlayer.Stop();

                if (FBCommon.IsLicenseLimited)
                {
                    if (!UpgradeDialog.Show(this, () => { FBCommon.GoToUpgradeLink("fbex7export"); return true; }))
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, upgrade dialog cancelled");
                        return;
                    }
                }

                ExportParams exportParams = new ExportParams(FBCommon.IsLicenseLimited, false, app.commonSettings.ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan, EditorCore.FBSceneCore, EditorCore.FBVideoAudioPlayerCore);
                exportParams.SetSourceParams(app.editorSettings.ExportPath, null, false, MainParams.ProjectTitle, EditorCore.VideoWidth, EditorCore.VideoHeight, EditorCore.moManager.HasAudio);

                EditorCore.WaitForAsyncOpComplete();

                // A lambda is passed instead of an image, so EditorCore.GetImage(0, true, false)
                // runs only when the upload dialog calls it.
                UploadFBCDialog.Show(this, MainParams.ProjectTitle, MainParams.ftsUploadManager, FBCommon.FBProductInfo, app.commonSettings, app.secureSettings, exportParams, () => EditorCore.GetImage(0, true, false));
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

		private void Graphics_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //Select a graphics category
            var category = (sender as FrameworkElement).DataContext as GraphicsCategory;
            // As with music, a DataContext of another type sets the selection to null.
            MainParams.GraphicsLibrary.SelectedCategory = category;
        }

        private void TimerEmojis_Tick(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Stopping the timer makes the debounced search fire once per pause in typing, not on
            // every interval. When this is called directly from Enter, it also cancels the pending
            // timed search.
            timerEmojis.Stop(); //Wait until next keypress...
            // The emoji search takes only the text, unlike the GIF and sticker searches, which
            // also receive their ListView.
            MainParams.EmojisSearch(edtEmojisSearch.Text);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void edtEmojisSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            //User typed, wait some time to call search, restart timer on every keypress
            timerEmojis.Stop();
            // Stopping and then starting resets the countdown, so the search waits until the delay
            // passes with no new keystroke.
            timerEmojis.Start();
        }

        private void edtEmojisSearch_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                //Call search now
                TimerEmojis_Tick(null, null);
                // Marking Enter handled keeps the key from being processed further after it has
                // triggered the search.
                e.Handled = true;
            }
        }

        private void TimerGIFs_Tick(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The timer is stopped so the search runs once per pause, and any countdown still
            // pending when Enter calls this is cancelled.
            timerGIFs.Stop(); //Wait until next keypress...
            // The ListView is passed with the text, so the search works against that view.
            MainParams.GIFsSearch(edtGIFsSearch.Text, lvGraphicsGIFs);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void edtGIFsSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            //User typed, wait some time to call search, restart timer on every keypress
            timerGIFs.Stop();
            // Every change in the text restarts the countdown that leads to TimerGIFs_Tick.
            timerGIFs.Start();
        }

        private void edtGIFsSearch_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                //Call search now
                TimerGIFs_Tick(null, null);
                // Enter runs the search now and is marked handled.
                e.Handled = true;
            }
        }

        private void lvGraphicsGIFs_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            //ListView scroll changed, if it is at the end, get more data (next page)
            var lv = BBUtils.FindChild<ScrollViewer>(lvGraphicsGIFs);
            // The next page is requested only when the inner ScrollViewer sits at its end. The
            // nonzero offset check matters: with no items, or items that fit, ScrollableHeight is
            // 0 and an offset of 0 would otherwise match and request a page without any scrolling.
            if (lv.VerticalOffset != 0 && lv.VerticalOffset == lv.ScrollableHeight) MainParams.GIFsSearchNext();

            //Update images in the current visible range            
            MainParams.UpdateGIFsImages(lvGraphicsGIFs);
        }
        
        private void TimerStickers_Tick(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            timerStickers.Stop(); //Wait until next keypress...
            // As with GIFs, the search gets the ListView as well as the text.
            MainParams.StickersSearch(edtStickersSearch.Text, lvGraphicsStickers);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void edtStickersSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            //User typed, wait some time to call search, restart timer on every keypress
            timerStickers.Stop();
            // The countdown restarts on each keystroke, the same debounce as the other search
            // boxes.
            timerStickers.Start();
        }

        private void edtStickersSearch_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                //Call search now
                TimerStickers_Tick(null, null);
                e.Handled = true;
            }
        }

        private void lvGraphicsStickers_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            //ListView scroll changed, if it is at the end, get more data (next page)
            var lv = BBUtils.FindChild<ScrollViewer>(lvGraphicsStickers);
            // This uses the same end-of-list paging rule as the GIF list, including the offset 0
            // exclusion for lists that do not scroll.
            if (lv.VerticalOffset != 0 && lv.VerticalOffset == lv.ScrollableHeight) MainParams.StickersSearchNext();

            //Update images in the current visible range            
            MainParams.UpdateStickersImages(lvGraphicsStickers);
        }

		private void btnFilpVert_Click(object sender, RoutedEventArgs e)
		{
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The flag is toggled, so a second click undoes the first. With no visual selected,
            // nothing happens.
            if (MainParams.VisualBaseProps != null) MainParams.VisualBaseProps.FlipVert = !MainParams.VisualBaseProps.FlipVert;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void btnFilpHorz_Click(object sender, RoutedEventArgs e)
		{
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The same toggle is applied to the horizontal flag.
            if (MainParams.VisualBaseProps != null) MainParams.VisualBaseProps.FlipHoriz = !MainParams.VisualBaseProps.FlipHoriz;
            
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnSizeFill_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Each element in the edit set is sized on its own.
            if (moManager != null) foreach (var vis in moManager.EditElementsAsVisualControls) vis.SizeFill();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnSizeFit_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // As with fill, each element in the edit set is fitted on its own.
            if (moManager != null) foreach (var vis in moManager.EditElementsAsVisualControls) vis.SizeFit();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnAlignTop_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (moManager != null) 
            {
                // ToArray takes a snapshot, so both loops below walk the same elements.
                var vs = moManager.EditElementsAsVisualControls.ToArray();

                // Starting from Rect.Empty, the first Union yields that element's box, and the box
                // grows to the union of all of them. With nothing selected it stays Empty, and the
                // move loop has nothing to move.
                Rect bb = Rect.Empty;
                // Boxes are measured at the timeline's current position, so animated elements
                // align where they appear now.
                foreach (var vis in vs) bb.Union(vis.PropsVis.GetBoundingBox(timeline.Position));
                // Every element gets the same offset, so the group keeps its internal layout.
                // Example: a union top of 120 gives an offset of (0, -120), which puts the group's
                // top edge at 0.
                foreach (var vis in vs) vis.Move(new Point(0, -bb.Top));
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnAlignVCenter_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (moManager != null) 
            {
                // The snapshot is taken so measuring and moving use the same element set.
                var vs = moManager.EditElementsAsVisualControls.ToArray();

				Rect bb = Rect.Empty;
				foreach (var vis in vs) bb.Union(vis.PropsVis.GetBoundingBox(timeline.Position));
				// The offset moves the union's vertical centre to half the video height. Example:
				// height 1080 with top 100 and bottom 300 gives (1080 - 100 - 300) / 2 = 340, and
				// the centre at 200 moves to 540.
				foreach (var vis in vs) vis.Move(new Point(0, (EditorCore.VideoHeight - bb.Top - bb.Bottom)/2));
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnAlignBottom_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (moManager != null) 
            {
                var vs = moManager.EditElementsAsVisualControls.ToArray();

				Rect bb = Rect.Empty;
				foreach (var vis in vs) bb.Union(vis.PropsVis.GetBoundingBox(timeline.Position));
				// Example: height 1080 with a union bottom of 900 gives an offset of 180, which
				// puts the bottom edge at 1080.
				foreach (var vis in vs) vis.Move(new Point(0, EditorCore.VideoHeight - bb.Bottom));
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

		private void btnAlignLeft_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			if (moManager != null) 
            {
                var vs = moManager.EditElementsAsVisualControls.ToArray();

				Rect bb = Rect.Empty;
				foreach (var vis in vs) bb.Union(vis.PropsVis.GetBoundingBox(timeline.Position));
				// The group shifts by -Left, so its leftmost edge lands at 0.
				foreach (var vis in vs) vis.Move(new Point(-bb.Left, 0));
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void btnAlignHCenter_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			if (moManager != null) 
            {
                var vs = moManager.EditElementsAsVisualControls.ToArray();

				Rect bb = Rect.Empty;
				foreach (var vis in vs) bb.Union(vis.PropsVis.GetBoundingBox(timeline.Position));
				// Example: width 1920 with left 100 and right 500 gives (1920 - 600) / 2 = 660,
				// and the centre at 300 moves to 960.
				foreach (var vis in vs) vis.Move(new Point((EditorCore.VideoWidth - bb.Left - bb.Right)/2, 0));
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void btnAlignRight_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			if (moManager != null) 
            {
                var vs = moManager.EditElementsAsVisualControls.ToArray();

				Rect bb = Rect.Empty;
				foreach (var vis in vs) bb.Union(vis.PropsVis.GetBoundingBox(timeline.Position));
				// Example: width 1920 with a union right of 1700 gives an offset of 220, which
				// puts the group flush with the right edge.
				foreach (var vis in vs) vis.Move(new Point(EditorCore.VideoWidth - bb.Right, 0));
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void btnVoiceover_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			// Movie objects and subtitle properties are saved before playback stops and the
			// recording dialog opens, so edits made so far are stored first.
			SaveAllMovieObjects(false, true);
			SaveSubtitlesProps(true);

			videoPlayer.Stop();

			SoundRecordDialog.Show(this);

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

        private void StartStopEditSub(FrameworkElement el, SubtitleItem item, bool start)
        {
            // Each field pair, a border used for display and a TextBox used for editing, maps to
            // one edit flag on the item. Any other element name changes nothing.
            if (el.Name == "brdText" || el.Name == "edtText") item.IsEditText = start;
            else if (el.Name == "brdStartTime" || el.Name == "edtStartTime") item.IsEditStartTime = start;
            else if (el.Name == "brdEndTime" || el.Name == "edtEndTime") item.IsEditEndTime = start;
        }

        private void lblSubItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement item = (FrameworkElement)sender;
            // The editor TextBox is found next to the clicked element through its parent and is
            // captured before the edit flag changes.
            TextBox edt = TreeHelper.FindChild<TextBox>(item.Parent);

            SubtitleItem si = item.DataContext as SubtitleItem;
            if (si != null)
            {
                // Setting the flag puts the item into edit mode for the field that was clicked.
                StartStopEditSub(item, si, true);
                // Focusing is deferred through the dispatcher so it runs after the current mouse
                // event has finished.
                Dispatcher.BeginInvoke(new Action(() => 
                {
                    if (edt != null) 
                    {
                        edt.Focus();
                        // The text field puts the caret at the start, and the time fields put it
                        // at the end of their value.
                        if (edt.Name == "edtText") edt.CaretIndex = 0;
                        else edt.CaretIndex = edt.Text.Length;
                    }
                }));
            }
        }

        private void edtSubItem_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox item = (TextBox)sender;

            SubtitleItem si = item.DataContext as SubtitleItem;
            if (si != null)
            {
                var be = item.GetBindingExpression(TextBox.TextProperty);
                // Edit mode is cleared, then the typed text is written to the SubtitleItem
                // explicitly through the binding.
                StartStopEditSub(item, si, false);
                be.UpdateSource();
            }
        }

        private void edtSubItem_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox item = (TextBox)sender;

            SubtitleItem si = item.DataContext as SubtitleItem;
            if (si != null)
            {
                var be = item.GetBindingExpression(TextBox.TextProperty);
                switch (e.Key)
                {
                    case Key.Escape:
                        // UpdateTarget reloads the text from the SubtitleItem, which discards what
                        // was typed before edit mode ends.
                        be.UpdateTarget(); //Reset
                        StartStopEditSub(item, si, false);
                        break;

                    case Key.Return:
                        // A single-line box commits on any Enter. A multi-line box commits only on
                        // plain Enter, and Shift+Enter passes through so the TextBox inserts a
                        // line break.
                        if (!item.AcceptsReturn || (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
                        {
                            StartStopEditSub(item, si, false);
                            be.UpdateSource();
                            // Marking Enter handled keeps it from also adding a new line to a
                            // multi-line box.
                            e.Handled = true;
                        }
                        break;
                }
            }
        }

        private void btnGenerateAutoSubtitles_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The dialog supplies the chosen source and both languages through out parameters,
            // which are read only when it returns true.
            if (FBProEditorUI.Dialogs.GenerateSubtitlesDialog.Show(this, SubtitlesData, CreditsData, out var source, out var fbLanguageSource, out var fbLanguageTarget))
            {
                // A source whose Obj is not a MovieObjectAudio passes null. A null language object
                // passes a null code.
                AutoTranscribe(source.Obj as MovieObjectAudio, fbLanguageSource?.AssemblyAICode, fbLanguageTarget?.WindowsCode);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnAddTranslation_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (FBProEditorUI.Dialogs.AutoTranslateSubtitlesDialog.Show(this, SubtitlesData, CreditsData, out var target))
            {
                // Only the target language's WindowsCode is passed on. The existing subtitles are
                // used as the text to translate.
                AutoTranslateSubtitles(target.WindowsCode);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
