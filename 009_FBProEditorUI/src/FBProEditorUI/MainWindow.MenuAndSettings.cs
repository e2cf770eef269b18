/*
 * Handles the main editor window's menu, popup, button, slider and drag-and-drop events:
 * subtitles, background images, the settings dialog, zipped project import and export, feature
 * info banners, stock media attribution and dropping files into the media library. Each handler
 * logs Enter and Exit and hands the real work to window methods or to `SubtitlesData`,
 * `ProjectData`, `MainParams`, `moManager` or `app`. The `settingsDialog` field is the shared
 * state here: it is non-null only while `ShowSettings` has the dialog open, so `ShowSettingsUI`
 * can refuse to open a second one and `UpdateProgress` can forward progress to the open one. The
 * slider drag handlers work as a pair: drag start holds change actions for the object being
 * edited, and drag completion releases them by raising one Changed action.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.Data;
using FBProEditorUI.Dialogs;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using FBProEditorUI.Controls;
using System.Windows.Threading;
using FBTypesCore;
using FBUtils;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Controls.Primitives;
using static FBUtils.FBCommon;
using System.Windows.Resources;
using MaterialDesignThemes.Wpf;
using FBThirdPartyToolkit.MahApps;
using System.Management;
using System.Reflection.Emit;
using NorvoFenNew;

namespace FBProEditorUI
{
    public partial class MainWindow : MetroWindow
    {
        private void btnImportSubtitles_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The out values are used only when the dialog returns true. The source object, the
            // chosen file name and the language's Windows code are then passed to ImportSubtitles.
            if (ImportSubtitlesDialog.Show(this, SubtitlesData, out var subtitlesSource, out var language, out var fileName))
            {
                ImportSubtitles(subtitlesSource.Obj, fileName, language.WindowsCode);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCreateSubtitlesManually_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // On confirmation, the new subtitle set starts with one item holding the localized
            // default text, in the chosen language.
            if (CreateManualSubtitlesDialog.Show(this, SubtitlesData, out var language))
            {
                AddManualSubtitles(Properties.Resources.New_subtitle_text, language.WindowsCode);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnAddSubtitle_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Inserts the new item at the player's current position. btnAddSubtitleToEnd_Click
            // appends at the end instead.
            InsertNewSubtitleItem(videoPlayer.Position, Properties.Resources.New_subtitle_text);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnAddSubtitleToEnd_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            AddNewSubtitleItem(Properties.Resources.New_subtitle_text);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// One handler is shared by all subtitle submenu items and dispatches by comparing sender
        /// with the named items. The handlers it forwards to are called with null sender and args,
        /// so they must not read them.
        /// </summary>
        private void SubMenu_Item_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FrameworkElement frameworkElement = (sender as FrameworkElement);
            // Closes the popup that holds the clicked item before the chosen action runs.
            BBUtils.FindParent<FBPopupBox>(frameworkElement).IsPopupOpen = false;

            if (sender == miSubAutoGenerate)
            {
                btnGenerateAutoSubtitles_Click(null, null);
            }
            else if (sender == miSubAddTranslation)
            {
                btnAddTranslation_Click(null, null);
            }
            else if (sender == miSubImport)
            {
                btnImportSubtitles_Click(null, null);
            }
            else if (sender == miSubCreateManually)
            {
                btnCreateSubtitlesManually_Click(null, null);
            }
            else if (sender == miSubDeleteAll)
            {
                DeleteSubtitles();
            }
            else if (sender == miSubDownload)
            {
                SaveSubtitlesToFile();
            }
            else if (frameworkElement.Name == "miSubShowTiming" || frameworkElement.Name == "miSubHideTiming")
            {
                SubtitlesData.IsShowTiming = !SubtitlesData.IsShowTiming;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateLHSPanelMinWidth()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The `?.` with `== true` makes a null SubtitlesData count as timing hidden. The wider
            // 490 minimum applies only when the Subtitles panel is selected and timing is shown;
            // every other case gives 344.
            bool timingShown = (MainParams.SelectedToolPanel == FBToolPanelItem.Subtitles && SubtitlesData?.IsShowTiming == true);
            colLHSPanel.MinWidth = timingShown ? 490 : 344;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void miSubItemDelete_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The row's DataContext is its SubtitleItem. The item is deleted by its owning
            // subtitle object plus the core item's UniqueId.
            var fe = sender as FrameworkElement;
            BBUtils.FindParent<FBPopupBox>(fe).IsPopupOpen = false;
            if (fe.DataContext is SubtitleItem subtitleItem)
            {
                DeleteSubtitleItem(subtitleItem.SubtitleObject, subtitleItem.SubtitleCoreItem.UniqueId);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void SaveSubtitlesToFile()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = Properties.Resources.Download_srt_file;
            saveFileDialog.Filter = Properties.Resources.Import_subtitles_filter;
            saveFileDialog.OverwritePrompt = true;
            // ShowDialog returns bool?, so a cancel (false) or a null result both skip the save.
            if (saveFileDialog.ShowDialog() == true)
            {
                // SaveToFile reports failure only through its return value. The handler shows an
                // error dialog and does nothing more.
                if (!SubtitlesData.SaveToFile(saveFileDialog.FileName))
                {
                    BBDialog.Show(Properties.Resources.Failed_saving_file, Properties.Resources.Download_srt_file, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, null);
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void gridBackgroundImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Clicking a background thumbnail selects its GraphicsItem. Elements with any other
            // DataContext are ignored.
            if ((sender as FrameworkElement).DataContext is GraphicsItem graphicsItem)
            {
                ProjectData.BackgroundParams.SelectedImage = graphicsItem;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnImportBackgroundImage_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = Properties.Resources.Import_media;
            openFileDialog.Filter = Properties.Resources.Import_Image_Filter;
            if (openFileDialog.ShowDialog() == true)
            {
                // ImportBackgroundImage may return null, and in that case the current selection is
                // kept.
                var graphicsItem = ImportBackgroundImage(openFileDialog.FileName);
                if (graphicsItem != null)
                {
                    ProjectData.BackgroundParams.SelectedImage = graphicsItem;
                }
            }
            // The background popup is reopened whether or not a file was picked or imported.
            popupBackground.IsPopupOpen = true;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stops playback, builds a new dialog, loads settings into it, selects the requested tab
        /// and shows it modally. On OK it saves both settings objects, refreshes license state,
        /// refreshes the stock video search only if Download4KVideo changed, and reapplies the
        /// player draw mode. closeMode is returned after both OK and cancel.
        /// </summary>
        private void ShowSettings(int tabIndex, SettingsDialogTabOption tabOption, out OnSettingCloseMode closeMode)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            videoPlayer.Stop();
            settingsDialog = new SettingsDialog(this);
            settingsDialog.LoadSettings();
            settingsDialog.tabControl.SelectedIndex = tabIndex;
            // The SendReport option also checks the report toggle inside the chosen tab.
            if (tabOption == SettingsDialogTabOption.SendReport)
            {
                settingsDialog.tbReportProblem.IsChecked = true;
            }
            // The value is captured before the dialog opens so a change can be detected afterward.
            // For example, false before and true after triggers PexelsVideoSearchUpdate; false
            // before and false after does not.
            bool beforeDownload4KVideo = app.editorSettings.Download4KVideo;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Before SettingsDialog show");
            if (settingsDialog.ShowDialog() == true)
            {
                app.editorSettings.Save(false);
                app.commonSettings.Save(false);

                UpdateLicenseState();

                if (beforeDownload4KVideo != app.editorSettings.Download4KVideo)
                {
                    MainParams.PexelsVideoSearchUpdate();
                }

                // Applies the draw-mode setting immediately, as OnCommonSettingsUpdated also does.
                videoPlayer.UpdateDrawMode(app.commonSettings.UseDrawModeWritableBitmap);
            }
            // Read after both OK and cancel, so the caller always gets the dialog's close mode.
            closeMode = settingsDialog.closeMode;
            BBLog.Info(MethodBase.GetCurrentMethod(), $"After SettingsDialog show, closeMode: {settingsDialog.closeMode}");
            // Clearing the field lets ShowSettingsUI open the dialog again and stops
            // UpdateProgress from forwarding.
            settingsDialog = null;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void ShowSettingsUI(int tabIndex = 0, SettingsDialogTabOption tabOption = SettingsDialogTabOption.None)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A non-null field means a settings dialog is already open, and the call then does
            // nothing. After the dialog closes, its close mode goes to app.ProcessOnSettingsClose.
            if (settingsDialog == null)
            {
                ShowSettings(tabIndex, tabOption, out var closeMode);
                app.ProcessOnSettingsClose(closeMode);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void miPreferences_Click(object sender, RoutedEventArgs e)
        {
            // The menu items select tabs by position: 0 here, 2 for the license key, 3 for help
            // and 4 for about. These numbers must follow the tab order in the dialog's tabControl.
            ShowSettingsUI(0);
        }

        private void miEnterLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingsUI(2);
        }

        private void miHelp_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingsUI(3);
        }

        private void miAbout_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingsUI(4);
        }

        private void miExit_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Posts an IPC message before ExitApplication runs.
            app.ipcManager.Post(14, null, true);
            ExitApplication();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// async void handler. The window is disabled while the connect call is awaited. Any
        /// exception is logged and swallowed, so it cannot escape the async void method.
        /// </summary>
        private async void miOpenFlashbackConnect_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.IsEnabled = false;
            try
            {
                await MainParams.ftsUploadManager.NavigateFlashbackConnectTryToConnectIfNeeded(FBProductInfo, app.secureSettings);
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            // Reached after both success and a caught exception, so the window is always
            // re-enabled.
            this.IsEnabled = true;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnFullscreen_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FullscreenMode = !FullscreenMode;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void hlSubtitlesMoreCredits_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A limited license leads to the upgrade link with its tag. Otherwise the
            // buy-more-credits link is opened.
            if (IsLicenseLimited) GoToUpgradeLink("fbex7subtitles");
            else GoToBuyMoreCreditsLink();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Progress is forwarded only while the settings dialog is open. Otherwise the update is
        /// only logged.
        /// </summary>
        internal void UpdateProgress(bool isCompleted, int progressPerc)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter isCompleted: {isCompleted}, progressPerc: {progressPerc}");
            if (settingsDialog != null)
            {
                settingsDialog.UpdateProgress(isCompleted, progressPerc);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void miOpenProject_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            popupMain.IsPopupOpen = false;

            // Allows the IPC hub process to bring its window to the foreground, then posts object
            // message 0 to the hub. Opening the project happens there, not in this window.
            IPCClientAllowSetForegroundWindow(app.ipcManager, FBConst.IPCHubName);
            app.ipcManager.PostObject(0, null, FBConst.IPCHubName, true);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void miNewProject_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            popupMain.IsPopupOpen = false;
            StartEditEmptyProject();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void miExportProject_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            popupMain.IsPopupOpen = false;
            // Export runs only while a project is being edited. Otherwise the handler only closes
            // the main popup.
            if (IsEditing)
            {
                videoPlayer.Stop();

                // The suggested name is the safe form of the project title plus ".zip", made
                // unique within ExportPath. Only its file-name part goes into the dialog; the
                // folder is set through InitialDirectory.
                string defFileName = BBUtils.GetSafeFileName(MainParams.ProjectTitle) + ".zip";
                string fp = BBUtils.GetUniqueFilePath(Path.Combine(app.editorSettings.ExportPath, defFileName));

                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = Properties.Resources.Exporting_project_to_zip_file;
                saveFileDialog.Filter = Properties.Resources.Import_zip_filter;
                saveFileDialog.InitialDirectory = app.editorSettings.ExportPath;
                saveFileDialog.OverwritePrompt = true;
                saveFileDialog.FileName = Path.GetFileName(fp);
                if (saveFileDialog.ShowDialog() == true)
                {
                    // Only CommandResult.Failed shows an error. Any other result ends the handler
                    // silently.
                    if (ExportToZip(saveFileDialog.FileName) == CommandResult.Failed)
                    {
                        BBDialog.Show(Properties.Resources.Failed_performing_operation, Properties.Resources.Export_zipped_project, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, null);
                    }
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void miImportProject_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            popupMain.IsPopupOpen = false;
            // Playback is stopped before the file dialog opens, even if the user then cancels.
            if (IsEditing)
            {
                videoPlayer.Stop();
            }
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = Properties.Resources.Import_zipped_project;
            openFileDialog.Filter = Properties.Resources.Import_zip_filter;
            if (openFileDialog.ShowDialog() == true)
            {
                // On success, ImportFromZip returns the project path. On failure, it may return an
                // error message.
                if (ImportFromZip(openFileDialog.FileName, out var projectPath, out var errorMsg) == CommandResult.Success)
                {
                    // created tells whether a new record was made for this path, as opposed to an
                    // existing one being found.
                    var info = GetRecordInfoForProject(projectPath, out var created);
                    // The StartEdit callback adds and saves the record only when editing started
                    // and the record is new. If editing failed and the record is new, it deletes
                    // the folder holding the project file. Existing records are left alone in both
                    // cases, and res is returned unchanged.
                    StartEdit(info, false, (res) =>
                    {
                        if (res)
                        {
                            if (created)
                            {
                                app.recordsList.Add(info);
                                app.recordsList.Save(false);
                            }
                        }
                        else
                        {
                            if (created)
                            {
                                BBUtils.TryDeleteDirectory(Path.GetDirectoryName(projectPath));
                            }
                        }
                        return res;
                    });
                }
                else
                {
                    // A null errorMsg falls back to the generic invalid-zip message.
                    BBDialog.Show(errorMsg ?? Properties.Resources.Invalid_zip_file_Select_a_file_that_was_saved, Properties.Resources.Importing_project_from_zip_file, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, null);
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnTransitionInfoClose_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The close buttons of these info banners invert their flag rather than set it to
            // false.
            MainParams.ShowTransitionsInfo = !MainParams.ShowTransitionsInfo;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCursorInfoClose_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            MainParams.ShowCursorInfo = !MainParams.ShowCursorInfo;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnZoomPanInfoClose_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            MainParams.ShowZoomPanInfo = !MainParams.ShowZoomPanInfo;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnVoiceOverInfoClose_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            MainParams.ShowVoiceOverInfo = !MainParams.ShowVoiceOverInfo;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnSetSmartBlur_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Acts only when exactly one element is being edited. The `as` cast yields null when
            // that element is not a blur object.
            if (moManager.EditElements.Count == 1)
            {
                SetSmartBlur(moManager.EditElements[0].Object as MovieObjects.MovieObjectBlur);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void iconInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Only elements whose DataContext is a PexelsItem show attribution. The message and
            // title depend on IsVideo, and the message is formatted with the item's UserName.
            var item = (sender as FrameworkElement).DataContext as Data.PexelsItem;
            if (item != null)
            {
                var title = item.IsVideo ? Properties.Resources.Stock_Video_Attribution : Properties.Resources.Stock_Image_Attribution;
                var dialog = BBDialog.Create(string.Format(item.IsVideo ? Properties.Resources.Video_by_p : Properties.Resources.Photo_by_p, item.UserName), title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Information);
                // Cancels the dialog's own navigation and opens the requested link in the web
                // browser instead.
                dialog.BeforeNavigateEvent += (string navigateAction, out bool cancelAction) =>
                {
                    cancelAction = true;
                    BBUtils.NavigateWeb(navigateAction);
                };
                dialog.ShowDialog();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void OnCommonSettingsUpdated()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The same draw-mode step ShowSettings runs after OK, applied here when common
            // settings change from elsewhere.
            videoPlayer.UpdateDrawMode(app.commonSettings.UseDrawModeWritableBitmap);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void OnSecureSettingsUpdated()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Copies the current fbcSettings from secure settings into the upload manager.
            MainParams.ftsUploadManager.fbcSettings = app.secureSettings.fbcSettings;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void sliderDisablePropsUpdate_DragStarted(object sender, DragStartedEventArgs e)
        {
            // The slider's Tag carries the movie object it edits. A missing Tag or an object with
            // no edit data leaves everything unchanged.
            var obj = (sender as FrameworkElement)?.Tag as MovieObjects.MOBase;
            var item = moManager.GetEditDataFromProps(obj);
            if (item != null)
            {
                // While HoldChangeAction is set, changes made during the drag are held back until
                // DragCompleted.
                item.HoldChangeAction = true;
            }
        }

        private void sliderDisablePropsUpdate_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            var obj = (sender as FrameworkElement)?.Tag as MovieObjects.MOBase;
            var item = moManager.GetEditDataFromProps(obj);
            // Runs only if the matching drag start set the hold. It clears the flag and then
            // raises a single Changed action for the whole drag.
            if (item != null && item.HoldChangeAction)
            {
                // For zoom-pan objects, the two flags after `true` are passed as false; for every
                // other object they are true.
                var isZP = (sender as FrameworkElement)?.Tag is MovieObjects.MOZoomPan;
                item.HoldChangeAction = false;
                item.Control.RaiseActionEvent(MovieObjects.MOBaseControlActionKind.Changed, item.Object, true, !isZP, !isZP, default);
            }
        }

        private void hlReadAboutZoomPan_Click(object sender, RoutedEventArgs e)
        {
            BBUtils.NavigateWeb(FBCommon.ZoomPanHelpLink); 
        }

        private void hlReadAboutTransitions_Click(object sender, RoutedEventArgs e)
        {
            BBUtils.NavigateWeb(FBCommon.TransitionsHelpLink);
        }

        private void hlReadAboutVoiceOver_Click(object sender, RoutedEventArgs e)
        {
            BBUtils.NavigateWeb(FBCommon.VoiceOverHelpLink);
        }

        private void hlReadAboutCursor_Click(object sender, RoutedEventArgs e)
        {
            BBUtils.NavigateWeb(FBCommon.CursorHelpLink);
        }

        private bool IsFileAllowedForMyFiles(string file)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter, ext: {Path.GetExtension(file)}");
            // The filter resource has the form "description|patterns", and element [1] is split on
            // ';'. For example, "Media|*.mp4;*.png" gives ["*.mp4", "*.png"]. Only the first
            // pattern group is used.
            var allowedExts = Properties.Resources.Import_Media_Filter.Split('|')[1].Split(';');
            // The extension is lowercased and prefixed with "*", so "clip.MP4" becomes "*.mp4" and
            // matches. Because the match is an exact string compare, the patterns must be
            // lowercase.
            var res = allowedExts.Contains("*" + Path.GetExtension(file).ToLower());
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {res}");
            return res;
        }

        private void MyFiles_DragOver(object sender, DragEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Data formats: {string.Join(", ", e.Data.GetFormats())}");
            
            // The default is None, and it switches to Copy as soon as any one file is allowed. A
            // mixed set of files is therefore accepted for dropping.
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Has DataFormats.FileDrop");
                
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                BBLog.Info(MethodBase.GetCurrentMethod(), $"Files: {string.Join(", ", files)}");
                
                foreach (var file in files)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), $"Check file: {file}");
                    if (IsFileAllowedForMyFiles(file))
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "File allowed");
                        e.Effects = DragDropEffects.Copy;
                        break;
                    }
                }
            }
            // Marks the event handled so other elements do not change the drag effect.
            e.Handled = true;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MyFiles_Drop(object sender, DragEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);

                // Files are filtered again because DragOver accepts the drop when any single file
                // qualifies. Rejected files are skipped without a message.
                files = files.Where(x => IsFileAllowedForMyFiles(x)).ToArray();

                foreach (var file in files)
                {
                    ImportMediaToLibrary(file);
                }

                // The stat counts only the files left after filtering, for example 2 when 3 files
                // were dropped and one was rejected.
                app.fbStats.AddUsageStat(UsageStatAction.EditorFilesImported, "", files.Length);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
