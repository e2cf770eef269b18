/*
 * Test window that queries Pexels with the typed key and query, asking only for page 1 with
 * PageSize items, and fills one list with a line per result. Video rows show duration, the size of
 * the first listed file and its link, falling back to the video's page URL; photo rows show the
 * photographer and the large image link. Any failure, such as a bad key, is logged and its message
 * shown in the status text.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;

using BBLogLibraryCore;
using PexelsDotNetSDK.Api;
using PexelsDotNetSDK.Models;

namespace FBEditor
{
    /// <summary>
    /// Searches Pexels for stock videos and photos and lists the first page of results.
    /// </summary>
    public partial class PexelsWindow : Window
    {
        private const int PageSize = 20;

        public PexelsWindow()
        {
            InitializeComponent();
        }

        private async void btnSearchVideos_Click(object sender, RoutedEventArgs e)
        {
            lbResults.Items.Clear();
            tbStatus.Text = "Searching...";
            try
            {
                // The empty strings pass no value for the optional search filters.
                VideoPage page = await new PexelsClient(tbApiKey.Text).SearchVideosAsync(tbQuery.Text, "", "", "", 1, PageSize);
                foreach (Video video in page.videos)
                {
                    // A video may list no files; the nulls then print as empty and the link falls
                    // back to the video's page.
                    VideoFile file = video.videoFiles.FirstOrDefault();
                    lbResults.Items.Add(string.Format("{0} s, {1}x{2}, {3}", video.duration, file?.width, file?.height, file?.link ?? video.url));
                }
                tbStatus.Text = string.Format("{0} videos", page.videos.Count);
            }
            catch (Exception exc)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                tbStatus.Text = exc.Message;
            }
        }

        private async void btnSearchPhotos_Click(object sender, RoutedEventArgs e)
        {
            lbResults.Items.Clear();
            tbStatus.Text = "Searching...";
            try
            {
                PhotoPage page = await new PexelsClient(tbApiKey.Text).SearchPhotosAsync(tbQuery.Text, "", "", "", "", 1, PageSize);
                foreach (Photo photo in page.photos)
                {
                    lbResults.Items.Add(string.Format("{0}, {1}", photo.photographer, photo.source?.large ?? photo.url));
                }
                tbStatus.Text = string.Format("{0} photos", page.photos.Count);
            }
            catch (Exception exc)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                tbStatus.Text = exc.Message;
            }
        }
    }
}
