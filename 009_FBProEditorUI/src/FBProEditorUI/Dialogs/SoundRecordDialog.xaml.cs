/*
 * Modal dialog for recording a voice-over. Its start, stop and restart controls delegate to a
 * SoundRecordParams object created in the constructor and disposed when the window closes.
 * Countdown runs a nested dispatcher frame that shows a seconds countdown from 3. This keeps the
 * UI responsive while blocking its caller, and it returns whether the countdown ran out or was
 * cancelled. Show runs the dialog and afterwards records a usage statistic when restart is
 * allowed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.Data;

namespace FBProEditorUI.Dialogs
{
    /// <summary>
    /// Interaction logic for SoundRecordDialog.xaml
    /// </summary>
    public partial class SoundRecordDialog : BBDialogBase
    {
        /// <summary>
        /// Evaluated on each access; it is null if the current application is not an App.
        /// </summary>
        App app => Application.Current as App;

        public SoundRecordParams RecordParams
        {
            get { return (SoundRecordParams)GetValue(RecordParamsProperty); }
            set { SetValue(RecordParamsProperty, value); }
        }

        public static readonly DependencyProperty RecordParamsProperty =
                DependencyProperty.Register("RecordParams", typeof(SoundRecordParams), typeof(SoundRecordDialog));

        public SoundRecordDialog(Window owner)
        {
            InitializeComponent();
            Owner = owner;

            BaseOptions.SetParentModalDialogVisible = false;

            // The recording state receives this dialog and the smSoundSrcMic control.
            RecordParams = new SoundRecordParams(this, smSoundSrcMic);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose.Click += (sender, e) => {
                DialogResult = false;
            };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // RecordParams is released here, when the window closes.
            RecordParams.Dispose();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void combobox_DropDownOpened(object sender, EventArgs e)
        {
            var cb = sender as ComboBox;
            // Closing the drop-down as soon as it opens keeps the selection frozen while recording
            // is not allowed.
            if (!RecordParams.IsRecordingAllowed) cb.IsDropDownOpen = false;
        }

        private void ctrlStart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Skipped while a recording is running, so a second click does not start another one.
            if (RecordParams.IsRecordingAllowed && !RecordParams.IsRecording)
                RecordParams.StartRecording();
        }

        private void ctrlStop_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            RecordParams.StopRecording();
        }

        private void ctrlRestart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            RecordParams.RestartRecording();
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502")]
        public bool Countdown(CancellationToken? cancellationToken)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            int CountdownValue = 3;

            lblCountdown.Text = CountdownValue.ToString();
            gridCountdown.Visibility = Visibility.Visible;
            gridControls.Visibility = Visibility.Hidden;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Before init timer, countdown: {0}", CountdownValue);

            // PushFrame runs a nested message loop until frame.Continue is false, so Countdown
            // returns only after the timer ends it or cancellation does.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer();
            var sw = new System.Diagnostics.Stopwatch();
            bool stop = false;

            timer.Interval = TimeSpan.FromMilliseconds(60);
            timer.Tick += (s, e) => {
                // On cancellation the frame ends with stop still false. The rest of the tick still
                // runs, though, so stop becomes true if the time also ran out on that tick.
                if (cancellationToken?.IsCancellationRequested == true)
                {
                    timer.Stop();
                    frame.Continue = false;
                }

                // Example: at 0.06 s elapsed, sec is 2.94 and Ceiling shows 3; at 1.2 s, sec is
                // 1.8 and it shows 2; from 3 s on, the else branch ends the countdown.
                var sec = CountdownValue - sw.Elapsed.TotalSeconds;
                if (sec > 0)
                {
                    lblCountdown.Text = $"{(int)Math.Ceiling(CountdownValue - sw.Elapsed.TotalSeconds)}";
                }
                else
                {
                    timer.Stop();
                    stop = true;
                    frame.Continue = false;
                }
            };

            sw.Start();
            timer.Start();

            Dispatcher.PushFrame(frame);

            // Restores the controls whichever way the frame ended.
            gridCountdown.Visibility = Visibility.Hidden;
            gridControls.Visibility = Visibility.Visible;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", stop);

            return stop;
        }

        public static void Show(Window owner)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var dialog = new SoundRecordDialog(owner);
            dialog.ShowDialog();

            if (dialog.RecordParams.IsRestartAllowed)
                dialog.app.fbStats.AddUsageStat(FBUtils.UsageStatAction.EditorVoiceoverUsed);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
