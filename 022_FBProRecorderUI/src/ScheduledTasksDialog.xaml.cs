/*
 * Shows the scheduled recording tasks in a list and lets the user add, edit, enable or delete them
 * through the main window's Scheduler, which fills the list when the dialog is built and receives
 * each created, updated or deleted task. Adding and editing both go through ShowScheduledTask.
 * With a limited license it shows an upgrade prompt; otherwise it hides this dialog and opens a
 * modeless ScheduledTaskDialog for the task. While that editor is open it is held in
 * scheduledTaskDialog and exposed by two public properties. When it closes, this dialog shows
 * again, and an OK result adds or updates the task.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BBLogLibraryCore;
using System.Reflection;
using FBUtils;
using System.IO;

namespace FBProRecorderUI
{
    /// <summary>
    /// Interaction logic for ScheduledTasksDialog.xaml
    /// </summary>
    public partial class ScheduledTasksDialog : BBCustomControlsNew.BBDialogBase
    {
        /// <summary>
        /// Holds the open task editor, or null when none is open; it is set in ShowScheduledTask
        /// and cleared in the editor's Closed handler.
        /// </summary>
        private ScheduledTaskDialog scheduledTaskDialog = null;
        /// <summary>
        /// Non-null only while the upgrade prompt is shown modally, so OnClosing can dismiss it.
        /// </summary>
        private BBCustomControlsNew.BBDialog upgradeDialog;

        /// <summary>
        /// Resolved on each access; if the application's main window is not a MainWindow this is
        /// null, and MainParams and Scheduler would throw.
        /// </summary>
        MainWindow mainWindow
        {
            get
            {
                return (Application.Current.MainWindow as MainWindow);
            }
        }

        public FBProRecorderUI.Data.MainParams MainParams
        {
            get
            {
                return mainWindow.MainParams;
            }
        }

        public Scheduler Scheduler
        {
            get
            {
                return mainWindow.Scheduler;
            }
        }

        App app = (App)Application.Current;

        public ScheduledTasksDialog(Window owner)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            InitializeComponent();

            Owner = owner;

            BaseOptions.Topmost = true;
            BaseOptions.KeepShowInTaskbar = true;

            // Fills lvTasks from the scheduler; this must follow InitializeComponent, which
            // creates lvTasks.
            this.Scheduler.UpdateItemCollection(lvTasks.Items);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose.Click += (s, e) => { Close(); };
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (upgradeDialog != null)
            {
                // Setting DialogResult closes the modal prompt, so the ShowDialog call in
                // ShowScheduledTask returns.
                upgradeDialog.DialogResult = false;
            }
            base.OnClosing(e);
        }
        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        private void btnAddTask_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            FBScheduledTask task = Scheduler.CreateNewTask();

            ShowScheduledTask(task, true);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void tbEnabled_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The toggle sits inside a list row whose DataContext is that row's ScheduledTaskItem.
            ScheduledTaskItem item = (sender as FrameworkElement).DataContext as ScheduledTaskItem;
            if ((sender as ToggleButton).IsChecked == true)
            {
                // Validation runs only when switching a task on; it checks the task against the
                // scheduled tasks in the app settings and is given this window for any UI it
                // shows.
                if (FBProRecorderUI.Scheduler.ValidateTaskWithUI(this, item.Task, app.recorderSettings.ScheduledTasks) 
                    == FBProRecorderUI.Scheduler.ValidateTaskResult.Success
                    )
                {
                    item.Task.IsEnabled = (sender as ToggleButton).IsChecked == true;
                }
                else
                {
                    // On failed validation both the task and the row item are set to false; the
                    // success branch sets only the task.
                    item.Task.IsEnabled = item.IsEnabled = false;
                }
            }
            else
                item.Task.IsEnabled = item.IsEnabled = false;
            
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public FBScheduledTask CurrentScheduledTaskEdit
        {
            get
            {
                // Null when no editor is open.
                return scheduledTaskDialog?.Task;
            }
        }

        public ScheduledTaskDialog CurrentScheduledTaskDialog
        {
            get
            {
                return scheduledTaskDialog;
            }
        }

        private void ShowScheduledTask(FBScheduledTask task, bool isNew)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // With a limited license no editor opens; the upgrade prompt is shown instead and the
            // method returns.
            if (FBCommon.IsLicenseLimitedFor(FBCommon.FBLimitation.ScheduleRecording))
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Limited license");
                upgradeDialog = BBCustomControlsNew.BBDialog.Create(new BBCustomControlsNew.BBDialogOptions
                {
                    Owner = this,
                    Icon = BBCustomControlsNew.BBMessageBoxIcon.Question,
                    Caption = FBProRecorderUI.Properties.Resources.Upgrade_for_scheduled_recordings,
                    Text = FBProRecorderUI.Properties.Resources.You_need_to_upgrade_to_make_scheduled_recordings,
                    MaxTextWidth = 400,
                    Buttons = BBCustomControlsNew.BBMessageBoxButtons.OK,
                    Button1Name = FBProRecorderUI.Properties.Resources.Upgrade,
                    Button1CustomStyle = app.Resources["FBDialogBtnUpgrade"] as Style,
                    Button2Name = FBProRecorderUI.Properties.Resources.Close,
                });
                // Pressing the Upgrade (OK) button opens the upgrade link and sets cancelAction,
                // so that button's action is cancelled; the Close button proceeds normally.
                upgradeDialog.BeforeActionEvent += (BBCustomControlsNew.BBDialogResult kind, out bool cancelAction) =>
                {
                    cancelAction = false;
                    if (kind == BBCustomControlsNew.BBDialogResult.OK)
                    {
                        FBCommon.GoToUpgradeLink("fbex7scheduledtask");
                        cancelAction = true;
                    }
                };
                upgradeDialog.ShowDialog();
                // Cleared once ShowDialog returns, so OnClosing does not touch a prompt that is
                // already closed.
                upgradeDialog = null;

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
                return;
            }

            // This list is hidden and the main window's regionFrame is shown while the editor is
            // open.
            Visibility = Visibility.Hidden;
            mainWindow.regionFrame.SetVisible(true);

            scheduledTaskDialog = new ScheduledTaskDialog(this, task, isNew);
            scheduledTaskDialog.Closing += (snd, evt) => 
            {
                // The first Closing call arrives while this dialog is hidden, so it is cancelled.
                // The handler hides the region frame again, shows this dialog and queues a second
                // Close. On that second call Visibility is Visible, so the close goes ahead.
                if (Visibility != Visibility.Visible)
                {
                    evt.Cancel = true;
                    mainWindow.regionFrame.SetVisible(false);
                    Visibility = Visibility.Visible;
                    Dispatcher.BeginInvoke(new Action(() => { scheduledTaskDialog.Close(); }));
                }
            };
            scheduledTaskDialog.Closed += (snd, evt) => 
            {
                // Only an OK result commits: a new task becomes a list item through
                // CreateTaskItem, and an existing one goes to UpdateTask. Otherwise nothing is
                // saved, so a task from CreateNewTask that was cancelled is never added.
                if (scheduledTaskDialog.IsDialogResultOk)
                {
                    if (isNew)
                    {
                        Scheduler.CreateTaskItem(task);
                    }
                    else
                    {
                        Scheduler.UpdateTask(task);
                    }
                }
                scheduledTaskDialog = null;
            };
            // Show is modeless, so this method returns while the editor is still open.
            scheduledTaskDialog.Show();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            ScheduledTaskItem item = (sender as FrameworkElement).DataContext as ScheduledTaskItem;

            ShowScheduledTask(item.Task, false);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            ScheduledTaskItem item = (sender as FrameworkElement).DataContext as ScheduledTaskItem;
            // A task whose status is not Active is deleted without asking; an Active task is
            // deleted only if the user presses OK in the confirmation box.
            if (item.Task.Status != FBScheduledTaskStatus.Active || BBCustomControlsNew.BBDialog.Show(FBProRecorderUI.Properties.Resources.Delete_the_task_q, Title, BBCustomControlsNew.BBMessageBoxButtons.OKCancel,
                    BBCustomControlsNew.BBMessageBoxIcon.Question, this) == BBCustomControlsNew.BBDialogResult.OK)
            {
                Scheduler.DeleteTask(item);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
