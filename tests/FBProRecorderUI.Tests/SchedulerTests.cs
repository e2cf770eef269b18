/*
 * Tests the recording scheduler's validation rules and its roll-over step. ValidateTask is static:
 * it takes the task together with a list that also holds that task, and it returns a result code
 * and the name of any clashing task. The roll-over step is private, so it is invoked through
 * reflection on an instance made without running a constructor. That step may move a repeating
 * task's start and end forward, and it returns whether recording should start now. All times are
 * built from DateTime.Now, so each schedule is relative to the moment the test runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using FBProRecorderUI;
using FBUtils;
using Xunit;

namespace FBProRecorderUI.Tests
{
    /// <summary>
    /// The scheduler's task rules. Its constructor and CheckTasks read the running app and main
    /// window (WPF), so the roll-over step is called on a scheduler made without its constructor.
    /// </summary>
    public class SchedulerTests
    {
        /// <summary>
        /// Every task starts enabled and active, with its end equal to start plus length, so each
        /// test controls duration through one value.
        /// </summary>
        private static FBScheduledTask Task(DateTime start, TimeSpan length, string name = "Recording 1")
        {
            return new FBScheduledTask { Name = name, IsEnabled = true, StartTime = start, EndTime = start + length, Status = FBScheduledTaskStatus.Active };
        }

        /// <summary>
        /// The checked task is placed in the list it is validated against; a successful check in
        /// that setup shows a task is never counted as overlapping itself.
        /// </summary>
        private static Scheduler.ValidateTaskResult Validate(FBScheduledTask task, params FBScheduledTask[] others)
        {
            var all = new List<FBScheduledTask>(others) { task };
            return Scheduler.ValidateTask(task, all, out string _);
        }

        private static bool StartNeeded(FBScheduledTask task)
        {
            // GetUninitializedObject skips the constructor, so this works only while the roll-over
            // step needs no state that the constructor would set.
            var scheduler = (Scheduler)FormatterServices.GetUninitializedObject(typeof(Scheduler));
            // The lookup is by name, so renaming the method makes GetMethod return null and the
            // Invoke below throw.
            var method = typeof(Scheduler).GetMethod("UpdateTaskTimeAndCheckIfStartNeeded", BindingFlags.Instance | BindingFlags.NonPublic);
            return (bool)method.Invoke(scheduler, new object[] { task });
        }

        [Fact]
        public void FutureTaskWithNoOverlapIsValid()
        {
            var task = Task(DateTime.Now.AddHours(1), TimeSpan.FromMinutes(30));
            Assert.Equal(Scheduler.ValidateTaskResult.Success, Scheduler.ValidateTask(task, new List<FBScheduledTask> { task }, out string other));
            Assert.Null(other);
        }

        [Fact]
        public void OneTimeTaskInThePastIsRefused()
        {
            Assert.Equal(Scheduler.ValidateTaskResult.TimeInPast, Validate(Task(DateTime.Now.AddMinutes(-5), TimeSpan.FromHours(1))));
        }

        [Fact]
        public void RepeatingTaskStartedInThePastIsAccepted()
        {
            var task = Task(DateTime.Now.AddDays(-3), TimeSpan.FromHours(1));
            task.Repeat = FBScheduledTaskRepeat.MON | FBScheduledTaskRepeat.FRI;
            Assert.Equal(Scheduler.ValidateTaskResult.Success, Validate(task));
        }

        [Fact]
        public void ZeroLengthIsRefusedAsEndTimeOrDuration()
        {
            // The same zero length gives IncorrectEndTime by default and IncorrectDuration with
            // UseDuration set, so that flag decides which field is reported.
            var task = Task(DateTime.Now.AddHours(1), TimeSpan.Zero);
            Assert.Equal(Scheduler.ValidateTaskResult.IncorrectEndTime, Validate(task));
            task.UseDuration = true;
            Assert.Equal(Scheduler.ValidateTaskResult.IncorrectDuration, Validate(task));
        }

        [Fact]
        public void OverTwentyFourHoursIsRefused()
        {
            var start = DateTime.Now.AddHours(1);
            // Exactly 24 hours is accepted, while 24 hours and 2 minutes exceed the limit.
            Assert.Equal(Scheduler.ValidateTaskResult.Success, Validate(Task(start, TimeSpan.FromHours(24))));
            Assert.Equal(Scheduler.ValidateTaskResult.DurationExceeded, Validate(Task(start, TimeSpan.FromHours(24) + TimeSpan.FromMinutes(2))));
        }

        [Fact]
        public void OverlapWithAnEnabledActiveTaskIsRefusedAndNamed()
        {
            var start = DateTime.Now.AddHours(1);
            // other starts 20 minutes into the task's 30-minute window, so the two share 10
            // minutes and the clash is reported by other's name.
            var other = Task(start.AddMinutes(20), TimeSpan.FromHours(1), "Morning call");
            var task = Task(start, TimeSpan.FromMinutes(30));
            Assert.Equal(Scheduler.ValidateTaskResult.IntersectsWithOtherTask,
                Scheduler.ValidateTask(task, new List<FBScheduledTask> { other, task }, out string otherName));
            Assert.Equal("Morning call", otherName);
        }

        [Fact]
        public void TouchingOrDisabledTasksDoNotOverlap()
        {
            var start = DateTime.Now.AddHours(1);
            var task = Task(start, TimeSpan.FromMinutes(30));
            // Next starts at the task's exact end, so touching ends do not count as overlap; a
            // disabled task in the same slot is ignored.
            Assert.Equal(Scheduler.ValidateTaskResult.Success, Validate(task, Task(start.AddMinutes(30), TimeSpan.FromHours(1), "Next")));
            var disabled = Task(start, TimeSpan.FromHours(1), "Off");
            disabled.IsEnabled = false;
            Assert.Equal(Scheduler.ValidateTaskResult.Success, Validate(task, disabled));
        }

        [Fact]
        public void TaskInsideItsWindowIsDueUnlessItFailedBefore()
        {
            // Started a minute ago with ten minutes to run, the task is inside its window; once
            // LastError is set, it is not due again.
            var task = Task(DateTime.Now.AddMinutes(-1), TimeSpan.FromMinutes(10));
            Assert.True(StartNeeded(task));
            task.LastError = FBScheduledTaskError.UiInUse;
            Assert.False(StartNeeded(task));
        }

        [Fact]
        public void PassedOneTimeTaskIsNotDueAndKeepsItsTime()
        {
            var start = DateTime.Now.AddHours(-2);
            var task = Task(start, TimeSpan.FromHours(1));
            Assert.False(StartNeeded(task));
            Assert.Equal(start, task.StartTime);
        }

        [Fact]
        public void PassedRepeatingTaskRollsOverToItsNextDayKeepingItsLength()
        {
            // Every day of the week, yesterday at a time one hour from now: the next run is today.
            var start = DateTime.Now.Date.AddDays(-1) + TimeSpan.FromMinutes(Math.Floor(DateTime.Now.AddHours(1).TimeOfDay.TotalMinutes));
            var task = Task(start, TimeSpan.FromMinutes(45));
            task.Repeat = FBScheduledTaskRepeat.MON | FBScheduledTaskRepeat.TUE | FBScheduledTaskRepeat.WED | FBScheduledTaskRepeat.THU
                | FBScheduledTaskRepeat.FRI | FBScheduledTaskRepeat.SAT | FBScheduledTaskRepeat.SUN;
            // The expected run is today at that time, or tomorrow if it has passed, which happens
            // when one hour ahead wrapped past midnight.
            var expected = DateTime.Now.Date + start.TimeOfDay;
            if (expected < DateTime.Now)
                expected = expected.AddDays(1);
            Assert.False(StartNeeded(task));
            Assert.Equal(expected, task.StartTime);
            // The end moves with the start, so the length stays 45 minutes.
            Assert.Equal(TimeSpan.FromMinutes(45), task.EndTime - task.StartTime);
        }

        [Fact]
        public void RepeatingTaskRollsOverOnlyToItsWeekdays()
        {
            var yesterday = DateTime.Now.Date.AddDays(-1).AddHours(3);
            var task = Task(yesterday, TimeSpan.FromMinutes(30));
            // The only repeat day is the weekday of yesterday, so the next run is six days after today.
            task.Repeat = (FBScheduledTaskRepeat)(1 << (((int)yesterday.DayOfWeek + 6) % 7));
            StartNeeded(task);
            Assert.Equal(yesterday.AddDays(7), task.StartTime);
            Assert.Equal(yesterday.DayOfWeek, task.StartTime.DayOfWeek);
        }
    }
}
