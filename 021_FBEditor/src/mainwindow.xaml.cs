/*
 * Hosts the editor control in the main window and connects the window lifecycle, saved placement,
 * test menus and a small text command interface to it. The constructor fills the graphics engine
 * list, gives the editor control the app settings and calls SetupUI. SetupUI restores the saved
 * bounds, clamped to the virtual screen, and seeds the last-known state, size and location fields.
 * The StateChanged, SizeChanged and LocationChanged handlers keep those fields current only while
 * the window is restored. Closing copies them into the settings, and Closed runs DoOnWindowClose,
 * which closes the video and saves settings once. Most menu handlers check the editor, its core
 * and the project, then call one scene operation or open a test window bound to the editor.
 * CommandProcessor takes verb lists such as get movie length and runs them on the Dispatcher when
 * called from another thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Diagnostics;
using Syncfusion.Windows.Shared;
using FBRecorderCore;
using FBUtils;
using System.Reflection;

using BBLogLibraryCore;
using FBEditorWrappersAndHelpers;
using FBEditor.Properties;
using BBCustomControls;


namespace FBEditor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// The App instance, cast from Application.Current and cached, so every handler reads and
        /// writes the same editorSettings that the constructor hands to the editor control.
        /// </summary>
        private App app;
        /// <summary>
        /// Released in DoOnWindowClose. When it is non-null, Free is called and the field is set to
        /// null, so a second pass through that method skips it.
        /// </summary>
        private TCommandLineProcessor pCommandLineProcessor = null;
        /// <summary>
        /// Set by DoOnWindowClose after the video is closed and settings are saved. The Closed
        /// handler and the finalizer both go through that method, and this flag limits the
        /// close-and-save work to the first call. It is public, so other code can read or set it.
        /// </summary>
        public bool closeEventCalled = false;

        /// <summary>
        /// Last WindowState that was not Minimized. Minimized is never stored, so a window closed
        /// while minimized is saved with the state it had before.
        /// </summary>
        private WindowState lastWindowState;
        /// <summary>
        /// Width and height seen only while the window was in Normal state, so maximized sizes
        /// never replace the restore size. Both start at 0, and a saved width or height of 0 makes
        /// SetupUI skip restoring placement on the next start.
        /// </summary>
        private double lastWindowWidth;
        private double lastWindowHeight;
        /// <summary>
        /// They start as NaN and are set by SetupUI or LocationChanged. ChromelessWindow_Closing
        /// writes whatever they hold into MainWindowRect.
        /// </summary>
        private double lastWindowLeft = Double.NaN;
        private double lastWindowTop = Double.NaN;

        /// <summary>
        /// Progress callback with a (current, total) shape. It returns true on every call and reads
        /// neither argument.
        /// </summary>
        public bool ProgressorCallback(long i64Current, long i64Total)
        {
            return true;
        }



        /// <summary>
        /// Order matters here. InitializeComponent must run before the combo boxes and videoEditor
        /// are touched, and the editor gets its settings before SetupUI reads volume and placement
        /// from them.
        /// </summary>
        public MainWindow()
        {
            app = (App)Application.Current;
            this.InitializeComponent();

            // Fills the engine list in the order AUTO, GDI, D3D. Setting SelectedIndex to 0 picks
            // AUTO and can raise cbGraphicsEngine_SelectionChanged, which passes the choice to the
            // player's editor.
            cbGraphicsEngine.Items.Add(FBTypesCore.TFBGraphicsManagerTypeCore.AUTO);
            cbGraphicsEngine.Items.Add(FBTypesCore.TFBGraphicsManagerTypeCore.TFBGMUseGDI);
            cbGraphicsEngine.Items.Add(FBTypesCore.TFBGraphicsManagerTypeCore.TFBGMUseD3D);
            cbGraphicsEngine.SelectedIndex = 0;

            // The editor control is given the app's settings here, before SetupUI sets its
            // VolumeLevel from them.
            videoEditor.editorSettings = app.editorSettings;

            // Called with skipLocationSet left false, so the saved window placement is restored at
            // construction.
            SetupUI();
        }

        /// <summary>
        /// The finalizer runs on the finalizer thread, so it posts DoOnWindowClose, which touches
        /// the editor control and saves settings, to the window's Dispatcher; closeEventCalled
        /// keeps that work to one pass if Closed already ran.
        /// </summary>
        ~MainWindow()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Dispatcher.BeginInvoke(new Action(DoOnWindowClose));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs before Closed. The placement captured by the state, size and location handlers is
        /// stored into the settings here, and DoOnWindowClose saves it later through SaveSettings.
        /// Placing these assignments after the save would leave them out of the saved file.
        /// </summary>
        private void ChromelessWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Example: the window is restored at 100,50 with size 1280x720 and then maximized. The
            // size and location handlers ignore the maximized bounds, so the rect stays
            // 100,50,1280,720 and MainWindowState becomes Maximized.
            app.editorSettings.MainWindowRect = new Rect(lastWindowLeft, lastWindowTop, lastWindowWidth, lastWindowHeight);
            app.editorSettings.MainWindowState = lastWindowState;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The normal shutdown path. The finalizer reaches the same method through the Dispatcher.
        /// </summary>
        private void ChromelessWindow_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            DoOnWindowClose();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void DoOnWindowClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter closeEventCalled = {0}", closeEventCalled);
            // The first caller closes the video and then saves the settings with checkLoad true.
            // Later callers skip both steps.
            if (!closeEventCalled)
            {
                videoEditor.CloseVideo();
                SaveSettings(true);

                closeEventCalled = true;
            }

            // This check sits outside the flag check, so the processor is released even when the
            // close work already ran.
            if (pCommandLineProcessor != null)
            {
                pCommandLineProcessor.Free();
                pCommandLineProcessor = null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Minimized is ignored so the window never reopens minimized. Normal and Maximized are
        /// both recorded.
        /// </summary>
        private void ChromelessWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState != WindowState.Minimized)
            {
                lastWindowState = WindowState;
            }
        }

        /// <summary>
        /// Width and Height are read instead of the event's NewSize, and only in Normal state, so
        /// the recorded size is the restore size.
        /// </summary>
        private void ChromelessWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                lastWindowWidth = Width;
                lastWindowHeight = Height;
            }
        }

        /// <summary>
        /// The same Normal-only rule applies to position, so moves while maximized do not change
        /// the recorded left and top.
        /// </summary>
        private void ChromelessWindow_LocationChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                lastWindowLeft = Left;
                lastWindowTop = Top;
            }
        }

        /// <summary>
        /// When skipLocationSet is true, only the provider list, window state, recorded fields and
        /// volume are applied, and the window is not moved or resized.
        /// </summary>
        private void SetupUI(bool skipLocationSet = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");


            // Lists every value of the media reader provider enum and preselects
            // TMediaReaderProviderBest. Setting the selection raises
            // cbMediaReaderProvider_SelectionChanged, whose null checks skip the core update if no
            // editor core exists yet.
            cbMediaReaderProvider.ItemsSource = Enum.GetValues(typeof(FBMediaInfoCore.TMediaReaderProviderCore)).Cast<FBMediaInfoCore.TMediaReaderProviderCore>();
            cbMediaReaderProvider.SelectedItem = FBMediaInfoCore.TMediaReaderProviderCore.TMediaReaderProviderBest;

            // Placement is restored only when the saved rect has positive width and height. A
            // zero-size rect leaves WPF's default startup location in place.
            if (!skipLocationSet && (app.editorSettings.MainWindowRect.Width > 0) && (app.editorSettings.MainWindowRect.Height > 0))
            {
                // Clamping order: size is capped to the virtual screen, then X and Y are lowered
                // so the right and bottom edges fit, then raised to the virtual screen's left and
                // top. Example with a 1920x1080 virtual screen at 0,0 and a saved rect
                // 1800,900,1000,600: the size stays, X = min(1800, 920) = 920, Y = min(900, 480) =
                // 480, and the Max steps keep 920,480.
                app.editorSettings.MainWindowRect.Width = Math.Min(app.editorSettings.MainWindowRect.Width, SystemParameters.VirtualScreenWidth);
                app.editorSettings.MainWindowRect.Height = Math.Min(app.editorSettings.MainWindowRect.Height, SystemParameters.VirtualScreenHeight);
                app.editorSettings.MainWindowRect.X = Math.Min(app.editorSettings.MainWindowRect.X, SystemParameters.VirtualScreenWidth - app.editorSettings.MainWindowRect.Width);
                app.editorSettings.MainWindowRect.Y = Math.Min(app.editorSettings.MainWindowRect.Y, SystemParameters.VirtualScreenHeight - app.editorSettings.MainWindowRect.Height);

                app.editorSettings.MainWindowRect.X = Math.Max(app.editorSettings.MainWindowRect.X, SystemParameters.VirtualScreenLeft);
                app.editorSettings.MainWindowRect.Y = Math.Max(app.editorSettings.MainWindowRect.Y, SystemParameters.VirtualScreenTop);

                // Manual is needed, otherwise WPF would place the window itself and ignore the
                // Left and Top set next.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = app.editorSettings.MainWindowRect.Left;
                Top = app.editorSettings.MainWindowRect.Top;
                Width = app.editorSettings.MainWindowRect.Width;
                Height = app.editorSettings.MainWindowRect.Height;

                //it doesn't invoke the events when it's set before Show call
                lastWindowLeft = Left;
                lastWindowTop = Top;
            }

            // Applied even when no rect was restored. A saved Minimized value cannot appear,
            // because the state handler never records it.
            WindowState = app.editorSettings.MainWindowState;

            // The three handlers are called directly with null sender and args, which they never
            // read. This seeds lastWindowState, and in Normal state also the size and position
            // fields, from the current window values.
            ChromelessWindow_StateChanged(null, null);
            ChromelessWindow_SizeChanged(null, null);
            ChromelessWindow_LocationChanged(null, null);
            // The settings value is multiplied by 100 for the control, so MasterVolume 0.75
            // becomes a VolumeLevel of 75. videoEditor_VolumeLevelChanged reverses this.
            videoEditor.VolumeLevel = app.editorSettings.MasterVolume * 100;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void videoEditor_VolumeLevelChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Inverse of the scaling in SetupUI: a level of 40 is stored as 0.4.
            app.editorSettings.MasterVolume = videoEditor.VolumeLevel / 100;
        }

        /// <summary>
        /// Builds or reopens a test project under the projects folder. A fixed video is imported
        /// into a fixed project file only when that file is missing, and the file is opened only if
        /// it exists afterwards, so a failed import skips editing.
        /// </summary>
        public void DoTest()
        {
            String projectDir = Path.Combine(app.editorSettings.ProjectsFolder, "FBv6TestProject");
            String projectFile = Path.Combine(projectDir, "FBv6TestProject" + FBProjectSettings.ProjectExtension);

            if (!File.Exists(projectFile))
            {
                videoEditor.ImportVideo("C:/dev/FBGames/FBv6/Temp/TestProject/video.mp4", projectFile);
            }

            if (File.Exists(projectFile))
            {
                StartEdit(projectFile);
            }
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the test menu. A visible menu is closed. Otherwise the menu is anchored to
            // the clicked button with a vertical offset equal to the button's height, so it opens
            // just below it.
            if (menuTest.IsVisible)
            {
                menuTest.IsOpen = false;
            }
            else
            {
                menuTest.IsEnabled = true;
                menuTest.PlacementTarget = sender as Button; ;
                menuTest.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
                menuTest.VerticalOffset = (sender as Button).ActualHeight;
                menuTest.IsOpen = true;
            }
        }

        /// <summary>
        /// Opens the project picked in a file dialog that starts in the projects folder. Cancelling
        /// does nothing.
        /// </summary>
        private void btnOpenProject_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = Properties.Resources.Open_Project;
            dlg.Filter = Properties.Resources.Project_Dialog_Filter;
            dlg.InitialDirectory = app.editorSettings.ProjectsFolder;

            if (dlg.ShowDialog() == true)
            {
                StartEdit(dlg.FileName);
            }
        }

        /// <summary>
        /// Asks for two confirmations: first a video file, then an OK/Cancel box naming the folder
        /// for the new project. ImportVideo returns the project file path, and an empty or null
        /// result means nothing is opened.
        /// </summary>
        private void btnCreateProject_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Import Video";
            dlg.Filter = "MP4|*.mp4|All files|*.*";

            if (dlg.ShowDialog() == true)
            {
                // The line break splits the message so the projects folder appears on its own
                // second line.
                if (BBDialog.Show("FlashBack will create a new project for your video in:\r\n" + app.editorSettings.ProjectsFolder,
                    Title, BBMessageBoxButtons.OKCancel, BBMessageBoxIcon.Exclamation) == BBDialogResult.OK)
                {
                    String projectFile = videoEditor.ImportVideo(dlg.FileName);

                    if (!String.IsNullOrEmpty(projectFile))
                    {
                        StartEdit(projectFile);
                    }
                }
            }
        }

        /// <summary>
        /// Creates an empty project, waits until the editor has opened it, then returns the editor
        /// control. It returns null when no project file was made. btnCreateFromFBR_Click passes
        /// this method as a delegate to the import window. AutoLog in a using block logs entry and
        /// exit around the whole body, including both return paths.
        /// </summary>
        private async Task<FBEditorControls.VideoEditor> CreateEmptyProject()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                String projectFile = videoEditor.CreateEmptyProject();

                if (!String.IsNullOrEmpty(projectFile))
                {
                    await StartEditAndWait(projectFile);

                    return videoEditor;
                }

                return null;
            }
        }

        /// <summary>
        /// As an async void handler, the click returns at the first await. Exceptions from
        /// CreateEmptyProject are raised on the Dispatcher's context, not returned to the caller.
        /// </summary>
        private async void btnCreateEmptyProject_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            await CreateEmptyProject();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCloseProject_Click(object sender, RoutedEventArgs e)
        {
            videoEditor.CloseVideo();
        }

        private void btnOpenProjectsFolder_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(videoEditor.editorSettings.ProjectsFolder);
        }

        private void btnImportMediaTest_Click(object sender, RoutedEventArgs e)
        {
            videoEditor.ImportMedia(@"d:\sample_noaudio.mp4");
        }


        /// <summary>
        /// The task from EditVideo is not awaited, so this method returns before the project is
        /// open, and any exception stays in that task. TimelineScale is reset to 0 before each
        /// open. StartEditAndWait does the same reset but awaits the task.
        /// </summary>
        public void StartEdit(String path)
        {
            videoEditor.TimelineScale = 0;

            videoEditor.EditVideo(path, 0).ConfigureAwait(false);
        }

        public async Task StartEditAndWait(String path)
        {
            videoEditor.TimelineScale = 0;

            // ConfigureAwait(false) only affects code after this await inside the method, and
            // there is none. Callers that await the returned task resume on their own context.
            await videoEditor.EditVideo(path, 0).ConfigureAwait(false);
        }

        private void FinishEdit()
        {
            videoEditor.CloseVideo();
        }

        private void menuTestItem_Click(object sender, RoutedEventArgs e)
        {
            videoEditor.DisplayMovieObjects();
        }

        /// <summary>
        /// State round trip: writes a UTF-16 string into a memory stream as custom data and saves
        /// the editor state to a fixed file with it. It then queries the state info and loads the
        /// state back, refreshing the player on success, and reads the stream after each step.
        /// </summary>
        private void TestStates()
        {
            String customData = "Test custom data";
            var stream = new MemoryStream(1024);
            // UnicodeEncoding is UTF-16 little-endian with two bytes per char, so the 16-character
            // string becomes 32 bytes.
            var unicode = new System.Text.UnicodeEncoding();
            var bytes = unicode.GetBytes(customData);
            stream.Write(bytes, 0, bytes.Length);

            videoEditor.EditorCore.FBVideoAudioPlayerCore.Stop(); // it loads some objects to memory, so it is necessary to stop
            videoEditor.EditorCore.FBEditorCore.SaveState("C:/dev/FBGames/FBv6/Temp/TestProject/EditorStates/test.state", stream);

            Int32 dataLength = 0;
            FBEditorCore.TFBEditorCore.GetStateInfo("C:/dev/FBGames/FBv6/Temp/TestProject/EditorStates/test.state", stream, out dataLength);

            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            customData = unicode.GetString(bytes);

            // The scene is updated and the player refreshed only when LoadState returns true.
            if (videoEditor.EditorCore.FBEditorCore.LoadState("C:/dev/FBGames/FBv6/Temp/TestProject", "C:/dev/FBGames/FBv6/Temp/TestProject/EditorStates/test.state", stream))
            {
                videoEditor.EditorCore.FBVideoAudioPlayerCore.UpdateScene();
                videoEditor.EditorCore.FBVideoAudioPlayerCore.Refresh();
            }

            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            customData = unicode.GetString(bytes);
        }

        /// <summary>
        /// Media-info progress callback. It returns true every time and ignores its arguments.
        /// </summary>
        public bool OnReadMediaInfoProgress(int iCurrentTrack, int iTotalTracks, long lCurrent, long lTotal)
        {
            return true;
        }

        /// <summary>
        /// Reads media info with the FFMPEG provider. Each track that is both a video track and
        /// bitmap format is inserted at position 100000 with depth 100, and the view is refreshed.
        /// Each failed insert shows its own error box, and an unreadable file shows one box and
        /// inserts nothing.
        /// </summary>
        private void TestInsertMedia()
        {
            FBMediaInfoCore.TFBMediaInformationCore pMediaInfo = FBMediaInfoCore.TFBMediaInformationCore.ReadMediaInformation("C:/dev/FBGames/FBv6/Temp/TestProject/test.mp4", FBMediaInfoCore.TMediaReaderProviderCore.TMediaReaderProviderFFMPEG, OnReadMediaInfoProgress);
            if (pMediaInfo.CanUse)
            {
                foreach (FBMediaInfoCore.TMediaTrackInfoCore item in pMediaInfo.VideoTracks)
                {
                    if ((item.mttType == FBMediaInfoCore.TMediaTrackTypeCore.mttVideo) && (item.mtfFormat == FBMediaInfoCore.TMediaTrackFormatCore.TMediaTrackFormatBitmap))
                    {
                        FBEditorCore.TFBMovieObjectCore pMovieObject = null;

                        if (videoEditor.EditorCore.FBSceneCore.InsertVideoTrack(100000, "test.mp4", item.i32TrackIndex, ref pMovieObject))
                        {
                            pMovieObject.Depth = 100;
                            videoEditor.EditorCore.Refresh();
                        }
                        else
                        {
                            MessageBox.Show("Unable to insert png track", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show("Unable to read media file information", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Attaches a UTF-16 string stream to the first movie object as CustomData, then saves and
        /// reloads the editor state with that same stream. Finally it reads object 0's CustomData
        /// back into a string. Needs at least one movie object.
        /// </summary>
        public void TestObjectsCustomDataAndStates()
        {
            Stream MiscData = new MemoryStream(1024);
            String customData = "object's test custom data";
            var unicode = new System.Text.UnicodeEncoding();
            var bytes = unicode.GetBytes(customData);
            MiscData.Write(bytes, 0, bytes.Length);
            videoEditor.EditorCore.FBSceneCore.MovieObjects[0].CustomData = MiscData;

            videoEditor.EditorCore.FBEditorCore.SaveState("C:/dev/FBGames/FBv6/Temp/TestProject/EditorStates/test.state", MiscData);
            videoEditor.EditorCore.FBEditorCore.LoadState("C:/dev/FBGames/FBv6/Temp/TestProject", "C:/dev/FBGames/FBv6/Temp/TestProject/EditorStates/test.state", MiscData);

            MiscData = videoEditor.EditorCore.FBSceneCore.MovieObjects[0].CustomData;
            bytes = new byte[MiscData.Length];
            MiscData.Read(bytes, 0, (int)MiscData.Length);
            customData = unicode.GetString(bytes);
        }

        /// <summary>
        /// Encodes the second movie object's CurrentImage as a one-frame PNG at a fixed path.
        /// FileMode.Create replaces any file already there.
        /// </summary>
        public void TestObjectsImage()
        {
            BitmapSource image = videoEditor.EditorCore.FBSceneCore.MovieObjects[1].CurrentImage;
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var stream = new FileStream("d:/test.png", FileMode.Create))
                encoder.Save(stream);
        }

        /// <summary>
        /// Sets depths 1, 2 and 1 on the first three objects, so objects 0 and 2 share a depth,
        /// then refreshes. Needs at least three objects.
        /// </summary>
        public void TestObjectPosition()
        {
            videoEditor.EditorCore.FBSceneCore.MovieObjects[0].Depth = 1;
            videoEditor.EditorCore.FBSceneCore.MovieObjects[1].Depth = 2;
            videoEditor.EditorCore.FBSceneCore.MovieObjects[2].Depth = 1;
            videoEditor.EditorCore.Refresh();
        }

        /// <summary>
        /// Scene positions and lengths here are in audio samples. At 48000 Hz, the first argument
        /// is 48000*12 = 576000 (12 s) and the second is 48000/20 = 2400 (50 ms). The integer
        /// division truncates, so 44100/20 gives 2205.
        /// </summary>
        private void TestInsertImage()
        {
            //test new image track
            FBEditorCore.TFBMovieObjectCore pNewImageObject = null;
            Int64 i64NewPos = videoEditor.EditorCore.FBSceneCore.AudioSampleRate / 20;
            videoEditor.EditorCore.FBSceneCore.InsertImageFile(videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 12, i64NewPos, "test.png", ref pNewImageObject);
            pNewImageObject.Depth = 100;
            // FilenamesRelative is read before and after UpdateImageObject, and once more at
            // editor level. The values are held only in locals.
            var files1 = pNewImageObject.FilenamesRelative;

            //test update image
            pNewImageObject.UpdateImageObject("test1.jpg");
            var files2 = pNewImageObject.FilenamesRelative;

            videoEditor.EditorCore.Refresh();
            BitmapSource bs = pNewImageObject.CurrentImage;
            var files3 = videoEditor.EditorCore.FBEditorCore.FilenamesRelative;
        }

        /// <summary>
        /// Converts a GIF at a fixed path into an MP4 with a PNG track, passing OnEditorProgress
        /// and 10. A false result shows an error box.
        /// </summary>
        private void TestConvertGifToMp4()
        {
            if (!FBEditorCore.TFBEditorCore.ConvertGifToMp4WithPngTrack("d:/sample.gif", "C:/dev/FBGames/FBv6/Temp/TestProject/test.mp4", OnEditorProgress, 10))
            {
                MessageBox.Show("Error converting", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Editor progress callback that logs the current value and returns true on every call.
        /// </summary>
        public bool OnEditorProgress(long lCurrent, long lTotal)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "current {0}", lCurrent);

            return true;
        }

        private void TestProgressor()
        {
            // OnEditorProgress is assigned, not added, so it replaces any earlier handler on the
            // core's progress property.
            videoEditor.EditorCore.FBEditorCore.OnProgressEvent = new FBEditorCore.TProgressorEvent(OnEditorProgress);
        }

        /// <summary>
        /// The progress handler is set before CloseProject and CreateProject, so progress from both
        /// calls reaches OnEditorProgress.
        /// </summary>
        private void TestCloseOpenProjectWithNewFile()
        {
            videoEditor.EditorCore.FBEditorCore.OnProgressEvent = new FBEditorCore.TProgressorEvent(OnEditorProgress);
            videoEditor.EditorCore.FBEditorCore.CloseProject();
            videoEditor.EditorCore.FBEditorCore.CreateProject("C:/dev/FBGames/FBv6/Temp/TestProject", "video.mp4");
        }

        private void TestPlaySpeed()
        {
            // PlaySpeedFactor is a (numerator, denominator) pair, so (1, 8) means one eighth.
            videoEditor.EditorCore.FBVideoAudioPlayerCore.PlaySpeedFactor = new Tuple<Int64, Int64>(1, 8);
        }

        private void TestRemoveObject()
        {
            // Removes the first movie object. Needs at least one.
            videoEditor.EditorCore.FBSceneCore.MovieObjects[0].Remove();
        }

        /// <summary>
        /// ToList is called twice, giving two separate lists. VideoTracks[0] assumes a usable file
        /// has at least one video track.
        /// </summary>
        private void TestReadMediaInfo()
        {
            FBMediaInfoCore.TFBMediaInformationCore pMediaInfo = FBMediaInfoCore.TFBMediaInformationCore.ReadMediaInformation("D:/flower2.gif", FBMediaInfoCore.TMediaReaderProviderCore.TMediaReaderProviderFFMPEG, OnReadMediaInfoProgress);
            if (pMediaInfo.CanUse)
            {
                var videoTrackList = pMediaInfo.VideoTracks.ToList();
                var videoTrackCopy = pMediaInfo.VideoTracks.ToList();

                var videoTracks = pMediaInfo.VideoTracks;
                var item = pMediaInfo.VideoTracks[0];
            }
        }

        /// <summary>
        /// The same reads as TestReadMediaInfo, run on a bitmap image file.
        /// </summary>
        private void TestReadMediaInfoFromImage()
        {
            FBMediaInfoCore.TFBMediaInformationCore pMediaInfo = FBMediaInfoCore.TFBMediaInformationCore.ReadMediaInformation("D:/test1.bmp", 
                FBMediaInfoCore.TMediaReaderProviderCore.TMediaReaderProviderFFMPEG, OnReadMediaInfoProgress);
            if (pMediaInfo.CanUse)
            {
                var videoTrackList = pMediaInfo.VideoTracks.ToList();
                var videoTrackCopy = pMediaInfo.VideoTracks.ToList();

                var videoTracks = pMediaInfo.VideoTracks;
                var item = pMediaInfo.VideoTracks[0];
            }
        }

        /// <summary>
        /// For a usable MP3, reads its audio tracks and inserts track 0 of the file at scene
        /// position 0. The insert result is not checked.
        /// </summary>
        private void TestReadMediaInfoFromMp3()
        {
            FBMediaInfoCore.TFBMediaInformationCore pMediaInfo = FBMediaInfoCore.TFBMediaInformationCore.ReadMediaInformation("C:/dev/FBGames/FBv6/Temp/TestProject/test.mp3", FBMediaInfoCore.TMediaReaderProviderCore.TMediaReaderProviderFFMPEG, OnReadMediaInfoProgress);
            if (pMediaInfo.CanUse)
            {
                var audioTracks = pMediaInfo.AudioTracks;

                FBEditorCore.TFBMovieObjectCore pMovieObject = null;

                videoEditor.EditorCore.FBSceneCore.InsertAudioTrack(0, "test.mp3", 0, ref pMovieObject);
            }
        }

        /// <summary>
        /// The same steps as the MP3 variant, for a WAV file.
        /// </summary>
        private void TestReadMediaInfoFromWav()
        {
            FBMediaInfoCore.TFBMediaInformationCore pMediaInfo = FBMediaInfoCore.TFBMediaInformationCore.ReadMediaInformation("C:/dev/FBGames/FBv6/Temp/TestProject/test.wav", FBMediaInfoCore.TMediaReaderProviderCore.TMediaReaderProviderFFMPEG, OnReadMediaInfoProgress);
            if (pMediaInfo.CanUse)
            {
                var audioTracks = pMediaInfo.AudioTracks;

                FBEditorCore.TFBMovieObjectCore pMovieObject = null;

                videoEditor.EditorCore.FBSceneCore.InsertAudioTrack(0, "test.wav", 0, ref pMovieObject);
            }
        }


        /// <summary>
        /// Walks the second object's segments, reading scene-sample start and length plus start and
        /// end times stored as (numerator, denominator) pairs. The Int64 division truncates, so (7,
        /// 2) gives 3. The first object is then split at sample 480000, which is 10 s at 48000 Hz.
        /// </summary>
        private void TestSegments()
        {
            FBEditorCore.TFBMovieObjectsListCore pObjects = videoEditor.EditorCore.FBSceneCore.MovieObjects;
            foreach (FBEditorCore.TFBMovieObjectSegment segment in pObjects[1].Segments)
            {
                Int64 from = segment.FromSceneAudioSample;
                Int64 length = segment.LengthSceneAudioSamples;
                Int64 fromInclude = segment.StartIncludingAtSecs.Item1 / segment.StartIncludingAtSecs.Item2;
                Int64 fromExclude = segment.EndExcludingAtSecs.Item1 / segment.EndExcludingAtSecs.Item2;

            }

            pObjects[0].Split(480000, false);
        }

        /// <summary>
        /// Export setup: one video track at 800x600 using the scene's FPS. An AAC audio track is
        /// added only when EnumerateAACEncoders returns at least one entry, and the first entry is
        /// used. The range arguments are 0, 0 and the target is a fixed MP4 path.
        /// </summary>
        private void TestExportToMp4()
        {
            FBEditorCore.TFBVideoAudioExporterCore pExporter = new FBEditorCore.TFBVideoAudioExporterCore(videoEditor.EditorCore.FBSceneCore);
            FBTypesCore.TFBVideoAudioExportParametersCore pParams = new FBTypesCore.TFBVideoAudioExportParametersCore();

            pParams.i32VideoTracks = 1;

            FBTypesCore.TVideoEncoderInfoCore[] pVEncoders = FBTypesCore.TFBVideoEncoderParametersCore.EnumerateH264Encoders(false);
            FBTypesCore.TAudioEncoderInfoCore[] pAEncoders = FBTypesCore.TFBAudioEncoderParametersCore.EnumerateAACEncoders();

            if (pAEncoders.Length != 0)
            {
                pParams.i32AudioTracks = 1;
                pParams.FBAudioEncoderParameters = new FBTypesCore.TFBAudioEncoderParametersCore[1];
                pParams.FBAudioEncoderParameters[0] = new FBTypesCore.TFBAudioEncoderParametersCore();

                pParams.FBAudioEncoderParameters[0].EncoderInfo = pAEncoders[0];
            }
            
            FBTypesCore.TVideoEncoderInfoCore pVEncoderInfo = new FBTypesCore.TVideoEncoderInfoCore();

            // The loop keeps overwriting, so the last software (non-hardware) H.264 encoder in
            // enumeration order wins. If there is none, the default-constructed encoder info
            // created above is used.
            foreach (FBTypesCore.TVideoEncoderInfoCore item in pVEncoders)
            {
                if (!item.bHardware)
                {
                    pVEncoderInfo = item;
                }
            }

            pParams.FBVideoAudioExportType = FBTypesCore.TFBVideoAudioExportTypeCore.expfile_MP4;
            pParams.FBVideoEncoderParameters = new FBTypesCore.TFBVideoEncoderParametersCore[pParams.i32VideoTracks];
            for (int i = 0; i < pParams.i32VideoTracks; i++)
            {
                pParams.FBVideoEncoderParameters[i] = new FBTypesCore.TFBVideoEncoderParametersCore();
                pParams.FBVideoEncoderParameters[i].EncoderInfo = pVEncoderInfo;
                pParams.FBVideoEncoderParameters[i].i32VideoWidth = 800;
                pParams.FBVideoEncoderParameters[i].i32VideoHeight = 600;
                pParams.FBVideoEncoderParameters[i].tFPS = videoEditor.EditorCore.FBSceneCore.FPS;
            }
            pExporter.Export(0, 0, "d:/test.mp4", pParams, OnEditorProgress);
        }

        /// <summary>
        /// GIF export at 640x480 with a default encoder info and no audio parameters. tFPS (1, 2)
        /// is half a frame per second, or one frame every two seconds.
        /// </summary>
        private void TestExportToGif()
        {
            FBEditorCore.TFBVideoAudioExporterCore pExporter = new FBEditorCore.TFBVideoAudioExporterCore(videoEditor.EditorCore.FBSceneCore);
            FBTypesCore.TFBVideoAudioExportParametersCore pParams = new FBTypesCore.TFBVideoAudioExportParametersCore();
            pParams.i32VideoTracks = 1;
            pParams.FBVideoAudioExportType = FBTypesCore.TFBVideoAudioExportTypeCore.TFBVideoAudioExportTypeGif;
            pParams.FBVideoEncoderParameters = new FBTypesCore.TFBVideoEncoderParametersCore[pParams.i32VideoTracks];
            pParams.FBVideoEncoderParameters[0] = new FBTypesCore.TFBVideoEncoderParametersCore();
            pParams.FBVideoEncoderParameters[0].EncoderInfo = new FBTypesCore.TVideoEncoderInfoCore();
            pParams.FBVideoEncoderParameters[0].i32VideoWidth = 640;
            pParams.FBVideoEncoderParameters[0].i32VideoHeight = 480;
            pParams.FBVideoEncoderParameters[0].tFPS = new Tuple<Int64, Int64>(1, 2);
            pExporter.Export(0, 0, "d:/test.gif", pParams, OnEditorProgress);
        }

        private void TestRemovePart()
        {
            // The ID array limits the deletion to the first object. Both sample arguments are 20 s
            // worth of samples, for example 960000 at 48000 Hz.
            Int32[] ids = new Int32[1];
            ids[0] = videoEditor.EditorCore.FBSceneCore.MovieObjects[0].Id;
            if (!videoEditor.EditorCore.FBSceneCore.DeleteMoviePart(videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 20, videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 20, true, ids))
            {
                MessageBox.Show("Unable to remove part", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shared refresh step for the test actions below, routed through UpdateEditorForTest on
        /// the editor control.
        /// </summary>
        private void UpdateEditor()
        {
            videoEditor.UpdateEditorForTest();
        }

        /// <summary>
        /// Collects the IDs of all objects so the speed change covers the whole scene, from sample
        /// 0 over 19 s of samples at ratio 1/2. The editor is refreshed even when the change fails.
        /// </summary>
        private void TestSlowDown()
        {
            FBEditorCore.TFBMovieObjectsListCore pObjects = videoEditor.EditorCore.FBSceneCore.MovieObjects;
            Int32[] objIDs = new Int32[pObjects.Count];
            for (int i = 0; i < pObjects.Count; i++)
            {
                objIDs[i] = pObjects[i].Id;
            }

            if (!videoEditor.EditorCore.FBSceneCore.ChangeSpeedOfMoviePart(0, videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 19, new Tuple<Int64, Int64>(1, 2), true, objIDs))
            {
                MessageBox.Show("Unable to slow down part", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            UpdateEditor();
        }

        /// <summary>
        /// Marks the first segment of the first object as Empty. Nothing is refreshed here.
        /// </summary>
        private void TestRemoveSegment()
        {
            videoEditor.EditorCore.FBSceneCore.MovieObjects[0].Segments[0].Empty = true;
        }

        /// <summary>
        /// Passes four sample counts (4, 3, 15 and 4 seconds' worth), a 150x150 rectangle at 50,50
        /// and a linear easing curve. On success the new object's depth is set to 100. The editor
        /// is refreshed either way.
        /// </summary>
        private void TestInsertZoomPanObject()
        {
            FBEditorCore.TFBMovieObjectCore pNewZoomPanObject=null;
            if (videoEditor.EditorCore.FBSceneCore.InsertZoomPanObject(videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 4, 
                videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 3, 
                videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 15, 
                videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 4, 
                new Int32Rect(50, 50, 150, 150), FBEditorCore.TEasyCurveTypeCore.linear, out pNewZoomPanObject))
            {
                pNewZoomPanObject.Depth = 100;
            }
            else
            {
                MessageBox.Show("Unable to add zoompan object", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }


            UpdateEditor();
        }

        /// <summary>
        /// Cross-fade transition with sample arguments of 3 s, 6 s and 2 s, and depth 1 on success.
        /// The white variant below differs only in effect kind and uses depth 10.
        /// </summary>
        private void TestInsertVideoTransitionObjectCrossFade()
        {
            FBEditorCore.TFBMovieObjectCore pNewTransitionObject = null;
            if (videoEditor.EditorCore.FBSceneCore.InsertVideoTransitionObject(videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 3,
                videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 6, 
                FBEditorCore.TFBTransitionVideoEffectKindCore.CrossFade,
                videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 2, 
                out pNewTransitionObject))
            {
                pNewTransitionObject.Depth = 1;
            }
            else
            {
                MessageBox.Show("Unable to add transition object", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }


            UpdateEditor();
        }

        private void TestInsertVideoTransitionObjectWhite()
        {
            FBEditorCore.TFBMovieObjectCore pNewTransitionObject = null;
            if (videoEditor.EditorCore.FBSceneCore.InsertVideoTransitionObject(videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 3,
                videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 6,
                FBEditorCore.TFBTransitionVideoEffectKindCore.FBTransitionVideoEffectKindFadeColorSysColorCore,
                videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 2,
                out pNewTransitionObject))
            {
                pNewTransitionObject.Depth = 10;
            }
            else
            {
                MessageBox.Show("Unable to add transition object", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }


            UpdateEditor();
        }

        /// <summary>
        /// While a project is being edited, Space toggles playback, and then every key, Space
        /// included, also goes to HandleKeyDownEvent. The event is not marked handled here.
        /// </summary>
        private void ChromelessWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Space pressed");
                if (videoEditor.IsEditing)
                {
                    videoEditor.VideoPlayer.SwitchPlayback();
                }
            }

            if (videoEditor.IsEditing)
            {
                videoEditor.HandleKeyDownEvent(e);
            }
        }

        /// <summary>
        /// Test menu entry that runs the GIF export.
        /// </summary>
        private void menuTest1Item_Click(object sender, RoutedEventArgs e)
        {
            TestExportToGif();
        }

        private void miInsertZoomPan_Click(object sender, RoutedEventArgs e)
        {
            TestInsertZoomPanObject();
        }

        private void miInsertTransitionCrossFade_Click(object sender, RoutedEventArgs e)
        {
            TestInsertVideoTransitionObjectCrossFade();
        }

        private void miInsertTransitionWhite_Click(object sender, RoutedEventArgs e)
        {
            TestInsertVideoTransitionObjectWhite();
        }

        /// <summary>
        /// Copies each listed media file from the source project's Media folder into the
        /// destination's. Files already present are logged and left alone. If any copy throws,
        /// every file copied during this call is deleted and false is returned. An empty list
        /// returns true.
        /// </summary>
        private bool CopyMediaFilesFromProject(String sDstProjectFolder, String sSrcProjectFolder, List<FBUtils.FBMediaItem> lstMediaFiles)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool bRes = false;
            List<String> lstNewFiles = new List<string>();

            try
            {
                String sDstMediaFolder = Path.Combine(sDstProjectFolder, "Media/");
                String sSrcMediaFolder = Path.Combine(sSrcProjectFolder, "Media/");

                foreach (FBUtils.FBMediaItem item in lstMediaFiles)
                {
                    string sDstFilename = Path.Combine(sDstMediaFolder, item.FileName);
                    string sSrcFilename = Path.Combine(sSrcMediaFolder, item.FileName);

                    // Existing destination files are skipped, not overwritten, so media already in
                    // the destination project keeps its content.
                    if (File.Exists(sDstFilename))
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "File '{0}' exists, skipping...", sDstFilename);
                    }
                    else
                    {
                        File.Copy(sSrcFilename, sDstFilename);
                        // Only files this call created are recorded, so the rollback deletes none
                        // of the files that were already there.
                        lstNewFiles.Add(sDstFilename);
                    }
                }
                bRes = true;
            }
            catch
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Cought the exception");

                foreach (string item in lstNewFiles)
                {
                    File.Delete(item);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bRes);

            return bRes;
        }

        /// <summary>
        /// Inserts another project's current state at the playhead. The chosen project must load,
        /// have a non-negative CurrentState, a state entry, a state file and its .editor companion,
        /// and its media must copy in. Each failed check shows one error box and stops.
        /// </summary>
        private void miInsertAnotherProject_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FBEditorCore.TFBEditorCore pEditorCore = null;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = Properties.Resources.Open_Project;
            dlg.Filter = Properties.Resources.Project_Dialog_Filter;
            dlg.InitialDirectory = app.editorSettings.ProjectsFolder;

            if (dlg.ShowDialog() == true)
            {
                FBProjectSettings pProj = FBProjectSettings.Load(dlg.FileName);

                if (pProj == null)
                {
                    MessageBox.Show("Unable to read a project file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (pProj.CurrentState < 0)
                {
                    MessageBox.Show("Invalid current state index.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    FBStateItem stateItem = pProj.StateList[pProj.CurrentState];

                    if (stateItem == null)
                    {
                        MessageBox.Show("StateFilename is null.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        String src_state_filename = pProj.GetStateFilePath(stateItem.FileName);

                        if (!File.Exists(src_state_filename))
                        {
                            MessageBox.Show("State file doesn't exist.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else if (!File.Exists(src_state_filename + ".editor"))
                        {
                            MessageBox.Show("State.editor  file doesn't exist.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else if (!CopyMediaFilesFromProject(videoEditor.EditorCore.fbProjectSettings.ProjectFolder, pProj.ProjectFolder, pProj.MediaList))
                        {
                            MessageBox.Show("Unable to copy media files from the project.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            // A separate editor core with GDI graphics loads the other project's
                            // state. It is bound to the application main window's handle, which
                            // EnsureHandle creates if it does not exist yet.
                            pEditorCore = new FBEditorCore.TFBEditorCore(FBTypesCore.TFBGraphicsManagerTypeCore.TFBGMUseGDI, 
                                new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow).EnsureHandle());

                            if (!pEditorCore.LoadState(pProj.ProjectFolder, src_state_filename, null))
                            {
                                MessageBox.Show("Unable to load project state.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            else
                            {

                                // Despite its name this value is a length: the other scene's
                                // sample count rescaled to this scene's rate. Example: 96000
                                // samples at 48000 Hz into a 44100 Hz scene gives
                                // 96000*44100/48000 = 88200, which is 2 s. Multiplying first
                                // avoids truncating before the division.
                                Int64 from_sample_index = pEditorCore.Project.TopScene.AudioSamplesNumber * videoEditor.EditorCore.FBSceneCore.AudioSampleRate / pEditorCore.Project.TopScene.AudioSampleRate;
                                // Playhead seconds times the sample rate, truncated to an integer:
                                // 3.5 s at 44100 Hz gives 154350.
                                Int64 current_sample_index = (Int64)(videoEditor.VideoPlayer.Position * videoEditor.EditorCore.FBSceneCore.AudioSampleRate);
                                // Opens a gap of that length at the playhead across all current
                                // objects. The other scene's objects are then inserted at the same
                                // sample index.
                                videoEditor.EditorCore.FBSceneCore.InsertEmptySpace(current_sample_index, from_sample_index, true, videoEditor.EditorCore.FBSceneCore.MovieObjects.IDs);

                                FBEditorCore.TFBMovieObjectCore[] pNewObjects = null;

                                if (!videoEditor.EditorCore.FBSceneCore.InsertObjectsFromScene(current_sample_index, pEditorCore.Project.TopScene, false, ref pNewObjects))
                                {
                                    MessageBox.Show("Unable to insert objects from top scene.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                                else
                                {
                                    UpdateEditor();
                                }
                            }
                        }
                    }
                }
            }

            // The loader core is disposed on every path once it has been created. It stays null
            // when an earlier check failed.
            if (pEditorCore != null) pEditorCore.Dispose();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Freezes the frame at the playhead for 5 s worth of samples across all objects, then
        /// refreshes whether or not the call succeeded.
        /// </summary>
        private void miFreezeFrame_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Int64 iPos = (Int64)(videoEditor.VideoPlayer.Position * videoEditor.EditorCore.FBSceneCore.AudioSampleRate);
            Int64 iLen = 5 * videoEditor.EditorCore.FBSceneCore.AudioSampleRate;
            if (!videoEditor.EditorCore.FBSceneCore.FreezeFrame(iPos, iLen, true, videoEditor.EditorCore.FBSceneCore.MovieObjects.IDs))
            {
                MessageBox.Show("FreezeFrame error.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            UpdateEditor();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Saves a part of an MP4 as a new MP4 without re-encoding: 10 s from the start of the
        /// chosen file.
        /// </summary>
        private void miSaveRawMP4Clip_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            OpenFileDialog dlgOpen = new OpenFileDialog();
            dlgOpen.Filter = "MP4|*.mp4";
            SaveFileDialog dlgSave = new SaveFileDialog();
            dlgSave.Filter = "MP4|*.mp4";
            // The && short-circuits, so the save dialog opens only after a source file was picked.
            // Nothing happens unless both dialogs are accepted.
            if (dlgOpen.ShowDialog() == true && dlgSave.ShowDialog() == true)
            {
                // The progress lambda returns true on every call.
                if (!FBTypesCore.TFBRawMP4ClipExporterCore.Trim(dlgOpen.FileName, dlgSave.FileName, 0, 10, (i64Current, i64Total) => true))
                {
                    MessageBox.Show("Unable to save raw MP4 clip.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void ChromelessWindow_Activated(object sender, EventArgs e)
        {
        }

        private void ChromelessWindow_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// AAC export with no video: zero video tracks, an empty video encoder array, and one audio
        /// track using the first AAC encoder. EnumerateAACEncoders must return at least one entry,
        /// or indexing [0] throws IndexOutOfRangeException.
        /// </summary>
        private void miExportToAAC_Click(object sender, RoutedEventArgs e)
        {
            FBEditorCore.TFBVideoAudioExporterCore pExporter = new FBEditorCore.TFBVideoAudioExporterCore(videoEditor.EditorCore.FBSceneCore);
            FBTypesCore.TFBVideoAudioExportParametersCore pParams = new FBTypesCore.TFBVideoAudioExportParametersCore();

            pParams.i32VideoTracks = 0;

            FBTypesCore.TAudioEncoderInfoCore[] pAEncoders = FBTypesCore.TFBAudioEncoderParametersCore.EnumerateAACEncoders();

            pParams.i32AudioTracks = 1;
            pParams.FBAudioEncoderParameters = new FBTypesCore.TFBAudioEncoderParametersCore[1];
            pParams.FBAudioEncoderParameters[0] = new FBTypesCore.TFBAudioEncoderParametersCore();

            pParams.FBAudioEncoderParameters[0].EncoderInfo = pAEncoders[0];

            pParams.FBVideoEncoderParameters = new FBTypesCore.TFBVideoEncoderParametersCore[0];

            pParams.FBVideoAudioExportType = FBTypesCore.TFBVideoAudioExportTypeCore.TFBVideoAudioExportTypeAAC;

            pExporter.Export(0, 0, "d:/test.aac", pParams, OnEditorProgress);

        }

        /// <summary>
        /// Passes checkLoad on to the settings' Save. DoOnWindowClose calls this with true.
        /// </summary>
        private void SaveSettings(bool checkLoad)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            app.editorSettings.Save(checkLoad);            

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Every set command returns false with the not-implemented text.
        /// </summary>
        public Tuple<bool, String> SetCommandProcessor(List<TCommandLineProcessor.TArgument> args)
        {
            return new Tuple<bool, String>(false, "the command is not implemented");
        }

        /// <summary>
        /// Length in ms is samples*1000/rate, multiplied before dividing. Example: 441000 samples
        /// at 44100 Hz gives 10000, returned with true as "10000 ms".
        /// </summary>
        public Tuple<bool, String> GetMovieLengthCommandProcessor(List<TCommandLineProcessor.TArgument> args)
        {
            long l = videoEditor.EditorCore.FBSceneCore.AudioSamplesNumber * 1000 / videoEditor.EditorCore.FBSceneCore.AudioSampleRate;
            return new Tuple<bool, String>(true, String.Format("{0} ms", l));
        }

        /// <summary>
        /// The third token selects the property, and only "length" is handled. The list needs at
        /// least three entries, or indexing throws ArgumentOutOfRangeException.
        /// </summary>
        public Tuple<bool, String> GetMovieCommandProcessor(List<TCommandLineProcessor.TArgument> args)
        {
            if (args[2].sName == "length")
            {
                return GetMovieLengthCommandProcessor(args);
            }

            return new Tuple<bool, String>(false, "the command is not implemented");
        }

        /// <summary>
        /// The second token selects the target, and only "movie" leads further.
        /// </summary>
        public Tuple<bool, String> GetCommandProcessor(List<TCommandLineProcessor.TArgument> args)
        {
            if (args[1].sName == "movie")
            {
                return GetMovieCommandProcessor(args);
            }

            return new Tuple<bool, String>(false, "the command is not implemented");
        }

        /// <summary>
        /// The first token is the verb, and an empty list throws on args[0]. set and get run their
        /// handlers on the UI thread. From another thread, Dispatcher.Invoke blocks until the
        /// handler returns and passes its result back. On the UI thread they run directly.
        /// </summary>
        public Tuple<bool, String> CommandProcessor(List<TCommandLineProcessor.TArgument> args)
        {
            // exit closes the window through the Dispatcher only when called from another thread,
            // and on the UI thread nothing is closed. In both cases control reaches the final
            // return, so exit reports false with the not-implemented text.
            if (args[0].sName == "exit")
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        this.Close();
                    }));
                }
            }
            else if (args[0].sName == "set")
            {
                if (!Dispatcher.CheckAccess())
                {
                    return this.Dispatcher.Invoke(new Func<Tuple<bool, String>>(() =>
                    {
                        return SetCommandProcessor(args);
                    }));
                }

                return SetCommandProcessor(args);
            }
            else if (args[0].sName == "get")
            {
                if (!Dispatcher.CheckAccess())
                {
                    return Dispatcher.Invoke(new Func<Tuple<bool, String>>(() =>
                    {
                        return GetCommandProcessor(args);
                    }));
                }

                return GetCommandProcessor(args);
            }


            return new Tuple<bool, String>(false, "the command is not implemented");
        }



        /// <summary>
        /// Reads an integer FPS from a dialog preset to 24 and stores it as (value, 1). int.Parse
        /// throws FormatException on non-numeric input. The player is rebuilt and the view
        /// refreshed after the project change.
        /// </summary>
        private void miChangeFPS_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InputBox dlg = new InputBox("", "Type a new FPS value:", "24","","");

            if ((bool)dlg.ShowDialog())
            {
                videoEditor.EditorCore.FBProjectCore.FPS = new Tuple<Int64, Int64>(int.Parse(dlg.Value1), 1);
                videoEditor.EditorCore.CreateAudioVideoPlayer();
                videoEditor.EditorCore.Refresh();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Both dialog fields start with the project's current width and height, and the parsed
        /// values go to ChangeWidthHeightUI. The Exit log line is inside the if, so it is written
        /// only when the dialog is accepted.
        /// </summary>
        private void miChangeWidthHeight_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InputBox dlg = new InputBox("", "Type a new width value:", videoEditor.EditorCore.FBProjectCore.Width.ToString(), "Type a new height value:", videoEditor.EditorCore.FBProjectCore.Height.ToString());

            if ((bool)dlg.ShowDialog())
            {
                Int32 w = Int32.Parse(dlg.Value1);
                Int32 h = Int32.Parse(dlg.Value2);
                videoEditor.ChangeWidthHeightUI(w, h);

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            }
        }

        /// <summary>
        /// The dialog offers the current duration in ms (samples*1000/rate, so 220500 at 44100 Hz
        /// is 5000). The typed value goes to SetDuration as ms, and then the player is rebuilt and
        /// refreshed.
        /// </summary>
        private void miSetDuration_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            long l = videoEditor.EditorCore.FBProjectCore.AudioSamplesNumber * 1000 / videoEditor.EditorCore.FBProjectCore.AudioSampleRate;

            InputBox dlg = new InputBox("", "Type a new duration in ms:", l.ToString(), "", "");


            if ((bool)dlg.ShowDialog())
            {
                videoEditor.EditorCore.FBProjectCore.SetDuration(Int64.Parse(dlg.Value1));
                videoEditor.EditorCore.CreateAudioVideoPlayer();
                videoEditor.EditorCore.Refresh();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The null checks run outermost first, so the message names the first missing link. Most
        /// handlers below repeat these three checks. On success the new track gets depth 100 and
        /// both the core and the editor are refreshed.
        /// </summary>
        private void miInsertEmptySceneAsTrack_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                FBEditorCore.TFBMovieObjectCore pTrackObject = null;
                if (videoEditor.EditorCore.FBSceneCore.InsertEmptySceneAsTrack(out pTrackObject))
                {
                    pTrackObject.Depth = 100;
                    videoEditor.EditorCore.Refresh();
                    UpdateEditor();
                }
                else
                {
                    MessageBox.Show("FreezeFrame error.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Crops the first object to a 200x200 square from (100,100) to (300,300), with corners
        /// given clockwise from top left. Then the player is rebuilt and refreshed. Needs at least
        /// one object.
        /// </summary>
        private void miApplyCropForFirstVideoObject_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                FBEditorCore.TFBMovieObjectCore pVideoObject = videoEditor.EditorCore.FBSceneCore.MovieObjects[0];

                pVideoObject.LeftTopCrop = new Point(100, 100);
                pVideoObject.RightTopCrop = new Point(300, 100);
                pVideoObject.RightBottomCrop = new Point(300, 300);
                pVideoObject.LeftBottomCrop = new Point(100, 300);

                videoEditor.EditorCore.CreateAudioVideoPlayer();
                videoEditor.EditorCore.Refresh();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Inserts an audio fade-in from sample 0 over 5 s of samples at depth 10. The player is
        /// rebuilt, refreshed and the editor updated even when the insert fails.
        /// </summary>
        private void InsertAudioFadeInEffect()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                FBEditorCore.TFBMovieObjectCore pNewAudioObject = null;

                if (videoEditor.EditorCore.FBSceneCore.InsertAudioFadeObject(0, videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 5, FBEditorCore.TFadeAudioEffectKindCore.TFadeInAudio, out pNewAudioObject))
                {
                    pNewAudioObject.Depth = 10;
                }
                else
                {
                    MessageBox.Show("Unable to add audio fade object", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                videoEditor.EditorCore.CreateAudioVideoPlayer();
                videoEditor.EditorCore.Refresh();

                UpdateEditor();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The same steps as the fade-in but with TFadeOutAudio, also at sample 0, with depth 11.
        /// </summary>
        private void InsertAudioFadeOutEffect()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                FBEditorCore.TFBMovieObjectCore pNewAudioObject = null;

                if (videoEditor.EditorCore.FBSceneCore.InsertAudioFadeObject(0, videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 5, FBEditorCore.TFadeAudioEffectKindCore.TFadeOutAudio, out pNewAudioObject))
                {
                    pNewAudioObject.Depth = 11;
                }
                else
                {
                    MessageBox.Show("Unable to add audio fade object", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                videoEditor.EditorCore.CreateAudioVideoPlayer();
                videoEditor.EditorCore.Refresh();

                UpdateEditor();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// After a successful cross-fade insert, the first four objects get depths 1, 2, 4 and 3,
        /// so object 2 ends above object 3. This needs at least four objects, or indexing throws.
        /// </summary>
        private void InsertAudioCrossFadeEffect()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                FBEditorCore.TFBMovieObjectCore pNewAudioCrossFadeObject = null;

                if (videoEditor.EditorCore.FBSceneCore.InsertAudioCrossFadeObject(0,
                        videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 5, out pNewAudioCrossFadeObject))
                {
                    videoEditor.EditorCore.FBSceneCore.MovieObjects[0].Depth = 1;
                    videoEditor.EditorCore.FBSceneCore.MovieObjects[1].Depth = 2;
                    videoEditor.EditorCore.FBSceneCore.MovieObjects[2].Depth = 4;
                    videoEditor.EditorCore.FBSceneCore.MovieObjects[3].Depth = 3;
                }
                else
                {
                    MessageBox.Show("Unable to add audio cross fade object", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                videoEditor.EditorCore.CreateAudioVideoPlayer();
                videoEditor.EditorCore.Refresh();

                UpdateEditor();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Inserts a tone generator object from sample 0 over 5 s of samples with depth 11, then
        /// runs the same rebuild, refresh and update as the fades.
        /// </summary>
        private void InsertAudioToneGenerator()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                FBEditorCore.TFBMovieObjectCore pNewAudioObject = null;

                if (videoEditor.EditorCore.FBSceneCore.InsertAudioToneGeneratorObject(0, videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 5, out pNewAudioObject))
                {
                    pNewAudioObject.Depth = 11;
                }
                else
                {
                    MessageBox.Show("Unable to add audio tone generator object", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                videoEditor.EditorCore.CreateAudioVideoPlayer();
                videoEditor.EditorCore.Refresh();

                UpdateEditor();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Builds a transition from a video file between two video tracks. Preconditions: exactly
        /// two movie objects, both of type Video, and the second having at least two segments. The
        /// dialog supplies the transition kind and the fade kind.
        /// </summary>
        private void InsertTransitionFromVideoEffect()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                // ToArray takes a snapshot, so the later insert does not change objs. The depths
                // after the insert are set through MovieObjects instead.
                var objs = videoEditor.EditorCore.FBSceneCore.MovieObjects.ToArray();
                if (objs.Length != 2)
                {
                    String msg = "Main scene must have only two tracks/objects.";
                    MessageBox.Show(msg);
                    BBLog.Error(MethodBase.GetCurrentMethod(), msg);
                }
                else
                {
                    bool allVideo = true;

                    foreach (var obj in objs)
                    {
                        if (obj.Type != FBEditorCore.TFBMovieObjectType.Video)
                        {
                            String msg = "Each of two tracks/objects must be video.";
                            MessageBox.Show(msg);
                            BBLog.Error(MethodBase.GetCurrentMethod(), msg);

                            allVideo = false;
                            break;
                        }
                    }

                    if (allVideo)
                    {
                        TransitionWithVideoWindow w = new TransitionWithVideoWindow();
                        if ((bool)w.ShowDialog())
                        {
                            var i = (FBEditorCore.TFBTransitionVideoEffectKindCore)w.cbTransitionType.SelectedItem;
                            var j = (FBEditorCore.TFadeEffectKindCore)w.cbFadeType.SelectedItem;

                            Int64 sampleIndex = 0;
                            Int64 sampleLength = videoEditor.EditorCore.FBSceneCore.AudioSampleRate * 5;

                            // Fade from color starts at the segment's first sample. Otherwise the
                            // effect ends at the segment's end. Example at 48000 Hz: from 480000,
                            // length 960000 and effect length 240000 give a start of
                            // 480000+960000-240000 = 1200000.
                            if (j == FBEditorCore.TFadeEffectKindCore.feFadeFromColor)
                            {
                                sampleIndex = objs[1].Segments[1].FromSceneAudioSample;
                            }
                            else //TFadeOut
                            {
                                sampleIndex = objs[1].Segments[1].FromSceneAudioSample + objs[1].Segments[1].LengthSceneAudioSamples - sampleLength;
                            }

                            FBEditorCore.TFBMovieObjectCore pNewVideoObject = null;                        

                            // The effect media path is relative. On success the depths become 1, 3
                            // and 2, putting the third object between the first two, and an undo
                            // step is recorded. The player rebuild and refresh run either way.
                            if (videoEditor.EditorCore.FBSceneCore.InsertVideoTransitionEffectFromVideoObject(sampleIndex, sampleLength, "Media\\sample_transition.mp4", 0, i, j, out pNewVideoObject))
                            {
                                videoEditor.EditorCore.FBSceneCore.MovieObjects[0].Depth = 1;
                                videoEditor.EditorCore.FBSceneCore.MovieObjects[1].Depth = 3;
                                videoEditor.EditorCore.FBSceneCore.MovieObjects[2].Depth = 2;

                                if (!videoEditor.EditorCore.CreateUndo())
                                {
                                    MessageBox.Show("Unable to create undo step", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            }
                            else
                            {
                                MessageBox.Show("Unable to add transition from video object", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }

                            videoEditor.EditorCore.CreateAudioVideoPlayer();
                            videoEditor.EditorCore.Refresh();

                            UpdateEditor();

                        }
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        private void miInsertAudioFadeInEffect_Click(object sender, RoutedEventArgs e)
        {
            InsertAudioFadeInEffect();
        }

        private void miInsertAudioFadeOutEffect_Click(object sender, RoutedEventArgs e)
        {
            InsertAudioFadeOutEffect();
        }

        /// <summary>
        /// Copies each selection into the editor core, and skips the copy while the editor or its
        /// core is null.
        /// </summary>
        private void cbMediaReaderProvider_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (videoEditor != null && videoEditor.EditorCore != null)
            {
                videoEditor.EditorCore.MediaReaderProvider = (FBMediaInfoCore.TMediaReaderProviderCore)cbMediaReaderProvider.SelectedItem;
            }
            
        }

        private void miInsertAudioCrossFadeEffect_Click(object sender, RoutedEventArgs e)
        {
            InsertAudioCrossFadeEffect();
        }

        private void miInsertAudioToneGenerator_Click(object sender, RoutedEventArgs e)
        {
            InsertAudioToneGenerator();
        }

        private void miInsertTransitionFromVideoEffect_Click(object sender, RoutedEventArgs e)
        {
            InsertTransitionFromVideoEffect();
        }

        private void miGenerateExceptionC_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Calls the core library's static GenerateException.
            FBEditorCore.TFBEditorCore.GenerateException();
        }

        /// <summary>
        /// Calling CanUse on a null reference throws NullReferenceException in managed code, unlike
        /// the core-side call above.
        /// </summary>
        private void GenerateException()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FBEditorCore.TFBEditorCore pEditorCore = null;
            pEditorCore.CanUse();
        }

        private void miGenerateExceptionSharp_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            GenerateException();
        }

        /// <summary>
        /// After the usual null checks, opens the thumbnails window modally for the current editor.
        /// </summary>
        private void miTestThumbnails_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                ThumbnailsWindow w = new ThumbnailsWindow(videoEditor);
                w.ShowDialog();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void miTestWaveForms_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                WaveFormsWindow w = new WaveFormsWindow(videoEditor);
                w.ShowDialog();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void miInsertZoomPanToMouseEffect_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                ZoomPanToMouseWindow w = new ZoomPanToMouseWindow(videoEditor);
                w.ShowDialog();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The editor is updated only when the effect dialog returns true. Cancel leaves it
        /// unchanged.
        /// </summary>
        private void miInsertGraphicsEffect_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                GraphicsEffect w = new GraphicsEffect(videoEditor);
                if (w.ShowDialog() == true)
                {
                    UpdateEditor();
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Clones the first object from a snapshot array, passing false as the second argument, and
        /// updates the editor on success. Needs at least one object.
        /// </summary>
        private void miCloneVideoObject_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                var objs = videoEditor.EditorCore.FBSceneCore.MovieObjects.ToArray();
                var pVideoObject = objs[0];
                
                FBEditorCore.TFBMovieObjectCore pCloneOf = null;

                if (!videoEditor.EditorCore.FBSceneCore.CloneObject(pVideoObject, false, out pCloneOf))
                {                    
                    MessageBox.Show("CloneObject error", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "CloneObject error");
                }
                else
                {
                    UpdateEditor();
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Takes the first Video object and toggles its first segment's media start. It becomes 0
        /// when the segment's start index is non-zero, otherwise 5 s of samples (240000 at 48000
        /// Hz), so repeated clicks alternate.
        /// </summary>
        private void miChangeMediaStartPosition_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                FBEditorCore.TFBMovieObjectCore pVideoObject = null;

                foreach (var obj in videoEditor.EditorCore.FBSceneCore.MovieObjects)
                {
                    if (obj.Type == FBEditorCore.TFBMovieObjectType.Video)
                    {
                        pVideoObject = obj;
                        break;
                    }
                }

                if (pVideoObject == null)
                {
                    MessageBox.Show("pVideoObject == null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pVideoObject == null");
                }
                else
                {
                    Int64 mediaStartPosition = 5 * videoEditor.EditorCore.FBSceneCore.AudioSampleRate;

                    if (pVideoObject.Segments[0].StartObjectSampleIndexInSceneAudioSamples != 0)
                    {
                        mediaStartPosition = 0;
                    }

                    if (!pVideoObject.Segments[0].ChangeMediaStartPosition(mediaStartPosition))
                    {
                        MessageBox.Show("ChangeMediaStartPosition error", "Error");
                        BBLog.Error(MethodBase.GetCurrentMethod(), "ChangeMediaStartPosition error");
                    }
                    else
                    {
                        UpdateEditor();
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Sets SpeedRatio 2/1 on the first non-empty segment of the first Video object only, then
        /// refreshes. If there is no such segment, nothing changes.
        /// </summary>
        private void miSlowDownVideoX2_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                FBEditorCore.TFBMovieObjectCore pVideoObject = null;

                foreach (var obj in videoEditor.EditorCore.FBSceneCore.MovieObjects)
                {
                    if (obj.Type == FBEditorCore.TFBMovieObjectType.Video)
                    {
                        pVideoObject = obj;
                        break;
                    }
                }
                if (pVideoObject == null)
                {
                    MessageBox.Show("pVideoObject == null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pVideoObject == null");
                }
                else
                {
                    foreach (var item in pVideoObject.Segments)
                    {
                        if (!item.Empty)
                        {
                            item.SpeedRatio = new Tuple<Int64, Int64>(2, 1);
                            UpdateEditor();
                            break;
                        }
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Audio version of the video handler: the first Audio object, its first non-empty segment,
        /// and ratio 2/1.
        /// </summary>
        private void miSlowDownAudioX2_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                FBEditorCore.TFBMovieObjectCore pAudioObject = null;

                foreach (var obj in videoEditor.EditorCore.FBSceneCore.MovieObjects)
                {
                    if (obj.Type == FBEditorCore.TFBMovieObjectType.Audio)
                    {
                        pAudioObject = obj;
                        break;
                    }
                }

                if (pAudioObject == null)
                {
                    MessageBox.Show("pAudioObject == null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pAudioObject == null");
                }
                else
                {
                    foreach (var item in pAudioObject.Segments)
                    {
                        if (!item.Empty)
                        {
                            item.SpeedRatio = new Tuple<Int64, Int64>(2, 1);
                            UpdateEditor();
                            break;
                        }
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// For the first non-empty segment of the first Video object, converts the media limits
        /// from samples to seconds. Start 96000 and length 480000 at 48000 Hz show as 2.00 and
        /// 10.00, with the raw counts in brackets.
        /// </summary>
        private void miGetMediaLimits_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                FBEditorCore.TFBMovieObjectCore pVideoObject = null;

                foreach (var obj in videoEditor.EditorCore.FBSceneCore.MovieObjects)
                {
                    if (obj.Type == FBEditorCore.TFBMovieObjectType.Video)
                    {
                        pVideoObject = obj;
                        break;
                    }
                }
                if (pVideoObject == null)
                {
                    MessageBox.Show("pVideoObject == null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pVideoObject == null");
                }
                else
                {
                    foreach (var item in pVideoObject.Segments)
                    {
                        if (!item.Empty)
                        {
                            Int64 start = 0;
                            Int64 length = 0;
                            // A false result shows only an error box. In either case the loop
                            // stops after the first non-empty segment.
                            if (item.GetMediaLimits(out start, out length))
                            {
                                double startSec = (Double)start / (Double)videoEditor.EditorCore.FBSceneCore.AudioSampleRate;
                                double lengthSec = (Double)length / (Double)videoEditor.EditorCore.FBSceneCore.AudioSampleRate;

                                MessageBox.Show(String.Format("Start {0:0.00} ({1}), length {2:0.00} ({3})", startSec, start, lengthSec, length), "Info");
                            }
                            else
                            {
                                MessageBox.Show("GetMediaLimits error", "Error");
                            }
                           break;
                        }
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The shift direction toggles: +5 s of samples when the segment's start index is 0,
        /// otherwise -5 s, so a second click moves it back. The result is shown and the editor
        /// updated either way.
        /// </summary>
        private void miShiftVideoStartPosition_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                FBEditorCore.TFBMovieObjectCore pVideoObject = null;

                foreach (var obj in videoEditor.EditorCore.FBSceneCore.MovieObjects)
                {
                    if (obj.Type == FBEditorCore.TFBMovieObjectType.Video)
                    {
                        pVideoObject = obj;
                        break;
                    }
                }
                if (pVideoObject == null)
                {
                    MessageBox.Show("pVideoObject == null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pVideoObject == null");
                }
                else
                {
                    foreach (var item in pVideoObject.Segments)
                    {
                        if(!item.Empty)
                        {
                            Int64 i64Delta = 5 * videoEditor.EditorCore.FBSceneCore.AudioSampleRate;
                            if (item.StartObjectSampleIndexInSceneAudioSamples != 0)
                            {
                                i64Delta *= -1;
                            }

                            if (item.ShiftMediaStartPosition(i64Delta))
                            {
                                MessageBox.Show(String.Format("ShiftMediaStartPosition OK by {0}", i64Delta), "Info");
                            }
                            else
                            {
                                MessageBox.Show(String.Format("ShiftMediaStartPosition error by {0}", i64Delta), "Error");
                            }
                            UpdateEditor();
                            break;
                        }
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The same shift on the first Audio object. The local keeps the name pVideoObject but
        /// holds the audio object.
        /// </summary>
        private void miShiftAudioStartPosition_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
            }
            else if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
            }
            else if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
            }
            else
            {
                FBEditorCore.TFBMovieObjectCore pVideoObject = null;

                foreach (var obj in videoEditor.EditorCore.FBSceneCore.MovieObjects)
                {
                    if (obj.Type == FBEditorCore.TFBMovieObjectType.Audio)
                    {
                        pVideoObject = obj;
                        break;
                    }
                }
                if (pVideoObject == null)
                {
                    MessageBox.Show("pVideoObject == null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pVideoObject == null");
                }
                else
                {
                    foreach (var item in pVideoObject.Segments)
                    {
                        if (!item.Empty)
                        {
                            Int64 i64Delta = 5 * videoEditor.EditorCore.FBSceneCore.AudioSampleRate;
                            if (item.StartObjectSampleIndexInSceneAudioSamples != 0)
                            {
                                i64Delta *= -1;
                            }

                            if (item.ShiftMediaStartPosition(i64Delta))
                            {
                                MessageBox.Show(String.Format("ShiftMediaStartPosition OK by {0}", i64Delta), "Info");
                            }
                            else
                            {
                                MessageBox.Show(String.Format("ShiftMediaStartPosition error by {0}", i64Delta), "Error");
                            }
                            UpdateEditor();
                            break;
                        }
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Replaces the project sample rate with the typed integer, rebuilds the player, refreshes
        /// and records an undo step. A failed undo shows an error, and the rate change is not
        /// reverted here.
        /// </summary>
        private void miChangeAudioMasterTrackSampleRate_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            int sampleRate = videoEditor.EditorCore.FBProjectCore.AudioSampleRate;

            InputBox dlg = new InputBox("", "Type a new sample rate:", sampleRate.ToString(), "", "");

            if ((bool)dlg.ShowDialog())
            {
                videoEditor.EditorCore.FBProjectCore.AudioSampleRate = int.Parse(dlg.Value1);
                videoEditor.EditorCore.CreateAudioVideoPlayer();
                videoEditor.EditorCore.Refresh();

                if(!videoEditor.EditorCore.CreateUndo())
                {
                    MessageBox.Show("Unable to create undo step", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Guard clauses return early instead of nesting, and AutoLog's using block still logs on
        /// those returns. The window opens modeless with Show, so each click opens another window
        /// on the same editor.
        /// </summary>
        private void miTestNewSegments_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                TestNewSegments t = new TestNewSegments(videoEditor);
                t.Show();
            }
        }

        private void miRefreshTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                RefreshTestWindow r = new RefreshTestWindow(videoEditor);
                r.Show();
            }
        }

        /// <summary>
        /// Opens an info window for the chosen .fbr file. Cancelling does nothing.
        /// </summary>
        private void btnPlayFBR_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = "Import FBR";
                dlg.Filter = "FlashBack Movies (*.FBR)|*.fbr";

                if (dlg.ShowDialog() == true)
                {
                    FBRInfo f = new FBRInfo(dlg.FileName);
                    f.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Finds the first non-empty segment of the first Video object, with -1 meaning none was
        /// found. It saves that segment's first and last frame images as PNG files at fixed paths,
        /// passing an offset argument of 0 for both.
        /// </summary>
        private void miGetFirstLastFrameImageForMovieObjectSegment_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                FBEditorCore.TFBMovieObjectCore pVideoObject = null;

                foreach (var obj in videoEditor.EditorCore.FBSceneCore.MovieObjects)
                {
                    if (obj.Type == FBEditorCore.TFBMovieObjectType.Video)
                    {
                        pVideoObject = obj;
                        break;
                    }
                }

                if (pVideoObject == null)
                {
                    MessageBox.Show("pVideoObject == null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pVideoObject == null");
                    return;
                }

                int iSegmentId = -1;
                foreach (var item in pVideoObject.Segments)
                {
                    if (!item.Empty)
                    {
                        iSegmentId = item.Id;
                        break;
                    }
                }

                if (iSegmentId == -1)
                {
                    MessageBox.Show("iSegmentId == -1", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "iSegmentId == -1");
                    return;
                }

                // ftFirstFrame and ftLastFrame choose which end of the segment is read.
                // FileMode.Create overwrites existing files.
                BitmapSource first = videoEditor.EditorCore.FBSceneCore.GetFrameImageFromMovieObjectSegment(pVideoObject.Id, iSegmentId, 0, FBEditorCore.TFramePositionTypeCore.ftFirstFrame);
                using (var fileStream = new FileStream("d:/test_first.png", FileMode.Create))
                {
                    var pngEncoder = new PngBitmapEncoder();
                    pngEncoder.Frames.Add(BitmapFrame.Create(first));
                    pngEncoder.Save(fileStream);
                }

                BitmapSource last = videoEditor.EditorCore.FBSceneCore.GetFrameImageFromMovieObjectSegment(pVideoObject.Id, iSegmentId, 0, FBEditorCore.TFramePositionTypeCore.ftLastFrame);
                using (var fileStream = new FileStream("d:/test_last.png", FileMode.Create))
                {
                    var pngEncoder = new PngBitmapEncoder();
                    pngEncoder.Frames.Add(BitmapFrame.Create(last));
                    pngEncoder.Save(fileStream);
                }
            }
        }

        /// <summary>
        /// Writes the top scene's objects and segments to a fixed text file. There is no AutoLog
        /// here, unlike the neighbouring handlers.
        /// </summary>
        private void miLogObjectsAndSegments_Click(object sender, RoutedEventArgs e)
        {
            if (videoEditor == null)
            {
                MessageBox.Show("videoEditor is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                return;
            }

            if (videoEditor.EditorCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                return;
            }

            if (videoEditor.EditorCore.FBProjectCore == null)
            {
                MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                return;
            }

            videoEditor.EditorCore.FBProjectCore.TopScene.LogObjectsAndSegments("d:\\objects.txt");
        }

        /// <summary>
        /// CloseVideo runs before the dialog, even if it is cancelled, and again after the import
        /// window closes. The import window receives the app and CreateEmptyProject as a delegate.
        /// </summary>
        private void btnCreateFromFBR_Click(object sender, RoutedEventArgs e)
        {
            this.videoEditor.CloseVideo();
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Import FBR";
            dlg.Filter = "FlashBack Movies (*.FBR)|*.fbr";

            if (dlg.ShowDialog() == true)
            {
                FBRImport f = new FBRImport(app, dlg.FileName, CreateEmptyProject);

                f.ShowDialog();

                this.videoEditor.CloseVideo();
            }
        }

        private void miTransitionTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                TransitionTest t = new TransitionTest(videoEditor);
                t.Show();
            }
        }

        /// <summary>
        /// Button wrapper. FFMPEGExport does its own checks and logging.
        /// </summary>
        private void btnFFMPEGExport_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                FFMPEGExport();
            }
        }

        /// <summary>
        /// After the usual checks, opens the export window modally for the current editor.
        /// </summary>
        private void FFMPEGExport()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                FFMPEGExportWindow w = new FFMPEGExportWindow(videoEditor);
                w.ShowDialog();
            }
        }

        /// <summary>
        /// Modeless, like the other effect test windows, so several can be open at once on the same
        /// editor.
        /// </summary>
        private void miSubtitlesTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                SubtitlesWindow w = new SubtitlesWindow(videoEditor);
                w.Show();
            }
        }

        private void miBlurEffectTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                BlurEffectWindow w = new BlurEffectWindow(videoEditor);
                w.Show();
            }
        }

        private void miOpacityTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                TestOpacityWindow w = new TestOpacityWindow(videoEditor);
                w.Show();
            }
        }

        private void miAudioVolumeTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                VolumeWindow w = new VolumeWindow(videoEditor);
                w.Show();
            }
        }

        private void miMouseCursorTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                MouseCursorWindow w = new MouseCursorWindow(videoEditor);
                w.Show();
            }
        }


        /// <summary>
        /// Opens without an editor reference, so no null checks are needed.
        /// </summary>
        private void miPlayMP3_Click(object sender, RoutedEventArgs e)
        {
            PlayMP3Window w = new PlayMP3Window();
            w.ShowDialog();
        }

        private void miTestVideoPlayerWindow_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                VideoPlayerTestWindow w = new VideoPlayerTestWindow(videoEditor);
                w.Show();
            }
        }

        private void miPexelsTest_Click(object sender, RoutedEventArgs e)
        {
            PexelsWindow w = new PexelsWindow();
            w.ShowDialog();
        }

        private void miAudioEffectsTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                AudioEffectsWindow w = new AudioEffectsWindow(videoEditor);
                w.Show();
            }
        }

        private void miLoopTestWindow_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                LoopTestWindow w = new LoopTestWindow(videoEditor);
                w.Show();
            }
        }

        /// <summary>
        /// Loads a fixed image and reports how many arrows, rectangles and circles were detected. A
        /// null result means none were found.
        /// </summary>
        private void miObjectsDetectorTest_Click(object sender, RoutedEventArgs e)
        {
            String filename = "d:\\boxes.png";

            FBEditorCore.TObjectsDetectorResultCore pResult = FBEditorCore.TObjectDetectorCore.DetectObjects(new System.Windows.Media.Imaging.BitmapImage(new Uri(filename)), true);

            if (pResult != null)
            {
                MessageBox.Show($"Arrows {pResult.Arrows.Length}, Rectangles {pResult.Rectangles.Length}, Circles {pResult.Circles.Length}", "Result", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("The objects is not found.", "Result", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// There are no null checks: this reads the player state directly and throws if the editor
        /// core is missing.
        /// </summary>
        private void miCheckIsPlaying_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(String.Format("IsPlaying {0}", videoEditor.EditorCore.FBVideoAudioPlayerCore.IsPlaying), "IsPlaying result", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void btnWPFVideoPlayerWindow_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                WPFVideoPlayerWindow w = new WPFVideoPlayerWindow(videoEditor);
                w.Show();
            }
        }

        private void miRoundCornersTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                RoundCornersTest w = new RoundCornersTest(videoEditor);
                w.Show();
            }
        }

        /// <summary>
        /// Passes the selected engine to the player's editor. The constructor's SelectedIndex = 0
        /// triggers this with AUTO.
        /// </summary>
        private void cbGraphicsEngine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            videoEditor.VideoPlayer.Editor.GraphicsManagerType = (FBTypesCore.TFBGraphicsManagerTypeCore)cbGraphicsEngine.SelectedItem;
        }

        private void miZoomPanTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                ZoomPanTestWindow w = new ZoomPanTestWindow(videoEditor);
                w.Show();
            }
        }

        /// <summary>
        /// Passes this window's handle. Handle is zero until the window has one, which it does once
        /// shown.
        /// </summary>
        private void miMultiEffectsTest_Click(object sender, RoutedEventArgs e)
        {
            MultiEffectsTestWindow w = new MultiEffectsTestWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            w.ShowDialog();
        }

        private void miDisableZoomAndGetFrameTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                DisableZoomAndGetFullImageWindow DZAGF = new DisableZoomAndGetFullImageWindow(videoEditor);
                DZAGF.Show();
            }
        }

        private void miRealObjectsAreaTestTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                RealObjectsAreaTestWindow f = new RealObjectsAreaTestWindow(videoEditor);
                f.Show();
            }
        }

        private void miFBMetaDataTest_Click(object sender, RoutedEventArgs e)
        {
            FBMetaDataTestWindow w = new FBMetaDataTestWindow();
            w.ShowDialog();
        }

        private void miChildObjectsTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                ChildObjectsTestWindow childObj = new ChildObjectsTestWindow(videoEditor);
                childObj.Show();
            }
        }

        private void miUnplayableMP4Test_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                UnplayableMP4TestWindow w = new UnplayableMP4TestWindow();
                w.ShowDialog();
            }
        }

        /// <summary>
        /// Flips the surface pool flag by reading the current value and setting its negation.
        /// </summary>
        private void miGMUseSurfacePool_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                videoEditor.EditorCore.FBEditorCore.SetGMUseSurfacePool(videoEditor.EditorCore.FBEditorCore.GetGMUseSurfacePool() == false);
            }
        }

        /// <summary>
        /// Each time the menu opens, refreshes the header with the current surface pool flag. It
        /// silently skips when no project core exists.
        /// </summary>
        private void menuTest_Opened(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null) return;
                if (videoEditor.EditorCore == null) return;
                if (videoEditor.EditorCore.FBProjectCore == null) return;
                miGMUseSurfacePool.Header = String.Format("Use GM Surface Pool ({0})", videoEditor.EditorCore.FBEditorCore.GetGMUseSurfacePool());
            }
        }

        private void miTestDummyVisualObject_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                TestDummyVisualObjectWindow t = new TestDummyVisualObjectWindow(videoEditor);
                t.Show();
            }
        }

        /// <summary>
        /// Reads media info with the standard-library FFMPEG provider and no progress callback. The
        /// result is discarded.
        /// </summary>
        private void btnReadMediaInfo_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Import Video";
            dlg.Filter = "MP4|*.mp4|All files|*.*";

            if (dlg.ShowDialog() == true)
            {
                FBMediaInfoCore.TFBMediaInformationCore.ReadMediaInformation(dlg.FileName, FBMediaInfoCore.TMediaReaderProviderCore.TMediaReaderProviderFFMPEGSTDLIB, null);
            }
        }

        private void miAnimationScriptTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                AnimationScriptTestWindow a = new AnimationScriptTestWindow(videoEditor);
                a.Show();
            }
        }

        private void miTempTest_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (videoEditor == null)
                {
                    MessageBox.Show("videoEditor is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor is null");
                    return;
                }

                if (videoEditor.EditorCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore is null");
                    return;
                }

                if (videoEditor.EditorCore.FBProjectCore == null)
                {
                    MessageBox.Show("videoEditor.EditorCore.FBProjectCore is null", "Error");
                    BBLog.Error(MethodBase.GetCurrentMethod(), "videoEditor.EditorCore.FBProjectCore is null");
                    return;
                }

                FBEditorCore.TFBSceneCore pScene = videoEditor.EditorCore.FBSceneCore;

                // Builds a segment manager over the top scene and looks up segments by the fixed
                // ids 87, 3, 91 and 95.
                TSegmentsManager pManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);
                TSegment pSegment1 = pManager.GetSegmentById(87);
                TSegment pSegment2 = pManager.GetSegmentById(3);
                TSegment pSegment3 = pManager.GetSegmentById(91);
                TSegment pSegment4 = pManager.GetSegmentById(95);

                FBEditorCore.TTransitionVideoEffectParametersCore parameters1 = new FBEditorCore.TTransitionVideoEffectParametersCore();
                FBEditorCore.TTransitionVideoEffectParametersCore parameters2 = new FBEditorCore.TTransitionVideoEffectParametersCore();

                // Reads the parameters of segments 87 and 91. Segment 87's copy, with
                // InvertFadeOutTransitionVideo flipped, is written to segment 91, so 91 takes 87's
                // values instead of its own.
                pSegment1.GetVideoEffectParameters(parameters1);
                pSegment3.GetVideoEffectParameters(parameters2);

                parameters1.InvertFadeOutTransitionVideo = !parameters1.InvertFadeOutTransitionVideo;
                pSegment3.UpdateVideoEffectParameters(parameters1);
            }
        }
    }
}
