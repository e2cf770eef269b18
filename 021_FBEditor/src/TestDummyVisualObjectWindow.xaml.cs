/*
 * Test window for inserting a visual object into the editor's scene and listing the scene's
 * text-image objects. The constructor reads the scene from the editor core and fills the combo
 * box. The create button inserts an object spanning the whole audio sample range and reports the
 * outcome. It then reloads the list and rebuilds the editor's player.
 */
using FBEditorControls;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using System.Reflection;
using System.Windows;

namespace FBEditor
{
    public partial class TestDummyVisualObjectWindow : Window
    {
        VideoEditor videoEditor;
        /// <summary>
        /// Holds the scene reference read once in the constructor and used by every later handler.
        /// </summary>
        TFBSceneCore pScene;

        public TestDummyVisualObjectWindow(VideoEditor videoEditor)
        {
            this.InitializeComponent();
            this.videoEditor = videoEditor;
            pScene = videoEditor.EditorCore.FBSceneCore;

            this.UpdateObjectsLists();
        }

        void RefreshEditor()
        {
            videoEditor.EditorCore.CreateAudioVideoPlayer();
            videoEditor.UpdateEditorForTest();
        }

        void UpdateObjectsLists()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                cbDummyVisualObjects.Items.Clear();
                foreach (TFBMovieObjectCore movieObject in pScene.MovieObjects)
                {
                    if (movieObject.Type == TFBMovieObjectType.TextImage)
                    {
                        cbDummyVisualObjects.Items.Add(movieObject);
                    }
                }
                // An empty list leaves the combo box with no selection.
                if (this.cbDummyVisualObjects.Items.Count > 0)
                {
                    cbDummyVisualObjects.SelectedIndex = 0;
                }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            TFBMovieObjectCore movieObject = null;
            // The range runs from sample 0 to AudioSamplesNumber, so the object covers the whole
            // audio.
            if (pScene.InsertDummyVisualObject(0, pScene.AudioSamplesNumber, ref movieObject))
            {
                MessageBox.Show("Created!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Unable to create.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Runs whether or not the insert succeeded.
            UpdateObjectsLists();
            RefreshEditor();
        }
    }
}
