/*
 * Lets the user set the volume of each audio segment in the project's top scene. Segments from a
 * TSegmentsManager fill a combo box, and the slider reads and writes the selected segment's
 * Volume_0_2 directly, so changes apply as the slider moves.
 */
using System.Reflection;
using System.Windows;
using FBEditorControls;
using FBEditorCore;
using FBEditorWrappersAndHelpers;

namespace FBEditor {

	public partial class VolumeWindow : Window {

		private VideoEditor videoEditor;
		private TFBSceneCore pScene;
		private TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();
		private TSegmentsManager pSegmentsManager;

		public VolumeWindow(VideoEditor videoEditor) {

			using (new AutoLog(MethodBase.GetCurrentMethod())) {
				InitializeComponent();

				this.videoEditor = videoEditor;
				this.pScene = videoEditor.EditorCore.FBSceneCore;
				this.pSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);

				UpdateSegmentsLists();
			}
		}

		private void UpdateSegmentsLists() {

			using (new AutoLog(MethodBase.GetCurrentMethod())) {
				// Clearing the selection and then selecting index 0 raises SelectionChanged, which
				// loads the first segment's volume into the slider; an empty list leaves nothing
				// selected.
				cbAudioSegments.SelectedIndex = -1;

				cbAudioSegments.Items.Clear();
				foreach (TSegment tSegment in pSegmentsManager.AudioSegmentsList) {
					cbAudioSegments.Items.Add(tSegment);
				}

				if (cbAudioSegments.Items.Count > 0) {
					cbAudioSegments.SelectedIndex = 0;
				}
			}
		}

		private void btnClose_Click(object sender, RoutedEventArgs e) {

			Close();
		}

		private void cbAudioSegments_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {

			if ((cbAudioSegments.SelectedIndex < 0) || (cbAudioSegments.SelectedItem == null)) {
				return;
			}

			TSegment segment = (TSegment)cbAudioSegments.SelectedItem;
			// Setting the slider raises ValueChanged, which writes the same value back to this
			// segment and updates the label.
			slVolume.Value = segment.Volume_0_2;
		}

		private void slVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {

			// Need this because initializing slider with value causes generating event which we can't handle because lbVolume doesn't exist yet
			if (lbVolume == null) {
				return;
			}

			// With no segment selected the slider moves, but nothing is stored and the label is
			// not updated.
			if ((cbAudioSegments.SelectedIndex < 0) || (cbAudioSegments.SelectedItem == null)) {
				return;
			}

			((TSegment)cbAudioSegments.SelectedItem).Volume_0_2 = slVolume.Value;

			// Show the value
			lbVolume.Content = string.Format("{0:0.00}", slVolume.Value);
		}
	}
}
