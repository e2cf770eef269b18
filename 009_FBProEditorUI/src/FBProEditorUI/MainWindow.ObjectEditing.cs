/*
 * Wires the video player, the timeline and the overlay grid to the editing of movie objects in the
 * main window. Player and timeline events keep the time label, subtitles, overlay transforms and
 * snapping grids in step with the current position, while mouse handlers hit-test the overlay and
 * open the object under the cursor for editing. EditMovieObject starts editing through moManager
 * and, unless multiselect applies, first commits whatever is already in edit. Every save path
 * funnels into SaveMovieObjectsInternal, which commits changed objects inside one ExecuteCommand
 * call, while CancelMovieObjects stops edits without running a command. The fields
 * updateTimelinePos and savingObject are shared flags: the first stops the player and timeline
 * from feeding positions back to each other, the second stops a save from re-entering itself.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Reflection;
using PrideVex;
using BBLogLibraryCore;
using FBProEditorUI;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Controls;
using FBProEditorUI.Data;

namespace FBProEditorUI {
    public partial class MainWindow : FBThirdPartyToolkit.MahApps.MetroWindow {

        #region videoPlayer_VideoState()

        /// <summary>
        /// Maps player state changes onto editing state. Before playback starts, every open edit is
        /// committed with the timeline selection kept and subtitle props are saved, and the GIF and
        /// sticker lists stay disabled until Stop or Complete turns them back on. IsEditing follows
        /// whether opening succeeded, but IsEditingEnabled is set true either way.
        /// </summary>
        private void videoPlayer_VideoState(object sender, VideoStateEventArgs e) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter kind = {0}", e.Kind);
            switch (e.Kind) {
                case VideoStateKind.Opened:
                    if (e.Result) {
                        UpdateVideoProps();
                        timeline.SetVideoProps(videoPlayer.VideoDuration, true, false, true);
                    }
                    IsEditing = e.Result;
                    IsEditingEnabled = true;
                    break;
                case VideoStateKind.BeforePlay:
                    SaveAllMovieObjects(true, true, false);
                    SaveSubtitlesProps(true);
                    MainParams.EnableGIFsImages(lvGraphicsGIFs, false);
                    MainParams.EnableStickersImages(lvGraphicsStickers, false);
                    break;
                case VideoStateKind.Play:
                    IsPlaying = e.Result;
                    break;
                case VideoStateKind.Stop:
                case VideoStateKind.Complete:
                    timeline.CheckMovieObject();
                    IsPlaying = false;
                    MainParams.EnableGIFsImages(lvGraphicsGIFs, true);
                    MainParams.EnableStickersImages(lvGraphicsStickers, true);
                    break;
                case VideoStateKind.UpdatePanel:
                    CheckVideoPlayerSize();
                    break;
            }
            // Only Opened and Closed request the full UI refresh; Closed has no case of its own
            // and reaches only this call.
            UpdateUI(e.Kind == VideoStateKind.Opened || e.Kind == VideoStateKind.Closed);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region videoPlayer_VideoTime()

        /// <summary>
        /// Player time ticks move the timeline cursor unless updateTimelinePos is false, which
        /// timeline_TimelineTime sets while it is itself moving the player, so that position is not
        /// pushed back into the timeline.
        /// </summary>
        private void videoPlayer_VideoTime(object sender, VideoTimeEventArgs e) {
            if (updateTimelinePos) {
                timeline.Position = e.Time;
            }
            lblTime.Text = GetVideoPosition(e.Time);

            SubtitlesData?.OnVideoTime(e.Time);
        }

        #endregion

        #region SwitchPlayback()

        private void SwitchPlayback() {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            videoPlayer?.SwitchPlayback();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region UpdateSnappingGrid()

        /// <summary>
        /// Builds one snapping grid from all edited objects whose control is a visual control and
        /// hands that same grid to each of them; non-visual edit controls are neither used for the
        /// grid nor given one. With nothing visual in edit, no grid is computed.
        /// </summary>
        private void UpdateSnappingGrid(double position) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, position: {0}", position);
            var elements = moManager.EditElements.Where(x => x.Control is MOVisualBaseControl);
            if (elements.Count() > 0) {
                var snappingGrid = moManager.GetSnappingGrid(position, elements.Select(x => x.Object));
                foreach (MOManager.EditObjectElement editData in elements) {
                    MOVisualBaseControl ctrl = editData.Control as MOVisualBaseControl;
                    ctrl?.SetSnappingGrid(snappingGrid);
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region CheckMovieObject()

        /// <summary>
        /// Snapping is refreshed only while editing is not locked and a manager exists; otherwise
        /// the call only logs.
        /// </summary>
        private void CheckMovieObject(double position) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, position: {0}", position);
            if (!EditObjectLocked && moManager != null) {
                UpdateSnappingGrid(position);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region timeline_TimelineTime()

        /// <summary>
        /// Only PosChanged is handled. The player is moved to the timeline time with
        /// updateTimelinePos cleared, so a VideoTime event raised during that assignment does not
        /// write the same time back into the timeline; the label and subtitles are updated directly
        /// here instead.
        /// </summary>
        private void timeline_TimelineTime(object sender, TimelineTimeEventArgs e) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, kind = {0}", e.Kind);
            switch (e.Kind) {
                case TimelineTimeKind.PosChanged:
                    updateTimelinePos = false;
                    videoPlayer.Position = e.Time;
                    lblTime.Text = GetVideoPosition(e.Time);

                    SubtitlesData?.OnVideoTime(e.Time);

                    updateTimelinePos = true;
                    UpdateVisualContainerTransform(e.Time);

                    if (moManager != null) {
                        // Union removes duplicates, so a control that is both an edit element and
                        // a sibling of one is told about the new position only once.
                        foreach (var item in moManager.EditElements.Union(moManager.EditElements.SelectMany(x => x.Siblings))) {
                            item.Control.CurrentPositionChanged(e.Time);
                        }
                    }

                    CheckMovieObject(e.Time);
                    break;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region timeline_TimelinePopup()

        /// <summary>
        /// Only logs; the early return with its own log line marks the case where no editing is
        /// open or playback is running.
        /// </summary>
        private void timeline_TimelinePopup(object sender, TimelinePopupEventArgs e) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, kind = {0}", e.Kind);
            if (!IsEditing || IsPlaying) {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, !IsEditing || IsPlaying");
                return;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region GetVisualObjectAtMouse()

        /// <summary>
        /// Hit-tests the overlay at the current player position, with the mouse taken relative to
        /// gridVisual. Returns null with no manager or during playback, so the mouse handlers below
        /// then find nothing.
        /// </summary>
        private MovieObject GetVisualObjectAtMouse() {
            if (moManager == null || IsPlaying) {
                return null;
            }
            Point position = Mouse.GetPosition(gridVisual);
            return moManager.ObjectAtPoint(videoPlayer.Position, position);
        }

        #endregion

        #region brdVisual_MouseMove()

        private void brdVisual_MouseMove(object sender, MouseEventArgs e) {
            var obj = GetVisualObjectAtMouse();
            // A null cursor, when nothing is under the mouse, lets the grid fall back to the
            // inherited cursor.
            gridVisual.Cursor = obj?.MOVisualBase?.GetCursor();
        }

        #endregion

        #region brdVisual_MouseLeftButtonDown()

        /// <summary>
        /// Clicking an object opens it for editing with dragging armed; clicking empty overlay
        /// commits every open edit, unless the multiselect shortcut is held, in which case the
        /// current selection stays.
        /// </summary>
        private void brdVisual_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            var obj = GetVisualObjectAtMouse();
            if (obj != null) {
                EditMovieObject(obj, true);
            } else {
                if (!MainParams.IsMultiselectShortcutPressed) {
                    SaveAllMovieObjects();
                }
            }
        }

        #endregion

        #region CheckAndEditMovieObjectAtMouse()

        /// <summary>
        /// Returns true only when an object was handed to EditMovieObject. Without the multiselect
        /// shortcut, an object already in edit is ignored so a click on it does not restart
        /// editing; with the shortcut it is passed on, and EditMovieObject decides whether to take
        /// it out of the selection.
        /// </summary>
        internal bool CheckAndEditMovieObjectAtMouse() {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var obj = GetVisualObjectAtMouse();
            if (!MainParams.IsMultiselectShortcutPressed) {
                if (moManager.EditElements.Any(x => x.Object == obj)) {
                    obj = null;
                }
            }
            if (obj != null) {
                EditMovieObject(obj, true);
            }
            bool ret = obj != null;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
            return ret;
        }

        #endregion

        #region UpdateMovieObjectSelection()

        /// <summary>
        /// With the multiselect shortcut held the object is removed from the timeline selection;
        /// otherwise it becomes the only selected object.
        /// </summary>
        internal void UpdateMovieObjectSelection(MovieObject obj) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (MainParams.IsMultiselectShortcutPressed) {
                timeline.RemoveSelectedMovieObject(obj);
            } else {
                timeline.SetSelectedMovieObject(obj);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region UpdateVisualContainterTransform()

        /// <summary>
        /// Each edit container gets the object's visual transform at the given time while the
        /// object is visible then, and a null transform otherwise, which clears any earlier
        /// placement. Elements without a container are skipped.
        /// </summary>
        private void UpdateVisualContainerTransform(double position) {
            if (moManager == null) {
                return;
            }
            foreach (var editData in moManager.EditElements) {
                if (editData.Container != null) {
                    editData.Container.RenderTransform = (editData.Object?.IsVisibleAtTime(position) ?? false) ? editData.Object?.GetVisualTransformAtTime(position) : null;
                }
            }
        }

        #endregion

        #region EditMovieObject()

        /// <summary>
        /// Returns the element now in edit, or null when the object was taken out of a multiselect,
        /// when committing others or subtitles failed, or when the manager did not start editing.
        /// </summary>
        public MOManager.EditObjectElement EditMovieObject(MovieObject obj, bool startDrag, bool skipOnUpdateObject = false, bool isMultiselect = false) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The shortcut turns on multiselect only when neither this object nor any object
            // already in edit is an effect, so effects are edited alone unless the caller passes
            // isMultiselect itself. For example, with a text object in edit and the shortcut held,
            // clicking an effect leaves this false and the text object is committed first.
            isMultiselect |= MainParams.IsMultiselectShortcutPressed && !obj.IsEffect && !moManager.EditElements.Any(x => x.Object.IsEffect);
            var editData = moManager.EditElements.FirstOrDefault(x => x.Object == obj);
            // A single-select click on an object already in edit only reselects it on the timeline
            // and returns the existing element.
            if (!isMultiselect && editData != null) {
                timeline.SetSelectedMovieObject(obj, false, true);
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, object is already in edit state");
                return editData;
            }
            // In single-select mode every other open edit is committed first; if that fails, the
            // new object is not opened.
            if (!isMultiselect && !SaveAllMovieObjects(false, true, false)) {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, SaveAllMovieObjects returned false");
                return null;
            }
            if (!SaveSubtitlesProps(true)) {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, SaveSubtitlesProps returned false");
                return null;
            }
            // In multiselect mode a second click on an edited object acts as a toggle: it is
            // committed on its own, removed from the timeline selection, and the method falls
            // through to return null.
            if (isMultiselect && editData != null) {
                SaveMovieObject(obj, true, true, false);
                timeline.RemoveSelectedMovieObject(obj);
            } else {
                editData = moManager.StartEditObject(obj, gridVisualContainer);
                if (editData != null) {
                    // The new control, the container transforms and every sibling are synced to
                    // the timeline position, and the timeline selection is set to the full list of
                    // edited objects.
                    UpdateVisualContainerTransform(timeline.Position);
                    editData?.Control?.CurrentPositionChanged(timeline.Position);
                    foreach (var sibling in editData.Siblings) {
                        sibling.Control.CurrentPositionChanged(timeline.Position);
                    }
                    timeline.SetSelectedMovieObjects(moManager.EditElements.Select(x => x.Object).ToArray(), false);
                    // Dragging starts only if the left button is still down, so a call made after
                    // the click was released does not begin a drag.
                    if (startDrag && Mouse.LeftButton != MouseButtonState.Pressed) {
                        startDrag = false;
                    }
                    if (editData?.Control != null) {
                        var ctrlTimeline = timeline.GetSelectedControls().FirstOrDefault(x => x.MovieObject == obj);
                        editData.Control.CreateContextMenu(ctrlTimeline);
                        UpdateVisualControlScale();

                        editData.Control.MouseLeftButtonUp += (object sender, MouseButtonEventArgs e) => {
                            startDrag = false;
                        };

                        // The grid is rebuilt after the new object joined the edit list, so it
                        // includes that object.
                        UpdateSnappingGrid(timeline.Position);

                        editData.Control.StartEdit(startDrag);
                        editData.Control.Action += EditControl_Action;
                        foreach (var item in editData.Siblings) {
                            item.Control.StartEdit(false);
                            item.Control.Action += EditControl_Action;
                        }

                        // Property-change subscriptions, the side-panel props and
                        // OnEditMovieObject are deferred until the dispatcher is idle. If the
                        // element's cancellation source was cancelled in the meantime, none of
                        // this runs.
                        this.Dispatcher.BeginInvoke(new Action(() => {
                            if (!editData.CancelToken.IsCancellationRequested) {
                                editData.Control.Props.PropertyChanged += EditProps_PropertyChanged;
                                foreach (var item in editData.Siblings) {
                                    item.Control.Props.PropertyChanged += EditProps_PropertyChanged;
                                }
                                MainParams.UpdateEditProps(moManager);
                                if (!skipOnUpdateObject) {
                                    OnEditMovieObject();
                                }
                            }
                        }), DispatcherPriority.ApplicationIdle);
                    }
                    UpdateUI(false);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true");
                    return editData;
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, moManager.StartEditObject returned false");
            return null;
        }

        #endregion

        #region EditProps_PropertyChanged()

        /// <summary>
        /// Any property change on an edited control's props refreshes the selected objects on the
        /// timeline.
        /// </summary>
        private void EditProps_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            timeline.UpdateSelectedObjects();
        }

        #endregion

        #region EditControl_Action()

        /// <summary>
        /// A control asking for a save commits only its own object and, through keepEdit, reopens
        /// it at once with the selection kept, so other objects in a multiselect stay in edit.
        /// </summary>
        private void EditControl_Action(object sender, MOBaseControlActionEventArgs e) {
            if (e.Kind == MOBaseControlActionKind.ChangedSaveNeeded) {
                SaveMovieObject(e.MovieObject, false, true, true);
            }
        }

        #endregion

        #region SaveAllMovieObjects()

        /// <summary>
        /// With no manager the object list is null, which SaveMovieObjectsInternal treats as
        /// nothing to save and reports as success.
        /// </summary>
        public bool SaveAllMovieObjects(bool keepSelectedOnTimeline = false, bool updateAfterCommand = true, bool keepEdit = false) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var movieObjs = moManager?.EditElements.Select(x => x.Object).ToArray();
            bool ret = SaveMovieObjectsInternal(movieObjs, keepSelectedOnTimeline, updateAfterCommand, keepEdit);
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {ret}");
            return ret;
        }

        #endregion

        #region SaveMovieObject()

        public bool SaveMovieObject(MovieObject obj, bool keepSelectedOnTimeline = false, bool updateAfterCommand = true, bool keepEdit = false) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var movieObjs = new MovieObject[] { obj };
            bool ret = SaveMovieObjectsInternal(movieObjs, keepSelectedOnTimeline, updateAfterCommand, keepEdit);
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {ret}");
            return ret;
        }

        #endregion

        #region SaveMovieObjectsInternal()

        /// <summary>
        /// Commits the given objects that are in edit. Returns true when there is nothing to do,
        /// when a save is already running, or when all changes were committed; false when there is
        /// no manager or the command failed.
        /// </summary>
        private bool SaveMovieObjectsInternal(MovieObject[] objs, bool keepSelectedOnTimeline = false, bool updateAfterCommand = true, bool keepEdit = false) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // savingObject blocks re-entry: a save triggered while the command below runs returns
            // true at once without touching anything.
            if (savingObject) {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, in SaveMovieObject already");
                return true;
            }
            if (objs == null || objs.Length == 0) {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, no objects to save");
                return true;
            }
            // Leaving edit resets the lock and clears the zoom-pan snapshot and side-panel props,
            // even when the manager turns out to be missing below.
            EditObjectLocked = false;
            imgZoomPanSnapshot.Source = null;
            moZoomPanSidePanelControl.PropsZoomPan = null;

            var editDataItems = moManager?.EditElements.Where(x => objs.Contains(x.Object)).ToArray();
            MainParams.UpdateEditProps(moManager, editDataItems);
            if (moManager == null) {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return false;
            }
            // No matching edit elements, for example objects that were never opened, counts as
            // success.
            if (editDataItems.Length == 0) {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with false, no moManager.EditElements");
                return true;
            }
            // Handlers are detached before the objects leave edit so that later prop changes no
            // longer refresh the timeline.
            foreach (var editData in editDataItems) {
                editData.Control.Props.PropertyChanged -= EditProps_PropertyChanged;
                foreach (var item in editData.Siblings) {
                    item.Control.Props.PropertyChanged -= EditProps_PropertyChanged;
                }
            }
            // Reopening an object after saving implies keeping it selected on the timeline.
            keepSelectedOnTimeline |= keepEdit;
            bool hasChanges = editDataItems.Any(x => moManager.HasEditObjectChanged(x));
            bool retVal = true;
            // Only when at least one object changed does the save go through ExecuteCommand;
            // otherwise each element is stopped directly with the default arguments.
            if (hasChanges) {
                savingObject = true;
                string info = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), objs, keepSelectedOnTimeline, updateAfterCommand, keepEdit);
                var res = ExecuteCommand(() => {
                    bool ret = true;
                    foreach (var editData in editDataItems) {
                        bool changed = moManager.HasEditObjectChanged(editData);
                        // An element passes if stopping it with its changes succeeded or if it had
                        // no changes. The compound assignment always evaluates the right side, so
                        // every element is stopped even after an earlier one failed, and one
                        // failure makes the whole command fail.
                        ret &= moManager.StopEditObject(editData, changed) || !changed;
                    }
                    return ret ? CommandResult.Success : CommandResult.Failed;
                }, info, false, true, CommandLoaderMode.ShowWithDelay);
                savingObject = false;
                retVal = res == CommandResult.Success;
                // UpdateAfterCommand runs only on success and when the caller asked for it; the
                // timeline is redrawn in every case.
                if (retVal && updateAfterCommand) {
                    UpdateAfterCommand(true, moManager.WidthHeightChanged);
                }
                timeline.Redraw();
            } else {
                foreach (var editData in editDataItems) {
                    moManager.StopEditObject(editData);
                }
            }
            if (!keepSelectedOnTimeline) {
                // Without keepSelectedOnTimeline the timeline selection is reduced to whatever is
                // still in edit.
                timeline.SetSelectedMovieObjects(moManager.EditElements.Select(x => x.Object).ToArray(), false);
            }
            // Reopening passes isMultiselect so that EditMovieObject does not commit the other
            // objects still in edit, and startDrag false so no drag begins. Example: with A and B
            // in edit, saving A with keepEdit stops and reopens A while B stays open.
            if (keepEdit) {
                foreach (var editData in editDataItems) {
                    EditMovieObject(editData.Object, false, false, true);
                }
            } else {
                UpdateSnappingGrid(timeline.Position);
            }
            UpdateUI(false);
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {retVal}");
            return retVal;
        }
        #endregion

        #region CancelMovieObjects()

        /// <summary>
        /// Stops each given element with false as the change flag, as the commit path does for
        /// unchanged elements, without running a command, then clears the timeline selection.
        /// </summary>
        public void CancelMovieObjects(MOManager.EditObjectElement[] editDatas) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            EditObjectLocked = false;
            MainParams.UpdateEditProps(moManager, editDatas);
            imgZoomPanSnapshot.Source = null;
            moZoomPanSidePanelControl.PropsZoomPan = null;
            if (moManager == null) {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }
            foreach (var editData in editDatas) {
                moManager.StopEditObject(editData, false);
            }
            timeline.SetSelectedMovieObject(null, false, true);
            UpdateUI(false);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Only objects currently in edit are cancelled; any other entries in objs are ignored.
        /// </summary>
        public void CancelMovieObjects(MovieObject[] objs) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            CancelMovieObjects(moManager.EditElements.Where(x => objs.Contains(x.Object)).ToArray());
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void CancelAllMovieObjects() {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            CancelMovieObjects(moManager.EditElements.ToArray());
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region OnEditMovieObject()

        /// <summary>
        /// Only the first zoom-pan object in edit is handled. Editing stays disabled from here
        /// until the snapshot of its start frame arrives.
        /// </summary>
        public void OnEditMovieObject() {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var editData = moManager.EditElements.FirstOrDefault(x => x.Object is MovieObjectZoomPan);
            if (editData != null) {
                IsEditingEnabled = false;
                moZoomPanSidePanelControl.PropsZoomPan = MainParams.ZoomPanProps;

                var zoomPanObj = editData?.Object as MovieObjectZoomPan;
                var parentObj = zoomPanObj?.Parent;

                CancellationToken cancelToken = editData.CancelToken.Token;
                // The element's event is reset here and set again in the final callback, marking
                // the span while the image request is running.
                editData.AsyncCodeActiveEvent.Reset();
                EditorCore.GetImageAsync(zoomPanObj.StartTime, true, true, cancelToken,
                    () => {
                        // Before the frame is taken, player drawing stops and the parent's
                        // zoom-pan siblings are disabled; the second callback re-enables those
                        // siblings.
                        videoPlayer.EnableDrawing(false);
                        if (parentObj != null) {
                            foreach (var item in parentObj.Siblings.Where(x => x is MovieObjectZoomPan)) {
                                item.Enabled = false;
                            }
                        }
                        return true;
                    },
                    () => {
                        if (parentObj != null) {
                            foreach (var item in parentObj.Siblings.Where(x => x is MovieObjectZoomPan)) {
                                item.Enabled = true;
                            }
                        }
                        return true;
                    },
                    (object data) => {
                        // The last callback restores drawing and signals the event, then shows the
                        // image and re-enables editing through the dispatcher, since these touch
                        // window controls.
                        videoPlayer.EnableDrawing(true);
                        editData.AsyncCodeActiveEvent.Set();
                        this.Dispatcher.BeginInvoke(new Action(() => {
                            imgZoomPanSnapshot.Source = data as BitmapSource;
                            IsEditingEnabled = true;
                        }));
                        return true;
                    });
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion
    }
}
