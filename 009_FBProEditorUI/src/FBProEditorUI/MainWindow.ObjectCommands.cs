/*
 * Runs timeline editing operations for the main window: moving, resizing, shifting, cloning,
 * copying and deleting movie objects, deleting empty space, changing depth and adding a cross
 * color fade. Most operations first check moManager and their inputs, then build a log record with
 * BBLog.CreateMethodInfo and pass a lambda to ExecuteCommand, which changes the model through
 * moManager and returns a CommandResult. Only after Success is the timeline view refreshed:
 * objects are updated or rebuilt, effect objects are updated, the timeline is redrawn, and the
 * selection is set again. Copying to the clipboard is the exception, since it calls moManager
 * directly and not through ExecuteCommand. The savingSubtitleProps field is shared state that
 * stops subtitle saving from running inside itself.
 */
#region Using Directives

using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.Data;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Properties;
using FBThirdPartyToolkit;
using FBUtils;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

#endregion

namespace FBProEditorUI
{
    public partial class MainWindow: FBThirdPartyToolkit.MahApps.MetroWindow
    {
        #region Initialization & Finalization

        /// <summary>
        /// Joins the bounding boxes of all edit elements at the current timeline position into one
        /// rectangle, and returns null when there are none. For example, boxes (0,0,10,10) and
        /// (5,5,10,10) give (0,0,15,15).
        /// </summary>
        public Rect? GetBoundingRectForSelectedMovieObjects()
        {
            Rect? rect = null;
            foreach(var v in moManager.EditElementsAsVisualControls)
            {
                var r = v.PropsVis.GetBoundingBox(timeline.Position);
                // The first box becomes the starting value, because Rect.Union needs two real
                // rectangles and a nullable has nothing to join with yet.
                if (rect == null)
                    rect = r;
                else
                    rect = Rect.Union(rect.Value, r);
            }

            return rect;
        }

        /// <summary>
        /// Saves subtitle properties as one command, and only when they have changed. It returns
        /// true when nothing changed or when a save is already running. It returns false only when
        /// moManager is missing or the command does not report Success.
        /// </summary>
        public bool SaveSubtitlesProps(bool updateAfterCommand = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Guards against re-entry: a call made while a save is running returns true at once
            // and does not start a second command.
            if (savingSubtitleProps)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, in SaveSubtitlesProps already");
                return true;
            }

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return false;
            }

            var success = true;
            if (HasSubtitlesPropsChanged())
            {
                // The flag is set before ExecuteCommand and cleared right after it, so the guard
                // above covers any call made during the command.
                savingSubtitleProps = true;
                var cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), updateAfterCommand);
                var result = ExecuteCommand(() =>
                {
                    SubtitlesData.SaveProps();
                    return CommandResult.Success;
                }, cmdInfo, false);
                savingSubtitleProps = false;
                // With no change detected, the method skips this block and success stays true.
                success = result == CommandResult.Success;
                if (success && updateAfterCommand)
                {
                    UpdateAfterCommand(false, false);
                }

            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {success}");
            return success;
        }

        /// <summary>
        /// When SubtitlesData is null, the properties count as unchanged.
        /// </summary>
        public bool HasSubtitlesPropsChanged()
        {
            return SubtitlesData?.HasPropsChanged() ?? false;
        }

        /// <summary>
        /// Passes the new content straight to the timeline, with no command or model change here.
        /// </summary>
        public void UpdateEditObjectContentOnTimeline(MovieObject obj, string newContent)
        {
            timeline.UpdateMovieObjectContent(obj, newContent);
        }


        /// <summary>
        /// Refreshes one object on the timeline and, when asked, the effect objects too, then
        /// redraws the whole timeline.
        /// </summary>
        public void UpdateEditObjectOnTimeline(MovieObject obj, bool updateEffectsObjects = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            timeline.UpdateMovieObject(obj);
            if (updateEffectsObjects)
                timeline.UpdateEffectObjects();
            timeline.Redraw();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void RedrawEditObjectOnTimeline(MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Null position and duration are passed here, while the method below passes explicit
            // values. Effect objects are always updated in this method.
            timeline.RedrawMovieObject(obj, null, null);
            timeline.UpdateEffectObjects();
            timeline.Redraw();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Redraws only the given object at an explicit position and duration. Unlike the method
        /// above, it does not update effect objects and does not redraw the whole timeline.
        /// </summary>
        public void RedrawEditObjectOnTimelineWithPositionAndDuration(MovieObject obj, double position, double duration)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            timeline.RedrawMovieObject(obj, position, duration);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        public void SetVideoPropsOnTimeline(MovieObject obj, bool updateEffectsObjects = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The timeline length is the largest EndTime of all track objects.
            // DefaultIfEmpty(null) makes Max see one null element when there are no objects, so
            // the result is 0 and no exception is thrown. For example, objects ending at 4.5 and
            // 12 give 12.
            var duration = moManager.TracksObjects.DefaultIfEmpty(null).Max(x => x?.EndTime ?? 0);
            // The playhead and scroll offset are read before SetVideoProps and written back after
            // it, so both keep their earlier values after the timeline length is reset.
            var position = timeline.Position;
            var scrollPosition = timeline.ScrollPosition;
            timeline.SetVideoProps(duration, false, false, false);
            timeline.SetPositionNoCheckMovieObject(position);
            timeline.ScrollPosition = scrollPosition;

            UpdateEditObjectOnTimeline(obj, updateEffectsObjects);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Moves an object or resizes it using the specified mode
        /// </summary>
        /// <param name="obj">What to proceed with</param>
        /// <param name="mode">Move, resize left or resize right</param>
        /// <param name="position">The position to move or the new start/end of the media object</param>
        /// <returns>Whether it was successfull</returns>
        public CommandResult MoveResizeMovieObject(MovieObject obj, MovieObject.ResizeMode mode, double position)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return CommandResult.Failed;
            }

            if (obj == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no obj");
                return CommandResult.Failed;
            }
            // Zoom-pan and layout-keyframe objects need extra handling below. For any other type,
            // both casts give null and only the plain move or resize runs.
            var zpObj = obj as MovieObjectZoomPan;
            var lkObj = obj as MovieObjectLayoutKeyframe;
            var cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj, mode, position);
            var result = ExecuteCommand(() =>
            {
                // These are the original absolute end times of the zoom-in and of the transition,
                // read before anything changes, and 0 for other object types. For example, start 2
                // and zoom-in 3 give 5.
                var zpOrigEndTime = (zpObj?.StartTime + zpObj?.MOZoomPan?.ZoomInDuration) ?? 0.0;
                var lkOrigEndTime = (lkObj?.StartTime + lkObj?.MOLayoutKeyframe?.TransitionDuration) ?? 0.0;
                var moveResult = true;
                // For a zoom-pan object, a right resize does not go through moManager; it only
                // changes the zoom-in duration below. A left resize first sets the zoom-in to
                // zero, then lets moManager move the edge, then computes the zoom-in again.
                if (zpObj == null || mode != MovieObject.ResizeMode.ResizeRight)
                {
                    if (zpObj != null && mode != MovieObject.ResizeMode.Move)
                        zpObj.SetZoomInDuration(0.0);

                    moveResult = moManager.MoveResizeMovieObject(obj, mode, position);
                }
                if (moveResult && zpObj != null && mode != MovieObject.ResizeMode.Move)
                {
                    // A right resize makes the zoom-in end at the dragged position, so start 2 and
                    // position 6 give 4. A left resize keeps the original absolute end, so an
                    // original end of 5 and a new start of 3 give 2.
                    var newZoomDuration = (mode == MovieObject.ResizeMode.ResizeRight) ? position - obj.StartTime : zpOrigEndTime - zpObj.StartTime;
                    zpObj.SetZoomInDuration(newZoomDuration);
                }
                if (moveResult && lkObj != null && mode != MovieObject.ResizeMode.Move)
                {
                    // Layout keyframes follow the same rule for their transition duration, but for
                    // them the right resize has also already gone through moManager.
                    var newTransitionDuration = (mode == MovieObject.ResizeMode.ResizeRight) ? position - obj.StartTime : lkOrigEndTime - lkObj.StartTime;
                    lkObj.SetTransitionDuration(newTransitionDuration);
                }

                // Failed comes only from moManager returning false. Duration changes made before
                // that are not undone here.
                if (!moveResult)
                    return CommandResult.Failed;
                return CommandResult.Success;
            }, cmdInfo);
            if (result == CommandResult.Success)
            {
                timeline.UpdateMovieObject(obj);
                timeline.UpdateEffectObjects();
                timeline.Redraw();
                // The playhead moves to the object start after a move or left resize, and to the
                // end of the zoom-in after a right resize. For example, start 2 and zoom-in 4 give
                // 6.
                if (zpObj != null)
                {
                    var time = zpObj.StartTime + ((mode == MovieObject.ResizeMode.ResizeRight) ? zpObj.MOZoomPan.ZoomInDuration : 0);
                    timeline.ScrollAndPosition(time);
                }
                if (lkObj != null)
                {
                    var time = lkObj.StartTime + ((mode == MovieObject.ResizeMode.ResizeRight) ? lkObj.MOLayoutKeyframe.TransitionDuration : 0);
                    timeline.ScrollAndPosition(time);
                }
                // The changed object is selected again after the refresh.
                timeline.SetSelectedMovieObject(obj, false, true);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// Moves an object to a specified track on a specified time position
        /// </summary>
        /// <param name="obj">The object to move</param>
        /// <param name="track">The track to move the object to</param>
        /// <param name="position">The time position</param>
        /// <returns>Whether it was successfull</returns>
        public CommandResult MoveMovieObjectToTrack(MovieObject obj, MovieObjectTrack track, double position)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return CommandResult.Failed;
            }

            if (obj == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no obj");
                return CommandResult.Failed;
            }

            var cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj, track, position);
            var result = ExecuteCommand(() =>
            {
                // The bool from moManager is mapped straight to Success or Failed.
                return moManager.MoveMovieObjectToTrack(obj, track, position) ? CommandResult.Success : CommandResult.Failed;
            }, cmdInfo);
            if (result == CommandResult.Success)
            {
                // Only the moved object is refreshed, then effect objects and the whole timeline,
                // and the object is selected again.
                timeline.UpdateMovieObject(obj);
                timeline.UpdateEffectObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObject(obj, false, true);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// Shifts (slides) objects on a time position
        /// </summary>
        /// <param name="objs">The objects to shift</param>
        /// <param name="shift">The value to shift with</param>
        /// <returns>Whether it was successfull</returns>
        public CommandResult ShiftMovieObjects(MovieObject[] objs, double shift)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return CommandResult.Failed;
            }

            // An empty array ends the method with Failed before any command runs.
            if (objs?.Length == 0)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no objs");
                return CommandResult.Failed;
            }

            var cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), objs, shift);
            var result = ExecuteCommand(() =>
            {
                return moManager.ShiftMovieObjects(objs, shift) ? CommandResult.Success : CommandResult.Failed;
            }, cmdInfo);
            if (result == CommandResult.Success)
            {
                // Each shifted object is refreshed on its own, while effect objects and the redraw
                // happen once, and the shifted set becomes the selection.
                foreach (var obj in objs)
                    timeline.UpdateMovieObject(obj);
                timeline.UpdateEffectObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObjects(objs, false);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        public bool CopyMovieObjectsToClipboard(MovieObject[] objs)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return false;
            }
            // Null entries are removed first, so an array that holds only nulls counts as empty.
            objs = objs.Where(x => x != null).ToArray();
            if (objs.Length == 0)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no obj");
                return false;
            }

            // SaveAllMovieObjects runs before the copy, so moManager copies the objects after that
            // save. The copy is not wrapped in ExecuteCommand, and its bool result is returned as
            // it is.
            SaveAllMovieObjects(true, true, false);
            var result = moManager.CopyMovieObjectsToClipboard(objs);
            timeline.CheckMovieObject();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// Clones a movieobject
        /// </summary>
        /// <param name="objs">The movieobject to clone</param>
        /// <returns>Whether it was successfull</returns>
        public CommandResult CloneMovieObject(MovieObject[] objs)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return CommandResult.Failed;
            }
            objs = objs.Where(x => x != null).ToArray();
            if (objs.Length == 0)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no obj");
                return CommandResult.Failed;
            }

            // The list is declared outside the lambda so that the clones made inside the command
            // can be read after it.
            List<MovieObject> newObjs = new List<MovieObject>();
            var cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), objs);
            var result = ExecuteCommand(() =>
            {
                foreach (var obj in objs)
                {
                    var nobj = moManager.CloneMovieObject(obj);
                    if (nobj != null)
                        newObjs.Add(nobj);
                }
                // The command succeeds if at least one clone was made. For example, three objects
                // where one clone returns null give two clones and Success.
                if (newObjs.Count > 0)
                    return CommandResult.Success;
                return CommandResult.Failed;
            }, cmdInfo);
            if (result == CommandResult.Success)
            {
                app.fbStats.AddUsageStat(UsageStatAction.EditorDuplicateUsed, "", 1);
                // The timeline objects are rebuilt from the model, because the clones do not exist
                // on the timeline yet.
                timeline.CreateMovieObjects();
                timeline.Redraw();
                // The clones are selected only when there is more than one; with a single clone,
                // this method makes no selection call.
                if (newObjs.Count > 1)
                    timeline.SetSelectedMovieObjects(newObjs.ToArray(), false);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// Deletes the specified movie objects
        /// </summary>
        /// <param name="objs">Movie objects to delete</param>
        public void DeleteMovieObjects(MovieObject[] objs)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            objs = objs.Where(x => x != null).ToArray();
            if (objs.Length == 0)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no obj");
                return;
            }

            // The objects are canceled and then removed from the timeline before the model
            // deletion. delObjs adds every sibling, and Union drops duplicates.
            CancelMovieObjects(objs);
            var delObjs = objs.Union(objs.SelectMany(x => x.Siblings)).ToArray();
            timeline.DeleteMovieObjects(delObjs, true);

            var cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), objs);
            var result = ExecuteCommand(() =>
            {
                var success = false;
                // Using |= means every object is tried, and the command succeeds if any one
                // deletion succeeded. For example, results false then true give Success.
                foreach (var obj in objs)
                    success |= moManager.DeleteMovieObject(obj);
                if (!success)
                    return CommandResult.Failed;
                return CommandResult.Success;
            }, cmdInfo);

            if (result == CommandResult.Success)
            {
                app.fbStats.AddUsageStat(UsageStatAction.EditorDeleteUsed, "", 1);
                timeline.UpdateEffectObjects();
                timeline.SetSelectedMovieObject(null, false, true);
                timeline.Redraw();
            }
            else if (result == CommandResult.Failed)
            {
                // The timeline removal already happened before the command, so on failure the
                // timeline is rebuilt from the model to show the objects that still exist. Results
                // other than Success or Failed reach neither branch.
                timeline.CreateMovieObjects();
                BBDialog.Show(Properties.Resources.Failed_performing_operation, Properties.Resources.Delete_movie_object, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, null);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Ripple deletes the specified movie objects
        /// </summary>
        /// <param name="objs">Movie objects to delete</param>
        public void RippleDeleteMovieObjects(MovieObject[] objs)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            objs = objs.Where(x => x != null).ToArray();
            if (objs.Length == 0)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no obj");
                return;
            }

            CancelMovieObjects(objs);
            // As in the plain delete, siblings are removed from the timeline together with the
            // chosen objects, before the command runs.
            var delObjs = objs.Union(objs.SelectMany(x => x.Siblings)).ToArray();
            timeline.DeleteMovieObjects(delObjs, true);

            var cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), objs);
            var result = ExecuteCommand(() =>
            {
                var success = false;
                foreach (var obj in objs)
                    success |= moManager.RippleDeleteMovieObject(obj);
                if (!success)
                    return CommandResult.Failed;
                return CommandResult.Success;
            }, cmdInfo);

            if (result == CommandResult.Success)
            {
                app.fbStats.AddUsageStat(UsageStatAction.EditorDeleteUsed, "", 1);
                // After a ripple delete, all timeline objects are rebuilt instead of updating
                // single objects, so every object moved by the ripple is redrawn from the model.
                timeline.CreateMovieObjects();
                timeline.Redraw();
            }
            else if (result == CommandResult.Failed)
            {
                timeline.CreateMovieObjects();
                BBDialog.Show(Properties.Resources.Failed_performing_operation, Properties.Resources.Ripple_Delete, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, null);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void DeleteEmptySpace(MovieObjectTrack track, double pos, double duration)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            // The selection is taken before the command so it can be restored once the objects on
            // the track have moved.
            var selectedObjects = timeline.GetSelectedObjects(false);
            var cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), track, pos, duration);
            var result = ExecuteCommand(() =>
            {
                return moManager.DeleteEmptySpace(track, pos, duration) ? CommandResult.Success : CommandResult.Failed;
            }, cmdInfo);

            if (result == CommandResult.Success)
            {
                // Every object on the affected track is refreshed, since removing the gap can
                // change their positions.
                foreach (var obj in track.Objects)
                    timeline.UpdateMovieObject(obj);
                timeline.UpdateEffectObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObjects(selectedObjects, false);
            }
            else if (result == CommandResult.Failed)
                BBDialog.Show(Properties.Resources.Failed_performing_operation, Properties.Resources.Delete_empty_space, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, null);


            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Adjusts the depth of a movieobject
        /// </summary>
        /// <param name="obj">The movieobject to adjust</param>
        /// <param name="adj">The type of depth adjust</param>
        /// <returns>Whether it was successfull</returns>
        public CommandResult AdjustMovieObjectDepth(MovieObject obj, MOManager.MovieObjectDepthAdjustType adj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return CommandResult.Failed;
            }

            if (obj == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no obj");
                return CommandResult.Failed;
            }
            var selectedObjects = timeline.GetSelectedObjects(false);
            var cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj, adj);
            var result = ExecuteCommand(() =>
            {
                // The lambda returns Success whatever the depth change did, so this command does
                // not report Failed by that route.
                moManager.AdjustMovieObjectDepth(obj, adj);
                return CommandResult.Success;
            }, cmdInfo, true, false);
            if (result == CommandResult.Success)
            {
                timeline.UpdateMovieObject(obj);
                timeline.UpdateEffectObjects();
                timeline.Redraw();
                // The selection taken before the command is restored, not just the changed object.
                timeline.SetSelectedMovieObjects(selectedObjects, false);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// Creates a cross fade through a color on a movieobject
        /// </summary>
        /// <param name="obj">The movieobject to fade</param>
        /// <param name="color">The color to fade through</param>
        /// <param name="duration">The fade duration</param>
        /// <param name="transitionCurve">The transition curve</param>
        /// <param name="templateId">The template id</param>
        /// <returns>Whether it was successfull</returns>
        public CommandResult CreateCrossColorFade(MovieObject obj, BBColor color, double duration, MOTransitionCurve transitionCurve, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return CommandResult.Failed;
            }

            if (obj == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no obj");
                return CommandResult.Failed;
            }
            var selectedObjects = timeline.GetSelectedObjects(false);
            var cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj, color, duration, transitionCurve, templateId);
            var result = ExecuteCommand(() =>
            {
                // The fade result from moManager decides Success or Failed. On success, the object
                // and effect objects are refreshed and the earlier selection is restored.
                return moManager.CreateCrossColorFade(obj, color, duration, transitionCurve, templateId) ? CommandResult.Success : CommandResult.Failed;
            }, cmdInfo, true, false);
            if (result == CommandResult.Success)
            {
                timeline.UpdateMovieObject(obj);
                timeline.UpdateEffectObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObjects(selectedObjects, false);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

    }
    #endregion
}
