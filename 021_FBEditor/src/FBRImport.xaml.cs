/*
 * Two WPF windows that open a recorded FBR container file. FBRImport loads the file through
 * TFBRImportHelper and writes its header properties into text boxes, along with its video, webcam
 * and audio tracks, mouse pointers, images, text boxes, blurs, highlights and transitions. On
 * Import it awaits a caller-supplied factory for an empty project and fills that project from the
 * helper. FBRInfo opens the container directly, starts playback and shows only the header
 * properties. Each window destroys its container from its Closing handler, so the container is
 * usable only while the window is open.
 */
using FBEditorWrappersAndHelpers;
using FBEditorControls;
using FBv5UtilitiesCore;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace FBEditor
{
    /// <summary>
    /// Interaction logic for FBRImport.xaml
    /// </summary>
    public partial class FBRImport : Window
    {
        /// <summary>
        /// Owns the opened container for the life of the window. OnWindowClosing destroys the
        /// container and sets this to null, and btnImport_Click checks for that null after its
        /// await.
        /// </summary>
        private TFBRImportHelper pFBRImportHelper;
        private string sFBRFilename;
        private App app;
        /// <summary>
        /// Supplied by the caller and awaited only by btnImport_Click to get a fresh VideoEditor,
        /// whose project core then receives the imported media.
        /// </summary>
        private Func<Task<VideoEditor>> pCreateEmptyProject;

        /// <summary>
        /// The constructor fills these arrays once from the container. Only aMPEG4Tracks is read
        /// afterwards, where btnImport_Click refuses to import when it is null or empty.
        /// </summary>
        private TVideoTrackCore[] aMPEG4Tracks;
        private TAudioTrackCore[] aAudioTracks;
        private TVideoTrackCore[] aWebCamTracks;
        private TMousePointerCore[] aMousePointers;
        private TImageCore[] aImages;
        private TTextBoxCore[] aTextBoxes;
        private TTextBoxCore[] aSimpleTextBoxes;
        private TBlurCore[] aBlurs;
        private THighlightCore[] aHighlights;
        private TTransitionCore[] aTransitions;

        public FBRImport(App app, string sFBRFilename, Func<Task<VideoEditor>> pCreateEmptyProject)
        {
            using(new AutoLog(MethodBase.GetCurrentMethod()))
            {

                InitializeComponent();

                // The handler is attached before loading, so closing the window still destroys the
                // container even when loading fails below.
                this.Closing += OnWindowClosing;

                this.sFBRFilename = sFBRFilename;
                this.app = app;
                this.pCreateEmptyProject = pCreateEmptyProject;

                TFBRImportHelper.GetFBRRecordingMode(sFBRFilename);
                pFBRImportHelper = new TFBRImportHelper(sFBRFilename, true);
                // On failure the constructor returns early. The text boxes stay empty and
                // aMPEG4Tracks stays null, which makes Import report that there are no tracks.
                if(!pFBRImportHelper.CanUse())
                {
                    System.Windows.MessageBox.Show("Unable to load the FBR file.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // Placeholders {0} to {11} match the twelve container arguments in order, so
                // adding a field means adding both a label and an argument at the same position.
                string sProperties = String.Format("Filename: {0}\nWidth: {1}\nHeight: {2}\nPlay Width: {3}\nPlay Height: {4}\nRecording Mode: {5}\nRecording Area: {6}\n" +
                                                    "Movie Size: {7}\nSound Recording: {8}\nModified: {9}\nFrames Count: {10}\nFPS: {11}\n", pFBRImportHelper.FBRContainerCore.Filename,
                                                    pFBRImportHelper.FBRContainerCore.Width, pFBRImportHelper.FBRContainerCore.Height,
                                                    pFBRImportHelper.FBRContainerCore.PlayWidth, pFBRImportHelper.FBRContainerCore.PlayHeight,
                                                    pFBRImportHelper.FBRContainerCore.RecordingMode, pFBRImportHelper.FBRContainerCore.RecordingArea,
                                                    pFBRImportHelper.FBRContainerCore.MovieSize, pFBRImportHelper.FBRContainerCore.SoundRecording,
                                                    pFBRImportHelper.FBRContainerCore.Modified, pFBRImportHelper.FBRContainerCore.FramesCount,
                                                    pFBRImportHelper.FBRContainerCore.FPS);
                tbProperties.Text = sProperties;



                aMPEG4Tracks = pFBRImportHelper.FBRContainerCore.GetMPEG4Tracks();
                tbMPEG4Tracks.Text = VideoTracksAsString(aMPEG4Tracks);

                aWebCamTracks = pFBRImportHelper.FBRContainerCore.GetWebCamTracks();
                tbWebCamTracks.Text = VideoTracksAsString(aWebCamTracks);

                aAudioTracks = pFBRImportHelper.FBRContainerCore.GetAudioTracks();
                // Each audio track becomes a braced block of labelled lines. Its clips are joined
                // on a single line with no separator between the bracketed entries.
                String sAudios = "";
                foreach (var audioTrack in aAudioTracks)
                {
                    String sAudio = "{\n";
                    sAudio += String.Format("Filename: {0}\n", audioTrack.Filename);
                    sAudio += String.Format("Type: {0}\n", audioTrack.AudioType);
                    string sClips = "";
                    foreach(var clip in audioTrack.Clips)
                    {
                        sClips += String.Format("[{0} ms - {1} ms, pos {2}, size {3}, volume {4}]",
                                                    clip.i64StartTimestampIncludingMs, clip.i64EndTimestampIncludingMs,
                                                    clip.i64PosInFile, clip.i64SizeInFile, clip.i32Volume);
                    }
                    sAudio += String.Format("Clips: {0}\n", sClips);
                    sAudio += "}\n";
                    sAudios += sAudio;
                }
                tbAudioTracks.Text = sAudios;

                aMousePointers = pFBRImportHelper.FBRContainerCore.GetMousePointers();
                string sMousePointers = "";
                // Caps the listing at n pointers. i counts down once per pointer and the loop
                // stops when it reaches 0. With 800 pointers, 500 are printed, i ends at 0 and the
                // note reads "More 300". With fewer than 500, i never reaches 0 and no note is
                // added.
                int n = 500;
                int i = n;
                foreach (var mousePointer in aMousePointers)
                {
                    String sMousePointer = "{";
                    sMousePointer += String.Format("Frame: {0}, ", mousePointer.FrameNum);
                    sMousePointer += String.Format("Visible: {0}, ", mousePointer.Visible);
                    sMousePointer += String.Format("at ({0}, {1}), ", mousePointer.X, mousePointer.Y);
                    sMousePointer += String.Format("event {0} at  ({1}, {2}), ", mousePointer.MouseEvent, mousePointer.EventX, mousePointer.EventY);
                    sMousePointer += String.Format("hotspot at ({0}, {1}), ", mousePointer.HotspotX, mousePointer.HotspotY);
                    sMousePointer += "}\n";
                    sMousePointers += sMousePointer;
                    i--;
                    if (i == 0)
                        break;
                }
                if (i == 0)
                    sMousePointers += String.Format("More {0} mouse events exist\n", aMousePointers.Length - n);
                tbMousePointers.Text = sMousePointers;

                // This category and the ones after it are dumped generically by StructToString, so
                // each item lists every public property its type exposes.
                aImages = pFBRImportHelper.FBRContainerCore.GetImages();
                string sImages = "";
                foreach (var image in aImages)
                {
                    String sImage = "{";
                    sImage += StructToString(image);
                    sImage += "}\n";

                    sImages += sImage;
                }
                tbImages.Text = sImages;

                aTextBoxes = pFBRImportHelper.FBRContainerCore.GetTextBoxes();
                string sTextBoxes = "";
                foreach (var textBox in aTextBoxes)
                {
                    String sTextBox = "{";
                    sTextBox += StructToString(textBox);
                    sTextBox += "}\n";

                    sTextBoxes += sTextBox;
                }
                tbTextBoxes.Text = sTextBoxes;

                aSimpleTextBoxes = pFBRImportHelper.FBRContainerCore.GetSimpleTextBoxes();
                string sSimpleTextBoxes = "";
                foreach (var textBox in aSimpleTextBoxes)
                {
                    String sTextBox = "{";
                    sTextBox += StructToString(textBox);
                    sTextBox += "}\n";

                    sSimpleTextBoxes += sTextBox;
                }
                tbSimpleTextBoxes.Text = sSimpleTextBoxes;

                aBlurs = pFBRImportHelper.FBRContainerCore.GetBlurs();
                string sBlurs = "";
                foreach (var blur in aBlurs)
                {
                    String sBlur = "{";
                    sBlur += StructToString(blur);
                    sBlur += "}\n";

                    sBlurs += sBlur;
                }
                tbBlurs.Text = sBlurs;

                aHighlights = pFBRImportHelper.FBRContainerCore.GetHighlights();
                string sHighlights = "";
                foreach (var highlight in aHighlights)
                {
                    String sHighlight = "{";
                    sHighlight += StructToString(highlight);
                    sHighlight += "}\n";

                    sHighlights += sHighlight;
                }
                tbHighlights.Text = sHighlights;

                aTransitions = pFBRImportHelper.FBRContainerCore.GetTransitions();
                string sTransitions = "";
                foreach (var transition in aTransitions)
                {
                    String sTransition = "{";
                    sTransition += StructToString(transition);
                    sTransition += "}\n";

                    sTransitions += sTransition;
                }
                tbTransitions.Text = sTransitions;
            }
        }

        /// <summary>
        /// Shared by the MPEG4 and webcam listings. Each track becomes a braced block of labelled
        /// lines, and its clips are joined on one line. An empty array yields an empty string.
        /// </summary>
        string VideoTracksAsString(TVideoTrackCore[] aVideoTracks)
        {
            string sVideoTracks = "";
            foreach (var videoTrack in aVideoTracks)
            {
                String sVideoTrack = "{\n";
                sVideoTrack += String.Format("Filename: {0}\n", videoTrack.Filename);
                sVideoTrack += String.Format("Index Filename: {0}\n", videoTrack.IndexFilename);
                sVideoTrack += String.Format("Type: {0}\n", videoTrack.FLVVideoType);
                sVideoTrack += String.Format("Real Video Frames: {0}\n", videoTrack.RealVideoFrames);
                sVideoTrack += String.Format("Last Video Frame Timestamp: {0}\n", videoTrack.LastVideoFrameTimestampMs);
                sVideoTrack += String.Format("Dimensions: {0}x{1}\n", videoTrack.Width, videoTrack.Height);
                sVideoTrack += String.Format("Display Dimensions: {0}x{1}\n", videoTrack.DisplayWidth, videoTrack.DisplayHeight);
                sVideoTrack += String.Format("Source Origin: {0}x{1}\n", videoTrack.SourceX, videoTrack.SourceY);
                sVideoTrack += String.Format("Source Dimensions: {0}x{1}\n", videoTrack.SourceWidth, videoTrack.SourceHeight);
                string sClips = "";
                foreach (var clip in videoTrack.Clips)
                {
                    sClips += String.Format("[{0} ms - {1} ms]", clip.i64StartTimestampIncludingMs, clip.i64EndTimestampIncludingMs);
                }
                sVideoTrack += String.Format("Clips: {0}\n", sClips);
                sVideoTrack += "}\n";
                sVideoTracks += sVideoTrack;
            }

            return sVideoTracks;
        }

        /// <summary>
        /// Destroys the container and drops the helper. Clearing the field is how btnImport_Click
        /// detects that the window closed while it was awaiting the new project.
        /// </summary>
        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (pFBRImportHelper.FBRContainerCore != null)
                {
                    pFBRImportHelper.FBRContainerCore.Destroy();
                    pFBRImportHelper = null;
                }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                this.Close();
            }
        }

        /// <summary>
        /// Steps run in this order: check that tracks exist, confirm the destination folder with
        /// the user, await a new project, confirm the window is still open, set up and import,
        /// refresh, create an undo step, then close.
        /// </summary>
        private async void btnImport_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                // The array is null when loading failed in the constructor, and empty when the
                // file holds no MPEG4 tracks. In either case no project is created.
                if (aMPEG4Tracks == null || aMPEG4Tracks.Length == 0)
                {
                    System.Windows.MessageBox.Show("There are no MPEG4 tracks in the FBR file", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // Any result other than OK abandons the import before the project factory is
                // called.
                var res = BBCustomControls.BBDialog.Show("FlashBack will create a new project for your video in:\r\n" + this.app.editorSettings.ProjectsFolder, this.Title, BBCustomControls.BBMessageBoxButtons.OKCancel, BBCustomControls.BBMessageBoxIcon.Question);
                if (res != BBCustomControls.BBDialogResult.OK)
                {
                    return;
                }

                VideoEditor pVideoEditor = await pCreateEmptyProject();
                // The window may have been closed during the await, which drops the helper.
                if (pFBRImportHelper == null)
                    return;
                // SetupProject is called before Import on the same project core, and "Media" is
                // passed to Import along with that core.
                pFBRImportHelper.SetupProject(pVideoEditor.EditorCore.FBProjectCore);
                if (!pFBRImportHelper.Import(pVideoEditor.EditorCore.FBProjectCore, "Media"))
                    System.Windows.MessageBox.Show("Import error", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                else
                    System.Windows.MessageBox.Show("Import success", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                // The refresh and the undo step run whether Import succeeded or not, so a new
                // project shows up in the editor even after an import error.
                pVideoEditor.EditorCore.Refresh();
                if (!pVideoEditor.EditorCore.CreateUndo())
                {
                    System.Windows.MessageBox.Show("Unable to create undo step", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                // Closing raises OnWindowClosing, which destroys the container now that its
                // content has been imported.
                Close();
            }
        }

        /// <summary>
        /// Uses reflection to list every public property of the object's runtime type as "[Name:
        /// value]", with the entries run together. For example, an object with Width 10 and Height
        /// 20 gives "[Width: 10][Height: 20]" in whatever order reflection returns them. Each
        /// property value must be non-null, because ToString is called on it directly.
        /// </summary>
        public string StructToString(Object pObject)
        {
            string s = "";
            foreach (var pInfo in pObject.GetType().GetProperties())
            {
                s += "[";
                s = s + pInfo.Name + ": " + pInfo.GetValue(pObject, null).ToString();
                s += "]";
            }
            return s;
        }

        private void btnSaveFirstFrame_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns a nullable bool, so only an explicit true counts as a confirmed
            // choice. A cancelled dialog does nothing.
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Title = "Export Frame";
            dlg.Filter = "Windows Bitmap (*.bmp)|*.bmp";
            var res = dlg.ShowDialog();
            if (res == true)
            {
                // The export reads from the container, so it works only while the window is open
                // and loading succeeded.
                if (pFBRImportHelper.FBRContainerCore.ExportFirstFrameAsBitmap(dlg.FileName))
                {
                    System.Windows.MessageBox.Show("Exported!", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    System.Windows.MessageBox.Show("Unable to export!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// The Rewind, Pause and Play buttons forward straight to the container without checking
        /// the helper, so they depend on the window still being open.
        /// </summary>
        private void btnRewind_Click(object sender, RoutedEventArgs e)
        {
            pFBRImportHelper.FBRContainerCore.Rewind();
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            pFBRImportHelper.FBRContainerCore.Pause();
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            pFBRImportHelper.FBRContainerCore.Play();
        }

        /// <summary>
        /// Queries eight feature flags with HasFeatures and lists whatever collection comes back.
        /// </summary>
        private void btnTestFeatures_Click(object sender, RoutedEventArgs e)
        {
            var aMissingFeatures = pFBRImportHelper.FBRContainerCore.HasFeatures(new TFBRFeatureCore[] { TFBRFeatureCore.eFeatureJsonFreeze,
                TFBRFeatureCore.eFeatureJsonTextOutlines,
                TFBRFeatureCore.eFeatureJsonStatistics,
                TFBRFeatureCore.eFeatureFBRMetadata,
                TFBRFeatureCore.eFeatureAlphaComposing,
                TFBRFeatureCore.eFeatureJsonClips,
                TFBRFeatureCore.eFeatureJsonMousePointers,
                TFBRFeatureCore.eFeatureJsonTransitions
            });
            var sMissingFeaturesMessage = "FBR has the following features after the check: ";

            // Each feature is followed by ", ", so the message ends with a trailing separator.
            // When nothing is returned, only the heading is shown.
            foreach (var feature in aMissingFeatures)
                sMissingFeaturesMessage += feature.ToString() + ", ";

            System.Windows.MessageBox.Show(sMissingFeaturesMessage, "Features", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }


    public partial class FBRInfo : Window
    {
        /// <summary>
        /// Owned directly, without the helper. It is destroyed when the window closes but the
        /// reference is not cleared.
        /// </summary>
        private TFBRContainerCore pFBRContainerCore;
        private string sFBRFilename;

        public FBRInfo(string sFBRFilename)
        {
            InitializeComponent();

            this.Closing += OnWindowClosing;

            this.sFBRFilename = sFBRFilename;

            // Opens the container itself rather than through TFBRImportHelper, because this window
            // only plays the recording and shows its properties.
            pFBRContainerCore = new TFBRContainerCore(sFBRFilename, true);
            if (!pFBRContainerCore.CanUse())
            {
                System.Windows.MessageBox.Show("Unable to load the FBR file.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Playback must start before the properties are shown. If Play fails, or loading
            // failed above, the properties box stays empty.
            if (!pFBRContainerCore.Play())
            {
                System.Windows.MessageBox.Show("Unable to start playing.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            string sProperties = String.Format("Filename: {0}\nWidth: {1}\nHeight: {2}\nPlay Width: {3}\nPlay Height: {4}\nRecording Mode: {5}\nRecording Area: {6}\n" +
                                                "Movie Size: {7}\nSound Recording: {8}\nModified: {9}\nFrames Count: {10}\nFPS: {11}\n", pFBRContainerCore.Filename,
                                                pFBRContainerCore.Width, pFBRContainerCore.Height,
                                                pFBRContainerCore.PlayWidth, pFBRContainerCore.PlayHeight,
                                                pFBRContainerCore.RecordingMode, pFBRContainerCore.RecordingArea,
                                                pFBRContainerCore.MovieSize, pFBRContainerCore.SoundRecording,
                                                pFBRContainerCore.Modified, pFBRContainerCore.FramesCount,
                                                pFBRContainerCore.FPS);
            tbProperties.Text = sProperties;
        }

        /// <summary>
        /// Destroys the container whenever the window closes, including after a failed load, since
        /// the object was still constructed.
        /// </summary>
        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (pFBRContainerCore != null)
            {
                pFBRContainerCore.Destroy();
            }
        }

        /// <summary>
        /// Rewind and Play forward straight to the container, which stays assigned even after
        /// Destroy.
        /// </summary>
        private void btnRewind_Click(object sender, RoutedEventArgs e)
        {
            pFBRContainerCore.Rewind();
        }
        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            pFBRContainerCore.Play();
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
