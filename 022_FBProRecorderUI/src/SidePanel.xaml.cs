/*
 * Runs the floating recording toolbar that sits beside the recording area. It shows the elapsed
 * time, or the time left under a limited license, forwards stop, pause, resume, restart and
 * discard to the main window, and lets the user pick a drawing tool whose options live in separate
 * SidePanelTools palette windows. A pool-thread timer ticks every 100 ms and marshals to the
 * dispatcher, and a Stopwatch supplies the actual elapsed time. UpdatePosition chooses a side of
 * the recording area and stores that mode and the free space beside the panel; PositionTools reads
 * both to place each palette. Window_Loaded must build the palettes before UpdatePosition reads
 * their widths, and closing is refused until DoClose is called.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Timers;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Reflection;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Controls.Primitives;
using BBLogLibraryCore;
using PrideVex;
using System.Linq;
using FBUtils;

namespace FBProRecorderUI
{
    public partial class SidePanel : Window
    {
        /// <summary>
        /// Cached once at construction and used for settings, usage stats and brush resources.
        /// </summary>
        private App app = (App)Application.Current;
        
        /// <summary>
        /// Looked up on every access, so it always reflects the current
        /// Application.Current.MainWindow; the as-cast yields null when that window is not a
        /// MainWindow.
        /// </summary>
        private MainWindow mainWindow { get { return Application.Current.MainWindow as MainWindow; } } 
        
        /// <summary>
        /// This is the source of elapsed recording time. It is stopped during pauses, so paused
        /// time is not counted, and it keeps its accumulated value until RestartTimer zeroes it.
        /// </summary>
        private Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so Timer_Elapsed must
        /// marshal to the dispatcher before it touches Time or any control.
        /// </summary>
        private Timer timer = new Timer();
		
        /// <summary>
        /// One palette window per drawing button. They are built in CreateTools and placed in
        /// PositionTools, and they stay null until Window_Loaded runs, so UpdatePosition and
        /// PositionTools cannot be used before then.
        /// </summary>
        private SidePanelTools _penToolbar;
        private SidePanelTools _highlighterToolbar;
        private SidePanelTools _shapeToolbar;
        private SidePanelTools _textToolbar;

        /// <summary>
        /// Pairs a tool toggle button with opacity animations and its palette window. Submenu is
        /// null for the mouse-cursor entry.
        /// </summary>
        public class ItemEntry
        {
            public ToggleButton Button { get; set; }
            public DoubleAnimation AnimationHide { get; set; }
            public DoubleAnimation AnimationShow { get; set; }
            public SidePanelTools Submenu { get; set; }
        }

        /// <summary>
        /// Filled once in CreateTools. ToggleSubmenu and HighLightButton find entries by button
        /// reference, so a button missing from this list gets no palette handling.
        /// </summary>
        private List<ItemEntry> itemsList = new List<ItemEntry>();

        /// <summary>
        /// The content grid starts hidden until SetVisible(true), and the timer is configured here
        /// but not started. IsAudioOnly is copied once from the main window, so later changes there
        /// are not picked up.
        /// </summary>
        public SidePanel(Window owner)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();
            Owner = owner;
            gridMain.Visibility = Visibility.Hidden;

            IsAudioOnly = mainWindow.IsAudioRecordingOnly;

            Title = FBConst.AppNameFriendly;

            // A 100 ms tick means the label changes within about a tenth of a second after each
            // whole-second boundary.
            timer.Interval = 100;
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Recording limit for license-limited use. The Time setter counts down from this value and
        /// stops the recording once elapsed time reaches it.
        /// </summary>
        public static readonly TimeSpan MaxTimeForLimited = TimeSpan.FromMinutes(2);

        bool _isRecording;
        /// <summary>
        /// Acts only on a real change. Turning on starts the stopwatch and tick timer. Turning off
        /// pauses both and folds the panel, and folding also resets the active tool to the mouse
        /// cursor through IsPanelFoldedChanged.
        /// </summary>
        public bool IsRecording
        {
            get { return _isRecording; }
            set
            {
                if (_isRecording != value)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "IsRecording: {0}", value);
                    _isRecording = value;
                    if (_isRecording)
                    {
                        StartTimer();
                    }
                    else
                    {
                        PauseTimer();
                        IsPanelFolded = true;
                    }
                }
            }
        }

        bool _isRecordingPaused;
        /// <summary>
        /// Assignments are ignored while not recording, and the stored value keeps its previous
        /// state. On a real change it pauses or resumes the clock and swaps the play and pause
        /// buttons, so exactly one of them is visible.
        /// </summary>
        public bool IsRecordingPaused
        {
            get { return _isRecordingPaused; }
            set
            {
                if (_isRecording)
                {
                    if (_isRecordingPaused != value)
                    {
                        _isRecordingPaused = value;
                        if (_isRecordingPaused)
                        {
                            PauseTimer();
                        }
                        else
                        {
                            StartTimer();
                        }
                        btnPlay.Visibility = _isRecordingPaused ? Visibility.Visible : Visibility.Collapsed;
                        btnPause.Visibility = !_isRecordingPaused ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }
        
        TimeSpan _time;
        /// <summary>
        /// Holds elapsed time even in limited mode; only the label shows the remaining time. Within
        /// this class it is assigned only zero or a value taken from the stopwatch on a tick.
        /// </summary>
        public TimeSpan Time
        { 
            get
            {
                return _time;
            }
            set
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Time: {0}", value);
                _time = value;
                // In limited mode the label counts down. For example, _time 1:30 gives timeLeft
                // 0:30, shown as 00:30. Once _time reaches 2:00, timeLeft is clamped to zero and
                // the main window is asked to stop with the recording kept and opened for preview.
                if (FBCommon.IsLicenseLimitedFor(FBCommon.FBLimitation.RecordingTime))
                {
                    // The comparison guards against a negative TimeSpan when the elapsed time has
                    // run past the limit.
                    var timeLeft = MaxTimeForLimited > _time ? MaxTimeForLimited - _time : TimeSpan.Zero;
                    var format = "mm\\:ss";
                    if (timeLeft.TotalHours >= 1) 
                    {
                        format = "hh\\:mm\\:ss";
                    }
                    lblTime.Text = timeLeft.ToString(format);

                    if (_time >= MaxTimeForLimited) 
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Stop recording, license limited, max time reached");
                        mainWindow.StopRecordingUI(deleteVideo: false, stopOnTimeLimit: true, openForPreview: true);
                    }

                }
                else
                {   
                    var format = "mm\\:ss";
                    // The mm specifier is only the minutes component, so 1:05:03 would print as
                    // 05:03. Switching to hh:mm:ss at one hour or more shows 01:05:03 instead.
                    if (_time.TotalHours >= 1) 
                    {
                        format = "hh\\:mm\\:ss";
                    }
                    lblTime.Text = _time.ToString(format);
                }
            }
        }

        bool _showMinimize = true;
        /// <summary>
        /// Set by UpdatePosition, and true only in the screen-left placement. SetVisible and
        /// UpdatePosition also read it to decide between restoring and minimizing the window.
        /// </summary>
        public bool ShowMinimize
        {
            get { return _showMinimize; }
            set
            {
                if (_showMinimize != value)
                {
                    _showMinimize = value;
                    btnMinimize.Visibility = _showMinimize ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Invoke runs synchronously on the UI thread. Both values are truncated to whole seconds,
        /// so Time, the label and the log update once per second and not on every 100 ms tick. For
        /// example, with Time at 4.0 s, an elapsed of 4.9 s is skipped and 5.02 s is assigned. Any
        /// exception, including one from the stop call inside the Time setter, is logged instead of
        /// escaping the pool thread.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                app.Dispatcher.Invoke(() =>
                {
                    var elapsed = stopwatch.Elapsed;
                    if ((ulong)Time.TotalSeconds != (ulong)elapsed.TotalSeconds)
                    {
                        Time = elapsed;
                    }
                });
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Builds the four palettes with three thickness presets each. Every palette's color and
        /// thickness events write the region frame's shared initial color and thickness, so the
        /// last change from any palette applies to whichever tool draws next. Only the shape
        /// palette, which holds arrow, rectangle and ellipse, reports draw-mode changes; this is
        /// why tbDrawRect_Click sets no mode itself.
        /// </summary>
        private void CreateTools()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

 			_penToolbar = new SidePanelTools(this, 
                new RegionFrame.DrawMode[] { RegionFrame.DrawMode.Pen },
                thicknesses: new double[] { 3, 6, 12 });
            _penToolbar.UpdateColor += (Color color) => 
            {
                mainWindow.regionFrame.InitialColor = color;
            };
            _penToolbar.UpdateThickness += (double thickness) => 
            {
                mainWindow.regionFrame.InitialThickness = thickness;
            };

            _highlighterToolbar = new SidePanelTools(this, 
                new RegionFrame.DrawMode[] { RegionFrame.DrawMode.Highlighter },
                thicknesses: new double[] { 24, 36, 48 });
            _highlighterToolbar.UpdateColor += (Color color) => 
            {
                mainWindow.regionFrame.InitialColor = color;
            };
            _highlighterToolbar.UpdateThickness += (double thickness) => 
            {
                mainWindow.regionFrame.InitialThickness = thickness;
            };

 			_shapeToolbar = new SidePanelTools(this, 
                new RegionFrame.DrawMode[] { RegionFrame.DrawMode.Arrow, RegionFrame.DrawMode.Rect, RegionFrame.DrawMode.Ellipse },
                thicknesses: new double[] { 3, 6, 12 });
            _shapeToolbar.UpdateColor += (Color color) => 
            {
                mainWindow.regionFrame.InitialColor = color;
            };
            _shapeToolbar.UpdateThickness += (double thickness) => 
            {
                mainWindow.regionFrame.InitialThickness = thickness;
            };
            _shapeToolbar.UpdateDrawMode += (RegionFrame.DrawMode mode) => 
            {
                mainWindow.regionFrame.CurrentDrawMode = mode;
            };

            _textToolbar = new SidePanelTools(this, 
                new RegionFrame.DrawMode[] { RegionFrame.DrawMode.Text },
                thicknesses: new double[] { 14, 24, 40 },
                usefonticons: true);
            _textToolbar.UpdateColor += (Color color) => 
            {
                mainWindow.regionFrame.InitialColor = color;
            };
            _textToolbar.UpdateThickness += (double thickness) => 
            {
                mainWindow.regionFrame.InitialThickness = thickness;
            };
            
            // One pair of animations is shared by every entry: hide fades to 0.3 opacity and show
            // restores 1, each over 0.3 s.
            var toolbarHideAnimation = new DoubleAnimation(0.3, TimeSpan.FromSeconds(0.3));
            var toolbarShowAnimation = new DoubleAnimation(1, TimeSpan.FromSeconds(0.3));
            itemsList.AddRange(new[] {
                new ItemEntry { Button = tbMouseCursor, AnimationHide=toolbarHideAnimation, AnimationShow=toolbarShowAnimation, Submenu=null},
 			    new ItemEntry { Button = tbDrawPen, AnimationHide=toolbarHideAnimation, AnimationShow=toolbarShowAnimation, Submenu=_penToolbar},
 			    new ItemEntry { Button = tbDrawHighlighter, AnimationHide=toolbarHideAnimation, AnimationShow=toolbarShowAnimation, Submenu=_highlighterToolbar},
 			    new ItemEntry { Button = tbDrawRect, AnimationHide=toolbarHideAnimation, AnimationShow=toolbarShowAnimation, Submenu=_shapeToolbar},
                new ItemEntry { Button = tbDrawText, AnimationHide=toolbarHideAnimation, AnimationShow=toolbarShowAnimation, Submenu=_textToolbar},
            });
            // Must run after itemsList is filled, because HighLightButton only recolors buttons
            // found in the list.
            HighLightButton(tbMouseCursor);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        
        /// <summary>
        /// Centers each palette vertically on its button: the button's top in window coordinates,
        /// plus half the button height, minus half the palette height, offset by the window's Top.
        /// The left/right choice depends on whether the palette fits in spaceAtSide, and the result
        /// is inverted in RightFrame mode. For example, in LeftFrame mode with spaceAtSide 200 and
        /// a palette width of 150, the test 142 &lt; 200 puts the palette left of the panel. In
        /// RightFrame mode the same numbers put it on the right. In LeftScreen mode spaceAtSide is
        /// 0, so palettes always go to the right.
        /// </summary>
        private void PositionTools()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var source = PresentationSource.FromVisual(this);
            // Palettes overlap the panel edge by this many units on either side. The shape palette
            // below is placed flush, without the overlap.
            var offsetForDPI = 8.0;

            var point = tbDrawPen.TranslatePoint(new Point(0, 0), this);
            var top = point.Y + (tbDrawPen.Height / 2) - (_penToolbar.Height / 2);

            var finished = _penToolbar.Width - offsetForDPI < spaceAtSide;
            if (toolbarPosMode == ToolbarPosMode.RightFrame)
            {
                finished = !finished;
            }
            if (finished)
            {
                _penToolbar.Left = this.Left - _penToolbar.Width + offsetForDPI;
                _penToolbar.SetAtLeftPosition(true);
            }
            else
            {
                _penToolbar.Left = this.Left + this.Width - offsetForDPI;
            }

            _penToolbar.Top = this.Top + top;

            point = tbDrawHighlighter.TranslatePoint(new Point(0, 0), this);
            top = point.Y + (tbDrawHighlighter.Height / 2) - (_highlighterToolbar.Height / 2);

            finished = _highlighterToolbar.Width - offsetForDPI < spaceAtSide;
            if (toolbarPosMode == ToolbarPosMode.RightFrame)
            {
                finished = !finished;
            }
            if (finished)
            {
                _highlighterToolbar.Left = this.Left - _highlighterToolbar.Width + offsetForDPI;
                _highlighterToolbar.SetAtLeftPosition(true);
            }
            else
            {
                _highlighterToolbar.Left = this.Left + this.Width - offsetForDPI;
            }

            _highlighterToolbar.Top = this.Top + top;
            
            point = tbDrawRect.TranslatePoint(new Point(0, 0), this);
            top = point.Y + (tbDrawRect.Height / 2) - (_shapeToolbar.Height / 2);

            finished = _shapeToolbar.Width - offsetForDPI < spaceAtSide;
            if (toolbarPosMode == ToolbarPosMode.RightFrame)
            {
                finished = !finished;
            }
            if (finished)
            {
                _shapeToolbar.Left = this.Left - _shapeToolbar.Width;
                _shapeToolbar.SetAtLeftPosition(true);
            }
            else
            {
                _shapeToolbar.Left = this.Left + this.Width;
            }
            
            _shapeToolbar.Top = this.Top + top;

            point = tbDrawText.TranslatePoint(new Point(0, 0), this);
            top = point.Y + (tbDrawText.Height / 2) - (_textToolbar.Height / 2);

            finished = _textToolbar.Width - offsetForDPI < spaceAtSide;
            if (toolbarPosMode == ToolbarPosMode.RightFrame)
            {
                finished = !finished;
            }
            if (finished)
            {
                _textToolbar.Left = this.Left - _textToolbar.Width + offsetForDPI;
                _textToolbar.SetAtLeftPosition(true);
            }
            else
            {
                _textToolbar.Left = this.Left + this.Width - offsetForDPI;
            }

            _textToolbar.Top = this.Top + top;
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        
        /// <summary>
        /// The handle exists by Loaded. Clearing WS_SYSMENU removes the system menu from the window
        /// style. WS_EX_TOOLWINDOW makes it a tool window, which Windows keeps off the taskbar.
        /// CreateTools must precede UpdatePosition, because UpdatePosition reads the palette
        /// widths.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var hwnd = new WindowInteropHelper(this).Handle;
            var value = (int)BBUtils.GetWindowLong(hwnd, BBUtils.GetWindowLongFields.GWL_STYLE).ToInt32();
            value &= ~(int)0x00080000; // ~WS_SYSMENU;
            BBUtils.SetWindowLong(hwnd, BBUtils.GetWindowLongFields.GWL_STYLE, new IntPtr(value));

 			var exstyle = (int)BBUtils.GetWindowLong(hwnd, BBUtils.GetWindowLongFields.GWL_EXSTYLE).ToInt32();
            exstyle |= (int)BBUtils.GetWindowExStyles.WS_EX_TOOLWINDOW;
            BBUtils.SetWindowLong(hwnd, BBUtils.GetWindowLongFields.GWL_EXSTYLE, new IntPtr(exstyle));

            CreateTools();

            UpdatePosition();

            // Starts the drawing panel collapsed. Because IsPanelFolded defaults to false, setting
            // it true fires the change callback, which runs the FoldPanel storyboard and resets
            // the tool to the mouse cursor. btnFold is checked to match.
            pnlDraw.MaxHeight = 0;
            IsPanelFolded = true;
            btnFold.IsChecked = true;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Default is false. The callback runs only when the effective value changes, so repeated
        /// assignments of true do not rerun the fold logic.
        /// </summary>
        public static readonly DependencyProperty IsPanelFoldedProperty =
            DependencyProperty.Register(
                "IsPanelFolded", typeof(bool), typeof(SidePanel),
                new PropertyMetadata(false, new PropertyChangedCallback(OnIsPanelFoldedChanged)));
        public bool IsPanelFolded
        {
            get { return (bool)GetValue(IsPanelFoldedProperty); }
            set { SetValue(IsPanelFoldedProperty, value); }
        }
        
        /// <summary>
        /// The property is registered on SidePanel, so d is always a SidePanel here.
        /// </summary>
        private static void OnIsPanelFoldedChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            (d as SidePanel).IsPanelFoldedChanged();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Has no change callback; it is assigned once, in the constructor.
        /// </summary>
        public static readonly DependencyProperty IsAudioOnlyProperty =
            DependencyProperty.Register("IsAudioOnly", typeof(bool), typeof(SidePanel));
        public bool IsAudioOnly
        {
            get { return (bool)GetValue(IsAudioOnlyProperty); }
            set { SetValue(IsAudioOnlyProperty, value); }
        }

        /// <summary>
        /// Folding also simulates a mouse-cursor click with null event args, which the handler does
        /// not read. That click clears the draw and erase modes, recolors the buttons and hides
        /// every palette. The cursor button is checked afterwards. A missing storyboard resource
        /// makes the as-cast null, and Begin then throws.
        /// </summary>
        private void IsPanelFoldedChanged()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (IsPanelFolded)
            {
                var foldPanel = this.Resources["FoldPanel"] as Storyboard;
                foldPanel.Begin();
                tbMouseCursor_Click(tbMouseCursor, null);
                tbMouseCursor.IsChecked = true;
            }
            else
            {
                var unfoldPanel = this.Resources["UnfoldPanel"] as Storyboard;
                unfoldPanel.Begin();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Window_Closing cancels every close attempt, whether by keyboard, system or code, until
        /// DoClose sets this flag.
        /// </summary>
        bool allowClose = false;
        
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, allowClose: {0}", allowClose);
            e.Cancel =  !allowClose;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        
        /// <summary>
        /// The flag is set before Close so the Closing handler lets the close through. Disposing
        /// the timer stops further ticks from being queued.
        /// </summary>
        public void DoClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            allowClose = true;
            timer.Dispose();
            Close();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        
        /// <summary>
        /// RestartTimer zeroes the stopwatch and Time, and PauseTimer then freezes both at once.
        /// The label therefore shows 00:00, or 02:00 under the license limit, until
        /// AfterRecordStart. Drawing is disabled and the draw and erase modes are cleared, so
        /// nothing can be drawn while recording starts.
        /// </summary>
        public void BeforeRecordStart()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            RestartTimer();
            PauseTimer();
            pnlDraw.IsEnabled = false;
            mainWindow.regionFrame.CurrentDrawMode = RegionFrame.DrawMode.None;
            mainWindow.regionFrame.IsDrawingsEraseMode = false;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        
        /// <summary>
        /// Resumes counting from zero. If IsRecording also starts the clock, calling Start on a
        /// running Stopwatch has no effect, so the second start is harmless.
        /// </summary>
        public void AfterRecordStart()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            StartTimer();
            pnlDraw.IsEnabled = true;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Hides only the content grid and leaves the window itself in place. When showing, the
        /// restore and foreground calls are queued with BeginInvoke so they run after the current
        /// dispatcher work. The window is restored from minimized only when ShowMinimize is false,
        /// so a panel that UpdatePosition minimized in screen-left mode stays minimized.
        /// </summary>
        public void SetVisible(bool visible)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, visibile: {0}", visible);
            gridMain.Visibility = visible ? Visibility.Visible : Visibility.Hidden;

            if (visible)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!ShowMinimize)
                    {
                        this.WindowState = WindowState.Normal;
                    }
                    BBUtils.win32SetForegroundWindow(new WindowInteropHelper(this).Handle);
                }));
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        
        /// <summary>
        /// Assigning Time directly refreshes the label at once instead of waiting for the next tick
        /// that crosses a second boundary.
        /// </summary>
        private void RestartTimer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            stopwatch.Restart();
            Time = TimeSpan.Zero;
            timer.Start();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stopwatch.Stop keeps the accumulated time, so a later StartTimer continues from where
        /// the clock stopped.
        /// </summary>
        private void PauseTimer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            stopwatch.Stop();
            timer.Stop();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void StartTimer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            stopwatch.Start();
            timer.Start();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The usage stat is recorded on every click, even when IsAllowed rejects it. When allowed,
        /// the clock freezes first so the label stops changing, then the main window stops the
        /// recording and every palette is hidden.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            app.fbStats.AddUsageStat(UsageStatAction.StopViaToolbar, "", 1);
            if (IsAllowed)
            {
                PauseTimer();
                mainWindow.StopRecordingUI(deleteVideo: false, stopOnTimeLimit: false, openForPreview: true);
                foreach (var item in itemsList)
                {
                    item?.Submenu?.Hide();
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Only asks the main window to resume; this handler does not change IsRecordingPaused or
        /// the timer itself.
        /// </summary>
        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (IsAllowed)
            {
                mainWindow.ResumeRecording();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Only asks the main window to pause; the panel's paused state and its play and pause
        /// buttons change through IsRecordingPaused, not here.
        /// </summary>
        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (IsAllowed)
            {
                mainWindow.PauseRecording();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Folding first returns the tool to the mouse cursor and hides the palettes before the
        /// main window restarts the recording.
        /// </summary>
        private void btnRestart_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (IsAllowed)
            {
                IsPanelFolded = true;
                mainWindow.RestartRecordingUI(true);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Folds the panel before discarding, just as restart does, so no drawing tool stays
        /// active.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (IsAllowed)
            {
                IsPanelFolded = true;
                mainWindow.DiscardRecordingUI(true);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");            
        }

        /// <summary>
        /// LeftFrame and RightFrame place the panel outside the recording area on that side.
        /// LeftScreen is the fallback when neither side has room, and it pins the panel to the
        /// screen's left edge.
        /// </summary>
        private enum ToolbarPosMode
        {
            LeftScreen,
            LeftFrame,
            RightFrame
        }
        ToolbarPosMode toolbarPosMode;
        /// <summary>
        /// Units free between the panel's outer edge and the screen edge on the chosen side, in WPF
        /// units. It is 0 in LeftScreen mode, and PositionTools reads it.
        /// </summary>
        double spaceAtSide;

        /// <summary>
        /// Takes the recording area in pixels from the scheduled task when one exists, otherwise
        /// from the main window. The screen is found from the area's top-left corner, falling back
        /// to the primary screen, and both rectangles are converted to WPF units. It then chooses a
        /// placement mode, computes left and top, and places the palettes.
        /// </summary>
        public void UpdatePosition(bool largeMode = false, bool noMinimize = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, largeMode: {0}, noMinimize: {1}", largeMode, noMinimize);

            Int32Rect recordingArea;
            if (mainWindow.ScheduledTaskRecording != null) {
                recordingArea = mainWindow.ScheduledTaskRecording.RegionRect;
            } else {
                recordingArea = mainWindow.GetRecordingAreaRect();
            }
            var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(recordingArea.X, recordingArea.Y));
            if (screen == null) {
                screen = System.Windows.Forms.Screen.PrimaryScreen;
            }
            var screenRectPixels = new Rect(screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height);
            var recordingAreaRectPixels = new Rect(recordingArea.X, recordingArea.Y, recordingArea.Width, recordingArea.Height);
            var screenRectWPF = BBUtils.PixelsToWPF(screen, screenRectPixels);
            var recordingAreaRectWPF = BBUtils.PixelsToWPF(screen, recordingAreaRectPixels);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Screen rect: {0}, wpf: {1}", screenRectPixels, screenRectWPF);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Recording rect: {0}, wpf: {1}", recordingAreaRectPixels, recordingAreaRectWPF);

            if (!app.recorderSettings.ScreenCaptureEnabled) 
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Screen capture is turned off");
                // With screen capture off, the area equals the screen. Both full-width tests and
                // the toolbar-only retry then fall outside the screen, so the mode is always
                // LeftScreen.
                recordingAreaRectWPF = screenRectWPF;
            }
            
            var toolbarWidth = this.Width;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Toolbar width = {0}", toolbarWidth);

            var indentity = 2.0;

            double left = recordingAreaRectWPF.Left - toolbarWidth - indentity;

            var palleteWidth = Math.Max(_penToolbar.Width,
                Math.Max(_highlighterToolbar.Width, Math.Max(_shapeToolbar.Width, _textToolbar.Width)));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Tools width = {0}", palleteWidth);
            // Worked example on a screen from 0 to 1920 with toolbar width 60 and palette width
            // 200: an area from 300 to 1900 gives fullLeft 300 - 260 - 2 = 38, so LeftFrame with
            // left 238 and spaceAtSide 238. An area starting at 100 fails on both sides, and the
            // toolbar-only retry gives 38, so the mode is LeftFrame with spaceAtSide 38.
            var fullWidth = toolbarWidth + palleteWidth;
            HorizontalAlignment toolbarHorizontalAlignment = HorizontalAlignment.Left;
            double fullLeft = recordingAreaRectWPF.Left - fullWidth - indentity;
            double fullRight = recordingAreaRectWPF.Right + fullWidth + indentity;

            // When the panel plus palettes fits on neither side, the test is retried with the
            // panel alone. The palettes then fall back to whichever side PositionTools can use.
            if (fullLeft < screenRectWPF.Left && fullRight > screenRectWPF.Right)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "No space for the full toolbar width at left or at right");
                fullLeft = recordingAreaRectWPF.Left - toolbarWidth - indentity;
                fullRight = recordingAreaRectWPF.Right + toolbarWidth + indentity;
            }

            toolbarPosMode = ToolbarPosMode.LeftScreen;
            if (fullLeft >= screenRectWPF.Left)
            {
                // left
                toolbarPosMode = ToolbarPosMode.LeftFrame;
            }
            else if (fullRight <= screenRectWPF.Right)
            {
                // right
                toolbarPosMode = ToolbarPosMode.RightFrame;
            }

            spaceAtSide = 0;
            switch (toolbarPosMode)
            {
                case ToolbarPosMode.LeftScreen:
                    ShowMinimize = true;
                    break;
                case ToolbarPosMode.LeftFrame:
                    spaceAtSide = recordingAreaRectWPF.Left - toolbarWidth - indentity - screenRectWPF.Left;
                    ShowMinimize = false;
                    break;
                case ToolbarPosMode.RightFrame:
                    left = recordingAreaRectWPF.Right + indentity;
                    spaceAtSide = screenRectWPF.Right - recordingAreaRectWPF.Right - toolbarWidth - indentity;
                    ShowMinimize = false;
                    break;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Toolbar position mode: {0}, spaceAtSide: {1}",
                toolbarPosMode, spaceAtSide);

            // Called before ActualHeight is read below, since the vertical placement depends on
            // it.
            BBUtils.UpdateWPFContolActualSize(this);


            this.gridMain.HorizontalAlignment = toolbarHorizontalAlignment;
            this.btnStop.HorizontalAlignment = toolbarHorizontalAlignment;
            this.pnlOptional.HorizontalAlignment = toolbarHorizontalAlignment;

            // t and b bound the part of the recording area that lies on this screen vertically; a
            // negative span means no overlap at all.
            var t = Math.Max(recordingAreaRectWPF.Top, screenRectWPF.Top);
            var b = Math.Min(recordingAreaRectWPF.Bottom, screenRectWPF.Bottom);
            BBLog.Info(MethodBase.GetCurrentMethod(), "t: {0}, b: {1}", t, b);
            // An overlap under 10 units is treated as no visible area, and the panel is centered
            // on the whole screen height instead.
            if (b - t < 10)
            {
                t = screenRectWPF.Top;
                b = screenRectWPF.Bottom;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Not enough space on screen for panel, update t: {0}, b: {1}", t, b);
            }
            else if (b - t < this.ActualHeight)
            {
                if (t + this.ActualHeight <= screenRectWPF.Bottom)
                {
                    b = t + this.ActualHeight;
                }
                else if (b - this.ActualHeight >= screenRectWPF.Top)
                {
                    t = b - this.ActualHeight;
                }
                else
                {
                    t = screenRectWPF.Top;
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "A part of region recording is visible on screen, update t: {0}, b: {1}", t, b);
            }

            // Centers the panel in the span and never above the screen top. For example, t 100, b
            // 700 and height 400 give a top of 200. Left is clamped to the screen's left edge,
            // which is where the LeftScreen placement puts the panel.
            var top = Math.Max((t + b - this.ActualHeight) / 2, screenRectWPF.Top);
            left = Math.Max(left, screenRectWPF.Left);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Position left: {0}, top: {1}, this.ActualHeight: {2}", left, top, this.ActualHeight);

            this.Top = top;
            this.Left = left;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Position of the window left: {0}, top: {1}", this.Left, this.Top);
            
            // Runs after Top and Left are set, because palette positions are computed from the
            // panel's final position.
            PositionTools();

            // Auto-minimizes only in screen-left mode, only when the caller did not pass
            // noMinimize, and only when the hide-in-fullscreen setting is on or a scheduled
            // recording is running.
            if (ShowMinimize && !noMinimize)
            {
                if (app.recorderSettings.HideToolbarFullscreen || mainWindow.ScheduledTaskRecording != null) {
                    this.WindowState = WindowState.Minimized;
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Besides minimizing, resets the tool state: only the cursor button stays checked, every
        /// button fades back to full opacity, palettes are hidden, and the draw and erase modes are
        /// cleared.
        /// </summary>
        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.WindowState = WindowState.Minimized;
            foreach (var item in itemsList)
            {
                item.Button.IsChecked = item.Button == tbMouseCursor;
                item.Button.BeginAnimation(OpacityProperty, item.AnimationShow);
                item.Submenu?.SetVisible(false);
            }
            mainWindow.regionFrame.CurrentDrawMode = RegionFrame.DrawMode.None;
            mainWindow.regionFrame.IsDrawingsEraseMode = false;
            HighLightButton(tbMouseCursor);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Requires recording and at least 0.5 s on Time. Since Time is only zeroed at restart and
        /// then set when the whole-second count changes, the first nonzero value arrives at about 1
        /// s, so these buttons do nothing during the first second. In limited mode Time is still
        /// elapsed time, not the countdown.
        /// </summary>
        bool IsAllowed { 
            get { 
                BBLog.Info(MethodBase.GetCurrentMethod(), "Time.TotalSeconds: {0}, IsRecording: {1}", Time.TotalSeconds, IsRecording);
                return (Time.TotalSeconds >= 0.5 && IsRecording); 
            } 
        }

        /// <summary>
        /// Only logs the window state; no behavior depends on it.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, state: {0}", WindowState);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter IsVisible: {0}", IsVisible);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Keeps the palettes attached to the panel when it is dragged or when UpdatePosition moves
        /// it.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter left: {0}, top: {1}", this.Left, this.Top);
            PositionTools();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter width: {0}, height: {1}", e.NewSize.Width, e.NewSize.Height);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Brushes from resources are often frozen and cannot be animated, so a frozen or sealed
        /// foreground is first replaced with a fresh brush of the same color. The foreground is
        /// assumed to be a SolidColorBrush; otherwise the cast yields null and the call throws.
        /// </summary>
        private void ToggleButtonColorAnimate(ToggleButton button, string resourceName)
        {
            if (button.Foreground.IsSealed || button.Foreground.IsFrozen)
            {
                button.Foreground = new SolidColorBrush((button.Foreground as SolidColorBrush).Color);
            }
            button.Foreground.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation((app.Resources[resourceName] as SolidColorBrush).Color, TimeSpan.FromSeconds(0.3)));
        }

        /// <summary>
        /// Shows the clicked entry's palette when its button is checked and hides it when
        /// unchecked. Turning a tool on unchecks, dims and hides every other entry, so only one
        /// tool stays active. Turning a tool off, or choosing the cursor, restores the others'
        /// normal color; only the cursor also hides their palettes. The erase button is not in
        /// itemsList, so it gets no palette, and checking it dims every listed button.
        /// </summary>
        private void ToggleSubmenu(ToggleButton button)
        {
            var item = itemsList.FirstOrDefault(i => i.Button == button);
            if (item != null)
            {
                item.Submenu?.SetVisible(button.IsChecked == true);
                ToggleButtonColorAnimate(item.Button, "FBTextHighEmphasisBrush");
            }
            var isMouseCursor = button == tbMouseCursor;
            if (button.IsChecked == false || isMouseCursor)
            {
                foreach (var otherItem in itemsList.Where(i => i.Button != button))
                {
                    otherItem.Button.IsChecked = false;
                    ToggleButtonColorAnimate(otherItem.Button, "FBTextHighEmphasisBrush");
                    if (isMouseCursor)
                    {
                        otherItem.Submenu?.SetVisible(false);
                    }
                }
            }
            else
            {
                foreach (var otherItem in itemsList.Where(i => i.Button != button))
                {
                    otherItem.Button.IsChecked = false;
                    ToggleButtonColorAnimate(otherItem.Button, "FBTextDisabledBrush");
                    otherItem.Submenu?.SetVisible(false);
                }
            }
        }

        /// <summary>
        /// Each listed button gets fresh, animatable copies of its background and pressed brushes,
        /// and both animate to a target color. The chosen button goes to the pressed-overlay color
        /// when it has a palette and is checked, otherwise to blue; every other button goes to
        /// slate. One ColorAnimation instance drives both brushes.
        /// </summary>
        private void HighLightButton(ToggleButton button)
        {
            foreach (var item in itemsList)
            {
                var itemBtn = item.Button;
                var normalColor = ((SolidColorBrush)itemBtn.Background).Color;
                var pressedColor = ((SolidColorBrush)itemBtn.GetValue(FBThirdPartyToolkit.FBButton.PressedBackgroundProperty)).Color;
                SolidColorBrush brush = app.Resources["FBSlate1Brush"] as SolidColorBrush;
                itemBtn.Background = new SolidColorBrush(normalColor);
                itemBtn.SetValue(FBThirdPartyToolkit.FBButton.PressedBackgroundProperty, new SolidColorBrush(pressedColor));
                if (itemBtn == button)
                {
                    if (item.Submenu != null && itemBtn.IsChecked == true)
                    {
                        brush = app.Resources["FBOverlayPressedBrush"] as SolidColorBrush;
                    } else 
                    {
                        brush = app.Resources["FBBlue9Brush"] as SolidColorBrush;
                    }
                }
                var animation = new ColorAnimation(brush.Color, TimeSpan.FromSeconds(0.3));
                itemBtn.Background.BeginAnimation(SolidColorBrush.ColorProperty, animation);
                (itemBtn.GetValue(FBThirdPartyToolkit.FBButton.PressedBackgroundProperty) as SolidColorBrush).BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }
        }

        /// <summary>
        /// Clears drawing and erasing, so mouse input on the region frame is no longer taken as
        /// drawing. IsPanelFoldedChanged calls this with null args.
        /// </summary>
        private void tbMouseCursor_Click(object sender, RoutedEventArgs e)
        {
            mainWindow.regionFrame.CurrentDrawMode = RegionFrame.DrawMode.None;
            mainWindow.regionFrame.IsDrawingsEraseMode = false;
            HighLightButton(sender as ToggleButton);
            ToggleSubmenu(sender as ToggleButton);
        }

        /// <summary>
        /// Every tool handler follows the same order: set the region frame's mode, recolor the
        /// buttons, then update palette visibility and check states.
        /// </summary>
        private void tbDrawPen_Click(object sender, RoutedEventArgs e)
        {
            mainWindow.regionFrame.CurrentDrawMode = RegionFrame.DrawMode.Pen;
            mainWindow.regionFrame.IsDrawingsEraseMode = false;
            HighLightButton(sender as ToggleButton);
            ToggleSubmenu(sender as ToggleButton);
        }

        private void tbDrawHighlighter_Click(object sender, RoutedEventArgs e)
        {
            mainWindow.regionFrame.CurrentDrawMode = RegionFrame.DrawMode.Highlighter;
            mainWindow.regionFrame.IsDrawingsEraseMode = false;
            HighLightButton(sender as ToggleButton);
            ToggleSubmenu(sender as ToggleButton);
        }

        /// <summary>
        /// No draw mode is set here; the shape palette's UpdateDrawMode handler chooses arrow,
        /// rectangle or ellipse.
        /// </summary>
        private void tbDrawRect_Click(object sender, RoutedEventArgs e)
        {
            mainWindow.regionFrame.IsDrawingsEraseMode = false;
            HighLightButton(sender as ToggleButton);
            ToggleSubmenu(sender as ToggleButton);
        }

        private void tbDrawText_Click(object sender, RoutedEventArgs e)
        {
            mainWindow.regionFrame.CurrentDrawMode = RegionFrame.DrawMode.Text;
            mainWindow.regionFrame.IsDrawingsEraseMode = false;
            HighLightButton(sender as ToggleButton);
            ToggleSubmenu(sender as ToggleButton);
        }

        /// <summary>
        /// Erasing replaces drawing: the draw mode is None while erase mode is on.
        /// </summary>
        private void tbErase_Click(object sender, RoutedEventArgs e)
        {
            mainWindow.regionFrame.CurrentDrawMode = RegionFrame.DrawMode.None;
            mainWindow.regionFrame.IsDrawingsEraseMode = true;
            HighLightButton(sender as ToggleButton);
            ToggleSubmenu(sender as ToggleButton);
        }

        private void btnUndo_Click(object sender, RoutedEventArgs e)
        {
            mainWindow.regionFrame.UndoDrawing();
        }

        private void btnEraseAll_Click(object sender, RoutedEventArgs e)
        {
            mainWindow.regionFrame.EraseAllDrawings();
        }

        private void btnFold_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Passes key presses on this window to the region frame's own KeyDown handler, with this
        /// window as the sender.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            mainWindow.regionFrame.Window_KeyDown(sender, e);
        }

        /// <summary>
        /// Forwards key releases to the region frame's KeyUp handler the same way as key presses.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            mainWindow.regionFrame.Window_KeyUp(sender, e);
        }

        /// <summary>
        /// Moves the panel with the mouse; the resulting LocationChanged events drag the palettes
        /// along.
        /// </summary>
        private void gridTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            DragMove();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
