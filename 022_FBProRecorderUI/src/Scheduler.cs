/*
 * Keeps a bindable list of scheduled recording tasks in step with the tasks stored in
 * app.recorderSettings, and decides which task should start recording now. The constructor wraps
 * each stored task in a ScheduledTaskItem, runs a first-load check, and builds a view sorted with
 * active tasks first and then by OrderTime. CheckTasks walks the active tasks, moves repeating
 * ones to their next occurrence, records a LastError for any that cannot start, marks failed
 * one-off tasks Failed, trims old non-active tasks and returns the earliest task that can start.
 * Adding, deleting and updating items refresh the active-task count and the warning text for the
 * first active task. Static validation methods check a task's times and overlaps before it is
 * saved, optionally showing an error dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using PrideVex;
using BBLogLibraryCore;
using FBUtils;

namespace FBProRecorderUI
{
    public class Scheduler : BBModelBase
    {
        /// <summary>
        /// Upper bound on tasks kept once they are no longer Active; CheckTasks deletes the ones
        /// with the earliest StartTime beyond this count.
        /// </summary>
        private static readonly int MaxNonActiveTasks = 50;

        public ObservableCollection<ScheduledTaskItem> Tasks { get; private set; } = new ObservableCollection<ScheduledTaskItem>();
        /// <summary>
        /// Resolved on every access, so it always refers to the application's current main window.
        /// </summary>
        private MainWindow mainWindow => Application.Current.MainWindow as MainWindow;
        private App app => (App)Application.Current;

        /// <summary>
        /// Recomputed by UpdateActiveTasksCount; counts only tasks that are both enabled and
        /// Active.
        /// </summary>
        private int activeTasksCount;
        public int ActiveTasksCount
        {
            get { return this.activeTasksCount; }
            set { this.SetProperty(ref this.activeTasksCount, value); }
        }
        private bool hasActiveTasks;
        public bool HasActiveTasks
        {
            get { return this.hasActiveTasks; }
            set { this.SetProperty(ref this.hasActiveTasks, value); }
        }

        /// <summary>
        /// Text for the earliest enabled Active task, or an empty string when there is none; set by
        /// UpdateFirstActiveTask.
        /// </summary>
        private string firstActiveTaskWarning;
        public string FirstActiveTaskWarning
        {
            get { return this.firstActiveTaskWarning; }
            set { this.SetProperty(ref this.firstActiveTaskWarning, value); }
        }

        /// <summary>
        /// Default view over Tasks; its two sort keys are added in the constructor and reused by
        /// UpdateItemCollection.
        /// </summary>
        public ICollectionView TasksSorted { get; private set; }

        public Scheduler()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // addToSettings is false here because these tasks already come from the settings list,
            // so they are not added to it a second time.
            foreach (var task in app.recorderSettings.ScheduledTasks)
            {
                CreateTaskItemInternal(task, false);
            }
            // First-load pass: an enabled task whose window contains the current time gets
            // TimePassedOnAppStart instead of being returned, so no recording starts partway
            // through a window at startup; the returned item is ignored.
            CheckTasks(true);

            TasksSorted = CollectionViewSource.GetDefaultView(Tasks);
            // StatusSorted is 0 for Active tasks and 1 otherwise, so active tasks are listed
            // first.
            TasksSorted.SortDescriptions.Add(new SortDescription("StatusSorted", ListSortDirection.Ascending));
            // used for listview live sorting
            TasksSorted.SortDescriptions.Add(new SortDescription("OrderTime", ListSortDirection.Ascending));

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void UpdateItemCollection(ItemCollection itemCollection)
        {
            // Enables live sorting on a list control's items and registers the same property names
            // as TasksSorted, so rows move when StatusSorted or OrderTime change on an item;
            // relies on the sort descriptions the constructor adds.
            itemCollection.IsLiveSorting = true;
            foreach (var sdesc in TasksSorted.SortDescriptions)
            {
                itemCollection.LiveSortingProperties.Add(sdesc.PropertyName);
            }
        }

        internal void UpdateActiveTasksCount()
        {
            // Disabled tasks are left out even when their status is Active.
            ActiveTasksCount = Tasks.Where(x => x.IsEnabled && x.Task.Status == FBScheduledTaskStatus.Active).Count();
            HasActiveTasks = ActiveTasksCount > 0;
        }

        internal void UpdateFirstActiveTask()
        {
            // Picks the enabled Active task with the earliest StartTime; its date and time are
            // formatted with the culture's short date ("d") and short time ("t") patterns.
            var item = Tasks.Where(x => x.IsEnabled && x.Task.Status == FBScheduledTaskStatus.Active).OrderBy(x => x.StartTime).FirstOrDefault();
            if (item != null)
            {
                var startDate = item.StartTime.ToString("d");
                var startTime = item.StartTime.ToString("t");
                FirstActiveTaskWarning = string.Format(Properties.Resources.Recording_set_for_time_p, startDate, startTime);
            }
            else
            {
                FirstActiveTaskWarning = "";
            }
        }

        /// <summary>
        /// Order matters: UpdateTaskItem runs before Tasks.Add, so the item enters the sorted view
        /// with its sort keys already set, and the summary properties are refreshed after the add.
        /// </summary>
        private ScheduledTaskItem CreateTaskItemInternal(FBScheduledTask task, bool addToSettings)
        {
            var item = new ScheduledTaskItem(this) { Task = task };
            UpdateTaskItem(item);
            Tasks.Add(item);
            if (addToSettings)
                app.recorderSettings.ScheduledTasks.Add(task);
            UpdateActiveTasksCount();
            UpdateFirstActiveTask();
            return item;
        }

        public ScheduledTaskItem CreateTaskItem(FBScheduledTask task)
        {
            // Used for tasks that are not yet stored; they are also appended to
            // recorderSettings.ScheduledTasks.
            return CreateTaskItemInternal(task, true);
        }

        public void UpdateTask(FBScheduledTask task)
        {
            // Items are matched by task Id; when none matches, nothing happens and the task is not
            // added.
            var item = Tasks.Where(x => x.Task.Id == task.Id).FirstOrDefault();
            if (item != null)
            {
                UpdateTaskItem(item);
            }
        }

        /// <summary>
        /// Copies task fields into the item's display properties; the item keeps copies, so this
        /// must run again after the task changes.
        /// </summary>
        public void UpdateTaskItem(ScheduledTaskItem item)
        {
            item.IsEnabled = item.Task.IsEnabled;
            item.Name = item.Task.Name;
            item.StartTime = item.Task.StartTime;
            item.EndTime = item.Task.EndTime;
            // For example, a task from 10:00 to 11:30 gets a Duration of 1:30.
            item.Duration = item.Task.EndTime - item.Task.StartTime;
            item.Repeat = item.Task.Repeat != FBScheduledTaskRepeat.None;
            item.StatusSorted = item.Task.Status == FBScheduledTaskStatus.Active ? 0 : 1;
            // Active tasks sort by StartTime, soonest first. Other tasks get a value built from
            // MaxValue minus StartTime, so a later StartTime yields fewer ticks and sorts earlier:
            // two failed tasks at 9:00 and 10:00 on one day list the 10:00 one first, newest
            // first.
            item.OrderTime = (item.Task.Status == FBScheduledTaskStatus.Active) ? item.StartTime : DateTime.FromFileTime((DateTime.MaxValue - item.StartTime).Ticks);

            // Sets the localized status text; only the Failed branch sets ErrorInfo.
            if (item.Task.Status == FBScheduledTaskStatus.Active)
            {
                item.Status = Properties.Resources.Active;
            }
            else if (item.Task.Status == FBScheduledTaskStatus.Completed)
            {
                item.Status = Properties.Resources.Completed;
            }
            else
            {
                item.Status = Properties.Resources.Failed;
                // Maps LastError to localized text; None or any value not listed gives an empty
                // string.
                switch (item.Task.LastError)
                {
                    case FBScheduledTaskError.FailedStartRecording:
                        item.ErrorInfo = Properties.Resources.FBScheduledTaskError_FailedStartRecording;
                        break;
                    case FBScheduledTaskError.InRecordState:
                        item.ErrorInfo = Properties.Resources.FBScheduledTaskError_InRecordState;
                        break;
                    case FBScheduledTaskError.RecordingAreaIncorrect:
                        item.ErrorInfo = Properties.Resources.FBScheduledTaskError_RecordingAreaIncorrect;
                        break;
                    case FBScheduledTaskError.SessionLocked:
                        item.ErrorInfo = Properties.Resources.FBScheduledTaskError_SessionLocked;
                        break;
                    case FBScheduledTaskError.TimePassedOnAppStart:
                        item.ErrorInfo = Properties.Resources.FBScheduledTaskError_TimePassedOnAppStart;
                        break;
                    case FBScheduledTaskError.UiInUse:
                        item.ErrorInfo = Properties.Resources.FBScheduledTaskError_UiInUse;
                        break;
                    case FBScheduledTaskError.TaskDisabled:
                        item.ErrorInfo = Properties.Resources.FBScheduledTaskError_TaskDisabled;
                        break;
                    default:
                        item.ErrorInfo = "";
                        break;
                }
            }
        }

        /// <summary>
        /// Fills the name and copies the current audio and recording-area settings; times and
        /// repeat keep their defaults, and the task is not added to Tasks until CreateTaskItem is
        /// called.
        /// </summary>
        public FBScheduledTask CreateNewTask()
        {
            return new FBScheduledTask()
            {
                Name = GetNextTaskName(Properties.Resources.Recording),
                AudioMicEnabled = app.recorderSettings.AudioMicEnabled,
                AudioPCEnabled = app.recorderSettings.AudioPCEnabled,
                RecordingAreaMode = app.recorderSettings.RecordingAreaMode,
                RecordingDisplay = app.recorderSettings.RecordingDisplay,
                RegionRect = app.recorderSettings.RegionRect,
            };
        }

        /// <summary>
        /// Removes the task from both the settings list and Tasks, then refreshes the count and
        /// warning text.
        /// </summary>
        public void DeleteTask(ScheduledTaskItem item)
        {
            app.recorderSettings.ScheduledTasks.Remove(item.Task);
            Tasks.Remove(item);
            UpdateActiveTasksCount();
            UpdateFirstActiveTask();
        }

        /// <summary>
        /// Strips trailing digits and spaces to get a base name, falls back to the Recording
        /// resource when nothing remains, and returns the base plus one more than the highest
        /// number in matching task names. For example, "Recording 3" with tasks "Recording 1" and
        /// "recording 7" gives "Recording 8"; "Meeting" with no matches gives "Meeting 1".
        /// </summary>
        public string GetNextTaskName(string name)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            while (name.Length > 0 && (Char.IsDigit(name[name.Length - 1]) || name[name.Length - 1] == ' '))
                name = name.Remove(name.Length - 1);
            if (String.IsNullOrWhiteSpace(name))
                name = Properties.Resources.Recording;

            // Matches the base, optional spaces and a required number, ignoring case, so a name
            // equal to the bare base does not count.
            var regex = new System.Text.RegularExpressions.Regex(@"^" + System.Text.RegularExpressions.Regex.Escape(name) + @"\s*(?<number>\d+)\s*$",
                System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A number too large for Int32 fails TryParse and counts as 0.
            var numbers = from item in Tasks
                          where regex.IsMatch(item.Name)
                          select Int32.TryParse(
                              regex.Match(item.Name).Groups["number"].Value,
                              out int res) ? res : 0;
            var number = 0;
            // Max throws on an empty sequence, so the count is checked first.
            if (numbers.Count() > 0)
                number = numbers.Max();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
            return name + " " + (number + 1).ToString();
        }

        /// <summary>
        /// Returns null when no task should start now.
        /// </summary>
        public FBScheduledTask GetNextTaskToRecord()
        {
            var task = CheckTasks(false);
            if (task == null)
                return null;
            return task.Task;
        }

        /// <summary>
        /// The order of checks sets priority: a locked session outranks a recording in progress,
        /// which outranks a modal loop or a custom dialog being shown.
        /// </summary>
        private FBScheduledTaskError GetAppStateForScheduler()
        {
            if (mainWindow.CurrentSessionState == SessionNotification.Lock)
                return FBScheduledTaskError.SessionLocked;
            if (mainWindow.IsRecording || mainWindow.startStopRecordingInProcess)
                return FBScheduledTaskError.InRecordState;
            if (ComponentDispatcher.IsThreadModal || BBCustomControlsNew.BBDialogBase.IsDialogShown)
                return FBScheduledTaskError.UiInUse;
            return FBScheduledTaskError.None;
        }

        /// <summary>
        /// Returns true when the current time lies in [StartTime, EndTime) and LastError is None.
        /// Otherwise, for a repeating task, it moves the window to the next occurrence, keeping its
        /// length, and tests again. Example: a Monday-only 09:00–10:00 task checked on Tuesday at
        /// 12:00 moves to next Monday 09:00–10:00 and returns false.
        /// </summary>
        private bool UpdateTaskTimeAndCheckIfStartNeeded(FBScheduledTask task)
        {
            var curDateTime = DateTime.Now;
            if (curDateTime >= task.StartTime && curDateTime < task.EndTime && task.LastError == FBScheduledTaskError.None)
                return true;
            if (task.Repeat != FBScheduledTaskRepeat.None)
            {
                var nextStart = GetNextRepeatStartDate(task);
                // EndTime is set first because the length is read from the old StartTime.
                task.EndTime = nextStart + (task.EndTime - task.StartTime);
                task.StartTime = nextStart;
                if (curDateTime >= task.StartTime && curDateTime < task.EndTime)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Regular check used after startup; not a first-load pass.
        /// </summary>
        public ScheduledTaskItem CheckTasks()
        {
            return CheckTasks(false);
        }

        /// <summary>
        /// Set while the scheduled-tasks dialog is being closed from inside CheckTasks, so any
        /// CheckTasks call made during that close returns null at once.
        /// </summary>
        private bool skipCheckTasks;
        private ScheduledTaskItem CheckTasks(bool onFirstLoad)
        {
            if (skipCheckTasks)
                return null;

            // With no Active tasks the method returns early, so the trimming of non-active tasks
            // below also runs only when at least one task is Active.
            if (Tasks.Where(x => x.Task.Status == FBScheduledTaskStatus.Active).Count() == 0)
                return null;

            ScheduledTaskItem foundTask = null;
            // Meaningful only once foundTask is set.
            DateTime firstStartTime = new DateTime();

            // The app state and desktop bounds are read once and shared by every task in this
            // pass.
            var appStateError = GetAppStateForScheduler();
            var desktopRect = mainWindow.GetDesktopRect();
            foreach (var item in Tasks.Where(x => x.Task.Status == FBScheduledTaskStatus.Active))
            {
                if (UpdateTaskTimeAndCheckIfStartNeeded(item.Task))
                {
                    // A disabled task in its window gets TaskDisabled; on first load an enabled
                    // one gets TimePassedOnAppStart. Either way LastError is no longer None, so
                    // the checks below skip it.
                    if (!item.Task.IsEnabled)
                    {
                        item.Task.LastError = FBScheduledTaskError.TaskDisabled;
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Set task '{0}' LastError to {1}", item.Name, item.Task.LastError);
                    }
                    else if (onFirstLoad)
                    {
                        item.Task.LastError = FBScheduledTaskError.TimePassedOnAppStart;
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Set task '{0}' LastError to {1} (onFirstLoad)", item.Name, item.Task.LastError);
                    }

                    // Only tasks without an error so far are checked further; the first condition
                    // that matches sets the error.
                    if (item.Task.LastError == FBScheduledTaskError.None)
                    {
                        if (appStateError != FBScheduledTaskError.None)
                        {
                            // When the only UI in use is the scheduled-tasks list dialog and no
                            // single-task dialog is open, that dialog is closed and the local
                            // appStateError is cleared, even if Close throws. The cleared value
                            // also applies to later tasks in this pass, but this item is not
                            // chosen now, since only the final else branch selects a task.
                            if (appStateError == FBScheduledTaskError.UiInUse && mainWindow.CurrentScheduledTasksDialog != null && mainWindow.CurrentScheduledTaskDialog == null)
                            {
                                BBLog.Info(MethodInfo.GetCurrentMethod(), "Scheduled tasks dialog is shown, close it");
                                // set skipCheckTasks to prevent call of CheckTasks, which will close ScheduledTaskDialog
                                skipCheckTasks = true;
                                try
                                {
                                    mainWindow.CurrentScheduledTasksDialog.Close();
                                }
                                catch { }
                                skipCheckTasks = false;
                                appStateError = FBScheduledTaskError.None;
                            }
                            // A remaining app-state error becomes the task's LastError; a one-off
                            // task then fails below.
                            item.Task.LastError = appStateError;
                            if (appStateError != FBScheduledTaskError.None)
                                BBLog.Info(MethodInfo.GetCurrentMethod(), "Set task '{0}' LastError to {1} (appStateError)", item.Name, item.Task.LastError);
                        }
                        else if (item.Task.RegionRect.Width * item.Task.RegionRect.Height > MainWindow.MaxRecordArea)
                        {
                            // Width times Height is compared with MainWindow.MaxRecordArea, the
                            // same test as IsTaskLargeArea.
                            item.Task.LastError = FBScheduledTaskError.RecordingAreaIncorrect;
                            BBLog.Info(MethodInfo.GetCurrentMethod(), "Set task '{0}' LastError to {1} (MaxRecordArea exeeded)",
                                item.Name, item.Task.LastError);
                        }
                        else if (item.Task.RegionRect.X < desktopRect.X
                            || item.Task.RegionRect.Y < desktopRect.Y
                            || item.Task.RegionRect.X + item.Task.RegionRect.Width > desktopRect.X + desktopRect.Width
                            || item.Task.RegionRect.Y + item.Task.RegionRect.Height > desktopRect.Y + desktopRect.Height)
                        {
                            // The region must lie fully inside the desktop rectangle: with a
                            // desktop of 1920 by 1080 at 0,0, a region at X 1800 that is 200 wide
                            // ends at 2000, which is beyond 1920, so it is rejected.
                            item.Task.LastError = FBScheduledTaskError.RecordingAreaIncorrect;
                            BBLog.Info(MethodInfo.GetCurrentMethod(), "Set task '{0}' LastError to {1} (desktop area exceeded)",
                                item.Name, item.Task.LastError);
                        }
                        else
                        {
                            // Keeps the startable task with the earliest StartTime; on a tie the
                            // one that comes first in Tasks wins.
                            if (foundTask == null || item.Task.StartTime < firstStartTime)
                            {
                                foundTask = item;
                                firstStartTime = item.Task.StartTime;
                            }
                        }
                    }
                }
                else
                {
                    // Outside its window: a start already in the past gets TimePassedOnAppStart,
                    // while a future start clears the error, which resets a repeating task once
                    // its next occurrence lies ahead.
                    if (item.Task.StartTime < DateTime.Now)
                    {
                        item.Task.LastError = FBScheduledTaskError.TimePassedOnAppStart;
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Set task '{0}' LastError to {1} (item.StartTime < DateTime.Now)", item.Name, item.Task.LastError);
                    }
                    else
                    {
                        item.Task.LastError = FBScheduledTaskError.None;
                    }
                }
                // Only one-off tasks become Failed; repeating tasks stay Active and carry
                // LastError until a later pass clears it.
                if (item.Task.Repeat == FBScheduledTaskRepeat.None && item.Task.LastError != FBScheduledTaskError.None)
                {
                    item.Task.Status = FBScheduledTaskStatus.Failed;
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Set task '{0}' status to {1}", item.Name, item.Task.Status);
                }
                // Refreshes the display, including times that may have moved to the next repeat.
                UpdateTaskItem(item);
            }


            //delete oldest non-active tasks if their count > MaxNonActiveTasks
            var nonActiveTasks = Tasks.Where(x => x.Task.Status != FBScheduledTaskStatus.Active).OrderBy(x => x.StartTime).ToArray();
            // The list is copied to an array first because DeleteTask changes Tasks. With 53
            // non-active tasks, the three with the earliest StartTime are removed, from the
            // settings list as well.
            for (int i = 0; i < nonActiveTasks.Length - MaxNonActiveTasks; i++)
            {
                DeleteTask(nonActiveTasks[i]);
            }
            // Null when no task can start now.
            return foundTask;
        }

        /// <summary>
        /// Results of ValidateTask; only the first failed check is reported.
        /// </summary>
        internal enum ValidateTaskResult
        {
            Success,
            IntersectsWithOtherTask,
            TimeInPast,
            IncorrectEndTime,
            IncorrectDuration,
            DurationExceeded
        }

        /// <summary>
        /// Checks run in a fixed order: a start time in the past (one-off tasks only), an end not
        /// after the start, a length above 24 hours plus 60 seconds, then overlap with other
        /// enabled Active tasks that have a different Id. otherTaskName is set only on overlap.
        /// Only the stored StartTime and EndTime are compared, not other repeat days.
        /// </summary>
        internal static ValidateTaskResult ValidateTask(FBUtils.FBScheduledTask task, List<FBUtils.FBScheduledTask> allTasks, out string otherTaskName)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            otherTaskName = null;
            ValidateTaskResult result = ValidateTaskResult.Success;

            //check StartTime
            if (task.Repeat == FBScheduledTaskRepeat.None && task.StartTime <= DateTime.Now)
            {
                result = ValidateTaskResult.TimeInPast;
            }
            else if (task.EndTime <= task.StartTime) //filter task time
            {
                // UseDuration decides which message applies: a zero duration or a wrong end time.
                if (task.UseDuration)
                    result = ValidateTaskResult.IncorrectDuration;
                else
                    result = ValidateTaskResult.IncorrectEndTime;
            }
            else if (task.EndTime - task.StartTime > TimeSpan.FromHours(24) + TimeSpan.FromSeconds(60))
            {
                //duration exceeded (duration must be less than 24 hours)
                result = ValidateTaskResult.DurationExceeded;
            }
            else
            {
                //check for intersections with enabled tasks
                foreach (var item in allTasks.Where(x => x.IsEnabled && x.Status == FBScheduledTaskStatus.Active && x.Id != task.Id))
                {
                    // Two windows overlap when the later start comes before the earlier end:
                    // 10:00–11:00 and 10:59–12:00 overlap, but 10:00–11:00 and 11:00–12:00 only
                    // touch and pass.
                    if (BBUtils.MaxDateTime(task.StartTime, item.StartTime) < BBUtils.MinDateTime(task.EndTime, item.EndTime))
                    {
                        result = ValidateTaskResult.IntersectsWithOtherTask;
                        otherTaskName = item.Name;
                        break;
                    }
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", result);
            return result;
        }

        /// <summary>
        /// Runs ValidateTask and shows an error dialog owned by owner for each failure; Success
        /// shows nothing, and the result is returned so the caller can stop saving.
        /// </summary>
        internal static ValidateTaskResult ValidateTaskWithUI(Window owner, FBUtils.FBScheduledTask task, List<FBUtils.FBScheduledTask> allTasks)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var valResult = ValidateTask(task, allTasks, out string otherTaskName);
            switch (valResult)
            {
                case ValidateTaskResult.TimeInPast:
                    BBCustomControlsNew.BBDialog.Show(Properties.Resources.Start_time_is_in_the_past, Properties.Resources.Scheduling_conflict,
                        BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Error, owner);
                    break;
                case ValidateTaskResult.IncorrectEndTime:
                    BBCustomControlsNew.BBDialog.Show(Properties.Resources.Start_Time_must_be_earlier_than_the_End_Time,
                        Properties.Resources.Scheduling_conflict, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Error, owner);
                    break;
                case ValidateTaskResult.IncorrectDuration:
                    BBCustomControlsNew.BBDialog.Show(Properties.Resources.Duration_is_zero,
                        Properties.Resources.Scheduling_conflict, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Error, owner);
                    break;
                case ValidateTaskResult.DurationExceeded:
                    BBCustomControlsNew.BBDialog.Show(Properties.Resources.Recording_duration_must_be_less_than_24_hours,
                        Properties.Resources.Scheduling_conflict, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Error, owner);
                    break;
                case ValidateTaskResult.IntersectsWithOtherTask:
                    BBCustomControlsNew.BBDialog.Show(string.Format(Properties.Resources.This_scheduled_event_overlaps_p, otherTaskName),
                        Properties.Resources.Scheduling_conflict, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Error, owner);
                    break;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", valResult);
            return valResult;
        }

        /// <summary>
        /// Joins the date part of date with the time of day of time, cut down to whole seconds or
        /// whole minutes; a time of 14:35:47.8 gives 14:35:47 with keepSeconds and 14:35:00
        /// without.
        /// </summary>
        internal static DateTime CombineDateTime(DateTime date, DateTime time, bool keepSeconds)
        {
            return date.Date
                + (keepSeconds ? TimeSpan.FromSeconds(Math.Floor(time.TimeOfDay.TotalSeconds)) : TimeSpan.FromMinutes(Math.Floor(time.TimeOfDay.TotalMinutes)));
        }

        /// <summary>
        /// True when the flag for the weekday of time is set in repeat; None is always false.
        /// </summary>
        private bool IsTimeInRepeat(DateTime time, FBScheduledTaskRepeat repeat)
        {
            if (repeat == FBScheduledTaskRepeat.None)
                return false;
            switch (time.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    return repeat.HasFlag(FBScheduledTaskRepeat.MON);
                case DayOfWeek.Tuesday:
                    return repeat.HasFlag(FBScheduledTaskRepeat.TUE);
                case DayOfWeek.Wednesday:
                    return repeat.HasFlag(FBScheduledTaskRepeat.WED);
                case DayOfWeek.Thursday:
                    return repeat.HasFlag(FBScheduledTaskRepeat.THU);
                case DayOfWeek.Friday:
                    return repeat.HasFlag(FBScheduledTaskRepeat.FRI);
                case DayOfWeek.Saturday:
                    return repeat.HasFlag(FBScheduledTaskRepeat.SAT);
                case DayOfWeek.Sunday:
                    return repeat.HasFlag(FBScheduledTaskRepeat.SUN);
                default:
                    return false;
            }
        }

        /// <summary>
        /// One-off tasks and starts still in the future are returned unchanged. Otherwise it takes
        /// today at the task's hour and minute (seconds dropped), moves to tomorrow if that has
        /// passed, then steps one day at a time until the weekday is in Repeat.
        /// </summary>
        private DateTime GetNextRepeatStartDate(FBUtils.FBScheduledTask task)
        {
            if (task.Repeat == FBScheduledTaskRepeat.None || task.StartTime >= DateTime.Now)
                return task.StartTime;
            var nextStart = CombineDateTime(DateTime.Now, task.StartTime, false);
            if (nextStart < DateTime.Now)
                nextStart = nextStart.AddDays(1);
            while (!IsTimeInRepeat(nextStart, task.Repeat))
            {
                nextStart = nextStart.AddDays(1);
            }
            return nextStart;
        }

        /// <summary>
        /// Same area test as the MaxRecordArea check in CheckTasks.
        /// </summary>
        private bool IsTaskLargeArea(FBUtils.FBScheduledTask task)
        {
            return task.RegionRect.Width * task.RegionRect.Height > MainWindow.MaxRecordArea;
        }
    }
}
