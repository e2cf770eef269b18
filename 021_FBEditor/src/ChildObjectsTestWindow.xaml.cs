/*
 * Test window for editing parent-child links between the video-type movie objects of the editor's
 * current scene. UpdateObjectsLists fills a parent combo box and a candidate combo box with the
 * same video objects. Selecting a parent fills the child list box with the candidates whose Id is
 * among that parent's child ids. The attach and detach buttons call the selected parent's
 * AttachChild or DetachChild with the chosen object's Id, report the boolean result, and then
 * rebuild the lists and the editor's player through RefreshEditor. Two more buttons ask the editor
 * core for an undo point and the scene for an integrity check.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using FBEditorWrappersAndHelpers;
using FBEditorControls;
using FBEditorCore;

namespace FBEditor
{
    /// <summary>
    /// Interaction logic for ChildObjectsTestWindow.xaml
    /// </summary>
    public partial class ChildObjectsTestWindow : Window
    {
        private VideoEditor videoEditor;
        /// <summary>
        /// Scene taken from the editor core once in the constructor; every list rebuild and the
        /// integrity check read this same reference.
        /// </summary>
        private TFBSceneCore pScene;
        private TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();

        public ChildObjectsTestWindow(VideoEditor videoEditor)
        {
            using (AutoLog autoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                InitializeComponent();

                // Both fields must be set before UpdateObjectsLists, which reads
                // pScene.MovieObjects.
                this.videoEditor = videoEditor;
                pScene = videoEditor.EditorCore.FBSceneCore;

                UpdateObjectsLists();
            }
        }

        private void RefreshEditor()
        {
            // Recreates the audio/video player first and only then calls UpdateEditorForTest; both
            // link-changing handlers call this after rebuilding the lists.
            videoEditor.EditorCore.CreateAudioVideoPlayer();
            videoEditor.UpdateEditorForTest();
        }

        private void UpdateObjectsLists()
        {
            using (AutoLog autoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                cbParentVideoObjects.Items.Clear();
                cbAllVideoObjects.Items.Clear();

                // Only objects of type Video are added, so parents, candidates and shown children
                // never include other object types.
                foreach (TFBMovieObjectCore pMovie in pScene.MovieObjects)
                {
                    if (pMovie.Type == TFBMovieObjectType.Video)
                    {
                        cbParentVideoObjects.Items.Add(pMovie);
                        cbAllVideoObjects.Items.Add(pMovie);
                    }

                }

                if (cbParentVideoObjects.Items.Count > 0)
                {
                    // Selecting the first parent raises SelectionChanged, which fills the child
                    // list; after each attach or detach the selection therefore returns to the
                    // first parent.
                    cbParentVideoObjects.SelectedIndex = 0;
                }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            using (AutoLog autoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                this.Close();
            }
        }

        private void cbParentVideoObjects_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using (AutoLog autoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                lbChildVideoObjects.Items.Clear();

                // The child list is cleared before these guards, so an empty or unselected parent
                // combo box leaves it empty.
                if (cbParentVideoObjects.Items.Count == 0) return;
                if (cbParentVideoObjects.SelectedIndex < 0) return;
                if (cbParentVideoObjects.SelectedItem == null) return;

                int[] pChildIds = ((TFBMovieObjectCore)cbParentVideoObjects.SelectedItem).GetChildIds();

                // Children are looked up among the listed video objects, so a child id that
                // matches no listed object is not shown; e.g. child ids {3, 7} with only object 3
                // listed gives one entry.
                foreach (TFBMovieObjectCore pMovie in cbAllVideoObjects.Items)
                {
                    if (pChildIds.Contains(pMovie.Id))
                    {
                        lbChildVideoObjects.Items.Add(pMovie);
                    }
                }
            }
        }

        private void btnDetachChild_Click(object sender, RoutedEventArgs e)
        {
            if (lbChildVideoObjects.Items.Count == 0) return;
            if (lbChildVideoObjects.SelectedIndex < 0) return;
            if (lbChildVideoObjects.SelectedItem == null) return;

            if (cbParentVideoObjects.Items.Count == 0) return;
            if (cbParentVideoObjects.SelectedIndex < 0) return;
            if (cbParentVideoObjects.SelectedItem == null) return;

            TFBMovieObjectCore pChildMovieToDetach = (TFBMovieObjectCore)lbChildVideoObjects.SelectedItem;

            // Success depends only on the boolean DetachChild returns; the lists and editor are
            // refreshed in either case.
            if (((TFBMovieObjectCore)cbParentVideoObjects.SelectedItem).DetachChild(pChildMovieToDetach.Id))
            {
                MessageBox.Show("Success!", "Detach Result", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Error!", "Detach Result", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            UpdateObjectsLists();
            RefreshEditor();
        }

        private void btnAttachChild_Click(object sender, RoutedEventArgs e)
        {
            if (cbParentVideoObjects.Items.Count == 0) return;
            if (cbParentVideoObjects.SelectedIndex < 0) return;
            if (cbParentVideoObjects.SelectedItem == null) return;

            if (cbAllVideoObjects.Items.Count == 0) return;
            if (cbAllVideoObjects.SelectedIndex < 0) return;
            if (cbAllVideoObjects.SelectedItem == null) return;

            TFBMovieObjectCore pParentMovieToAttach = (TFBMovieObjectCore)cbParentVideoObjects.SelectedItem;
            // Parent and candidate are picked independently from the same video objects; whether a
            // pairing is accepted is decided by AttachChild's return value.
            TFBMovieObjectCore pChildMovieToAttach = (TFBMovieObjectCore)cbAllVideoObjects.SelectedItem;

            if (pParentMovieToAttach.AttachChild(pChildMovieToAttach.Id))
            {
                MessageBox.Show("Success!", "Attach Result", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Error!", "Attach Result", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            UpdateObjectsLists();
            RefreshEditor();
        }

        private void btnCreateUndoPoint_Click(object sender, RoutedEventArgs e)
        {
            using (AutoLog autoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                // Only failure is reported; a successful undo point shows no message.
                if (videoEditor.EditorCore.CreateUndo() == false)
                {
                    MessageBox.Show("Unable to create undo step", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void btnCheckChildParentIntegrity_Click(object sender, RoutedEventArgs e)
        {
            using (AutoLog autoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                if (pScene.CheckChildParentIntegrity() == false)
                {
                    MessageBox.Show("Check failed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show("Check succedded.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
    }
}
