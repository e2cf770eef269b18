/*
 * Test window that points the editor's video/audio player at a panel handle with optional source
 * and destination rectangles, detaches it again, and saves the last presented movie frame to an
 * image file. Each player change is followed by videoEditor.UpdateEditorForTest so the editor
 * reflects the new output. Frame capture depends on call order: the keep flag is switched on, the
 * player is refreshed, the frame is read, and the flag is switched off whether or not those steps
 * throw.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using FBEditorControls;
using FBEditorCore;
using FBEditorWrappersAndHelpers;

namespace FBEditor {

	public partial class VideoPlayerTestWindow : Window {

		private VideoEditor videoEditor;
		private TFBSceneCore pScene;

		public VideoPlayerTestWindow(VideoEditor videoEditor) {

			using (new AutoLog(MethodBase.GetCurrentMethod())) {
				InitializeComponent();

				this.videoEditor = videoEditor;
				this.pScene = videoEditor.EditorCore.FBSceneCore;
			}
		}

		private void Close_Click(object sender, RoutedEventArgs e) {

			Close();
		}

		private void btnSetPlayerWindow_Click(object sender, RoutedEventArgs e) {

			Int32Rect tSrcRect = Int32Rect.Empty;
			Int32Rect tDstRect = Int32Rect.Empty;

			// Unchecked boxes leave the rectangle as Int32Rect.Empty. Checked boxes parse four
			// text fields: for example 10, 20, 640, 360 gives Int32Rect(10, 20, 640, 360), and
			// int.Parse throws on blank or non-numeric text before the player is touched.
			if (cbUseSrcRect.IsChecked == true) {
				tSrcRect = new Int32Rect(int.Parse(tbSrcLeft.Text), int.Parse(tbSrcTop.Text), int.Parse(tbSrcWidth.Text), int.Parse(tbSrcHeight.Text));
			}

			if (cbUseDstRect.IsChecked == true) {
				tDstRect = new Int32Rect(int.Parse(tbDstLeft.Text), int.Parse(tbDstTop.Text), int.Parse(tbDstWidth.Text), int.Parse(tbDstHeight.Text));
			}

			videoEditor.EditorCore.FBVideoAudioPlayerCore.SetPlayerWindow(panPlayer.Handle, tSrcRect, tDstRect);
			videoEditor.UpdateEditorForTest();
		}

		private void btnResetPlayerWindow_Click(object sender, RoutedEventArgs e) {

			// Uses a zero handle and null rectangles rather than Int32Rect.Empty.
			videoEditor.EditorCore.FBVideoAudioPlayerCore.SetPlayerWindow(System.IntPtr.Zero, null, null);
			videoEditor.UpdateEditorForTest();
		}

		private void btnGetMovieImage_Click(object sender, RoutedEventArgs e) {

			BitmapSource tFrame = null;

			// Ask the player to keep the presented frame and refresh it
			try {
				videoEditor.EditorCore.FBVideoAudioPlayerCore.SetKeepLastPresentedFrameForSetPlayerWindow(true);
				videoEditor.EditorCore.FBVideoAudioPlayerCore.Refresh();
				tFrame = videoEditor.EditorCore.FBVideoAudioPlayerCore.GetLastPresentedFrameForSetPlayerWindow();
			} finally {
				// Runs in finally so the keep flag is cleared even when Refresh or the frame read
				// throws.
				videoEditor.EditorCore.FBVideoAudioPlayerCore.SetKeepLastPresentedFrameForSetPlayerWindow(false);
			}

			if (tFrame == null) {
				MessageBox.Show("No movie frame is available.", "Save Movie Frame", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			SaveFileDialog tDialog = new SaveFileDialog();
			tDialog.Title = "Save Movie Frame";
			tDialog.Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg;*.jpeg)|*.jpg;*.jpeg|Bitmap image (*.bmp)|*.bmp";
			tDialog.DefaultExt = ".png";
			tDialog.AddExtension = true;
			tDialog.FileName = "movie-frame.png";

			if (tDialog.ShowDialog() != true) {
				return;
			}

			// Choose the encoder by the file extension
			BitmapEncoder tEncoder;
			string sExtension = Path.GetExtension(tDialog.FileName);

			// The match ignores case, so .JPG gets JPEG at quality 95; any extension other than
			// jpg, jpeg or bmp falls through to PNG.
			if (string.Equals(sExtension, ".jpg", StringComparison.OrdinalIgnoreCase) || string.Equals(sExtension, ".jpeg", StringComparison.OrdinalIgnoreCase)) {
				tEncoder = new JpegBitmapEncoder() { QualityLevel = 95 };
			} else if (string.Equals(sExtension, ".bmp", StringComparison.OrdinalIgnoreCase)) {
				tEncoder = new BmpBitmapEncoder();
			} else {
				tEncoder = new PngBitmapEncoder();
			}

			tEncoder.Frames.Add(BitmapFrame.Create(tFrame));

			// FileMode.Create overwrites an existing file of that name.
			using (FileStream stream = new FileStream(tDialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None)) {
				tEncoder.Save(stream);
			}
		}
	}
}
