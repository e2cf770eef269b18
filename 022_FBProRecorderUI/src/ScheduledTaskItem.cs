/*
 * A bindable model for one row in the scheduled-task list, with change notification supplied by
 * `SetProperty` from `BBModelBase`. Setting `IsEnabled` or `Status` to a new value makes the
 * owning scheduler recount its active tasks and recompute its first active task, and setting
 * `StartTime` recomputes only the first active task. The other properties just store the value and
 * raise notification. `Task` holds the underlying `FBScheduledTask` and raises no notification
 * when it is replaced.
 */
using PrideVex;
using System;
using System.Threading.Tasks;

namespace FBProRecorderUI
{
    public class ScheduledTaskItem : BBModelBase
    {
        /// <summary>
        /// Set once by the constructor and not checked for null; the IsEnabled, StartTime and
        /// Status setters call into it, so a null scheduler makes them throw.
        /// </summary>
        private Scheduler scheduler;

        private bool menuOpened;
        private bool isEnabled;
        private string name;
        private DateTime startTime;
        private DateTime endTime;
        private DateTime orderTime;
        private TimeSpan duration;
        private bool repeat;
        private string status;
        private string errorInfo;
        private int statusSorted;

        public ScheduledTaskItem(Scheduler scheduler)
        {
            this.scheduler = scheduler;
        }

        /// <summary>
        /// Pure UI state, with no effect on the scheduler.
        /// </summary>
        public bool MenuOpened
        {
            get
            {
                return this.menuOpened;
            }
            set
            {
                this.SetProperty(ref this.menuOpened, value);
            }
        }
       
        public bool IsEnabled
        {
            get
            {
                return this.isEnabled;
            }
            set
            {
                // The scheduler is updated only when SetProperty returns true, so assigning the
                // same value again triggers no recount.
                if (this.SetProperty(ref this.isEnabled, value))
                {
                    scheduler.UpdateActiveTasksCount();
                    scheduler.UpdateFirstActiveTask();
                }
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.SetProperty(ref this.name, value);
            }
        }
        public DateTime StartTime
        {
            get
            {
                return this.startTime;
            }
            set
            {
                // Start time affects which task comes first, not how many tasks are active, so
                // only the first-task update runs.
                if (this.SetProperty(ref this.startTime, value))
                {
                    scheduler.UpdateFirstActiveTask();
                }
            }
        }
        /// <summary>
        /// Unlike StartTime, changing EndTime does not notify the scheduler.
        /// </summary>
        public DateTime EndTime
        {
            get
            {
                return this.endTime;
            }
            set
            {
                this.SetProperty(ref this.endTime, value);
            }
        }
        public DateTime OrderTime
        {
            get
            {
                return this.orderTime;
            }
            set
            {
                this.SetProperty(ref this.orderTime, value);
            }
        }
        public TimeSpan Duration
        {
            get
            {
                return this.duration;
            }
            set
            {
                this.SetProperty(ref this.duration, value);
            }
        }
        public bool Repeat
        {
            get
            {
                return this.repeat;
            }
            set
            {
                this.SetProperty(ref this.repeat, value);
            }
        }
        public string Status
        {
            get
            {
                return this.status;
            }
            set
            {
                // Status changes can move a task into or out of the active set, so both scheduler
                // updates run, in the same order as for IsEnabled.
                if (this.SetProperty(ref this.status, value))
                {
                    scheduler.UpdateActiveTasksCount();
                    scheduler.UpdateFirstActiveTask();
                }
            }
        }
        public string ErrorInfo
        {
            get
            {
                return this.errorInfo;
            }
            set
            {
                this.SetProperty(ref this.errorInfo, value);
            }
        }
        /// <summary>
        /// This value is set independently of Status; nothing in this class derives it from the
        /// status text.
        /// </summary>
        public int StatusSorted
        {
            get
            {
                return this.statusSorted;
            }
            set
            {
                this.SetProperty(ref this.statusSorted, value);
            }
        }

        /// <summary>
        /// A plain auto-property with no change notification, so bindings are not told when the
        /// task object is replaced.
        /// </summary>
        public FBUtils.FBScheduledTask Task
        {
            get;
            set;
        }


    }
}
