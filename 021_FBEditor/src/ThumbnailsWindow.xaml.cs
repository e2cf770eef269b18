/*
 * Test window that generates thumbnails for the first video movie object of the scene into
 * thumbs.pngs (image bytes) and thumbs.idx in the project folder. Generation runs on a worker
 * thread, and each progress callback is marshalled to the UI thread with Dispatcher.Invoke. Each
 * reported thumbnail is added to an in-memory list sorted by timestamp and drawn by reading its
 * bytes at the reported file offset. Sliders are in scene audio samples. One slider looks up the
 * nearest earlier thumbnail in the list; the two "dynamic" sliders ask the movie object or its
 * segments directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FBEditorControls;
using FBEditorCore;
using System.IO;
using System.Globalization;

namespace FBEditor
{
    public partial class ThumbnailsWindow : Window
    {
        private string sThumbnailsFilename;
        private string sThumbnailsIndexFilename;
        private VideoEditor videoEditor;
        private TFBMovieObjectCore pMovieObject;
        /// <summary>
        /// Thumbnails reported during generation, kept in ascending timestamp order with no
        /// duplicate timestamps.
        /// </summary>
        private List<TThumbnailDescriptionCore> listThumbnails = new List<TThumbnailDescriptionCore>();

        #region Constructors

        public ThumbnailsWindow(VideoEditor videoEditor)
        {
            InitializeComponent();

            this.videoEditor = videoEditor;

            sThumbnailsFilename = System.IO.Path.Combine(videoEditor.EditorCore.FBProjectCore.ProjectFolder, "thumbs.pngs");
            sThumbnailsIndexFilename = System.IO.Path.Combine(videoEditor.EditorCore.FBProjectCore.ProjectFolder, "thumbs.idx");

            // All position sliders are in audio samples, and the length defaults to the whole
            // scene.
            slGenerateFrom.Maximum = videoEditor.EditorCore.FBSceneCore.AudioSamplesNumber;
            slGenerateLength.Maximum = videoEditor.EditorCore.FBSceneCore.AudioSamplesNumber;
            slThumbnails.Maximum = videoEditor.EditorCore.FBSceneCore.AudioSamplesNumber;
            slDynamicThumbnails.Maximum = videoEditor.EditorCore.FBSceneCore.AudioSamplesNumber;
            slGenerateLength.Value = videoEditor.EditorCore.FBSceneCore.AudioSamplesNumber;

            // Only the first movie object of type Video is used.
            foreach (TFBMovieObjectCore movieObject in videoEditor.EditorCore.FBSceneCore.MovieObjects)
            {
                if (movieObject.Type == TFBMovieObjectType.Video)
                {
                    pMovieObject = movieObject;
                    break;
                }
            }

            // The window is disabled because every generation and lookup path uses pMovieObject.
            if (pMovieObject == null)
            {
                MessageBox.Show("There are no video tracks on the scene.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.IsEnabled = false;
            }
        }

        #endregion

        /// <summary>
        /// Clears only the in-memory list and the two files; File.Exists keeps a missing file from
        /// being deleted.
        /// </summary>
        private void btnRemoveThumbnails_Click(object sender, RoutedEventArgs e)
        {
            listThumbnails.Clear();

            if (File.Exists(sThumbnailsFilename))
                File.Delete(sThumbnailsFilename);

            if (File.Exists(sThumbnailsIndexFilename))
                File.Delete(sThumbnailsIndexFilename);

            MessageBox.Show("Done.");
        }

        /// <summary>
        /// Runs on the UI thread. A positive size means the generator has written a new thumbnail
        /// at the given offset, so it is recorded and shown. The method always returns true, which
        /// ThumbnailProgressorEvent passes back to the generator.
        /// </summary>
        private bool OnProgress(long i64Current, long i64Total, long i64ThumbnailTimestampSceneAudioSample, long i64ThumbnailPosition, int i32ThumbnailSize)
        {
            if (i32ThumbnailSize > 0)
            {
                TThumbnailDescriptionCore tThumbnail = new TThumbnailDescriptionCore(i64ThumbnailTimestampSceneAudioSample, i64ThumbnailPosition, i32ThumbnailSize);
                AppendThumbnail(tThumbnail);

                DrawThumbnail(i64ThumbnailTimestampSceneAudioSample, i64ThumbnailPosition, i32ThumbnailSize);
            }

            pbProgressor.Maximum = i64Total;
            pbProgressor.Value = i64Current;

            pMovieObject.GetThumbnail(videoEditor.EditorCore.FBSceneCore.AudioSamplesNumber, 1000);

            return true;
        }

        /// <summary>
        /// Called on the worker thread. Dispatcher.Invoke blocks until OnProgress has run on the UI
        /// thread, so bResult holds its answer when returned.
        /// </summary>
        private bool ThumbnailProgressorEvent(long i64Current, long i64Total, long i64ThumbnailTimestampSceneAudioSample, long i64ThumbnailPosition, int i32ThumbnailSize)
        {
            bool bResult = false;
            this.Dispatcher.Invoke(new Action(() =>
            {
                bResult = OnProgress(i64Current, i64Total, i64ThumbnailTimestampSceneAudioSample, i64ThumbnailPosition, i32ThumbnailSize);
            }));

            return bResult;
        }

        /// <summary>
        /// Runs on the worker thread. The frequency is a fraction in seconds, e.g. slider 500 gives
        /// (500, 1000) = 0.5 s. Message boxes and re-enabling the window go through the Dispatcher
        /// because the UI cannot be touched from this thread.
        /// </summary>
        private void CreateThumbnails(long lAudioSampleFrom, long lAudioSamplesLength, int iWidth, int iHeight, Tuple<long, long> tFrequencySecs)
        {
            if (pMovieObject.CreateThumbnails(lAudioSampleFrom, lAudioSamplesLength, iWidth, iHeight, tFrequencySecs, TGenerationAlgorithmCore.ImageSequence, sThumbnailsFilename, sThumbnailsIndexFilename, ThumbnailProgressorEvent) == false)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show("Unable to create thumbnails.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show("Finished.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }));
            }
            // Re-enables the window after success or failure, undoing the disable done when the
            // thread started.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Same flow as the overload above, but the frequency is a plain number of seconds parsed
        /// from the custom parameters.
        /// </summary>
        private void CreateThumbnails(long lAudioSampleFrom, long lAudioSamplesLength, int iWidth, int iHeight, double dFrequencySecs)
        {
            if (pMovieObject.CreateThumbnails(lAudioSampleFrom, lAudioSamplesLength, iWidth, iHeight, dFrequencySecs, TGenerationAlgorithmCore.ImageSequence, sThumbnailsFilename, sThumbnailsIndexFilename, ThumbnailProgressorEvent) == false)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show("Unable to create thumbnails.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show("Finished.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }));
            }
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Limits the thumbnails slider to the range chosen for generation and moves it to the
        /// start, e.g. from 48000 and length 96000 give 48000..144000.
        /// </summary>
        private void UpdateThumbnailsSlider()
        {
            slThumbnails.Maximum = slGenerateFrom.Value + slGenerateLength.Value;
            slThumbnails.Minimum = slGenerateFrom.Value;
            slThumbnails.Value = slThumbnails.Minimum;
        }

        private void slGenerateFrom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Shrinks the length maximum so that from + length never passes the scene's end.
            slGenerateLength.Maximum = videoEditor.EditorCore.FBSceneCore.AudioSamplesNumber - slGenerateFrom.Value;
            if (lbGenerateFrom != null)
                lbGenerateFrom.Content = string.Format("{0:0.00} secs", slGenerateFrom.Value / videoEditor.EditorCore.FBSceneCore.AudioSampleRate);
            UpdateThumbnailsSlider();
        }
        private void slGenerateLength_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lbGenerateLength != null)
                lbGenerateLength.Content = string.Format("{0:0.00} secs", slGenerateLength.Value / videoEditor.EditorCore.FBSceneCore.AudioSampleRate);
            UpdateThumbnailsSlider();
        }

        private void slFrequency_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lbFrequency != null)
                lbFrequency.Content = string.Format("{0:0.00} secs", slFrequency.Value / 1000.0);
        }

        private void btnGenerateThumbnails_Click(object sender, RoutedEventArgs e)
        {
            long lGenerateFromAudioSample = (long)slGenerateFrom.Value;
            long lGenerateAudioSamplesLength = (long)slGenerateLength.Value;
            Tuple<long, long> tFrequencySecs = new Tuple<long, long>((long)slFrequency.Value, 1000);

            double dFrequency = 0.0;

            int iWidth = 200;
            int iHeight = 100;

            // Custom text overrides the sliders and the 200x100 size only when it has exactly five
            // comma-separated fields; any other count silently keeps the slider values.
            if (tbCustomParameters.Text.Length > 0)
            {
                // from_audio_sample,samples_no,width,height,frequency
                string [] aSplit = tbCustomParameters.Text.Split(',');
                if (aSplit.Length == 5)
                {
                    // A failure to parse any field aborts the whole request. Only the frequency is
                    // parsed with the invariant culture, so it uses a dot decimal point.
                    if (!long.TryParse(aSplit[0].Trim(), out lGenerateFromAudioSample) ||
                        !long.TryParse(aSplit[1].Trim(), out lGenerateAudioSamplesLength) ||
                        !int.TryParse(aSplit[2].Trim(), out iWidth) ||
                        !int.TryParse(aSplit[3].Trim(), out iHeight) ||
                        !double.TryParse(aSplit[4].Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dFrequency))
                    {
                        MessageBox.Show("Invalid custom parameters.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
            }

            Thread createThumbnails;
            // dFrequency stays 0 unless the custom parameters gave a non-zero value, so a custom
            // frequency of 0 also falls back to the slider fraction.
            if (dFrequency == 0.0)
            {
                createThumbnails = new Thread(new ThreadStart(() =>
                    {
                        CreateThumbnails(lGenerateFromAudioSample, lGenerateAudioSamplesLength, iWidth, iHeight, tFrequencySecs);
                    }));
            }
            else
            {
                createThumbnails = new Thread(new ThreadStart(() =>
                {
                    CreateThumbnails(lGenerateFromAudioSample, lGenerateAudioSamplesLength, iWidth, iHeight, dFrequency);
                }));
            }

            createThumbnails.Start();
            // Disabled after start; CreateThumbnails re-enables it through the Dispatcher once the
            // worker finishes.
            this.IsEnabled = false;
        }

        private void btnLoadThumbnails_Click(object sender, RoutedEventArgs e)
        {
            throw new Exception("GetThumbnails was removed");
        }

        private void DrawThumbnail(long i64ThumbnailTimestampSceneAudioSample, long i64ThumbnailPosition, int i32ThumbnailSize)
        {
            if (File.Exists(sThumbnailsFilename) == false)
            {
                MessageBox.Show(string.Format("File '{0}' doesn't exist.", sThumbnailsFilename), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // FileShare.ReadWrite lets this open succeed while the thumbnails file is also open
            // for writing, as during generation.
            FileStream fs = new FileStream(sThumbnailsFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            if (fs.Seek(i64ThumbnailPosition, SeekOrigin.Begin) != i64ThumbnailPosition)
            {
                fs.Close();
                MessageBox.Show("Unable to seek the thumb in the thumbs file.");
                return;
            }

            // The buffer holds exactly one thumbnail; a short read is reported and nothing is
            // drawn.
            byte[] buffer = new byte[i32ThumbnailSize];

            if (fs.Read(buffer, 0, i32ThumbnailSize) != i32ThumbnailSize)
            {
                fs.Close();
                MessageBox.Show("Unable to read the thumb from the thumbs file.");
                return;
            }

            fs.Close();

            // The stored bytes are decoded by BitmapImage as an image file in memory.
            Stream msPicture = new MemoryStream(buffer);

            BitmapImage Bitmap = new BitmapImage();
            Bitmap.BeginInit();
            Bitmap.StreamSource = msPicture;
            Bitmap.EndInit();

            imgThumbnail.Source = Bitmap;
        }

        /// <summary>
        /// Inserts in timestamp order, scanning from the end. E.g. with [0,100,200], inserting 150
        /// stops at i=1 and inserts at 2, giving [0,100,150,200]. Inserting 100 finds an equal
        /// timestamp at index 1 and is dropped.
        /// </summary>
        private void AppendThumbnail(TThumbnailDescriptionCore pThumbnail)
        {
            int i;
            for (i = listThumbnails.Count - 1; i >= 0; i--)
            {
                if (listThumbnails[i].i64TimestampSceneAudioSample < pThumbnail.i64TimestampSceneAudioSample)
                    break;
            }
            int idx = i + 1;

            if (idx < listThumbnails.Count)
            {
                // don't allow equals
                if (idx >= 0 && listThumbnails[idx].i64TimestampSceneAudioSample == pThumbnail.i64TimestampSceneAudioSample)
                    return;
            }

            listThumbnails.Insert(idx, pThumbnail);
            return;
        }

        /// <summary>
        /// Draws the last thumbnail whose timestamp is &lt;= the sample. E.g. with [0,100,200],
        /// sample 150 draws 100; an empty list or a sample below 0 draws nothing.
        /// </summary>
        private void FindNearestThumbnailAndDraw(long lAudioSceneSample)
        {
            int i;
            for (i = listThumbnails.Count - 1; i >= 0; i--)
            {
                if (listThumbnails[i].i64TimestampSceneAudioSample <= lAudioSceneSample)
                    break;
            }

            if (i < 0)
                return;

            DrawThumbnail(listThumbnails[i].i64TimestampSceneAudioSample, listThumbnails[i].i64Position, listThumbnails[i].i32Size);
        }

        private void slThumbnails_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if(lbThumbnails != null)
                lbThumbnails.Content = string.Format("{0:0.00} secs", slThumbnails.Value / videoEditor.EditorCore.FBSceneCore.AudioSampleRate);

            FindNearestThumbnailAndDraw((long)slThumbnails.Value);
        }

        private void slDynamicThumbnails_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lbDynamicThumbnails != null)
                lbDynamicThumbnails.Content = string.Format("{0:0.00} secs", slDynamicThumbnails.Value / videoEditor.EditorCore.FBSceneCore.AudioSampleRate);

            TThumbnailDescriptionCore pThumbnailCore = pMovieObject.GetThumbnail((long)slDynamicThumbnails.Value, 1000);

            // A size of 0 means no thumbnail was returned, so nothing is drawn.
            if (pThumbnailCore.i32Size == 0)
                return;

            DrawThumbnail(pThumbnailCore.i64TimestampSceneAudioSample, pThumbnailCore.i64Position, pThumbnailCore.i32Size);
        }

        private void slDynamicThumbnailsSegment_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Points the movie object at this window's two files before any segment lookup.
            pMovieObject.SetThumbnailsFiles(sThumbnailsFilename, sThumbnailsIndexFilename);

            if (lbDynamicThumbnailsSegment != null)
                lbDynamicThumbnailsSegment.Content = string.Format("{0:0.00} secs", slDynamicThumbnailsSegment.Value / videoEditor.EditorCore.FBSceneCore.AudioSampleRate);

            // Only the first non-empty segment is used: its thumbnail at its scene start position
            // is drawn, then the loop ends. The slider value only sets the label.
            foreach (TFBMovieObjectSegment segment in pMovieObject.Segments)
            {
                if (segment.Empty)
                    continue;
                
                long i64ScenePosition = 0, i64Length = 0;
                segment.GetMediaLimits(ref i64ScenePosition, ref i64Length, true);

                TThumbnailDescriptionCore pThumbnailCore = segment.GetThumbnail(i64ScenePosition, 1000);

                if (pThumbnailCore.i32Size == 0)
                    return;

                DrawThumbnail(pThumbnailCore.i64TimestampSceneAudioSample, pThumbnailCore.i64Position, pThumbnailCore.i32Size);

                return;
            }
        }
    }
}
