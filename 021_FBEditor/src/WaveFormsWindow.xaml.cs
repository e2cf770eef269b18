using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FBEditorControls;
using FBEditorCore;
using FBEditorWrappersAndHelpers;

namespace FBEditor {
	public partial class WaveFormsWindow : Window {

		private string sWaveFormsFilename;
		private VideoEditor videoEditor;
		private TFBMovieObjectCore pMovieObject;

		public WaveFormsWindow(VideoEditor videoEditor) {

			InitializeComponent();

			this.videoEditor = videoEditor;
			this.sWaveFormsFilename = Path.Combine(videoEditor.EditorCore.FBProjectCore.ProjectFolder, "waveforms.wfs");
			// Both sliders count audio samples, not seconds.
			this.slLoadFrom.Maximum = videoEditor.EditorCore.FBSceneCore.AudioSamplesNumber;
			this.slLoadLength.Maximum = videoEditor.EditorCore.FBSceneCore.AudioSamplesNumber;
			// Assigning Value raises slLoadFrom_ValueChanged, which narrows slLoadLength.Maximum
			// before the length is set below.
			this.slLoadFrom.Value = 10000;
			this.slLoadLength.Value = (videoEditor.EditorCore.FBSceneCore.AudioSamplesNumber / 2);

			// Find MXF audio
			foreach (TFBMovieObjectCore tMovie in videoEditor.EditorCore.FBSceneCore.MovieObjects) {

				if (tMovie.Type == TFBMovieObjectType.Audio) {

					this.pMovieObject = tMovie;
					break;
				}
			}

			// The window still opens without an audio object; the buttons that use pMovieObject
			// then fail with a null reference.
			if (pMovieObject == null) {
				MessageBox.Show("There are no audio tracks on the scene.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}

		}

		/*
		 * Callback to be called on writing or reading waveforms
		 * In - number of samples written or read so far
		 * Ret - TRUE to go on, FALSE to break
		 */
		private bool OnProgress(Int64 i64Current, Int64 i64Total) {

			// Runs on the UI thread only, called through WaveFormsProgressorEvent; always returns
			// true so generation is never cancelled.
			pbProgressor.Maximum = i64Total;
			pbProgressor.Value = i64Current;

			return true;
		}

		private bool WaveFormsProgressorEvent(Int64 i64Current, Int64 i64Total) {

			bool bResult = false;
			// Invoke blocks the worker until the UI thread has run the callback, so its result can
			// be returned to the caller.
			this.Dispatcher.Invoke(() => bResult = OnProgress(i64Current, i64Total));

			return bResult;
		}

		/*
		 * Generate waveforms and save them to waveforms file
		 */
		private void CreateWaveForms(Tuple<Int64, Int64> tFrequencySecs) {

			// Runs on the worker thread, so every UI access below goes through the Dispatcher.
			try {
			if (!pMovieObject.CreateWaveForms(tFrequencySecs, sWaveFormsFilename, WaveFormsProgressorEvent)) {

				this.Dispatcher.Invoke(() => MessageBox.Show("Unable to create thumbnails.", "Error", MessageBoxButton.OK, MessageBoxImage.Error));

			} else {

				this.Dispatcher.Invoke(() => MessageBox.Show("Finished.", "Info", MessageBoxButton.OK, MessageBoxImage.Information));
			}
			} catch (Exception) {

				this.Dispatcher.Invoke(() => MessageBox.Show("Unable to create thumbnails.", "Error", MessageBoxButton.OK, MessageBoxImage.Error));

			} finally {

			/*
			 * Enable main window elements
			 */
			this.Dispatcher.Invoke(() => this.IsEnabled = true);
			}
		}

		/*
		 * Start generating waveforms
		 */
		private void btnGenerate_Click(object sender, RoutedEventArgs e) {

			// The pair reads as slider value over 1000 seconds; for example a slider at 250 gives
			// 250/1000 = 0.25 s per waveform step.
			Tuple<Int64, Int64> tFrequencySecs = new Tuple<Int64, Int64>((Int64)slFrequency.Value, (Int64)1000);

			/*
			 * We need to generate waveforms in the separate thread to prevent UI freeze
			 */
			Thread newThread = new Thread(() => this.CreateWaveForms(tFrequencySecs));
			newThread.Start();

			// Disabling the whole window stops a second generation from starting while this one
			// runs.
			this.IsEnabled = false;
		}

		private void slFrequency_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {

			// Need this because initializing slider with value causes generating event which we can't handle because lbFrequency doesn't exist yet
			if (lbFrequency == null) {
				return;
			}

			// Show the value
			lbFrequency.Content = string.Format("{0:0.000} secs", slFrequency.Value / 1000.0);
		}

		private void btnLoad_Click(object sender, RoutedEventArgs e) {

			pMovieObject.SetWaveFormsFile(sWaveFormsFilename);

			Tuple<Int64, Int64> requestedTime = null;
			Byte channels = 0;

			// Reads from the file just generated; returns one signed byte per column of the image.
			sbyte[] bWaveForms = pMovieObject.GetWaveForms((Int64)slLoadFrom.Value, (Int64)slLoadLength.Value, ref requestedTime, ref channels);

			if (bWaveForms.Length == 0) {
				return;
			}

			DrawingVisual dv = new DrawingVisual();
			Pen p = new Pen(new SolidColorBrush(Color.FromRgb(255, 0, 0)), 1);

			// One pixel column per value, so a long range gives a very wide bitmap.
			int width = bWaveForms.Length;
			int height = 256;

			using (var dc = dv.RenderOpen()) {

				for (int i = 0; i < width; i++) {
					// Each value is drawn mirrored around the middle row 128, so an sbyte of -128
					// to 127 spans the 256-pixel height.
					dc.DrawLine(p, new Point(i, height / 2), new Point(i, (height / 2) + bWaveForms[i]));
					dc.DrawLine(p, new Point(i, height / 2), new Point(i, (height / 2) - bWaveForms[i]));
				}
			}

			// Have a bitmap
			RenderTargetBitmap bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
			bmp.Render(dv);

			// Put it to screen
			imgWaveForms.BeginInit();
			imgWaveForms.Source = bmp;
			imgWaveForms.EndInit();
		}

		private void btnDelete_Click(object sender, RoutedEventArgs e) {

			if (File.Exists(sWaveFormsFilename)) {
				File.Delete(sWaveFormsFilename);
			}

			MessageBox.Show("Done.");
		}

		private void slLoadFrom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {

			// Adjust maximum
			slLoadLength.Maximum = videoEditor.EditorCore.FBSceneCore.AudioSamplesNumber - slLoadFrom.Value;

			// Need this because initializing slider with value causes generating event which we can't handle because lbLoadFrom doesn't exist yet
			if (lbLoadFrom == null) {
				return;
			}

			// Show the value
			lbLoadFrom.Content = String.Format("{0:0.00} secs", slLoadFrom.Value / videoEditor.EditorCore.FBSceneCore.AudioSampleRate);
		}

		private void slLoadLength_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {

			// Need this because initializing slider with value causes generating event which we can't handle because lbLoadLength doesn't exist yet
			if (lbLoadLength == null) {
				return;
			}

			// Show the value
			lbLoadLength.Content = String.Format("{0:0.00} secs", slLoadLength.Value / videoEditor.EditorCore.FBSceneCore.AudioSampleRate);
		}

		private void btnLoadForSegment_Click(object sender, RoutedEventArgs e) {
			
			foreach (TFBMovieObjectSegment tSegment in pMovieObject.Segments) {

				// Only the first non-empty segment is drawn; the loop breaks after it.
				if (tSegment.Empty) {
					continue;
				}

				pMovieObject.SetWaveFormsFile(sWaveFormsFilename);

				Tuple<Int64, Int64> requestedTime = null;
				Byte channels = 0;

				// The start is five seconds' worth of samples before the segment, a negative
				// offset relative to it.
				sbyte[] bWaveForms = tSegment.GetWaveForms((Int64)(-5 * videoEditor.EditorCore.FBSceneCore.AudioSampleRate), (Int64)slLoadLength.Value, ref requestedTime, ref channels);

				if (bWaveForms.Length == 0) {
					return;
				}

				DrawingVisual dv = new DrawingVisual();
				Pen p = new Pen(new SolidColorBrush(Color.FromRgb(255, 0, 0)), 1);

				int width = bWaveForms.Length;
				int height = 256;
				
				using (var dc = dv.RenderOpen()) {
					
					for (int i = 0; i < width; i++) {
						dc.DrawLine(p, new Point(i, height / 2), new Point(i, (height / 2) + bWaveForms[i]));
						dc.DrawLine(p, new Point(i, height / 2), new Point(i, (height / 2) - bWaveForms[i]));
					}
				}
				
				// Have a bitmap
				RenderTargetBitmap bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
				bmp.Render(dv);
				
				// Put it to screen
				imgWaveForms.BeginInit();
				imgWaveForms.Source = bmp;
				imgWaveForms.EndInit();
				break;
			}
		}
	}
}
