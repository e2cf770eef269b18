/*
 * Hosts a video editing surface that ties a video player, a timeline and a movie-object manager
 * together and keeps their state in step. Moving the timeline seeks the player, and player time
 * events move the timeline back, with a flag that stops the two from feeding each other; when the
 * playhead leaves the visible range of the object being edited, that edit is committed. Object,
 * range, speed, size and media edits run inside ExecuteCommand, which stops playback, restores
 * position and scroll afterwards and records an undo step when the edit succeeds. The timeline
 * selection, or the whole duration when nothing is selected, sets the range for delete, crop,
 * speed change and export. Only one movie object is edited at a time: starting another edit,
 * playing, seeking out of its range or pressing Escape saves the current one first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using PrideVex;
using BBCustomControls;
using BBLogLibraryCore;
using FBEditorControls.MovieObjects;
using FBEditorCore;
using FBMediaInfoCore;
using FBUtils;

namespace FBEditorControls
{
    /// <summary>
    /// Логика взаимодействия для VideoEditor.xaml
    /// </summary>
    public partial class VideoEditor : UserControl
    {
        public static readonly DependencyProperty DevModeProperty =
            DependencyProperty.Register("DevMode", typeof(bool), typeof(VideoEditor), new PropertyMetadata(false, OnDevModeChanged));

        public bool DevMode
        {
            get { return (bool)GetValue(DevModeProperty); }
            set { SetValue(DevModeProperty, value); }
        }

        /// <summary>
        /// Takes VideoPlayer's volume property identifier through AddOwner rather than registering
        /// a new one, so the property is the same one the player defines and keeps the player's
        /// metadata unless that metadata is overridden for this type.
        /// </summary>
        public static readonly DependencyProperty VolumeLevelProperty =
            VideoPlayer.VolumeLevelProperty.AddOwner(typeof(VideoEditor));

        public double VolumeLevel
        {
            get { return (double)GetValue(VolumeLevelProperty); }
            set { SetValue(VolumeLevelProperty, value); }
        }

        /// <summary>
        /// Shares the player's routed event identity, so when that event is routed through this
        /// control it reaches handlers attached through VolumeLevelChanged.
        /// </summary>
        public static readonly RoutedEvent VolumeLevelChangedEvent =
            VideoPlayer.VolumeLevelChangedEvent.AddOwner(typeof(VideoEditor));

        public event RoutedPropertyChangedEventHandler<double> VolumeLevelChanged
        {
            add { AddHandler(VolumeLevelChangedEvent, value); }
            remove { RemoveHandler(VolumeLevelChangedEvent, value); }
        }

        /// <summary>
        /// Starts at 0.1, which OnTimelineScaleChanged shows as 10%; each change is pushed into the
        /// timeline's Scale.
        /// </summary>
        public static readonly DependencyProperty TimelineScaleProperty =
            DependencyProperty.Register("TimelineScale", typeof(double), typeof(VideoEditor),
                new PropertyMetadata(0.1, OnTimelineScaleChanged));

        /// <summary>
        /// This is the same routed event object as Slider.ValueChanged, so handlers attached
        /// through TimelineScaleChanged also receive ValueChanged events from range controls that
        /// route through this control, and they can check the event source to tell them apart.
        /// </summary>
        public static readonly RoutedEvent TimelineScaleChangedEvent =
            Slider.ValueChangedEvent.AddOwner(typeof(VideoEditor));

        public double TimelineScale
        {
            get { return (double)GetValue(TimelineScaleProperty); }
            // Writes through the application dispatcher so the scale can be set from a worker
            // thread; Invoke blocks the caller until SetValue has run. Bindings and direct
            // SetValue calls go straight to the dependency property and do not pass through this
            // wrapper.
            set
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    SetValue(TimelineScaleProperty, value);
                }));
            }
        }

        public event RoutedPropertyChangedEventHandler<double> TimelineScaleChanged
        {
            add { AddHandler(TimelineScaleChangedEvent, value); }
            remove { RemoveHandler(TimelineScaleChangedEvent, value); }
        }

        /// <summary>
        /// Pushes the new scale into the timeline and refreshes the percent label and both step
        /// buttons. The label truncates, so a scale of 0.256 shows as 25%. Each step button is
        /// disabled once the value reaches the matching end of the timelineScale slider's range, so
        /// at the maximum only the decrease button stays enabled.
        /// </summary>
        private static void OnTimelineScaleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            VideoEditor VideoEditor = sender as VideoEditor;
            VideoEditor.timeline.Scale = (double)e.NewValue;
            VideoEditor.lblTimelineScale.Text = ((int)(VideoEditor.timeline.Scale * 100)).ToString() + "%";
            VideoEditor.btnTimelineScaleIncrease.IsEnabled = (double)e.NewValue < VideoEditor.timelineScale.Maximum;
            VideoEditor.btnTimelineScaleDecrease.IsEnabled = (double)e.NewValue > VideoEditor.timelineScale.Minimum;
        }

        /// <summary>
        /// No metadata is given, so the property starts at the double default of 0.
        /// </summary>
        public static readonly DependencyProperty PanelOpacityProperty =
            DependencyProperty.Register("PanelOpacity", typeof(double), typeof(VideoEditor));

        public double PanelOpacity
        {
            get { return (double)GetValue(PanelOpacityProperty); }
            set { SetValue(PanelOpacityProperty, value); }
        }

        /// <summary>
        /// While true, CheckMovieObject keeps the edit open even when the playhead leaves the
        /// object's visible range; SaveMovieObject and CancelMovieObject both reset it to false.
        /// </summary>
        public bool EditObjectLocked { get; set; } = false;
        public FBEditorSettings editorSettings { get; set; }

        //-----------------------------------------

        private const double _PART_SELECT_LEN = 30;

        /// <summary>
        /// Set by InitUIOnOpen and cleared after the next selection change of the main menu list.
        /// </summary>
        private bool menuItemAutoSelected = false;
        /// <summary>
        /// Timeline selection saved when the export or speed dialog opens and put back when that
        /// dialog is cancelled.
        /// </summary>
        private double lastSelStart = 0.0, lastSelEnd = 0.0;
        /// <summary>
        /// Re-entrancy guard: while it is true, SaveMovieObject returns true at once and does not
        /// stop the current edit.
        /// </summary>
        private bool updatingEditControlSettings = false;

        /// <summary>
        /// The editor starts in a non-editing state; IsEditing becomes true only after the player
        /// reports a successful open.
        /// </summary>
        public VideoEditor()
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            this.InitializeComponent();
            this.ExecutingCommand = false;
            // Gives the timeline a back-reference to this editor before any video is loaded.
            this.timeline.videoEditor = this;
            this.IsEditing = false;

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        private static void OnDevModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }

        //--------------------------------------------

        public async Task EditVideo(string path, double position)
        {
            // Closes whatever was open, resets the timeline to zero length, opens the new file and
            // then sets the start position. The real duration reaches the timeline later, through
            // the Opened state event handled in videoPlayer_VideoState.
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter, path = {path}");

            // Runs first so a pending object edit is saved and the old objects are cleared before
            // the new file replaces them.
            this.CloseVideo();

            // Lets a fresh selection be cleared normally; KeepSelection is only turned back on by
            // the export or speed dialogs.
            this.timeline.KeepSelection = false;

            // Synchronous Invoke at Background priority: the call returns only after the timeline
            // has been reset to a duration of 0.
            this.Dispatcher.Invoke(new Action(() =>
            {
                BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"EditVideo, async part, before timeline.SetVideoProps");
                this.timeline.SetVideoProps(0, true);
                BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"EditVideo, async part, after timeline.SetVideoProps");
            }), System.Windows.Threading.DispatcherPriority.Background);

            await this.videoPlayer.OpenVideo(path, new VideoPlayerOpenParams());

            // The player is only seeked for a non-zero position, while the timeline is set in both
            // cases; with position 0 the freshly opened player is left where it starts.
            if (position != 0)
            {
                this.videoPlayer.Position = position;
            }

            this.timeline.Position = position;

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Tears the editing session down in order: the pending object is saved and the scroll
        /// position recorded while objects still exist, then objects are cleared, the timeline is
        /// reset to zero length and the player is closed.
        /// </summary>
        public void CloseVideo()
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            this.SaveMovieObject();
            this.UpdateEditorState();
            this.IsEditing = false;
            this.lbMainMenu.SelectedIndex = -1;
            if (this.moManager != null)
            {
                this.moManager.ClearObjects();
            }
            this.timeline.SetVideoProps(0, true);
            this.videoPlayer.CloseVideo();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Copies the timeline scroll offset into the core's editor state so that a later undo
        /// snapshot, or an undo/redo restore, carries it. It does nothing when the core has no
        /// editor state.
        /// </summary>
        private void UpdateEditorState()
        {
            if (this.EditorCore.EditorState != null)
            {
                this.EditorCore.EditorState.ScrollPosition = this.timeline.ScrollPosition;
            }
        }

        //--------------------------------------------

        public void InitUIOnOpen()
        {
            // Only raises the flag; lbMainMenu_SelectionChanged clears it again on the next menu
            // selection.
            this.menuItemAutoSelected = true;
        }

        /// <summary>
        /// Reacts to player state changes, then refreshes button states for every kind of event.
        /// </summary>
        private void videoPlayer_VideoState(object sender, VideoStateEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter kind = {e.Kind}");

            switch (e.Kind)
            {
                case VideoStateKind.Opened:
                    // A successful open gives the timeline the real duration; a failed open leaves
                    // the zero-length timeline that EditVideo set up.
                    if (e.Result)
                    {
                        this.timeline.SetVideoProps(this.videoPlayer.VideoDuration, true);
                    }
                    this.IsEditing = e.Result;
                    break;
                case VideoStateKind.BeforePlay:
                    // Commits the object being edited before playback starts, so editing and
                    // playing never overlap.
                    this.SaveMovieObject();
                    break;
                case VideoStateKind.AfterSeek:
                    // After a seek the edit control is told the position moved; either part of the
                    // chain may be null when nothing is being edited.
                    this.moManager?.EditControl?.CurrentPositionChanged();
                    break;
            }

            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Any menu change re-evaluates button states and ends the auto-selected state set by
        /// InitUIOnOpen.
        /// </summary>
        private void lbMainMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            this.UpdateForm();

            this.menuItemAutoSelected = false;

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        //--------------------------------------------

        public void UpdateForm()
        {
            // Recomputes the enabled state of the menu, toolbar buttons and player actions from
            // the editing, playing and selection flags. Any exception is logged and swallowed, so
            // a partly updated form is left as it stands rather than breaking the caller.
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            try
            {
                this.timeline.UpdateState();

                // isEditAllowed always returns true and isPopupOperation always returns false, so
                // in practice this follows only whether the player is playing.
                this.lbMainMenu.IsEnabled = (this.isEditAllowed && !this.isPlaying && !this.isPopupOperation);

                // isProject is tested first, and it short-circuits on IsEditing, so CanUndo and
                // CanRedo are only read while a project is open.
                this.btnUndo.IsEnabled = this.isProject && !(this.isPopupOperation || this.isPlaying) && this.EditorCore.CanUndo;
                this.btnRedo.IsEnabled = this.isProject && !(this.isPopupOperation || this.isPlaying) && this.EditorCore.CanRedo;
                this.btnImportMedia.IsEnabled = this.isProject && !(this.isPopupOperation || this.isPlaying);
                this.btnExportMP4.IsEnabled = this.isProject && !(this.isPopupOperation || this.isPlaying);
                this.videoPlayer.ActionsEnabled = this.isEditAllowed && !this.isPlaying && !this.isPopupOperation;

                // Split needs at least one object selected on the timeline, while delete, crop and
                // speed need a time range with end greater than start.
                this.btnSplit.IsEnabled = this.isProject && !(this.isPopupOperation || this.isPlaying) && this.timeline != null && this.timeline.GetSelectedObjects().Count() > 0;
                this.btnDelete.IsEnabled = this.isProject && !(this.isPopupOperation || this.isPlaying) && this.isSelectionExists;
                this.btnCrop.IsEnabled = this.isProject && !(this.isPopupOperation || this.isPlaying) && this.isSelectionExists;
                this.btnChangeSpeed.IsEnabled = this.isProject && !(this.isPopupOperation || this.isPlaying) && this.isSelectionExists;
            }
            catch (Exception e)
            {
                BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exception");
                BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), e);
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        //--------------------------------------------

        private bool updateTimelinePos = true;

        private void videoPlayer_VideoTime(object sender, VideoTimeEventArgs e)
        {
            // Skipped while timeline_TimelineTime is seeking the player, so the time event raised
            // by that seek does not write the same position back into the timeline.
            if (this.updateTimelinePos)
            {
                this.timeline.Position = e.Time;
            }
            this.CheckMovieObject(e.Time);
        }

        /// <summary>
        /// Commits the current edit as soon as the given time lies outside the edited object's
        /// visible range, unless EditObjectLocked holds it open. Nothing happens when no object is
        /// being edited.
        /// </summary>
        private void CheckMovieObject(double position)
        {
            if (this.moManager?.EditObject != null && !EditObjectLocked)
            {
                if (!this.moManager.EditObject.IsVisibleAtTime(position))
                {
                    this.SaveMovieObject();
                }
            }
        }

        private void timeline_TimelineTime(object sender, TimelineTimeEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter, kind = {e.Kind}");

            switch (e.Kind)
            {
                case TimelineTimeKind.PosChanged:
                    // The flag only suppresses time events raised while Seek is running; it is set
                    // back to true right after, so later playback updates move the timeline again.
                    this.updateTimelinePos = false;
                    this.videoPlayer.Seek(e.Time);
                    this.updateTimelinePos = true;
                    this.CheckMovieObject(e.Time);
                    break;
                case TimelineTimeKind.SelectionChanged:
                    // A selection change tells the export dialog whether a range now exists.
                    this.CheckSelectionForDialogs();
                    break;
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        private void timeline_TimelinePopup(object sender, TimelinePopupEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter, kind = {e.Kind}");

            if (!this.isEditAllowed || this.isPlaying)
            {
                BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, !isEditAllowed || isPlaying");
                return;
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        private void CheckSelectionForDialogs()
        {
            this.dlgExportMP4.IsSelectionExists = this.isSelectionExists;
        }

        /// <summary>
        /// Jumps the slider straight to the clicked point rather than paging toward it. X is
        /// reduced by 5 and divided by the width less 10, then scaled by Maximum and rounded: width
        /// 210, X 105, Maximum 10 gives (100 / 200) * 10 = 5. The result is clamped to 0..Maximum.
        /// </summary>
        private void slider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Slider slider = sender as Slider;
            double newValue = Math.Round(((e.GetPosition(slider).X - 5) / (slider.ActualWidth - 10)) * slider.Maximum);
            slider.Value = Math.Max(0, Math.Min(newValue, slider.Maximum));
        }

        /// <summary>
        /// Undo works in two stages: if the edited object has unsaved changes, the first press only
        /// discards them; otherwise the edit is closed, the menu cleared and the core's history
        /// stepped back.
        /// </summary>
        private void btnUndo_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            if (this.moManager.HasEditObjectChanged())
            {
                this.CancelMovieObject();
            }
            else
            {
                this.CancelMovieObject();
                this.lbMainMenu.SelectedIndex = -1;

                this.UndoRedoStep(true);
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Pending object changes are always discarded before redo, so no edit stays open across a
        /// history step.
        /// </summary>
        private void btnRedo_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            this.CancelMovieObject();
            this.lbMainMenu.SelectedIndex = -1;

            this.UndoRedoStep(false);

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Makes sure a visible range is selected and marks it to be kept. When nothing is selected
        /// it picks selectLength from the playhead, zooms so the range fills one third to one half
        /// of the timeline width, centres it and selects it. An existing selection is left as it
        /// is.
        /// </summary>
        private void KeepSelection(double selectLength, bool showSelectionHints)
        {
            if (this.timeline.SelectionEnd == this.timeline.SelectionStart)
            {
                // A video shorter than the wanted length gets a range of half its duration: 30
                // requested on a 20-long video gives 10.
                if (this.timeline.VideoDuration < selectLength)
                {
                    selectLength = this.timeline.VideoDuration / 2;
                }
                double selStart = this.timeline.Position;
                double selEnd = this.timeline.Position + selectLength;
                // A range that would run past the end is shifted back: playhead 15, length 10,
                // duration 20 gives 10..20.
                if (selEnd > this.timeline.VideoDuration)
                {
                    selEnd = this.timeline.VideoDuration;
                    selStart = selEnd - selectLength;
                }

                // Zoom is changed only when the range's width falls outside one third to one half
                // of the timeline. Width 900 at 20 pixels per second and length 10 gives 200
                // pixels, below 300, so pixels per second becomes 300 / 10 = 30 and is turned back
                // into a scale.
                double w = selectLength * this.timeline.PixelsPerSecond;
                if (w < this.timeline.ActualWidth / 3 || w > this.timeline.ActualWidth / 2)
                {
                    double pps;
                    if (w < this.timeline.ActualWidth / 3)
                    {
                        pps = (this.timeline.ActualWidth / 3) / selectLength;
                    }
                    else
                    {
                        pps = (this.timeline.ActualWidth / 2) / selectLength;
                    }
                    this.TimelineScale = this.timeline.GetScaleFromPixelsPerSecond(pps);
                }

                // The visible span is capped at the video duration before centring. At 30 pixels
                // per second on a 900-wide timeline the span is 30, capped to 20, so the scroll
                // position is 10 - (20 - 10) / 2 = 5.
                double vw = Math.Min(this.timeline.ActualWidth / this.timeline.PixelsPerSecond, this.timeline.VideoDuration);
                this.timeline.ScrollPosition = selStart - (vw - selectLength) / 2;
                this.timeline.SetSelection(selStart, selEnd);
                this.timeline.ShowSelectionHints(showSelectionHints);
            }

            this.timeline.KeepSelection = true;
        }

        /// <summary>
        /// Zooms in only when selectLength would be narrower than minWidth pixels, never out.
        /// Length 2 at 50 pixels per second is 100 pixels; with minWidth 200 the new rate is 200 /
        /// 2 = 100 pixels per second.
        /// </summary>
        private void ZoomTimeline(double selectLength, double minWidth)
        {
            if (selectLength * this.timeline.PixelsPerSecond < minWidth)
            {
                double pps = minWidth / selectLength;
                this.TimelineScale = this.timeline.GetScaleFromPixelsPerSecond(pps);
            }
        }

        //--------------------------------------------

        private void btnTimelineScaleDecrease_Click(object sender, RoutedEventArgs e)
        {
            // Steps down by a fifth of the slider's range and snaps small remainders to 0: with
            // Maximum 1, a value of 0.205 becomes 0.005 and then 0.
            this.timelineScale.Value = this.timelineScale.Value - this.timelineScale.Maximum / 5;
            if (this.timelineScale.Value < 0.01)
            {
                this.timelineScale.Value = 0;
            }
        }

        private void btnTimelineScaleIncrease_Click(object sender, RoutedEventArgs e)
        {
            // Steps up by a fifth of the range and snaps to Maximum when within 0.01 of it: with
            // Maximum 1, 0.795 becomes 0.995 and then 1.
            this.timelineScale.Value = this.timelineScale.Value + this.timelineScale.Maximum / 5;
            if (this.timelineScale.Value > (this.timelineScale.Maximum - 0.01))
            {
                this.timelineScale.Value = this.timelineScale.Maximum;
            }
        }

        /// <summary>
        /// Drives the export panel through its life cycle: Show saves the current selection and
        /// picks the mode, Cancel puts the selection back, the size option switch changes between a
        /// kept range and none, and Ok exports then releases the selection. Button states are
        /// refreshed after each event.
        /// </summary>
        private void dlgExportMP4_Action(object sender, FBexDialogEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter, kind = {e.Kind}");

            switch (e.Kind)
            {
                case FBexDialogEventKind.Show:
                    // The dialog receives the video's width, height and original frame rate before
                    // it is shown.
                    this.dlgExportMP4.SetMovieProps(this.videoPlayer.VideoWidth, this.videoPlayer.VideoHeight, this.videoPlayer.VideoFPSOrig);
                    this.lastSelStart = this.timeline.SelectionStart;
                    this.lastSelEnd = this.timeline.SelectionEnd;
                    // An existing range selects the selected-frames mode and keeps that range;
                    // with no range the whole-movie mode is chosen and the selection is left
                    // untouched.
                    if (this.timeline.SelectionEnd > this.timeline.SelectionStart)
                    {
                        this.dlgExportMP4.cbxSaveSelectedFrames.IsSelected = true;
                        this.KeepSelection(_PART_SELECT_LEN, true);
                    }
                    else
                    {
                        this.dlgExportMP4.cbxSaveWholeMovie.IsSelected = true;
                    }
                    this.dlgExportMP4.UpdateSaveButton();
                    break;
                case FBexDialogEventKind.Cancel:
                    // Restores the selection saved on Show and lets it be cleared again.
                    this.timeline.SetSelection(this.lastSelStart, this.lastSelEnd);
                    this.timeline.KeepSelection = false;
                    break;
                case FBexDialogEventKind.FormCustom:
                    switch ((FBexDialogExportEventKind)e.CustomFormEvent)
                    {
                        // Choosing selected frames creates or keeps a range; choosing the other
                        // size option collapses the selection to the playhead so the whole movie
                        // is exported.
                        case FBexDialogExportEventKind.SizeOptionSwitch:
                            if (this.dlgExportMP4.cbxSaveSelectedFrames.IsSelected)
                            {
                                this.KeepSelection(_PART_SELECT_LEN, true);
                            }
                            else
                            {
                                this.timeline.SetSelection(this.timeline.Position, this.timeline.Position);
                                this.timeline.KeepSelection = false;
                            }
                            break;
                    }
                    break;
                case FBexDialogEventKind.Ok:
                    // The selection is cleared after the export attempt whether or not the user
                    // went through with saving.
                    VideoEditorExportMP4Options options = dlgExportMP4.GetOptions();

                    this.PromptAndExportMP4(options);

                    this.timeline.ClearSelection();
                    this.timeline.KeepSelection = false;
                    break;
            }
            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Asks for a target file, exports to it and reports the result. It returns true only on a
        /// successful export. A Failed result shows an error, and a cancelled file dialog or any
        /// other result returns false with no message.
        /// </summary>
        private bool PromptAndExportMP4(VideoEditorExportMP4Options opt)
        {
            SaveFileDialog sd = new SaveFileDialog();

            sd.Title = Properties.Resources.Save_As;
            sd.Filter = Properties.Resources.Dialog_mp4_filter;
            sd.InitialDirectory = this.editorSettings.ExportPath;
            // The suggested name is the project's video file name without its extension.
            sd.FileName = System.IO.Path.GetFileNameWithoutExtension(this.EditorCore.VideoPath);
            sd.OverwritePrompt = true;
            if (sd.ShowDialog() == true)
            {
                CommandResult res = ExportMP4(sd.FileName, opt);
                if (res == CommandResult.Failed)
                {
                    BBDialog.Show(Properties.Resources.Failed_performing_operation, Properties.Resources.Export_to_MP4, BBMessageBoxButtons.Close, BBMessageBoxIcon.Error);
                }
                if (res == CommandResult.Success)
                {
                    BBDialogOptions options = new BBDialogOptions();
                    options.Icon = BBMessageBoxIcon.Information;
                    options.Text = Properties.Resources.MP4_saved;
                    options.Caption = Properties.Resources.Export_to_MP4;
                    options.Buttons = BBMessageBoxButtons.YesNo;
                    options.ButtonNames = new string[] { Properties.Resources.OPEN_IN_FOLDER_U, Properties.Resources.CLOSE_U };
                    BBDialog dlg = BBDialog.Create(options);
                    // For the Yes button, labelled with the first button name, the containing
                    // folder is opened and cancelAction is left true; any other result sets
                    // cancelAction to false.
                    dlg.BeforeActionEvent += delegate (BBDialogResult kind, out bool cancelAction)
                    {
                        cancelAction = true;
                        if (kind == BBDialogResult.Yes)
                        {
                            BBUtils.OpenFileFolder(Path.GetFullPath(sd.FileName));
                            return;
                        }
                        cancelAction = false;
                    };
                    dlg.ShowDialog();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves the player between the editor grid and full-screen mode. The pending edit is saved
        /// before leaving the grid, and the player is removed from the grid first because a WPF
        /// element can have only one visual parent.
        /// </summary>
        private void SwitchFullscreen()
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            // This runs before the flag flips, so it handles the case of entering full screen.
            if (!this.videoPlayer.FullscreenMode)
            {
                this.SaveMovieObject();

                this.gridVideo.Children.Remove(this.videoPlayer);
                this.videoPlayer.DataContext = this.gridVideo.DataContext;
            }

            this.videoPlayer.FullscreenMode = !this.videoPlayer.FullscreenMode;

            if (!this.videoPlayer.FullscreenMode)
            {
                // Returning from full screen puts the player back as the first child, so later
                // children of gridVideo are drawn above it, and copies the grid's DataContext back
                // to it.
                this.gridVideo.Children.Insert(0, this.videoPlayer);
                this.videoPlayer.DataContext = this.gridVideo.DataContext;
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Hit-tests the overlay at the mouse position against objects visible at the current
        /// player time. It returns null with segment -1 when there is no manager, while playing, or
        /// while a popup operation runs.
        /// </summary>
        private MovieObject GetVisualObjectAtMouse(out int segment)
        {
            segment = -1;
            if (this.moManager == null || this.isPlaying || this.isPopupOperation)
            {
                return null;
            }

            Point pos = Mouse.GetPosition(this.gridVisual);
            return this.moManager.ObjectAtPoint(this.VideoPlayer.Position, pos, out segment);
        }

        /// <summary>
        /// The cursor comes from the object under the mouse, or is reset to the default when
        /// nothing is hit.
        /// </summary>
        private void brdVisual_MouseMove(object sender, MouseEventArgs e)
        {
            int segment;

            MovieObject obj = this.GetVisualObjectAtMouse(out segment);
            if (obj != null)
            {
                this.gridVisual.Cursor = obj.moVisualBase.GetCursor();
            }
            else
            {
                this.gridVisual.Cursor = null;
            }
        }

        /// <summary>
        /// Clicking an object starts editing that segment with a drag and settings shown; clicking
        /// empty space commits the current edit.
        /// </summary>
        private void brdVisual_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            int segment;

            MovieObject obj = this.GetVisualObjectAtMouse(out segment);
            if (obj != null)
            {
                this.EditMovieObject(obj, segment, true, true);
            }
            else
            {
                this.SaveMovieObject();
            }
        }

        /// <summary>
        /// Right-clicking an object opens its context menu without starting an edit.
        /// </summary>
        private void brdVisual_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            int segment;

            MovieObject obj = this.GetVisualObjectAtMouse(out segment);
            if (obj != null)
            {
                this.MovieObjectPopup(obj);
            }
        }

        /// <summary>
        /// Commits any previous edit, then starts editing obj on the overlay grid and wires the
        /// edit control's events. Returns false, and clears the menu selection, when the previous
        /// edit cannot be saved or the manager refuses to start the new one.
        /// </summary>
        public bool EditMovieObject(MovieObject obj, int segmentId, bool startDrag, bool showSettings)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            // hideSettings is false so the menu selection survives while switching from one object
            // to another.
            if (!this.SaveMovieObject(false))
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, SaveMovieObject returned false");
                return false;
            }

            // gridVisual is passed as the host panel for the edit control.
            if (this.moManager.StartEditObject(obj, this.gridVisual))
            {
                this.timeline.SetSelectedMovieObject(obj, segmentId);

                // A drag is only started while the left button is still down; otherwise the call
                // is treated as a plain selection.
                if (startDrag && Mouse.LeftButton == MouseButtonState.Released)
                {
                    startDrag = false;
                }

                // Settings are shown at once unless a drag is under way, in which case the
                // MouseLeftButtonUp handler shows them when the drag ends.
                if (showSettings && !startDrag)
                {
                    this.UpdateEditControlSettings();
                }

                if (this.moManager.EditControl != null)
                {
                    this.UpdateVisualControlScale();

                    // Losing keyboard focus commits the edit unless focus moved to the main window
                    // itself.
                    this.moManager.EditControl.LostKeyboardFocus += (sender, e) =>
                    {
                        if (System.Windows.Application.Current.MainWindow != e.NewFocus)
                        {
                            this.SaveMovieObject();
                        }
                    };

                    this.moManager.EditControl.MouseRightButtonUp += (sender, e) =>
                    {
                        this.MovieObjectPopup(this.moManager.EditObject);
                    };

                    // The handler shares the captured startDrag variable, so only the first
                    // button-up after a drag refreshes the settings, and later clicks do not.
                    this.moManager.EditControl.MouseLeftButtonUp += (sender, e) =>
                    {
                        if (startDrag)
                        {
                            this.UpdateEditControlSettings();
                        }
                        startDrag = false;
                    };

                    // Clone saves the edit first and stops if the save fails; Remove deletes the
                    // edited object directly.
                    this.moManager.EditControl.Action += (sender, e) =>
                    {
                        MovieObject o = this.moManager.EditObject;

                        switch (e.Kind)
                        {
                            case MOBaseControlActionKind.Clone:
                                if (!this.SaveMovieObject())
                                {
                                    break;
                                }
                                this.CloneMovieObject(o);
                                break;

                            case MOBaseControlActionKind.Remove:
                                this.DeleteMovieObject(o);
                                break;
                        }
                    };

                    // StartEdit runs through a synchronous Invoke at Render priority, after the
                    // scale bindings and handlers above are in place.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.moManager.EditControl.StartEdit(startDrag);
                    }), DispatcherPriority.Render);
                }

                this.UpdateForm();

                BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with true");

                return true;
            }

            this.lbMainMenu.SelectedIndex = -1;

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with false, moManager.StartEditObject returned false");

            return false;
        }

        /// <summary>
        /// Ends the current object edit, recording an undo step if the object changed. It returns
        /// true when nothing was being edited or when the settings-update guard is active, false
        /// without a manager, and otherwise the outcome of the commit. The timeline selection is
        /// cleared and the form refreshed in each case that gets that far.
        /// </summary>
        public bool SaveMovieObject(bool hideSettings = true)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            if (this.updatingEditControlSettings)
            {
                BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with true, updatingEditControlSettings");
                return true;
            }

            // The lock is released before any early exit, so a failed or empty save still frees
            // the object.
            this.EditObjectLocked = false;
            if (this.moManager == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with false, no moManager");
                return false;
            }

            if (this.moManager.EditObject == null)
            {
                //No problem, nothing to save
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with false, no moManager.EditObject");
                return true;
            }

            // Clearing the menu selection closes the settings panel; EditMovieObject passes false
            // to keep it open while switching objects.
            if (hideSettings)
            {
                this.lbMainMenu.SelectedIndex = -1;
            }

            bool res = true;
            // Changed objects are committed through ExecuteCommand so the change gets an undo
            // step; needUpdateObjects is false because the manager applies the change itself.
            if (this.moManager.HasEditObjectChanged())
            {
                res = this.ExecuteCommand(() => this.moManager.StopEditObject(true) ? CommandResult.Success : CommandResult.Failed, false) == CommandResult.Success;

                this.timeline.Redraw();
            }
            else
            {
                // Unchanged objects are closed without committing, so no undo step is added.
                this.moManager.StopEditObject(false);
            }
            this.timeline.SetSelectedMovieObject(null, 0);
            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with {res}");

            return res;
        }

        /// <summary>
        /// Discards the current object edit without recording anything, and also closes the menu
        /// panel and clears the timeline selection.
        /// </summary>
        public void CancelMovieObject()
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            this.EditObjectLocked = false;
            if (this.moManager == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no moManager");
                return;
            }

            this.lbMainMenu.SelectedIndex = -1;

            this.moManager.StopEditObject(false);
            this.timeline.SetSelectedMovieObject(null, 0);
            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Moves or resizes one segment of obj through the undo-recording command wrapper. The
        /// edited object's core is set Enabled only while the command runs and is set back to false
        /// afterwards, the same bracket used by the other object and range commands here.
        /// isMediaPosition selects between the two public entry points below.
        /// </summary>
        private void SetMOSegmentPositionAndDurationInternal(MovieObject obj, int segmentId, double position, double duration, bool isMediaPosition)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            if (this.moManager == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no moManager");
                return;
            }
            if (obj == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no obj");
                return;
            }

            if (this.moManager.EditObject != null)
            {
                this.moManager.EditObject.moCore.Enabled = true;
            }

            CommandResult cmdRes = this.ExecuteCommand(() => this.moManager.SetMOSegmentPositionAndDuration(obj, segmentId, position, duration, isMediaPosition) ? CommandResult.Success : CommandResult.Failed, false);

            if (this.moManager.EditObject != null)
            {
                this.moManager.EditObject.moCore.Enabled = false;
            }

            // On success the timeline rebuilds that object, redraws, and keeps the segment
            // selected.
            if (cmdRes == CommandResult.Success)
            {
                this.timeline.UpdateMovieObject(obj);
                this.timeline.Redraw();
                this.timeline.SetSelectedMovieObject(obj, segmentId);
            }

            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Timeline placement of a segment; passes isMediaPosition as false.
        /// </summary>
        public void SetMOSegmentPositionAndDuration(MovieObject obj, int segmentId, double position, double duration)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            this.SetMOSegmentPositionAndDurationInternal(obj, segmentId, position, duration, false);

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Same update with isMediaPosition set to true, for the segment's media position.
        /// </summary>
        public void SetMOSegmentMediaPositionAndDuration(MovieObject obj, int segmentId, double position, double duration)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            this.SetMOSegmentPositionAndDurationInternal(obj, segmentId, position, duration, true);

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        public void CloneMovieObject(MovieObject obj)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            if (this.moManager == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no moManager");
                return;
            }
            if (obj == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no obj");
                return;
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        public void CloneMOSegment(MovieObject obj, int segmentId)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            if (this.moManager == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no moManager");
                return;
            }
            if (obj == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no obj");
                return;
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Deletes obj as one undoable command. If obj is being edited, the edit is cancelled first
        /// so the edit control is closed before the object goes away. Only a Failed result shows an
        /// error; any other non-success result is silent.
        /// </summary>
        public void DeleteMovieObject(MovieObject obj)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            if (this.moManager == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no moManager");
                return;
            }
            if (obj == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no obj");
                return;
            }

            if (this.moManager.EditObject == obj)
            {
                this.CancelMovieObject();
            }

            CommandResult cmdRes = this.ExecuteCommand(() => this.moManager.DeleteMovieObject(obj) ? CommandResult.Success : CommandResult.Failed, false);
            if (cmdRes == CommandResult.Success)
            {
                this.timeline.Redraw();
                this.timeline.SetSelectedMovieObject(null, 0);
            }
            else if (cmdRes == CommandResult.Failed)
            {
                BBDialog.Show(Properties.Resources.Failed_performing_operation, "Delete Movie Object", BBMessageBoxButtons.Close, BBMessageBoxIcon.Error);
            }
            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Same flow as DeleteMovieObject but removes only the segment with segmentId.
        /// </summary>
        public void DeleteMOSegment(MovieObject obj, int segmentId)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            if (this.moManager == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no moManager");
                return;
            }
            if (obj == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no obj");
                return;
            }

            if (this.moManager.EditObject == obj)
            {
                this.CancelMovieObject();
            }

            CommandResult cmdRes = this.ExecuteCommand(() => this.moManager.DeleteMovieObjectSegment(obj, segmentId) ? CommandResult.Success : CommandResult.Failed, false);
            if (cmdRes == CommandResult.Success)
            {
                this.timeline.Redraw();
                this.timeline.SetSelectedMovieObject(null, 0);
            }
            else if (cmdRes == CommandResult.Failed)
            {
                BBDialog.Show(Properties.Resources.Failed_performing_operation, "Delete Movie Object Segment", BBMessageBoxButtons.Close, BBMessageBoxIcon.Error);
            }
            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Deletes whatever object is being edited; with no edit object it passes null and
        /// DeleteMovieObject returns early.
        /// </summary>
        public void DeleteSelectedMovieObject()
        {
            if (this.moManager == null)
            {
                return;
            }

            this.DeleteMovieObject(this.moManager.EditObject);
        }

        /// <summary>
        /// Step size, in pixels, of an arrow-key nudge.
        /// </summary>
        private const int MOVE_PIXELS = 1;

        /// <summary>
        /// Nudges the edit control by MOVE_PIXELS in the given direction; without an active edit
        /// control it does nothing.
        /// </summary>
        public void MoveSelectedVisualObject(MoveVisualObjectDir dir)
        {
            if (this.moManager == null || this.moManager.EditControl == null)
            {
                return;
            }

            // A direction not listed below leaves the offset at (0, 0).
            Point p = new Point();
            switch (dir)
            {
                case MoveVisualObjectDir.Left:
                    p = new Point(-MOVE_PIXELS, 0);
                    break;
                case MoveVisualObjectDir.Up:
                    p = new Point(0, -MOVE_PIXELS);
                    break;
                case MoveVisualObjectDir.Right:
                    p = new Point(MOVE_PIXELS, 0);
                    break;
                case MoveVisualObjectDir.Down:
                    p = new Point(0, MOVE_PIXELS);
                    break;
            }
            this.moManager.EditControl.Move(p);
        }

        /// <summary>
        /// Changes obj's stacking order as an undoable command, with the edited object's core
        /// enabled only for the duration.
        /// </summary>
        public void ChangeMovieObjectDepth(MovieObject obj, ChangeDepthMode mode)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            if (this.moManager == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no moManager");
                return;
            }
            if (obj == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no obj");
                return;
            }

            if (this.moManager.EditObject != null)
            {
                this.moManager.EditObject.moCore.Enabled = true;
            }
            // The command always reports success, so an undo step is recorded even if the depth
            // does not change.
            this.ExecuteCommand(() => { this.moManager.ChangeDepth(obj, mode); return CommandResult.Success; }, false);
            if (this.moManager.EditObject != null)
            {
                this.moManager.EditObject.moCore.Enabled = false;
            }

            this.timeline.Redraw();
            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Binds the edit control's parent scale to the player's current video scale, so the
        /// control follows when the video is resized.
        /// </summary>
        private void UpdateVisualControlScale()
        {
            if (this.moManager.EditControl != null)
            {
                Binding binding = new Binding()
                {
                    Source = this.videoPlayer,
                    Path = new PropertyPath("VideoScaleX")
                };
                this.moManager.EditControl.SetBinding(MOBaseControl.ParentScaleXProperty, binding);

                binding = new Binding()
                {
                    Source = this.videoPlayer,
                    Path = new PropertyPath("VideoScaleY")
                };
                this.moManager.EditControl.SetBinding(MOBaseControl.ParentScaleYProperty, binding);
            }
        }

        public void UpdateEditControlSettings()
        {
            this.updatingEditControlSettings = true;

            this.updatingEditControlSettings = false;
        }

        /// <summary>
        /// Opens the object context menu at the mouse, enabling each depth item only when the
        /// manager allows that change.
        /// </summary>
        private void MovieObjectPopup(MovieObject obj)
        {
            // Taken from this control's resources; if the key is missing or is not a ContextMenu,
            // nothing is shown.
            ContextMenu cm = this.Resources["movieObjectContextMenu"] as ContextMenu;
            if (cm != null)
            {
                (LogicalTreeHelper.FindLogicalNode(cm, "miSendToBack") as MenuItem).IsEnabled = this.moManager.CanChangeDepth(obj, ChangeDepthMode.SendBackward);
                (LogicalTreeHelper.FindLogicalNode(cm, "miSendBackward") as MenuItem).IsEnabled = this.moManager.CanChangeDepth(obj, ChangeDepthMode.SendBackward);
                (LogicalTreeHelper.FindLogicalNode(cm, "miBringForward") as MenuItem).IsEnabled = this.moManager.CanChangeDepth(obj, ChangeDepthMode.BringForward);
                (LogicalTreeHelper.FindLogicalNode(cm, "miBringToFront") as MenuItem).IsEnabled = this.moManager.CanChangeDepth(obj, ChangeDepthMode.BringToFront);
                // The object is stored as the menu's DataContext so the click handlers below can
                // read it back.
                cm.DataContext = obj;
                cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
                cm.IsOpen = true;
            }
        }

        /// <summary>
        /// Commits the current edit before changing depth, so the change is applied to saved data.
        /// </summary>
        private void SetMovieObjectDepth(MovieObject obj, ChangeDepthMode mode)
        {
            this.SaveMovieObject();
            this.ChangeMovieObjectDepth(obj, mode);
        }

        private void MovieObjectMenuSendToBack_Click(object sender, RoutedEventArgs e)
        {
            // The object comes from the parent ContextMenu's DataContext, set in MovieObjectPopup,
            // so this relies on the item being a direct child of that menu; the handlers below use
            // the same lookup.
            MovieObject obj = ((sender as MenuItem).Parent as ContextMenu).DataContext as MovieObject;
            this.SetMovieObjectDepth(obj, ChangeDepthMode.SendToBack);
        }

        private void MovieObjectMenuSendBackward_Click(object sender, RoutedEventArgs e)
        {
            MovieObject obj = ((sender as MenuItem).Parent as ContextMenu).DataContext as MovieObject;
            this.SetMovieObjectDepth(obj, ChangeDepthMode.SendBackward);
        }

        private void MovieObjectMenuBringForward_Click(object sender, RoutedEventArgs e)
        {
            MovieObject obj = ((sender as MenuItem).Parent as ContextMenu).DataContext as MovieObject;
            this.SetMovieObjectDepth(obj, ChangeDepthMode.BringForward);
        }

        private void MovieObjectMenuBringToFront_Click(object sender, RoutedEventArgs e)
        {
            MovieObject obj = ((sender as MenuItem).Parent as ContextMenu).DataContext as MovieObject;
            this.SetMovieObjectDepth(obj, ChangeDepthMode.BringToFront);
        }

        private void MovieObjectMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            MovieObject obj = ((sender as MenuItem).Parent as ContextMenu).DataContext as MovieObject;
            this.DeleteMovieObject(obj);
        }

        private void MovieObjectMenuClone_Click(object sender, RoutedEventArgs e)
        {
            MovieObject obj = ((sender as MenuItem).Parent as ContextMenu).DataContext as MovieObject;
            this.CloneMovieObject(obj);
        }

        //--------------------------------------------

        public void SelectAllFrames()
        {
            // Selects the full duration only while a video is being edited, no command is running
            // and selection is allowed by the export dialog's mode.
            if (this.IsEditing && !this.ExecutingCommand && this.isSelectionEnabled)
            {
                this.timeline.SetSelection(0, this.EditorCore.VideoDuration);
            }
        }

        public void ClearSelection()
        {
            // A kept selection, held by the export or speed dialog, is not cleared.
            if (this.IsEditing && !this.ExecutingCommand && !this.timeline.KeepSelection)
            {
                this.timeline.ClearSelection();
            }
        }

        /// <summary>
        /// Maps editor shortcuts: Ctrl+A selects all, Ctrl+D clears the selection, Delete or
        /// Backspace removes the edited object, Escape commits it and the arrow keys nudge it. Each
        /// key is tested separately, and the method never marks the event handled.
        /// </summary>
        public void HandleKeyDownEvent(KeyEventArgs e)
        {
            if (e.Key == Key.A)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    this.SelectAllFrames();
                }
            }

            if (e.Key == Key.D)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    this.ClearSelection();
                }
            }

            // Both Delete and Backspace delete the object being edited, not the time range.
            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                this.DeleteSelectedMovieObject();
            }

            // Escape commits rather than cancels the current edit.
            if (e.Key == Key.Escape)
            {
                this.SaveMovieObject();
            }

            if (e.Key == Key.Left)
            {
                this.MoveSelectedVisualObject(MoveVisualObjectDir.Left);
            }

            if (e.Key == Key.Up)
            {
                this.MoveSelectedVisualObject(MoveVisualObjectDir.Up);
            }

            if (e.Key == Key.Right)
            {
                this.MoveSelectedVisualObject(MoveVisualObjectDir.Right);
            }

            if (e.Key == Key.Down)
            {
                this.MoveSelectedVisualObject(MoveVisualObjectDir.Down);
            }
        }

        /// <summary>
        /// While an object edit control exists, keys are taken from the menu list and routed to
        /// HandleKeyDownEvent, so arrows nudge the object instead of moving the list selection.
        /// </summary>
        private void lbMainMenu_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (this.moManager?.EditControl != null)
            {
                e.Handled = true;
                this.HandleKeyDownEvent(e);
            }
        }

        //--------------------------------------------

        public string ImportVideo(string videoPath, string projectPath = null)
        {
            // Creates a project for an existing video and returns the project file path, or null
            // when the video is missing, the project file already exists or the core fails to
            // create it. With no projectPath, a free folder is found: for clip.mov, Projects\clip
            // is tried, then clip_1, clip_2 and so on.
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            if (System.IO.File.Exists(videoPath))
            {
                if (projectPath == null)
                {
                    projectPath = System.IO.Path.Combine(this.editorSettings.ProjectsFolder, System.IO.Path.GetFileNameWithoutExtension(videoPath));
                    int i = 1;
                    while (System.IO.Directory.Exists(projectPath))
                    {
                        projectPath = System.IO.Path.Combine(this.editorSettings.ProjectsFolder, string.Format("{0}_{1}", System.IO.Path.GetFileNameWithoutExtension(videoPath), i));
                        i++;
                    }
                    // The project file sits inside the chosen folder and is named after the video
                    // plus the project extension, such as clip_1\clip followed by that extension.
                    projectPath = System.IO.Path.Combine(projectPath, System.IO.Path.GetFileNameWithoutExtension(videoPath) + FBProjectSettings.ProjectExtension);

                }

                // An existing project file is never overwritten; that case returns null.
                if (!System.IO.File.Exists(projectPath) && this.EditorCore.CreateProject(projectPath, videoPath))
                {
                    return projectPath;
                }
                BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), $"Failed creating project");
            }
            else
            {
                BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), $"File doesn't exist {videoPath}");
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with null");

            return null;
        }

        /// <summary>
        /// Creates a project with no video in the first free Untitled folder (Untitled, Untitled_1,
        /// Untitled_2 and so on) and returns the project file path, or null on failure.
        /// </summary>
        public string CreateEmptyProject()
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            string prPath = System.IO.Path.Combine(this.editorSettings.ProjectsFolder, "Untitled");
            int i = 1;
            while (System.IO.Directory.Exists(prPath))
            {
                prPath = System.IO.Path.Combine(this.editorSettings.ProjectsFolder, String.Format("Untitled_{0}", i));
                i++;
            }
            prPath = System.IO.Path.Combine(prPath, "Untitled" + FBProjectSettings.ProjectExtension);

            if (!System.IO.File.Exists(prPath) && this.EditorCore.CreateProject(prPath, null))
            {
                return prPath;
            }
            BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), $"Failed creating project");

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with null");

            return null;
        }

        /// <summary>
        /// Shows the scene's object list in a modal window and refreshes the core after it closes,
        /// so changes made there take effect.
        /// </summary>
        public void DisplayMovieObjects()
        {
            if (EditorCore == null)
            {
                MessageBox.Show("EditorCore is null", "FB v6", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (EditorCore.FBSceneCore == null)
            {
                MessageBox.Show("EditorCore.FBSceneCore is null", "FB v6", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            MovieObjectsWindow wnd = new MovieObjectsWindow(EditorCore.FBSceneCore);
            wnd.ShowDialog();
            EditorCore.Refresh();
        }

        /// <summary>
        /// Reads media information behind an indeterminate progress dialog. Returns null when
        /// reading throws or the user cancels, even if a result had already been read.
        /// </summary>
        private TFBMediaInformationCore ReadMediaInfo(string mediaPath)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            BBProgressDialog dlg = BBProgressDialog.Create(new BBProgressDialogOptions()
            {
                Caption = Properties.Resources.Import_Media,
                Text = Properties.Resources.Importing_media_please_wait_d,
                Maximum = 100,
                InfiniteProgress = true
            });
            TFBMediaInformationCore res = null;
            dlg.ShowWithAsyncTask(() =>

            {
                try
                {
                    // The callback's return value tells the reader whether to go on: it turns
                    // false once cancellation is requested.
                    res = TFBMediaInformationCore.ReadMediaInformation(mediaPath, this.VideoPlayer.Editor.MediaReaderProvider, delegate (int i32CurrentTrack, int i32TotalTracks, long i64SamplesRead, long i64SamplesTotal)
                    {
                        return !dlg.CancelToken.IsCancellationRequested;
                    });
                    BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"After TFBMediaInformationCore.ReadMediaInformation");
                }
                catch (Exception e)
                {
                    BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), $"TFBEditorCore.ReadMediaInformation in catch block");
                    BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), e);
                    return false;
                }

                BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"After TFBMediaInformationCore.ReadMediaInformation and catch");

                return true;
            });

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"After dlg.ShowWithAsyncTask(() =>");

            // A cancellation request wins over any result produced before it.
            if (dlg.CancelToken.IsCancellationRequested)
            {
                res = null;
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with {res}");

            return res;
        }

        /// <summary>
        /// Converts a GIF into an MP4 under a progress dialog and returns true only when the
        /// conversion succeeded and was not cancelled.
        /// </summary>
        private bool ConvertGifToMp4(string gifPath, string mp4Path)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            BBProgressDialog dlg = BBProgressDialog.Create(new BBProgressDialogOptions()
            {
                Caption = Properties.Resources.Import_Media,
                Text = Properties.Resources.Converting_GIF_please_wait_d,
                Maximum = 100
            });
            bool res = false;
            dlg.ShowWithAsyncTask(() =>
            {
                try
                {
                    res = TFBEditorCore.ConvertGifToMp4WithPngTrack(gifPath, mp4Path, delegate (long i64Current, long i64Total)
                    {
                        // Progress is a percentage of the current step over the total: 30 of 120
                        // shows 25.
                        dlg.Progress = (double)i64Current / (double)i64Total * 100;
                        return !dlg.CancelToken.IsCancellationRequested;
                    }, 10);
                }
                catch (Exception e)
                {
                    BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), $"TFBEditorCore.ConvertGifToMp4WithPngTrack in catch block");
                    BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), e);
                    return false;
                }

                return true;
            });

            // A cancellation request forces false even if conversion reported success.
            if (dlg.CancelToken.IsCancellationRequested)
            {
                res = false;
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter with {res}");

            return res;
        }

        /// <summary>
        /// Reads the file's tracks and imports them at the playhead. Several tracks open a
        /// selection dialog; a single track is imported directly, with a GIF first converted to a
        /// temporary MP4. Unreadable files or files without usable tracks show an error.
        /// </summary>
        public void ImportMedia(string sFilename)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            TFBMediaInformationCore info = this.ReadMediaInfo(sFilename);

            if (info != null)
            {
                // Video and audio tracks are counted together; at least one usable track is
                // needed.
                int ntracks = info.VideoTracks.Count() + info.AudioTracks.Count();
                if (info.CanUse && ntracks > 0)
                {
                    if (ntracks > 1)
                    {
                        ImportMediaDialog dlg = new ImportMediaDialog(info);
                        dlg.Owner = Application.Current.MainWindow;
                        if (dlg.ShowDialog() == true)
                        {
                            // Tracks picked in the dialog are imported as permanent media, with
                            // their own track indexes passed alongside.
                            this.ImportMedia(sFilename, dlg.GetSelectedTracks().Select(x => x).ToArray(), dlg.GetSelectedTracks().Select(x => x.i32TrackIndex).ToArray(), true);
                        }
                    }
                    else
                    {
                        string path = sFilename;
                        int[] indexes = new int[1];
                        bool isFirst = true;
                        bool isTemporal = false;
                        bool mediaReady = true;
                        // A single track is taken from the video list first, and from the audio
                        // list only when there are no video tracks.
                        TMediaTrackInfoCore track = (info.VideoTracks.Count() > 0 ? info.VideoTracks[0] : info.AudioTracks[0]);
                        if (track.mtfFormat == TMediaTrackFormatCore.mtfGIF)
                        {
                            string tempMp4 = BBUtils.GetTempFile(Path.GetFileNameWithoutExtension(path) + ".mp4");
                            if (this.ConvertGifToMp4(path, tempMp4))
                            {
                                // The original GIF is recorded in the project as permanent media
                                // before the temporary MP4 takes its place.
                                this.EditorCore.fbProjectSettings.AddMedia(path, isFirst);
                                isFirst = false;
                                path = tempMp4;
                                isTemporal = true;
                                // The converted file is imported from track index 1 and, since
                                // isFirst is now false, as non-permanent media.
                                indexes[0] = 1;
                            }
                            else
                            {
                                mediaReady = false;
                                BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), $"Failed converting gif to mp4");
                                BBDialog.Show("Failed converting GIF", Properties.Resources.Import_Media, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                                BBUtils.TryDeleteFile(tempMp4);
                            }
                        }
                        if (mediaReady)
                        {
                            this.ImportMedia(path, new TMediaTrackInfoCore[] { track }, indexes, isFirst);
                        }
                        // The temporary MP4 is deleted after the import attempt, whatever its
                        // result.
                        if (isTemporal)
                        {
                            BBUtils.TryDeleteFile(path);
                        }
                    }
                }
                else
                {
                    BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"No tracks in video");
                    BBDialog.Show("No tracks found in media", Properties.Resources.Import_Media, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                }
            }
            else
            {
                BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), $"Failed getting media info");
                BBDialog.Show("Failed reading media info", Properties.Resources.Import_Media, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }


        /// <summary>
        /// Lets the user pick a file and passes it to ImportMedia.
        /// </summary>
        private void btnImportMedia_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = Properties.Resources.Import_Media;
            dlg.Filter = Properties.Resources.Import_Media_Filter;
            if (dlg.ShowDialog() == true)
            {
                this.ImportMedia(dlg.FileName);
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Adds mediaPath to the project and places one object per selected track at the playhead,
        /// with the manager's default duration, as one undoable command. infos and indices are
        /// parallel arrays read by the same index, so infos must be at least as long as indices.
        /// </summary>
        private void ImportMedia(string mediaPath, FBMediaInfoCore.TMediaTrackInfoCore[] infos, int[] indices, bool isPermanent)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            CommandResult res = this.ExecuteCommand(() =>
            {
                // No media item means failure before any track is tried.
                FBUtils.FBMediaItem m = EditorCore.fbProjectSettings.AddMedia(mediaPath, isPermanent);
                if (m != null)
                {
                    bool ok = false;

                    for (int i = 0; i < indices.Count(); i++)
                    {
                        // Succeeds when at least one track object was created; failed tracks do
                        // not stop the rest.
                        ok |= this.moManager.AddMediaTrack(this.timeline.Position, MOManager.DefaultObjectDuration, m, infos[i], indices[i]) != null;
                    }

                    if (!ok)
                    {
                        return CommandResult.Failed;
                    }
                    
                    return CommandResult.Success;
                }
                return CommandResult.Failed;
            }, false);
            if (res != CommandResult.Success)
            {
                // Only a Failed result shows an error; other non-success results pass silently.
                if (res == CommandResult.Failed)
                {
                    this.UpdateEditControlSettings();
                    BBDialog.Show(Properties.Resources.Failed_performing_operation, Properties.Resources.Import_Media, BBMessageBoxButtons.Close, BBMessageBoxIcon.Error);
                }
            }
            else
            {
                this.timeline.Redraw();
            }
            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        //--------------------------------------------

        public void SplitMovieObjects(MovieObject[] objs, double position)
        {
            // Splits each object in objs at position as one undoable command, then rebuilds the
            // timeline's objects on success. Nothing happens without a manager or with an empty or
            // null list.
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            if (this.moManager == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no moManager");
                return;
            }
            if (objs == null || objs.Count() == 0)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no obj");
                return;
            }

            if (this.moManager.EditObject != null)
            {
                this.moManager.EditObject.moCore.Enabled = true;
            }
            CommandResult res = this.ExecuteCommand(() =>
            {
                bool ok = true;
                foreach (MovieObject mo in objs)
                {
                    ok |= this.moManager.SplitMovieObject(mo, position);
                    if (!ok)
                        break;
                }
                if (!ok)
                {
                    return CommandResult.Failed;
                }
                return CommandResult.Success;
            }, false);
            if (this.moManager.EditObject != null)
            {
                this.moManager.EditObject.moCore.Enabled = false;
            }

            if (res == CommandResult.Success)
            {
                // The timeline recreates its object rows rather than only redrawing, since the
                // split changes the object set.
                this.timeline.CreateMovieObjects();
                this.timeline.Redraw();
                this.timeline.SetSelectedMovieObject(null, 0);
            }
            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        private void btnSplit_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            // Splits every object selected on the timeline at the player's current position.
            MovieObject[] objs = this.timeline.GetSelectedObjects().Select(x => x.Item1).ToArray();
            this.SplitMovieObjects(objs, this.VideoPlayer.Position);

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Selects the export entry in the main menu list rather than exporting directly.
        /// </summary>
        private void btnExportMP4_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            this.lbMainMenuExportMP4.IsSelected = true;

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        //--------------------------------------------

        public void ChangeWidthHeightUI(int width, int height)
        {
            // Resizes the movie as an undoable command and then refreshes the player's size; the
            // default needUpdateObjects reloads objects afterwards.
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            ExecuteCommand(() => this.ChangeWidthHeight(width, height));

            this.videoPlayer.UpdateWidthHeight();
            this.UpdateForm();
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Deletes the selected time range, or the whole duration when none is selected, from the
        /// selected objects' Ids, as an undoable command.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            if (this.moManager == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no moManager");
                return;
            }

            MovieObject[] objs = this.timeline.GetSelectedObjects().Select(x => x.Item1).ToArray();

            if (this.moManager.EditObject != null)
            {
                this.moManager.EditObject.moCore.Enabled = true;
            }

            CommandResult cmdRes = ExecuteCommand(() => DeleteSamples(objs));

            if (this.moManager.EditObject != null)
            {
                this.moManager.EditObject.moCore.Enabled = false;
            }

            if (cmdRes == CommandResult.Success)
            {
                this.timeline.Redraw();
            }

            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Crops to the selected range, or the whole duration when nothing is selected, for the
        /// selected objects, using the same flow as delete.
        /// </summary>
        private void btnCrop_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            if (this.moManager == null)
            {
                BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit, no moManager");
                return;
            }

            MovieObject[] objs = this.timeline.GetSelectedObjects().Select(x => x.Item1).ToArray();

            if (this.moManager.EditObject != null)
            {
                this.moManager.EditObject.moCore.Enabled = true;
            }

            CommandResult cmdRes = ExecuteCommand(() => CropSamples(objs));

            if (this.moManager.EditObject != null)
            {
                this.moManager.EditObject.moCore.Enabled = false;
            }

            if (cmdRes == CommandResult.Success)
            {
                this.timeline.Redraw();
            }

            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Reloads objects, player properties and timeline from the core in one pass, without
        /// recording an undo step.
        /// </summary>
        public void UpdateEditorForTest()
        {
            this.moManager.LoadObjects();
            this.videoPlayer.UpdateVideoProps();
            this.timeline.SetVideoProps(this.videoPlayer.VideoDuration, true);
            this.timeline.Redraw();
            this.EditorCore.Refresh();
        }

        /// <summary>
        /// Selects the speed entry in the main menu list rather than changing speed directly.
        /// </summary>
        private void btnChangeSpeed_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            this.lbMainMenuChangeSpeed.IsSelected = true;

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Drives the speed dialog. Unlike export, Show always keeps or creates a range. Ok applies
        /// the ratio to the selected objects as one command; a Cancelled result restores the saved
        /// selection, and the kept-selection mode is released in every Ok outcome.
        /// </summary>
        private void dlgChangeSpeed_Action(object sender, FBexDialogEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter, kind = {e.Kind}");

            switch (e.Kind)
            {
                case FBexDialogEventKind.Show:
                    this.lastSelStart = this.timeline.SelectionStart;
                    this.lastSelEnd = this.timeline.SelectionEnd;
                    this.KeepSelection(_PART_SELECT_LEN, true);
                    break;
                case FBexDialogEventKind.Cancel:
                    this.timeline.SetSelection(this.lastSelStart, this.lastSelEnd);
                    this.timeline.KeepSelection = false;
                    break;
                case FBexDialogEventKind.Ok:
                    // The ratio is passed to the core as a pair of longs exactly as the dialog
                    // returns it.
                    Tuple<long, long> ratio = dlgChangeSpeed.GetRatio();
                    MovieObject[] objs = this.timeline.GetSelectedObjects().Select(x => x.Item1).ToArray();
                    if (this.moManager.EditObject != null)
                    {
                        this.moManager.EditObject.moCore.Enabled = true;
                    }
                    CommandResult res = this.ExecuteCommand(() => ChangeSamplesSpeed(ratio, objs));
                    if (this.moManager.EditObject != null)
                    {
                        this.moManager.EditObject.moCore.Enabled = false;
                    }

                    if (res == CommandResult.Failed)
                    {
                        BBDialog.Show(Properties.Resources.Failed_performing_operation, Properties.Resources.Change_Speed, BBMessageBoxButtons.Close, BBMessageBoxIcon.Error);
                    }
                    else if (res == CommandResult.Success)
                    {
                        this.timeline.Redraw();
                    }
                    else if (res == CommandResult.Cancelled)
                    {
                        this.timeline.SetSelection(this.lastSelStart, this.lastSelEnd);
                    }
                    this.timeline.KeepSelection = false;
                    break;
            }

            this.UpdateForm();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit");
        }

        //--------------------------------------------

        public bool IsEditing { get; private set; }

        /// <summary>
        /// Short-circuits on IsEditing so EditorCore is only read while a video is open.
        /// </summary>
        public bool isProject
        {
            get { return this.IsEditing && this.EditorCore.IsFBProject; }
        }

        public bool isPlaying
        {
            get { return this.videoPlayer.IsPlaying; }
        }

        public VideoPlayer VideoPlayer
        {
            get { return this.videoPlayer; }
        }

        /// <summary>
        /// Returns true, so no guard that uses it ever blocks.
        /// </summary>
        public bool isEditAllowed
        {
            get { return true; }
        }

        /// <summary>
        /// Returns false, so guards that test it depend only on their other terms.
        /// </summary>
        public bool isPopupOperation
        {
            get { return false; }
        }

        /// <summary>
        /// Selection is allowed unless the export dialog is showing in whole-movie mode.
        /// </summary>
        public bool isSelectionEnabled
        {
            get { return !this.dlgExportMP4.IsVisible || this.dlgExportMP4.cbxSaveSelectedFrames.IsSelected; }
        }

        /// <summary>
        /// A zero-length selection (end equal to start) does not count as a range.
        /// </summary>
        public bool isSelectionExists
        {
            get { return this.timeline.SelectionEnd > this.timeline.SelectionStart; }
        }

        public double SelectionStart
        {
            get { return this.timeline.SelectionStart; }
        }

        public double SelectionEnd
        {
            get { return this.timeline.SelectionEnd; }
        }

        /// <summary>
        /// Zero when no manager exists yet.
        /// </summary>
        public int MovieObjectsCount
        {
            get { return this.moManager == null ? 0 : this.moManager.Objects.Count; }
        }

        /// <summary>
        /// True while ExecuteCommand runs; select-all and clear-selection are ignored during that
        /// time.
        /// </summary>
        public bool ExecutingCommand { get; private set; }

        /// <summary>
        /// The core belongs to the player and is null when the player is; moManager follows the
        /// same chain, so both can be null before a video is loaded.
        /// </summary>
        public VideoEditorCore EditorCore
        {
            get { return this.videoPlayer?.Editor; }
        }

        public MOManager moManager
        {
            get { return this.EditorCore?.moManager; }
        }

        //--------------------------------------------

        private bool CreateUndoStep()
        {
            // Records the current project state as an undo step and reports whether that worked. A
            // failure shows an error dialog; an exception is only logged and leaves the result
            // false.
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            bool res = false;

            try
            {
                // The scroll position is copied into the editor state before the snapshot so undo
                // can restore it; Send priority runs the call right away on the UI thread.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateEditorState();
                }), DispatcherPriority.Send);

                res = this.EditorCore.CreateUndo();
                // The return inside this block only leaves the dispatched action.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateForm();
                    if (!res)
                    {
                        BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), $"Failed creating undo state");
                        BBDialog.Show(Properties.Resources.Failed_creating_undo_state, Application.Current.MainWindow.Title, BBMessageBoxButtons.Close, BBMessageBoxIcon.Error);
                        return;
                    }
                }), DispatcherPriority.Send);
            }
            catch (Exception e)
            {
                BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), e);
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with {res}");
            return res;
        }

        /// <summary>
        /// Applies undo (true) or redo (false) in the core and, on success, reloads objects and
        /// restores position and scroll from the saved editor state. Playback is stopped and the
        /// player's state held for the whole step and released in finally.
        /// </summary>
        private bool UndoRedoStep(bool? undo)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter, undo = {undo}");

            bool res = false;
            try
            {
                this.videoPlayer.Stop();
                this.videoPlayer.HoldState();
                

                res = this.EditorCore.UndoRedo(undo);

                if (res)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.moManager.LoadObjects();
                        this.videoPlayer.UpdateVideoProps();
                        // Passes false here, where ExecuteCommand passes true to SetVideoProps.
                        this.timeline.SetVideoProps(this.videoPlayer.VideoDuration, false);
                        this.timeline.Position = EditorCore.EditorState.Position;
                        this.timeline.ScrollPosition = EditorCore.EditorState.ScrollPosition;
                        this.timeline.Redraw();
                        this.videoPlayer.Position = EditorCore.EditorState.Position;
                        this.UpdateForm();

                    }), DispatcherPriority.Send);
                }

                // The normal path returns here; the code after the try only runs after an
                // exception, with res still false unless UndoRedo had returned true.
                return res;
            }
            catch (Exception e)
            {
                BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), e);
            }
            finally
            {
                // Runs on every path so the player never stays held.
                this.videoPlayer.ReleaseState(false);
            }

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit wit {res}");
            return res;
        }

        /// <summary>
        /// Runs func with playback stopped and the player held, then on success reloads what
        /// changed, restores the old position and scroll and records an undo step. Callers that
        /// change objects through the manager pass needUpdateObjects as false, while range and size
        /// edits through the core keep the reload. Non-success results are returned without
        /// refreshing anything.
        /// </summary>
        private CommandResult ExecuteCommand(Func<CommandResult> func, bool needUpdateObjects = true)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            try
            {
                this.ExecutingCommand = true;

                this.videoPlayer.Stop();
                this.videoPlayer.HoldState();
                // Position and scroll are taken before func runs and put back afterwards, so an
                // edit does not move the view.
                double pos = this.timeline.Position;
                double scrollPos = this.timeline.ScrollPosition;

                BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"ExecuteCommand, before func call");
                CommandResult res = func();
                if (res == CommandResult.Success)
                {
                    if (needUpdateObjects)
                    {
                        this.moManager.LoadObjects();
                    }
                    this.videoPlayer.UpdateVideoProps();
                    this.timeline.SetVideoProps(this.videoPlayer.VideoDuration, true);
                    this.timeline.Position = pos;
                    this.timeline.ScrollPosition = scrollPos;
                    this.videoPlayer.Position = pos;
                    // A failed undo snapshot turns an otherwise successful command into Failed.
                    if (!this.CreateUndoStep())
                    {
                        BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with false, failed creating undo step");
                        res = CommandResult.Failed;
                    }
                }

                BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with res = {res}");

                return res;
            }
            catch (Exception e)
            {
                BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), e);
                // On an exception the core's undo/redo is called with null, and the command then
                // reports Failed.
                this.UndoRedoStep(null);
            }
            finally
            {
                // The hold is released and the command flag cleared on every path, including
                // exceptions.
                this.videoPlayer.ReleaseState(false);
                this.ExecutingCommand = false;
            }

            BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with false");
            return CommandResult.Failed;
        }

        /// <summary>
        /// Exports the selected range, or the whole duration when nothing is selected, then
        /// refreshes the core.
        /// </summary>
        private CommandResult ExportMP4(string path, VideoEditorExportMP4Options options)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            double start = 0;
            double end = this.EditorCore.VideoDuration;

            if (this.timeline.SelectionEnd > this.timeline.SelectionStart)
            {
                start = this.timeline.SelectionStart;
                end = this.timeline.SelectionEnd;
            }

            CommandResult res = this.EditorCore.ExportMP4(start, end, path, options);

            this.EditorCore.Refresh();

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with {res}");

            return res;
        }

        /// <summary>
        /// Passes the new size straight to the core and returns its result.
        /// </summary>
        private CommandResult ChangeWidthHeight(int width, int height)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            CommandResult res = this.EditorCore.ChangeWidthHeight(width, height);

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with {res}");

            return res;
        }

        /// <summary>
        /// Deletes the selected range, or the whole duration, from the given objects. With no
        /// objects ids stays null and is passed to the core as null.
        /// </summary>
        private CommandResult DeleteSamples(MovieObject[] objs = null)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            double start = 0;
            double end = this.EditorCore.VideoDuration;

            if (this.timeline.SelectionEnd > this.timeline.SelectionStart)
            {
                start = this.timeline.SelectionStart;
                end = this.timeline.SelectionEnd;
            }

            int[] ids = null;
            if (objs != null && objs.Count() > 0)
            {
                ids = objs.Select(x => x.Id).ToArray();
            }

            CommandResult res = this.EditorCore.Delete(start, end, ids);

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with {res}");

            return res;
        }

        /// <summary>
        /// Same range and id rules as DeleteSamples, calling the core's Crop.
        /// </summary>
        private CommandResult CropSamples(MovieObject[] objs = null)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            double start = 0;
            double end = this.EditorCore.VideoDuration;

            if (this.timeline.SelectionEnd > this.timeline.SelectionStart)
            {
                start = this.timeline.SelectionStart;
                end = this.timeline.SelectionEnd;
            }

            int[] ids = null;
            if (objs != null && objs.Count() > 0)
            {
                ids = objs.Select(x => x.Id).ToArray();
            }

            CommandResult res = this.EditorCore.Crop(start, end, ids);

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with {res}");

            return res;
        }

        /// <summary>
        /// Same range and id rules as DeleteSamples, passing the ratio to the core's ChangeSpeed.
        /// </summary>
        private CommandResult ChangeSamplesSpeed(Tuple<long, long> ratio, MovieObject[] objs = null)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter");

            double start = 0;
            double end = this.EditorCore.VideoDuration;

            if (this.timeline.SelectionEnd > this.timeline.SelectionStart)
            {
                start = this.timeline.SelectionStart;
                end = this.timeline.SelectionEnd;
            }

            int[] ids = null;
            if (objs != null && objs.Count() > 0)
            {
                ids = objs.Select(x => x.Id).ToArray();
            }

            CommandResult res = this.EditorCore.ChangeSpeed(start, end, ratio, ids);

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with {res}");

            return res;
        }
    }
}
