/*
 * Shows a WPF dialog that creates or edits a scheduled recording, working on a clone of the
 * caller's task so the original changes only after validation. On OK, GetTaskSettings copies the
 * form into the clone, Scheduler.ValidateTaskWithUI checks it against the app's existing scheduled
 * tasks, and on success the same form values go into the original. While the dialog is open it
 * takes the main window's region frame SelectionChanged event, so dragging the frame updates the
 * task's region, display and area mode. On close it hands the event back, restores the main
 * window's area and restarts the webcam preview if video capture is on.
 */
using PrideVex;
using FBUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;
using FBRecorderCore;
using BBLogLibraryCore;
using MaterialDesignThemes.Wpf;
using NorvoFenNew;
using BBCustomControlsNew;

namespace FBProRecorderUI
{
	/// <summary>
	/// Interaction logic for ScheduledTaskDialog.xaml
	/// </summary>
	public partial class ScheduledTaskDialog:BBDialogBase
	{
		App app=(App)App.Current;
		/// <summary>
		/// Resolved on every access, so it is null whenever the application's main window is not a
		/// MainWindow.
		/// </summary>
		MainWindow mainWindow => Application.Current.MainWindow as MainWindow;

		RegionFrame regionFrame=>mainWindow.regionFrame;

		/// <summary>
		/// The caller's task object, written only by SaveTask after validation succeeds; all
		/// interim edits go to Task.
		/// </summary>
		FBUtils.FBScheduledTask origTask;
		public FBUtils.FBScheduledTask Task
			{ get; private set; }


		/// <summary>
		/// Mirrors Task.RecordingAreaMode each time UpdateScreenTitle runs; GetTaskSettings copies
		/// it back into the task it fills.
		/// </summary>
		private FBRecordingAreaMode selectedRecordingAreaMode = FBRecordingAreaMode.CustomSize;

		public bool IsDialogResultOk 
			{ get; private set; }

		/// <summary>
		/// Re-entry guard for Calendar_SelectedDatesChanged, whose own SelectedDate assignment
		/// raises the event again.
		/// </summary>
		private bool bHoldOnUpdate=false;


		public ScheduledTaskDialog(Window owner, FBScheduledTask task, bool isNew)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			InitializeComponent();

			Owner = owner;
			BaseOptions.Topmost=true;
			BaseOptions.KeepShowInTaskbar=true;


			origTask=task;
			// Working copy, so closing without OK leaves the caller's task untouched.
			Task=task.Clone() as FBScheduledTask;

			if (isNew)
			{
				Title=FBProRecorderUI.Properties.Resources.Schedule_new_recording;
				btnOk.Content=FBProRecorderUI.Properties.Resources.Add_schedule;
			}


			// Detaches the main window from frame selection changes while this dialog owns them;
			// BBDialogBase_Closed reverses this swap.
			regionFrame.SelectionChanged -= mainWindow.RegionFrame_SelectionChanged;
			regionFrame.SelectionChanged+=RegionFrame_SelectionChanged;
			regionFrame.StopWebcamPreview(false,false,false);

			// SetupUI runs first because LoadTask reads the tbMic and tbPC IsEnabled values that
			// SetupUI copies from the main window.
			SetupUI();
			LoadTask();

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public override void OnApplyTemplate()
			{
			base.OnApplyTemplate();
			// btnClose is wired only after the base template has been applied.
			btnClose.Click+= (sender,e)=> {Close();};
			}

		private void BBDialogBase_Closed(object sender, System.EventArgs e)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			regionFrame.SelectionChanged-=RegionFrame_SelectionChanged;
			regionFrame.SelectionChanged+=mainWindow.RegionFrame_SelectionChanged;

			// Moves the frame back to the main window's own recording area, since LoadTask and any
			// dragging here changed it.
			regionFrame.SetSelectionRect(mainWindow.GetRecordingAreaRect());
			if (app.recorderSettings.VideoCaptureEnabled)
			{
				regionFrame.StartWebcamPreview();
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		void SetupUI()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			if (Thread.CurrentThread.CurrentUICulture.Is24HourTime())
			{
				clcStartTime.Is24Hours=true;
				clcEndTime.Is24Hours=true;
			}

			clcStartTime.AddHandler(Clock.ClockChoiceMadeEvent, new ClockChoiceMadeEventHandler(ClockChoiceMadeHandler));
			clcEndTime.AddHandler(Clock.ClockChoiceMadeEvent, new ClockChoiceMadeEventHandler(ClockChoiceMadeHandler));

			tbMic.IsEnabled=mainWindow.tbAudioMicEnabled.IsEnabled;
			tbPC.IsEnabled=mainWindow.tbAudioPCEnabled.IsEnabled;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		
		private void ClockChoiceMadeHandler(object sender, ClockChoiceMadeEventArgs clockChoiceMadeEventArgs)
		{
            // The popup stays open after the hour is picked and closes only once the minutes are
            // chosen.
            if (clockChoiceMadeEventArgs.Mode==ClockDisplayMode.Minutes)
			{
				(sender==clcStartTime ? pbStartTime : pbEndTime).IsPopupOpen = false;
			}
        }

		void LoadTask()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			edtName.Text=Task.Name;
			calStartDate.SelectedDate=Task.StartTime;
			clcStartTime.Time=Task.StartTime;

			calEndDate.SelectedDate=Task.EndTime;
			clcEndTime.Time=Task.EndTime;

			rbDuration.IsChecked=Task.UseDuration;
			rbStopTime.IsChecked=!Task.UseDuration;

			// The span is split into its TimeSpan components, e.g. start 09:00:00, end 10:30:15
			// gives 1, 30, 15.
			var duration=Task.EndTime-Task.StartTime;
			udDurationH.Value=duration.Hours;
			udDurationM.Value=duration.Minutes;
			udDurationS.Value=duration.Seconds;

			cbRepeatMon.IsChecked=Task.Repeat.HasFlag(FBUtils.FBScheduledTaskRepeat.MON);
			cbRepeatTue.IsChecked=Task.Repeat.HasFlag(FBUtils.FBScheduledTaskRepeat.TUE);
			cbRepeatWed.IsChecked=Task.Repeat.HasFlag(FBUtils.FBScheduledTaskRepeat.WED);
			cbRepeatThu.IsChecked=Task.Repeat.HasFlag(FBUtils.FBScheduledTaskRepeat.THU);
			cbRepeatFri.IsChecked=Task.Repeat.HasFlag(FBUtils.FBScheduledTaskRepeat.FRI);
			cbRepeatSat.IsChecked=Task.Repeat.HasFlag(FBUtils.FBScheduledTaskRepeat.SAT);
			cbRepeatSun.IsChecked=Task.Repeat.HasFlag(FBUtils.FBScheduledTaskRepeat.SUN);

			UpdateRepeatLabel();

			UpdateScreenTitle();

			// A source disabled in the main window always loads unchecked, whatever the task
			// stores.
			tbMic.IsChecked=tbMic.IsEnabled&&Task.AudioMicEnabled;
			tbPC.IsChecked=tbPC.IsEnabled&&Task.AudioPCEnabled;

			// The combo box index is the FinishAction enum value, so item order must follow the
			// enum order.
			cbxWhenCompleted.SelectedIndex= (int) Task.FinishAction;

			// The frame shows the area stored in the task; later drags reach Task through
			// RegionFrame_SelectionChanged.
			regionFrame.SetSelectionRect(mainWindow.GetRecordingAreaRectInternal(Task.RecordingAreaMode, Task.RecordingDisplay, Task.RegionRect));

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Fills the given task from the form; the .Value calls throw if a date, radio state or
		/// up-down value is null.
		/// </summary>
		private void GetTaskSettings(FBScheduledTask _task)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			_task.Name=edtName.Text;
			_task.StartTime=Scheduler.CombineDateTime(calStartDate.SelectedDate.Value, clcStartTime.Time, false);

			_task.UseDuration=rbDuration.IsChecked.Value;

			if (_task.UseDuration)
			{
				// e.g. start 10:00:00 with 1 h 30 m 15 s gives an end of 11:30:15.
				_task.EndTime=_task.StartTime.AddHours(udDurationH.Value.Value).AddMinutes(udDurationM.Value.Value).AddSeconds(udDurationS.Value.Value);
			}
			else
			{
				_task.EndTime=Scheduler.CombineDateTime(calEndDate.SelectedDate.Value, clcEndTime.Time, false);
			}

			// Rebuilt from zero so unchecked days are cleared rather than kept from the old value.
			_task.Repeat=0;
			if (cbRepeatMon.IsChecked==true) _task.Repeat|=FBScheduledTaskRepeat.MON;
			if (cbRepeatTue.IsChecked==true) _task.Repeat|=FBScheduledTaskRepeat.TUE;
			if (cbRepeatWed.IsChecked==true) _task.Repeat|=FBScheduledTaskRepeat.WED;
			if (cbRepeatThu.IsChecked==true) _task.Repeat|=FBScheduledTaskRepeat.THU;
			if (cbRepeatFri.IsChecked==true) _task.Repeat|=FBScheduledTaskRepeat.FRI;
			if (cbRepeatSat.IsChecked==true) _task.Repeat|=FBScheduledTaskRepeat.SAT;
			if (cbRepeatSun.IsChecked==true) _task.Repeat|=FBScheduledTaskRepeat.SUN;


			_task.RecordingAreaMode=selectedRecordingAreaMode;

			_task.AudioMicEnabled=tbMic.IsChecked.Value;
			_task.AudioPCEnabled=tbPC.IsChecked.Value;
			_task.FinishAction=(FBScheduledTaskEnd)cbxWhenCompleted.SelectedIndex;

			// Region and display are never on the form; they reach Task only through frame
			// selection and menu clicks, so the original takes them from the clone.
			if (_task!=Task)
			{
				_task.RecordingDisplay=Task.RecordingDisplay;
				_task.RegionRect=Task.RegionRect;
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		bool SaveTask()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			GetTaskSettings(Task);
			// On failure origTask stays unchanged and btnOk_Click keeps the dialog open, while
			// Task keeps the rejected values.
			var result=Scheduler.ValidateTaskWithUI(this, Task, app.recorderSettings.ScheduledTasks);
			if (result==Scheduler.ValidateTaskResult.Success)
			{
				GetTaskSettings(origTask);
			}
			
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result {0}", result==Scheduler.ValidateTaskResult.Success);
			return result==Scheduler.ValidateTaskResult.Success;
		}


		private void cbRepeat_Click(object sender, RoutedEventArgs e)
		{
			UpdateRepeatLabel();
		}

		void UpdateRepeatLabel()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			var l=new List<string>();
			// Joins the Content text of each checked box in icRepeat's item order, e.g. "Mon,
			// Fri".
			foreach (var cb in icRepeat.Items) if ((cb as CheckBox).IsChecked==true) l.Add((cb as CheckBox).Content as string);
			if (l.Count>0)
			{
				lblRepeat.Text=String.Join(", ", l);
			}
			else
			{
				lblRepeat.Text=FBProRecorderUI.Properties.Resources.No_repeat;
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			if (SaveTask())
			{
				IsDialogResultOk = true;
				Close();
			}
			
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void RegionFrame_SelectionChanged(object sender, RegionFrame.SelectionChangedEventArgs e)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, newRect: {0}", e.NewRect);

			// Records the new rectangle first; display name and mode below are derived from it.
			Task.RegionRect=e.NewRect;

			// A display matches only when the rectangle equals its bounds exactly; otherwise
			// RecordingDisplay becomes null.
			var display=mainWindow.displayAdaptersList.Where(x => 
				x.Left==e.NewRect.X&&
				x.Top==e.NewRect.Y&&
				x.Width==e.NewRect.Width&&
				x.Height==e.NewRect.Height).FirstOrDefault();
			Task.RecordingDisplay=display?.sName;

			Task.RecordingAreaMode=e.Mode;
			// A rectangle covering exactly one display counts as Fullscreen even if drawn in
			// custom mode, but Window mode is kept as is.
			if (display!=null&&e.Mode!=FBRecordingAreaMode.Window)
			{
				Task.RecordingAreaMode=FBRecordingAreaMode.Fullscreen;
			}

			UpdateScreenTitle();

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void RecordingAreaMenu_Item_Click(object sender, RoutedEventArgs e)
		{
			pbRecordingArea.IsPopupOpen = false;

			if (sender == miFullscreen)
			{
				var rect = regionFrame.GetSelectionRect();
				// Picks the screen under the selection's centre using integer division, e.g. X
				// 100, width 801 gives 500.
				var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
				if (screen==null)
					screen = System.Windows.Forms.Screen.PrimaryScreen;
				// Fullscreen sets the task's mode and rectangle directly to that screen's bounds.
				Task.RecordingAreaMode=FBRecordingAreaMode.Fullscreen;
				Task.RegionRect=new Int32Rect(screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height);
				regionFrame.SetSelectionRect(Task.RegionRect);
			}
			// Window and CustomSize only switch the frame's mode; Task changes if the frame later
			// raises SelectionChanged.
			if (sender == miWindow)
			{
				regionFrame.SwitchMode(RegionFrame.Mode.Window);
			}
			if (sender == miCustomSize)
			{
				regionFrame.SwitchMode(RegionFrame.Mode.CustomSize);
			}
			UpdateScreenTitle();
		}


		void UpdateScreenTitle()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			switch (Task.RecordingAreaMode)
			{
				case FBRecordingAreaMode.CustomSize:
					lblScreenResolution.Text = FBProRecorderUI.Properties.Resources.Region;
					break;
				case FBRecordingAreaMode.Window:
					lblScreenResolution.Text = FBProRecorderUI.Properties.Resources.Window;
					break;
				default:
					lblScreenResolution.Text = FBProRecorderUI.Properties.Resources.Full_screen;
					break;
			}

			// Keeps the field in step with Task so GetTaskSettings writes back the mode shown
			// here.
			selectedRecordingAreaMode = Task.RecordingAreaMode;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}


		void PopupBoxTime_Opened(object sender, RoutedEventArgs e)
        {
			var clock=sender==pbStartTime ? clcStartTime : clcEndTime;
            // Each opening starts at hour selection, which ClockChoiceMadeHandler relies on to
            // close only after minutes.
            clock.DisplayMode=ClockDisplayMode.Hours;
			clock.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }

		private void Calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!bHoldOnUpdate)
			{
				// Set before SelectedDate is changed below, since that assignment re-enters this
				// handler.
				bHoldOnUpdate=true;
				(sender==calStartDate ? pbStartDate : pbEndDate).IsPopupOpen=false;
				var calendar=(sender as Calendar);
				var rnd=new Random();
				// Keeps the chosen date and adds a random fraction of a day, under 24 hours.
				calendar.SelectedDate=calendar.SelectedDate.Value.Date+TimeSpan.FromDays(rnd.NextDouble());
				bHoldOnUpdate=false;
			}
		}

		private void Calendar_GotMouseCapture(object sender, MouseEventArgs e)
		{
			UIElement originalSource=e.OriginalSource as UIElement;
			// Releases the capture a day click leaves on the calendar, so the next click elsewhere
			// in the dialog is not swallowed.
			if (originalSource is System.Windows.Controls.Primitives.CalendarDayButton
				||originalSource is System.Windows.Controls.Primitives.CalendarItem)
				originalSource.ReleaseMouseCapture();
		}
	}
}
