/*
 * Test window that opens an MP4, wraps it in a new editor project in the video's own folder, and
 * inserts a Gaussian blur and a zoom/pan that both span the entire top scene. The engine core is
 * built on the window handle given to the constructor and kept in pEditorCore until the next open
 * or the window's close, where CloseProject disposes it. After the inserts, each movie object of
 * the scene is listed with its id, type, depth and segment count.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

using FBEditorCore;
using FBTypesCore;
using FBEditorWrappersAndHelpers;

namespace FBEditor
{
    /// <summary>
    /// Puts several video effects (blur and zoom/pan) over the whole of a video in a project of
    /// its own, made by an engine core on the given window, and lists the scene's objects.
    /// </summary>
    public partial class MultiEffectsTestWindow : Window
    {
        /// <summary>
        /// Native window handle the engine draws into; it is kept because a new core is made for
        /// each opened video.
        /// </summary>
        private IntPtr hwnd;
        private TFBEditorCore pEditorCore;

        public MultiEffectsTestWindow(IntPtr hwnd)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                InitializeComponent();

                this.hwnd = hwnd;
            }
        }

        private void btnOpenVideo_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "MP4|*.mp4|All files|*.*";
                if (dlg.ShowDialog() != true)
                {
                    return;
                }

                // The previous project is disposed before a new core is made, so only one core is
                // alive at a time.
                CloseProject();
                lbObjects.Items.Clear();

                // The project folder is the video's folder, so the video is its media as it is.
                pEditorCore = new TFBEditorCore(TFBGraphicsManagerTypeCore.TFBGMUseGDI, hwnd);
                if (!pEditorCore.CreateProject(Path.GetDirectoryName(dlg.FileName), Path.GetFileName(dlg.FileName)))
                {
                    MessageBox.Show("Unable to create project", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The core made above is disposed here too, leaving pEditorCore null for the
                    // next attempt.
                    CloseProject();
                    return;
                }
                TFBSceneCore pScene = pEditorCore.Project.TopScene;

                TBlurEffectParametersCore pBlur = new TBlurEffectParametersCore();
                pBlur.BlurAlgorithm = TBlurAlgorithmCore.Gaussian;
                // Kernel size 9 with sigma 3, applied once.
                pBlur.GaussianBlurKernelSize = 9;
                pBlur.GaussianBlurSigma = 3;
                pBlur.NumberOfTimes = 1;

                // The zoom/pan shows the middle half of the picture.
                TZoomPanEffectParametersCore pZoomPan = new TZoomPanEffectParametersCore();
                // For a 1920x1080 scene this gives left 480, top 270, width 960 and height 540.
                pZoomPan.Left = pScene.Width / 4;
                pZoomPan.Top = pScene.Height / 4;
                pZoomPan.Width = pScene.Width / 2;
                pZoomPan.Height = pScene.Height / 2;
                pZoomPan.ZoomInDurationSecs = 1;
                pZoomPan.ZoomOutDurationSecs = 1;

                foreach (TVideoEffectParametersCore pParams in new TVideoEffectParametersCore[] { pBlur, pZoomPan })
                {
                    // Both effects start at the first audio sample and last the scene's full
                    // sample count, so position and length are counted in audio samples.
                    pParams.PositionSceneAudioSampleIndex = 0;
                    pParams.SceneAudioSamplesLength = pScene.AudioSamplesNumber;
                    TFBMovieObjectCore pEffectObject = null;
                    // A failed insert is reported but the loop goes on, so the other effect can
                    // still be added.
                    if (!pScene.InsertVideoEffect(pParams, ref pEffectObject))
                    {
                        MessageBox.Show("Unable to insert " + pParams.GetType().Name, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                // The list is built after both inserts, so it shows the scene's objects as they
                // stand once the effects are in.
                foreach (TFBMovieObjectCore pObject in pScene.MovieObjects)
                {
                    lbObjects.Items.Add(string.Format("{0}: {1}, depth {2}, {3} segment(s)", pObject.Id, pObject.Type, pObject.Depth, pObject.Segments.Count));
                }
            }
        }

        private void CloseProject()
        {
            if (pEditorCore != null)
            {
                pEditorCore.Dispose();
                pEditorCore = null;
            }
        }

        /// <summary>
        /// Closing the window releases the engine core if one is open.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            CloseProject();
        }
    }
}
