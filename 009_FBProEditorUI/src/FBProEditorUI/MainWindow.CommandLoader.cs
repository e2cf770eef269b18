/*
 * Runs an editor command inside a guarded sequence: it saves pending edits, snapshots the player
 * and timeline positions, then calls the command's async or sync function. On success it rebuilds
 * the project state and UI, restores the snapshots and records an undo step. On failure or an
 * exception it reloads the current state through UndoRedoStep. The ExecutingCommand flag is shared
 * state that only the outermost call resets. CreateProject keeps asking for a different projects
 * folder for as long as saving the new project fails.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBEditorWrappersAndHelpers;
using FBMediaInfoCore;
using FBThirdPartyToolkit.MahApps;
using FBv5UtilitiesCore;
using FBProEditorUI.Data;
using static FBProEditorUI.Data.VideoEditorCore;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Properties;

namespace FBProEditorUI
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Selects whether, and how soon, the player loader appears while a command runs.
        /// </summary>
        private enum CommandLoaderMode
        {
            Hide,
            Show,
            /// <summary>
            /// The half-second delay applies only when the command has a synchronous func.
            /// </summary>
            ShowWithDelay
        }
        
        #region MOM commands

        /// <summary>
        /// Returns the command's own result, except that a failed undo step turns Success into
        /// Failed and a caught exception yields Failed after the state is reloaded.
        /// </summary>
        private async Task<CommandResult> ExecuteCommandInternalAsync(ExecuteCommandItem item, string undoInfo,
            bool updateAfterCommand, bool updateRefreshContext, CommandLoaderMode loaderMode)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(),
                $"Enter updateAfterCommand: {updateAfterCommand}, updateRefreshContext: {updateRefreshContext}, loaderMode: {loaderMode}, isAsync: {item.funcAsync != null}");

            SaveAllMovieObjects();
            
            SaveSubtitlesProps();

            // True only for the outermost call; a nested call finds the flag already set, so its
            // finally block leaves clearing it to the caller that set it.
            var changeExecutingCommand = ExecutingCommand == false;

            var isAsync = item.funcAsync != null;

            try
            {
                ExecutingCommand = true;

                UpdateCurrentMonitor();

                timeline.IsEnabled = false;

                var isTimelineEmptyOfMO = moManager?.AllObjects?.Count() == 0;

                //remember video position
                videoPlayer.Stop();

                videoPlayer.EnableDrawing(false);

                //перед тем как получить позицию плеера дождемся завершения всех асинхронных выолнадящихся команд
                EditorCore.WaitForAsyncOpComplete();

                // These three values are restored only on Success, after the UI has been
                // reinitialised.
                var prevVideoPos = videoPlayer.Position;

                var prevTimelinePos = timeline.Position;

                var prevTimelineScroll = timeline.ScrollPosition;


                //скрывать плеер будем лишь в том случае если это не для команды, коорая не приводит к большому отличию итоговых изменений
                //так как показ лоадера на длительное время превращается в моргание
                if (loaderMode != CommandLoaderMode.Hide)
                {
                    // For example, a sync command with ShowWithDelay passes 0.5 seconds, while an
                    // async command or Show mode passes null.
                    TimeSpan? delayTimeSpan = null;
                    if (item.func != null &&
                        loaderMode ==
                        CommandLoaderMode.ShowWithDelay)
                        delayTimeSpan = TimeSpan.FromSeconds(.5f);
                    ShowPlayerLoaderWithDelay(delayTimeSpan);
                }

                //for detect if changed WidthHeight 
                moManager.ResetWidthHeightChanged();

                BBLog.Info(MethodBase.GetCurrentMethod(), "ExecuteCommand, before func call");
                
                CommandResult res;
                
                // When funcAsync is set it is used, even if func is also set.
                if (isAsync)
                {
                    res = await item.funcAsync();
                }
                else
                {
                    res = item.func();
                }

                if (res == CommandResult.Success)
                {
                    // The order matters: objects and project duration are refreshed first, so
                    // SetVideoProps sees the final duration before the saved positions are
                    // reapplied.
                    moManager.InvalidateMovieObjects();

                    moManager
                        .CheckProjectDuration(); //проверим нужно ли увеличить длительность из за начала/конца переходов

                    MainParams.Init();

                    InitUI(); //например сменился тип проекта, или повторный рендеринг, или AddMediaTrack

                    UpdateVideoProps();

                    timeline.SetVideoProps(videoPlayer.VideoDuration); // обновим у таймлайна состояние MOManager, та же длительность

                    timeline.SetPositionNoCheckMovieObject(prevTimelinePos);

                    timeline.ScrollPosition = prevTimelineScroll;

                    videoPlayer.Position = prevVideoPos;

                    lblTime.Text = GetVideoPosition(prevTimelinePos);

                    //обновим текст для необходимости для верного обновления
                    SubtitlesData.OnVideoTime(prevTimelinePos);

                    // WidthHeightChanged only reports changes made since the reset that ran just
                    // before the command.
                    if (updateAfterCommand)
                        UpdateAfterCommand(updateRefreshContext, moManager.WidthHeightChanged);

                    if (!CreateUndoStep(undoInfo))
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with false, failed creating undo step");
                        // The command's changes stay applied; only the reported result changes.
                        res = CommandResult.Failed;
                    }
                }
                else if (res == CommandResult.Failed)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "func call failed, we should reload current state");

                    // The null argument asks for a reload of the current state, as the log line
                    // says. isAsync is passed through unchanged.
                    await UndoRedoStep(null, isAsync);
                }
                else if (res == CommandResult.Cancelled)
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "func call cancelled");


                // A Cancelled result, or any value other than Success and Failed, is returned
                // without a UI refresh, an undo step or a reload.
                BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with res = {res}");
                return res;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);

                //надо вернуть состояние редактора как и перед началом операции
                await UndoRedoStep(null, isAsync);
            }
            finally
            {
                if (changeExecutingCommand)
                    ExecutingCommand = false;

                // The timeline is re-enabled on every path, including after an exception.
                timeline.IsEnabled = true;
            }

            // Reached only after the catch block has run.
            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with false");
            return CommandResult.Failed;
        }
        
        #endregion

        /// <summary>
        /// Returns true only when the final attempt reports Success.
        /// </summary>
        public async Task<bool> CreateProject(string projectPath, string mediaPath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var res = await EditorCore.CreateProject(projectPath, mediaPath);

            // Only FailedSaveProject is retried; any other result ends the loop at once.
            while (res == CreateProjectResult.FailedSaveProject)
            {
                var dlgOptions = new BBDialogOptions
                {
                    Caption = Properties.Resources.Cannot_create_project,
                    Text = string.Format(
                        Properties.Resources
                            .Flashback_cant_save_the_project_to_p,
                        app.editorSettings.ProjectsFolder),
                    Icon = BBMessageBoxIcon.Warning,
                    Buttons = BBMessageBoxButtons.YesNo,
                    Button1Name = Properties.Resources.Select_a_different_folder
                };

                var dlg = BBDialog.Create(dlgOptions);

                dlg.ShowDialog();

                // Stops when the user declines or the folder dialog returns false, so res stays
                // FailedSaveProject and the method returns false.
                if (dlg.ModalResult != BBDialogResult.Yes ||
                    !PrideVex.BBUtils.OpenFolderDialog(
                        ref app.editorSettings.ProjectsFolder))
                    break;

                // The chosen folder is saved before the retry, so it persists even if that attempt
                // fails too.
                app.editorSettings.Save();

                res = await EditorCore.CreateProject(projectPath, mediaPath);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {res}");

            return res == CreateProjectResult.Success;
        }

    }
}
