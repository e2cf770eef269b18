/*
 * Runs the main window's edit commands, undo and redo, project open and close, snap guides, and
 * sizing of the player and side panels. EditorCore and moManager both come from
 * videoPlayer.Editor, so most of this code needs a video player that holds an editor. A command or
 * undo step copies the timeline position into EditorCore.EditorState first. After the state is
 * swapped, UndoRedoStep reads that position back to rebuild moManager, MainParams, the UI and the
 * timeline. The loader overlay (ctrLoader) is shown at once or through the playerLoaderTime timer,
 * and HidePlayerLoader stops that timer as it hides the overlay.
 */
using FBUtils;
using Microsoft.Win32;
using System.IO;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Media.Imaging;
using PrideVex;
using BBCustomControlsNew;
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Linq;
using System.Reflection;
using System.Windows.Shapes;
using System.Timers;
using System.Windows.Threading;
using BBLogLibraryCore;
using Newtonsoft.Json;
using System.ComponentModel;
using PexelsDotNetSDK.Models;
using System.Net.Http;
using System.Threading.Tasks;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Data;
using FBThirdPartyToolkit.MahApps;

namespace FBProEditorUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Updates the snap lines.
        /// </summary>
        /// <param name="snaps">The snapping objects.</param>
        internal void UpdateSnapLines(BBVisualSnappingObject[] snaps)
        {
            // Each guide is visible only when the array holds at least one snap of its kind; a
            // null array hides all three guides.
            lineVSnap.Visibility = snaps == null || !snaps.Any(x => x is BBVisualSnappingVLine) ? Visibility.Collapsed : Visibility.Visible;
            lineHSnap.Visibility = snaps == null || !snaps.Any(x => x is BBVisualSnappingHLine) ? Visibility.Collapsed : Visibility.Visible;
            brdSnapRect.Visibility = snaps == null || !snaps.Any(x => x is BBVisualSnappingRect) ? Visibility.Collapsed : Visibility.Visible;
            if (snaps != null)
            {
                // If several snaps share a kind, the last one in the array sets that guide's
                // position, because each one overwrites the guide's margin.
                foreach (var snap in snaps)
                {
                    if (snap is BBVisualSnappingVLine)
                    {
                        // The line length is the container height multiplied by the player's
                        // vertical scale, and the left margin puts the line at the snap's X
                        // offset.
                        lineVSnap.Y2 = gridVisualContainer.ActualHeight * videoPlayer.VideoScaleY;
                        lineVSnap.Margin = new Thickness((snap as BBVisualSnappingVLine).Line, 0, 0, -lineVSnap.Y2);
                    }
                    if (snap is BBVisualSnappingHLine)
                    {
                        lineHSnap.X2 = gridVisualContainer.ActualWidth * videoPlayer.VideoScaleX;
                        lineHSnap.Margin = new Thickness(0, (snap as BBVisualSnappingHLine).Line, -lineHSnap.X2, 0);
                    }
                    if (snap is BBVisualSnappingRect)
                    {
                        var rect = (snap as BBVisualSnappingRect).Rect;
                        // The snap rectangle becomes a margin inside the container. With a
                        // container 1920 wide and a rectangle whose Right is 1000, the right
                        // margin is 920.
                        brdSnapRect.Margin = new Thickness(rect.Left, rect.Top, gridVisualContainer.ActualWidth - rect.Right, gridVisualContainer.ActualHeight - rect.Bottom);
                        // The thickness is divided by the horizontal scale, so at a scale of 0.5
                        // it is set to 2.
                        brdSnapRect.BorderThickness = new Thickness(1 / videoPlayer.VideoScaleX);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the SelectionChanged event of the lvAnimationScript control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void lvAnimationScript_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Setting SelectedIndex back to 0 raises SelectionChanged again, this time with index
            // 0, so the list is not left without a selection.
            if ((sender as ListView).SelectedIndex == -1) (sender as ListView).SelectedIndex = 0;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Handles the ValueChanged event of the sliderZoomPanDuration control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedPropertyChangedEventArgs{Double}"/> instance containing the event data.</param>
        private void sliderZoomPanDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The new duration comes from MainParams.ZoomPanProps, not from e.NewValue. When there
            // are no zoom-pan props, the timeline is left as it is.
            if (MainParams.ZoomPanProps != null)
            {
                timeline.UpdateZoomPanControlDuration(MainParams.ZoomPanProps.ZoomInDuration);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Handles the ValueChanged event of the sliderLayoutKeyframeDuration control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedPropertyChangedEventArgs{Double}"/> instance containing the event data.</param>
        private void sliderLayoutKeyframeDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The transition duration comes from MainParams.LayoutKeyframeProps, not from the
            // event; when those props are null, nothing is updated.
            if (MainParams.LayoutKeyframeProps != null)
            {
                timeline.UpdateLayoutKeyframeControlDuration(MainParams.LayoutKeyframeProps.TransitionDuration);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Handles the Click event of the btnSmoothCursor control.
        /// </summary>
        private void btnSmoothCursor_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Smoothing runs only when the edit data for the current cursor props wraps a
            // MovieObjectCursor. Each up-down control and the checkbox must hold a value, because
            // .Value is read from each nullable.
            var moMO = moManager.GetEditDataFromProps(MainParams.CursorProps);
            if (moMO?.Object is MovieObjectCursor)
                SmoothCursor((moMO.Object as MovieObjectCursor), udTauIdleSecs.Value.Value, udTauDragSecs.Value.Value, udDragTimeoutSecs.Value.Value, cbEstimateTauIdleFromMousePointerFPS.IsChecked.Value, udTauNumerator.Value.Value);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Sets the default values.
        /// </summary>
        private void SetDefaultValues()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Puts every smoothing control back to the defaults defined on MovieObjectCursor.
            udTauIdleSecs.Value = MovieObjectCursor.defaultSmoothCursorTauIdleSecs;
            udTauDragSecs.Value = MovieObjectCursor.defaultSmoothCursorTauDragSecs;
            udDragTimeoutSecs.Value = MovieObjectCursor.defaultSmoothCursorDragTimeoutSecs;
            cbEstimateTauIdleFromMousePointerFPS.IsChecked = MovieObjectCursor.defaultSmoothCursorEstimateTauIdleFromMousePointerFPS;
            udTauNumerator.Value = MovieObjectCursor.defaultSmoothCursorTauNumerator;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Creates the undo step.
        /// </summary>
        /// <returns></returns>
        private bool CreateUndoStep(string undoInfo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool result = false;
            try
            {
                // Saves the timeline position and scroll into EditorState before the snapshot, so
                // UndoRedoStep can restore that view later.
                UpdateEditorState();

                // UpdateUI runs whatever the result is. A false result is logged and shown in a
                // dialog, while an exception is only logged and the method returns false.
                result = EditorCore.CreateUndo(undoInfo);

                UpdateUI(true);
                if (!result)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed creating undo state");
                    BBDialog.Show(Properties.Resources.Failed_creating_undo_state, Title);
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// Undoes the redo step.
        /// </summary>
        private async Task<bool> UndoRedoStep(bool? undo, bool async = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, undo = {0}", undo);
            bool result = false;
            // A null undo is passed straight to EditorCore.UndoRedo without checking CanUndo or
            // CanRedo. True runs only if CanUndo is set, and false only if CanRedo is set;
            // otherwise the method returns false and changes nothing.
            if (!undo.HasValue || (undo == true && EditorCore.CanUndo) || (undo == false && EditorCore.CanRedo))
            {
                try
                {
                    // Input, playback and drawing are stopped, and the tracks are cleared, before
                    // the state is replaced. The finally block turns input back on for the
                    // timeline and the window on every path.
                    IsEnabled = false;
                    timeline.IsEnabled = false;
                    videoPlayer.Stop();

                    videoPlayer.EnableDrawing(false);
                    moManager.ClearTracks();
                    // No delay is passed, so the overlay appears at once.
                    ShowPlayerLoaderWithDelay();
                    if (async)
                    {
                        // In async mode, UndoRedo runs on the thread pool so the UI dispatcher
                        // stays free; the sync mode blocks the calling thread until it ends.
                        result = await Task.Run(new Func<bool>(() => EditorCore.UndoRedo(undo)));
                    }
                    else
                        result = EditorCore.UndoRedo(undo);

                    if (result)
                    {
                        // The objects and params are rebuilt first, then the UI. Video props are
                        // set before the timeline duration, and then the position saved by
                        // UpdateEditorState is restored to the timeline, the player, the time
                        // label and the subtitles.
                        moManager.Init(MOManager.MOManagerInitMode.Normal);
                        MainParams.Init();
                        InitUI();
                        UpdateVideoProps();
                        timeline.SetVideoProps(videoPlayer.VideoDuration);
                        timeline.Position = EditorCore.EditorState.Position;
                        timeline.ScrollPosition = EditorCore.EditorState.ScrollPosition;
                        videoPlayer.Position = EditorCore.EditorState.Position;
                        lblTime.Text = GetVideoPosition(EditorCore.EditorState.Position);

                        SubtitlesData.OnVideoTime(EditorCore.EditorState.Position);
                        UpdateAfterCommand(true, true);
                        UpdateUI(true);
                        HidePlayerLoader();
                    }
                    else
                    {
                        // On failure, drawing is turned back on here, because the refresh path
                        // below is not run.
                        videoPlayer.EnableDrawing(true);
                        HidePlayerLoader();
                    }

                    // This return is inside the try block, so the finally block still re-enables
                    // the timeline and the window.
                    return result;
                }
                catch (Exception ex)
                {
                    // After an exception, the method logs it and returns false.
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    videoPlayer.EnableDrawing(true);
                    HidePlayerLoader();
                }
                finally
                {
                    timeline.IsEnabled = true;
                    IsEnabled = true;
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <returns></returns>
        private async Task<CommandResult> ExecuteCommandAsync(Func<CommandResult> func, string undoInfo, bool updateAfterCommand = true, bool updateRefreshContext = true, CommandLoaderMode loaderMode = CommandLoaderMode.ShowWithDelay)
        {
            IsEnabled = false;
            // The synchronous function is wrapped in Task.Run so it runs off the UI thread, and
            // the window stays disabled until the command's task completes.
            var result = await ExecuteCommandInternalAsync(new ExecuteCommandItem(() => Task.Run(func)), undoInfo, updateAfterCommand, updateRefreshContext, loaderMode);
            IsEnabled = true;
            return result;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <returns></returns>
        private async Task<CommandResult> ExecuteCommandAsync(Func<Task<CommandResult>> func, string undoInfo, bool updateAfterCommand = true, bool updateRefreshContext = true, CommandLoaderMode loaderMode = CommandLoaderMode.ShowWithDelay)
        {
            IsEnabled = false;
            // The function is passed on as it is, so the synchronous part before its first await
            // runs on the caller's thread.
            var result = await ExecuteCommandInternalAsync(new ExecuteCommandItem(func), undoInfo, updateAfterCommand, updateRefreshContext, loaderMode);
            IsEnabled = true;
            return result;
        }

        /// <summary>
        /// Executes command
        /// </summary>
        /// <returns></returns>
        private CommandResult ExecuteCommand(Func<CommandResult> func, string undoInfo, bool updateAfterCommand = true, bool updateRefreshContext = true, CommandLoaderMode loaderMode = CommandLoaderMode.ShowWithDelay)
        {
            // Blocks the caller until the command's task ends. Unlike the async overloads, this
            // method does not disable the window.
            var task = ExecuteCommandInternalAsync(new ExecuteCommandItem(func), undoInfo, updateAfterCommand, updateRefreshContext, loaderMode);
            return task.Result;
        }

        /// <summary>
        /// Updates the after command.
        /// </summary>
        /// <param name="updateRefreshContext">if set to <c>true</c> [update refresh context].</param>
        /// <param name="updatePlayer">if set to <c>true</c> [update player].</param>
        private void UpdateAfterCommand(bool updateRefreshContext, bool updatePlayer)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter updateRefreshContext: {0}, updatePlayer: {1}", updateRefreshContext, updatePlayer);
            if (updateRefreshContext)
            {
                // Called only when requested; the refresh below runs in either case.
                EditorCore.UpdateRefreshContextAsync();
            }
            // UI work in the refresh callback is posted to the dispatcher at Send priority, so it
            // runs on the UI thread ahead of other queued work. The callback always returns true.
            EditorCore.RefreshAsync(new Func<object, bool>(_ =>
                 {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            moManager?.UpdatePrevEditControl();
                            // While a command is executing, only the previous edit control is
                            // updated. Resizing, re-enabling drawing and hiding the loader are
                            // left for a later refresh.
                            if (!ExecutingCommand)
                            {
                                if (updatePlayer)
                                    videoPlayer.UpdateWidthHeight();
                                UpdateWidthHeight();
                                videoPlayer.EnableDrawing(true);
                                HidePlayerLoader();
                            }
                        }), DispatcherPriority.Send);
                     return true;
                 }));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Updates the width height.
        /// </summary>
        private void UpdateWidthHeight()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A zero video size would make the ratios below divide by zero, so the method exits
            // and leaves the snapshot scale as it was.
            if (videoPlayer.VideoWidth == 0 || videoPlayer.VideoHeight == 0)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, videoPlayer.VideoWidth == 0 || videoPlayer.VideoHeight == 0");
                return;
            }
            // Scales the snapshot to fit the panel width and a height of at most 200. For a
            // 1920x1080 video in a 300-wide panel, the ratios are 0.156 and 0.185, so 0.15625 is
            // used and the container height is 1080 × 0.15625 + 32 = 200.75.
            var ratio = Math.Min(gridPropertiesRHSPanel.ActualWidth / videoPlayer.VideoWidth, 200d / videoPlayer.VideoHeight);
            (gridZoomPanSnapshot.LayoutTransform as System.Windows.Media.ScaleTransform).ScaleX = ratio;
            (gridZoomPanSnapshot.LayoutTransform as System.Windows.Media.ScaleTransform).ScaleY = ratio;
            gridZoomPanSnapshotContainer.Height = videoPlayer.VideoHeight * ratio + 32;
            // The side panel control gets the same scale as the snapshot it overlays.
            moZoomPanSidePanelControl.ParentScaleX = ratio;
            moZoomPanSidePanelControl.ParentScaleY = ratio;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Shows the player loader with delay.
        /// </summary>
        /// <param name="delay">The delay.</param>
        private void ShowPlayerLoaderWithDelay(TimeSpan? delay = null)
        {
            // Any pending delayed show is cancelled first. A null or zero delay shows the overlay
            // at once, with no timer.
            playerLoaderTime.Stop();
            if (!delay.HasValue || delay.Value == TimeSpan.Zero)
            {
                ctrLoader.Visibility = Visibility.Visible;
                return;
            }
            playerLoaderTime.Interval = delay.Value;
            // When the timer ticks, the overlay is made visible. Because HidePlayerLoader stops
            // the timer, hiding the loader before the delay ends keeps the overlay from appearing.
            playerLoaderTime.Start();
        }

        /// <summary>
        /// Hides the player loader.
        /// </summary>
        private void HidePlayerLoader()
        {
            playerLoaderTime.Stop();
            ctrLoader.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Handles the Tick event of the playerLoaderTime control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void PlayerLoaderTime_Tick(object sender, EventArgs e)
        {
            ctrLoader.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Gets the editor core of the video player.
        /// </summary>
        internal Data.VideoEditorCore EditorCore
        {
            // Null when there is no player or the player has no editor; moManager is then null as
            // well.
            get { return videoPlayer?.Editor; }
        }

        /// <summary>
        /// Gets the movie object manager.
        /// </summary>
        internal MOManager moManager
        {
            get { return EditorCore?.moManager; }
        }

        /// <summary>
        /// Gets or sets the timeline scale.
        /// </summary>
        public double TimelineScale
        {
            get { return (double)GetValue(TimelineScaleProperty); }
            set { SetValue(TimelineScaleProperty, value); }
        }

        /// <summary>
        /// Called when the timeline scale changes.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnTimelineScaleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, newValue: {0}", (double)e.NewValue);
            var window = sender as MainWindow;
            // While holdTimelineScaleChange is set, the new scale is not passed to the timeline,
            // but the increase and decrease buttons are still updated.
            if (!window.holdTimelineScaleChange)
            {
                window.timeline.Scale = (double)e.NewValue;
            }
            // The buttons are enabled only strictly inside the slider's range, so at the maximum
            // value the increase button is disabled.
            window.btnTimelineScaleIncrease.IsEnabled = (double)e.NewValue < window.slTimelineScale.Maximum;
            window.btnTimelineScaleDecrease.IsEnabled = (double)e.NewValue > window.slTimelineScale.Minimum;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Gets or sets the project data.
        /// </summary>
        public Data.ProjectData ProjectData
        {
            // Created after a project opens successfully and set to null in CloseVideo.
            get { return (Data.ProjectData)GetValue(ProjectDataProperty); }
            set { SetValue(ProjectDataProperty, value); }
        }

        /// <summary>
        /// Gets or sets the subtitles data.
        /// </summary>
        public Data.SubtitlesData SubtitlesData
        {
            // Created on each successful open. CloseVideo removes its PropertyChanged handler
            // before setting it to null.
            get { return (Data.SubtitlesData)GetValue(SubtitlesDataProperty); }
            set { SetValue(SubtitlesDataProperty, value); }
        }

        /// <summary>
        /// Gets or sets the credits data.
        /// </summary>
        public Data.CreditsData CreditsData
        {
            get { return (Data.CreditsData)GetValue(CreditsDataProperty); }
            set { SetValue(CreditsDataProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a project is being edited.
        /// </summary>
        public bool IsEditing
        {
            get { return (bool)GetValue(IsEditingProperty); }
            set { SetValue(IsEditingProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether editing is enabled.
        /// </summary>
        public bool IsEditingEnabled
        {
            get { return (bool)GetValue(IsEditingEnabledProperty); }
            set { SetValue(IsEditingEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the video is playing.
        /// </summary>
        public bool IsPlaying
        {
            get { return (bool)GetValue(IsPlayingProperty); }
            set { SetValue(IsPlayingProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether fullscreen mode is on.
        /// </summary>
        public bool FullscreenMode
        {
            get { return (bool)GetValue(FullscreenModeProperty); }
            set { SetValue(FullscreenModeProperty, value); }
        }

        /// <summary>
        /// Called when fullscreen mode changes.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnFullscreenModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // Any change to the property, whether on or off, calls SwitchFullscreen.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            (sender as MainWindow).SwitchFullscreen();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Gets or sets a value indicating whether the edited object is locked.
        /// </summary>
        public bool EditObjectLocked { get; set; }

        /// <summary>
        /// Gets a value indicating whether a command is executing.
        /// </summary>
        public bool ExecutingCommand { get; private set; }

        /// <summary>
        /// Opens the project for editing.
        /// </summary>
        /// <param name="recInfo">The record info.</param>
        /// <param name="position">The start position.</param>
        /// <param name="mediaLibraryItem">The media library item.</param>
        /// <returns></returns>
        public async Task<OpenProjectResult> EditProject(FBRecordInfo recInfo, double position, MediaLibraryItem mediaLibraryItem = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, path = {0}", recInfo?.ProjectPath);
            // Any open project is closed first, which saves its objects, subtitles and state.
            CloseVideo();
            MainParams.CurrentRecInfo = recInfo;
            MainParams.CurrentMediaItemInfo = mediaLibraryItem;
            IsLoading = true;
            // The loader is shown at once, without the timer, while the project opens.
            ctrLoader.Visibility = Visibility.Visible;
            UpdateCurrentMonitor();
            MainParams.VideoFit = FBVideoFit.Fit;
            var result = await videoPlayer.OpenProject(MainParams.CurrentRecInfo?.ProjectPath);
            if (result == OpenProjectResult.Success)
            {
                // The player is moved only for a nonzero position, but the timeline is always set
                // to it.
                if (position != 0)
                {
                    videoPlayer.Position = position;
                }
                timeline.Position = position;
                ProjectData = new Data.ProjectData(this);
                SubtitlesData = new Data.SubtitlesData(this);
                SubtitlesData.PropertyChanged += SubtitlesData_PropertyChanged;
                // The data objects, subtitle handler and player-recreate handler are set up only
                // when the project opened successfully.
                EditorCore.OnRecreateVideoAudioPlayer += EditorCore_OnRecreateVideoAudioPlayer;
                MainParams.OnVideoOpen(moManager);
                InitUI();
                UpdateWidthHeight();
            }
            // The loading flag and loader are reset whether or not the open succeeded.
            IsLoading = false;
            ctrLoader.Visibility = Visibility.Collapsed;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// Handles the OnRecreateVideoAudioPlayer event of the editor core.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void EditorCore_OnRecreateVideoAudioPlayer(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Recreation is posted to the window's dispatcher, so it runs on the UI thread
            // whatever thread raised the event.
            Dispatcher.BeginInvoke(new Action(() => RecreateVideoAudioPlayer()));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Recreates the video and audio player.
        /// </summary>
        private void RecreateVideoAudioPlayer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Waits for pending async operations to finish before the player is rebuilt.
            EditorCore.WaitForAsyncOpComplete();
            EditorCore.CreateAudioVideoPlayer();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Updates the thumbnail of the record.
        /// </summary>
        /// <param name="info">The record info.</param>
        private void UpdateThumbnail(FBRecordInfo info)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            EditorCore.WaitForAsyncOpComplete();
            // Takes the frame at time 0; if the image is null, the thumbnail is left unchanged.
            BitmapSource image = EditorCore.GetImage(0, false, false, null, null);
            if (image != null)
            {
                info.UpdateThumbnailFromImage(image);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Closes the video.
        /// </summary>
        public void CloseVideo()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Stops both Pexels timers before the project is torn down.
            timerPexelsVideo.Stop();
            timerPexelsPhoto.Stop();
            SaveAllMovieObjects(false, true, false);
            SaveSubtitlesProps(true);
            UpdateEditorState();
            gridVisualContainer.Children.Clear();
            // Emptiness and the project path are read now, because the empty project's directory
            // is deleted only after videoPlayer.CloseVideo has run.
            bool projectEmpty = IsProjectEmpty();
            string projectPath = EditorCore?.ProjectPath;
            if (IsEditing)
            {
                // Project properties and stats are written only when a project was being edited.
                UpdateProjectProperties();
                CreateProjectStat();
            }
            videoPlayer.CloseVideo();
            timeline.SetVideoProps(0);
            ProjectData = null;
            if (SubtitlesData != null)
            {
                SubtitlesData.PropertyChanged -= SubtitlesData_PropertyChanged;
            }
            SubtitlesData = null;
            ctrLoader.Visibility = Visibility.Collapsed;
            // When the window is closing, IsEditing and IsEditingEnabled keep their values and the
            // player's OnClosed is called instead.
            if (windowClosing)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Skip IsEditing reset, window is closing — releasing Win32 video host first");
                videoPlayer.OnClosed();
            }
            else
            {
                IsEditing = false;
                IsEditingEnabled = false;
            }
            MainParams.OnVideoClose();
            if (projectEmpty)
            {
                // An empty project's whole folder, taken from the directory of its project path,
                // is removed.
                PrideVex.BBUtils.TryDeleteDirectory(System.IO.Path.GetDirectoryName(projectPath));
            }
            MainParams.CurrentRecInfo = null;
            MainParams.CurrentMediaItemInfo = null;
            UpdateLHSPanelMinWidth();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Updates the editor state.
        /// </summary>
        private void UpdateEditorState()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Does nothing when the editor has no state object.
            if (EditorCore.EditorState != null)
            {
                EditorCore.EditorState.Position = timeline.Position;
                EditorCore.EditorState.ScrollPosition = timeline.ScrollPosition;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Gets the video position as text.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <returns></returns>
        private string GetVideoPosition(double time)
        {
            // Returns an empty string when no video is open.
            if (!EditorCore.IsOpened)
            {
                return "";
            }
            return GetTimeStr(time, EditorCore.VideoDuration);
        }

        /// <summary>
        /// Gets the time as text.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <param name="totalTime">The total time.</param>
        /// <returns></returns>
        private string GetTimeStr(double time, double totalTime)
        {
            // The time is truncated rather than rounded, and the total time is passed to the
            // formatter along with it.
            return PrideVex.BBUtils.TimeToStringSecondDecimal(time, PrideVex.BBUtils.TimeRoundKind.Truncate, totalTime, false);
        }

        /// <summary>
        /// Updates the video properties.
        /// </summary>
        public void UpdateVideoProps()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Formats the total duration, then measures and arranges the label at once so its
            // ActualWidth matches the new text.
            lblTotalTime.Text = GetTimeStr(EditorCore.VideoDuration, EditorCore.VideoDuration);
            lblTotalTime.Width = double.NaN;
            var size = new Size(1, lblTotalTime.ActualHeight);
            lblTotalTime.Measure(size);
            lblTotalTime.Arrange(new Rect(size));
            lblTotalTime.UpdateLayout();
            // Copies the total-time text with every digit replaced by '0', so "01:23.4" becomes
            // "00:00.0", and measures that. The width is then fixed, so the running time label
            // keeps the same width as its digits change.
            lblTime.Text = new string(lblTotalTime.Text.Select(x => char.IsDigit(x) ? '0' : x).ToArray());
            lblTime.Width = double.NaN;
            size = new Size(1, lblTime.ActualHeight);
            lblTime.Measure(size);
            lblTime.Arrange(new Rect(size));
            lblTime.UpdateLayout();
            lblTime.Width = lblTime.ActualWidth;
            // After the width is fixed, the real current position is shown and the subtitles are
            // synced to it.
            lblTime.Text = GetVideoPosition(EditorCore.Position);
            SubtitlesData?.OnVideoTime(EditorCore.Position);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Checks the size of the video player.
        /// </summary>
        private void CheckVideoPlayerSize()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The Full modes give the player an explicit size of 1, 1.5 or 2 times the video size,
            // so a 1280x720 video at Full150 becomes 1920x1080. Every other mode clears the size
            // back to auto.
            switch (MainParams.VideoFit)
            {
                case FBVideoFit.Full100:
                    gridVideoPlayer.Width = videoPlayer.VideoWidth;
                    gridVideoPlayer.Height = videoPlayer.VideoHeight;
                    break;
                case FBVideoFit.Full150:
                    gridVideoPlayer.Width = videoPlayer.VideoWidth * 1.5;
                    gridVideoPlayer.Height = videoPlayer.VideoHeight * 1.5;
                    break;
                case FBVideoFit.Full200:
                    gridVideoPlayer.Width = videoPlayer.VideoWidth * 2d;
                    gridVideoPlayer.Height = videoPlayer.VideoHeight * 2d;
                    break;
                default:
                    gridVideoPlayer.Width = double.NaN;
                    gridVideoPlayer.Height = double.NaN;
                    break;
            }
            double scale = 1;
            // The Fit25, Fit50 and Fit75 modes scale the player with a render transform that does
            // not change layout. Every other mode keeps a scale of 1, and the transform is
            // removed.
            switch (MainParams.VideoFit)
            {
                case FBVideoFit.Fit25:
                    scale = 0.25;
                    break;
                case FBVideoFit.Fit50:
                    scale = 0.5;
                    break;
                case FBVideoFit.Fit75:
                    scale = 0.75;
                    break;
            }
            gridVideoPlayer.RenderTransform = scale != 1 ? new ScaleTransform(scale, scale) : null;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
