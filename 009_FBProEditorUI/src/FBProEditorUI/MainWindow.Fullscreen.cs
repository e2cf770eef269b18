/*
 * Switches the editor between fullscreen playback and its normal layout by moving the existing
 * video player, play panel and fullscreen button between the main window and two borderless
 * topmost windows: a black window for the player and a 56-unit strip along the bottom of the
 * current monitor for the toolbar. SwitchFullscreen treats FullscreenMode as the state to enter,
 * so true builds both windows and false tears them down and puts every control back in its
 * original container. While fullscreen, a 100 ms timer polls the cursor: movement shows the cursor
 * and fades the toolbar in, and 1.5 s without movement outside the toolbar hides both again.
 * Closing the fullscreen window from outside is cancelled and turned into a FullscreenMode toggle,
 * so teardown always runs through SwitchFullscreen. The rest keeps the project record in the
 * records list up to date, sends project statistics, and runs cursor smoothing as an undoable
 * command that keeps the timeline selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.Controls;
using FBProEditorUI.Data;
using FBProEditorUI.MovieObjects;
using FBUtils;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace FBProEditorUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : FBThirdPartyToolkit.MahApps.MetroWindow
    {
        /// <summary>
        /// Entering builds fresh fullscreenWnd, toolbarWnd and fullscreenBrd each time, and leaving
        /// closes them and sets the fields to null, so the leaving branch depends on the entering
        /// branch having run first.
        /// </summary>
        private void SwitchFullscreen()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}", FullscreenMode);
            if (FullscreenMode)
            {
                // Prepare player
                SaveAllMovieObjects(false, true, false);
                SaveSubtitlesProps(true);

                // Video player's VideoClipRect is a binding, we must remove it temporarily because player will be resized or moved
                // Otherwise we will receive error "A 'Binding' cannot be set on the 'VideoClipRect' property of type 'VideoPlayer'"
                // after adding player to another container
                // We will restore binding after going back from fullscreen
                videoPlayerVideoClipRectBinding = BindingOperations.GetMultiBinding(videoPlayer, VideoPlayer.VideoClipRectProperty);
                // Assigning a local value replaces the binding on the player; the captured
                // MultiBinding is applied again when fullscreen is left.
                videoPlayer.VideoClipRect = null;

                // A WPF element can have only one parent, so each control must leave its current
                // container before it is added to grid1 or grid2; adding it first would throw.
                gridVideoPlayer.Children.Remove(videoPlayer);
                gridPlayContainer.Children.Remove(pnlPlay);
                pnlToolbarRight.Children.Remove(btnFullscreen);

                Grid grid1 = new Grid();
                grid1.Children.Add(videoPlayer);

                // Create player toolbar
                // Only part of it will be shown when mouse will be moved
                fullscreenBrd = new Border()
                {
                    Padding = new Thickness(12, 12, 12, 12),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#80212225")),
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                Grid grid2 = new Grid();
                grid2.Children.Add(pnlPlay);
                grid2.Children.Add(btnFullscreen);
                fullscreenBrd.Child = grid2;

                // The fullscreen window is placed at this monitor's origin before it is maximized,
                // so the maximized window covers this monitor rather than another one.
                System.Drawing.Rectangle bounds = CurrentMonitor.Bounds;
                fullscreenWnd = new Window()
                {
                    Style = app.Resources["FBWindowBase"] as Style,
                    AllowsTransparency = false,
                    DataContext = this,
                    Title = Title,
                    Left = bounds.Left,
                    Top = bounds.Top,
                    Background = Brushes.Black,
                    Content = grid1,
                    WindowStyle = WindowStyle.None,
                    WindowState = WindowState.Maximized,
                    ResizeMode = ResizeMode.NoResize,
                    Topmost = true,
                };
                // Closing, KeyDown and Activated are removed again on exit; KeyDown reuses the
                // main window's key handler, so shortcuts keep working while a fullscreen window
                // has focus.
                fullscreenWnd.Closing += FullscreenWnd_Closing;
                fullscreenWnd.KeyDown += MetroWindow_KeyDown;
                fullscreenWnd.MouseLeftButtonDown += FullscreenWnd_MouseLeftButtonDown;
                fullscreenWnd.Activated += FullscreenWnd_Activated;

                // Toolbar window is larger than player toolbar and contains transparent areas
                // Player toolbar will be transparent and invisible by default with opacity 0
                // When mouse is over toolbar, it will have opacity 1 and will be visible
                toolbarWnd = new Window()
                {
                    Style = app.Resources["FBWindowBase"] as Style,
                    DataContext = this,
                    Title = Title,
                    Width = bounds.Width,
                    Height = 56,
                    Left = bounds.Left,
                    Background = Brushes.Transparent,
                    Content = fullscreenBrd,
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    Topmost = true,
                    Opacity = 0
                };
                // Keeps the strip flush with the bottom of the monitor, e.g. a monitor bottom of
                // 1080 gives Top = 1080 - 56 = 1024.
                toolbarWnd.Top = bounds.Bottom - toolbarWnd.Height;
                toolbarWnd.Loaded += ToolbarWnd_Loaded;
                toolbarWnd.KeyDown += MetroWindow_KeyDown;

                // Track mouse movement
                if (MouseMoveTimer == null)
                {
                    MouseMoveTimer = new Timer(100);
                    MouseMoveTimer.Elapsed += FullscreenMouseMoveTimer_Elapsed;
                }
                // Reset so that the first detected movement takes the fade-in branch of
                // ShowFullscreenToolbar.
                toolbarVisible = false;

                // Hide timeline and title
                ShowAllMainUI(false);
                
                // Move focus to fullscreen window
                fullscreenWnd.Show();
                // Shown after the fullscreen window, so of the two topmost windows the toolbar
                // ends up above the player.
                toolbarWnd.Show();

                // Hide cursor
                ShowFullscreenCursor(false);
                // Seeding lastPos with the current cursor position means the first timer tick sees
                // no movement and does not show the toolbar at once.
                lastPos = new Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y);
                MouseMoveTimer.Start();
            }
            else
            {
                // Stopped first so that no tick touches windows that are being closed.
                MouseMoveTimer.Stop();
                toolbarWnd.Loaded -= ToolbarWnd_Loaded;
                toolbarWnd.KeyDown -= MetroWindow_KeyDown;

                // Stop animation
                toolbarWnd.BeginAnimation(OpacityProperty, null);
                (fullscreenBrd.Child as Grid).Children.Clear();
                fullscreenBrd.Child = null;

                // The toolbar is emptied before it closes and pnlPlay and btnFullscreen go back to
                // the main window; the player is handled the same way below.
                toolbarWnd.Content = null;
                gridPlayContainer.Children.Add(pnlPlay);
                pnlToolbarRight.Children.Add(btnFullscreen);
                toolbarWnd.Close();
                fullscreenBrd = null;

                // The Closing handler is detached and Content is cleared before Close, so this
                // close is not cancelled and turned into another toggle.
                fullscreenWnd.Activated -= FullscreenWnd_Activated;
                fullscreenWnd.Closing -= FullscreenWnd_Closing;
                fullscreenWnd.KeyDown -= MetroWindow_KeyDown;
                (fullscreenWnd.Content as Grid).Children.Clear();
                fullscreenWnd.Content = null;
                // Inserted at index 0 so the player is again the first child of gridVideoPlayer,
                // with the other children drawn above it.
                gridVideoPlayer.Children.Insert(0, videoPlayer);
                videoPlayer.SetBinding(VideoPlayer.VideoClipRectProperty, videoPlayerVideoClipRectBinding);
                fullscreenWnd.Close();
                fullscreenWnd = null;
                ShowAllMainUI(true);
                ShowFullscreenCursor(true);
            }

            // Runs at Render priority, after the layout change is queued, so the player sees its
            // new size; in fullscreen the player window is also brought to the foreground so it
            // receives keyboard input.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Fire changed event manually after layout
                videoPlayer.OnSizeChanged();
                if (FullscreenMode)
                {
                    BBUtils.win32SetForegroundWindow(new WindowInteropHelper(fullscreenWnd).EnsureHandle());
                }
            }), DispatcherPriority.Render);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// A click anywhere on the fullscreen player toggles playback; clicks that arrive after
        /// fullscreen has been left are ignored.
        /// </summary>
        private void FullscreenWnd_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!FullscreenMode)
            {
                return;
            }
            SwitchPlayback();
        }

        /// <summary>
        /// Make toolbar window a tool window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ToolbarWnd_Loaded(object sender, RoutedEventArgs e)
        {
            // The tool-window flag is ORed into the existing extended style, so the other style
            // bits are kept; the window handle exists by the time Loaded fires.
            WindowInteropHelper wih = new WindowInteropHelper(sender as Window);
            int exStyle = (int)BBUtils.GetWindowLong(wih.Handle, BBUtils.GetWindowLongFields.GWL_EXSTYLE);
            exStyle |= (int)BBUtils.ExtendedWindowStyles.WS_EX_TOOLWINDOW;
            BBUtils.SetWindowLong(wih.Handle, BBUtils.GetWindowLongFields.GWL_EXSTYLE, (IntPtr)exStyle);
        }

        /// <summary>
        /// winFormsCursorVisible makes each call act only on a real change, so every Cursor.Hide is
        /// matched by exactly one Cursor.Show; hiding happens only while FullscreenMode is true,
        /// while showing is allowed in any mode, which lets leaving fullscreen restore the cursor.
        /// </summary>
        private void ShowFullscreenCursor(bool show)
        {
            if (show && !winFormsCursorVisible)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "show");
                System.Windows.Forms.Cursor.Show();
                winFormsCursorVisible = true;
            }
            if (!show && winFormsCursorVisible && FullscreenMode)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "hide");
                System.Windows.Forms.Cursor.Hide();
                winFormsCursorVisible = false;
            }
        }
        
        /// <summary>
        /// This helps to get fullscreen window back on top if some external window took focus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FullscreenWnd_Activated(object sender, EventArgs e)
        {
            if (fullscreenWnd.Topmost)
            {
                fullscreenWnd.Topmost = false;
                fullscreenWnd.Topmost = true;
            }
        }

        /// <summary>
        /// While the window still holds the player, the close is cancelled and the toggle is posted
        /// at Background priority, so SwitchFullscreen runs after this event has finished instead
        /// of inside it; when SwitchFullscreen itself closes the window, Content is already null
        /// and the close goes ahead.
        /// </summary>
        private void FullscreenWnd_Closing(object sender, CancelEventArgs e)
        {
            if ((sender as Window).Content != null)
            {
                e.Cancel = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FullscreenMode = !FullscreenMode;
                }), DispatcherPriority.Background);
            }
        }
        private void ShowFullscreenToolbar(bool show)
        {
            if (show && !toolbarVisible)
            {
                // The fade time is proportional to the distance still to go, e.g. Opacity 0.4 and
                // toolbarFadeDur 0.5 give (1 - 0.4) * 0.5 = 0.3 s, so interrupting a fade-out does
                // not restart a full-length fade-in.
                double duration = (1 - toolbarWnd.Opacity) * toolbarFadeDur;
                DoubleAnimation animation = new DoubleAnimation(1, TimeSpan.FromSeconds(duration));
                toolbarWnd.BeginAnimation(OpacityProperty, animation);
                // Show is needed because a finished fade-out hides the window.
                toolbarWnd.Show();
                toolbarVisible = true;
            }
            if (!show && toolbarVisible)
            {
                double duration = toolbarWnd.Opacity * toolbarFadeDur;
                DoubleAnimation animation = new DoubleAnimation(0, TimeSpan.FromSeconds(duration));
                // The check stops a fade-out that was overtaken by a new fade-in from hiding a
                // toolbar that should stay visible.
                animation.Completed += delegate (object sender, EventArgs e)
                {
                    if (!toolbarVisible)
                    {
                        toolbarWnd.Hide();
                    }
                };
                toolbarWnd.BeginAnimation(OpacityProperty, animation);
                toolbarVisible = false;
            }
        }

        private void FullscreenMouseMoveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Invoke blocks the timer thread until the UI work is done, and all window and field
            // access happens on the UI thread.
            Dispatcher.Invoke(new Action(() =>
            {
                if (FullscreenMode && (fullscreenWnd.IsActive || toolbarWnd.IsActive))
                {
                    Point newPos = new Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Mouse position: {0}, {1}", newPos.X, newPos.Y);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "FullscreenWnd: {0}x{1}, ToolbarWnd: {2}x{3}", fullscreenWnd.ActualWidth, fullscreenWnd.ActualHeight, toolbarWnd.ActualWidth, toolbarWnd.ActualHeight);
                    // The toolbar area is the bottom strip of the fullscreen window, as tall as
                    // the toolbar window; it is passed through BBUtils.WPFWindowToPixels before
                    // being compared with the WinForms cursor position.
                    Rect toolbarPixelRect = BBUtils.WPFWindowToPixels(fullscreenWnd, 
                        new Rect(0, fullscreenWnd.ActualHeight - toolbarWnd.ActualHeight, fullscreenWnd.ActualWidth, toolbarWnd.ActualHeight));
                    bool overToolbar = toolbarPixelRect.Contains(newPos);
                    // Any change in X or Y counts as movement; with 100 ms ticks, the hide branch
                    // is reached at the first tick more than 1500 ms after the last move, and not
                    // at all while the cursor rests over the toolbar.
                    if (lastPos.X != newPos.X || lastPos.Y != newPos.Y)
                    {
                        // Show toolbar
                        BBLog.Info(MethodBase.GetCurrentMethod(), "New position, show toolbar");
                        ShowFullscreenCursor(true);
                        ShowFullscreenToolbar(true);
                        // Active window is one having keyboard focus, we need to recover it after mouse move
                        BBUtils.win32SetForegroundWindow(new WindowInteropHelper(toolbarWnd).EnsureHandle());
                        lastMove = DateTime.Now;
                        lastPos = newPos;
                    }
                    else if ((DateTime.Now - lastMove).TotalMilliseconds > 1500 && !overToolbar)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Not over toolbar, hide it");
                        // Hide toolbar
                        ShowFullscreenCursor(false);
                        ShowFullscreenToolbar(false);
                    }
                }
                else
                {
                    // When another application is active, the cursor and toolbar are hidden again
                    // on every tick; outside fullscreen the cursor call does nothing and only the
                    // toolbar fade applies.
                    if (FullscreenMode)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Fullscreen window and toolbar are not active");
                    }
                    // Hide toolbar
                    ShowFullscreenCursor(false);
                    ShowFullscreenToolbar(false);
                }
            }));
        }

        /// <summary>
        /// A project counts as empty only while editing, with no movie objects and nothing to undo
        /// or redo, so one undone edit still keeps the project.
        /// </summary>
        private bool IsProjectEmpty()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool res = IsEditing &&
                moManager.AllObjects.Count() == 0 &&
                !EditorCore.CanUndo && !EditorCore.CanRedo;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        private void UpdateProjectSources(FBRecordInfo info)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The list is rebuilt from scratch each time and stays empty when not editing; each
            // source is added at most once, in a fixed order.
            info.Sources.Clear();
            if (IsEditing)
            {
                if (moManager.AllObjects.Any(x =>
                    x is MovieObjectVideo &&
                    (x as MovieObjectVideo).MOBase.SubType !=
                    MovieObjectUISubType.VideoWebcam))
                {
                    info.Sources.Add(FBUtils.FBRecordSource.ProjectVideo);
                }
                if (moManager.AllObjects.Any(x =>
                    x is MovieObjectVideo &&
                    (x as MovieObjectVideo).MOBase.SubType ==
                    MovieObjectUISubType.VideoWebcam))
                {
                    info.Sources.Add(FBUtils.FBRecordSource.Webcam);
                }
                if (moManager.AllObjects.Any(x =>
                    x.HasAudioTrack))
                {
                    info.Sources.Add(FBUtils.FBRecordSource.ProjectAudio);
                }
                // Visual objects count here only if they are not videos, so a project with only
                // webcam clips gets Webcam but not ProjectVisual.
                if (moManager.AllObjects.Any(x =>
                    x.IsVisual && !(x is MovieObjectVideo)))
                {
                    info.Sources.Add(FBUtils.FBRecordSource.ProjectVisual);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stamps the current record with the editor's size, duration, frame rate and access time,
        /// then removes it from the records list if the project is empty, or otherwise adds it if
        /// no record with an equal ProjectPath exists and refreshes its thumbnail.
        /// </summary>
        private void UpdateProjectProperties()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FBRecordInfo info = MainParams.RecordInfo;
            if (info != null)
            {
                info.LastAccessTime = DateTime.Now;
                info.Width = EditorCore.VideoWidth;
                info.Height = EditorCore.VideoHeight;
                info.Duration = EditorCore.VideoDuration;
                info.FPS = EditorCore.VideoFPS;
                info.New = false;
                UpdateProjectSources(info);

                if (IsProjectEmpty())
                {
                    // If project is empty, remove it from records list
                    app.recordsList.Remove(info.Id);
                }
                else
                {
                    // Add to recordsList if not present
                    if (!app.recordsList.Files.Any(x => BBUtils.PathsEqual(x.ProjectPath, EditorCore.ProjectPath)))
                    {
                        app.recordsList.Add(info);
                    }
                    // Update thumbnail
                    UpdateThumbnail(info);
                }
            }
            // Save, even if empty
            app.recordsList.Save(false);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void CreateProjectStat()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FBRecordInfo info = MainParams.RecordInfo;
            if (info != null)
            {
                // Duration is multiplied by 1000 and truncated by the cast, e.g. 12.3456 becomes
                // 12345.
                var stat = new FB_UpdateProjectStat(info.Id)
                {
                    Duration = (long)(info.Duration * 1000),
                    Width = info.Width,
                    Height = info.Height,
                    CreationTime = info.CreationTime.ToUniversalTime()
                };
                if (!string.IsNullOrEmpty(info.Path) && !string.IsNullOrEmpty(info.Id))
                {
                    // Here info.Id must be in GUID format, because Guid.Parse throws on any other
                    // text.
                    stat.MovieId = Guid.Parse(info.Id);
                }
                var objects = moManager.AllObjects.ToArray();
                // Transitions are taken from the siblings of all objects; ObjectsCount includes
                // them, while TransitionsCount leaves out cross-fade-in siblings.
                var transitions = objects.SelectMany(x => x.Siblings).ToArray();
                stat.ObjectsCount = objects.Length + transitions.Length;
                stat.TransitionsCount = transitions.Count(x => x is MovieObjectTransition && !(x is MovieObjectCrossFadeIn));
                // Video objects whose media has a .gif extension, in any letter case, are not
                // counted as clips.
                stat.VideoClipsCount = objects.Count(x => x is MovieObjectVideo && System.IO.Path.GetExtension(x.MediaName).ToLower() != ".gif");

                app.fbStats.UpdateProjectStat(stat);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// The timeline selection is captured before the command and restored only on success; a
        /// failed command shows an error dialog, and any other result only logs the exit.
        /// </summary>
        public void SmoothCursor(MovieObjectCursor cursorObj, double tauIdleSecs, double tauDragSecs, double dragTimeoutSecs, bool estimateTauIdleFromMousePointerFPS, double tauNumerator)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            var selObjects = timeline.GetSelectedObjects(false);
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(),
                cursorObj, tauIdleSecs, tauDragSecs, dragTimeoutSecs, estimateTauIdleFromMousePointerFPS, tauNumerator);
            CommandResult result = ExecuteCommand(() =>
            {
                return cursorObj.SmoothCursor(tauIdleSecs, tauDragSecs, dragTimeoutSecs, estimateTauIdleFromMousePointerFPS, tauNumerator) ? CommandResult.Success : CommandResult.Failed;
            }, methodInfo, true, true, CommandLoaderMode.ShowWithDelay);
            if (result == CommandResult.Success)
            {
                timeline.SetSelectedMovieObjects(selObjects, false);
            }
            else if (result == CommandResult.Failed)
            {
                BBDialog.Show(Properties.Resources.Failed_performing_operation, "Smooth cursor", BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);

            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
