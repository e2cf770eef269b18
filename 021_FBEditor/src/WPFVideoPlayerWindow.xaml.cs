/*
 * Test window that wraps the imgVideoPlayer image in a TWPFVideoPlayer and attaches it to, or
 * detaches it from, the editor's video/audio player core, refreshing the editor after each change.
 * It can also toggle drawing, save the current image as PNG, and seek to a random position bounded
 * by the scene's audio sample count.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using FBEditorControls;
using FBEditorCore;
using FBEditorWrappersAndHelpers;

namespace FBEditor {
	public partial class WPFVideoPlayerWindow : Window {

		private Random random = new Random();

		private VideoEditor videoEditor;
		private TFBSceneCore pScene;
		private TWPFVideoPlayer pVideoPlayer;

		public WPFVideoPlayerWindow(VideoEditor videoEditor) {

			using (new AutoLog(MethodBase.GetCurrentMethod())) {
				InitializeComponent();

				this.videoEditor = videoEditor;
				this.pScene = videoEditor.EditorCore.FBSceneCore;

				// Create the video player
				pVideoPlayer = new TWPFVideoPlayer(imgVideoPlayer);
			}
		}

		private void RefreshEditor() {

			videoEditor.UpdateEditorForTest();
		}
		
		private void DetachFromAudioVideoPlayer() {

			using (new AutoLog(MethodBase.GetCurrentMethod())) {
				pVideoPlayer.Detach(videoEditor.EditorCore.FBVideoAudioPlayerCore);
				RefreshEditor();
			}
		}

		private void AttachToAudioVideoPlayer() {

			using (new AutoLog(MethodBase.GetCurrentMethod())) {
				pVideoPlayer.Attach(videoEditor.EditorCore.FBVideoAudioPlayerCore);
				RefreshEditor();
			}
		}

		private void btnClose_Click(object sender, RoutedEventArgs e) {

			using (new AutoLog(MethodBase.GetCurrentMethod())) {

				DetachFromAudioVideoPlayer();

				Close();
			}
		}

		private void btnSetPlayerWindow_Click(object sender, RoutedEventArgs e) {

			using (new AutoLog(MethodBase.GetCurrentMethod())) {

				AttachToAudioVideoPlayer();
			}
		}

		private void btnResetPlayerWindow_Click(object sender, RoutedEventArgs e) {

			using (new AutoLog(MethodBase.GetCurrentMethod())) {

				DetachFromAudioVideoPlayer();
			}
		}

		private void cbDrawingEnabled_Click(object sender, RoutedEventArgs e) {
			// IsChecked is nullable; == true treats an indeterminate box as false.
			pVideoPlayer.DrawingEnabled = cbDrawingEnabled.IsChecked == true;
		}

		private void btnGetFrameImage_Click(object sender, RoutedEventArgs e) {

			WriteableBitmap bitmap = pVideoPlayer.GetCurrentImage();

			// Create a png bitmap encoder which knows how to save a .png file
			PngBitmapEncoder encoder = new PngBitmapEncoder();

			// Create frame from the writable bitmap and add to encoder
			encoder.Frames.Add(BitmapFrame.Create(bitmap));

			// FileMode.Create overwrites any existing file at this fixed path.
			using (FileStream stream = new FileStream("d:\\test.png", FileMode.Create)) {
				encoder.Save(stream);
			}
		}

		/// <summary>
		/// Returns a value in [0, maxValueInclusive] by scaling NextDouble by max + 1 and
		/// truncating. For example, with max 9 and NextDouble 0.57, 0.57 * 10 = 5.7 gives 5.
		/// </summary>
		public static long NextLongFromDouble(Random random, long maxValueInclusive) {

			if (maxValueInclusive < 0) {
				throw new ArgumentOutOfRangeException("maxValueInclusive", "Must be >= 0");
			}

			// Zero returns at once without drawing a random number.
			if (maxValueInclusive == 0) {
				return 0;
			}

			// Scale up our double value to cover the entire range [0..maxValue]
			long val = (long)(random.NextDouble() * ((long)maxValueInclusive + 1));

			// NextDouble is below 1, but for large maxima the double product can round up to max +
			// 1; the clamp keeps the result in range.
			if (val > maxValueInclusive) {
				val = maxValueInclusive;
			}

			return val;
		}

		private void btnSeek_Click(object sender, RoutedEventArgs e) {

			// The scene's audio sample count is the inclusive upper bound of the random seek
			// target.
			long requestedPTS = pScene.AudioSamplesNumber;

			videoEditor.EditorCore.Seek(NextLongFromDouble(random, requestedPTS));
		}
	}
}
