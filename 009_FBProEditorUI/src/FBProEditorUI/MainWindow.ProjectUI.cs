/*
 * Connects the main window's menus, buttons and library events to the editor core and the project
 * list. Opening, creating or importing a project, and recordings sent by the hub, all end in
 * StartEdit, which loads the project asynchronously through EditProject and reports success
 * through an optional callback. The callers use that callback to add the record to app.recordsList
 * or to delete a half-made project folder. UpdateUI refreshes the undo, redo and split buttons
 * and, when asked, rebuilds the aspect-ratio menu through UpdateUIControls, which picks the one
 * checked item and copies its header to the label. Property-change handlers keep the left-hand
 * panels' images, scroll positions, minimum width and search focus in step with the selected panel
 * and category.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.Data;
using FBProEditorUI.MovieObjects;
using FBUtils;
using FBv5UtilitiesCore;

namespace FBProEditorUI
{
    public partial class MainWindow
    {
        #region Menu Handlers

        /// <summary>
        /// Applies the clicked aspect-ratio item. An item whose Tag holds a VideoEditorAspectRatio
        /// gives its ratio directly. An item without one falls back to the video's original ratio,
        /// and SetAspectRatio is then told the ratio came from the video. Only a positive ratio is
        /// applied, and the popup is closed in every case, even when the sender is not a MenuItem.
        /// </summary>
        private void ARMenu_Item_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info();
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                double ratio;
                VideoEditorAspectRatio? aspectRatio = menuItem.Tag as VideoEditorAspectRatio;
                if (aspectRatio != null)
                {
                    ratio = aspectRatio.Value;
                }
                else
                {
                    moManager.GetOriginalAspectRatio(out ratio);
                }
                if (ratio > 0)
                {
                    BBLog.Info("Update with ratio: {0}", ratio);
                    SetAspectRatio(ratio, aspectRatio == null);
                }
            }
            popupAspectRatio.IsPopupOpen = false;
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Re-attaches the predefined ratio objects to the five fixed items on every call and
        /// returns them in menu order, so UpdateUIControls can match the editor's current ratio
        /// against their Tags. The original and custom items are not part of this array.
        /// </summary>
        private MenuItem[] PrepareARMenuItems()
        {
            miAR21x9.Tag = VideoEditorCore.GetPredefinedAspectRatio(2.3666666666666667);
            miAR16x9.Tag = VideoEditorCore.GetPredefinedAspectRatio(16.0 / 9.0);
            miAR4x3.Tag = VideoEditorCore.GetPredefinedAspectRatio(4.0 / 3.0);
            miAR1x1.Tag = VideoEditorCore.GetPredefinedAspectRatio(1.0);
            miAR9x16.Tag = VideoEditorCore.GetPredefinedAspectRatio(9.0 / 16.0);

            return new MenuItem[] { miAR21x9, miAR16x9, miAR4x3, miAR1x1, miAR9x16 };
        }

        /// <summary>
        /// Rebuilds the aspect-ratio menu state. The original item is shown only when the manager
        /// reports an original ratio, with a header naming its predefined X:Y pair or the custom
        /// text. Exactly one item ends up checked: the original item when the editor's ratio came
        /// from the video and equals it, otherwise the predefined item equal to the current ratio,
        /// otherwise the custom item.
        /// </summary>
        private void UpdateUIControls()
        {
            BBLog.Info();
            if (moManager != null)
            {
                double ratio;
                if (moManager.GetOriginalAspectRatio(out ratio))
                {
                    var predefRatio = VideoEditorCore.GetPredefinedAspectRatio(ratio);
                    miAROriginal.Header = string.Format(Properties.Resources.Original_p,
                        predefRatio != null ? string.Format("{0}:{1}", (int)(predefRatio.X), (int)(predefRatio.Y)) : Properties.Resources.Custom
                        );
                    miAROriginal.Visibility = Visibility.Visible;
                }
                else
                {
                    miAROriginal.Visibility = Visibility.Collapsed;
                }

                var menuItems = PrepareARMenuItems();
                var curItem = default(MenuItem);
                // The visibility check short-circuits before ratio is compared, so ratio is only
                // read when GetOriginalAspectRatio succeeded. Example: an original 16:9 video with
                // AspectRatioFromVideo true checks the original item, even though the 16:9 item
                // would also match.
                if (miAROriginal.Visibility == Visibility.Visible &&
                    EditorCore?.EditorState?.AspectRatioFromVideo == true &&
                    VideoEditorAspectRatio.AreRatiosEqual(EditorCore.AspectRatio, ratio))
                {
                    curItem = miAROriginal;
                }
                else
                {
                    var predefRatio = VideoEditorCore.GetPredefinedAspectRatio(EditorCore.AspectRatio);
                    // Items with no Tag are skipped; when no Tag equals the predefined match,
                    // curItem stays null and the custom item below is used.
                    curItem = menuItems.FirstOrDefault(x => x.Tag != null && (x.Tag as VideoEditorAspectRatio).Equals(predefRatio));
                }
                if (curItem == null)
                {
                    miARCustom.Header = Properties.Resources.Custom;
                    // The custom item's Tag is rebuilt from the current video width and height
                    // each time, so clicking it reapplies that exact ratio.
                    miARCustom.Tag = new VideoEditorAspectRatio(EditorCore.VideoWidth, EditorCore.VideoHeight, EditorCore.VideoWidth, EditorCore.VideoHeight);
                    miARCustom.Visibility = Visibility.Visible;
                    curItem = miARCustom;
                }
                else
                {
                    miARCustom.Visibility = Visibility.Collapsed;
                }
                // Union adds the original and custom items, so every menu item, hidden ones
                // included, gets IsChecked set, leaving only curItem checked.
                foreach (var miAspectRatio in menuItems.Union(new MenuItem[] { miAROriginal, miARCustom }))
                {
                    miAspectRatio.IsChecked = (curItem == miAspectRatio);
                }
                lblAspectRatio.Text = curItem.Header as string;
            }
            BBLog.Info("Exit");
        }

        #endregion


        #region WndProc Utility

        /// <summary>
        /// Refreshes button state when the clipboard changes, passing false so the aspect-ratio
        /// menu is not rebuilt.
        /// </summary>
        private void WndProcUtil_ClipboardChanged(object sender, EventArgs e)
        {
            UpdateUI(false);
        }

        #endregion


        #region Helper Properties

        /// <summary>
        /// True when the clipboard holds data in the movie-object clipboard format; static, so it
        /// reads the system clipboard rather than any window state.
        /// </summary>
        public static bool HasPasteObject
        {
            get { return Clipboard.ContainsData(MovieObjectClipboardData.DataType); }
        }

        #endregion


        #region Logic

        /// <summary>
        /// Refreshes the timeline and the toolbar buttons, optionally rebuilding the aspect-ratio
        /// menu first. Any exception is logged and swallowed, so the steps after the failing one
        /// are skipped and their buttons keep their previous state.
        /// </summary>
        internal void UpdateUI(bool updateControls)
        {
            BBLog.Info();
            try
            {
                if (updateControls)
                {
                    UpdateUIControls();
                }

                timeline.UpdateState();

                // Undo, redo and split are all disabled while playing.
                btnUndo.IsEnabled = !IsPlaying && EditorCore.CanUndo;
                btnRedo.IsEnabled = !IsPlaying && EditorCore.CanRedo;
                // Split needs a selected object that allows splitting, with the playhead strictly
                // inside it. For an object from 2 s to 5 s, a position of 3 s enables the button,
                // while 2 s or 5 s does not.
                bool blSplit = timeline.GetSelectedObjects(true).Any(x => x.IsSplitAllowed() &&
                    timeline.Position > x.StartTime && timeline.Position < x.EndTime);
                btnSplit.IsEnabled = !IsPlaying && blSplit;
            }
            catch (Exception ex)
            {
                BBLog.Error("Exception");
                BBLog.Exception(ex);
                
            }

            BBLog.Info("Exit");
        }

        /// <summary>
        /// Re-applies licence-dependent UI only while the window is loaded and not closing.
        /// </summary>
        internal void UpdateLicenseState()
        {
            BBLog.Info();
            if (!windowClosing && IsLoaded)
            {
                SetupUI();
                LoadSettings();
                MainParams.UpdateLicenseState();
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Reacts to two MainParams properties. A panel switch reloads the GIF and sticker images,
        /// recomputes the left panel's minimum width and moves focus to its search box. A fit
        /// change updates the scroll bars and rechecks the player size.
        /// </summary>
        private void MainParams_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {            
            if (e.PropertyName == nameof(MainParams.SelectedToolPanel))
            {
                MainParams.UpdateGIFsImages(lvGraphicsGIFs);
                MainParams.UpdateStickersImages(lvGraphicsStickers);
                UpdateLHSPanelMinWidth();
                FocusLHSPanelSearchControl();
            }
            else if (e.PropertyName == nameof(MainParams.VideoFit))
            {
                // Relies on the FBVideoFit order: Full100 and every later value get scroll bars as
                // needed, while earlier values have them disabled in both directions.
                var barsVis = MainParams.VideoFit >= FBVideoFit.Full100 ?
                    ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
                svVideo.HorizontalScrollBarVisibility = barsVis;
                svVideo.VerticalScrollBarVisibility = barsVis;
                CheckVideoPlayerSize();
            }
        }

        /// <summary>
        /// Of the subtitle properties, only the timing toggle affects the left panel's minimum
        /// width.
        /// </summary>
        private void SubtitlesData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {            
            if (e.PropertyName == nameof(SubtitlesData.IsShowTiming))
            {
                UpdateLHSPanelMinWidth();
            }
        }

        /// <summary>
        /// A new music category scrolls the track list back to the top; the null-conditional call
        /// skips the scroll when no ScrollViewer is found.
        /// </summary>
        private void MusicLibrary_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MusicLibrary.SelectedCategory))
            {
                var svMusicTracks = lvMusicTracks.FindChild<ScrollViewer>();
                svMusicTracks?.ScrollToTop();
            }
        }

        /// <summary>
        /// A new graphics category scrolls the item list to the top, reloads the GIF and sticker
        /// images, and refocuses the search box that belongs to the new category.
        /// </summary>
        private void GraphicsLibrary_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GraphicsLibrary.SelectedCategory))
            {
                var svMusicTracks = lvGraphicsItems.FindChild<ScrollViewer>();
                svMusicTracks?.ScrollToTop();
                MainParams.UpdateGIFsImages(lvGraphicsGIFs);
                MainParams.UpdateStickersImages(lvGraphicsStickers);
                FocusLHSPanelSearchControl();
            }
        }

        /// <summary>
        /// Chooses the search box for the current panel. The stock panel picks video or photo
        /// search by the selected tab, and the graphics panel picks by category Id. Any other
        /// category or panel focuses nothing.
        /// </summary>
        private void FocusLHSPanelSearchControl()
        {
            UIElement? focusEl = null;
            switch (MainParams.SelectedToolPanel)
            {
                case FBToolPanelItem.Stock:
                    focusEl = (tiStockVideos.IsSelected) ? edtPexelsVideoSearch : edtPexelsPhotoSearch;
                    break;
                case FBToolPanelItem.Graphics:
                    if (MainParams.GraphicsLibrary.SelectedCategory?.Id == "GIFs")
                        focusEl = edtGIFsSearch;
                    else if (MainParams.GraphicsLibrary.SelectedCategory?.Id == "Stickers")
                        focusEl = edtStickersSearch;
                    else if (MainParams.GraphicsLibrary.SelectedCategory?.Id == "Emojis")
                        focusEl = edtEmojisSearch;
                    break;
            }
            if (focusEl != null)
            {
                // Background priority runs the focus after pending higher-priority dispatcher work
                // such as layout and rendering, so the panel switch is processed first.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    focusEl.Focus();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }


        /// <summary>
        /// Asks for an output file and writes the scene core's object and segment log to it;
        /// cancelling does nothing.
        /// </summary>
        private void btnLogProjectStructure_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info();
            SaveFileDialog ofd = new SaveFileDialog();
            ofd.Title = "Open Title Project";
            ofd.Filter = "Text files|*.txt|All files|*.*";
            var res = ofd.ShowDialog();
            if (res == true)
            {
                EditorCore.FBSceneCore.LogObjectsAndSegments(ofd.FileName);
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Lets the user pick a project file, starting in the projects folder, and passes its path
        /// to CreateTitleFromProject.
        /// </summary>
        private void btnInsertTitles_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info();
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Open Title Project";
            ofd.Filter = "Flashback Project|*" + FBProjectSettings.ProjectExtension + "|All files|*.*";
            ofd.InitialDirectory = app.editorSettings.ProjectsFolder;
            var res = ofd.ShowDialog();
            if (res == true)
            {
                CreateTitleFromProject(0, null, ofd.FileName, null);
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Copies the current project into a new folder under the chosen one. Movie objects and
        /// subtitle properties are saved and playback is stopped before the copy. The copy itself
        /// runs inside a progress dialog whose returned task is not awaited, and a failed save is
        /// only logged.
        /// </summary>
        private void btnSaveProjectAs_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info();
            string? selFolder = null;
            if (BBUtils.OpenFolderDialog(ref selFolder))
            {
                SaveAllMovieObjects(false, true);
                SaveSubtitlesProps();
                videoPlayer.Stop();

                //check that project folder doesn't exist
                string newFolder = Path.GetFileName(Path.GetDirectoryName(EditorCore.ProjectPath));
                // The base name is the folder that holds the project file, for example Demo for a
                // project inside a Demo folder. GetFileNameForCopy may change both the name and
                // newIdx.
                int newIdx = 0;
                newFolder = BBUtils.GetFileNameForCopy(newFolder, ref newIdx);
                newFolder = Path.Combine(selFolder, newFolder);
                // A clash first adds a Copy suffix; if that folder exists too, newIdx counts up
                // until a free numbered name is found. With newIdx at 0, existing Demo Copy and
                // Demo Copy (1) folders give Demo Copy (2).
                if (Directory.Exists(newFolder))
                {
                    newFolder = newFolder + " Copy";
                }
                if (Directory.Exists(newFolder))
                {
                    do
                    {
                        newIdx++;
                    }
                    while (Directory.Exists(string.Format("{0} ({1})", newFolder, newIdx)));
                    newFolder = newFolder + string.Format(" ({0})", newIdx);
                }

                var dlg = BBProgressDialog.Create(new BBProgressDialogOptions()
                {
                    Caption = "SaveAs project and cleanup...",
                    Text = "Copying files...",
                    Maximum = 100,
                    VisibilityDelay = TimeSpan.FromSeconds(1)
                });
                _ = dlg.ShowWithAsyncTask((dlg, obj) =>
                {
                    EditorCore.Stop();//because if playback is in progress movie position change is "cached"
                    // A false return from the task body is the failure result handed to the
                    // progress dialog, after logging.
                    if (!EditorCore.SaveProjectAs(newFolder, true, false))
                    {
                        BBLog.Error("Failed exporting");
                        return false;
                    }

                    return true;
                });
            }
            BBLog.Info("Exit");
        }

        private void btnOpenProject_Click(object sender, RoutedEventArgs e)
        {
            OpenProjectUI();
        }

        /// <summary>
        /// Opens a chosen project file. GetRecordInfoForProject reports whether a new record was
        /// made. That record is added to the list and saved at once only when opening succeeded and
        /// the record was new, so a failed open adds nothing.
        /// </summary>
        private void OpenProjectUI()
        {
            BBLog.Info();
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Open Project";
            ofd.Filter = "Flashback Project|*" + FBProjectSettings.ProjectExtension + "|All files|*.*";
            ofd.InitialDirectory = app.editorSettings.ProjectsFolder;
            var res = ofd.ShowDialog();
            if (res == true)
            {
                var recInfo = GetRecordInfoForProject(ofd.FileName, out bool created);
                StartEdit(recInfo, false, (res) => 
                {
                    if (res && created)
                    {
                        app.recordsList.Add(recInfo);
                        app.recordsList.Save(delayedSave: false);
                    }
                    return res;
                });
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Confirms the target folder with the user before creating an empty project.
        /// </summary>
        private void btnCreateProject_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info();
            if (BBDialog.Show(string.Format("FlashBack will create a new project in:\r\n{0}", app.editorSettings.ProjectsFolder), Title,
                BBMessageBoxButtons.OKCancel, BBMessageBoxIcon.Question) == BBDialogResult.OK)
            {
                StartEditEmptyProject();
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Creates a blank project and opens it, unless the open project is already empty. The work
        /// after CreateEmptyProject is moved to the UI thread with Dispatcher.Invoke before
        /// StartEdit runs. On success the record is added and saved; on failure its project folder
        /// is deleted. A null record ends the chain without opening anything.
        /// </summary>
        public void StartEditEmptyProject()
        {
            BBLog.Info();
            if (IsProjectEmpty())
            {
                BBLog.Info("Exit, empty project is already opened");
                return;
            }

            CreateEmptyProject().ContinueWith(t =>
            {
                var recInfo = t.Result;
                if (recInfo != null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        app.fbStats.AddUsageStat(UsageStatAction.EditorCreateNewProjectUsed, "");
                        StartEdit(recInfo, true, (res) =>
                        {
                            if (res)
                            {
                                app.recordsList.Add(recInfo);
                                app.recordsList.Save(delayedSave: false);
                            }
                            else
                            {
                                BBUtils.TryDeleteDirectory(Path.GetDirectoryName(recInfo.ProjectPath));
                            }
                            // The callback returns true whatever the outcome; success and failure
                            // are both handled above.
                            return true;
                        });
                    });
                }
            });
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Accepts MP4 and FBR files and, after the user confirms the projects folder, imports the
        /// chosen file into a new project.
        /// </summary>
        private void btnEditVideo_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info();
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Edit Video";
            ofd.Filter = "All supported|*.mp4;*.fbr|MP4|*.mp4|FBR|*.fbr";
            var res = ofd.ShowDialog();
            if (res == true)
            {
                if (BBDialog.Show(string.Format("FlashBack will create a new project for your video in:\r\n{0}", app.editorSettings.ProjectsFolder), Title,
                        BBMessageBoxButtons.OKCancel, BBMessageBoxIcon.Question) == BBDialogResult.OK)
                {
                    ImportVideoAndStartEdit(ofd.FileName);
                }
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Follows the same flow as StartEditEmptyProject but starts from an imported file. A
        /// successful open also builds the record's cache before the list is saved.
        /// </summary>
        private void ImportVideoAndStartEdit(string mediaPath)
        {
            BBLog.Info("Enter mediaPath: {0}", mediaPath);
            ImportVideo(mediaPath).ContinueWith(t =>
            {
                var recInfo = t.Result;

                if (recInfo != null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        StartEdit(recInfo, true, (res) =>
                        {
                            if (res)
                            {
                                app.recordsList.Add(recInfo);
                                recInfo.CreateCache();
                                app.recordsList.Save(delayedSave: false);
                            }
                            else
                            {
                                BBUtils.TryDeleteDirectory(Path.GetDirectoryName(recInfo.ProjectPath));
                            }
                            return true;
                        });
                    });
                }
            });
            BBLog.Info("Exit");
        }

        /// <summary>
        /// The hub's edit-video request: a new project is made from the recording and opened for
        /// editing, showing the asked feature; without a recording the open project stays.
        /// </summary>
        internal async Task<FBIPCEditVideoResultKind> EditRecordingInfo(FBRecordInfo info, FBIPCEditVideoFeature editFeature)
        {
            BBLog.Info("Enter editFeature: {0}", editFeature);
            if (IsLoading)
            {
                BBLog.Warning("Exit, still starting edit");
                return FBIPCEditVideoResultKind.Loading;
            }
            // The hub's "Open editor" sends no record: the editor comes forward (the hub's Activate) with the project it has.
            if (info == null)
                return FBIPCEditVideoResultKind.Success;
            // A record that already has a project opens it; a recording gets a new project.
            var newInfo = info.IsEdited ? info : await EditVideo(info);
            if (newInfo == null)
            {
                return FBIPCEditVideoResultKind.Error;
            }
            // StartEdit is not awaited and gets no callback, so Success means the load was
            // started, and the record list is not updated here. The new-project flag is true only
            // for a record that had not been edited yet.
            StartEdit(newInfo, !info.IsEdited);
            ShowEditFeature(editFeature);
            BBLog.Info("Exit");
            return FBIPCEditVideoResultKind.Success;
        }

        /// <summary>
        /// Loads a record into the editor and is ignored while a load is in progress. EditProject
        /// runs asynchronously, and its continuation invokes the optional callback directly, not
        /// through the dispatcher. A new project made from an .fbr file also gets a modal,
        /// non-cancellable progress dialog and a result message.
        /// </summary>
        public void StartEdit(FBRecordInfo recInfo, bool newProject, Func<bool, bool>? callback = null)
        {
            BBLog.Info();
            if (IsLoading)
            {
                BBLog.Warning("Exit, still starting edit");
                return;
            }

            BBProgressDialog? fbv5Dlg = null;
            if (newProject && Path.GetExtension(recInfo.Path).ToLower() == ".fbr")
            {
                fbv5Dlg = BBProgressDialog.Create(new BBProgressDialogOptions()
                {
                    Caption = Properties.Resources.Opening_project,
                    Text = Properties.Resources.Importing_a_project_from_Flashback_Pro_5,
                    InfiniteProgress = true,
                    DisableCancel = true
                });
            }
            OpenProjectResult res = OpenProjectResult.Error;
            TimelineScale = 0;
            EditProject(recInfo, 0).ContinueWith(t =>
            {
                res = t.Result;
                if (fbv5Dlg != null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        fbv5Dlg.Close();
                    });
                }

                callback?.Invoke(res == OpenProjectResult.Success);
            });

            // ShowDialog blocks until the continuation closes the dialog, and res is assigned
            // before that close, so res holds the load result when it is checked below. Without
            // the dialog nothing here waits, and res is not read.
            if (fbv5Dlg != null)
            {
                fbv5Dlg.ShowDialog();
                if (res == OpenProjectResult.Success)
                {
                    if (EditorCore.FBv5VideoImportUnsupportedFeatures.Count > 0)
                    {
                        // Each unsupported feature is named by the resource TFBRFeatureCore_ plus
                        // its enum name, in the current resource culture, one per line.
                        var featuresList = string.Join("\r\n", EditorCore.FBv5VideoImportUnsupportedFeatures.Select(x => Properties.Resources.ResourceManager.GetString("TFBRFeatureCore_" + Enum.GetName(typeof(TFBRFeatureCore), x), Properties.Resources.Culture)));
                        BBDialog.Show(string.Format(Properties.Resources.A_new_project_has_been_created_but_the_FBR_p,
                            featuresList), Properties.Resources.Importing_FBR_file, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
                    }
                    else
                    {
                        BBDialog.Show(Properties.Resources.Import_complete, Properties.Resources.Importing_FBR_file, BBMessageBoxButtons.OK, BBMessageBoxIcon.Information);
                    }
                }
                else if (res == OpenProjectResult.FailedImportingFBv5Video)
                {
                    BBDialog.Show(Properties.Resources.Failed_importing, Properties.Resources.Importing_FBR_file, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
                    // A failed FBR import falls back to opening a blank project.
                    StartEditEmptyProject();
                }
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Adds a recording sent while a project is open; with no project loaded the recording is
        /// ignored. The None feature switches to the My Files panel; any other feature has its
        /// panel shown first.
        /// </summary>
        internal void NewRecordingInfo(FBRecordInfo info, FBIPCEditVideoFeature editFeature)
        {
            BBLog.Info();
            if (ProjectData != null)
            {
                if (editFeature == FBIPCEditVideoFeature.None)
                {
                    MainParams.SelectedToolPanel = FBToolPanelItem.MyFiles;
                }
                else
                {
                    ShowEditFeature(editFeature);                    
                }
                ProjectData.AddNewRecording(info);
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Queues the panel switch and the feature dialog on the dispatcher, so this method returns
        /// before either happens. Subtitles, Audio, Cursor and Titles select their panels, and
        /// Titles also selects the Titles text tab. Other values leave the panel unchanged but may
        /// still show the dialog.
        /// </summary>
        private void ShowEditFeature(FBIPCEditVideoFeature editFeature)
        {
            BBLog.Info("Enter editFeature: {0}", editFeature);
            Dispatcher.BeginInvoke(new Action(() => {
                switch (editFeature)
                {
                    case FBIPCEditVideoFeature.Subtitles:
                        MainParams.SelectedToolPanel = FBToolPanelItem.Subtitles;
                        break;
                    case FBIPCEditVideoFeature.Audio:
                        MainParams.SelectedToolPanel = FBToolPanelItem.Audio;
                        break;
                    case FBIPCEditVideoFeature.Cursor:
                        MainParams.SelectedToolPanel = FBToolPanelItem.Cursor;
                        break;
                    case FBIPCEditVideoFeature.Titles:
                        MainParams.SelectedToolPanel = FBToolPanelItem.Text;
                        MainParams.SelectedTextPanel = FBTextPanelItem.Titles;
                        break;
                }
                // Features are stored by their int value. Ticking the dialog's option adds the
                // feature, so the dialog is not shown for it again.
                if (!app.editorSettings.DontShowFeatures.Contains((int)editFeature))
                {
#pragma warning disable IDE0018 // Inline variable declaration
                    bool dontShow;
#pragma warning restore IDE0018 // Inline variable declaration
                    Dialogs.FeatureDialog.Show(this, editFeature, out dontShow);
                    if (dontShow)
                    {
                        app.editorSettings.DontShowFeatures.Add((int)editFeature);
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Normal);
            BBLog.Info("Exit");
        }


        /// <summary>
        /// The clicked element's DataContext is the library item; AddMediaItem ignores a null item.
        /// </summary>
        private void ctrlMediaItemAdd_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info();
            var item = (sender as FrameworkElement).DataContext as MediaLibraryItem;
            AddMediaItem(item);
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Deletion asks the user for confirmation first.
        /// </summary>
        private void btnMediaItemDelete_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info();
            var item = (sender as FrameworkElement).DataContext as MediaLibraryItem;
            DeleteMediaItem(item);
            BBLog.Info("Exit");
        }

        private void miMediaItemAdd_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info();
            var item = (sender as FrameworkElement).DataContext as MediaLibraryItem;
            AddMediaItem(item);
            BBLog.Info("Exit");
        }

        private void miMediaItemDelete_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info();
            var item = (sender as FrameworkElement).DataContext as MediaLibraryItem;
            DeleteMediaItem(item);
            BBLog.Info("Exit");
        }

        private void miMediaItemLocation_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info();
            var item = (sender as FrameworkElement).DataContext as MediaLibraryItem;
            OpenMediaItemLocation(item);
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Inserts the file of an available item at the playhead position; null or unavailable
        /// items are skipped.
        /// </summary>
        private void AddMediaItem(MediaLibraryItem item)
        {
            if (item != null && item.IsAvailable)
            {
                ImportMedia(timeline.Position, null, item.Path);
            }
        }

        /// <summary>
        /// Removes the item from the project's media list after a Yes answer; with no project data
        /// nothing is removed.
        /// </summary>
        private void DeleteMediaItem(MediaLibraryItem item)
        {
            if (BBDialog.Show(Properties.Resources.Do_you_want_to_remove_the_media_from_this_list, FBConst.AppNameFriendly, BBMessageBoxButtons.YesNo, BBMessageBoxIcon.Warning) == BBDialogResult.Yes)
            {
                ProjectData?.RemoveMediaItem(item);
            }
        }
        #endregion
    }
}
