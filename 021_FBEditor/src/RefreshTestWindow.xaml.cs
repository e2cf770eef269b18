/*
 * Test window for exercising the player's refresh-with-context path on the top scene's segments.
 * Each button either resets the shared refresh context or reuses it, may change segment depth,
 * geometry or image, and then stores the context returned by RefreshWithContext for the next call.
 * The "disable live update" checkbox is read on every refresh. One image segment, found in the
 * constructor, is the target of the random-image update.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using FBEditorControls;
using FBEditorCore;
using FBEditorWrappersAndHelpers;


namespace FBEditor
{
    /// <summary>
    /// Interaction logic for RefreshTestWindow.xaml
    /// </summary>
    public partial class RefreshTestWindow : Window
    {
        private VideoEditor videoEditor;

        private TFBSceneCore pScene;

        /// <summary>
        /// Replaced by the result of every RefreshWithContext call, so later calls always work on
        /// the latest returned context.
        /// </summary>
        private TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();

        private TSegmentsManager pSegmentsManager;

        private Random pRandom;

        private TSegment pImageSegment;

        public RefreshTestWindow(VideoEditor videoEditor)
        {
            InitializeComponent();

            this.videoEditor = videoEditor;

            pScene = videoEditor.EditorCore.FBSceneCore;

            pSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);

            pRandom = new Random();

            // The first entry of Image type becomes the image segment and ends the loop; entries
            // before it of another type go into the combo box, and entries after it are not
            // examined.
            foreach (TSegment ImageSegment in pSegmentsManager.ImageSegmentsList)
            {
                if (ImageSegment.SegmentType == TSegment.TSegmentType.Image)
                {
                    pImageSegment = ImageSegment;

                    break;
                }
                else
                {
                    cbSegments.Items.Add(ImageSegment);
                }
            }

            // Video segments are appended after any image-list entries added above.
            foreach (TSegment VideoSegment in pSegmentsManager.VideoSegmentsList)
            {
                cbSegments.Items.Add(VideoSegment);
            }

            if (cbSegments.Items.Count > 0)
            {
                cbSegments.SelectedIndex = 0;
            }
        }

        private void btnCreateRefreshContext_Click(object sender, RoutedEventArgs e)
        {
            // Resetting first makes this refresh start from an empty context, unlike the button
            // below, which reuses the existing one.
            pVideoRefreshContextCore.Reset();

            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, cbDisableLiveUpdate.IsChecked == true);
        }

        private void btnRefreshWithContext_Click(object sender, RoutedEventArgs e)
        {
            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, cbDisableLiveUpdate.IsChecked == true);
        }
        
        private void btnRandomDepth_Click(object sender, RoutedEventArgs e)
        {
            foreach (TSegment VideoSegment in pSegmentsManager.VideoSegmentsList)
            {
                // Next(100) gives depths from 0 to 99.
                VideoSegment.Depth = (int)pRandom.Next(100);
            }

            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, cbDisableLiveUpdate.IsChecked == true);
        }

        private void btnRandomPositionAndSize_Click(object sender, RoutedEventArgs e)
        {
            foreach (TSegment VideoSegment in pSegmentsManager.VideoSegmentsList)
            {
                // Both offsets are drawn from 0 to Width/3 - 1; the vertical one also uses the
                // scene width.
                int wHalf = (int)pRandom.Next(pScene.Width / 3);
                int hHalf = (int)pRandom.Next(pScene.Width / 3);

                // Sizes are 50 plus Next((Width - 50) / 3); at width 1920 that is 50 + Next(623),
                // so 50 to 672.
                int wMaxHalf = (int)(50 + pRandom.Next((pScene.Width - 50) / 3));
                int hMaxHalf = (int)(50 + pRandom.Next((pScene.Width - 50) / 3));

                // The corners form an axis-aligned rectangle, assigned clockwise from the left-top
                // point.
                VideoSegment.LeftTop = new Point(wHalf, hHalf);
                VideoSegment.RightTop = new Point(wHalf + wMaxHalf, hHalf);
                VideoSegment.RightBottom = new Point(wHalf + wMaxHalf, hHalf + hMaxHalf);
                VideoSegment.LeftBottom = new Point(wHalf, hHalf + hMaxHalf);
            }

            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, cbDisableLiveUpdate.IsChecked == true);
        }

        private void btnUpdateImageInRefreshContext_Click(object sender, RoutedEventArgs e)
        {
            if (pImageSegment == null)
            {
                MessageBox.Show("No image segments found", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                return;
            }

            // For a 200x200 Bgra32 image the stride is (200 * 32 + 7) / 8 = 800 bytes, so the
            // buffer holds 160000 bytes.
            int Width = 200;
            int Height = 200;
            // Define the pixel format
            PixelFormat pf = PixelFormats.Bgra32;
            // Stride is the number of bytes in one row of pixels
            int stride = (Width * pf.BitsPerPixel + 7) / 8;

            // Create the pixel array
            byte[] pixels = new byte[stride * Height];            
            Random R = new Random();
            // Random bytes fill every channel, alpha included, so the result is noise with random
            // transparency.
            R.NextBytes(pixels);

            BitmapSource pSource2 = BitmapSource.Create(Width, Height, 96, 96, pf, null, pixels, stride);

            
            // The new image goes into the current context first; the refresh that follows then
            // uses it.
            pImageSegment.UpdateImageInRefreshContext(pSource2, pVideoRefreshContextCore);
            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, cbDisableLiveUpdate.IsChecked == true);
        }

        private void cbDisableLiveUpdate_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnGetImage_Click(object sender, RoutedEventArgs e)
        {
            if (cbSegments.Items.Count == 0)
            {
                return;
            }

            // Each guard returns silently when nothing usable is selected.
            if (cbSegments.SelectedIndex < 0)
            {
                return;
            }

            if (cbSegments.SelectedItem == null)
            {
                return;
            }

            TSegment S = (TSegment)cbSegments.SelectedItem;

            // Resetting and refreshing fills the context with the current frame before the
            // segment's image is looked up.
            pVideoRefreshContextCore.Reset();
            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, cbDisableLiveUpdate.IsChecked == true);

            // The context is looked up by the segment's current movie object id.
            int SegmentId = S.CurrentMovieObjectId;

            WriteableBitmap pWriteableBitmap = pVideoRefreshContextCore.GetVisualObjectImage(SegmentId);
            
            // A null bitmap means the context holds no image for that id.
            if (pWriteableBitmap == null)
            {
                MessageBox.Show("Unable to get the image.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                return;
            }

            // Saves to a fixed path on drive D, replacing any file already there.
            pWriteableBitmap.SaveAsPng("d:\\test.png");
        }
    }
}
